/*
 * Models the regions of a generated game world and what they contain. A GameWorldRegion collects
 * map tiles through AddTile. FinaliseRegion then works out the region's central tile, its central
 * zone and its neighbouring regions. Afterwards the region is given resource producers,
 * interest-node features and animals. A GameWorldRegionGroup joins regions whose terrain and
 * vegetation match: at construction it sets each member's Group and adds its producers, and
 * SetTileFeatures later marks tiles near the group's edge before asking each member to build its
 * features. InterestNodeConstructionInfo counts how many regions receive a node type against a
 * minimum and a maximum, and VignetteInfo tests hours against a window that may wrap past
 * midnight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tianxia.Model.Builder;
using Jalromex.Maths;
using Jalromex.AI;
using Jalromex.Core;
using Proteus.World.Economy;
using Proteus.World;

namespace Proteus.World
{
    /// <summary>
    /// Pairs a sound cue with a window of hours; for example, a start of 22 and an end of 4
    /// describes a window that runs across midnight.
    /// </summary>
    public class VignetteInfo
    {
        public VignetteInfo(string cue, float startTime, float endTime)
        {
            SoundCue = cue;
            StartTime = startTime;
            EndTime = endTime;

            // With start 22 and end 4 this flag is true. If start equals end, the flag is false,
            // and because GetCueForTime uses strict comparisons no hour ever matches.
            mAroundMidnight = EndTime < StartTime;
        }

        public string SoundCue { get; private set; }
        public float StartTime { get; private set; }
        public float EndTime { get; private set; }
        private bool mAroundMidnight;

        /// <summary>
        /// Both bounds are excluded. For a 22–4 window, hour 23 passes because it is above the
        /// start, hour 2 passes because it is below the end, and hours 12 and 22 fail. For an 8–18
        /// window, hour 12 passes because it lies between the two bounds.
        /// </summary>
        public bool GetCueForTime(float hour)
        {
            if (mAroundMidnight)
            {
                return hour > StartTime || hour < EndTime;
            }
            else
            {
                return hour > StartTime && hour < EndTime;
            }
        }
    }

    public class GameWorldRegion
    {
        public static bool AnimalTestHack = false;

        private GameWorld mWorld;
        private int mId;
        private bool mOffThePath;
        private VignetteInfo mAutumnVignetteInfo;

        public GameWorld World { get { return mWorld; } }
        public int Id { get { return mId; } }
        public bool OffThePath { get { return mOffThePath;  } set { mOffThePath = value; } }
        public VignetteInfo AutumnVignetteInfo { get { return mAutumnVignetteInfo; } set { mAutumnVignetteInfo = value;  } }

        private GameWorldRegionGroup mRegionGroup;
        public GameWorldRegionGroup Group { get { return mRegionGroup; } set { mRegionGroup = value; } }

        private System.Drawing.Color mDebugColor;
        public System.Drawing.Color DebugColor { get { return mDebugColor; } }

        // For this region: data on terrain, items of interest, etc.:
        private GeographicRegionData mGeoData;
        public GeographicRegionData GeoData { get { return mGeoData; } }

        // Also a 'suggested marker position' in case it turns out we need one.
        // Other markers may move around, we need one for this region that stays put:
        private Vector2i mCentralTile;
        public Vector2i CentralTile { get { return mCentralTile; } }

        private bool mHasSetFocalPoint = false;
        private Vector2f mFocalPoint;
        /// <summary>
        /// Until SetFocalPoint has been called, this returns the middle of the central tile; a
        /// central tile of (10,7) gives (10.5,7.5).
        /// </summary>
        public Vector2f GetFocalPoint()
        {
            if (mHasSetFocalPoint)
            {
                return mFocalPoint;
            }

            return (Vector2f)CentralTile + new Vector2f(0.5f, 0.5f);
        }
        public void SetFocalPoint(Vector2f pos) { mHasSetFocalPoint = true; mFocalPoint = pos; }

        private Town mTown;
        internal Town Town
        {
            get { return mTown; }
            set { mTown = value; }
        }

        // Tiles that comprise this region:
        private List<MapTile> mTiles = new List<MapTile>();
        public List<MapTile> Tiles { get { return mTiles; } }
        public int Area { get { return mTiles.Count; } }

        // Neighbouring regions:
        private List<int> mNeighbourIds = new List<int>();
        public List<int> NeighbourIds { get { return mNeighbourIds; } }

        /// <summary>
        /// Stays null until FinaliseRegion runs, so GetTotalVisitation can only be used after that
        /// call.
        /// </summary>
        private List<MapTile> mCentralZone = null;
        public List<MapTile> CentralZone { get { return mCentralZone; } }

        /// <summary>
        /// Looks up each stored id in World.GameWorldRegions, so the ids are used as indices into
        /// that collection. A fresh list is built on every access, so editing the result does not
        /// change the region.
        /// </summary>
        public List<GameWorldRegion> NeighbourRegions
        {
            get
            {
                List<GameWorldRegion> result = new List<GameWorldRegion>();
                for (int i = 0; i < mNeighbourIds.Count; ++i)
                {
                    result.Add(mWorld.GameWorldRegions[mNeighbourIds[i]]);
                }
                return result;
            }
        }

        // Big or medium natural objects:
        private List<AnimalType> mAnimals = new List<AnimalType>();

        private List<ResourceProducer> mResourceProducers = new List<ResourceProducer>();
        public List<ResourceProducer> ResourceProducers { get { return mResourceProducers; } }

        /// <summary>
        /// Drawing the debug colour uses the world RNG, so constructing regions moves the RNG
        /// sequence on for every later random choice.
        /// </summary>
        public GameWorldRegion(GameWorld world, int id, GeographicRegionData geoData)
        {
            mWorld = world;
            mId = id;
            mGeoData = geoData;
            mDebugColor = mWorld.RNG.RandomColorF().GetColor();
        }

        /// <summary>
        /// Must run after AddTile has been called for every tile in the world, not just this
        /// region. DetermineNeighbours reads the Region of adjacent tiles, which may belong to
        /// other regions.
        /// </summary>
        internal void FinaliseRegion(SpreadingRegion terrainGeneratorRegion)
        {
            // Find the central point:
            if (mTiles.Count > 0)
            {
                // The central point is the mean of the tile coordinates. For tiles (0,0), (1,0)
                // and (3,1) the sum is (4,1), and dividing by 3 gives (1.33,0.33) before the cast
                // to Vector2i. For a curved region that point need not be one of its own tiles.
                // With no tiles, mCentralTile keeps its default value.
                Vector2f centralPoint = new Vector2f(0, 0);
                foreach (MapTile tile in mTiles)
                {
                    centralPoint.X += tile.X;
                    centralPoint.Y += tile.Y;
                }
                centralPoint /= mTiles.Count;

                mCentralTile = (Vector2i)centralPoint;
            }

            // Which of my tiles are in the central zone?
            // We know the central zone area, use that to decide which items are in this region:
            mCentralZone = new List<MapTile>();
            // Positions come from the terrain generator's region, and any position for which
            // World.GetTile returns null is skipped.
            foreach (Vector2i pos in terrainGeneratorRegion.CentralZone)
            {
                MapTile tile = World.GetTile(pos);
                if (tile != null)
                {
                    mCentralZone.Add(tile);
                }
            }

            // Compute neighbours:
            DetermineNeighbours();
        }

        /// <summary>
        /// Replaces any earlier list, then scans the neighbours of every tile. The Contains check
        /// keeps each foreign region id only once and excludes this region's own id. Every
        /// neighbouring tile must already have a Region, or reading its Id fails.
        /// </summary>
        private void DetermineNeighbours()
        {
            mNeighbourIds = new List<int>();
            foreach (MapTile tile in mTiles)
            {
                List<MapTile> neighbourTiles = tile.GetNeighbours(World, true);
                foreach (MapTile neighbour1 in neighbourTiles)
                {
                    int regionId = neighbour1.Region.Id;
                    if (regionId != Id && !mNeighbourIds.Contains(regionId))
                    {
                        mNeighbourIds.Add(regionId);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the tile's back-reference to this region before storing it. No duplicate check is
        /// made, so adding the same coordinate twice counts it twice in Area.
        /// </summary>
        internal void AddTile(int x, int y)
        {
            MapTile tile = mWorld.GetTile(x, y);
            tile.Region = this;
            mTiles.Add(tile);
        }

        /// <summary>
        /// Two regions can share a group only when both terrain and vegetation are equal.
        /// </summary>
        internal bool CanGroupWith(GameWorldRegion gameWorldRegion)
        {
            if ((GeoData.MyTerrain == gameWorldRegion.GeoData.MyTerrain)
                && (GeoData.MyVegetation == gameWorldRegion.GeoData.MyVegetation))
            {
                // Don't worry about geodata regions, that won't be accessible in the real game.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Vegetation is checked first: a forested mountain region gets wood and game rather than
        /// stone. Deep water gets fish. Water, shallow water and lake get nothing, and so does any
        /// terrain not listed in the switch.
        /// </summary>
        internal void AddNaturalResourceProducers(int resourceGenSeed)
        {
            if (GeoData.MyVegetation == GeographicRegionData.Vegetation.Forest)
            {
                AddForestResProds();
            }
            else
            {
                switch (GeoData.MyTerrain)
                {
                    case GeographicRegionData.Terrain.Field:
                        AddFieldResProds();
                        break;

                    case GeographicRegionData.Terrain.Mountains:
                        AddHillResProds();
                        break;

                    case GeographicRegionData.Terrain.Deep_Water:
                        AddWaterResProds();
                        break;

                    case GeographicRegionData.Terrain.Water:
                    case GeographicRegionData.Terrain.Shallow_Water:
                    case GeographicRegionData.Terrain.Lake:
                        break;
                }
            }
        }

        private void AddFieldResProds()
        {
            AddResourceProducer(ResourceTokenStack.Category.Food, ResourceTokenStack.SubType.Food_WildVegetables, 16, 0);
        }

        private void AddForestResProds()
        {
            AddResourceProducer(ResourceTokenStack.Category.Construction, ResourceTokenStack.SubType.Construction_Wood, 20, 0);
            AddResourceProducer(ResourceTokenStack.Category.Food, ResourceTokenStack.SubType.Food_Game, 4, 0);
        }

        private void AddHillResProds()
        {
            AddResourceProducer(ResourceTokenStack.Category.Construction, ResourceTokenStack.SubType.Construction_Stone, 20, 0);
        }

        private void AddSwampResProds()
        {
            AddResourceProducer(ResourceTokenStack.Category.Food, ResourceTokenStack.SubType.Food_Game, 4, 0);
        }

        private void AddWaterResProds()
        {
            AddResourceProducer(ResourceTokenStack.Category.Food, ResourceTokenStack.SubType.Food_Fish, 16, 0);
        }

        /// <summary>
        /// Each producer wraps a new token stack for the given category and subtype. Every caller
        /// in this class passes 0 as the replenish rate, and the final argument is fixed at 5.
        /// </summary>
        private void AddResourceProducer(ResourceTokenStack.Category category, ResourceTokenStack.SubType subType, int max, int replenishRate)
        {
            mResourceProducers.Add(
                new ResourceProducer(this, new ResourceTokenStack(category, subType), max, replenishRate, 5));
        }

        /// <summary>
        /// Set by InterestNodeConstructionInfo.AssignToRegion when a node type is given to this
        /// region.
        /// </summary>
        public InterestNodeType InterestNodeType { set; get; }
        /// <summary>
        /// Called for each member from GameWorldRegionGroup.SetTileFeatures, after the group's
        /// boundary tiles have been marked.
        /// </summary>
        internal void CreateNodeFeatures()
        {
            World.InterestNodeSystem.BuildFeatureInRegion(this);

            // Add animals for fun, but not if this is the omphalos:
            if (!World.IsOmphalos(this))
            {
                AddAnimals();
            }
        }

        /// <summary>
        /// The score builds up in steps. Land adds 2, land that is not mountains adds 2 more, and
        /// above 10 trees adds 2 (or 1 for 6 to 10 trees). The score is then scaled by 3/2 with
        /// integer division. Examples: 12 trees on flat land gives 6, scaled to 9. Seven trees
        /// gives 5, scaled to 7. Mountains give 2, scaled to 3. Off land the score is 0 and no
        /// animals are added.
        /// </summary>
        private void AddAnimals()
        {
            int animalScore = 0;

            if (InterestNodeSystem.CheckOnLand(this))
            {
                animalScore += 2;

                if (!InterestNodeSystem.CheckTerrain(this, GeographicRegionData.Terrain.Mountains))
                {
                    animalScore += 2;

                    // More animals in forests:
                    int numTrees = GetNumTrees();
                    if (numTrees > 10)
                    {
                        animalScore += 2;
                    }
                    else if (numTrees > 5)
                    {
                        animalScore += 1;
                    }
                }
            }

            if (animalScore > 0)
            {
                animalScore = (animalScore * 3) / 2;
                // The count is requested from the world RNG with 1 as the lower bound and the
                // scaled score plus one as the upper bound.
                int numAnimals = World.RNG.Next(1, animalScore + 1);
                AddRandomAnimals(numAnimals);
            }
        }

        /// <summary>
        /// Counts tiles whose TreeName is neither null nor empty.
        /// </summary>
        public int GetNumTrees()
        {
            int result = 0;
            foreach (MapTile tile in Tiles)
            {
                if (!string.IsNullOrEmpty(tile.TreeName))
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets up a roulette wheel where each critter group's PlacementScore is its weight. Only
        /// groups with a positive score and at least one free, valid tile get a slice. Each
        /// placement takes its tile out of every group's list, so no two groups share a tile. The
        /// method returns early once the wheel has no slices left.
        /// </summary>
        internal void AddRandomAnimals(int numAnimals)
        {
            Dictionary<string, List<MapTile>> tilesForAnimals = new Dictionary<string, List<MapTile>>();
            RouletteWheel<string> animalTypesRW = new RouletteWheel<string>(World.RNG);
            {
                List<WDBI_CritterGroup> validAnimals = GetAvailableAnimalTypes();

                // Set up a roulette wheel to pick animal types, and lists of all the valid places for each type.
                foreach (WDBI_CritterGroup critterData in validAnimals)
                {
                    if (critterData.PlacementScore > 0)
                    {
                        // The tile list is stored even when it is empty; the wheel slice is only
                        // added when the list has tiles.
                        tilesForAnimals[critterData.Name] = GetValidTilesForAnimal(critterData);
                        if (tilesForAnimals[critterData.Name].Count > 0)
                        {
                            animalTypesRW.AddSlice(critterData.Name, critterData.PlacementScore);
                        }
                    }
                }

                for (int i = 0; i < numAnimals; ++i)
                {
                    if (animalTypesRW.NumSlices() == 0)
                    {
                        // All types of animals have been depleted:
                        return;
                    }

                    // Pick an animal type:
                    string animalType = animalTypesRW.Spin();

                    // Choose a tile for it (and remove it from all lists):
                    MapTile placeChosen = World.RNG.PickFromList(tilesForAnimals[animalType], true);
                    // Removing the chosen tile from every group's list stops another group from
                    // being placed on it later in this call.
                    RemoveTileFromAllLists(tilesForAnimals, animalTypesRW, placeChosen);

                    // Assign the animal to that tile:
                    placeChosen.SetCritters(animalType);

                    // Instantiate it:
                    bool deleteFromDB = World.WorldDatabase.GetItem(animalType).OnInstantiation();
                    // When OnInstantiation returns true, the type loses its slice, so this call
                    // places it no more than once.
                    if (deleteFromDB)
                    {
                        animalTypesRW.RemoveSlice(animalType);
                    }

                    // Once a group has no more locations left, remove it from the set:
                    if (tilesForAnimals[animalType].Count == 0)
                    {
                        animalTypesRW.RemoveSlice(animalType);
                    }
                }
            }
        }

        /// <summary>
        /// Matches tiles by position and removes at most one entry per list. Any list left empty
        /// has its type removed from the wheel.
        /// </summary>
        private void RemoveTileFromAllLists(Dictionary<string, List<MapTile>> tilesForAnimals, RouletteWheel<string> rw, MapTile t)
        {
            foreach (KeyValuePair<string, List<MapTile>> kvp in tilesForAnimals)
            {
                for (int i = 0; i < kvp.Value.Count; ++i)
                {
                    if (kvp.Value[i].Pos == t.Pos)
                    {
                        // The reference should be the same, but test the position to be sure:
                        kvp.Value.RemoveAt(i);
                        break;
                    }
                }

                // Remove this animal type from the set if it has no more available tiles:
                if (kvp.Value.Count == 0)
                {
                    rw.RemoveSlice(kvp.Key);
                }
            }
        }

        private List<WDBI_CritterGroup> GetAvailableAnimalTypes()
        {
            List<WDBI_CritterGroup> validAnimals = World.WorldDatabase.GetAvailableCritterTypes();
            return validAnimals;
        }

        /// <summary>
        /// Starts from a threshold of 0.0, so a tile whose centre height is not above zero is never
        /// chosen, and a region with no such tile returns null. If any neighbour of the highest
        /// tile is strictly higher, for example a peak at 12 beside a neighbour at 13, the tile is
        /// rejected and null is returned.
        /// </summary>
        internal MapTile FindPeakTile()
        {
            MapTile highestTileFound = null;
            double highestZFound = 0.0;

            // Check all our tiles to find our highest peak:
            foreach (MapTile tile in mTiles)
            {
                Vector3f centrePos = tile.GetCentrePos();
                float centreZ = centrePos.Z;
                if (centreZ > highestZFound)
                {
                    highestTileFound = tile;
                    highestZFound = centreZ;
                }
            }

            if (highestTileFound != null)
            {
                // Check the tile is a hill top:
                List<MapTile> neighbours = highestTileFound.GetNeighbours(true);
                foreach (MapTile neighbour in neighbours)
                {
                    if (neighbour.GetCentrePos().Z > highestZFound)
                    {
                        // Found a neighbour that's higher than the peak - that's not normal:
                        return null;
                    }
                }
            }

            return highestTileFound;
        }

        /// <summary>
        /// A tile qualifies only when no critter group is set on it yet and the group scores it
        /// above zero.
        /// </summary>
        internal List<MapTile> GetValidTilesForAnimal(WDBI_CritterGroup critterData)
        {
            List<MapTile> result = new List<MapTile>();
            foreach (MapTile tile in mTiles)
            {
                if (tile.CritterGroupName == null && critterData.GetPlacementScore(tile) > 0)
                {
                    result.Add(tile);
                }
            }

            return result;
        }

        /// <summary>
        /// Produces points only when exactly one region in the world has the target node type; in
        /// every other case it returns an empty list and an angle of 0 degrees.
        /// </summary>
        internal List<Vector2f> GenerateAvenueLocationsTowards(InterestNodeType targetNodeType, int numEachSide, float spacing, out float angle)
        {
            angle = 0.0f;
            List<Vector2f> result = new List<Vector2f>();

            // The avenue should go towards the nearest region with a node of this type:
            List<GameWorldRegion> matchingRegions = World.FindRegionsWithNode(targetNodeType);
            if (matchingRegions.Count == 1)
            {
                GameWorldRegion target = matchingRegions[0];

                Vector2f centre = new Vector2f(CentralTile.X + 0.5f, CentralTile.Y + 0.5f);
                Vector2f targetCentre = new Vector2f(target.CentralTile.X + 0.5f, target.CentralTile.Y + 0.5f);
                Vector2f dir = targetCentre - centre;
                dir.Normalize();
                // The angle is the direction to the target plus a quarter turn, so it is
                // perpendicular to the line between the two centres. It is converted to degrees
                // before it is returned.
                angle = dir.Direction + (float)(Math.PI) / 2;
                Vector2f increment = dir * spacing;

                // Use a sequence of individual avenue segments and aqueducts travelling out from 'centre' in both directions along 'dir',
                // with 'spacing' between them:
                int steps = numEachSide;
                // Checks 2·numEachSide+1 points spaced along dir on both sides of the centre. With
                // numEachSide 2 and spacing 3 the offsets are -6, -3, 0, 3 and 6. A point is kept
                // only if it falls on a tile of this region.
                for (int i = -steps; i <= steps; i++)
                {
                    Vector2f location = centre + increment * i;
                    MapTile tile = World.GetTile(location);
                    if (tile != null && tile.Region.Id == Id)
                    {
                        result.Add(location);
                    }
                }
            }

            angle = Utils.RadToDeg(angle);
            return result;
        }


        /// <summary>
        /// Adds up VisitationTime over the central-zone tiles only, not over every tile.
        /// </summary>
        internal float GetTotalVisitation()
        {
            float result = 0.0f;
            foreach (MapTile tile in CentralZone)
            {
                result += tile.VisitationTime;
            }
            return result;
        }

        /// <summary>
        /// Begins the scan at a random offset and wraps around, so each tile is checked once. With
        /// 5 tiles and an offset of 12 the order is 2, 3, 4, 0, 1. It returns the first tile with
        /// no Major object, or null if none exists. An empty region skips the loop, so the modulo
        /// is never taken by zero.
        /// </summary>
        internal MapTile PickRandomRespawnTile()
        {
            int numberOfTiles = mTiles.Count;
            int offset = mWorld.RNG.Next();

            for (int i = 0; i < numberOfTiles; i++)
            {
                int j = (i + offset) % numberOfTiles;
                MapTile tile = mTiles[j];
                if (!tile.HasObject(ObjData.Class.Major))
                {
                    return tile;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes names from the front of the caller's list and removes them from it. A name is only
        /// consumed when the picked tile has no critter group. A name missing from the world
        /// database is dropped without placing anything. The loop ends when either list is empty,
        /// and any unplaced names remain in objectsToPlace.
        /// </summary>
        public void AddScriptedAnimals(List<string> objectsToPlace)
        {
            List<MapTile> tilesForAnimal = new List<MapTile>(Tiles);

            while (tilesForAnimal.Count > 0 && objectsToPlace.Count > 0)
            {
                MapTile placeChosen = World.RNG.PickFromList(tilesForAnimal, true);
                if (placeChosen.CritterGroupName == null)
                {
                    if (World.WorldDatabase.HasItem(objectsToPlace[0]))
                    {
                        placeChosen.SetCritters(objectsToPlace[0]);
                    }
                    objectsToPlace.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// All four bounds are strict. With minSlope 0, a perfectly flat tile of slope 0 is left
        /// out.
        /// </summary>
        internal List<MapTile> GetFilteredTiles(float minZ, float maxZ, float minSlope, float maxSlope)
        {
            List<MapTile> result = new List<MapTile>();
            for (int numTiles = Tiles.Count, i = 0; i < numTiles; i++)
            {
                MapTile tile = Tiles[i];
                if (tile.Slope > minSlope && tile.Slope < maxSlope
                    && tile.AvgHeight > minZ && tile.AvgHeight < maxZ)
                {
                    result.Add(tile);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Gathers regions of equal terrain and vegetation, and drives resource setup, boundary marking
    /// and feature creation for all of them.
    /// </summary>
    public class GameWorldRegionGroup
    {
        GameWorld mWorld;
        private int mId;
        public int Id { get { return mId; } }

        GeographicRegionData.Terrain mTerrain;
        GeographicRegionData.Vegetation mVegetation;

        private List<int> mMemberRegionIds = new List<int>();

        string mName;
        public string Name { get { return mName; } }

        /// <summary>
        /// regionsInThisGroup must not be empty, because the group's terrain and vegetation are
        /// read from its first member. Building a group has side effects on every member. It sets
        /// the member's Group, draws one number from the world RNG, and adds the member's natural
        /// resource producers. The group must therefore be built after World.GameWorldRegions is
        /// filled.
        /// </summary>
        public GameWorldRegionGroup(GameWorld world, int id, List<int> regionsInThisGroup)
        {
            mId = id;

            mWorld = world;

            mMemberRegionIds.AddRange(regionsInThisGroup);
            mTerrain = mWorld.GameWorldRegions[mMemberRegionIds[0]].GeoData.MyTerrain;
            mVegetation = mWorld.GameWorldRegions[mMemberRegionIds[0]].GeoData.MyVegetation;

            // Temp:
            mName = id.ToString();

            // Pre-compute resource generator seeds for all regions:
            foreach (int regionId in mMemberRegionIds)
            {
                mWorld.GameWorldRegions[regionId].Group = this;
                int resourceGenSeed = mWorld.RNG.Next();
                mWorld.GameWorldRegions[regionId].AddNaturalResourceProducers(resourceGenSeed);
            }
        }

        /// <summary>
        /// Boundary flags are set on the group's tiles before any member region builds its
        /// features.
        /// </summary>
        internal void SetTileFeatures()
        {
            // Find all tiles that belong to the group:
            List<MapTile> tilesInGroup = BuildTileList();

            // Mark tiles that are around the boundary of this group:
            int boundaryDist = 2;
            SetBoundaryTiles(tilesInGroup, boundaryDist);

            // Create features for each region:
            // Currently only adding things 'natural' to the environment, like water courses and paths:
            foreach (int gameWorldRegionId in mMemberRegionIds)
            {
                GameWorldRegion region = mWorld.GameWorldRegions[gameWorldRegionId];
                region.CreateNodeFeatures();
            }
        }

        private List<MapTile> BuildTileList()
        {
            List<MapTile> tilesInGroup = new List<MapTile>();
            foreach (int gameWorldRegionId in mMemberRegionIds)
            {
                tilesInGroup.AddRange(mWorld.GameWorldRegions[gameWorldRegionId].Tiles);
            }

            return tilesInGroup;
        }

        /// <summary>
        /// Builds a WorldSize by WorldSize mask that is true everywhere except on the group's
        /// tiles. One spreading region is seeded next to the mask and grown for boundaryDist steps
        /// (2 from SetTileFeatures). Every group tile that region 0 contains afterwards is flagged
        /// as boundary.
        /// </summary>
        private void SetBoundaryTiles(List<MapTile> tilesInGroup, int boundaryDist)
        {
            SpreadingRegionSystem srs = new SpreadingRegionSystem(mWorld.WorldSize, mWorld.WorldSize, mWorld.RNG);
            bool[,] mask = srs.MakeBlankMask(true);
            foreach (MapTile tile in tilesInGroup)
            {
                mask[tile.X, tile.Y] = false;
            }
            srs.Mask = mask;
            srs.SeedRegionsNextToMask(1, true);
            srs.Grow(boundaryDist);
            srs.FinaliseGrowth();

            // Set all tiles that we included as boundary of this group:
            foreach (MapTile tile in tilesInGroup)
            {
                if (srs.Regions[0].ContainsPos(tile.Pos))
                {
                    tile.IsOnRegionGroupBoundary = true;
                }
            }
        }

    }

    /// <summary>
    /// Counts the regions assigned to one interest node type. Take a minimum of 2 and a maximum of
    /// 3 as an example. After 0 or 1 assignments NotYetReachedMinimum is true, and after 3
    /// AlreadyUsedUp is true. A maximum of 0 makes the type used up from the start.
    /// </summary>
    internal class InterestNodeConstructionInfo
    {
        private InterestNodeType mType;
        internal InterestNodeScorer ScoreFunction { get { return mScoreFunction; } }
        internal InterestNodeBuilder BuildFunction { get { return mBuildFunction; } }
        private InterestNodeScorer mScoreFunction;
        private InterestNodeBuilder mBuildFunction;
        private int mDesiredMin;
        public int DesiredMin { get { return mDesiredMin; } }
        private int mMax;
        private int mNumAssignedSoFar;
        private RoadTerminal mRoadTerminal;
        public RoadTerminal RoadTerminal { get { return mRoadTerminal; } }

        public InterestNodeConstructionInfo(InterestNodeType type, InterestNodeScorer scoreFn, InterestNodeBuilder buildFn,
            int desiredMin, int max, RoadTerminal rt)
        {
            mType = type;
            mScoreFunction = scoreFn;
            mBuildFunction = buildFn;
            mDesiredMin = desiredMin;
            mMax = max;
            mNumAssignedSoFar = 0;
            mRoadTerminal = rt;
        }

        internal bool AlreadyUsedUp()
        {
            return mNumAssignedSoFar >= mMax;
        }

        internal bool NotYetReachedMinimum()
        {
            return mNumAssignedSoFar < mDesiredMin;
        }

        /// <summary>
        /// Does not check the maximum itself, so callers use AlreadyUsedUp to keep the count within
        /// mMax.
        /// </summary>
        internal void AssignToRegion(GameWorldRegion gwr)
        {
            gwr.InterestNodeType = mType;
            mNumAssignedSoFar++;
        }
    }
}
