/*
 * Describes one terrain type: height and slope ranges that start out very wide, flags, an audio
 * cue, and an ordered list of palette colour names. GetPaintColorName picks one of those names for
 * a point in one of three ways, chosen by the type's name. "bare" bands colours by height, "grass"
 * and "highland" choose by slope, and any other type picks at random.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Jalromex.Core;

namespace Proteus.World
{
    /// <summary>
    /// Used to determine the colors to use when painting the terrain
    /// </summary>
    public class TerrainPaintData
    {
        public float RoadPathfindingPenaltyFactor = 1.0f;
        public float MinHeight = -9999999f;
        public float MaxHeight = 9999999f;
        public float MinSlope = -9999999f;
        public float MaxSlope = 9999999f;

        public string AudioCue = "";

        private List<string> mColorNames = new List<string>();
        private string mName;
        public string Name { get { return mName; } }

        public bool IsWater = false;
        public bool IsBare = false;

        public int TemperatureModifier = 0;

        public TerrainPaintData( string name )
        {
            mName = name;
        }

        public void AddColor( string name )
        {
            mColorNames.Add( name );
        }

        public Color GetPaintColor( ClutManager clutManager, float worldX, float worldY, float height, float slope, int mottleId, WwRandom wwRandom )
        {
            string name = GetPaintColorName( worldX, worldY, height, slope, mottleId, wwRandom );

            return clutManager.GetColor( name ).GetColor();
        }

        public string GetPaintColorName( float worldX, float worldY, float height, float slope, int mottleId, WwRandom wwRandom )
        {
            // The branch is chosen by comparing the name string, not by the IsBare or IsWater
            // fields.
            bool isBare = (Name == "bare");
            bool grassOrHighland = ( Name == "grass" || Name == "highland" );

            if ( isBare )
            {
                float interval = 0.45f;
                float error = 0.2f;
                // Height is disturbed by ±0.5 of sine waves over x and y plus ±0.09 of jitter,
                // then cut into 0.45-tall bands. For example, height 1.0 at x=y=0 with no jitter
                // gives band 2.
                float val = height + ( (float)Math.Sin( (double)worldX ) + (float)Math.Sin( (double)worldY ) ) * 0.25f;
                val += wwRandom.RandomInRange( -( interval * error ), interval * error );
                int index = (int)( val / interval );
                // The band wraps around the list. A negative value such as -0.5 truncates to -1
                // and becomes Count-1. An empty list makes the modulo throw DivideByZeroException.
                index = index % mColorNames.Count;
                if ( index < 0 )
                {
                    index = index + mColorNames.Count;
                }
                return mColorNames[index];
            }
            else if ( grassOrHighland )
            {
                int id = 0;
                // Slopes under 10 use the second colour and steeper ones the first, so this type
                // needs at least two colour names.
                if ( slope < 10.0f )
                {
                    id = 1;
                }
                else
                {
                    id = 0;
                }
                return mColorNames[id];
            }
            else
            {
                return wwRandom.PickFromList( mColorNames, false );
            }
        }
    }
}
