namespace Jalromex.Editors
{
    /// <summary>
    /// An undoable editor step.
    /// </summary>
    internal interface Action
    {
        void Do();
        void Undo();
        void Redo();
    }
}
