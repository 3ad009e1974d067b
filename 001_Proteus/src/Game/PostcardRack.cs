/*
 * Loads postcard images from the game data folder, groups them into rows by world seed, and shows
 * them as a scrollable grid of up to five rows of six cards. The constructor only creates Postcard
 * objects. UpdateLoad must then be called repeatedly to read each file, either one at a time on a
 * worker thread or all at once when a safeload.txt file exists, and AllLoaded reports when the
 * queue is empty. Draw sets the shared card sizes and the top of the first row, and Update relies
 * on these when it maps the mouse to a row. Update turns drags, the wheel and clicks into
 * scrolling and returns the clicked card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalromex.Maths;
using Jalromex.Core;
using System.Drawing;
using System.Threading;
using Jalromex.Drawing;
using SdlDotNet.Graphics;
using SdlDotNet.Input;

namespace Proteus.Game
{
public class PostcardRack : IDisposable
{
	/// <summary>
	/// Postcards created but not yet read. UpdateLoad removes each one as it finishes, so an empty
	/// list means loading is complete.
	/// </summary>
	private List<Postcard> mUnsortedPostcards = new List<Postcard>();
	private List<PostcardRow> mPostcardRows = new List<PostcardRow>();
	private Thread mWorkerThread;
	/// <summary>
	/// Index of the first visible row, which Scroll keeps between 0 and the row count minus
	/// maxRows.
	/// </summary>
	private int mCurrentTopRow;

	public const int maxNumOnRow = 6;
	public const int maxRows = 5;
	/// <summary>
	/// Card size and spacing, shared with PostcardRow. Each Draw sets them from the screen size, so
	/// they stay zero until the first Draw.
	/// </summary>
	public static int w,h;
	public static int spacingX,spacingY,border;
	public static int barThickness = 2;
	public static int middleBarThickness = 6;
	private int mFirstRowTop;
	/// <summary>
	/// Row chosen by the current horizontal drag, or -1. While it is not -1, vertical drag
	/// scrolling is blocked; releasing the button resets it.
	/// </summary>
	private int mRowToScroll = -1;
	private Vector2i mMouseDragVector;
	private Vector2i mMousePosLastFrame = new Vector2i(-1,-1);
	private Vector2i mMouseMove;
	public bool mDontUseThreads;

	public PostcardRack()
	{
		// Read postcards from user data folder
		string[] postcardPaths = GameState_Title.EnumerateFiles(Jalromex.Core.Game.Instance.GameDataLocation + "/Postcards", "*.png", true);
		// Only the presence of this file matters: it switches loading to the single-threaded path,
		// and its contents are never read.
		mDontUseThreads = System.IO.File.Exists(Jalromex.Core.Game.Instance.GameDataLocation + "/Postcards/safeload.txt");

		Postcard pc;
		foreach (string s in postcardPaths)
		{
			// A postcard whose constructor throws is skipped, so it never enters the load queue.
			try
			{
				pc = new Postcard(s);
				mUnsortedPostcards.Add(pc);
			}
			catch
			{}
		}
	}

	public void Draw(int y, Vector2i pickedPostcard, float zoomProgress, Jalromex.Drawing.GLSprite borderSprite)
	{
		mFirstRowTop = y;
		// Example: a 1280x720 screen gives w 142, h 80 and spacingX 17, and below a left edge x of
		// 640 - 6*159/2 = 163, which centres six slots.
		w=Video.Screen.Width/9;
		h=Video.Screen.Height/9;
		spacingX = w/8;
		spacingY = 32;
		border = 5;

		int x = Video.Screen.Width/2 - maxNumOnRow*(w+spacingX)/2;
		Rectangle rect = new Rectangle(x, mFirstRowTop,w,h);
		if (mPostcardRows.Count > 0)
		{
			for (int i = mCurrentTopRow, j = Math.Min(mPostcardRows.Count,mCurrentTopRow + maxRows); i < j; i++)
			{
				// The flag is true when any card is picked (zooming). Only the picked row receives
				// the card index; the other rows get -1.
				mPostcardRows[i].Draw(
					rect,
					pickedPostcard.X > -1 && pickedPostcard.Y > -1,
					(pickedPostcard.Y==i) ? pickedPostcard.X : -1,
					zoomProgress,
					borderSprite);
				rect.Y += h+spacingY;
				rect.X = x;
			}

			// Side scroll bar
			if (pickedPostcard.X == -1 && pickedPostcard.Y==-1)
			{
				// Fraction of the rows that is visible. For example, 12 rows give the thumb 5/12
				// of the bar, and a top row of 3 starts it a quarter of the way down. With five
				// rows or fewer the fraction is at least 1, and no bar is drawn.
				float barWidthFrac = (float)maxRows / mPostcardRows.Count;
				int barX = x - spacingX - middleBarThickness;
				int barY = y;
				int barH = maxRows*(h+spacingY) - spacingY;
				if (barWidthFrac < 1)
				{
					float barStart = (float)mCurrentTopRow / mPostcardRows.Count;
					borderSprite.Draw(
						new Rectangle(0,0,1,1),
						new Rectangle(barX,barY,barThickness,barH),
						System.Drawing.Color.FromArgb(120,255,255,255),false,false,0);
					borderSprite.Draw(
						new Rectangle(0,0,1,1),
						new Rectangle(barX - (middleBarThickness-barThickness)/2, barY + (int)(barStart*barH),middleBarThickness,(int)(barH*barWidthFrac)),
						System.Drawing.Color.White,false,false,0);
				}
			}
		}
		else
		{
			ProteusGame.ProteusInstance.FontFancy.Draw(
				"[ No postcards found ]",
				new RectangleF(rect.X,rect.Y,-1,-1),
				BitmapFont.HorizontalJustification.Centre,
				BitmapFont.VerticalJustification.Middle,
				0,Jalromex.Core.ColorF.White,1,false);
		}
	}

	public void Dispose()
	{
		foreach (Postcard pc in mUnsortedPostcards)
			pc.Dispose();
		mUnsortedPostcards.Clear();
		foreach (PostcardRow r in mPostcardRows)
			r.Dispose();
		mPostcardRows.Clear();
	}

	public bool AllLoaded()
	{
		return mUnsortedPostcards.Count == 0;
	}

	public void UpdateLoad()
	{
		// Start up a thread to try to load a file if it's not done yet
		if (mDontUseThreads)
		{
			// The safe-load path reads every queued file in this one call and then empties the
			// queue. Postcards without valid data are left out of the rows.
			for (int i = 0; i < mUnsortedPostcards.Count; i++)
			{
				mUnsortedPostcards[i].ReadFromFile();
				if (mUnsortedPostcards[i].HasValidData())
				{
					AddToRows(mUnsortedPostcards[i]);
				}
			}
			mUnsortedPostcards.Clear();
		}
		else if (!AllLoaded())
		{
			if (mWorkerThread == null)
			{
				// Only the head of the queue is loaded. Later calls poll it, and once it reports
				// loaded the thread is joined; the next card starts on a following call.
				Postcard thisPC = mUnsortedPostcards[0];
				mWorkerThread = new Thread(new ThreadStart(thisPC.ReadFromFile));
				mWorkerThread.Start();
				// Busyloop until the thread is truly running
				do
				{
				} while (!mWorkerThread.IsAlive && (mWorkerThread.ThreadState & ThreadState.Unstarted) != 0);
			}
			else
			{
				if (mUnsortedPostcards[0].IsLoaded())
				{
					mWorkerThread.Join();
					mWorkerThread = null;
					if (mUnsortedPostcards[0].HasValidData())
					{
						AddToRows(mUnsortedPostcards[0]);
					}
					mUnsortedPostcards.RemoveAt(0);
				}
			}
		}
	}

	private void AddToRows(Postcard postcard)
	{
		// Linear search by world seed. A new seed appends a row, so rows keep the order in which
		// their first card finished loading.
		for (int r = 0; r < mPostcardRows.Count; r++)
		{
			if (postcard.WorldSeed == mPostcardRows[r].WorldSeed)
			{
				mPostcardRows[r].Add(postcard);
				return;
			}
		}
		mPostcardRows.Add(new PostcardRow(postcard));
	}

	internal Postcard Update(float timeDelta, out Vector2i clickedIndex)
	{
		// Scroll stuff based on mouse drags
		Vector2i mousePosition = (Vector2i)Mouse.MousePosition;
		mMouseMove = mousePosition - mMousePosLastFrame;
		mMousePosLastFrame = mousePosition;
		// Checked before this frame's drag handling, so a release counts as a click only if the
		// drag built up while the button was held stayed within 3 pixels.
		bool clickNoDrag = Jalromex.Core.Game.Mouse.LButtonJustReleased && mMouseDragVector.LengthSquared <= 3*3;

		if (Jalromex.Core.Game.Mouse.LButtonHeld)
		{
			// Once one axis dominates, the other axis is zeroed, so a drag locks to horizontal or
			// vertical.
			if (Math.Abs(mMouseDragVector.X) > Math.Abs(mMouseDragVector.Y))
				mMouseDragVector.Y = 0;
			else if (Math.Abs(mMouseDragVector.Y) > Math.Abs(mMouseDragVector.X))
				mMouseDragVector.X = 0;
			// A move larger than 3 pixels on an axis is cut by 3 (10 becomes 7); smaller moves
			// pass unchanged.
			if (Math.Abs(mMouseMove.X) > 3)
				mMouseMove.X -= Math.Sign(mMouseMove.X)*3;
			if (Math.Abs(mMouseMove.Y) > 3)
				mMouseMove.Y -= Math.Sign(mMouseMove.Y)*3;
			mMouseDragVector += mMouseMove;
		}
		else
		{
			mMouseDragVector = Vector2i.Zero;
			mRowToScroll = -1;
		}
		const int MOUSE_DRAG_PERX_SCROLL = 50;
		const int MOUSE_DRAG_PER_SCROLL = 20;
		// Each 20 pixels of vertical drag scrolls one row and restarts the count. Horizontal drag
		// needs 50 pixels per card step, applied to the row under the mouse.
		if (Math.Abs(mMouseDragVector.Y) > MOUSE_DRAG_PER_SCROLL && mRowToScroll == -1)
		{
			Scroll(Math.Sign(mMouseDragVector.Y));
			mMouseDragVector.Y = 0;
		}
		else if (Math.Abs(mMouseDragVector.X) > MOUSE_DRAG_PERX_SCROLL)
		{
			// Needs Draw to have set h and spacingY. An index outside the list is still stored,
			// but no row scrolls.
			mRowToScroll = GetPostcardRowFromMouse(mMousePosLastFrame.Y);
			if (mRowToScroll >= 0 && mRowToScroll < mPostcardRows.Count)
			{
				mPostcardRows[mRowToScroll].Scroll(Math.Sign(mMouseDragVector.X));
				mMouseDragVector.X = 0;
			}
		}

		// Scroll a little if wheel up or down is down
		if (Jalromex.Core.Game.Mouse.WheelUp)
			Scroll(-1);
		else if (Jalromex.Core.Game.Mouse.WheelDown)
			Scroll(1);

		clickedIndex = new Vector2i(-1,-1);
		Postcard clickedPostcard = null;
		// Only visible rows are polled, and the first row that reports a click wins. clickedIndex
		// holds the card index within the row and the absolute row index.
		for (int i = mCurrentTopRow, j = Math.Min(mPostcardRows.Count,mCurrentTopRow + maxRows); i < j; i++)
		{
			int clickedCardInRow;
			bool onClick = mPostcardRows[i].Update(timeDelta,out clickedCardInRow, clickNoDrag);
			if (onClick)
			{
				clickedIndex.X = clickedCardInRow;
				clickedIndex.Y = i;
				clickedPostcard = mPostcardRows[i].GetCard(clickedCardInRow);
				break;
			}
		}
		return clickedPostcard;
	}

	private int GetPostcardRowFromMouse(int mouseY)
	{
		// Example: with h 80 and spacingY 32, a mouse 250 pixels below the first row's top gives
		// 250/112 = 2, the third visible row.
		int idxOnScreen = (mouseY - mFirstRowTop)/(h+spacingY);
		return idxOnScreen + mCurrentTopRow;
	}

	private void Scroll(int step)
	{
		mCurrentTopRow += step;
		// The upper bound is applied first. With fewer than maxRows rows that bound is negative,
		// and the next line lifts the result back to 0.
		mCurrentTopRow = Math.Min(mCurrentTopRow, mPostcardRows.Count - maxRows);
		mCurrentTopRow = Math.Max(mCurrentTopRow, 0);
	}

	internal bool FoundAnyPostcards()
	{
		return mPostcardRows != null && mPostcardRows.Count > 0;
	}
}
}
