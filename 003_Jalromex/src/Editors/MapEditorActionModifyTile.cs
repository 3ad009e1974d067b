/*
 * An undoable editor step that overwrites one grid tile and can restore the values it had when the
 * step was made.
 */
using Jalromex.World;

namespace Jalromex.Editors
{
	class MapEditorActionModifyTile : MapEditorAction
	{
		public MapEditorActionModifyTile(Level level, int gridX, int gridY, int layer, LevelTile newTile)
			: base("Modify tile", level)
		{
			// Copied into a fresh tile now, because Do overwrites the grid tile in place.
			mPreviousTile = new LevelTile();
			mPreviousTile.Set(level.Grid.GetTile(gridX, gridY, layer));
			// Kept by reference, so Do applies whatever this object holds when it runs.
			mNewTile = newTile;
			mGridX = gridX;
			mGridY = gridY;
			mLayer = layer;
		}

		public override void Do()
		{
			Level.Grid.GetTile(mGridX, mGridY, mLayer).Set(mNewTile);
			Level.Grid.Layer(mLayer).SetAltered();
		}
		public override void Undo()
		{
			Level.Grid.GetTile(mGridX, mGridY, mLayer).Set(mPreviousTile);
			Level.Grid.Layer(mLayer).SetAltered();
		}
		public override void Redo()
		{
			Do();
		}

		private int mGridX;
		private int mGridY;
		private int mLayer;
		private LevelTile mPreviousTile;
		private LevelTile mNewTile;
	}
}
