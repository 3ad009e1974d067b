/*
 * Base for undoable level edits: each subclass supplies Do, Undo and Redo, and reaches the edited
 * level through Level.
 */
using Jalromex.World;

namespace Jalromex.Editors
{
    /// <summary>
    /// An undoable edit of a level.
    /// </summary>
    internal abstract class MapEditorAction : Action
    {
        /// <summary>
        /// Set only by the constructor; subclasses read it through Level.
        /// </summary>
        private Level mLevel;

        public MapEditorAction(string name, Level level)
        {
            mLevel = level;
        }

        public Level Level { get { return mLevel; } }

        public abstract void Do();
        public abstract void Undo();
        public abstract void Redo();
    }
}
