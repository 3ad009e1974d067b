using System;
using Jalromex.Maths;
using Jalromex.Core;

namespace Proteus.World
{
	/// <summary>
	/// Defines one single "slot" in a (CLUT)... has a name
	/// and a colour having many different colours is really intended
	/// to allow say, the green of a tree leaf to be modified differently
	/// to the green of the grass, at different NUMAT statuses, say.
	/// </summary>
	public class ClutEntry
	{
		private string		mName;
		public string	Name
		{
			get { return mName; }
			set { mName = value; }
		}
		
		private ColorF	mBaseColor;
		public ColorF	BaseColor
		{
			get { return mBaseColor; }
			set { mBaseColor = value; }
		}
		
		/// <summary>
		/// Returns the base colour as is; lighting and effects are applied by ClutManager.
		/// </summary>
		public ColorF	Color
		{
			get { return mBaseColor; }
		}
		
		private Category	mCat = Category.None;
		
		public Category	Cat
		{
			get { return mCat; }
		}

		public		ClutEntry(string name, ColorF baseColor, Category cat, float lightingAffect)
		{
			mName = name;
			mBaseColor = baseColor;
			mCat = cat;
			mLightingAffect = lightingAffect;
		}
		
		public ClutEntry	Clone()
		{
			return new ClutEntry (mName, mBaseColor, mCat, mLightingAffect);
		}
		
		
		/// <summary>
		/// Flag values, so one entry can be in several categories.
		/// </summary>
		[Flags]
		public enum Category
		{
			None	= 0,
			Objects = (1 << 0),
			Sky     = (1 << 1),
			Celestial = (1 << 2),
			Lighting = (1 << 3),
			Fog = (1 << 4),
			Clouds = (1 << 5),
			Terrain = (1 << 6),

		}
		
		private float		mLightingAffect;
		
		public float	LightingAffect
		{
			get { return mLightingAffect; }
		}
	}
}
