/*
 * A UI window that lays out a list of entities in wrapping rows, highlights the one under the
 * mouse, and frames the highlighted and selected ones. HandleInput sets mHighlightedEntity from
 * mouse hits, and Draw reads it while placing and painting each entity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Jalromex.Drawing;
using Jalromex.Debugging;
using Jalromex.Entities;
using Jalromex.Maths;
using Jalromex.Core;

namespace Jalromex.Editors
{
    class MapEditorSpriteWindow : Jalromex.UI.Window
    {
        List<Entity> mEntities = new List<Entity>();

        /// <summary>
        /// -1 means no entity; any other value is an index into mEntities.
        /// </summary>
        int mHighlightedEntity = -1;
        int mSelectedEntity = -1;

        public MapEditorSpriteWindow(UI.UI ui, UI.Widget parent, Rectangle rect)
            : base(ui, parent, rect)
        {
        }

        public void AddEntity(Entity entity)
        {
            mEntities.Add(entity);
        }

        public override bool HandleInput(Input.KeyboardStateRecorder keys, Input.MouseStateRecorder mouse)
        {
            bool consumed = base.HandleInput(keys, mouse);

            if (!consumed)
            {
                // Cleared first so the highlight drops when the mouse leaves every box; the loop
                // has no break, so where boxes overlap the last match wins.
                mHighlightedEntity = -1;
                Rectangle WRect = WorldRect;
                for (int i = 0; i < mEntities.Count; i++)
                {
                    Entity entity = mEntities[i];

                    Rectangle r = entity.Box();
                    if (r.Contains((Point)mouse.Position))
                    {
                        mHighlightedEntity = i;
                    }
                }
            }
            // Returns only the base window's answer; hovering an entity never marks the input as
            // consumed.
            return consumed;
        }

        public override void Draw()
        {
            base.Draw();

            Rectangle WRect = WorldRect;

            ColorF colour = new ColorF(1f, 1f, 1f, 1f);

            const int margin = 4;
            // Layout starts 14 below the window's top and 4 from its left. Each entity moves the
            // column on by its width plus 8, so two entities 32 wide sit at columns 4 and 44.
            int currRow = 14;
            int currCol = margin;


            int maxRowHeight = 0;

            for (int i = 0; i < mEntities.Count; i++)
            {
                Entity entity = mEntities[i];
                entity.X = WRect.Left + currCol + entity.Box().Width;
                entity.Y = WRect.Top + currRow + entity.Box().Height;
                Rectangle r = entity.Box();
                // The height is taken before the wrap test, so a wrapping entity counts toward the
                // row it leaves, and the new row then restarts from zero.
                if (r.Height > maxRowHeight) maxRowHeight = r.Height;

                // Wraps once the entity's right edge comes within 8 of the window's right edge.
                if (r.Right > WRect.Right - 8)
                {
                    currCol = margin;
                    currRow += maxRowHeight;
                    maxRowHeight = 0;
                    entity.X = WRect.Left + currCol + entity.Box().Width;
                    entity.Y = WRect.Top + currRow + entity.Box().Height;
                    r = entity.Box();
                }

                entity.Draw(WRect.Left+ currCol + r.Width, WRect.Top+ currRow + r.Height, 0.0f, 1.0f, colour.GetColor());

                if (i == mHighlightedEntity)
                {
                    VectorRenderer.DrawRectNow(r, Color.FromArgb(128, 128, 128, 128));
                }
                if (i == mSelectedEntity)
                {
                    VectorRenderer.DrawRectNow(r, Color.FromArgb(255, 255, 255, 255));
                }

                currCol += r.Width;

                currCol += margin*2;
            }

            Batcher.Instance.Flush();
        }
    }
}
