/*
 * Describes a tile sheet: a texture cut into equal tiles, plus default data for each tile such as
 * health and solid edges. Load, CreateFromTexture and CopyFrom each set the texture and tile size,
 * derive the grid size from the surface, and then call Initialise, which allocates the default
 * tile array and marks the set initialised. Save writes the texture name, tile size and each
 * tile's health and solidity to a .tileset XML file, which Load reads back. GetTileSourceRect and
 * GetTileData map a tile index or grid position onto that row-major grid.
 */
using System;
using System.Xml;
using System.IO;
using SdlDotNet.Graphics;
using System.Drawing;
using Jalromex.Filing;
using Jalromex.Drawing;

namespace Jalromex.World
{
    public class TileSet
	{
        /// <summary>
        /// Set only by Initialise; CopyFrom treats an uninitialised source as empty.
        /// </summary>
        bool mInitialised = false;

        GLSprite mSprite = null;
        Surface mSurface=null;

        string mTextureName;
        TextureHandle mTextureHandle;

        /// <summary>
        /// Grid size counted in tiles, not pixels; mNumTiles is their product.
        /// </summary>
        int mTileSetWidth;
        int mTileSetHeight;
        int mNumTiles;

        int mTileSizeX;
        int mTileSizeY;

        /// <summary>
        /// One entry per tile, indexed the same way as GetTileSourceRect.
        /// </summary>
        LevelTile[] mDefaultTileData;

        public bool Initialised
        {
            get { return mInitialised; }
        }

        public GLSprite Sprite
        {
            get { return mSprite; }
        }

        public Surface Surface
        {
            get { return mSurface; }
        }

        public string TextureName
        {
            get { return mTextureName; }
        }

        public TextureHandle TextureHandle
        {
            get { return mTextureHandle; }
        }

        public int Width
        {
            get { return mTileSetWidth; }
        }

        public int Height
        {
            get { return mTileSetHeight; }
        }

        public int NumTiles
        {
            get { return mNumTiles; }
        }

        public int TileWidth
        {
            get { return mTileSizeX; }
        }

        public int TileHeight
        {
            get { return mTileSizeY; }
        }

		#region Copy / Compare

		/// <summary>
		/// Initializes a new instance of the <see cref="TileSet"/> class.
		/// </summary>
		public TileSet()
		{

		}

        /// <summary>
        /// Copy the tileset data from another source.
        /// </summary>
        public void CopyFrom(TileSet source)
        {
            // An initialised source gets its own surface and sprite built from the source surface,
            // and then its sizes and tile data are copied. Otherwise this set is reset to zero
            // sizes and marked uninitialised.
            if (source.Initialised)
            {
                // hacky passing through gl now
                mSurface = source.Surface.CreateResizedSurface();
                mSprite = new GLSprite(mSurface);
                mSprite.Check();

                mTextureName = source.TextureName;
                
                mTileSizeX = source.TileWidth;
                mTileSizeY = source.TileHeight;

                mTileSetWidth = source.Width;
                mTileSetHeight = source.Height;

                mNumTiles = source.NumTiles;

                // Initialise allocates a fresh array of LevelTile objects, and Set then fills
                // their values from the source's tiles.
                Initialise(mNumTiles);

                // copy the default tile data.
                for (int i = 0; i < mNumTiles; ++i)
                {
                    mDefaultTileData[i].Set(source.GetTileData(i));
                }
            }
            else
            {
                mSurface = null;
                mSprite = null;
                mTextureName = null;
                mTileSizeX = 0;
                mTileSizeY = 0;
                mTileSetWidth = 0;
                mTileSetHeight = 0;
                mNumTiles = 0;
                mInitialised = false;
            }
        }

        /// <summary>
        /// Returns if two tileset differ
        /// </summary>
        public bool DiffersFrom(TileSet tileSet)
        {
            // Only the texture name and sizes are compared. Per-tile health, solidity and surface
            // pixels are not, so two sets with different tile data can still count as equal.
            if (tileSet.TextureName != mTextureName)
                return true;
            if (tileSet.TileWidth != mTileSizeX)
                return true;
            if (tileSet.TileHeight != mTileSizeY)
                return true;
            if (tileSet.Width != mTileSetWidth)
                return true;
            if (tileSet.Height != mTileSetHeight)
                return true;
            if (tileSet.NumTiles != mNumTiles)
                return true;
            return false;
        }
		#endregion

        #region Save / Load
        public void Load(string sFilename)
        {
            // The extension is optional for callers: "grass" and "grass.tileset" open the same
            // file.
            if (!sFilename.EndsWith(".tileset"))
                sFilename += ".tileset";            
                
            string filePath = sFilename;
            if (!File.Exists(filePath))
                throw new Exception("File not found.");

			XmlDocument xd = new XmlDocument();
			// A null resolver stops the XML loader from fetching external resources that the file
			// refers to.
			xd.XmlResolver = null;
			xd.Load(sFilename);

			XmlNodeList nodes;
			string temp;
			int index=0;

			// Texture
			nodes = xd.GetElementsByTagName("texture");
            // A file with more than one texture element throws.
            if (nodes.Count > 1)
                throw new Exception("Too many textures");
			
			XmlElement xe = (XmlElement)nodes.Item(0);
			temp = xe.GetAttribute("filename");

            mTextureName = temp;
            // The texture is loaded through the shared TextureLoader, and the surface fetched by
            // the returned handle supplies the pixel size used below.
            mTextureHandle = TextureLoader.Instance.Load(mTextureName);
            mSurface = TextureLoader.Instance.GetTexture(TextureHandle); 

            mSprite = new GLSprite(mSurface);

			// Info - tile sizes etc
			nodes = xd.GetElementsByTagName("info");
			if (nodes.Count > 1)
				throw new Exception("Too much info. Only one info tag please");

			XmlElement xi = (XmlElement)nodes.Item(0);
			temp = xi.GetAttribute("tilesizex");
			mTileSizeX=int.Parse(temp);
			temp = xi.GetAttribute("tilesizey");
			mTileSizeY=int.Parse(temp);

            // derived values
            mTileSetWidth = mSurface.Width/mTileSizeX;
            // Integer division drops partial tiles. With 32 by 32 tiles, a 100 by 70 pixel texture
            // gives a grid 3 tiles wide and 2 high, 6 tiles in all.
            mTileSetHeight = mSurface.Height/mTileSizeY;
            mNumTiles = mTileSetWidth * mTileSetHeight;
            
            // Defaults are set for every tile first. The tiledata elements below override only the
            // indices they name, and every other tile keeps Initialise's defaults.
            Initialise(mNumTiles);

			// tiledata
			nodes = xd.GetElementsByTagName("tiledata");

			foreach (XmlElement node in nodes)
			{
				temp = node.GetAttribute("index");
				index = int.Parse(temp);
                // Flip, rotation and timer are not stored in the file, so they are reset here. An
                // index outside 0 to NumTiles-1 throws from the array access.
                mDefaultTileData[index].mFlipX = false;
                mDefaultTileData[index].mFlipY = false;
                mDefaultTileData[index].mHealth = int.Parse(node.GetAttribute("hp"));
                mDefaultTileData[index].mRotation = 0;
                mDefaultTileData[index].mSolid = (LevelTile.SolidEdges)int.Parse(node.GetAttribute("solid"));
                mDefaultTileData[index].mTimer = 0;
                mDefaultTileData[index].mIndex = index;
            }

            Batcher.Instance.Blitter(TextureHandle);
		}

        public XmlDocument CreateNewXMLDocument(string filename)
        {
			XmlDocument xd = new XmlDocument();
			XmlAttribute attr = null;

			xd.AppendChild(xd.CreateXmlDeclaration("1.0", "", ""));

			//create the tileset node
            xd.AppendChild(xd.CreateElement("tileset"));

			//add the name attrib
            attr = xd.CreateAttribute("name");
            // The name is the filename up to its first dot, so "maps/grass.tileset" gives
            // "maps/grass". Save always passes a name ending in .tileset, so a dot is always
            // present.
            attr.Value = filename.Substring(0, filename.IndexOf('.'));
			xd.DocumentElement.Attributes.Append(attr);
            
            return xd;
        }

        public void Save()
        {
            Save(null);

        }
        public void Save(string sFilename)
        {
            // With no name given, the file goes beside the texture: a texture named
            // "gfx/grass.png" saves to "gfx/grass.tileset".
            if (sFilename==null)
                sFilename=GetFilenameFromTexturename(true);
            if (!sFilename.EndsWith(".tileset"))
                sFilename += ".tileset";

            XmlDocument xd = CreateNewXMLDocument(sFilename);
            XmlElement root = xd.DocumentElement;

            // Texture
            XmlElement xe = xd.CreateElement("texture");
            XmlAttribute attr = xd.CreateAttribute("filename");
            attr.Value = mTextureName;
            xe.Attributes.Append(attr);
            root.AppendChild(xe);

            // Info - tile sizes etc
            XmlElement ti = xd.CreateElement("info");

            attr = xd.CreateAttribute("tilesizex");
            attr.Value = mTileSizeX.ToString();
            ti.Attributes.Append(attr);

            attr = xd.CreateAttribute("tilesizey");
            attr.Value = mTileSizeY.ToString();
            ti.Attributes.Append(attr);

            root.AppendChild(ti);

            // tiledata
            for (int i = 0; i < mNumTiles; ++i)
            {
                // One element is written for every tile, whether or not it differs from the
                // defaults. Only hp and solid are kept, and solid is written as the enum's integer
                // value.
                XmlElement td = xd.CreateElement("tiledata");

                attr = xd.CreateAttribute("index");
                attr.Value = i.ToString();
                td.Attributes.Append(attr);

                attr = xd.CreateAttribute("hp");
                attr.Value = mDefaultTileData[i].mHealth.ToString();
                td.Attributes.Append(attr);

                attr = xd.CreateAttribute("solid");
                attr.Value = ((int)mDefaultTileData[i].mSolid).ToString();
                td.Attributes.Append(attr);

                root.AppendChild(td);
            }
            xd.Save(sFilename);
        }

        public string GetFilenameFromTexturename(bool withPath)
        {
            string texturename = mTextureName;
            // Only the part before the first dot is kept.
            string[] split = texturename.Split('.');
            if (withPath)
            {
                string topLevel = split[0];

                return topLevel;
            }
            else
            {
                char[] sep = new char[] { '\\', '/' };
                // LastIndexOfAny returns -1 when there is no separator, so adding 1 keeps the
                // whole name. "gfx\grass.png" gives "grass", and so does "grass.png".
                string file = split[0].Substring(split[0].LastIndexOfAny(sep)+1);
                return file;
            }
        }
        #endregion

        void Initialise(int numTiles)
        {
            mDefaultTileData = new LevelTile[numTiles];
            for (int i = 0; i < numTiles; ++i)
            {
                mDefaultTileData[i] = new LevelTile();
                mDefaultTileData[i].mFlipX = false;
                mDefaultTileData[i].mFlipY = false;
                mDefaultTileData[i].mHealth = 3;
                mDefaultTileData[i].mRotation = 0;
                // New tiles start with 3 health and no solid edges, except index 1, which is solid
                // on all edges.
                mDefaultTileData[i].mSolid = (i == 1) ? LevelTile.SolidEdges.All : LevelTile.SolidEdges.None;
                mDefaultTileData[i].mTimer = 0;
                mDefaultTileData[i].mIndex = i;
            }
            // Because the flag is set here, it is true after Load, CreateFromTexture, SetTileSize
            // and a CopyFrom from an initialised source.
            mInitialised = true;
        }

        public LevelTile GetTileData(int tileIndex)
        {
            return mDefaultTileData[tileIndex];
        }

        public LevelTile GetTileData(int tileX, int tileY)
        {
            // Row-major order: in a set 8 tiles wide, tile (3, 2) is index 2 * 8 + 3 = 19.
            return mDefaultTileData[tileY * mTileSetWidth + tileX];
        }

        #region Tile Rectangles
        /// <summary>
        /// Get's the source rect for the given tile index.
        /// Used when rendering.
        /// </summary>
        /// <param name="tileIndex">The tile id</param>
        /// <returns>Returns the rectangle for the given tile id.</returns>
        public Rectangle GetTileSourceRect(int tileIndex)
        {
            // A negative index gives an empty rectangle instead of a position off the texture.
            if (tileIndex < 0)
                return new Rectangle(0, 0, 0, 0);

            // The column is the index modulo the width and the row is the index divided by the
            // width. With 8 tiles per row and 32 by 32 tiles, index 19 is column 3, row 2, which
            // gives a 32 by 32 rectangle at (96, 64).
            Rectangle srcRect = new Rectangle(
                (tileIndex % mTileSetWidth) * mTileSizeX,
                (tileIndex / mTileSetWidth) * mTileSizeY,
                mTileSizeX,
                mTileSizeY);

            return srcRect;
        }
        #endregion

        #region Editor helpers

        public void SetTileSize(int tileWidth, int tileHeight)
        {
            mTileSizeX = tileWidth;
            mTileSizeY = tileHeight;
            // Needs a surface already set. The grid is derived again, and Initialise replaces
            // every tile's data with the defaults, dropping any edited health or solidity.
            mTileSetWidth = mSurface.Width / mTileSizeX;
            mTileSetHeight = mSurface.Height / mTileSizeY;
            mNumTiles = mTileSetWidth * mTileSetHeight;

            Initialise(mNumTiles);
        }
        public void CreateFromTexture(string filename, int tileWidth, int tileHeight)
        {
            // The surface and sprite come from this first Load; mTextureHandle is assigned from a
            // second Load call with the same filename below.
            TextureHandle newTextureHandle = TextureLoader.Instance.Load(filename);
            mSurface=TextureLoader.Instance.GetTexture(newTextureHandle);
            mSprite = new GLSprite(mSurface);
            mSprite.Check();

            mTextureName = filename;
            mTextureHandle = TextureLoader.Instance.Load(mTextureName);

            mTileSizeX = tileWidth;
            mTileSizeY = tileHeight;

            mTileSetWidth = mSurface.Width / mTileSizeX;
            mTileSetHeight = mSurface.Height / mTileSizeY;
            mNumTiles = mTileSetWidth * mTileSetHeight;

            // Every tile gets default data, since no tiledata is read here.
            Initialise(mNumTiles);
        }
        #endregion
    }
}
