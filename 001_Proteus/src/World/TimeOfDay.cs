using System;

namespace Proteus.World
{
    /// <summary>
    /// A named point in the day's cycle with a palette name, an audio tag and a temperature factor.
    /// It sorts by Time.
    /// </summary>
    public class TimeOfDay: IComparable
    {
        public string Name { get; private set; }
        public string AudioTag { get; private set; }
        public string Pal { get; private set; }
        public int TemperatureFactor { get; private set; }
        public float Time { get; private set; }

        /// <summary>
        /// The name also serves as the audio tag.
        /// </summary>
        public TimeOfDay( string name, string pal, float time )
            : this( name, name, pal, time )
        {
        }

        public TimeOfDay( string name, string tag, string pal, float time )
        {
            Name = name;
            AudioTag = tag;
            Pal = pal;
            Time = time;
        }

        public int CompareTo( object obj )
        {
            if ( obj is TimeOfDay )
            {
                float val = ( obj as TimeOfDay ).Time;
                return Time.CompareTo( val );
            }

            // Any object that is not a TimeOfDay, including null, is reported as equal.
            return 0;
        }

        public override string ToString()
        {
            return Name + "/" + Time;
        }

        /// <summary>
        /// Returns the same instance so the factor can be set right after construction.
        /// </summary>
        public TimeOfDay SetTemperatureFactor( int temp )
        {
            TemperatureFactor = temp;
            return this;
        }
    }
}
