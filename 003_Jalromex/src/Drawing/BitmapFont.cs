/*
 * Loads a bitmap font from an XML description made of info, common, pages, chars and kernings
 * elements, then lays out and draws strings using the glyph pages. Draw is the entry point. It may
 * run DrawProcessText several times without drawing, either shrinking the scale until the text
 * fits or counting lines for vertical justification, before a last pass that draws.
 * DrawProcessText breaks the text into lines with ReadWord and ReadWhiteSpace, then hands each
 * line's character range to DrawLineOfText. Inline brace codes change colour and jitter through
 * the shared mFormattingInfo, which each layout pass changes and each line replays from a saved
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using Jalromex.Filing;
using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Maths;

namespace Jalromex.Drawing
{
	/// <summary>
	/// Holds one parsed font: glyph metrics keyed by character code, kerning pairs, one texture
	/// page per pages entry, and layout settings such as normal scale and pixel mode that every
	/// measuring and drawing method reads.
	/// </summary>
	public class BitmapFont
	{
		/// <summary>
		/// Values from the info element. Of these, mSize is read during layout as the width of a
		/// space when the font has no space glyph.
		/// </summary>
		internal struct FontInfo
		{
			public String mFace;
			public int mSize;
			public Boolean mBold;
			public Boolean mItalic;
			public String mCharset;
			public Boolean mUnicode;
			public int mStretchH;
			public Boolean mSmooth;
			public Boolean mAntiAliased;
			

			public Rectangle mPadding;
			public Vector2i mSpacing;
			public int mOutline;
		}
		/// <summary>
		/// Values from the common element. mLineHeight is the unscaled distance between lines used
		/// by Draw, LineHeight and GetStringHeight.
		/// </summary>
		private struct Common
		{
			public int mLineHeight;
			public int mBase;
			public int mScaleW;
			public int mScaleH;
			public int Pages;
			public int Packed;
		}

		/// <summary>
		/// One texture page. mPages keeps pages in document order, and a glyph's mPageIndex indexes
		/// that list by position rather than by matching mID.
		/// </summary>
		private struct Page
		{
			public int	mID;
			public String mFile;
			public Blitter mBlitter;
			public long mCRC;
		}
		/// <summary>
		/// Glyph metrics in page pixels. mX, mY, mWidth and mHeight locate the glyph on its page,
		/// the offsets place its quad relative to the pen, and mXadvance moves the pen afterwards.
		/// </summary>
		private struct Char
		{
			public int	mID;
			public int	mX;
			public int	mY;
			public int	mWidth;
			public int	mHeight;
			public int	mXoffset;
			public int	mYoffset;
			public int	mXadvance;
			public int	mPageIndex;
			public int	mChnl;
		}

		/// <summary>
		/// Key for kerning lookups; equality compares both full character IDs.
		/// </summary>
		private struct IntPair
		{
			public int mFirstCharacter;
			public int mSecondCharacter;

			public static Boolean operator == (IntPair lhs, IntPair rhs)
			{
				return lhs.mFirstCharacter == rhs.mFirstCharacter && lhs.mSecondCharacter == rhs.mSecondCharacter;
			}
			public static Boolean operator != (IntPair lhs, IntPair rhs)
			{
				return lhs.mFirstCharacter != rhs.mFirstCharacter || lhs.mSecondCharacter != rhs.mSecondCharacter;
			}

			public override bool Equals(object obj)
			{
				if (obj is IntPair)
				{
					IntPair rhs = (IntPair) obj;
					return (this == rhs);
				}
				else
					return false;
			}

			/// <summary>
			/// Only the low 8 bits of each ID feed the hash, e.g. (65, 86) gives 65 + (86 &lt;&lt;
			/// 16) = 5636161. Pairs that differ only above those bits share a bucket and are told
			/// apart by Equals.
			/// </summary>
			public override int GetHashCode()
			{
				// Create a hash of both the characters together
				return (mFirstCharacter & 0xFF) + ((mSecondCharacter & 0xFF) << 16);
			}
		}

		private struct Kerning
		{
			public IntPair	mCharacters;
			public int		mAmount;
		}

		private FontInfo mInfo;
		private Common mCommon;
		private List<Page> mPages = new List<Page>();
		/// <summary>
		/// Keyed by character ID. Lookups cast a C# char (a UTF-16 code unit) to int, so characters
		/// without a glyph fail TryGetValue and are skipped or given zero width.
		/// </summary>
		private Dictionary<int, Char> mChars = new Dictionary<int, Char>();
		private Dictionary<IntPair, Kerning> mKerning = new Dictionary<IntPair, Kerning>();
		/// <summary>
		/// When set, ReadWord may break a line in the middle of a word, for text written without
		/// spaces.
		/// </summary>
		private Boolean mIsNonSpacedFont;

		/// <summary>
		/// Static, so every font shares it; DrawLineOfText uses it in each vertex's Z component
		/// alongside the z passed to Draw.
		/// </summary>
		public static float DrawingZ { get { return mDrawingZ; } set { mDrawingZ = value; } }

		/// <summary>
		/// Current colour and jitter state. Formatting codes change it as text is read, and it is
		/// restored from per-line copies before each line is drawn.
		/// </summary>
		private FormattingInfo mFormattingInfo = new FormattingInfo();

		/// <summary>
		/// Multiplied into every scale used for layout and measuring, so a font can be drawn larger
		/// or smaller by default.
		/// </summary>
		public float NormalScale { get { return mNormalScale; } set { mNormalScale = value; } }
		private float mNormalScale = 1;

		/// <summary>
		/// Pixel fonts truncate widths, offsets and line heights to whole pixels, and Draw never
		/// shrinks them to fit bounds.
		/// </summary>
		private Boolean mIsPixelFont = true;
		public Boolean IsNonSpacedFont { get { return mIsNonSpacedFont; } set { mIsNonSpacedFont = value; } }
		
		/// <summary>
		/// Truncated to an int after scaling, e.g. a 17-pixel line height at normal scale 1.5 gives
		/// 25.
		/// </summary>
		public int LineHeight { get { return (int)(mCommon.mLineHeight * mNormalScale); } }
		public float GetLineHeight(float scale) { return mCommon.mLineHeight * mNormalScale * scale; }
		public int NumBlitters { get { return mPages.Count; } }
		public Blitter GetBlitter(int index) { return mPages[index].mBlitter; }

		/// <summary>
		/// Added to every glyph's xadvance in ReadWord and DrawLineOfText before kerning and
		/// scaling; GetStringWidth does not include it.
		/// </summary>
		public int CharacterSpaceAdjustment { get; set; }

		/// <summary>
		/// Walks the XML by position, not by name. The first node must be an XML declaration, and
		/// the root's children must come in the order info, common, pages, chars, then an optional
		/// kernings element; any other order makes the casts or parses fail. Page texture files are
		/// resolved relative to the font file's folder.
		/// </summary>
		public BitmapFont(String Filename)
		{
			String dir = System.IO.Path.GetDirectoryName(Filename);

			XmlDocument Doc = new XmlDocument();
			// With no resolver, external references in the document such as DTDs are not fetched
			// while loading.
			Doc.XmlResolver = null;
			Doc.Load(Filename);

			XmlDeclaration Dec = (XmlDeclaration)Doc.FirstChild;
			XmlNode Root = Dec.NextSibling;
			XmlElement InfoElement = (XmlElement)Root.FirstChild;
			ParseInfo(InfoElement);
			XmlElement CommonElement = (XmlElement)InfoElement.NextSibling;
			ParseCommon(CommonElement);
			XmlNode PagesNode = CommonElement.NextSibling;
			ParsePages(dir, PagesNode);
			XmlNode CharsNode = PagesNode.NextSibling;
			ParseChars(CharsNode);
			// NextSibling is null when the kernings element is absent, and ParseKerning accepts
			// that.
			XmlNode KerningNode = CharsNode.NextSibling;
			ParseKerning(KerningNode);
		}

		/// <summary>
		/// Changes both the rounding rules used by layout and the texture filtering: nearest for
		/// crisp pixel glyphs, linear for smooth scaling.
		/// </summary>
		public void SetPixelFont(Boolean isPixelFont)
		{
			mIsPixelFont = isPixelFont;
			for(int i = 0; i < NumBlitters; ++i)
			{
				// Set the filtering mode to be pixel mode
				TextureHandle th = this.GetBlitter(i).TextureHandle;
				if (mIsPixelFont)
				{
					this.GetBlitter(i).GlMagFilter = Gl.GL_NEAREST;
					this.GetBlitter(i).GlMinFilter = Gl.GL_NEAREST;
					// The Batcher keeps its own blitters per texture CRC, so they are set too;
					// without this, batched text would filter differently from text drawn
					// directly.
					Batcher.Instance.Blitter(th.crc).GlMagFilter = Gl.GL_NEAREST;
					Batcher.Instance.Blitter(th.crc).GlMinFilter = Gl.GL_NEAREST;
					Batcher.Instance.AlphaBlitter(th.crc).GlMagFilter = Gl.GL_NEAREST;
					Batcher.Instance.AlphaBlitter(th.crc).GlMinFilter = Gl.GL_NEAREST;
				}
				else
				{
					this.GetBlitter(i).GlMagFilter = Gl.GL_LINEAR;
					this.GetBlitter(i).GlMinFilter = Gl.GL_LINEAR;
					Batcher.Instance.Blitter(th.crc).GlMagFilter = Gl.GL_LINEAR;
					Batcher.Instance.Blitter(th.crc).GlMinFilter = Gl.GL_LINEAR;
					Batcher.Instance.AlphaBlitter(th.crc).GlMagFilter = Gl.GL_LINEAR;
					Batcher.Instance.AlphaBlitter(th.crc).GlMinFilter = Gl.GL_LINEAR;
				}
			}
		}

		/// <summary>
		/// Every child of chars must be an element carrying all ten attributes. A missing or
		/// non-numeric attribute makes Int32.Parse throw, and a repeated id makes Dictionary.Add
		/// throw.
		/// </summary>
		private void ParseChars(XmlNode CharsNode)
		{
			XmlNodeList Chars = CharsNode.ChildNodes;
			foreach (XmlNode node in Chars)
			{
				XmlElement CharElement = (XmlElement)node;
				
				Char chr;
				chr.mID = Int32.Parse(CharElement.GetAttribute("id"));
				chr.mX = Int32.Parse(CharElement.GetAttribute("x"));
				chr.mY = Int32.Parse(CharElement.GetAttribute("y"));
				chr.mWidth = Int32.Parse(CharElement.GetAttribute("width"));
				chr.mHeight = Int32.Parse(CharElement.GetAttribute("height"));
				chr.mXoffset = Int32.Parse(CharElement.GetAttribute("xoffset"));
				chr.mYoffset = Int32.Parse(CharElement.GetAttribute("yoffset"));
				chr.mXadvance = Int32.Parse(CharElement.GetAttribute("xadvance"));
				chr.mPageIndex = Int32.Parse(CharElement.GetAttribute("page"));
				chr.mChnl = Int32.Parse(CharElement.GetAttribute("chnl"));

				mChars.Add(chr.mID, chr);
			}
		}

		/// <summary>
		/// Loads each page's texture and makes a blitter for it with depth writes, depth test and
		/// alpha test turned off.
		/// </summary>
		private void ParsePages(String path, XmlNode PagesNode)
		{
			XmlNodeList Pages = PagesNode.ChildNodes;
			foreach (XmlNode node in Pages)
			{
				XmlElement PageElement = (XmlElement)node;
				Page page;
				page.mFile = PageElement.GetAttribute("file");
				page.mID = Int32.Parse(PageElement.GetAttribute("id"));
				TextureHandle th = TextureLoader.Instance.Load(System.IO.Path.Combine(path, page.mFile));
				page.mCRC = th.crc;
				page.mBlitter = new Blitter(th, 256);
				page.mBlitter.GlWriteToDepthBuffer = false;
				page.mBlitter.GlDepthTest = false;
				page.mBlitter.GlAlphaTest = false;

				// The Batcher's normal and alpha blitters for the same texture CRC get the same
				// settings, so batched text matches text drawn through the page blitter.
				Batcher.Instance.Blitter(th.crc).GlWriteToDepthBuffer = false;
				Batcher.Instance.Blitter(th.crc).GlDepthTest = false;
				Batcher.Instance.Blitter(th.crc).GlAlphaTest = false;
				Batcher.Instance.AlphaBlitter(th.crc).GlWriteToDepthBuffer = false;
				Batcher.Instance.AlphaBlitter(th.crc).GlDepthTest = false;
				Batcher.Instance.AlphaBlitter(th.crc).GlAlphaTest = false;
				mPages.Add(page);
			}
		}

		private void ParseCommon(XmlElement CommonElement)
		{
			mCommon.mLineHeight = Int32.Parse(CommonElement.GetAttribute("lineHeight"));
			mCommon.mBase = Int32.Parse(CommonElement.GetAttribute("base"));
			mCommon.mScaleW = Int32.Parse(CommonElement.GetAttribute("scaleW"));
			mCommon.mScaleH = Int32.Parse(CommonElement.GetAttribute("scaleH"));
			mCommon.Pages = Int32.Parse(CommonElement.GetAttribute("pages"));
			mCommon.Packed = Int32.Parse(CommonElement.GetAttribute("packed"));
		}

		/// <summary>
		/// Flags such as bold are true only when the attribute is exactly 1. padding must hold four
		/// comma-separated integers and spacing two; fewer makes the split indexing throw.
		/// </summary>
		private void ParseInfo(XmlElement InfoElement)
		{
			mInfo.mFace = InfoElement.GetAttribute("face");
			mInfo.mSize = Int32.Parse(InfoElement.GetAttribute("size"));

			mInfo.mBold = (Int32.Parse(InfoElement.GetAttribute("bold")) == 1);
			mInfo.mItalic = (Int32.Parse(InfoElement.GetAttribute("italic")) == 1);
			mInfo.mCharset = InfoElement.GetAttribute("charset");
			mInfo.mUnicode = (Int32.Parse(InfoElement.GetAttribute("unicode")) == 1);
			mInfo.mStretchH = Int32.Parse(InfoElement.GetAttribute("stretchH"));
			mInfo.mSmooth = (Int32.Parse(InfoElement.GetAttribute("smooth")) == 1);
			mInfo.mAntiAliased = (Int32.Parse(InfoElement.GetAttribute("aa")) == 1);
			String[] split;
			split = InfoElement.GetAttribute("padding").Split(',');
			// The four padding values fill the Rectangle's X, Y, Width and Height in that order.
			mInfo.mPadding = new Rectangle(Int32.Parse(split[0]), Int32.Parse(split[1]), Int32.Parse(split[2]), Int32.Parse(split[3]));
			split = InfoElement.GetAttribute("spacing").Split(',');
			mInfo.mSpacing = new Vector2i(Int32.Parse(split[0]), Int32.Parse(split[1]));
			mInfo.mOutline = Int32.Parse(InfoElement.GetAttribute("outline"));
		}

		/// <summary>
		/// Each entry adds mAmount to the first character's advance when the second character
		/// follows it. A repeated first/second pair makes Dictionary.Add throw.
		/// </summary>
		private void ParseKerning(XmlNode KerningNode)
		{
			if (KerningNode == null)
				return;

			XmlNodeList Kernings = KerningNode.ChildNodes;
			foreach (XmlNode node in Kernings)
			{
				XmlElement KerningElement = (XmlElement)node;

				Kerning kerning;
				kerning.mCharacters.mFirstCharacter = Int32.Parse(KerningElement.GetAttribute("first"));
				kerning.mCharacters.mSecondCharacter = Int32.Parse(KerningElement.GetAttribute("second"));
				kerning.mAmount = Int32.Parse(KerningElement.GetAttribute("amount"));

				mKerning.Add(kerning.mCharacters, kerning);
			}
		}

		/// <summary>
		/// Lays out text in bounds and draws it using three kinds of pass over DrawProcessText:
		/// fitting passes, a line-count pass and a final drawing pass. Zero-size bounds mean the
		/// text is unbounded and starts at bounds.X, bounds.Y. With batch false the page blitters
		/// are flushed at the end; with batch true glyphs go to the Batcher and nothing is flushed
		/// here.
		/// </summary>
		public void Draw(String text, RectangleF bounds, HorizontalJustification hjustify, VerticalJustification vjustify, float z, ColorF colour, float scale, Boolean batch = false)
		{
			// Account for the font's normal scale
			scale *= mNormalScale;

			// If the bounds has no width or height to it, we can advance the cursor forever across the screen
			Boolean isBoundedArea = true;
			// The area counts as unbounded only when both sides are zero or less. A box with just
			// a width or just a height still counts as bounded for fitting.
			if (bounds.Width <= 0 && bounds.Height <= 0)
				isBoundedArea = false;

			// Only non-pixel fonts in a bounded area get scaled down so they fit into the space available
			Boolean tryToFit = true;
			if (mIsPixelFont)
				tryToFit = false;
			if (!isBoundedArea)
				tryToFit = false;

			mFormattingInfo.Reset();
			mFormattingInfo.SetDefaultColour(colour.GetColor());
			mFormattingInfo.SetColour(colour.GetColor());
			Vector2f penPos = new Vector2f(bounds.X, bounds.Y);

			// Each fitting step removes a tenth of the starting scale. minScale is max(0.1, scale
			// - 2 × scale), which is 0.1 for any positive scale. For example, scale 1 tries 1.0,
			// 0.9, 0.8 and so on until the text fits, or until the scale drops below 0.1 and is
			// clamped there.
			float scaleChange = scale * 0.1f;
			float minScale = System.Math.Max(0.1f, scale - scaleChange*20);

            // Calculate text size for this scale
			float lineHeight = mCommon.mLineHeight * scale;
			int numLines = 0;
            // Each failed non-drawing pass shrinks the scale. The loop ends on the first pass
            // where DrawProcessText reports that every word fits the width and the lines fit the
            // height. These passes still evaluate formatting codes into mFormattingInfo.
            while (tryToFit)
            {
	            // Calculate text size for this scale
                lineHeight = mCommon.mLineHeight * scale;
                if (mIsPixelFont)
                    lineHeight = (int)lineHeight;

				Boolean success = DrawProcessText(text, bounds, hjustify, lineHeight, z, scale, out penPos, out numLines, false, batch);
	            if (success)
                {
                    tryToFit = false;
                    continue;
				}
				else
					scale -= scaleChange;

                if (scale < minScale)
                {
                    scale = minScale;
                    tryToFit = false;
                }
            }

			// Calculate with final scale
			lineHeight = mCommon.mLineHeight * scale;
			// Pixel fonts round the line height down to whole pixels, e.g. 17 × 1.5 = 25.5 becomes
			// 25.
			if (mIsPixelFont)
				lineHeight = (int)lineHeight;
			// Adjust vertical position
			// Top-justified text needs no line count, so it skips the extra layout pass.
			if (bounds.Height > 0 && vjustify != VerticalJustification.Top)
			{
				// Layout pass at the final scale to count the lines. The formatting state is kept as it was.
				FormattingInfo savedFormattingInfo = new FormattingInfo(mFormattingInfo);
				DrawProcessText(text, bounds, hjustify, lineHeight, z, scale, out penPos, out numLines, false, batch);
				mFormattingInfo = savedFormattingInfo;
				// numLines counts line advances, so numLines + 1 is the number of lines. E.g. with
				// Height 100, lineHeight 20 and two lines, Bottom moves the text down 100 - 40 =
				// 60 and Centre moves it down 30. Justified instead widens lineHeight by 60 / 2 =
				// 30 to 50, so the lines spread over the box.
				if (vjustify == VerticalJustification.Bottom)
					bounds.Y += bounds.Height - ((numLines + 1) * lineHeight);
				if (vjustify == VerticalJustification.Centre)
					bounds.Y += (bounds.Height - ((numLines + 1) * lineHeight)) / 2;
				if (vjustify == VerticalJustification.Justified)
					lineHeight += (bounds.Height - ((numLines + 1) * lineHeight)) / (numLines + 1);
			}

			// Final pass with draw true, and its result is not used. If a word is wider than the
			// bounds even at minScale, DrawProcessText returns before drawing that line, so that
			// line and the lines after it are not drawn.
			DrawProcessText(text, bounds, hjustify, lineHeight, z, scale, out penPos, out numLines, true, batch);


			// Flush
			if (!batch)
				FlushText();
		}

		/// <summary>
		/// Sends the queued glyphs of every page blitter; Draw calls this only when not batching.
		/// </summary>
		private void FlushText()
		{
			for (int i = 0; i < NumBlitters; ++i)
				GetBlitter(i).Flush();
		}

		/// <summary>
		/// Draw in multiple passes; first just try and draw to see if we can fit everything in
		/// Then reduce linespace and/or cursor size appropritely and try again.
		/// 
        /// Currently we must fit text to a fixed aspect ratio; changing cursor size too 
        /// much will just make letters stretch in the x or y axis, which would not be ideal. 
        /// </summary>
		/// <returns>True if the text could be drawn (before the end of the bounds), false otherwise</returns>
		private Boolean DrawProcessText(String text, RectangleF bounds, HorizontalJustification hjustify, float lineHeight, float z, float scale, out Vector2f cursorPosition, out int numLines, Boolean draw, Boolean batch)
		{
			numLines = 0;
			float thisLineWidth = 0;
			int numWordsThisLine = 0;
			cursorPosition = new Vector2f(bounds.X, bounds.Y);
			// Captured again at the start of each line, before ReadWord evaluates that line's
			// formatting codes, so DrawLineOfText can replay them from the right starting colour
			// and jitter.
			FormattingInfo formattingInfoAtStartOfLine = new FormattingInfo(mFormattingInfo);
			int lastCharAtEndOfLine = 0;

			// Read in each line of text
			int finalCharacter = 0;
			Boolean moreLines = true;
			while (moreLines)
			{
				numWordsThisLine = 0;
				thisLineWidth = 0;
				cursorPosition.X = bounds.X;
				formattingInfoAtStartOfLine = new FormattingInfo(mFormattingInfo);
				Boolean forceJustifiedToLeft = false;
				// Read in each word of text
				Boolean moreWords = true;
				while (moreWords)
				{
					// Read the next word and break when we have got enough
					int nextCharacter;
					Boolean isEndOfText;
					Boolean isLineFeed;
					float nextWordWidth = ReadWord(text, scale, finalCharacter, thisLineWidth, bounds.Width, out nextCharacter, out isEndOfText, out isLineFeed);
					// ReadWord leaves nextCharacter on the '\n' itself, so one is added to step
					// past it. The same step happens when a non-spaced font forces a break.
					if (isLineFeed)
						++nextCharacter;

					forceJustifiedToLeft = isLineFeed;

					Boolean useThisWord = true;

					// If the bounds has a width, we cannot end up drawing outside of it
					if (bounds.Width > 0 && thisLineWidth + nextWordWidth > bounds.Width)
					{
						// A word that overflows an empty line can never fit, so the whole layout
						// fails and Draw shrinks the scale. Otherwise the word stays unread:
						// finalCharacter is not advanced, so the next line starts with it.
						if (numWordsThisLine == 0)
							return false;
						else
						{
							useThisWord = false;
							moreWords = false;
							forceJustifiedToLeft = false;
						}
					}

					// If we reached the end of the text, we don't have to read any more words, but this is the last
					// word
					if (isEndOfText)
					{
						if (useThisWord)
						{
							moreWords = false;
							moreLines = false;
						}
					}

					if (useThisWord)
					{
						thisLineWidth += nextWordWidth;
						++numWordsThisLine;
						finalCharacter = nextCharacter;

						// Also read in the whitespace, but try and keep moreWords being true
						int nextNextCharacter;
						// ReadWhiteSpace also replaces isEndOfText, so the check below sees
						// whether the trailing spaces reached the end of the text.
						float nextWhiteSpaceWidth = ReadWhiteSpace(text, scale, finalCharacter, out nextNextCharacter, out isEndOfText);

						// Add it, so long as it is not the end of the text
						if (moreWords)
						{
							thisLineWidth += nextWhiteSpaceWidth;
							finalCharacter = nextNextCharacter;
						}
					}

					if (!isEndOfText)
					{
						if (isLineFeed)
							moreWords = false;
					}
				}

				// Now we have exactly enough text for this line, but the last word may have been chopped off.
				// Add it, then, if we need to draw this text
				if (draw)
				{
					HorizontalJustification useJustification = hjustify;
					// The last line, and lines ended by a line feed, are not stretched under
					// Justified, so only lines broken by wrapping are spread to the full width.
					if(!moreLines || forceJustifiedToLeft)
					{
						if (hjustify == HorizontalJustification.Justified)
							useJustification = HorizontalJustification.Left;
					}
					DrawLineOfText(text, scale, new Vector3f(cursorPosition.X, cursorPosition.Y, z), new Vector2f(bounds.Width, bounds.Height), thisLineWidth, numWordsThisLine, useJustification, batch, formattingInfoAtStartOfLine, lastCharAtEndOfLine, finalCharacter);
				}

				// Advance any cursor forward
				if (moreLines)
				{
					numLines++;
					cursorPosition.Y += lineHeight;

					lastCharAtEndOfLine = finalCharacter;
				}
			}

			// The text fits when the bottom of the last line is inside the height. E.g. with
			// bounds.Y 0, Height 50, lineHeight 20 and three lines, cursor Y is 40; 40 + 20 = 60
			// is not below 50, so the result is false. A zero height never fails here.
			return (cursorPosition.Y + lineHeight - bounds.Y < bounds.Height || bounds.Height <= 0);
		}

		/// <summary>
		/// Measures one word from startCharacter up to a space, tab, line feed or the end of the
		/// text, evaluating any formatting code it meets and skipping '\r'. Each glyph adds
		/// (xadvance + CharacterSpaceAdjustment + kerning with the previous glyph) × scale,
		/// truncated for pixel fonts. E.g. xadvance 10, adjustment 1, kerning -2 and scale 1.5 give
		/// 13.5, or 13 for a pixel font. Characters without a glyph add nothing and break the
		/// kerning chain.
		/// </summary>
		private float ReadWord(String text, float scale, int startCharacter, float currentLineWidth, float boundsWidth, out int endCharacter, out Boolean endOfText, out Boolean lineFeed)
		{
			lineFeed = false;
			int i = startCharacter;
			float nextWordWidth = 0;

			Boolean lastCharValid = false;
			Char lastChar = new Char();
			lastChar.mID = 0;
			float lastCharWidth = 0;
			while (i < text.Length)
			{
				// Stop at formatting codes
				i = TryEvaluateFormattingCode(text, i);
				if (i == text.Length)
					break;

				// Carry on spinning through normal chars
				char c = text[i];
				if (c == '\r')
					++i;
				else if (c == ' ' || c == '\t')
					break;
				else if (c == '\n')
				{
					lineFeed = true;
					break;
				}
				else
				{
					float charWidth = 0;
					Char theChar;
					if (mChars.TryGetValue((int)c, out theChar))
					{
						float nextCharWidth = theChar.mXadvance + CharacterSpaceAdjustment;
						if (c > 0)
						{
							if (lastCharValid)
							{
                                IntPair characterPair;
                                characterPair.mFirstCharacter = lastChar.mID;
                                characterPair.mSecondCharacter = theChar.mID;
                                Kerning kerningInfo;
                                if (mKerning.TryGetValue(characterPair, out kerningInfo))
                                    nextCharWidth += kerningInfo.mAmount;
							}
						}

						charWidth = nextCharWidth * scale;
						if (mIsPixelFont)
							charWidth = (int)charWidth;

						lastCharValid = true;
						lastChar = theChar;
					}
					else
						lastCharValid = false;

					// If the text is a non-spaced language, add this char and check if we have overflowed.
					// In this case, we need to back off one char.
					if (mIsNonSpacedFont && boundsWidth > 0 && currentLineWidth + nextWordWidth + charWidth > boundsWidth)
					{
						if (i > startCharacter)
						{
							nextWordWidth -= lastCharWidth;
							i--;
						}
						lineFeed = true;
						break;
					}

					nextWordWidth += charWidth;
					lastCharWidth = charWidth;
					++i;
				}
			}

			endCharacter = i;
			// endOfText is true only when the scan consumed the whole string.
			endOfText = (i == text.Length);
			return nextWordWidth;
		}


		/// <summary>
		/// Measures a run of spaces and tabs from startCharacter, skipping '\r' and stopping at any
		/// other character; a tab counts as four spaces. The space width is the space glyph's
		/// xadvance × scale, or mInfo.mSize × scale when there is no space glyph. E.g. an xadvance
		/// of 6 at scale 2 gives 12 per space, so a space followed by a tab measures 12 + 48 = 60.
		/// CharacterSpaceAdjustment is not added here.
		/// </summary>
		private float ReadWhiteSpace(String text, float scale, int startCharacter, out int endCharacter, out Boolean endOfText)
		{
			int i = startCharacter;
			float nextWhiteSpaceWidth = 0;

			float spaceWidth;
			float charWidth;
			Char space;
			if (mChars.TryGetValue((int)'\x20', out space))
			{
				spaceWidth = space.mXadvance * scale;
				if (mIsPixelFont)
					spaceWidth = (int)spaceWidth;
				charWidth = spaceWidth;
			}
			else
			{
				spaceWidth = mInfo.mSize * scale;
				if (mIsPixelFont)
					spaceWidth = (int)spaceWidth;
				charWidth = spaceWidth;
			}

			while (i < text.Length)
			{
				char c = text[i];

				// Spin over carriage returns
				if (c == '\r')
					++i;
				else
				{
					// Check for various whitespace things
					int numSpaces = 0;
					if (c == ' ')
						numSpaces = 1;
					if (c == '\t')
						numSpaces = 4;

					// No more whitespace!
					if (numSpaces == 0)
						break;

					nextWhiteSpaceWidth += charWidth * numSpaces;
					++i;
				}
			}

			endCharacter = i;
			endOfText = (i == text.Length);
			return nextWhiteSpaceWidth;
		}

		/// <summary>
		/// Draws the characters from startCharacter to finalCharacter as one line starting at
		/// drawPos. drawPos.X is first shifted for Right or Centre justification using the line
		/// width from layout. mFormattingInfo is reset to the line's starting state, so replayed
		/// codes give the same colours as during layout. Each glyph becomes a quad drawn either
		/// through the Batcher or through its page's own blitter.
		/// </summary>
		private void DrawLineOfText(String text, float scale, Vector3f drawPos, Vector2f bounds, float lineWidth, int numWords, HorizontalJustification hjustify, 
			Boolean batch, FormattingInfo formatInfoAtStartOfLine, int startCharacter, int finalCharacter)
		{
			// Work out justification factors
			float justifyAmount = 0;
			// Justified spreads the spare width over the gaps between words. E.g. width 200, line
			// width 160 and three words give 20 extra per space and 80 per tab; with one word
			// nothing is added. Right and Centre move the start by all or half of the spare width,
			// so with zero width a right-justified line ends at the given X.
			if (hjustify == HorizontalJustification.Justified && numWords > 1)
				justifyAmount = (bounds.X - lineWidth) / (numWords - 1);
			else if (hjustify == HorizontalJustification.Right)
				drawPos.X += (bounds.X - lineWidth);
			else if (hjustify == HorizontalJustification.Centre)
				drawPos.X += (bounds.X - lineWidth) / 2;

			// Draw letters
			Boolean lastCharValid = false;
			Char lastChar = new Char();
			lastChar.mID = 0;
			mFormattingInfo = new FormattingInfo(formatInfoAtStartOfLine);
			for (int i = startCharacter; i < finalCharacter; ++i)
			{
				// Check for formatting codes (mainly colour changes)
				i = TryEvaluateFormattingCode(text, i);
				// A formatting code at the very end of the text leaves nothing to draw.
				if (i >= text.Length)
					return;
				
				char currentChar = text[i];
				Boolean isLineFeed = (currentChar == '\n');
				Boolean isSpace = (currentChar == ' ');
				Boolean isTab = (currentChar == '\t');
				if (isTab)
					isSpace = true;
				
				if (currentChar == '\r')
					continue;

				Char theChar;
				if (mChars.TryGetValue((int)currentChar, out theChar))
				{
					// Geometry
					RectangleF rect = new RectangleF(theChar.mX, theChar.mY, theChar.mWidth, theChar.mHeight);
					float xoffAmount = theChar.mXoffset * scale;
					float yoffAmount = theChar.mYoffset * scale;
					// Jitter takes separate random offsets for X and Y from the current formatting
					// state on every draw pass.
					if (mFormattingInfo.GetJitterRange() > 0)
					{
						xoffAmount += mFormattingInfo.GetJitter() * scale;
						yoffAmount += mFormattingInfo.GetJitter() * scale;
					}
					if (mIsPixelFont)
						xoffAmount = (int)xoffAmount;
					if(mIsPixelFont)
						yoffAmount = (int)yoffAmount;
					int pageIndex = theChar.mPageIndex;
					float charWidth = theChar.mWidth * scale;
					float charHeight = theChar.mHeight * scale;
					if (mIsPixelFont)
						charWidth = (int)charWidth;
					if (mIsPixelFont)
						charHeight = (int)charHeight;
					Vector3f[] vertices = new Vector3f[4];
					// Corners go top-left, top-right, bottom-right, bottom-left. The texture
					// coordinates match them and are taken as page pixel values from the glyph
					// rectangle.
					vertices[0] = drawPos + new Vector3f(xoffAmount, yoffAmount, mDrawingZ);
					vertices[1] = drawPos + new Vector3f(xoffAmount + charWidth, yoffAmount, mDrawingZ);
					vertices[2] = drawPos + new Vector3f(xoffAmount + charWidth, yoffAmount + charHeight, mDrawingZ);
					vertices[3] = drawPos + new Vector3f(xoffAmount, yoffAmount + charHeight, mDrawingZ);
					Vector2f[] texCoords = new Vector2f[4];
					texCoords[0] = new Vector2f(rect.Left, rect.Top);
					texCoords[1] = new Vector2f(rect.Right, rect.Top);
					texCoords[2] = new Vector2f(rect.Right, rect.Bottom);
					texCoords[3] = new Vector2f(rect.Left, rect.Bottom);

					// Draw
					if (batch)
						Batcher.Instance.Draw(mPages[pageIndex].mBlitter.TextureHandle, vertices, texCoords, new ColorF(mFormattingInfo.GetColour()));
					else
						mPages[pageIndex].mBlitter.Draw(vertices, texCoords, new ColorF(mFormattingInfo.GetColour()));

					// Update Cursor
					float nextCharWidth = theChar.mXadvance + CharacterSpaceAdjustment;

					// Apply kerning
					if (i > 0)
					{
						if (lastCharValid)
						{
							IntPair characterPair;
							characterPair.mFirstCharacter = lastChar.mID;
							characterPair.mSecondCharacter = theChar.mID;
							Kerning kerningInfo;
							kerningInfo.mAmount = 0;
							Boolean gotKerning = mKerning.TryGetValue(characterPair, out kerningInfo);

							if (gotKerning)
								nextCharWidth += kerningInfo.mAmount;
						}
					}

					float charWidth2 = nextCharWidth * scale;
					if (mIsPixelFont)
						charWidth2 = (int)charWidth2;
					drawPos.X += charWidth2;

					// Only spaces and tabs that have a glyph in the font reach this point, so
					// justification spacing is added only for those.
					if (isSpace)
					{
						int numSpaces = 1;
						if (isTab)
							numSpaces = 4;
						drawPos.X += justifyAmount * numSpaces;
					}

					lastCharValid = true;
				}
				else if (isLineFeed)
				{
					// A line feed with no glyph clears the kerning partner; other characters
					// without a glyph leave the previous glyph as the partner.
					lastCharValid = false;
				}

				// Keep the cache updated
				if (lastCharValid == true)
				{
					lastChar = theChar;
				}

			}
		}

        /// <summary>
        /// Returns the required height to fit the string, inside the specified bounds with the specified scale
        /// </summary>
        public float GetStringHeight(String text, RectangleF bounds, float scale)
        {
			// LineHeight already includes mNormalScale and is truncated to an int before it is
			// multiplied by scale. E.g. line height 17, normal scale 1.5 and scale 2 give 25 × 2 =
			// 50. Layout then runs at scale × mNormalScale with Left justification and no drawing.
			float lineHeight = LineHeight * scale;
			if (mIsPixelFont)
				lineHeight = (int)lineHeight;

            // Account for the font's normal scale
            scale *= mNormalScale;

			Vector2f cursorPosition;
			int numLines;

			DrawProcessText(text, bounds, HorizontalJustification.Left, lineHeight, 0, scale, out cursorPosition, out numLines, false, false);
            // numLines counts advances between lines, so one more is added for the first line.
            return lineHeight * (numLines + 1);
        }

		/// <summary>
		/// Removes color and other formatting from a string to get the displayed text.
		/// </summary>
		public String Deformat(String text)
		{
			// Each '{' is skipped, and EvaluateFormattingCode returns the index of the closing
			// '}', which the loop's ++i then steps over. Evaluating a code also updates
			// mFormattingInfo. Line feeds and characters without a glyph are dropped.
			String newText = "";
			for (int i = 0; i < text.Length; ++i)
			{
				char charCode = text[i];
				if (charCode == '{')
				{
					i++;
					i = EvaluateFormattingCode(text, i);
				}
				else if (charCode == '\n')
				{
				}
				else if (mChars.ContainsKey((int)charCode))
				{
					newText += charCode;
				}
			}

			return newText;
		}

        /// <summary>
        /// Draws a string of text at the given x and y position in the given color
        /// Default scale
        /// </summary>
        public Vector2i PrintString(String text, int x, int y, System.Drawing.Color color)
        {
			// Zoom 1 with no drop shadow, drawn immediately and flushed.
			return PrintString(text, x, y, color, false, 1, false);
		}

		public Vector2i PrintString(String text, int x, int y, System.Drawing.Color color, float zoom)
		{
			return PrintString(text, x, y, color, false, zoom, false);
		}

        /// <summary>
        /// Draws a string of text at the given x and y position in the given color
		/// Default scale
        /// </summary>
        public Vector2i PrintString(String text, int x, int y, System.Drawing.Color color, Boolean dropShadow)
        {
			return PrintString(text, x, y, color, dropShadow, 1.0f, false);
		}

		/// <summary>
		/// Draws a string of text at the given x and y position in the given color
		/// </summary>
		public Vector2i PrintString(String text, int x, int y, System.Drawing.Color color, Boolean dropShadow, float zoom, Boolean batcher)
		{
			// Null or empty text draws nothing; every path returns (0, 0).
			if (text == null || text == "")
				return new Vector2i(0, 0);

			// The shadow is drawn first, offset by zoom pixels right and down, in black with the
			// requested colour's alpha, so the text itself is drawn after it.
			if (dropShadow)
			{
				// Shadow
				Draw(text, new RectangleF(x + zoom, y + zoom, 0, 0), HorizontalJustification.Left, VerticalJustification.Top, 0, new ColorF(0, 0, 0, (float)color.A / 255), zoom, batcher);
			}

			// Normal text
			Draw(text, new RectangleF(x, y, 0, 0), HorizontalJustification.Left, VerticalJustification.Top, 0, new ColorF(color), zoom, batcher);

			return new Vector2i(0, 0);
		}

		/// <summary>
        /// Draws a string of text in a given box
        /// Default scale
        /// </summary>
        public Vector2i PrintString(String text, Rectangle box, Vector2i offset, System.Drawing.Color color)
        {
            return PrintString(text, box, offset, color, false, 1, false);
        }

        /// <summary>
        /// Draws a string of text in a given box
        /// Default scale
        /// </summary>
        public Vector2i PrintString(String text, Rectangle box, Vector2i offset, System.Drawing.Color color, Boolean dropShadow)
        {
            return PrintString(text, box, offset, color, dropShadow, 1, false);
		}

		public Vector2i PrintString(String text, Rectangle box, Vector2i offset, System.Drawing.Color color, float zoom)
		{
			return PrintString(text, box, offset, color, false, zoom, false);
		}

		/// <summary>
		/// The box's size becomes the layout bounds, so long lines wrap inside it and, for
		/// non-pixel fonts, text that does not fit is shrunk. offset moves the box without changing
		/// its size.
		/// </summary>
		public Vector2i PrintString(String text, Rectangle box, Vector2i offset, System.Drawing.Color color, Boolean dropShadow, float zoom, Boolean batcher)
        {
			ColorF colorf = new ColorF(color);

			if (dropShadow)
            {
                // Shadow
                Draw(text, new RectangleF(box.X + offset.X + zoom, box.Y + offset.Y + zoom, box.Width, box.Height), 
					HorizontalJustification.Left, VerticalJustification.Top, 0, new ColorF(0, 0, 0, colorf.A), zoom, batcher);
			}

			// Normal text
			Draw(text, new RectangleF(box.X + offset.X, box.Y + offset.Y, box.Width, box.Height), HorizontalJustification.Left, VerticalJustification.Top, 0, colorf, zoom, batcher);
            return new Vector2i(0, 0);
        }

		/// <summary>
		/// Always batches, so glyphs go to the Batcher and nothing is flushed here; position.Z is
		/// passed to Draw as z.
		/// </summary>
		public void BatchString(String text, Vector3f position, ColorF colorf, Boolean dropShadow, float zoom)
		{
			if (text == null || text == "")
				return;

			if (dropShadow)
			{
				// Shadow
				Draw(text, new RectangleF(position.X + zoom, position.Y + zoom, 0, 0), HorizontalJustification.Left, VerticalJustification.Top, position.Z, new ColorF(0, 0, 0, colorf.A), zoom, true);
			}

			// Normal text
			Draw(text, new RectangleF(position.X, position.Y, 0, 0), HorizontalJustification.Left, VerticalJustification.Top, position.Z, colorf, zoom, true);
		}

		public int GetStringWidth(String text)
		{
			return GetStringWidth(text, 1.0f);
		}

		/// <summary>
		/// A quick single-line estimate. It sums xadvance × zoom × mNormalScale with no kerning, no
		/// CharacterSpaceAdjustment and no handling of formatting codes, uses mInfo.mSize for a
		/// space that has no glyph, then truncates to int.
		/// </summary>
		public int GetStringWidth(String text, float zoom)
		{
			zoom *= mNormalScale;
			float length = 0;

			foreach (char temp in text)
			{
				Char theChar;
				if (mChars.TryGetValue((int)temp, out theChar))
					length += theChar.mXadvance * zoom;
				else if (temp == ' ')
					length += mInfo.mSize * zoom;
			}

			return (int)length;
		}

		public int GetStringWidthNoFormatting(String text)
		{
			return GetStringWidthNoFormatting(text, 1.0f);
		}

		/// <summary>
		/// Returns the width of the widest line. Braces skip formatting codes as in Deformat, a
		/// line feed restarts the running width, and each glyph adds xadvance × zoom ×
		/// mNormalScale. E.g. "ab\nc" with advances 5, 6 and 20 returns 20 rather than 11.
		/// </summary>
		public int GetStringWidthNoFormatting(String text, float zoom)
		{
			zoom *= mNormalScale;
			float currentWidth = 0;
			float farthestWidth = 0;
			for (int i = 0; i < text.Length; ++i)
			{
				char charCode = text[i];
				if (charCode == '{')
				{
					i++;
					i = EvaluateFormattingCode(text, i);
				}
				else if (charCode == '\n')
				{
					currentWidth = 0;
				}
				else if (mChars.ContainsKey(charCode))
				{
					Char theChar;
					if (mChars.TryGetValue(charCode, out theChar))
					{
						currentWidth += theChar.mXadvance * zoom;
						if (farthestWidth < currentWidth)
							farthestWidth = currentWidth;
					}
					else if (charCode == ' ')
					{
						currentWidth += mInfo.mSize * zoom;
						if (farthestWidth < currentWidth)
							farthestWidth = currentWidth;
					}
				}
			}

			return (int)farthestWidth;
		}

		#region Formatting and Colour Codes

		/// <summary>
		/// Handles at most one code, starting at inputIndex. For '{' it returns the index just past
		/// the closing '}', e.g. "{cff0000}A" from 0 returns 9, the 'A'; for any other character it
		/// returns inputIndex unchanged.
		/// </summary>
		private int TryEvaluateFormattingCode(String text, int inputIndex)
		{
			char firstChar = text[inputIndex];
			if (firstChar == '{')
				return EvaluateFormattingCode(text, inputIndex + 1) + 1;
			else
				return inputIndex;
		}

		/// <summary>
		/// Reads the command letter at inputIndex and returns the index just after its argument,
		/// where the '}' is expected. '/' restores the default colour and clears jitter, J or j
		/// followed by an integer sets jitter, and C or c followed by six hex digits sets the
		/// colour. Any other letter, or a '{' at the end of the text, throws DrawingException.
		/// </summary>
		private int EvaluateFormattingCode(String text, int inputIndex)
		{
			if (inputIndex >= text.Length)
			{
				throw new DrawingException("Badly formatted string");
			}
			char command = text[inputIndex];

			int value;
			Boolean staticMode;
			Color colour;
			switch (command) 
			{
				case '/':
					mFormattingInfo.Reset();
					++inputIndex;
					break;
				case 'J':
				case 'j':
					++inputIndex;
					inputIndex = ReadInt(text, inputIndex, out value);
					// Uppercase J passes true as SetJitter's moving flag. Lowercase j passes false
					// and then reseeds from the text's hash, so each pass that evaluates the code
					// restarts the same random sequence for that string.
					staticMode = (command == 'J');
					mFormattingInfo.SetJitter(value, staticMode);
					if (!staticMode)
						mFormattingInfo.SeedJitter(text.GetHashCode() - command);
					break;
				case 'C':
				case 'c':
					++inputIndex;
					inputIndex = ReadColour(text, inputIndex, out colour);
					mFormattingInfo.SetColour(colour);
					break;
				default:
					throw new DrawingException("Unknown formatting code");
			}
			return inputIndex;
		}

		/// <summary>
		/// Backs the DrawingZ property and is shared by all fonts.
		/// </summary>
		static float mDrawingZ = 0;
		private static String delimStr = "}";
		/// <summary>
		/// Separator used by ReadInt and ReadColour to cut an argument at the first '}'.
		/// </summary>
		private static char[] delimiter = delimStr.ToCharArray();

		/// <summary>
		/// Parses everything up to the next '}' as an int and returns the index of that '}'; e.g.
		/// "5}x" from its start gives 5 and advances by 1. A non-numeric argument makes Int32.Parse
		/// throw.
		/// </summary>
		private int ReadInt(String text, int inputIndex, out int jitterAmount)
		{
			String subText = text.Substring(inputIndex);
			String[] splits = subText.Split(delimiter, 2);
			jitterAmount = Int32.Parse(splits[0]);
			return inputIndex + splits[0].Length;
		}

		/// <summary>
		/// Reads six hex digits, in either case, as RRGGBB with full alpha, and advances the index
		/// by six; e.g. "FF8000" gives (255, 128, 0). Fewer than six characters makes the indexing
		/// throw.
		/// </summary>
		private int ReadColour(String text, int inputIndex, out Color colour)
		{
			String subText = text.Substring(inputIndex);
			String[] splits = subText.Split(delimiter, 2);
			String splitOne = splits[0];
			splitOne = splitOne.ToLower();
			int r = ConvertTo255(splitOne[0], splitOne[1]);
			int g = ConvertTo255(splitOne[2], splitOne[3]);
			int b = ConvertTo255(splitOne[4], splitOne[5]);
			colour = Color.FromArgb(255, r, g, b);
			return inputIndex + 6;
		}

		private int ConvertTo255(char sixteens, char ones)
		{
			// Combines two hex digits, e.g. '8' and '0' give 8 × 16 + 0 = 128.
			return HexToDec(sixteens) * 16 + HexToDec(ones);
		}

		private int HexToDec(char hexVal)
		{
			// Accepts only digits and lowercase a to f, which is why ReadColour lowercases the
			// text first; any other character throws DrawingException.
			if (hexVal >= '0' && hexVal <= '9')
				return hexVal - '0';
			if (hexVal >= 'a' && hexVal <= 'f')
				return hexVal - 'a' + 10;

			throw new DrawingException("Bad characters int Hex number make it stop");
		}
		#endregion
		#region formatting info
		/// <summary>
		/// Colour and jitter state for text being laid out. The copy constructor copies the values
		/// but shares the same Random object, so copies draw from one sequence until SetJitter or
		/// SeedJitter gives one of them a new generator.
		/// </summary>
		public class FormattingInfo
		{
			private int mJitterAmount;
			private Boolean mJitterMoving;
			internal System.Random mRandom = new System.Random();
			private Color mColour = new Color();
			private Color mDefaultColour = Color.FromArgb(255, 255, 255, 255);
			public FormattingInfo(FormattingInfo from)
			{
				mJitterAmount = from.mJitterAmount;
				mJitterMoving = from.mJitterMoving;
				mRandom = from.mRandom;
				mColour = from.mColour;
				mDefaultColour = from.mDefaultColour;
			}

			public FormattingInfo()
			{
				Reset();
			}

			/// <summary>
			/// Clears jitter and returns to the default colour; the '/' code calls this.
			/// </summary>
			public void Reset()
			{
				ResetJitter();
				ResetColour();
			}

			internal void ResetColour()
			{
				mColour = mDefaultColour;
			}

			internal void SetDefaultColour(Color colour)
			{
				mDefaultColour = colour;
			}

			internal void SetColour(Color colour)
			{
				// Keeps the default colour's alpha, so colour codes change hue but not
				// transparency; e.g. default alpha 128 with code ff0000 gives (128, 255, 0, 0).
				// Draw sets the default first, so its alpha also applies to the starting colour.
				mColour = Color.FromArgb(mDefaultColour.A, colour);
			}

			internal Color GetColour()
			{
				return mColour;
			}

			internal void ResetJitter()
			{
				mJitterAmount = 0;
				mJitterMoving = false;
			}

			internal int GetJitterRange()
			{
				return mJitterAmount;
			}

			internal Boolean IsJitterMoving()
			{
				return mJitterMoving;
			}

			/// <summary>
			/// Replaces the generator with an unseeded one, so unless SeedJitter follows, the
			/// offsets differ between passes.
			/// </summary>
			internal void SetJitter(int jitterAmount, Boolean moving)
			{
				mJitterAmount = jitterAmount;
				mJitterMoving = moving;
				mRandom = new System.Random();
			}

			internal void SeedJitter(int seed)
			{
				mRandom = new System.Random(seed);
			}

			internal int GetJitter()
			{
				// Random.Next's upper bound is exclusive, so a range of 3 gives offsets from -3 to
				// 2.
				return (mRandom.Next(GetJitterRange() * 2) - GetJitterRange());
			}
		}
		#endregion

		/// <summary>
		/// Centre, Center and Middle are the same value.
		/// </summary>
		public enum HorizontalJustification
		{
			Left = 0,
			Right,
			Justified,
			Centre,
			Center = Centre,
			Middle = Centre
		}
		/// <summary>
		/// Justified stretches the line spacing so the lines fill the box height; Draw applies it
		/// only when the bounds have a height.
		/// </summary>
		public enum VerticalJustification
		{
			Top = 0,
			Bottom,
			Justified,
			Centre,
			Center = Centre,
			Middle = Centre
		}
    }
}
