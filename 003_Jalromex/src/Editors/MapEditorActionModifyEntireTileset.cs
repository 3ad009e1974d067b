/*
 * Records an undoable replacement of a tileset's contents. The constructor takes snapshots of both
 * the current tileset and the new one. Do, Undo and Redo then copy one snapshot back into the same
 * live TileSet object, so anything holding that object sees the change in place.
 */
namespace Jalromex.Editors
{
    internal class MapEditorActionModifyEntireTileset : MapEditorAction
    {
        private Jalromex.World.TileSet mPreviousTileset = null;
        private Jalromex.World.TileSet mNewTileset = null;
        private Jalromex.World.TileSet mTileSet;

        public MapEditorActionModifyEntireTileset(Jalromex.World.TileSet tilesetToModify,
                                                    Jalromex.World.TileSet newTileset,
                                                Jalromex.World.Level level)
            : base("Modify tileset", level)
        {
            mTileSet = tilesetToModify;

            // Private copies are kept instead of the arguments, so later edits to either tileset
            // passed in cannot change what Do or Undo restores.
            mPreviousTileset = new Jalromex.World.TileSet();
            mPreviousTileset.CopyFrom(tilesetToModify);

            mNewTileset = new Jalromex.World.TileSet();
            mNewTileset.CopyFrom(newTileset);
        }
        #region IMapEditorAction Members

        public override void Do()
        {
            mTileSet.CopyFrom(mNewTileset);
        }

        public override void Undo()
        {
            mTileSet.CopyFrom(mPreviousTileset);
        }

        public override void Redo()
        {
            Do();
        }
        #endregion
    }
}
