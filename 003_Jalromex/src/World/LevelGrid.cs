using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using Jalromex.Maths;

using SdlDotNet.Graphics;


namespace Jalromex.World
{
    /// <summary>
    /// Ordered stack of GridLayers for one level; index 0 is drawn first at firstLayerZ and each
    /// later layer is offset by layerZInterval.
    /// </summary>
    public class LevelGrid
    {
        private Level mLevel;

        private int mDefaultGridSizeX = 32;
        private int mDefaultGridSizeY = 32;

        // Holds each level layer
        private List<GridLayer> mLayers = new List<GridLayer>();

        public LevelGrid(Level level)
        {
            mLevel = level;
        }

        /// <summary>
        /// Insert a new level layer into Level.layers
        /// </summary>
        public void AddNewLayer()
        {
            mLayers.Add(new GridLayer(mLevel));
            // The new layer is the last entry, so it is sized through Count - 1 right after the
            // Add.
            mLayers[mLayers.Count - 1].SetSize(mDefaultGridSizeX, mDefaultGridSizeY);
        }

        /// <summary>
        /// Insert existing level layer into Level.layers at position 'at'
        /// </summary>
        public void InsertExistingLayer(int at, GridLayer layer)
        {
            mLayers.Insert(at, layer);
        }

        /// <summary>
        /// Sets level layer number 'at' to layer 'layer'
        /// </summary>
        public void SetLayer(int at, GridLayer layer)
        {
            mLayers[at] = layer;
        }

        /// <summary>
        /// Delete layer number 'layer'
        /// </summary>
        public void DeleteLayer(int layer)
        {
            mLayers.RemoveAt(layer);
        }

        /// <summary>
        /// Clears all layers
        /// </summary>
        public void ClearLayers()
        {
            mLayers.Clear();
        }

        public void SetDefaultGridSize(int x, int y)
        {
            mDefaultGridSizeX = x;
            mDefaultGridSizeY = y;
        }

        /// <summary>
        /// Makes a standard, border only, default level topology
        /// </summary>
        private void MakeDefaultLevel()
        {
            //////////////////////////////////////////////////////////
            // Create decoration layer and obstruction layer
            mLayers.Add(new GridLayer(mLevel));
            // Layer 0 is decoration and layer 1 is obstruction; the border loops below index layer
            // 1 directly and need both layers present first.
            mLayers.Add(new GridLayer(mLevel));

            // Reset level size
            mLayers[0].SetSize(mDefaultGridSizeX, mDefaultGridSizeY);
            mLayers[1].SetSize(mDefaultGridSizeX, mDefaultGridSizeY);

            // Top and bottom rows; with the 32 x 32 default these are rows 0 and 31.
            for (int i = 0; i < mDefaultGridSizeX; i++)
            {
                mLayers[1].GetTile(i, 0).mIndex = 1;
                mLayers[1].GetTile(i, 0).mSolid = LevelTile.SolidEdges.All;

                mLayers[1].GetTile(i, mDefaultGridSizeY - 1).mIndex = 1;
                mLayers[1].GetTile(i, mDefaultGridSizeY - 1).mSolid = LevelTile.SolidEdges.All;
            }

            // Left and right columns; the corner tiles are set a second time here, which leaves
            // them unchanged.
            for (int j = 0; j < mDefaultGridSizeY; j++)
            {
                mLayers[1].GetTile(0, j).mIndex = 1;
                mLayers[1].GetTile(0, j).mSolid = LevelTile.SolidEdges.All;

                mLayers[1].GetTile(mDefaultGridSizeX - 1, j).mIndex = 1;
                mLayers[1].GetTile(mDefaultGridSizeX - 1, j).mSolid = LevelTile.SolidEdges.All;
            }
        }

        public void Save(XmlDocument xd, XmlElement MapNode)
        {
            XmlElement Output = xd.CreateElement("layers");

            foreach (GridLayer layer in mLayers)
            {
                layer.Save(xd, Output);
            }

            MapNode.AppendChild(Output);
        }

        public void Load(XmlElement MapNode, Level parent)
        {
            // Expects the layers element written by Save to be the first child of MapNode.
            XmlElement Output = (XmlElement)MapNode.FirstChild;

            // XMLize the Level
            mLayers.Clear();
            // GetElementsByTagName matches descendants at any depth, so nested "layer" elements
            // would also become layers.
            XmlNodeList TileList = Output.GetElementsByTagName("layer"); // this looks for any descendents called layer

            foreach (XmlElement XEl in TileList)
            {
                // Layers are constructed with this grid's level, while 'parent' is only passed on
                // to GridLayer.Load.
                GridLayer layer = new GridLayer(mLevel);
                layer.Load(XEl, parent);
                mLayers.Add(layer);
            }
        }


        /// <param name="TimeInterval">TimeInterval since last frame took to process</param>
        public void Update(float TimeInterval)
        {
            foreach (GridLayer layer in mLayers)
            {
                layer.Update(TimeInterval);
                // Per layer the order is update, then collision, then deferred work, so changes
                // deferred during the first two steps are applied in the same frame.
                layer.UpdateCollision(TimeInterval);
                layer.ProcessDeferred();
            }
        }

        public void Draw(Rectangle screenRect, Vector2i worldOriginInScreenSpace, float zoom, float firstLayerZ, float layerZInterval)
        {
            Draw(null, screenRect, worldOriginInScreenSpace, zoom, firstLayerZ, layerZInterval);
        }

        public void Draw(Surface destinationSurface, Rectangle screenRect, Vector2i worldOriginInScreenSpace, float zoom, float firstLayerZ, float layerZInterval)
        {
            float z = firstLayerZ;
            foreach (GridLayer layer in mLayers)
            {
                layer.Draw(destinationSurface, screenRect, worldOriginInScreenSpace, z, zoom, Color.White, false);
                z += layerZInterval;
            }
        }

        /// <summary>
        /// Returns number of layers in this LevelGrid.
        /// </summary>
        public int NumLayers
        {
            get { return mLayers.Count; }
        }

        /// <summary>
        /// Returns a reference to the GridLayer object representing layer 'layer'.
        /// </summary>
        public GridLayer Layer(int layer)
        {
            // Only the upper bound is checked; a negative index still throws from the list.
            if (layer >= mLayers.Count) return null;
            return mLayers[layer];
        }

        /// <summary>
        /// Checks if the given grid location is within the grid of layer 'layer'.
        /// </summary>
        /// <param name="gridX">Grid location X</param>
        /// <param name="gridY">Grid location Y</param>
        public bool IsInGridTile(int gridX, int gridY, int layer)
        {
            // Dereferences Layer(layer) unguarded, so an index past the last layer gives null and
            // throws here instead of returning false.
            if (gridX >= 0 && gridX < Layer(layer).Width && gridY >= 0 && gridY < Layer(layer).Height)
                return true;
            else
                return false;
        }

        public bool IsInGridWorld(int pixX, int pixY, int layer)
        {
            // Bounds in pixels are width in tiles times tile width; for example 32 tiles of 16
            // pixels allow x from 0 to 511.
            if (pixX >= 0 && pixX < Layer(layer).Width * Layer(layer).TileSet.TileWidth && pixY >= 0 && pixY < Layer(layer).Height * Layer(layer).TileSet.TileHeight)
                return true;
            else
                return false;
        }

        public bool IsInGridWorld(Vector2f position, int layer)
        {
            if (position.X >= 0 && position.X < Layer(layer).Width * Layer(layer).TileSet.TileWidth && position.Y >= 0 && position.Y < Layer(layer).Height * Layer(layer).TileSet.TileHeight)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the LevelTile stored at tile location (gridX, gridY) in layer 'layer'.
        /// </summary>
        /// <param name="gridX">Grid location X</param>
        /// <param name="gridY">Grid location Y</param>
        public LevelTile GetTile(int gridX, int gridY, int layer)
        {
            return mLayers[layer].GetTile(gridX, gridY);
        }

        /// <summary>
        /// Returns the LevelTile stored at pixel (pixelX, pixelY) in layer 'layer'.
        /// If (pixelX, pixelY) is an invalid lookup, returns null.
        /// </summary>
        /// <param name="pixelX">Pixel location X. Top-left corner of LevelGrid = (0, 0)</param>
        /// <param name="pixelY">Pixel location Y. Top-left corner of LevelGrid = (0, 0)</param>
        public LevelTile GetTileAtWorld(int pixelX, int pixelY, int layer)
        {
            // Checking the bounds first keeps the divisions below from turning a negative pixel
            // into tile 0, since integer division truncates toward zero.
            if (!IsInGridWorld(pixelX, pixelY, layer)) return null;
            return mLayers[layer].GetTile(pixelX / Layer(layer).TileSet.TileWidth, pixelY / Layer(layer).TileSet.TileHeight);
        }

        /// <summary>
        /// Returns the tile index of the tile stored at tile location (gridX, gridY) in layer 'layer'.
        /// If (gridX, gridY) is an invalid lookup, returns -1.
        /// </summary>
        /// <param name="gridX">Grid location X</param>
        /// <param name="gridY">Grid location Y</param>
        public int GetTileTypeTile(int gridX, int gridY, int layer)
        {
            if (!IsInGridTile(gridX, gridY, layer)) return -1;
            return mLayers[layer].GetTile(gridX, gridY).mIndex;
        }

        /// <summary>
        /// Returns tile index of the tile stored at pixel (pixX, pixY) in layer 'layer'.
        /// If (pixX, pixY) is an invalid lookup, returns -1.
        /// </summary>
        /// <param name="pixX">Pixel location X. Top-left corner of LevelGrid = (0, 0)</param>
        /// <param name="pixY">Pixel location Y. Top-left corner of LevelGrid = (0, 0)</param>
        public int GetTileTypeWorld(int pixX, int pixY, int layer)
        {
            if (!IsInGridWorld(pixX, pixY, layer)) return -1;
            return mLayers[layer].GetTile(pixX / Layer(layer).TileSet.TileWidth, pixY / Layer(layer).TileSet.TileHeight).mIndex;
        }

        public int GetTileTypeWorld(Vector2f position, int layer)
        {
            if (!IsInGridWorld(position, layer)) return -1;
            return mLayers[layer].GetTile((int)(position.X / Layer(layer).TileSet.TileWidth), (int)(position.Y / Layer(layer).TileSet.TileHeight)).mIndex;
        }

        /// <summary>
        /// Checks if a world location contains a solid feature on level layer 'layer'.
        /// </summary>
        /// <param name="pixX">Pixel location X. Top-left corner of LevelGrid = (0, 0)</param>
        /// <param name="pixY">Pixel location Y. Top-left corner of LevelGrid = (0, 0)</param>
        public bool IsSolidWorld(int pixX, int pixY, int layer)
        {
            // Unlike GetTileAtWorld there is no bounds check, so coordinates off the grid go
            // straight to GetTile.
            int gridX = pixX / Layer(layer).TileSet.TileWidth;
            int gridY = pixY / Layer(layer).TileSet.TileHeight;

            return IsSolidTile(gridX, gridY, layer);
        }

        public bool IsSolidWorld(Rectangle collisionRect, int layer)
        {
            // The tile rectangle's Right and Bottom are the last covered tiles, which is why both
            // loops use <=.
            Rectangle testRect = WorldToTile(collisionRect, layer);

            for (int j = testRect.Top; j <= testRect.Bottom; j++)
                for (int i = testRect.Left; i <= testRect.Right; i++)
                {
                    //Check for tile solidity
                    if (IsSolidTile(i, j, layer)) return true;
                }
            return false;
        }

        public Rectangle WorldToTile(Rectangle WorldRect, int layer)
        {
            // For 16-pixel tiles a world rectangle at x 10, width 30 has Left 10 and Right 40, so
            // it covers tiles 0 through 2: X 0, Width 2.
            Rectangle gridRect = new Rectangle(WorldRect.Left / Layer(layer).TileSet.TileWidth, WorldRect.Top / Layer(layer).TileSet.TileHeight, 0, 0);
            gridRect.Width = (WorldRect.Right - 1) / Layer(layer).TileSet.TileWidth - gridRect.X;
            gridRect.Height = (WorldRect.Bottom - 1) / Layer(layer).TileSet.TileHeight - gridRect.Y;

            return gridRect;
        }

        /// <summary>
        /// Check if a tile is solid.
        /// </summary>
        public bool IsSolidTile(int x, int y, int layer)
        {
            // A tile counts as solid if any edge flag is set, not only when all of them are.
            return !((mLayers[layer].GetTile(x, y).mSolid & LevelTile.SolidEdges.All) == 0);
        }

        /// <summary>
        /// Check if this Level is equal to another Level.
        /// Returns true if layers, tiles and solidity at tiles are all the same.
        /// Ignores scroll settings, name, creator, separation, and related settings.
        /// </summary>
        public bool IsEqualTo(LevelGrid testGrid)
        {
            // Grids with different layer counts are unequal; otherwise this grid's layer sizes are
            // walked.
            if (testGrid.NumLayers != mLayers.Count)
                return false;
            for (int i = 0; i < mLayers.Count; i++)
            {
                for (int y = 0; y < Layer(i).Height; y++)
                    for (int x = 0; x < Layer(i).Width; x++)
                    {
                        if (!testGrid.GetTile(x, y, i).IsEqualTo(GetTile(x, y, i)))
                            return false;
                    }
            }

            return true;
        }

        /// <summary>
        /// Swaps two layers in the level.
        /// </summary>
        /// <param name="layer1">Must be value between 0 and NumLayers - 1 (inclusive)</param>
        /// <param name="layer2">Must be value between 0 and NumLayers - 1 (inclusive)</param>
        public void SwapLayers(int layer1, int layer2)
        {
            // Swapping a layer with itself is a no-op, and an out-of-range index leaves the list
            // untouched.
            if (layer1 == layer2)
                return;

            bool outOfBounds1 = false;
            bool outOfBounds2 = false;

            if (layer1 < 0 || layer1 >= mLayers.Count)
                outOfBounds1 = true;

            if (layer2 < 0 || layer2 >= mLayers.Count)
                outOfBounds2 = true;

            if (outOfBounds1 || outOfBounds2)
                return;

            GridLayer temp1 = Layer(layer1);
            GridLayer temp2 = Layer(layer2);

            // Remove then Insert at layer1 puts temp2 there; the RemoveAt at layer2 then deletes
            // the original temp2, whichever index is lower, and temp1 takes its place.
            mLayers.Remove(temp1);
            mLayers.Insert(layer1, temp2);

            mLayers.RemoveAt(layer2);
            mLayers.Insert(layer2, temp1);
        }

        public void LoadResources()
        {
            foreach (GridLayer layer in mLayers)
            {
                layer.LoadResources();
            }
        }

        public void SetTile(int gridX, int gridY, int layer, LevelTile newTile)
        {
            GetTile(gridX, gridY, layer).Set(newTile);
            // Marks the layer as altered after copying the tile values into the existing tile.
            Layer(layer).SetAltered();
        }
    }
}
