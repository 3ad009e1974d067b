using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using SdlDotNet.Graphics;
using Jalromex.Drawing;
using Jalromex.Entities;
using Jalromex.Maths;

namespace Jalromex.World
{
    /// <summary>
    /// One layer of a level: a grid of tiles from one tileset, and the entities placed on it.
    /// Load reads only the XML; the tileset texture loads in LoadResources.
    /// </summary>
    public class GridLayer
    {
        private Level mLevel;
        private TileSet mTileSet = new TileSet();
        private string mTileSetName = "";
        private LevelTile[,] mTiles = new LevelTile[0, 0];
        private List<Entity> mEntities = new List<Entity>();
        private List<Entity> mEntitiesToAdd = new List<Entity>();
        private List<Entity> mEntitiesToRemove = new List<Entity>();

        public GridLayer(Level level)
        {
            mLevel = level;
        }

        public int Width { get { return mTiles.GetLength(0); } }
        public int Height { get { return mTiles.GetLength(1); } }
        public TileSet TileSet { get { return mTileSet; } }

        public LevelTile GetTile(int x, int y)
        {
            return mTiles[x, y];
        }

        /// <summary>
        /// Tiles inside both sizes keep their data; new ones are empty.
        /// </summary>
        public void SetSize(int width, int height)
        {
            LevelTile[,] tiles = new LevelTile[width, height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    tiles[x, y] = (x < Width && y < Height) ? mTiles[x, y] : new LevelTile();
            mTiles = tiles;
        }

        /// <summary>
        /// Tiles are drawn straight from the grid every frame, so an edit leaves nothing to
        /// rebuild.
        /// </summary>
        public void SetAltered()
        {
        }

        /// <summary>
        /// A copy with its own tiles, sharing the tileset and the entities.
        /// </summary>
        public GridLayer Duplicate()
        {
            GridLayer copy = new GridLayer(mLevel);
            copy.mTileSet = mTileSet;
            copy.mTileSetName = mTileSetName;
            copy.mTiles = new LevelTile[Width, Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    copy.mTiles[x, y] = new LevelTile();
                    copy.mTiles[x, y].Set(mTiles[x, y]);
                }
            copy.mEntities.AddRange(mEntities);
            return copy;
        }

        /// <summary>
        /// Entities join and leave in ProcessDeferred, so lists being walked do not change.
        /// </summary>
        public void AddEntity(Entity entity)
        {
            mEntitiesToAdd.Add(entity);
        }

        public void RemoveEntity(Entity entity)
        {
            mEntitiesToRemove.Add(entity);
        }

        public void ProcessDeferred()
        {
            mEntities.AddRange(mEntitiesToAdd);
            mEntitiesToAdd.Clear();
            foreach (Entity entity in mEntitiesToRemove)
                mEntities.Remove(entity);
            mEntitiesToRemove.Clear();
        }

        public void Update(float timeInterval)
        {
            foreach (LevelTile tile in mTiles)
                tile.Update();
        }

        /// <summary>
        /// Entities carry no collision shape of their own, so there is nothing to resolve here.
        /// </summary>
        public void UpdateCollision(float timeInterval)
        {
        }

        /// <summary>
        /// Reads a layer element as Save writes it: the size and tileset name, then one tile
        /// element per tile, row by row.
        /// </summary>
        public void Load(XmlElement layerNode, Level level)
        {
            mTileSetName = layerNode.GetAttribute("tileset");
            mTiles = new LevelTile[int.Parse(layerNode.GetAttribute("width")), int.Parse(layerNode.GetAttribute("height"))];
            XmlNodeList tiles = layerNode.GetElementsByTagName("tile");
            for (int i = 0; i < tiles.Count; i++)
            {
                LevelTile tile = new LevelTile();
                tile.Load((XmlElement)tiles[i]);
                mTiles[i % Width, i / Width] = tile;
            }
        }

        public void Save(XmlDocument xd, XmlElement layersNode)
        {
            if (mTileSet.Initialised)
                mTileSetName = mTileSet.GetFilenameFromTexturename(true);
            XmlElement layer = xd.CreateElement("layer");
            layer.SetAttribute("width", Width.ToString());
            layer.SetAttribute("height", Height.ToString());
            layer.SetAttribute("tileset", mTileSetName);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    mTiles[x, y].Save(xd, layer);
            layersNode.AppendChild(layer);
        }

        public void LoadResources()
        {
            if (mTileSetName != "")
                mTileSet.Load(mTileSetName);
        }

        /// <summary>
        /// Draws the tiles inside screenRect, tinted by their own colour and the layer's, then the
        /// entities; batch sends the tiles through the Batcher instead of drawing them at once.
        /// Tile index 0 is empty.
        /// </summary>
        public void Draw(Surface destination, Rectangle screenRect, Vector2i worldOriginInScreenSpace, float z, float zoom, Color color, bool batch)
        {
            if (mTileSet.Initialised)
            {
                int tileW = (int)(mTileSet.TileWidth * zoom);
                int tileH = (int)(mTileSet.TileHeight * zoom);
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                    {
                        LevelTile tile = mTiles[x, y];
                        Rectangle dest = new Rectangle(worldOriginInScreenSpace.X + x * tileW, worldOriginInScreenSpace.Y + y * tileH, tileW, tileH);
                        if (tile.mIndex <= 0 || !screenRect.IntersectsWith(dest))
                            continue;
                        Rectangle source = mTileSet.GetTileSourceRect(tile.mIndex);
                        Color tint = Color.FromArgb(color.A * tile.Color.A / 255, color.R * tile.Color.R / 255,
                            color.G * tile.Color.G / 255, color.B * tile.Color.B / 255);
                        if (batch)
                            Batcher.Instance.Blit(mTileSet.TextureHandle, source, dest, z, tint, zoom, tile.mFlipX, tile.mFlipY, tile.mRotation);
                        else
                            mTileSet.Sprite.Draw(source, dest, tint, tile.mFlipX, tile.mFlipY, tile.mRotation);
                    }
            }
            foreach (Entity entity in mEntities)
            {
                entity.Draw(worldOriginInScreenSpace.X + (int)(entity.X * zoom), worldOriginInScreenSpace.Y + (int)(entity.Y * zoom), z, zoom, color);
            }
        }
    }
}
