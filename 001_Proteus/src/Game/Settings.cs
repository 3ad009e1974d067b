/*
 * Defines typed settings (numeric ranges, named choices and on/off flags) and keeps them in two
 * dictionaries keyed by SettingKey. They are read from and written to settings.txt in the given
 * folder. Each saved line holds the key and value, followed by the display name and help after '#'
 * marks. Loading strips everything from the first '#', splits the rest into words and hands them
 * to ParseLine, so only the key and value are read back. A special WindowSize line carries the
 * cached window rectangle, which is checked against the connected screens. The setters save the
 * whole file after every change unless SaveOnAnyChange is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace Proteus.Game
{
public abstract class Setting
{
	public SettingKey Name { get; private set; }
	public string Display { get; private set; }
	public string Help	{ get; private set; }

	protected Setting(SettingKey name,string display, string help)
	{
		Name = name;
		Display = display;
		Help = help;
	}

	public string WriteLine()
	{
		// Produces lines such as "FOV 60 # Field of View # Recommended 60. ...".
		string line = Name + " " + WriteValue() + " # " + Display + " # " + MakeHelpString();
		return line;
	}

	protected abstract string MakeHelpString();
	public abstract void Reset();
	protected abstract string WriteValue();
	public abstract void Read(string data);
	public abstract void Increase();
	public abstract void Decrease();
}

/// <summary>
/// A numeric setting: either a float range with a step, or an index into ValueNames when built with
/// the choice-list constructor.
/// </summary>
public class SettingNumber : Setting
{
	public float Current { get; set; }
	public float Default { get; private set; }
	public float Min { get; private set; }
	public float Max { get; private set; }
	public float Step { get; private set; }
	public string[] ValueNames { get; private set; }
	public bool WrapValues { get; private set; }


	public SettingNumber(SettingKey name,string display, string help, float defaultValue, float min, float max, float step)
		: base(name,display,help)
	{
		Default = defaultValue;
		Min = min;
		Max = max;
		Step = step;
		WrapValues = false;
		Reset();
	}

	public SettingNumber(SettingKey name,string display, string help, int defaultValue, string[] valueNames, bool wrap)
		: base(name,display,help)
	{
		ValueNames = valueNames;
		Default = defaultValue;
		Min = 0;
		// For choice lists, Current is an index, so three names give a range of 0 to 2 in steps of
		// 1.
		Max = valueNames.Length-1;
		Step = 1;
		WrapValues = wrap;
		Reset();
	}

	public override void Reset()
	{
		Current = Default;
	}

	protected override string WriteValue()
	{
		return Current.ToString();
	}

	protected override string MakeHelpString()
	{
		string val = Default.ToString();
		// Every "$$$" in the help text becomes the default. For choice lists that is the index,
		// such as "1" for Wild, not the name.
		return Help.Replace("$$$",val);
	}

	public override void Read(string data)
	{
		// Parse it
		float readValue;
		// TryParse uses the current culture, as ToString in WriteValue does. A parsed value is
		// stored as is, since only Increase and Decrease clamp to Min and Max; text that fails to
		// parse falls back to Default.
		bool success = Single.TryParse(data, out readValue);
		if (success)
		{
			Current = readValue;
		}
		else
		{
			Current = Default;
		}
	}

	public override void Increase()
	{
		// Steps stop at the bound rather than wrapping: FOV 105 plus 5 gives 110, and a further
		// step stays at 110.
		Current += Step;
		if (Current > Max)
			Current = Max;
	}

	public override void Decrease()
	{
		Current -= Step;
		if (Current < Min)
			Current = Min;
	}
}

public class SettingBool : Setting
{
	public BoolDisplay DisplayType { get; private set; }
	public bool Current { get; set; }
	public bool Default { get; private set; }

	public SettingBool(SettingKey name, string display, string help, bool defaultValue, BoolDisplay displayType)
		: base(name,display,help)
	{
		// Unlike SettingNumber, Default and Current are set directly here rather than through
		// Reset.
		Current = Default = defaultValue;
		DisplayType = displayType;
	}

	public override void Reset()
	{
		Current = Default;
	}

	protected override string WriteValue()
	{
		return Current.ToString();
	}

	protected override string MakeHelpString()
	{
		string val = Default.ToString();
		return Help.Replace("$$$",val);
	}

	public override void Read(string data)
	{
		// Parse it
		bool readValue;
		// Boolean.TryParse accepts "True" or "False" in any case, which matches what ToString
		// writes. Anything else restores Default.
		bool success = Boolean.TryParse(data, out readValue);
		if (success)
		{
			Current = readValue;
		}
		else
		{
			Current = Default;
		}
	}

	public override void Increase()
	{
		// Increase and Decrease set fixed values rather than flipping, so repeating either call
		// has no further effect.
		Current = true;
	}

	public override void Decrease()
	{
		Current = false;
	}

	public void Toggle()
	{
		Current = ! Current;
	}
}

public class Settings
{
	// [filepath]/settings.txt
	private string mFilename;

	private Dictionary<SettingKey, SettingBool> mBoolSettings;
	private Dictionary<SettingKey, SettingNumber> mNumericSettings;

	public static void LoadAndParseFile(string filename, LineParserFn lineParserFn)
	{
		StreamReader sr = null;
		try
		{
			if (File.Exists(filename))
			{
				// A missing file is not an error: nothing is read, and every setting keeps its
				// default.
				sr = new StreamReader(filename);
				string fileAsString = sr.ReadToEnd();

				// Strip out comments and split into lines
				string[] lines = fileAsString.Split(new char[]{'\n','\r'},StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < lines.Length; i++)
				{
					string s = lines[i];
					int commentIdx = lines[i].IndexOf('#');
					if (commentIdx > -1)
						lines[i] = s.Substring(0,commentIdx);
				}

				Settings.ParseFile(lines, lineParserFn);
			}
		}
		catch (Exception ex)
		{
			// Any failure is reported in a message box and loading stops. The reader is still
			// closed below.
			MessageBox.Show(ex.Message, "Error loading settings");
		}
		if (sr != null)
		{
			sr.Close();
		}
	}

	private static void ParseFile(string[] lines, LineParserFn lineParserFn)
	{
		// For each line, split into words and call the parser
		foreach (string line in lines)
		{
			string[] words = line.Split(new char[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
			// A line holding only a comment or spaces gives no words and is not handed on.
			if (words.Length > 0)
				lineParserFn(words);
		}
	}

	private void ParseLine(string[] words)
	{
		// words has at least one entry here. A missing value makes words[1] throw, and the catch
		// blocks swallow that, so the setting keeps its current value.
		string keyTest = words[0];
		switch (keyTest)
		{
			case mWindowRectKey:
				try { WindowRectCache = ParseRect(words[1]); } catch { }
				break;
			default:
				SettingKey key;
				try
				{
					// An unknown key makes Enum.Parse throw, and the line is ignored.
					key = (SettingKey)Enum.Parse(typeof(SettingKey),words[0]);
					SettingBool settingBool;
					// Bool settings are checked first. A key found in neither dictionary, such as
					// a separator key, is ignored.
					if (mBoolSettings.TryGetValue(key, out settingBool))
					{
						settingBool.Read(words[1]);
					}
					else
					{
						SettingNumber settingNumber;
						if (mNumericSettings.TryGetValue(key, out settingNumber))
						{
							settingNumber.Read(words[1]);
						}
					}
				}
				catch
				{
				}
				break;
		}
	}

	public static Rectangle ParseRect(string str)
	{
		// Expects "x,y,width,height", the form WriteRect produces, for example "100,50,1280,720".
		// Fewer parts or non-numeric parts throw.
		string[] words = str.Split(new char[]{','});
		return new Rectangle(
			Int32.Parse(words[0]),
			Int32.Parse(words[1]),
			Int32.Parse(words[2]),
			Int32.Parse(words[3])
			);
	}
	public static string WriteRect(Rectangle r)
	{
		return r.X + "," + r.Y + "," + r.Width + "," + r.Height;
	}

	private const string mWindowRectKey = "WindowSize";
	public Rectangle WindowRectCache { get; set; }

	public Settings(string filePath)
	{
		Jalromex.Core.Game.EstablishDirectory(filePath);
		mFilename = filePath + "/settings.txt";

		// Set before loading, so a missing or unreadable WindowSize line leaves the window centred
		// on the primary screen.
		CacheCentredWindowCoords();

		// Define settings, with defaults
		mBoolSettings = new Dictionary<SettingKey, SettingBool>();

		AddSetting(new SettingBool(
			SettingKey.Fullscreen,
			"Full screen",
			"If deactivated, game will run in a window. Recommended: $$$.",
			true,
			BoolDisplay.YesNo));
		AddSetting(new SettingBool(
			SettingKey.Mouselook,
			"Mouse look",
			"Move the mouse to pan the view. Recommended: $$$. (For accessible controllers, e.g. gaze-tracking, it may be advisable to turn this off.)",
			true,
			BoolDisplay.OnOff));
		AddSetting(new SettingBool(
			SettingKey.InvertY,
			"Invert Y axis for mouse-look",
			"If 'Yes', pushing up on the mouse will tilt the view downward and vice versa. Adjustable in-game by pressing Y.",
			true,
			BoolDisplay.YesNo));
		AddSetting(new SettingBool(SettingKey.ExtrasUnlocked,"Unlock post-game content", "Enable that things that are normally unlocked after playing through Proteus once. Recommended: $$$. (at first!)",false,BoolDisplay.YesNo));
		AddSetting(new SettingBool(SettingKey.VeryLongDrawDist,"Extra Long Draw Distance","Recommended for more powerful PCs",true,BoolDisplay.OnOff));
		AddSetting(new SettingBool(SettingKey.HideCircleVortex,"Hide Circle Vortex", "Hide the long-distance marker of where the stone circle is. Some people prefer this. Recommended: $$$.",false,BoolDisplay.YesNo));

		mNumericSettings = new Dictionary<SettingKey,SettingNumber>();

		AddSetting(new SettingNumber(SettingKey.FOV, "Field of View", "Recommended $$$. Can be adjusted in-game with , and .", 60, 20, 110,5));
		AddSetting(new SettingNumber(SettingKey.MouseSensitivity, "Mouse Sensitivity", "Recommendation depends on mouse. Can be adjusted in-game with [ and ]", 0.2f, 0.1f, 1.0f,0.1f));
		// The default is the last supported mode and the names are the resolution strings, so
		// Current is a mode index.
		AddSetting(new SettingNumber(SettingKey.FullscreenRes,"Fullscreen Resolution","Screen mode when running in fullscreen. Recommended: $$$",Jalromex.Core.Game.Instance.SupportedScreenModes.Length-1,Jalromex.Core.Game.Instance.GetResolutionStrings(),true));
		AddSetting(new SettingNumber(SettingKey.Crosshair,"Crosshair","Not recommended, unless having a dot onscreen helps with motion (simulation) sickness", 0, new string[]{"None","Faint","Solid"}, true));
		AddSetting(new SettingNumber(SettingKey.Volume,"Master Volume","Master volume for all music levels. Recommended: $$$.",100,0,100,10));
		AddSetting(new SettingNumber(SettingKey.DayLength,"Day Length in subjective minutes","Recommended: $$$.",15,15,60,5));
		AddSetting(new SettingNumber(SettingKey.Wild,"Wilder generation of islands","Recommended: $$$.",1, new string[]{"Never","Maybe","Always"}, true));
		AddSetting(new SettingNumber(SettingKey.RotateKeys,"Keyboard rotation","Key bindings for rotating the player.",0, new string[]{"None","Cursor keys","IJKL"}, true));
		AddSetting(new SettingNumber(SettingKey.MovementKeys,"Keyboard movement","Key bindings for moving the player.",3, new string[]{"None","Cursor keys","IJKL","WASD"}, true));
	}

	private void CacheCentredWindowCoords()
	{
		int prim_wid, prim_hgt;
		prim_wid = Screen.PrimaryScreen.WorkingArea.Width;
		prim_hgt = Screen.PrimaryScreen.WorkingArea.Height;
		// Example: a 1920x1040 working area at the origin and a 1280x720 game give a rectangle at
		// (320,160).
		WindowRectCache = new Rectangle(
			(Screen.PrimaryScreen.WorkingArea.Left + prim_wid / 2 - Jalromex.Core.Game.Instance.ScreenWidth / 2),
			(Screen.PrimaryScreen.WorkingArea.Top + prim_hgt / 2 - Jalromex.Core.Game.Instance.ScreenHeight / 2),
			Jalromex.Core.Game.Instance.ScreenWidth, Jalromex.Core.Game.Instance.ScreenHeight);
	}

	public void CacheWindowCoords(Rectangle coords)
	{
		// A rectangle is kept only if it fits wholly inside one screen's bounds. One that
		// straddles two monitors or lies off-screen is replaced by the centred default.
		bool ok = CheckWindowRect(coords);
		if (!ok)
		{
			CacheCentredWindowCoords();
			return;
		}
		WindowRectCache = coords;
	}

	private bool CheckWindowRect(Rectangle coords)
	{
		bool ok = false;
		foreach (Screen screen in Screen.AllScreens)
		{
			if (screen.Bounds.Contains(coords))
			{
				ok = true;
				break;
			}
		}
		return ok;
	}

	private void AddSetting(SettingBool settingBool)
	{
		// Dictionary.Add throws on a repeated key, so each SettingKey can be defined only once.
		mBoolSettings.Add(settingBool.Name, settingBool);
	}

	private void AddSetting(SettingNumber settingNumber)
	{
		mNumericSettings.Add(settingNumber.Name, settingNumber);
	}

	internal void Load(bool applyFullscreen)
	{
		// The file is parsed into the settings before ApplyAll pushes the resolution index and, if
		// asked, the full-screen flag to the game.
		LoadAndParseFile(mFilename,ParseLine);
		ApplyAll(applyFullscreen);
	}

	internal void ApplyAll(bool applyFullscreen)
	{
		// The float value is truncated to an int mode index.
		ProteusGame.ProteusInstance.CurrentFullscreenModeIdx = (int)GetNumber(SettingKey.FullscreenRes);
		if (applyFullscreen)
		{
			ApplyFullscreenSetting();
		}
	}
	internal void ApplyFullscreenSetting()
	{
		ProteusGame.ProteusInstance.Fullscreen = GetBool(SettingKey.Fullscreen);
	}

	internal void Save(bool apply)
	{
		if (apply)
		{
			ApplyAll(true);
		}

		StreamWriter sw = null;
		try
		{
			// The file is rewritten whole each time. WindowSize goes first, then the bool and
			// numeric settings in dictionary enumeration order.
			if (File.Exists(mFilename))
				File.Delete(mFilename);

			// Write settings

			sw = new StreamWriter(mFilename);

			sw.WriteLine("WindowSize " + Settings.WriteRect(WindowRectCache) + " # Cached size of window for non-fullscreen mode. Set by resizing the window using ordinary Windows/OSX window-dragging");

			foreach (SettingBool sb in mBoolSettings.Values)
			{
				sw.WriteLine(sb.WriteLine());
			}
			foreach (SettingNumber sn in mNumericSettings.Values)
			{
				sw.WriteLine(sn.WriteLine());
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Error Saving settings");
		}
		// Closing after the catch means a writer opened before a failure is still flushed and
		// closed.
		if (sw != null)
		{
			sw.Close();
		}
	}

	internal float GetDrawDist()
	{
		// Draw distance is 140 with the long setting on and 40 otherwise.
		return (GetBool(SettingKey.VeryLongDrawDist)) ? 140 : 40;
	}

	internal void Set(SettingKey settingKey, bool val)
	{
		// The indexer throws for a key that is not a bool setting. The numeric Set, Toggle,
		// GetNumber and GetBool likewise need a defined key.
		mBoolSettings[settingKey].Current = val;
		if (mSaveOnAnyChange) Save(false);
	}

	internal void Set(SettingKey settingKey, float val)
	{
		mNumericSettings[settingKey].Current = val;
		if (mSaveOnAnyChange) Save(false);
	}

	private bool mSaveOnAnyChange = true;
	public bool SaveOnAnyChange
	{
		get { return mSaveOnAnyChange; }
		set { mSaveOnAnyChange = value; }
	}

	internal void Toggle(SettingKey settingKey)
	{
		mBoolSettings[settingKey].Toggle();
		if (mSaveOnAnyChange) Save(false);
	}

	public float GetNumber(SettingKey key)
	{
		return mNumericSettings[key].Current;
	}

	public bool GetBool(SettingKey key)
	{
		return mBoolSettings[key].Current;
	}

	internal void DecreaseValue(SettingKey settingKey)
	{
		// Numeric settings are tried first, then bool ones. An unknown key changes nothing but
		// still triggers a save when SaveOnAnyChange is on.
		SettingNumber sn = TryGetNumericSetting(settingKey);
		if ( sn != null )
		{
			sn.Decrease();
		}
		else
		{
			SettingBool sb = TryGetBoolSetting(settingKey);
			if (sb != null)
				sb.Decrease();
		}
		if (mSaveOnAnyChange) Save(false);
	}

	internal void IncreaseValue(SettingKey settingKey)
	{
		SettingNumber sn = TryGetNumericSetting(settingKey);
		if ( sn != null )
		{
			sn.Increase();
		}
		else
		{
			SettingBool sb = TryGetBoolSetting(settingKey);
			if (sb != null)
				sb.Increase();
		}
		if (mSaveOnAnyChange) Save(false);
	}

	internal SettingNumber TryGetNumericSetting(SettingKey key)
	{
		SettingNumber s = null;
		mNumericSettings.TryGetValue(key, out s);
		return s;
	}

	internal SettingBool TryGetBoolSetting(SettingKey key)
	{
		SettingBool s = null;
		mBoolSettings.TryGetValue(key, out s);
		return s;
	}

	internal static string GetSeparatorText(SettingKey k)
	{
		switch (k)
		{
		case SettingKey.Separator_Controls:
			return ("Controls");
		case SettingKey.Separator_Sound:
			return ("Audio");
		case SettingKey.Separator_Graphics:
			return ("Graphics");
		case SettingKey.Separator_Secrets:
			return ("Extras");
		}
		// Only the four separator keys have text; any other key throws.
		throw new Exception("Undefined separator");
	}

	public delegate void LineParserFn(string[] words);
}
}
