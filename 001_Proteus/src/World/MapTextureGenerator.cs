/*
 * Builds the world map's ground textures by first painting a per-pixel grid of colour names and
 * then turning that grid into coloured surfaces for each season. CentroidPainter fills
 * mMasterTexture from terrain height, slope and the nearest snow or soil centroid. DoSplat then
 * stamps masked cells cut from terrain.png over that grid for plazas, beach edges, roads and ghost
 * trails. Generate must run before CreateSeasonTextures, which adds building and tree splats,
 * resolves the names through each season's colour lookup into mIntermediateTexture, and registers
 * one surface per season. FreeTempStuff drops both grids once the seasons are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SdlDotNet.Graphics;
using Tao.Sdl;
using Jalromex.Maths;
using Jalromex.Filing;
using Jalromex.Core;
using System.Drawing;

namespace Proteus.World
{
    /// <summary>
    /// Owns the root handle and the seasonal handles it registers with TextureLoader, and Dispose
    /// unloads them.
    /// </summary>
    public class MapTextureGenerator: IDisposable
    {
        /// <summary>
        /// Handle to the surface registered under "terrainSurface" by GenerateMapTexture;
        /// CreateSeasonalGroundTexture reads that surface's width to size every seasonal surface.
        /// </summary>
        private TextureHandle mRootTextureHandle;
        private GameWorld mWorld;
        /// <summary>
        /// One handle per season index, allocated in CreateSeasonTextures with one slot per clut
        /// manager.
        /// </summary>
        private TextureHandle[] mTerrainTextures;
        public TextureHandle[] TerrainTextures { get { return mTerrainTextures; } }
        /// <summary>
        /// Colour names indexed [x, y], with each side WorldSize * PixelsPerTile pixels long;
        /// splats overwrite entries in place, and names become colours only in
        /// CreateSeasonalGroundTexture.
        /// </summary>
        private string[,] mMasterTexture; //this must be more fixed in memory than the surface, which is garbage collected :(

        /// <summary>
        /// Same size as mMasterTexture; a scratch buffer that is overwritten for each season before
        /// being copied to a surface.
        /// </summary>
        private Color[,] mIntermediateTexture;

        public MapTextureGenerator(GameWorld world) 
        {
            mWorld = world;
        }
        /// <summary>
        /// Must be called before CreateSeasonTextures, because that method reads both
        /// mMasterTexture and mRootTextureHandle, which are set here.
        /// </summary>
        public void Generate()
        {
            int scale = mWorld.WorldSize;
            int pixelsPerTile = GameWorld.PixelsPerTile;
            mRootTextureHandle = GenerateMapTexture();
        }

        

        /// <summary>
        /// Resolves every master name through the "noon" entry of cm and copies the result into a
        /// new power-of-two surface. Any handle already in this season's slot is unloaded first, so
        /// regenerating a season replaces its texture instead of leaving the previous one loaded.
        /// </summary>
        internal TextureHandle CreateSeasonalGroundTexture(int seasonId, ClutManager cm)
        {
            //is there an old texture here?
           
            if (mTerrainTextures[seasonId].IsNull() == false)
            {
                TextureLoader.Instance.Unload(mTerrainTextures[seasonId]);
            }
            Clut clut = cm.GetClut("noon");
            SdlDotNet.Graphics.Surface sourceTexture = TextureLoader.Instance.GetTexture(mRootTextureHandle);

            int totalPixels = mWorld.WorldSize * GameWorld.PixelsPerTile;
            
                          
            for (int x = 0; x < totalPixels; ++x)
            {
                for (int y = 0; y < totalPixels; ++y)
                {
                    // Both arrays are indexed [x, y], so the resolved colour lands at the same
                    // pixel as its name.
                    mIntermediateTexture[x,y] = clut.GetEntry(mMasterTexture[x,y]).Color.GetColor();
                }
            }
            
            SdlDotNet.Graphics.Surface terrainSurface = GameWorld.MakeNewPowerOfTwoSurface(sourceTexture.Width);
                        //final pass, take the intermediate texture and turn it into a font of lit-up colors.

            terrainSurface.Lock();
            // The fill happens before SetPixels at the origin, so any part of the power-of-two
            // surface beyond the map's pixel square keeps the ocean colour.
            terrainSurface.Fill(clut.GetEntry("terr_ocean").Color.GetColor());
            terrainSurface.SetPixels(new System.Drawing.Point(0, 0), mIntermediateTexture);
            terrainSurface.Unlock();
            // The season id is appended to the name so each season gets its own registered handle.
            TextureHandle th = TextureLoader.Instance.MakeTextureHandleForSurface("terrainSurface"+seasonId, terrainSurface);

            return th;
        }
        /// <summary>
        /// Copies the native SDL_Surface struct found at surf.Handle, then follows its format
        /// pointer to the SDL_PixelFormat and that struct's palette pointer to the palette,
        /// returning a managed copy of the palette.
        /// </summary>
        private Sdl.SDL_Palette GetPalette(SdlDotNet.Graphics.Surface surf)
        {
            Sdl.SDL_Surface sdlsurface = (Sdl.SDL_Surface)Marshal.PtrToStructure(surf.Handle, typeof(Sdl.SDL_Surface));

            Tao.Sdl.Sdl.SDL_PixelFormat srcPixelFormat = (Tao.Sdl.Sdl.SDL_PixelFormat)Marshal.PtrToStructure((IntPtr)sdlsurface.format, typeof(Tao.Sdl.Sdl.SDL_PixelFormat));
            Tao.Sdl.Sdl.SDL_Palette srcPalette = (Tao.Sdl.Sdl.SDL_Palette)Marshal.PtrToStructure((IntPtr)srcPixelFormat.palette, typeof(Tao.Sdl.Sdl.SDL_Palette));
            return srcPalette;
        }

        
        /// <summary>
        /// The order matters: CentroidPainter allocates and fills the name grid, plaza splats are
        /// applied next, then beach edges, then roads. Because roads come last, their NotWater
        /// splats can cover beach pixels that were just painted.
        /// </summary>
        private TextureHandle GenerateMapTexture()
        {
            int scale = mWorld.WorldSize;
            int pixelsPerTile = GameWorld.PixelsPerTile;
            // 8-bit surface with one pixel per master-grid entry; for example, 64 tiles of 16
            // pixels gives 1024 x 1024.
            SdlDotNet.Graphics.Surface surface = new Surface(scale * pixelsPerTile, scale * pixelsPerTile,8);
            
            //got the source surface with funky formats here
            TextureHandle terrainHandle = TextureLoader.Instance.Load("resources/bitmaps/terrain.png");
            SdlDotNet.Graphics.Surface ss = TextureLoader.Instance.GetTexture(terrainHandle);

            // Has to run before any DoSplat call, because DoSplat reads the bounds of
            // mMasterTexture, which is allocated here.
            CentroidPainter(surface);

            // Source cell (0, 3) with size 16 becomes the rectangle (0, 48, 16, 16) in terrain.png
            // through MakeSrcRect.
            SplatInfo splatinfo = new SplatInfo(ss, new Vector2i(0, 3), 16, "terr_path", 1.0f, SplatInfo.OnWhatSurface.Any);
            for (int x = 0; x < mWorld.WorldSize; x++)
            {
                for (int y = 0; y < mWorld.WorldSize; y++)
                {
                    if (mWorld.GetTile(x, y).TerrainAddition == TerrainAdditionType.Plaza)
                    {
                        // Adds 8 pixels to the tile's corner, and DoSplat centres its square on
                        // that point; with 16-pixel tiles, the 16-pixel stamp covers exactly the
                        // plaza tile.
                        DoSplat(new Vector2i(x * pixelsPerTile + 8, y * pixelsPerTile + 8),
                            splatinfo);
                    }
                }
            }
            
            
            PaintBeachEdges(ss);


            PaintRoads(surface, ss);

            surface.Unlock();
            TextureHandle th;
            th =new TextureHandle();
            th.filename = "terrainSurface";
            // The CRC is derived from the name, and the handle is registered with
            // TextureLoader.Add instead of being loaded from a file.
            th.crc = CRC.GetCrc32(th.filename);
            TextureLoader.Instance.Add(th, surface);
            return th;
        }

        /// <summary>
        /// Skips the one-pixel border so the diagonal lookups stay inside the array. An ocean pixel
        /// counts as an edge point when at least two of its four diagonal neighbours hold any name
        /// other than terr_ocean; for example, an ocean pixel with land to its upper-right and
        /// lower-right qualifies.
        /// </summary>
        void PaintBeachEdges(Surface sourceSurface)
        {
            //scan the master texture and look for ocean edges. push any that are found to a list

            List<Vector2i> edgePoints = new List<Vector2i>();
            
            for (int x = 1; x < mMasterTexture.GetLength(0) - 1; x++)
            {
                for (int y = 1; y < mMasterTexture.GetLength(1) - 1; y++)
                {
                    if (mMasterTexture[x,y] == "terr_ocean")
                    {
                        // Only the four diagonals are counted, never the orthogonal neighbours.
                        int adjacentGreenTiles = 0;
                        if (mMasterTexture[x + 1, y - 1] != "terr_ocean")
                            adjacentGreenTiles++;
                        if (mMasterTexture[x + 1, y + 1] != "terr_ocean")
                            adjacentGreenTiles++;
                        if (mMasterTexture[x - 1, y - 1] != "terr_ocean")
                            adjacentGreenTiles++;
                        if (mMasterTexture[x - 1, y + 1] != "terr_ocean")
                            adjacentGreenTiles++;
                        if (adjacentGreenTiles > 1)
                            edgePoints.Add(new Vector2i(x,y));
                    }
                }
            }
            PaintBeachEdges2(sourceSurface, edgePoints);
        }
        /// <summary>
        /// Stamps a 16-pixel cell from row 6 with OnlyWater, so only pixels still named terr_ocean
        /// are turned into terr_beach.
        /// </summary>
        private void PaintBeachEdges2(Surface sourceSurface, List<Vector2i> edgePoints)
        {
            //create one of those buildings splat things and splat it on all the edge points.

            SplatInfo sp = new SplatInfo(sourceSurface, new Vector2i(), 16, "terr_beach", 1.0f,SplatInfo.OnWhatSurface.OnlyWater);

            // With jitterGap at 0 the offset block is skipped, so each splat is centred exactly on
            // its edge point.
            int jitterGap = 0;
            int xp = 3;
            int yp = 6;
            int wobble = 3;
            for (int i = 0; i < edgePoints.Count; ++i)
            {
                // The source column is 3 plus RNG.Next(wobble), which varies the stamp shape from
                // one edge point to the next.
                sp.mSrcPos = new Vector2i(xp + mWorld.RNG.Next(wobble), yp);
                Vector2i pixelPos = edgePoints[i];
                if (jitterGap > 0)
                {
                    pixelPos.X += mWorld.RNG.Next(-jitterGap,jitterGap+1);
                    pixelPos.Y += mWorld.RNG.Next(-jitterGap, jitterGap+1);
                }
                DoSplat(pixelPos, sp);
            }
        }


        /// <summary>
        /// Holds the centroids for one tile. AddCentroid adds at most one per tile, and only for
        /// snow or soil terrain.
        /// </summary>
        private class TexPaintCell
        {
            private List<TexPaintCentroid> mCentroids = new List<TexPaintCentroid>();
            public List<TexPaintCentroid> Centroids { get { return mCentroids; } }
            public TexPaintCell()
            { }
        }

        /// <summary>
        /// A terrain name paired with an absolute pixel position in the master grid.
        /// </summary>
        private class TexPaintCentroid
        {
            private string mName;
            private Vector2i mPixelPos;
            public string Name { get { return mName; } }
            public Vector2i PixelPos { get { return mPixelPos; } }
            public TexPaintCentroid(string name, Vector2i pos) 
            {
                mName = name;
                mPixelPos = pos;
            }
        }

        /// <summary>
        /// First gives each tile a centroid jittered inside it, then colours every pixel tile by
        /// tile. All centroids must exist before the second pass, because each tile looks at its
        /// neighbours' cells.
        /// </summary>
        void CentroidPainter(Surface surface)
        {
            int h = mWorld.WorldSize * GameWorld.PixelsPerTile;

            // Both grids are created here, and DoSplat, PaintBeachEdges and
            // CreateSeasonalGroundTexture all depend on them existing.
            mMasterTexture = new string[h, h];
            mIntermediateTexture = new Color[h, h];

            TexPaintCell[,] paintGrid = new TexPaintCell[mWorld.WorldSize, mWorld.WorldSize];
            // With 16-pixel tiles, r is 8 and jitter is 4, so each centroid starts at least a
            // quarter of a tile in from the tile's corner, plus RNG.Next(r).
            int r = GameWorld.PixelsPerTile / 2;
            
            int jitter = GameWorld.PixelsPerTile / 4;
            
            Counter c = new Counter(mWorld.RNG);

            //initialize the paint grid and random centroids in each cell
            for (int x = 0; x < mWorld.WorldSize; ++x)
            {
                for (int y = 0; y < mWorld.WorldSize; ++y)
                {
                    paintGrid[x, y] = new TexPaintCell();
                    int xx = jitter + mWorld.RNG.Next(r);
                    int yy = jitter + mWorld.RNG.Next(r);
                    string tpd = mWorld.GetTile(x, y).Terrain;

                    // The tile's terrain name decides whether a centroid is added at all.
                    AddCentroid(paintGrid, x, y, xx, yy, tpd);
                }
            }

            //then use the 9 nearby centroids to work out the colour for each pixel in each grid
            for (int gridX = 0; gridX < mWorld.WorldSize; ++gridX)
            {
                for (int gridY = 0; gridY < mWorld.WorldSize; ++gridY)
                {
                    // Each tile is resolved on its own, using centroids from its 3x3 block of
                    // tiles.
                    string[,] colourGrid = GetColourGridForTile(gridX, gridY, paintGrid);
                    for (int localPixelX = 0; localPixelX < GameWorld.PixelsPerTile; ++localPixelX)
                    {
                        for (int localPixelY = 0; localPixelY < GameWorld.PixelsPerTile; ++localPixelY)
                        {
                            // Local pixel (lx, ly) of tile (gx, gy) is stored at (gx *
                            // PixelsPerTile + lx, gy * PixelsPerTile + ly).
                            mMasterTexture[gridX * GameWorld.PixelsPerTile + localPixelX, gridY * GameWorld.PixelsPerTile + localPixelY] =
                                colourGrid[localPixelX, localPixelY];
                        }
                    }                    
                }
            }
        }

        /// <summary>
        /// Terrain names that do not start with "snow" or "soil" get no centroid, so they never win
        /// the nearest-centroid search. The pixel position is the tile corner plus the local
        /// offset: tile (2, 3) with offset (5, 7) and 16-pixel tiles gives (37, 55).
        /// </summary>
        private void AddCentroid(TexPaintCell[,] paintGrid, int x, int y, int localX, int localY, string tpdName)
        {
            if (!tpdName.StartsWith("snow") && !tpdName.StartsWith("soil"))
                return;
            Vector2i pixelPos = new Vector2i(x * GameWorld.PixelsPerTile + localX, y * GameWorld.PixelsPerTile + localY);
            paintGrid[x, y].Centroids.Add(new TexPaintCentroid(tpdName, pixelPos));
        }

        /// <summary>
        /// The cases are tested in order. Any pixel above height 0 that is steeper than CLIFF_SLOPE
        /// takes the "bare" paint data, even inside the beach band. Otherwise, heights from
        /// WATER_LEVEL_FUZZ up to but not including BEACH_MAX_Z are beach, heights below
        /// WATER_LEVEL_FUZZ are ocean, and everything else is taken from the nearest centroid.
        /// </summary>
        string[,] GetColourGridForTile(int x, int y, TexPaintCell[,] paintGrid)
        {
            List<TexPaintCentroid> nearbyCentroids = GetNearbyCentroids(x, y, paintGrid);

            string[,] colourGrid = new string[GameWorld.PixelsPerTile, GameWorld.PixelsPerTile];
            //oh look, a loop within a loop!
            for (int localPixelX = 0; localPixelX < GameWorld.PixelsPerTile; ++localPixelX)
            {
                for (int localPixelY = 0; localPixelY < GameWorld.PixelsPerTile; ++localPixelY)
                {
                    // Converts to tile units: tile 3 with local pixel 8 and 16-pixel tiles gives
                    // 3.5.
                    float worldPosX = (x + (float)localPixelX / (float)GameWorld.PixelsPerTile);
                    float worldPosY = (y + (float)localPixelY / (float)GameWorld.PixelsPerTile);
                    float height = mWorld.GetTerrainHeightOld(worldPosX, worldPosY);
                    float slope = mWorld.GetTerrainSlope(worldPosX, worldPosY, 0.5f);

                    if (height > 0 && slope > MapTile.CLIFF_SLOPE)
                    {
                        colourGrid[localPixelX, localPixelY] = mWorld.WorldInitData.GetTPD("bare").GetPaintColorName(worldPosX, worldPosY, height, slope, 0, mWorld.RNG);
                    }
                    else if (height >= MapTile.WATER_LEVEL_FUZZ && height < MapTile.BEACH_MAX_Z)
                    {
                        colourGrid[localPixelX, localPixelY] = "terr_beach";
                    }
                    else if (height < MapTile.WATER_LEVEL_FUZZ)
                    {
                        colourGrid[localPixelX, localPixelY] = "terr_ocean";
                    }
                    else
                    {
                        
                        string colorStr = FindPixelColorFromCentroids(nearbyCentroids, 
                            x * GameWorld.PixelsPerTile + localPixelX, y * GameWorld.PixelsPerTile + localPixelY,
                            worldPosX, worldPosY, height, slope);

                        colourGrid[localPixelX, localPixelY] = colorStr;
                    }
                }
            }
            return colourGrid;
        }

        /// <summary>
        /// Collects the centroids of the tile and its eight neighbours, leaving out any that fall
        /// off the map, so a corner tile searches only 4 cells.
        /// </summary>
        private List<TexPaintCentroid> GetNearbyCentroids(int x, int y, TexPaintCell[,] paintGrid)
        {
            List<TexPaintCentroid> nearbyCentroids = new List<TexPaintCentroid>();
            //oh look, another 9 loop!  lost in the loops
            for (int xx = -1; xx <= 1; ++xx )
            {
                for (int yy = -1; yy <= 1; ++yy)
                {
                    int x2 = x + xx;
                    int y2 = y + yy;
                    if (x2 >= 0 && x2 < mWorld.WorldSize && y2 >= 0 && y2 < mWorld.WorldSize)
                        nearbyCentroids.AddRange(paintGrid[x2, y2].Centroids);
                }
            }
            return nearbyCentroids;
        }

       
        /// <summary>
        /// Picks the centroid with the smallest Euclidean pixel distance. The bestCentroid == null
        /// test makes sure the first one is taken whatever its distance, and on a tie the earlier
        /// one is kept. When no nearby tile is snow or soil, the list is empty and the fixed name
        /// terr_bare1 is returned.
        /// </summary>
        private string FindPixelColorFromCentroids(List<TexPaintCentroid> nearbyCentroids, int pix_x, int pix_y,
            float worldX, float worldY, float height, float slope)
        {
            float bestDist = 999999;
            TexPaintCentroid bestCentroid = null;

            for (int i = 0; i < nearbyCentroids.Count; ++i)
            {
                float dist = (nearbyCentroids[i].PixelPos - new Vector2i(pix_x, pix_y)).Length;
                if (dist < bestDist || bestCentroid == null)
                {
                    bestCentroid = nearbyCentroids[i];
                    bestDist = dist;
                }
            }
            if (bestCentroid != null)
            {
                string col2 = mWorld.WorldInitData.GetTPD(bestCentroid.Name).GetPaintColorName(worldX, worldY, height, slope, 0, mWorld.RNG);
                return col2;
            }
            return "terr_bare1";
        }
      

        /// <summary>
        /// Roads use row 3, full solidity and NotWater. Ghost trails come afterwards and use row 6,
        /// half solidity and OnlySoil, so they stay thinner and never mark beach, bare or ocean
        /// pixels.
        /// </summary>
        private void PaintRoads(Surface surface, Surface sourceSurface)
        {
            foreach (Road r in mWorld.Roads)
            {
                PaintTrail(sourceSurface, 4, 3, 4, r.Pixels, 1, 1.0f, SplatInfo.OnWhatSurface.NotWater);
            }
            List<List<Vector2i>> pixelTrails = mWorld.PlayerGhosts.GetPixelTrails();
            foreach (List<Vector2i> path in pixelTrails)
            {
                PaintTrail(sourceSurface, 4, 6, 4, path, 1, 0.5f, SplatInfo.OnWhatSurface.OnlySoil);
            }
        }

        /// <summary>
        /// For each path pixel, chooses a source column x + RNG.Next(num), shifts the point by
        /// RNG.Next(-jitter, jitter + 1) on each axis, and stamps only where the terrain height at
        /// the shifted point is above 0.
        /// </summary>
        private void PaintTrail(Surface sourceSurface, int x, int y, int num, List<Vector2i> pixelPath, int jitter, float solidity, SplatInfo.OnWhatSurface surf)
        {
            SplatInfo sp = new SplatInfo(sourceSurface, new Vector2i(), 16, "terr_path", solidity,surf);
            for (int i = 0; i < pixelPath.Count; ++i)
            {
                sp.mSrcPos = new Vector2i(x + mWorld.RNG.Next(num), y);
                Vector2i pixelPos = pixelPath[i];
                if (jitter > 0)
                {
                    pixelPos.X += mWorld.RNG.Next(-jitter, jitter + 1);
                    pixelPos.Y += mWorld.RNG.Next(-jitter, jitter + 1); 
                }

                // Pixels are divided by PixelsPerTile to get tile units; pixel (40, 24) with
                // 16-pixel tiles samples (2.5, 1.5).
                float height = mWorld.GetTerrainHeightOld(
                    (float)pixelPos.X / (float)GameWorld.PixelsPerTile,
                    (float)pixelPos.Y / (float)GameWorld.PixelsPerTile);
                if (height > 0)
                {
                    DoSplat(pixelPos, sp);
                }
            }
        }

        /// <summary>
        /// Writes each object's ColorName into the grid. A Broch gets a centre stamp plus four more
        /// half a tile away: east and west use columns 4 onward of row 0, north and south use
        /// columns 6 onward. A Bonfire gets the single cell (4, 2), and all other objects are
        /// ignored.
        /// </summary>
        public void PaintBuildingSplats(Surface sourceSurface)
        {
            foreach (WorldObject wobj in mWorld.ObjectManager.ObjectList)
            {
                Vector2f tilePos = wobj.Position.XY;
                // Scales the tile position to pixels before the cast to integer pixel coordinates.
                Vector2i pixelPos = (Vector2i)(tilePos * (float)GameWorld.PixelsPerTile);
                if (wobj is Broch)
                {
                    Vector2i sp = new Vector2i(4, 1);
                    DoSplat(pixelPos, new SplatInfo(sourceSurface, sp, 16, wobj.ColorName,1.0f,SplatInfo.OnWhatSurface.Any));
                    int offset = GameWorld.PixelsPerTile / 2;
                    sp.Y = 0;
                    sp.X = 4 + mWorld.RNG.Next(2);
                    DoSplat(pixelPos + new Vector2i(offset, 0), new SplatInfo(sourceSurface, sp, 16, wobj.ColorName, 1.0f, SplatInfo.OnWhatSurface.Any));
                    sp.X = 4 + mWorld.RNG.Next(2);
                    DoSplat(pixelPos - new Vector2i(offset, 0), new SplatInfo(sourceSurface, sp, 16, wobj.ColorName, 1.0f, SplatInfo.OnWhatSurface.Any));
                    sp.X = 6 + mWorld.RNG.Next(2);
                    DoSplat(pixelPos + new Vector2i(0, offset), new SplatInfo(sourceSurface, sp, 16, wobj.ColorName, 1.0f, SplatInfo.OnWhatSurface.Any));
                    sp.X = 6 + mWorld.RNG.Next(2);
                    DoSplat(pixelPos - new Vector2i(0, offset), new SplatInfo(sourceSurface, sp, 16, wobj.ColorName, 1.0f, SplatInfo.OnWhatSurface.Any));
                    
                }
                else if (wobj is Bonfire)
                {
                    Vector2i sp = new Vector2i(4, 2);
                    DoSplat(pixelPos, new SplatInfo(sourceSurface, sp, 16, wobj.ColorName,1.0f,SplatInfo.OnWhatSurface.Any));
                }
                
            }
        }
        /// <summary>
        /// Reuses one SplatInfo for every stamp and resets its colour, solidity, surface rule,
        /// source cell and size before each use.
        /// </summary>
        public void PaintTreeSplats(Surface sourceSurface, int season)
        {
            SplatInfo sp = new SplatInfo(sourceSurface, new Vector2i(), 32, "",1.0f,
                SplatInfo.OnWhatSurface.Any);
            
            foreach (WorldObject wobj in mWorld.ObjectManager.ObjectList)
            {
                if (wobj is Tree)
                {
                    Tree t = wobj as Tree;

                    Vector2f tilePos = wobj.Position.XY;
                    Vector2i pixelPos = (Vector2i)(tilePos * (float)GameWorld.PixelsPerTile);
                    //edge of map
                    if (tilePos.X > 1 && tilePos.X < mWorld.WorldSize - 1 && tilePos.Y > 1 && tilePos.Y < mWorld.WorldSize - 1)
                    {

                        sp.mCol = t.TrunkColourName;
                        sp.mSolidity = 1.0f;
                        sp.mOnWhatSurface = SplatInfo.OnWhatSurface.Any;

                        int numVariations;
                        int variationWidth;
                        Vector2i trunkStart = t.GetTrunkGroundPrintData(out numVariations, out variationWidth);
                        // An X value of -1 or lower from GetTrunkGroundPrintData means the tree
                        // has no trunk print.
                        if (trunkStart.X > -1)
                        {
                            sp.mSrcPos = trunkStart;
                            if (numVariations > 1)
                                sp.mSrcPos.X += mWorld.RNG.Next(numVariations);

                            // The stamp size comes from the tree's variation width, not from the
                            // 32 the SplatInfo started with.
                            sp.mSize = variationWidth;

                            DoSplat(pixelPos, sp);
                        }

                        // Season 0 stamps blossom at 0.3 solidity and season 2 stamps leaves at
                        // 0.5; in every other season, trees leave only their trunk print.
                        if ((season == 0 && t.ShedsBlossom) || (season == 2 && t.ShedsLeaves))
                        {
                            sp.mSrcPos = new Vector2i(4 + mWorld.RNG.Next(4), 3);
                            sp.mSize = 16;
                            sp.mCol = t.FoliageColourName;
                            sp.mSolidity = season == 0?0.3f:0.5f;
                            sp.mOnWhatSurface = SplatInfo.OnWhatSurface.NotWater;

                            //draw the layers
                            List<Vector2i> foliagePositions = new List<Vector2i>();
                            float minRad, maxRad;
                            int samples;
                            bool ringStyle;
                            // Giant trees get a ring of 13 points between 1.05 and 2.05 tiles from
                            // the trunk. Other trees get a point on the trunk plus RNG.Next(3, 6)
                            // points in random directions, 0.5 to 0.75 tiles out.
                            if (t.IsGiant)
                            {
                                minRad = 1.05f;
                                maxRad = 2.05f;
                                samples = 13;
                                ringStyle = true; 
                            }
                            else
                            {
                                minRad = 0.5f;
                                maxRad = 0.75f;
                                samples = mWorld.RNG.Next(3, 6);
                                ringStyle = false; 
                                foliagePositions.Add(pixelPos);
                            }
                            for (int i = 0; i < samples; ++i)
                            {
                                float rad = mWorld.RNG.RandomInRange(minRad, maxRad) * GameWorld.PixelsPerTile;
                                Vector2i vec;
                                if (ringStyle)
                                    vec = (Vector2i)(new Vector2f((Math.PI*2)/samples*i)*rad);
                                else
                                    vec = (Vector2i)(mWorld.RNG.RandomVec2fDir() * rad);
                                foliagePositions.Add(pixelPos + vec);
                            }
                            foreach (Vector2i folPos in foliagePositions)
                            {
                                // Each foliage stamp picks a fresh source column in row 2.
                                sp.mSrcPos = new Vector2i(4 + mWorld.RNG.Next(4), 2);
                                DoSplat(folPos, sp);
                            }
                        }
                    }
                }
            }
        }

        



        /// <summary>
        /// Fills a size x size rectangle centred on the pixel; with an odd size, integer halving
        /// shifts the square one pixel towards the bottom-right.
        /// </summary>
        private void DoSquare(Surface surface, ColorF color, Vector2i centrePixel, int size)
        {
            int halfsize = size / 2;
            System.Drawing.Rectangle rect =
                                new System.Drawing.Rectangle(centrePixel.X - halfsize, centrePixel.Y - halfsize, size, size);

            surface.Fill(rect, color.GetColor());
        }
        /// <summary>
        /// Only source pixels with a red value of 255 are copied, each one written as si.mCol into
        /// the name grid; the surface itself is never touched. Each stamp is randomly mirrored on
        /// each axis, then clipped to the grid and filtered by the surface rule against the pixel's
        /// current name.
        /// </summary>
        private void DoSplat(Vector2i centrePixel, SplatInfo si)
        {
            int halfsize = si.mSize / 2;
            System.Drawing.Rectangle rect =
                                new System.Drawing.Rectangle(centrePixel.X - halfsize, centrePixel.Y - halfsize, si.mSize, si.mSize);

            System.Drawing.Rectangle srcRect = MakeSrcRect(si.mSrcPos, si.mSize);

            //possibly flip the thing a bit
            bool flipX = mWorld.RNG.RandomBool();
            bool flipY = mWorld.RNG.RandomBool();
            Color[,] srcColors = si.mSourceSurface.GetColors(srcRect);
            for (int i = 0; i < srcRect.Width; ++i)
            {
                for (int j = 0; j < srcRect.Height; j++)
                {
                    //solidity random splat operator
                    if (si.mSolidity < 1.0f)
                    {
                        if (!mWorld.RNG.RandomBool(si.mSolidity))
                            continue;
                    }
                    if (srcColors[i,j].R == 255)
                    {
                        // When flipping, index i maps to Width - 1 - i, so the mirrored stamp
                        // still covers the same destination square.
                        int posX = rect.X + (flipX ? srcRect.Width - 1 - i : i);
                        int posY = rect.Y + (flipY ? srcRect.Height - 1 - j : j);
                        // Pixels that land outside the grid are dropped, so a stamp near the map
                        // edge is clipped instead of throwing.
                        if (posX >=0 && posX < mMasterTexture.GetLength(0) && posY >= 0 && posY < mMasterTexture.GetLength(1))
                        {
                            string col = mMasterTexture[posX, posY];
                            bool draw = false;
                            switch (si.mOnWhatSurface)
                            {
                                case SplatInfo.OnWhatSurface.Any:
                                    draw = true;
                                    break;
                                case SplatInfo.OnWhatSurface.OnlySoil:
                                    // Soil means any name other than beach, the two bare names and
                                    // ocean.
                                    draw = col != "terr_beach" && col != "terr_bare1" && col != "terr_bare2" && col != "terr_ocean";
                                    break;
                                case SplatInfo.OnWhatSurface.NotWater:
                                    draw = col != "terr_ocean";
                                    break;
                                case SplatInfo.OnWhatSurface.OnlyWater:
                                    draw = col == "terr_ocean";
                                    break;
                            }
                            if (draw)
                                mMasterTexture[posX, posY] = si.mCol;
                        }

                    }
                }
            }
            return;
        }

        /// <summary>
        /// Turns a cell index into pixels: cell (4, 3) at size 16 becomes (64, 48, 16, 16).
        /// </summary>
        private System.Drawing.Rectangle MakeSrcRect(Vector2i srcPos, int squareSize)
        {
            System.Drawing.Rectangle rect =
                                new System.Drawing.Rectangle(srcPos.X * squareSize, srcPos.Y * squareSize, squareSize, squareSize);
            return rect;

        }

        /// <summary>
        /// Release memory
        /// </summary>
        public void Dispose()
        {
            // Unloads the root handle, then the seasonal handles in indices 0 to 3.
            mRootTextureHandle.Unload();
            for (int i = 0; i < 4; ++i)
            {
                TextureLoader.Instance.Unload(mTerrainTextures[i]);
            }
            mTerrainTextures = null;
        }

        /// <summary>
        /// Drops both grids. Any later call to CreateSeasonalGroundTexture or DoSplat would index a
        /// null array, so this must only be called after every season has been built.
        /// </summary>
        internal void FreeTempStuff()
        {
            mMasterTexture = null;
            mIntermediateTexture = null;
        }

        /// <summary>
        /// Mutable settings for one stamp. Tree and trail painting change its fields between
        /// DoSplat calls instead of building new instances.
        /// </summary>
        private class SplatInfo
        {
            /// <summary>
            /// Tells DoSplat which existing names in the grid a stamp may overwrite.
            /// </summary>
            public enum OnWhatSurface 
            {
                Any,
                OnlySoil,
                OnlyWater,
                NotWater
            }

            public Surface mSourceSurface;
            public Vector2i mSrcPos;
            public int mSize;
            public string mCol;
            /// <summary>
            /// At 1.0, every masked source pixel is drawn; lower values keep roughly that fraction.
            /// </summary>
            public float mSolidity;

            public OnWhatSurface mOnWhatSurface;

            public SplatInfo(Surface sourceSurface, Vector2i srcPos, int size, string col,float solidity,OnWhatSurface surf)
            {
                mSourceSurface = sourceSurface;
                mSrcPos = srcPos;
                mSize = size;
                mCol = col;
                mSolidity = solidity;
                mOnWhatSurface = surf;
            }
        }

        /// <summary>
        /// Building splats are applied once, so they appear in every season. The loop then runs
        /// season indices 0 to 3 in order, adding tree splats and building each texture.
        /// </summary>
        internal void CreateSeasonTextures(ClutManager[] clutManagers)
        {
            //load up the terrrain, apply the images, produce the first season map.
            SdlDotNet.Graphics.Surface surface;
            TextureHandle terrainHandle = TextureLoader.Instance.Load("resources/bitmaps/terrain.png");
            surface = TextureLoader.Instance.GetTexture(terrainHandle);

            // Applied before any season backup is taken, so no restore can remove these stamps.
            PaintBuildingSplats(surface);
            mTerrainTextures = new TextureHandle[clutManagers.Length];
            List<int> seasons = new List<int>()
                        { (int)GameWorld.Season.Fall,(int)GameWorld.Season.Winter,(int)GameWorld.Season.Spring,(int)GameWorld.Season.Summer };
            for (int i = 0; i < seasons.Count; ++i)
            {
                int season = i;
                // Compares the loop index with the Summer and Winter values. For those indices the
                // grid is restored after the texture is built, so their tree stamps do not carry
                // into later iterations; stamps from the other indices do carry forward.
                bool hitBack = season == (int)GameWorld.Season.Summer || season == (int)GameWorld.Season.Winter;
                if (hitBack)
                {
                    // Array.Clone makes a shallow copy, which is enough here because entries are
                    // replaced rather than changed in place.
                    string[,] back = BackupMasterTexture();
                    PaintTreeSplats(surface, season);
                    mTerrainTextures[season] = CreateSeasonalGroundTexture(season, clutManagers[season]);
                    mMasterTexture = back;
                    back = null;
                }
                else
                {
                    PaintTreeSplats(surface, season);
                    mTerrainTextures[season] = CreateSeasonalGroundTexture(season, clutManagers[season]);
                }
            }

            // Releases the handle for terrain.png that was loaded at the start of this method.
            terrainHandle.Unload();
            // Called last, because every seasonal texture needs both grids.
            FreeTempStuff();
        }

        private string[,] BackupMasterTexture()
        {
            // Returns a separate array with the same name entries, so splats on mMasterTexture
            // leave the backup untouched.
            return (string[,])mMasterTexture.Clone();
        }
        
    }
}
