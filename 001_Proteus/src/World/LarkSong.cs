/*
 * Plays a birdsong as a chain of words parsed from a text spec, each word giving a sound cue
 * index, a duration and an optional sprite animation. Every ordered pair of words (i, j) owns a
 * slow oscillator, and after each word the song moves to the j whose oscillator in the current
 * word's row is highest, so the transitions change over time. Start and Stop toggle a -1 sentinel,
 * and Update, called each tick, advances the oscillators and counts down the current word. When a
 * word runs out, Update cues the next word's sound and returns its animation through the ref
 * parameter.
 */
using System;
using System.Drawing;
using SdlDotNet.Input;
using Jalromex.AI;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using Proteus.Game;

namespace Proteus.World
{
    public class LarkSong
    {
        class Word
        {
            int mCueIndex;
            float mDuration;

            int mAnimStartX, mAnimStartY, mAnimNumFrames;
            Animation mAnim;

            public int CueIndex
            {
                get { return mCueIndex; }
            }

            public float Duration
            {
                get { return mDuration; }
            }

            public Animation Anim
            {
                get { return mAnim; }
            }

            /*
             * Format:
             * 
             * Index, duration, [texX, texY, texFrames]
             */
            public Word(string spec)
            {
                // "3,0.4,0,2,4" gives cue 3, duration 0.4 and a 4-frame animation starting at (0,
                // 2); with only two fields, the animation start and frame count stay 0. Empty
                // entries are dropped, so doubled commas do not shift fields.
                string[] components = spec.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                mCueIndex = int.Parse(components[0]);
                mDuration = float.Parse(components[1]);

                if (components.Length > 2)
                {
                    mAnimStartX = int.Parse(components[2]);
                    mAnimStartY = int.Parse(components[3]);
                    mAnimNumFrames = int.Parse(components[4]);
                }
            }

            public override string ToString()
            {
                // Shows the cue index 1-based, followed by the animation start.
                return (CueIndex + 1) + " // " + mAnimStartX + "," + mAnimStartY;
            }

            public void CreateAnim(string textureName, Size size)
            {
                mAnim = Animation.FromInitData(new AnimInitData(textureName, size, mAnimStartX, mAnimStartY, mAnimNumFrames, false));
            }
        }

        class Node
        {
            public Oscillator mOscillator;

            public Node(float period, float phase)
            {
                mOscillator = new Oscillator(1f, period, phase);
            }
        }

        Word[] mWords;
        Node[,] mNodes;

        int mCurrentWordIdx = -1;

        RouletteWheel<int> mWordSelector;

        string mAnimTextureName;
        Size mAnimSize;
        string mCueName;

        /// <summary>
        /// Seconds left in the current word; once below 0, the next Update switches word.
        /// </summary>
        float mTimeUntilNextWord;

        /*
         * Format:
         * 
         * Cue ID
         * Animation Texture Name
         * Animation element size (square)
         * 
         * Word:
         * 
         * Index, duration, [texX, texY, texFrames]
         */
        public LarkSong(string spec, WwRandom rng)
        {
            // Splitting on both ';' and ' ' makes any run of them a separator while commas stay
            // inside a word. The first three entries are header fields and the rest are words, so
            // "cue tex 16 0,0.5 1,0.3" yields two words.
            string[] components = spec.Split(new string[] { ";", " " }, StringSplitOptions.RemoveEmptyEntries);
            mCueName = components[0];

            mAnimTextureName = components[1];
            int animSize = int.Parse(components[2]);
            mAnimSize = new Size(animSize, animSize);

            mWords = new Word[components.Length - 3];
            // n words give an n×n matrix, with the row as the current word and the column as the
            // candidate next word; each cell gets a period of 15–20 s and a random phase from the
            // supplied RNG.
            mNodes = new Node[mWords.Length, mWords.Length];

            mWordSelector = new RouletteWheel<int>();
            for (int i = 0; i < mWords.Length; ++i)
            {
                mWords[i] = new Word(components[i + 3]);
                mWords[i].CreateAnim(mAnimTextureName, mAnimSize);
                for (int j = 0; j < mWords.Length; ++j)
                {
                    float period = rng.RandomInRange(15f, 20f);
                    float phase = rng.RandomFloat();
                    mNodes[i, j] = new Node(period, phase);
                }
            }
        }

        /// <summary>
        /// Returns true while the song plays; -1 marks no current word.
        /// </summary>
        public bool IsSinging()
        {
            return mCurrentWordIdx != -1;
        }

        public void Start(Critter singer)
        {
            // The timer starts at 0, so the first Update moves straight to the word chosen after
            // this random one and cues that.
            mCurrentWordIdx = singer.World.RNG.Next(mWords.Length);
            mTimeUntilNextWord = 0f;
        }

        public void Stop()
        {
            mCurrentWordIdx = -1;
            mTimeUntilNextWord = 0f;
        }

        /// <summary>
        /// Does nothing while stopped. newAnim is written only when a new word begins, so the
        /// caller keeps its animation otherwise; with stopOnNext set, the song ends when the
        /// current word's time runs out.
        /// </summary>
        internal void Update(float timeDelta, 
            Critter singer, 
            CritterState singerState, 
            bool stopOnNext,
            ref Animation newAnim)
        {
            if (mCurrentWordIdx == -1)
            {
                return;
            }

            UpdateNodes(timeDelta);

            // Holding the J cheat key cuts word durations to 60% and raises cue volume from 0.5 to
            // 1; pressing it advances every oscillator by an extra 10 s.
            bool isSad = ProteusGame.CheatKeyHeld(Key.J);
            if (ProteusGame.CheatKeyJustPressed(Key.J))
            {
                // Fake out a huge time lapse
                UpdateNodes(10f);
            }

            mTimeUntilNextWord -= timeDelta;
            if (mTimeUntilNextWord < 0f)
            {
                if (stopOnNext)
                {
                    Stop();
                    return;
                }
                mCurrentWordIdx = GetWordAfter(singer.World.RNG, mCurrentWordIdx);
                Word newWord = GetCurrentWord();

                mTimeUntilNextWord = newWord.Duration;
                if (isSad)
                {
                    mTimeUntilNextWord *= 0.6f;
                }

                singerState.CueSoundFromBank(mCueName, isSad ? 1f : 0.5f, newWord.CueIndex);

                newAnim = newWord.Anim;
            }
        }

        private void UpdateNodes(float timeDelta)
        {
            for (int i = 0; i < mWords.Length; ++i)
            {
                for (int j = 0; j < mWords.Length; ++j)
                {
                    mNodes[i, j].mOscillator.Update(timeDelta);
                }
            }
        }

        private int GetWordAfter(WwRandom rng, int currentWord)
        {
            bool selectRandomly = false;
            // Pick the next word
            if (selectRandomly)
            {
                mWordSelector.Init();
                for (int i = 0; i < mWords.Length; ++i)
                {
                    Node n = mNodes[currentWord, i];
                    float weight = MakeWeight(n.mOscillator.GetValue());
                    mWordSelector.AddSlice(i, weight);
                }

                int newWord = mWordSelector.Spin();
                return newWord;
            }
            else
            {
                // Takes the highest value in the current word's row; ties keep the lower index,
                // and if no value exceeds 0 the next word is 0.
                float maxWeight = 0f;
                int maxWeightIdx = 0;

                for (int i = 0; i < mWords.Length; ++i)
                {
                    float w = mNodes[currentWord, i].mOscillator.GetValue();
                    if (w > maxWeight)
                    {
                        maxWeight = w;
                        maxWeightIdx = i;
                    }
                }

                return maxWeightIdx;
            }
        }

        private float MakeWeight(float oscValue)
        {
            oscValue *= 1.4f;
            oscValue -= 0.2f;
            float result = Utils.Sigmoid(oscValue);
            return result;
        }

        private Word GetCurrentWord()
        {
            Word ret = mWords[mCurrentWordIdx];
            return ret;
        }
    }
}
