/*
 * Draws a looping credits roll that scrolls upward. The constructor loads five spacer images and a
 * closing image, and fills five titled CreditsCategory lists. Update only advances a scroll
 * offset. Render works out every element's position from that offset again each frame and draws
 * only the text that falls on screen. The sections go top to bottom with a spacer image between
 * each pair, and the feedback names are laid out in a grid. Render sets the offset back to zero
 * once the closing image has passed the top edge, which restarts the roll.
 */
using System.Collections.Generic;
using System.Drawing;
using MonoSource;
using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Filing;

namespace Proteus.Game
{
	/// <summary>
	/// Scrolling text credits, shown when the game completes.
	/// </summary>
	internal class Credits
	{
		/// <summary>
		/// Parallel lists filled in the constructor: the sprite at index i draws the texture loaded
		/// at index i, from credits_spacer1 to credits_spacer5.
		/// </summary>
		List<TextureHandle> mSpacerTextures = new List<TextureHandle>();
		List<GLSprite> mSpacerSprites = new List<GLSprite>();

		/// <summary>
		/// Scroll rate in offset units per unit of timeDelta. Render multiplies the offset by the
		/// width-based scale, so on-screen speed grows with window width, e.g. 20 × 2 = 40 pixels
		/// per unit at 1500 wide.
		/// </summary>
		float mSpeed = 20;

		private CreditsCategory mMainCredits;
		private CreditsCategory mAdditionalCode;
		private CreditsCategory mFeedback;
		private CreditsCategory mSampleCredits;
		private CreditsCategory mSpecialThanks;

		TextureHandle mCatTexture;
		GLSprite mCatSprite;

		/// <summary>
		/// Index of the first spacer drawn. Each later spacer takes the next index and wraps after
		/// the last, so a new Credits instance starts the spacer sequence at a random point.
		/// </summary>
		int mSpacerIDStart;
		/// <summary>
		/// Accumulated scroll distance. Update grows it and Render sets it back to zero.
		/// </summary>
		float mProgress;

		public Credits()
		{
			WwRandom r = new WwRandom();
			// Reduced modulo five, the number of spacer sprites loaded below.
			mSpacerIDStart = r.Next() % 5;
			for (int i=1; i<=5; ++i)
			{
				TextureHandle tex = TextureLoader.Instance.Load("resources/bitmaps/credits_spacer"+i+".png");
				mSpacerTextures.Add(tex);
				mSpacerSprites.Add(new GLSprite(TextureLoader.Instance.GetTexture(tex)));
			}

			mCatTexture = TextureLoader.Instance.Load("resources/bitmaps/credits_spacer_cat.png");
			mCatSprite = new GLSprite(TextureLoader.Instance.GetTexture(mCatTexture));

			mMainCredits = new CreditsCategory("Development");
			mMainCredits.Credits.AddRange(new string[]{
				"Tobin Arkwright (code, art, design)",
				"Elias Morvane (music, design)",
				});
			mAdditionalCode = new CreditsCategory("Additional code");
			mAdditionalCode.Credits.Add("Lorcan Pell (Paper Harbor)");
			mAdditionalCode.Credits.Add("Rowan Ferris");
			mFeedback = new CreditsCategory("Feedback, help, support & critique");
			mFeedback.Credits.AddRange(new string[]{
				"Anselm Vantrell",
				"Basil Quorn",
				"Corwin Fairlaw",
				"Dorian Pettifer",
				"Emrys Holloway",
				"Fabian Lindqvar",
				"Gideon Ashmore",
				"Hector Brindle",
				"Ivo Tanbridge",
				"Julius Marrow",
				"Leandro Quivet",
				"Milo Pentecost",
				"Nestor Galbraith",
				"Oswin Carrow",
				"Piers Whitlock",
				"Quentin Solari",
				"Rasmus Eklind",
				"Silas Farrant",
				"TK Vondel",
				"Ulric Steinhalde",
				"Viktor Nordahl",
				"Wendell Crane",
				"Ambrose Tilling",
				"Bogdan Verenko",
				"Tarek Haddani",
				"Cedric Amblin",
				"Dexter Moyle",
				"Lupo",
				"Evan Tarrow",
				"Felix Zhou",
				"Gustav Ebbink",
				"Hollis Copper",
				"Ignatius Merrow",
				"Jerome Callery",
				"Yannick Duvoir",
				"Kasper Thorne",
				"Linus Varga",
				"Martin Oakes",
				"Nadia Fernlow",
				"Otis Brandt",
				"Porter Glennan",
				"Quinn Halvorsen",
				"Reid Castellan",
				"Stellan Pike",
				"Hugo Morvane",
				"Bram Morvane",
				"Tobias Greer",
				"Urban Delacroix",
				"Vidal Serrat",
				"Wyatt Slate",
				"Iñigo Valcarce",
				"Beatrix Lunde",
				"Clement Harrow",
				"Declan Fenwick",
				"Edmond Laurent",
				"Forrest Kemble",
				"Greta Winslow",
				"Howard Bellamy",
				"Ivy Quillby",
				"Rupert Quillby",
				"Jonah Merriweather",
				"Karlis Vejs",
				});
			// Only the names are sorted. The closing line is appended after the sort so it stays
			// last, which Render relies on when it draws the final entry on its own centred row.
			mFeedback.Credits.Sort();
			mFeedback.Credits.Add("and everyone on the Proteus forums, and everyone else who helped!");

			mSampleCredits = new CreditsCategory("Sample credits");
			mSampleCredits.Credits.AddRange(new string[] {
				"From freesound.org:",
				"\"rain.wav\" by mistvale",
				"\"chair squeek.wav\" by lowtidehum",
				"\"Gentle Sea on Flat Beach\" by coralwaves",
				"\"evening_in_the_forest\" by birchgrove",
				"Soundtrack includes portions of \"Daphnis et Chloe,\" by Maurice Ravel",
				});

			mSpecialThanks = new CreditsCategory("Special Thanks");
			mSpecialThanks.Credits.Add("Mira (and Otto)");
		}

		public void Update(float timeDelta)
		{
			mProgress += timeDelta * mSpeed;
			//Note: rendering code commonly concludes that mProgress needs to be reset to zero.
		}

		public void Render()
		{
			int spacerSpriteID = mSpacerIDStart;

			int exw = ProteusGame.ProteusInstance.ScreenWidth;
			int exh = ProteusGame.ProteusInstance.ScreenHeight;

			// Layout scales with window width: body text uses width/750 and titles use width/500.
			// At 1500 pixels wide, body text is drawn at 2× and titles at 3×.
			float scale = exw / 750.0f;
			float titleScale = exw / 500.0f;
			ColorF white = new ColorF(1,1,1,1);
			float spacerW = 64;
			float spacerH = 64;
			ColorF spacerColor = new ColorF(1,1,1,0.5f);

			// Top of the first title. At offset 0 it sits at the bottom edge (exh), just out of
			// view, and it rises by scale pixels per unit of progress. Every later element is
			// placed by adding spacing to curY, so no positions are stored between frames.
			float curY = exh - (mProgress * scale);

			float titleSpacing = ProteusGame.ProteusInstance.FontFancy.GetLineHeight(titleScale);
			float lineSpacing = ProteusGame.ProteusInstance.FontFancy.GetLineHeight(scale);

			// Each line advances one and a half line heights. After each section the gap is 2.5
			// times that (3.75 line heights), and a spacer image is drawn in it.
			float titleSpace = titleSpacing * 1.5f;
			float lineSpace = lineSpacing * 1.5f;
			float sectionSpace = lineSpace * 2.5f;

			// Every text line uses this visibility test. A line is drawn while its top lies
			// between one line height above the top edge and the bottom edge. Off-screen lines are
			// skipped but still advance curY.
			if (curY > -titleSpacing && curY < exh)
			{
				ProteusGame.ProteusInstance.FontFancy.Draw(
					mMainCredits.Title,
					new RectangleF(0, curY, exw, exh),
					BitmapFont.HorizontalJustification.Center,
					BitmapFont.VerticalJustification.Top,
					0.0f, white, titleScale);
			}
			curY += titleSpace;

			foreach (string line in mMainCredits.Credits)
			{
				if (curY > -lineSpacing && curY < exh)
				{
					ProteusGame.ProteusInstance.FontFancy.Draw(
						line,
						new RectangleF(0, curY, exw, exh),
						BitmapFont.HorizontalJustification.Center,
						BitmapFont.VerticalJustification.Top,
						0.0f, white, scale);
				}
				curY += lineSpace;
			}


			// The 64×64 source is drawn at 64×scale pixels, centred horizontally and at half
			// alpha. At 1500 wide that is 128 pixels square starting at x 686. Spacers are drawn
			// without the visibility test.
			mSpacerSprites[spacerSpriteID].Draw(
				new Rectangle(0, 0, (int)spacerW, (int)spacerH),
				new Rectangle((int)(exw / 2 - scale * spacerW / 2), (int)curY, (int)(scale * spacerW), (int)(scale * spacerH)),
				spacerColor.GetColor(), false, false, 0); 
			curY += sectionSpace;


			if (curY > -titleSpacing && curY < exh)
			{
				ProteusGame.ProteusInstance.FontFancy.Draw(
					mAdditionalCode.Title,
					new RectangleF(0, curY, exw, exh),
					BitmapFont.HorizontalJustification.Center,
					BitmapFont.VerticalJustification.Top,
					0.0f, white, titleScale);
			}
			curY += titleSpace;

			foreach (string line in mAdditionalCode.Credits)
			{
				if (curY > -lineSpacing && curY < exh)
				{
					ProteusGame.ProteusInstance.FontFancy.Draw(
						line,
						new RectangleF(0, curY, exw, exh),
						BitmapFont.HorizontalJustification.Center,
						BitmapFont.VerticalJustification.Top,
						0.0f, white, scale);
				}
				curY += lineSpace;
			}


			// Move to the next spacer image, wrapping to 0 after the last.
			++spacerSpriteID;
			if (spacerSpriteID >= mSpacerSprites.Count)
				spacerSpriteID = 0;
			mSpacerSprites[spacerSpriteID].Draw(
				new Rectangle(0, 0, (int)spacerW, (int)spacerH),
				new Rectangle((int)(exw / 2 - scale * spacerW / 2), (int)curY, (int)(scale * spacerW), (int)(scale * spacerH)),
				spacerColor.GetColor(), false, false, 0);
			curY += sectionSpace;


			if (curY > -titleSpacing && curY < exh)
			{
				ProteusGame.ProteusInstance.FontFancy.Draw(
					mFeedback.Title,
					new RectangleF(0, curY, exw, exh),
					BitmapFont.HorizontalJustification.Center,
					BitmapFont.VerticalJustification.Top,
					0.0f, white, titleScale);
			}
			curY += titleSpace;

			// All entries but the last are drawn as a grid. The last entry, the closing line, gets
			// its own centred row below.
			int numNames = mFeedback.Credits.Count;
			int nameI = 0;
			// Starts with three columns and drops to two, then one, while a column is narrower
			// than a sample long string measured at the body scale. exw / columns is integer
			// division, e.g. 1500 / 3 = 500.
			int columns = 3;
			float availableWidth = exw / columns;
			while (availableWidth < ProteusGame.ProteusInstance.FontFancy.GetStringWidth("Quite a long name plus space", scale))
			{
				--columns;
				availableWidth = exw / columns;
				if (columns == 1)
					break;
			}
			// Each pass draws one row of up to columns names. nameI advances for every cell, even
			// off screen or past the grid, so names never shift between columns while scrolling.
			// With 8 entries and 3 columns, rows start at entries 0, 3 and 6; the third row has
			// one name, and entry 7 is left for the row below.
			for (int i = 0; i < numNames - 1; i+=columns)
			{
				for (int j = 0; j < columns; ++j)
				{
					// Each cell is availableWidth wide and the name is centred inside it.
					float x = j * availableWidth;
					if (curY > -lineSpacing && curY < exh && nameI < numNames - 1)
					{
						ProteusGame.ProteusInstance.FontFancy.Draw(
							mFeedback.Credits[nameI],
							new RectangleF(x, curY, availableWidth, exh),
							BitmapFont.HorizontalJustification.Center,
							BitmapFont.VerticalJustification.Top,
							0.0f, white, scale);
					}
					nameI++;
				}
				curY += lineSpace;
			}

			//print last line
			if (curY > -lineSpacing && curY < exh)
			{
				// Indexes numNames - 1, so the category must hold at least one entry.
				ProteusGame.ProteusInstance.FontFancy.Draw(
					mFeedback.Credits[numNames-1],
					new RectangleF(0, curY, exw, exh),
					BitmapFont.HorizontalJustification.Center,
					BitmapFont.VerticalJustification.Top,
					0.0f, white, scale);
			}

			curY += lineSpace;

			++spacerSpriteID;
			if (spacerSpriteID >= mSpacerSprites.Count)
				spacerSpriteID = 0;
			mSpacerSprites[spacerSpriteID].Draw(
				new Rectangle(0, 0, (int)spacerW, (int)spacerH),
				new Rectangle((int)(exw / 2 - scale * spacerW / 2), (int)curY, (int)(scale * spacerW), (int)(scale * spacerH)),
				spacerColor.GetColor(), false, false, 0);
			curY += sectionSpace;


			if (curY > -titleSpacing && curY < exh)
			{
				ProteusGame.ProteusInstance.FontFancy.Draw(
					mSampleCredits.Title,
					new RectangleF(0, curY, exw, exh),
					BitmapFont.HorizontalJustification.Center,
					BitmapFont.VerticalJustification.Top,
					0.0f, white, titleScale);
			}
			curY += titleSpace;

			foreach (string line in mSampleCredits.Credits)
			{
				if (curY > -lineSpacing && curY < exh)
				{
					ProteusGame.ProteusInstance.FontFancy.Draw(
						line,
						new RectangleF(0, curY, exw, exh),
						BitmapFont.HorizontalJustification.Center,
						BitmapFont.VerticalJustification.Top,
						0.0f, white, scale);
				}
				curY += lineSpace;
			}

			mSpacerSprites[spacerSpriteID].Draw(
				new Rectangle(0, 0, (int)spacerW, (int)spacerH),
				new Rectangle((int)(exw / 2 - scale * spacerW / 2), (int)curY, (int)(scale * spacerW), (int)(scale * spacerH)),
				spacerColor.GetColor(), false, false, 0);

				curY += sectionSpace;

			if (curY > -titleSpacing && curY < exh)
			{
				ProteusGame.ProteusInstance.FontFancy.Draw(
					mSpecialThanks.Title,
					new RectangleF(0, curY, exw, exh),
					BitmapFont.HorizontalJustification.Center,
					BitmapFont.VerticalJustification.Top,
					0.0f, white, titleScale);
			}
			curY += titleSpace;

			foreach (string line in mSpecialThanks.Credits)
			{
				if (curY > -lineSpacing && curY < exh)
				{
					ProteusGame.ProteusInstance.FontFancy.Draw(
						line,
						new RectangleF(0, curY, exw, exh),
						BitmapFont.HorizontalJustification.Center,
						BitmapFont.VerticalJustification.Top,
						0.0f, white, scale);
				}
				curY += lineSpace;
			}

			// The closing image takes the place of a spacer after the last section, with the same
			// size, centring and alpha.
			mCatSprite.Draw(
				new Rectangle(0, 0, (int)spacerW, (int)spacerH),
				new Rectangle((int)(exw / 2 - scale * spacerW / 2), (int)curY, (int)(scale * spacerW), (int)(scale * spacerH)),
				spacerColor.GetColor(), false, false, 0);

			// curY now marks the bottom of the closing image.
			curY += (scale * spacerH);

			// Once that bottom has scrolled above the top edge, the whole roll is off screen. The
			// offset returns to zero and the next frame starts again from the bottom edge.
			if (curY < 0)
				mProgress = 0;

			// Flushes the shared Batcher after all of this frame's credits draws.
			Batcher.Instance.Flush();
		}
	}
}
