/*
 * An undoable editor step that places one new entity on a grid layer and takes it off again on
 * undo.
 */
using Jalromex.Entities;
using Jalromex.World;

namespace Jalromex.Editors
{
	class MapEditorActionCreateEntity : MapEditorAction
	{
		private Entity mCreatedEntity;
		private int mType;
		private int mX;
		private int mY;
		private bool mActive;
		private int mLayer;
	

		public MapEditorActionCreateEntity(int type, int id, int x, int y, bool active, int layer, Level level)
			: base("Create Entity", level)
		{
			mType = type;
			mX = x;
			mY = y;
			mActive = active;
			mLayer = layer;
		}

		public override void Do()
		{
			// The entity is created only on the first Do, so Redo re-adds that same object rather
			// than building another.
			if (mCreatedEntity == null)
			{
				mCreatedEntity = Level.CreateEntity(mType, mX, mY, mActive, Level.Grid.Layer(mLayer));
			}
			Level.Grid.Layer(mLayer).AddEntity(mCreatedEntity);
		}

		public override void Undo()
		{
			Level.Grid.Layer(mLayer).RemoveEntity(mCreatedEntity);
		}

		public override void Redo()
		{
			Do();
		}
	}
}
