/*
 * Shows a three-row controls screen, where each row pairs a picture cut from one help texture with
 * help text beside it. Each picture is drawn twice over the same destination. First comes a base
 * cell at half alpha, then a cell two cells to the right with an oscillator-driven alpha, so the
 * two frames fade into each other. Update only advances the oscillator, and Render lays everything
 * out from the current screen size each frame.
 */
using System.Drawing;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Filing;

namespace Proteus.Game
{
	internal class HelpScreen
	{
		/// <summary>
		/// Row order: index 0 goes beside the keyboard/mouse picture, 1 beside the joypad and 2
		/// beside the explore picture. \r\n breaks each string into lines.
		/// </summary>
		private static string[] mHelpTexts = new string[] { "Move with WASD (configurable). \r\nLook around with the mouse.\r\nLeft & Right mouse buttons also move.", "Q toggles walk forward, space sits.\r\nOn an Xbox360 pad: \r\nMove with left stick, Look with right stick.", "Each island is unique, but familiar.\r\nPress F9 to save a postcard. \r\nExplore." };
		private TextureHandle mTexture;
		private Jalromex.Drawing.GLSprite mSprite;
		private Jalromex.Core.Oscillator mOscillator;

		private Rectangle mSrcKeyboardMouse;
		private Rectangle mSrcJoypad;
		private Rectangle mSrcExplore;

		private Rectangle mSrcKeyboardMouse2;
		private Rectangle mSrcJoypad2;
		private Rectangle mSrcExplore2;
		/// <summary>
		/// Size in texture pixels of one cell in the help texture. The keyboard/mouse picture spans
		/// two cells across.
		/// </summary>
		int cellSize = 128;

		public HelpScreen()
		{
			mOscillator = new Jalromex.Core.Oscillator(1.0f, 4.0f, 0.0f);
			mTexture = TextureLoader.Instance.Load("resources/bitmaps/help.png");
			mSprite = new Jalromex.Drawing.GLSprite(TextureLoader.Instance.GetTexture(mTexture));

			// Base cells: keyboard/mouse at (0,0) sized 256×128, joypad at (0,128), explore at
			// (128,128).
			mSrcKeyboardMouse = new Rectangle(0, 0, cellSize * 2, cellSize);
			mSrcJoypad = new Rectangle(0, cellSize, cellSize, cellSize);
			mSrcExplore = new Rectangle(cellSize, cellSize, cellSize, cellSize);
			// Rectangle is a struct, so this assignment copies it and Offset moves only the copy.
			// The copy shifts 256 texture pixels right, giving the alternate frame for each
			// picture.
			mSrcKeyboardMouse2 = mSrcKeyboardMouse;
			mSrcKeyboardMouse2.Offset(cellSize * 2, 0);
			mSrcJoypad2 = mSrcJoypad;
			mSrcJoypad2.Offset(cellSize * 2, 0);
			mSrcExplore2 = mSrcExplore;
			mSrcExplore2.Offset(cellSize * 2, 0);
		}

		public void Update(float timeDelta)
		{
			mOscillator.Update(timeDelta);
		}

		public void Render()
		{
			var font = ProteusGame.ProteusInstance.FontFancy;
			
			int totalWidth = ProteusGame.ProteusInstance.ScreenWidth;
			int totalHeight = ProteusGame.ProteusInstance.ScreenHeight;
			// Margins are a ninth of each screen dimension, and the three rows share the height
			// left between them. For example, 1920×1080 gives margins of 213 and 120 and rows 280
			// pixels tall.
			int vSpace = totalHeight / 9;
			int hSpace = totalWidth / 9;
			int imgSize = (totalHeight - vSpace * 2) / 3;
			int textOffset = imgSize / 3;
			int textStartOffsetY = font.LineHeight / 2;
			// Text scale comes from the row height: 280 / LineHeight / 5, so a font with
			// LineHeight 40 is drawn at 1.4.
			float textScale = (float)imgSize / (float)font.LineHeight / 5.0f;

			// Width left for text beside a one-cell picture. The keyboard/mouse text loses a
			// further imgSize because its picture is two cells wide.
			int textWidth_Others = totalWidth - hSpace * 2 - imgSize - textOffset;

			// The keyboard/mouse destination is two rows wide, matching its two-cell source, and
			// it starts two rows in from the right margin.
			Rectangle dstKeyboardMouse = new Rectangle(totalWidth - hSpace - (imgSize * 2), vSpace, (imgSize * 2), imgSize);
			Rectangle dstJoypad = new Rectangle(hSpace, vSpace + imgSize,imgSize,imgSize);
			Rectangle dstExplore = new Rectangle(totalWidth - hSpace - imgSize, vSpace + (imgSize + imgSize), imgSize, imgSize);

			Rectangle dstKeyboardMouse_Text = new Rectangle(hSpace, vSpace + textStartOffsetY, textWidth_Others - imgSize, imgSize);
			Rectangle dstJoypad_Text = new Rectangle(hSpace + imgSize + textOffset, vSpace + imgSize + textStartOffsetY, textWidth_Others, imgSize);
			Rectangle dstExplore_Text = new Rectangle(hSpace, vSpace + imgSize + imgSize + textStartOffsetY, textWidth_Others, imgSize);

			// Base frames are drawn first at half alpha, then the alternate frames are drawn over
			// them with the oscillating alpha.
			Color color = new ColorF(1, 1, 1, 0.5f).GetColor();
			mSprite.Draw(
				mSrcKeyboardMouse,
				dstKeyboardMouse,
				color,false,false,0);
			
			mSprite.Draw(
				mSrcJoypad,
				dstJoypad,
				color,false,false,0);

			mSprite.Draw(
				mSrcExplore,
				dstExplore,
				color,false,false,0);
			// Maps the oscillator value from the range -1..1 onto an alpha of 0..1.
			float alpha = Utils.Lerp(mOscillator.GetValue(), -1.0f, 1.0f, 0.0f, 1.0f, true);
			ColorF fadeWhite = new ColorF(1,1,1,alpha);
			Color fadeColor = fadeWhite.GetColor();
			mSprite.Draw(
				mSrcKeyboardMouse2,
				dstKeyboardMouse,
				fadeColor,false,false,0);

			mSprite.Draw(
				mSrcJoypad2,
				dstJoypad,
				fadeColor,false,false,0);

			mSprite.Draw(
				mSrcExplore2,
				dstExplore,
				fadeColor,false,false,0);

			ColorF fullWhite = new ColorF(1,1,1,1);
			// Text left of its picture is right-justified so it ends near the picture. The joypad
			// text sits right of its picture and is left-justified.
			font.Draw(
				mHelpTexts[0],
				dstKeyboardMouse_Text,
				BitmapFont.HorizontalJustification.Right,
				BitmapFont.VerticalJustification.Center,
				0.0f, fullWhite, textScale);

			font.Draw(
				mHelpTexts[1],
				dstJoypad_Text,
				BitmapFont.HorizontalJustification.Left,
				BitmapFont.VerticalJustification.Center,
				0.0f, fullWhite, textScale);

			font.Draw(
				mHelpTexts[2],
				dstExplore_Text,
				BitmapFont.HorizontalJustification.Right,
				BitmapFont.VerticalJustification.Center,
				0.0f, fullWhite, textScale);
			
						// Flushes the shared Batcher after this screen's draws.
						Batcher.Instance.Flush();
		}
	}
}
