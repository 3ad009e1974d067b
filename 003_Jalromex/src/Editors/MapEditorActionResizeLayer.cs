namespace Jalromex.Editors
{
    internal class MapEditorActionResizeLayer : MapEditorAction
    {
        int mLayerIndex;
        int mNewWidth;
        int mNewHeight;
        Jalromex.World.GridLayer mCopyOfOldLayer;

        /// <summary>
        /// The old layer is duplicated here, before Do runs, so Undo restores its size and contents
        /// as they were when the action was created.
        /// </summary>
        public MapEditorActionResizeLayer(Jalromex.World.Level level, int layerIndex, int newWidth, int newHeight)
            : base("Delete Layer", level)
        {
            mNewWidth = newWidth;
            mNewHeight = newHeight;
            mLayerIndex = layerIndex;
            mCopyOfOldLayer = this.Level.Grid.Layer(mLayerIndex).Duplicate();
        }
        #region IMapEditorAction Members

        public override void Do()
        {
            this.Level.Grid.Layer(mLayerIndex).SetSize(mNewWidth, mNewHeight);
        }

        public override void Undo()
        {
            // Undo puts a fresh duplicate into the grid, so a Redo that resizes it leaves the
            // stored copy at the old size for the next Undo.
            this.Level.Grid.SetLayer(mLayerIndex, mCopyOfOldLayer.Duplicate());
        }

        public override void Redo()
        {
            Do();
        }

        #endregion
    }
}
