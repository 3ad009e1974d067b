/*
 * Holds every element registered under one name and passes each lifecycle, cue, modulation and
 * time-of-day call to all of them, in the order they were added, so one name can drive several
 * sounds at once. The manager keeps one set per name and reaches elements only through these sets.
 */
using System.Collections.Generic;

namespace Proteus.Audio
{
    public class ElementSet : System.IDisposable
    {
        public ElementSet()
        {
        }

        /// <summary>
        /// Filled by Manager.AddElement as elements are constructed; nothing here removes members.
        /// </summary>
        List<Element> mMembers = new List<Element>();

        internal void Add(Element elem)
        {
            mMembers.Add(elem);
        }

        internal void Cue(float level)
        {
            foreach (Element e in mMembers)
            {
                e.Cue(level);
            }
        }

        internal void Start()
        {
            foreach (Element e in mMembers)
            {
                e.Start();
            }
        }

        internal void Stop()
        {
            foreach (Element e in mMembers)
            {
                e.Stop();
            }
        }

        /// <summary>
        /// Only updates the members. The manager calls ClearModulations separately afterwards, so
        /// modulations received during the update are not wiped here.
        /// </summary>
        internal void Update(float frameTime, float globalVolume)
        {
            foreach (Element e in mMembers)
            {
                e.Update(frameTime, globalVolume);
            }
        }

        internal void ClearModulations()
        {
            foreach (Element e in mMembers)
            {
                e.ClearModulations();
            }
        }

        internal void SetTimeVolumeScale(Proteus.World.Intensity[] intensities)
        {
            foreach (Element e in mMembers)
            {
                e.SetTimeVolumeScale(intensities);
            }
        }

        internal void RecieveModulation(ModulationLink.EffectType effectType, float amount)
        {
            foreach (Element e in mMembers)
            {
                e.RecieveModulation(effectType, amount);
            }
        }

        internal void Finalise()
        {
            foreach (Element e in mMembers)
            {
                e.Finalise();
            }
        }

        #region Debug
        /// <summary>
        /// Produces one line with every member between slashes, e.g. " / a / b / " for two members,
        /// or " / " when the set is empty.
        /// </summary>
        public override string ToString()
        {
            string result = " / ";
            foreach (Element e in mMembers)
            {
                result = result + e.ToString() + " / ";
            }
            return result;
        }

        public int Count { get { return mMembers.Count; } }
        
        #endregion

        /// <summary>
        /// Draws the first member's name as a header, then each member indented by 10 pixels,
        /// moving yPix down 10 per line. yPix is passed by ref so the caller can stack sets
        /// vertically. An empty set draws nothing and leaves yPix unchanged.
        /// </summary>
        internal void DebugDisplay(int xPix, ref int yPix)
        {
            if (mMembers.Count > 0)
            {
                int interval = 10;
                Jalromex.Debugging.DebugText.DrawString(mMembers[0].Name, new Jalromex.Maths.Vector2i(xPix, yPix), System.Drawing.Color.White);
                yPix = yPix + interval;

                foreach (Element e in mMembers)
                {
                    Jalromex.Debugging.DebugText.DrawString(e.ToString(), new Jalromex.Maths.Vector2i(xPix + 10, yPix), e.GetDebugDisplayColour());
                    yPix = yPix + interval;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes the members but doesn't stop them or clear the list; the manager stops each set
        /// before calling this.
        /// </summary>
        public void Dispose()
        {
            foreach (Element e in mMembers)
            {
                e.Dispose();
            }
        }

        internal void SetIndex(int index)
        {
            foreach (Element e in mMembers)
            {
                e.SetIndex(index);
            }
        }

        #endregion
    }

}
