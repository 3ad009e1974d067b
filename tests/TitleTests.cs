using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Jalromex.Core;
using Proteus.Game;
using Proteus.World;
using Xunit;

/// <summary>
/// The title screen as a user runs it: Proteus.exe started as Main starts it ("window", sound
/// through SDL's dummy driver, a HOME of its own) on the X display the tests run under, driven
/// by xdotool (keys and buttons held for a few frames: the game reads key state once a tick). The window
/// is 960x600 at the display's top left.
/// </summary>
public class TitleTests : IDisposable
{
	[DllImport("libX11.so.6")]
	static extern IntPtr XOpenDisplay(string name);

	// Kept open so that the X server does not reset (and refuse the next game) when a game ends.
	static readonly IntPtr sDisplay = XOpenDisplay(null);

	string mHome = Path.Combine(Path.GetTempPath(), "proteus-title-" + Guid.NewGuid().ToString("N"));
	Process mGame;
	string mOutput = "";
	volatile bool mTitleBuilt;

	string DataFolder { get { return Path.Combine(mHome, "Proteus"); } }
	string SettingsText { get { return File.ReadAllText(Path.Combine(DataFolder, "settings.txt")); } }

	/// <summary>
	/// Starts the game and waits until the title page takes input (the title state builds its
	/// island, then waits a second in black).
	/// </summary>
	void Start()
	{
		mTitleBuilt = false;
		ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(ProteusGame).Assembly.Location + "\" window");
		info.WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../001_Proteus");
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		info.RedirectStandardError = true;
		info.EnvironmentVariables["HOME"] = mHome;
		info.EnvironmentVariables["SDL_AUDIODRIVER"] = "dummy";
		info.EnvironmentVariables["PATH"] = Path.Combine(mHome, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
		mGame = new Process();
		mGame.StartInfo = info;
		mGame.OutputDataReceived += OnOutput;
		mGame.ErrorDataReceived += OnOutput;
		mGame.Start();
		mGame.BeginOutputReadLine();
		mGame.BeginErrorReadLine();
		for (int i = 0; i < 600 && !mTitleBuilt && !mGame.HasExited; i++)
		{
			Thread.Sleep(100);
		}
		Assert.True(mTitleBuilt, mOutput);
		Thread.Sleep(2500);
	}

	void OnOutput(object sender, DataReceivedEventArgs e)
	{
		if (e.Data == null || e.Data.StartsWith("GL_"))
			return;
		lock (this)
			mOutput += e.Data + "\n";
		mTitleBuilt |= e.Data.Contains("Building heightmap");
	}

	static void XDo(string args)
	{
		using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
			p.WaitForExit();
		Thread.Sleep(700);
	}

	static void Key(string key)
	{
		XDo("keydown " + key + " sleep 0.3 keyup " + key);
	}

	static void Click(int x, int y)
	{
		XDo("mousemove " + x + " " + y + " sleep 0.2 mousedown 1 sleep 0.3 mouseup 1");
	}

	void AssertQuits()
	{
		Assert.True(mGame.WaitForExit(20000), "still running\n" + mOutput);
		mGame.WaitForExit();
		Assert.Equal(0, mGame.ExitCode);
		Assert.DoesNotContain("Exception", mOutput);
	}

	string[] Screenshots()
	{
		string folder = Path.Combine(DataFolder, "Postcards");
		return Directory.Exists(folder) ? Directory.GetFiles(folder, "Proteus-*.png") : new string[0];
	}

	/// <summary>
	/// F9's screenshot of what is on the screen now.
	/// </summary>
	Bitmap Screenshot()
	{
		int before = Screenshots().Length;
		Key("F9");
		string[] shots = Screenshots();
		Assert.Equal(before + 1, shots.Length);
		Array.Sort(shots);
		return new Bitmap(shots[shots.Length - 1]);
	}

	public void Dispose()
	{
		if (mGame != null && !mGame.HasExited)
		{
			mGame.Kill();
			mGame.WaitForExit();
		}
		if (Directory.Exists(mHome))
			Directory.Delete(mHome, true);
	}

	[Fact]
	public void StartReachesTheTitleWritesSettingsAndEscapeQuits()
	{
		Assert.NotEqual(IntPtr.Zero, sDisplay);
		Start();
		Assert.StartsWith("WindowSize ", SettingsText);
		Assert.Contains("Fullscreen False", SettingsText);
		Key("Escape");
		AssertQuits();
	}

	[Fact]
	public void TheExitButtonQuits()
	{
		Start();
		Click(660, 550);
		AssertQuits();
	}

	[Fact]
	public void OptionsAcceptKeepsCancelDropsResetRestoresAndTheNextStartReadsThem()
	{
		Start();
		Key("o");
		// The first row of the Controls tab: Invert Y, Yes by default; ">" turns it to No.
		Click(824, 125);
		Click(720, 550); // Accept
		Assert.Contains("InvertY False", SettingsText);
		Key("o");
		Click(824, 125);
		Click(240, 550); // Cancel
		Key("Escape");
		AssertQuits();
		Assert.Contains("InvertY False", SettingsText);

		// Settings are written back as read at start-up, a comment line in them included.
		File.WriteAllText(Path.Combine(DataFolder, "settings.txt"), "# mine\n" + SettingsText);
		Start();
		Assert.Contains("InvertY False", SettingsText);
		Key("o");
		Click(480, 550); // Reset
		Click(720, 550); // Accept
		Assert.Contains("InvertY True", SettingsText);
		Key("Escape");
		AssertQuits();
	}

	[Fact]
	public void HelpAndCreditsOpenFromTheirButtonsAndClose()
	{
		Start();
		Click(540, 550); // Help
		Key("Escape"); // closes Help, so the game goes on
		Thread.Sleep(3000);
		Assert.False(mGame.HasExited);
		Click(420, 550); // Credits
		Click(100, 100); // closes them
		Key("Escape");
		AssertQuits();
	}

	[Fact]
	public void AltEnterTogglesFullscreenAtTheScreensSize()
	{
		Start();
		XDo("keydown alt keydown Return sleep 0.3 keyup Return keyup alt");
		Thread.Sleep(2000);
		Assert.Contains("Fullscreen True", SettingsText);
		using (Bitmap shot = Screenshot())
		{
			Assert.Equal(1280, shot.Width);
			// Drawn over the whole screen: the ground reaches its bottom right corner.
			Assert.Equal(shot.GetPixel(200, 690), shot.GetPixel(1270, 790));
		}
		XDo("keydown alt keydown Return sleep 0.3 keyup Return keyup alt");
		Thread.Sleep(2000);
		Assert.Contains("Fullscreen False", SettingsText);
		using (Bitmap shot = Screenshot())
			Assert.Equal(960, shot.Width);
		Key("Escape");
		AssertQuits();
	}

	[Fact]
	public void F9SavesAPostcardPngCarryingTheGamesTag()
	{
		Start();
		using (Bitmap shot = Screenshot())
		{
			Assert.Equal(960, shot.Width);
			Assert.True(new WwBuffer(Steganographer.Decode(shot)).ValidateString("Proteus"));
		}
		Key("Escape");
		AssertQuits();
	}

	[Fact]
	public void TheDownArrowShowsThePostcardsAndTheirFolderGoesToTheOpener()
	{
		// The desktop's opener, standing in to say what it was handed.
		string opener = Path.Combine(mHome, "bin", "xdg-open");
		Directory.CreateDirectory(Path.GetDirectoryName(opener));
		File.WriteAllText(opener, "#!/bin/sh\necho \"$@\" > \"" + mHome + "/opened.txt\"\n");
		Process.Start("chmod", "+x " + opener).WaitForExit();

		// A postcard as a game saves it: the tag, the version and the world's data.
		Directory.CreateDirectory(Path.Combine(DataFolder, "Postcards"));
		PostcardTests.SaveCard(Path.Combine(DataFolder, "Postcards", "card.png"), PostcardTests.CardData(4242));

		Start();
		Thread.Sleep(2000); // out of the black
		// Sky above the horizon, ground below it.
		using (Bitmap shot = Screenshot())
			Assert.NotEqual(shot.GetPixel(20, 500), shot.GetPixel(20, 20));
		Click(480, 576); // the down arrow
		Thread.Sleep(2000);
		// The horizon has gone up past the top: the ground, with the postcards on it, fills the screen.
		using (Bitmap shot = Screenshot())
			Assert.Equal(shot.GetPixel(20, 500), shot.GetPixel(20, 20));
		Click(100, 588); // "Go to postcard folder..."
		Thread.Sleep(1000);
		Assert.Equal(Path.Combine(DataFolder, "Postcards"), File.ReadAllText(Path.Combine(mHome, "opened.txt")).Trim());
		Key("Escape");
		AssertQuits();
	}
}
