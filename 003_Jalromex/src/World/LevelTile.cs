/*
 * Holds one level grid tile's image index, health, flips, rotation, edge solidity and colour, and
 * reads and writes it as an XML tile element. TakeHit lowers health and sets mTimer to 2, which
 * Brightness maps to a byte; Dead reports health at or below zero.
 */
using System;
using System.Linq;
using System.Xml;
using Jalromex.Entities;
using Jalromex.Editors;
using Jalromex.World;
using System.Drawing;

namespace Jalromex.World
{
	public class LevelTile
	{
		/// <summary>
		/// Bit flags, so edges combine: Top | Left is 5, and All is every edge at 15.
		/// </summary>
		[Flags]
		public enum SolidEdges
		{
			None = 0,
			Top = 1,
			Bottom = 2,
			Left = 4,
			Right = 8,
			All = 15
		}

		public int mIndex;
		public int mHealth = 3;
		public byte mTimer = 0;
		private Color mColor = Color.White;
		public bool mFlipX;
		public bool mFlipY;
		public int mRotation;
		public SolidEdges mSolid;

		public bool Dead { get { return mHealth <= 0; } }
		public void Update()
		{

		}

		public void Set(int index, bool flipX, bool flipY, int rotationClockwise, SolidEdges solid)
		{
			mSolid = solid;
			mIndex = index;
			mHealth = 3;
			mTimer = 0;
			mFlipX = flipX;
			mFlipY = flipY;
			mRotation = rotationClockwise;
		}

		/// <summary>
		/// mTimer 2 gives 255, 1 gives 160, and any other value gives 0.
		/// </summary>
		public byte Brightness
		{
			get
			{
				if (mTimer == 2) return 255;
				if (mTimer == 1) return 160;
				return 0;
			}
		}

		public Color Color
		{
			get
			{
				return mColor;
			}
			set
			{
				mColor = value;
			}
		}

		public void TakeHit()
		{
			mHealth--;
			mTimer = 2;
		}

		public bool IsEqualTo(LevelTile tile)
		{

			if (mIndex != tile.mIndex)
			{
				return false;
			}

			if (mHealth != tile.mHealth)
			{
				return false;
			}

			if (mFlipX != tile.mFlipX)
			{
				return false;
			}

			if (mFlipY != tile.mFlipY)
			{
				return false;
			}

			if (mColor != tile.Color)
			{
				return false;
			}

			if (mRotation != tile.mRotation)
			{
				return false;
			}

			if (mSolid != tile.mSolid)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Copies the same fields IsEqualTo compares; mTimer is left as it was.
		/// </summary>
		public void Set(LevelTile sourceTile)
		{
			mIndex = sourceTile.mIndex;
			mHealth = sourceTile.mHealth;
			mFlipX = sourceTile.mFlipX;
			mFlipY = sourceTile.mFlipY;
			mRotation = sourceTile.mRotation;
			mSolid = sourceTile.mSolid;
			mColor = sourceTile.Color;
		}

		public void Load(XmlElement tile)
		{
			mHealth = int.Parse(tile.GetAttribute("h"));
			mIndex = int.Parse(tile.GetAttribute("i"));

			string attributes = tile.GetAttribute("a");

			// GetAttribute returns an empty string when the attribute is absent, so a tile saved
			// without it gets unflipped, unrotated defaults.
			if (attributes != "")
			{
				string[] parsedAttributes = attributes.Split(',');
				mFlipX = bool.Parse(parsedAttributes[0]);
				mFlipY = bool.Parse(parsedAttributes[1]);
				mRotation = int.Parse(parsedAttributes[2]);

				// The fourth field accepts true or false for all or no edges, or the integer value
				// of the flags that Save writes.
				if (parsedAttributes[3].ToLower() == "true")
				{
					mSolid = SolidEdges.All;
				}
				else
					if (parsedAttributes[3].ToLower() == "false")
					{
						mSolid = SolidEdges.None;
					}
					else
					{
						mSolid = (SolidEdges)int.Parse(parsedAttributes[3]);
					}

			}
			else
			{
				mFlipX = false;
				mFlipY = false;
				mRotation = 0;
				// Without attributes, an index above 0 is fully solid and an index of 0 or less is
				// not.
				mSolid = mIndex > 0 ? SolidEdges.All : SolidEdges.None;
			}

		}

		public void Save(XmlDocument xd, XmlElement parentNode)
		{
			XmlElement tile = xd.CreateElement("tile");
			XmlAttribute attrib;

			attrib = xd.CreateAttribute("h");
			attrib.Value = mHealth.ToString();
			tile.Attributes.Append(attrib);

			attrib = xd.CreateAttribute("i");
			attrib.Value = mIndex.ToString();
			tile.Attributes.Append(attrib);

			attrib = xd.CreateAttribute("a");
			// Bools print as True or False, which bool.Parse reads back: flipped in X, rotation 90
			// and Top | Right give "True,False,90,9". Colour and timer are not written.
			attrib.Value = string.Format("{0},{1},{2},{3}", mFlipX, mFlipY, mRotation, (int)mSolid);
			tile.Attributes.Append(attrib);

			parentNode.AppendChild(tile);
		}
	}
}
