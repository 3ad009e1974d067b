/*
 * Queues typed Unicode characters from SDL key events and repeats held keys. Each key down queues
 * its character and starts a KeyRepeater for that key, and key up drops it. Update must be called
 * with elapsed time to produce repeats, which re-enter OnKeyboardDown, and Read drains the queue
 * oldest first.
 */
using System.Collections.Generic;
using SdlDotNet;
using SdlDotNet.Input;
using SdlDotNet.Core;

namespace Jalromex.Input
{
  class KeyboardUnicodeListener
  {
    List<char> mInput = new List<char>();
    bool mKeyRepeat = true;
    static float mKeyRepeatStart = -0.7f;
    static float mKeyRepeatDuration = 0.05f;
    Dictionary<Key, KeyRepeater> mKeyRepeatTimers =
      new Dictionary<Key, KeyRepeater>();

    class KeyRepeater
    {
      float mKeyRepeatTimer;
      KeyboardEventArgs mArgs;
      public KeyRepeater(KeyboardEventArgs args)
      {
        mArgs = args;
        // The timer starts negative, so the first repeat comes after 0.7 + 0.05 = 0.75 s held,
        // then one every 0.05 s.
        mKeyRepeatTimer = mKeyRepeatStart;
      }

      public int Update(float time)
      {
        mKeyRepeatTimer += time;
        int numRepetitions = 0;
        // The test is strictly greater, so a timer of exactly 0.05 fires nothing yet; a large time
        // step yields several repeats at once.
        while (mKeyRepeatTimer > mKeyRepeatDuration)
        {
          numRepetitions++;
          mKeyRepeatTimer -= mKeyRepeatDuration;
        }
        return numRepetitions;
      }

      public KeyboardEventArgs Args
      {
        get { return mArgs; }
      }
    }

    public KeyboardUnicodeListener()
    {
      Keyboard.UnicodeEnabled = true;
      Events.KeyboardDown += OnKeyboardDown;
      Events.KeyboardUp += OnKeyboardUp;
    }

    void OnKeyboardDown(object sender, KeyboardEventArgs args)
    {
      mInput.Add(args.UnicodeCharacter);
      Key keyPressed = args.Key;
      if (mKeyRepeat)
      {
        // A repeated down for a held key keeps the existing repeater, so its timer is not reset
        // and the dictionary is not changed while Update enumerates it.
        if (mKeyRepeatTimers.ContainsKey(keyPressed) == false)
        {
          mKeyRepeatTimers[keyPressed] = new KeyRepeater(args);
        }
      }
    }

    void OnKeyboardUp(object sender, KeyboardEventArgs args)
    {
      if (mKeyRepeat)
      {
        mKeyRepeatTimers.Remove(args.Key);
      }
    }

    public void Update(float time)
    {
      if (mKeyRepeat)
      {
        foreach (KeyValuePair<Key, KeyRepeater> i in mKeyRepeatTimers)
        {
          KeyModifier modifier = Keyboard.ModifierKeyState;
          int repetitions = i.Value.Update(time);
          for (int c = 0; c < repetitions; c++)
          {
            OnKeyboardDown(this, i.Value.Args);
          }
        }
      }
    }

    public bool Read(ref char result)
    {
      // When the queue is empty, result is left unchanged.
      if (mInput.Count == 0) return false;
      result = mInput[0];
      mInput.RemoveAt(0);
      return true;
    }
  }
}
