using System.Drawing;
using System.Xml;
using Jalromex.Maths;

namespace Jalromex.Animationery
{
    /// <summary>
    /// One frame of an Animation: its rectangle on the sheet, how long it shows, where its handle
    /// lies and how far it moves its owner.
    /// </summary>
    public class Frame
    {
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int duration;
        public Rectangle frame;
        public Vector2i handle;
        public Rectangle movement;

        public void Deserialise(XmlElement elem)
        {
            duration = int.Parse(elem.GetAttribute("duration"));
            frame = ReadRect(elem, "frame");
            handle = new Vector2i(int.Parse(elem.GetAttribute("handlex")), int.Parse(elem.GetAttribute("handley")));
            movement = ReadRect(elem, "movement");
        }

        /// <summary>
        /// Appends a frame element to the document's root element.
        /// </summary>
        public void Serialise(XmlDocument doc)
        {
            XmlElement elem = doc.CreateElement("frame");
            elem.SetAttribute("duration", duration.ToString());
            WriteRect(elem, "frame", frame);
            elem.SetAttribute("handlex", handle.X.ToString());
            elem.SetAttribute("handley", handle.Y.ToString());
            WriteRect(elem, "movement", movement);
            doc.DocumentElement.AppendChild(elem);
        }

        private static Rectangle ReadRect(XmlElement elem, string name)
        {
            string[] parts = elem.GetAttribute(name).Split(',');
            return new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
        }

        private static void WriteRect(XmlElement elem, string name, Rectangle r)
        {
            elem.SetAttribute(name, string.Format("{0},{1},{2},{3}", r.X, r.Y, r.Width, r.Height));
        }
    }
}
