using Jalromex.World;

namespace Jalromex.Editors
{
    /// <summary>
    /// An undoable edit of a level.
    /// </summary>
    internal abstract class MapEditorAction : Action
    {
        private string mName;
        private Level mLevel;

        public MapEditorAction(string name, Level level)
        {
            mName = name;
            mLevel = level;
        }

        public Level Level { get { return mLevel; } }

        public abstract void Do();
        public abstract void Undo();
        public abstract void Redo();
    }
}
