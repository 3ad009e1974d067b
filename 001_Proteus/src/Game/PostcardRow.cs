/*
 * Holds the postcards that share one world seed and shows a horizontal window of at most six of
 * them, starting at a scroll offset. PostcardRack adds cards to it, draws each visible row using
 * the rack's shared sizes, polls it for clicks and scrolls it by whole cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.Game
{
public class PostcardRow : IDisposable
{
	private List<Postcard> mPostcards = new List<Postcard>();
	public int WorldSeed { get { return mWorldSeed; } }
	/// <summary>
	/// Index of the first card shown, which Scroll keeps between 0 and the card count minus
	/// maxNumOnRow.
	/// </summary>
	private int mCurrentFirstCard;
	private int mWorldSeed;

	public PostcardRow(Postcard firstPC)
	{
		mWorldSeed = firstPC.WorldSeed;
		Add(firstPC);
	}

	public void Dispose()
	{
		foreach (Postcard pc in mPostcards)
			pc.Dispose();
		mPostcards.Clear();
	}

	internal void Draw(Rectangle rect, bool zooming, int pickedPostcard, float zoomProgress, Jalromex.Drawing.GLSprite borderSprite)
	{
		int x = rect.X;
		// The centre of the gap below the cards, where this row's scroll bar is drawn.
		int middleBarY = rect.Y + rect.Height + PostcardRack.spacingY/2 - PostcardRack.middleBarThickness/2;
		for (int i = mCurrentFirstCard; i < Math.Min(mPostcards.Count,mCurrentFirstCard + PostcardRack.maxNumOnRow); i++)
		{
			Postcard pc = mPostcards[i];
			// While zooming, only the picked card is drawn. rect still advances for every card, so
			// slot positions stay the same.
			if (zooming)
			{
				if (i == pickedPostcard)
				{
					zoomProgress = Utils.Lerp(zoomProgress,0,0.5f,0,1,true);
					// Squaring makes the growth start slowly (0.5 becomes 0.25). The rectangle
					// then moves from the card's slot toward the full screen as progress rises.
					zoomProgress *= zoomProgress;
					var rectZoomed = new Rectangle(
						(int)Utils.Lerp(rect.X, 0, zoomProgress),
						(int)Utils.Lerp(rect.Y, 0, zoomProgress),
						(int)Utils.Lerp(rect.Width, SdlDotNet.Graphics.Video.Screen.Width, zoomProgress),
						(int)Utils.Lerp(rect.Height, SdlDotNet.Graphics.Video.Screen.Height, zoomProgress));
					pc.Draw(rectZoomed,PostcardRack.border,borderSprite);
				}
			}
			else
			{
				pc.Draw(rect,PostcardRack.border,borderSprite);
			}
			rect.X += PostcardRack.w + PostcardRack.spacingX;
		}
		if (!zooming)
		{
			// Middle scroll bar
			float barWidthFrac = (float)PostcardRack.maxNumOnRow / mPostcards.Count;
			// Despite its name, this is a width: the span from the first slot to the end of the
			// last card drawn, used as the bar's length.
			int barX = rect.X - x - PostcardRack.spacingX;
			if (barWidthFrac < 1)
			{
				float barStart = (float)mCurrentFirstCard / mPostcards.Count;
				borderSprite.Draw(
					new Rectangle(250,0,1,1),
					new Rectangle(x,middleBarY,barX,PostcardRack.barThickness),
					System.Drawing.Color.FromArgb(120,255,255,255),false,false,0);
				borderSprite.Draw(
					new Rectangle(250,0,1,1),
					new Rectangle(x + (int)(barStart*barX),middleBarY - (PostcardRack.middleBarThickness-PostcardRack.barThickness)/2,(int)(barX*barWidthFrac),PostcardRack.middleBarThickness),
					System.Drawing.Color.White,false,false,0);
			}
		}
	}

	internal bool Update(float timeDelta, out int clickedCardInRow, bool clickNoDrag)
	{
		clickedCardInRow = -1;
		for (int i = mCurrentFirstCard; i < Math.Min(mPostcards.Count,mCurrentFirstCard + PostcardRack.maxNumOnRow); i++)
		{
			Postcard pc = mPostcards[i];
			bool onClick = pc.Update(timeDelta, clickNoDrag);
			if (onClick)
			{
				// This is the absolute index into the row, not the on-screen position, which is
				// what GetCard and Draw's picked index expect.
				clickedCardInRow = i;
				break;
			}
		}
		return clickedCardInRow > -1;
	}

	internal Postcard GetCard(int i)
	{
		return mPostcards[i];
	}

	internal void Add(Postcard postcard)
	{
		mPostcards.Add(postcard);
	}

	internal void Scroll(int step)
	{
		mCurrentFirstCard += step;
		// Example: with 10 cards the offset stays within 0..4. With 6 cards or fewer the bound
		// goes negative, and the next line sets it to 0.
		mCurrentFirstCard = Math.Min(mCurrentFirstCard, mPostcards.Count - PostcardRack.maxNumOnRow);
		mCurrentFirstCard = Math.Max(mCurrentFirstCard, 0);
	}
}
}
