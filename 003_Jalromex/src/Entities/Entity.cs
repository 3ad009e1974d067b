using System.Drawing;

namespace Jalromex.Entities
{
    /// <summary>
    /// Something placed on a level's grid layer, at X, Y in world pixels.
    /// </summary>
    public abstract class Entity
    {
        public int X;
        public int Y;

        /// <summary>
        /// The rectangle the entity covers in world pixels.
        /// </summary>
        public abstract Rectangle Box();

        public abstract void Draw(int x, int y, float z, float zoom, Color color);
    }
}
