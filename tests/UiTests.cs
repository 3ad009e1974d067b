using System.Drawing;
using System.Reflection;
using Jalromex.Input;
using Jalromex.UI;
using Tao.Sdl;
using Xunit;

[CollectionDefinition("SDL window", DisableParallelization = true)]
public class SdlWindowCollection
{
}

/// <summary>
/// Drives Jalromex.UI through UI.Update as the title screen does. The UI finds the widget under
/// the pointer from SDL, so an SDL window is opened (under Xvfb) and the pointer warped into it.
/// It runs apart from the other tests, as SDL's X11 start does not mix with them on other threads.
/// </summary>
[Collection("SDL window")]
public class UiTests
{
	class CommandArgs : UiEventArgs
	{
	}

	class Page : Window
	{
		public int Commands;

		public Page(UI ui)
			: base(ui, null, new Rectangle(0, 0, 320, 240), false)
		{
		}

		public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
		{
			if (message is CommandArgs)
			{
				Commands++;
				return true;
			}
			return base.ReceiveMessage(SourceWidget, message);
		}
	}

	static UiTests()
	{
		Sdl.SDL_Init(Sdl.SDL_INIT_VIDEO | Sdl.SDL_INIT_NOPARACHUTE);
		SdlDotNet.Graphics.Video.SetVideoMode(320, 240, 32, false, false, false, false, true);
	}

	UI mUi = new UI(new Rectangle(0, 0, 320, 240), null);
	Page mPage;
	KeyboardStateRecorder mKeys = new KeyboardStateRecorder();
	MouseStateRecorder mMouse = new MouseStateRecorder();

	public UiTests()
	{
		mPage = new Page(mUi);
		Button button = new Button(mUi, mPage.Pane, new Rectangle(100, 100, 80, 32));
		button.OnReleasedMessage = new CommandArgs().WithDestinationWidget(mPage);
		mPage.Pane.AddWidget(button);
		mUi.AddWindow(mPage);
	}

	/// <summary>
	/// Puts the pointer at (x, y) with the left button's state of the frame before and now.
	/// </summary>
	void Frame(short x, short y, bool wasDown, bool down)
	{
		mMouse.WarpMouse(x, y);
		for (int i = 0; i < 50 && SdlDotNet.Input.Mouse.MousePosition != new Point(x, y); i++)
		{
			System.Threading.Thread.Sleep(10);
			Sdl.SDL_PumpEvents();
		}
		SetButtons("mPreviousButtons", wasDown);
		SetButtons("mButtons", down);
		mUi.Update(mKeys, mMouse);
	}

	void SetButtons(string field, bool down)
	{
		typeof(MouseStateRecorder).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
			.SetValue(mMouse, down ? Sdl.SDL_BUTTON_LMASK : (byte)0);
	}

	[Fact]
	public void PressAndReleaseOverAButtonSendsItsMessage()
	{
		Frame(120, 110, false, false);
		Frame(120, 110, false, true);
		Frame(120, 110, true, false);
		Assert.Equal(1, mPage.Commands);
	}

	[Fact]
	public void ReleaseAwayFromTheButtonSendsNothing()
	{
		Frame(120, 110, false, true);
		Frame(20, 20, true, true);
		Frame(20, 20, true, false);
		Assert.Equal(0, mPage.Commands);
	}

	[Fact]
	public void AHiddenWindowTakesNoInput()
	{
		mPage.Hide();
		Frame(120, 110, false, true);
		Frame(120, 110, true, false);
		Assert.Equal(0, mPage.Commands);
		Assert.Null(mUi.MouseOverWidget);
	}

	[Fact]
	public void ARightAnchoredWidgetKeepsItsDistanceFromTheRightEdge()
	{
		Widget widget = new Widget(mUi, mPage.Pane, new Rectangle(260, 10, 40, 20));
		widget.AnchorH = AnchorH.Right;
		widget.AnchorOffsetRight = 20;
		mPage.Pane.AddWidget(widget);
		mPage.Width = 500;
		mUi.Update(mKeys, mMouse);
		Assert.Equal(500 - 20, widget.WorldRect.Right);
	}
}
