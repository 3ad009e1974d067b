/*
 * Builds a base terrain as a resumable state machine: each DoStep call does one slice of work, and
 * the method returns true only after every stage is done. It seeds and grows a patchwork of
 * regions, marks edge regions as water and the rest as plains, then draws random runs of lakes,
 * chasms and hills across neighbouring regions. Connected regions of one terrain are grouped into
 * features. Chasm and hill features are raised or lowered by growing a helper region system out
 * from ramp regions on their border and handing it to LumpMaker. Later stages add forests region
 * by region and scatter extra height lumps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalromex.Core;
using Jalromex.Maths;

namespace Tianxia.Model.Builder
{
    /// <summary>
    /// RegionSystem is null, and Regions throws, until the first DoStep call has created the region
    /// system.
    /// </summary>
    public class WGS_NodelandBaseTerrain : WorldGenStep
    {
        /// <summary>
        /// Stages run in declaration order because DoStep advances with ++; End falls to the
        /// default case, which reports completion.
        /// </summary>
        enum State { InitBaseRegions, GrowBaseRegions, FinaliseBaseRegions, AssignTerrain, Climates, Rivers, Veg, ElaborateHeightmap, End};
        enum RegionStyle {GrowingBlobs, PackedCircles }

        /// <summary>
        /// Regions of the whole world. Once terrain is assigned, each region's Data holds a
        /// GeographicRegionData, and every GetTerrain cast relies on that.
        /// </summary>
        SpreadingRegionSystem mPatchworkRegions;
        World mWorld;
        State mCurrentState;
        RegionStyle mRegionStyle;
        /// <summary>
        /// Lake, chasm and peak counts are these percentages of the plains count, with integer
        /// division: 50 plains at 16 gives 8 lake assignments.
        /// </summary>
        int mLakePercentage = 16;
        int mChasmPercentage = 20;
        int mPeakPercentage = 33;
        /// <summary>
        /// A hill whose estimated top lands within 1 of this height is pushed 1 to 2 above it.
        /// </summary>
        float mCloudTopHeight;

        public SpreadingRegionSystem RegionSystem
        {
            get { return mPatchworkRegions; }
        }

        public List<SpreadingRegion> Regions
        {
            get { return mPatchworkRegions.Regions; }
        }

        public WGS_NodelandBaseTerrain(bool useCirclePacking, int lakePercent, int chasmPercent, int peakPercent, float cloudTopHeight)
        {
            // The field defaults above are overwritten here, so the constructor arguments are the
            // values actually used.
            mLakePercentage = lakePercent;
            mChasmPercentage = chasmPercent;
            mPeakPercentage = peakPercent;
            mCloudTopHeight = cloudTopHeight;
            if (useCirclePacking)
            {
                mRegionStyle = RegionStyle.PackedCircles;
            }
            else
            {
                mRegionStyle = RegionStyle.GrowingBlobs;
            }
        }

        public override bool DoStep(World world)
        {
            // Refreshed on every call because helper methods read mWorld instead of taking the
            // world as a parameter.
            mWorld = world;
            // The call that moves into End still returns false; the following call reaches the
            // default case and returns true.
            switch (mCurrentState)
            {
                case State.InitBaseRegions:
                    mPatchworkRegions = new SpreadingRegionSystem(world);
                    switch (mRegionStyle)
                    {
                        // Blob style seeds a region count based on world area and lets growth pick
                        // stale regions; packed circles are seeded with a maximum radius of 7.
                        case RegionStyle.GrowingBlobs:                     
                            mPatchworkRegions.MaxWeight = 8;
                            int numRegions = DetermineNumRegions(world);
                            mPatchworkRegions.SeedRegions(numRegions);
                            mPatchworkRegions.PickStaleRegions = true;
                            break;
                        case RegionStyle.PackedCircles:
                            float maxRad = 7;
                            mPatchworkRegions.SeedRegionsAsRegularPackedCircles(maxRad);
                            break;
                        default:
                            Jalromex.Core.Utils.Assert(false);
                            break;
                    }
                    mCurrentState++;
                    break;
                case State.GrowBaseRegions:
                    // Growth is spread over calls, WorldBuilder.mIterationsPerFrame iterations per
                    // call. The stage advances on the first call that finds growth finished, so
                    // that call does no growing.
                    if (mPatchworkRegions.GrowthFinished)
                    {
                        mCurrentState++;
                    }
                    else
                    {
                        mPatchworkRegions.Grow(WorldBuilder.mIterationsPerFrame);
                    }
                    break;
                case State.FinaliseBaseRegions:
                    mPatchworkRegions.FinaliseGrowth();
                    mCurrentState++;
                    break;
                case State.AssignTerrain:
                    // AssignTerrain, Climates, Rivers, Veg and ElaborateHeightmap each return true
                    // on their first call in this class, so each of these stages costs exactly one
                    // DoStep call.
                    if (Nodeland_AssignTerrain(world))
                    {
                        mCurrentState++;
                    }
                    break;
                case State.Climates:
                    if (Nodeland_AssignClimates(world))
                    {
                        mCurrentState++;
                    }
                    break;
                case State.Rivers:
                    if (Nodeland_Rivers(world))
                    {
                        mCurrentState++;
                    }
                    break;
                case State.Veg:
                    if (Nodeland_Veg(world))
                    {
                        mCurrentState++;
                    }
                    break;
                case State.ElaborateHeightmap:
                    if (Nodeland_ElaborateHeightmap(world))
                    {
                        mCurrentState++;
                    }
                    break;
                default:
                    return true;
            }
            return false;
        }
            
        /// <summary>
        /// Adds random lumps inside every non-water region. A region whose centre Y exceeds half
        /// the terrain width gets InternalTiles.Count / 2 lumps, and any other region gets
        /// InternalTiles.Count / 8, so a 40-tile region gets 20 or 5. Each lump picks its centre
        /// tile separately, so centres may repeat.
        /// </summary>
        private bool Nodeland_ElaborateHeightmap(World world)
        {
            foreach (SpreadingRegion reg in mPatchworkRegions.Regions)
            {
                int divisor = reg.Centre.Y > world.Terrain.Width / 2 ? 0 : 1;
                if (GetTerrain(reg) != GeographicRegionData.Terrain.Water)
                {
                    int numLumps = reg.InternalTiles.Count / (divisor == 1 ? 8 : 2);
                    for (int i = 0; i < numLumps; i++)
                    {
                        int tileIndex = world.RNG.Next(reg.InternalTiles.Count);
                        Vector2f middle = (Vector2f)reg.InternalTiles[tileIndex];
                        float lumpHeight = world.RNG.RandomInRange(0.5f, 2.5f);
                        mWorld.Terrain.AddLump(middle, lumpHeight, 1f, false);
                    }
                }
            }

            return true;
        }        

        /// <summary>
        /// Edge regions start as water and inner ones as plains, and the plains count then sets how
        /// many regions each kind of run converts. After the runs, a base heightmap is laid, every
        /// connected group of same-terrain regions is found, chasm and hill groups get their own
        /// heightmap, and per-region lumps and dips come last.
        /// </summary>
        private bool Nodeland_AssignTerrain(World world)
        {
            foreach (SpreadingRegion reg in mPatchworkRegions.Regions)
            {
                if (reg.OnEdge)
                {
                    reg.Data = new GeographicRegionData(GeographicRegionData.Terrain.Water);
                }
                else
                {
                    reg.Data = new GeographicRegionData(GeographicRegionData.Terrain.Plains);
                }
            }

            {
                // Counted once, before any runs, so the chasm and hill counts do not shrink as
                // lakes take plains.
                int numPlains = CountRegionsWithTerrain(GeographicRegionData.Terrain.Plains);

                {
                    int numLakes = (numPlains * mLakePercentage) / 100;
                    // Lake runs start on an existing water region, which is reassigned water and
                    // counts toward numLakes, then continue into plains neighbours.
                    DrawTerrainRuns(GeographicRegionData.Terrain.Water, GeographicRegionData.Terrain.Water, numLakes, 1, 3, true);
                }
                {
                    int numChasms = (numPlains * mChasmPercentage) / 100;
                    DrawTerrainRuns(GeographicRegionData.Terrain.Plains, GeographicRegionData.Terrain.Chasm, numChasms, 4, 6, true);
                }
                {
                    int numHills = (numPlains * mPeakPercentage) / 100;
                    DrawTerrainRuns(GeographicRegionData.Terrain.Plains, GeographicRegionData.Terrain.Hills, numHills, 2, 3, true);
                }
                // Built only after all terrain is fixed, because it splits regions into water and
                // non-water.
                Nodeland_BaseHeightmap(world);
                // This list starts with every region; plains and water groups are formed too but
                // only chasm and hill groups get a heightmap.
                List<SpreadingRegion> ungroupedRegions = new List<SpreadingRegion>(mPatchworkRegions.Regions);
                // Flood fill: take the first ungrouped region, then keep adding neighbouring
                // regions of the same terrain until a pass adds none.
                while (ungroupedRegions.Count > 0)
                {
                    List<SpreadingRegion> regInThisFeature = new List<SpreadingRegion>();
                    regInThisFeature.Add(ungroupedRegions[0]);
                    ungroupedRegions.RemoveAt(0);
                    GeographicRegionData.Terrain terrainOfThisFeature = GetTerrain(regInThisFeature[0]);
                    bool keepLooking = true;
                    while (keepLooking)
                    {
                        List<SpreadingRegion> neighbours = FindNeighboursInList(regInThisFeature, ungroupedRegions, false);
                        List< SpreadingRegion> newReg = GetSubsetMatchingTerrain(neighbours, terrainOfThisFeature);
                        if (newReg.Count == 0)
                        {
                            keepLooking = false;
                        }
                        else
                        {
                            regInThisFeature.AddRange(newReg);
                            for (int i = 0; i < newReg.Count; i++)
                            {
                                ungroupedRegions.Remove(newReg[i]);
                            }
                        }
                    }
                    if (terrainOfThisFeature == GeographicRegionData.Terrain.Chasm || terrainOfThisFeature == GeographicRegionData.Terrain.Hills)
                    {
                        // The fringe is every region bordering the feature, whatever its terrain.
                        // Plains among them are the preferred ramp starts, and the full fringe is
                        // the fallback.
                        List<SpreadingRegion> fringePlains = FindNeighboursInList(regInThisFeature, mPatchworkRegions.Regions, false);
                        List<SpreadingRegion> plainsOnly = GetSubsetMatchingTerrain(fringePlains, GeographicRegionData.Terrain.Plains);
                        CreateHeightmapOfFeature(terrainOfThisFeature, regInThisFeature, plainsOnly, fringePlains);
                    }
                }
                MakeLumpsAndDips();

                return true;
            }
        }

        /// <summary>
        /// For each region, builds a helper system from a mask of that region, seeds it next to the
        /// mask and grows it. The tiles GetUntouchedTiles reports after three iterations become the
        /// region's central zone; growth then runs to completion before LumpMaker uses the system.
        /// </summary>
        private void MakeLumpsAndDips()
        {
            foreach (SpreadingRegion reg in mPatchworkRegions.Regions)
            {
                SpreadingRegionSystem regSys = new SpreadingRegionSystem(mWorld);
                regSys.Mask = mPatchworkRegions.BuildMaskFromRegion(reg.Id, true);
                regSys.SeedRegionsNextToMask(1, true);
                int iter = 3;
                regSys.Grow(iter);
                reg.SetCentralZone(regSys.GetUntouchedTiles());
                //Grow till finished...
                while (!regSys.GrowthFinished)
                {
                    regSys.Grow(100);
                }
                // Hills get a lump height from 0 to 0.75 and other land from -0.1 to 0.4, so
                // non-hill land can dip; water regions get no lump.
                if (GetTerrain(reg) != GeographicRegionData.Terrain.Water)
                {
                    float lumpHeight;
                    if (GetTerrain(reg) == GeographicRegionData.Terrain.Hills)
                    {
                        lumpHeight = mWorld.RNG.RandomInRange(0f, 0.75f);
                    }
                    else
                    {
                        lumpHeight = mWorld.RNG.RandomInRange(-0.1f, 0.4f);
                    }
                    LumpMaker lm = new LumpMaker(mWorld, regSys, lumpHeight);
                    lm.GenerateAndWrite(mWorld.Terrain);
                }
            }
        }

        /// <summary>
        /// Picks the ramp count, iteration cap and total height change for a chasm or hill feature,
        /// then spreads the change evenly over the iterations.
        /// </summary>
        private void CreateHeightmapOfFeature(GeographicRegionData.Terrain terrainOfThisFeature, List<SpreadingRegion> regInThisFeature, List<SpreadingRegion> bestRampNeighbours, List<SpreadingRegion> fallbackRampNeighbours)
        {
            float heightEstimate = GetHeightEstimate(regInThisFeature);
            int maxIter;
            int numRamps;
            float heightChange;

            switch (terrainOfThisFeature)
            {
                case GeographicRegionData.Terrain.Hills:
                    {
                        // Hills get one ramp per fringe region beyond three, with at least one: 7
                        // fringe regions give 4 ramps, and 2 give 1.
                        int val = fallbackRampNeighbours.Count - 3;
                        numRamps = Math.Max(val, 1);
                        maxIter = mWorld.RNG.Next(8, 14);
                        heightChange = mWorld.RNG.RandomInRange(2.4f, 5.6f);

                        float testHeight = heightEstimate + heightChange;
                        // Worked example: an estimate of 3 and a change of 4 give 7. With the
                        // cloud top at 7.5 the gap is 0.5, so a new top of 7.5 plus 1 to 2 is
                        // drawn and the change becomes that top minus 3.
                        if (Math.Abs(testHeight - mCloudTopHeight) < 1f)//too close to clouds!
                        {
                            float newTop = mCloudTopHeight + mWorld.RNG.RandomInRange(1f, 2f);
                            heightChange = newTop - heightEstimate;
                        }
                        break;
                    }
                case GeographicRegionData.Terrain.Chasm:
                    // Chasms always use 2 ramps and 4 iterations for a total drop of 2.
                    numRamps = 2;
                    maxIter = 4;
                    heightChange = -2f;
                    break;
                default:
                    // Only chasm and hill features are passed in from AssignTerrain; any other
                    // terrain trips the assert and writes nothing.
                    Utils.Assert(false);
                    return;
            }
            // heightChange is a float, so this is float division: a chasm's -2 over 4 gives -0.5
            // per iteration.
            float heightScalar = heightChange / maxIter;

            CreateHeightmapOfFeature(numRamps, maxIter, heightScalar, regInThisFeature, bestRampNeighbours, fallbackRampNeighbours);            
        }

        /// <summary>
        /// Averages the world map value at each region's centre; an empty list makes 0 / 0 and
        /// returns NaN.
        /// </summary>
        private float GetHeightEstimate(List<SpreadingRegion> regInThisFeature)
        {
            float heightEstimate = 0f;
            foreach (SpreadingRegion reg in regInThisFeature)
            {
                heightEstimate += mWorld.ReadMap((int)reg.Centre.X, (int)reg.Centre.Y);
            }
            heightEstimate /= regInThisFeature.Count;
            return heightEstimate;
        }

        /// <summary>
        /// Builds a helper system masked by the feature's regions, seeds one region per ramp on
        /// tiles next to a chosen ramp region, grows it, and hands it to LumpMaker with the
        /// per-iteration height step and the iteration cap.
        /// </summary>
        private void CreateHeightmapOfFeature(int numRamps, int maxIter, float heightScalar, List<SpreadingRegion> regInThisFeature, List<SpreadingRegion> bestRampNeighbours, List<SpreadingRegion> fallbackRampNeighbours)
        {
            SpreadingRegionSystem iterFinder = new SpreadingRegionSystem(mWorld);
            iterFinder.Mask = mPatchworkRegions.BuildMaskFromRegions(ConvertToIdList(regInThisFeature), true);
            for (int i = 0; i < numRamps; i++)
            {
                SpreadingRegion reg;
                // Ramp regions come from the best list while it has any, and from the fallback
                // list after that. A region taken from the best list is also removed from the
                // fallback list, and a null pick ends seeding early.
                if (bestRampNeighbours.Count > 0)
                {
                    reg = mPatchworkRegions.RNG.PickFromList(bestRampNeighbours, true);
                    if(fallbackRampNeighbours != null && fallbackRampNeighbours.Contains(reg))
                    {
                        fallbackRampNeighbours.Remove(reg);
                    }                    
                }
                else
                {
                    reg = mPatchworkRegions.RNG.PickFromList(fallbackRampNeighbours, true);
                }
                if (reg == null)
                {
                    break;
                }
                // Candidate seeds are positions next to the ramp region's tiles that no iterFinder
                // region owns yet, each added once. The assert expects every such position to be
                // unmasked.
                List<Vector2i> potentialSeeds = new List<Vector2i>();
                for (int j = 0; j < reg.InternalTiles.Count; j++)
                {
                    Vector2i tile = reg.InternalTiles[j];
                    List<Vector2i> poss = iterFinder.CreateNeighbourPositions(tile, false, true);
                    for (int k = 0; k < poss.Count; k++)
                    {
                        Vector2i seedCandidate = poss[k];
                        if (!potentialSeeds.Contains(seedCandidate))
                        {
                            if( iterFinder.GetRegionAtTile(seedCandidate) == null)
                            {
                                Utils.Assert(!iterFinder.PosIsMasked((int)(seedCandidate.X), (int)(seedCandidate.Y)));
                                potentialSeeds.Add(seedCandidate);
                            }
                        }
                    }
                }
                iterFinder.SeedSingleRegion(potentialSeeds);
            }
            
            // At least one ramp must have been seeded. Growth is capped at 10000 iterations in
            // batches of 100, and the system is finalised and used even if growth has not
            // finished.
            Utils.Assert( iterFinder.Regions.Count > 0 );
            int target = 10000;
            while (!iterFinder.GrowthFinished && target > 0)
            {
                iterFinder.Grow(100);
                target -= 100;
            }
            iterFinder.FinaliseGrowth();

            LumpMaker lm = new LumpMaker(mWorld, iterFinder, heightScalar).WithMaxIter(maxIter);
            lm.GenerateAndWrite(mWorld.Terrain);
        }

        private List<int> ConvertToIdList(List<SpreadingRegion> regInThisFeature)
        {
            List<int> ret = new List<int>();
            for(int i = 0; i < regInThisFeature.Count;i++)
            {
                ret.Add(regInThisFeature[i].Id);
            }
            return ret;
        }

        /// <summary>
        /// Collects each neighbour of any region in currentRegions that is not itself in
        /// currentRegions, once each. possibleNeighbours is used only when remove is true, in which
        /// case every neighbour seen is taken out of it; with false, as in every call here, the
        /// result is not limited to that list.
        /// </summary>
        private List<SpreadingRegion> FindNeighboursInList(List<SpreadingRegion> currentRegions, List<SpreadingRegion> possibleNeighbours, bool remove)
        {
            List<SpreadingRegion> neighbours = new List<SpreadingRegion>();
            for (int i = currentRegions.Count - 1; i >= 0; i--)
            {
                SpreadingRegion reg = currentRegions[i];
                foreach (SpreadingRegion neigh in reg.Neighbours)
                {
                    if (!neighbours.Contains(neigh) && !currentRegions.Contains(neigh))
                    {
                        neighbours.Add(neigh);
                    }
                    if (remove)
                    {
                        possibleNeighbours.Remove(neigh);
                    }
                }
            }
            return neighbours;
        }

        private int CountRegionsWithTerrain(GeographicRegionData.Terrain terrain)
        {
            int count = 0;
            foreach (SpreadingRegion reg in mPatchworkRegions.Regions)
            {
                if (GetTerrain(reg) == terrain)
                {
                    count++;
                }
            }
            return count;
        }
        
        /// <summary>
        /// Treats all non-water regions as one feature and uses the water regions as ramp starts.
        /// It seeds half as many ramps as there are water regions (12 water regions give 6), with
        /// 0.3 of height per iteration and a cap of 8. The same list serves as both the best and
        /// the fallback ramp list.
        /// </summary>
        private void Nodeland_BaseHeightmap(World world)
        {   
            List<SpreadingRegion> allExceptSea = new List<SpreadingRegion>();
            List<SpreadingRegion> sweetSeas = new List<SpreadingRegion>();            
            foreach (SpreadingRegion reg in mPatchworkRegions.Regions)
            {
                GeographicRegionData.Terrain terrain = GetTerrain(reg);
                if (terrain == GeographicRegionData.Terrain.Water)
                {
                    sweetSeas.Add(reg);
                }
                else
                {
                    allExceptSea.Add(reg);
                }
            }
            int fakeNumberOfPeaks = sweetSeas.Count / 2;
            float heightScalar = 0.3f;
            int maxIter = 8;
            CreateHeightmapOfFeature(fakeNumberOfPeaks, maxIter, heightScalar, allExceptSea, sweetSeas, sweetSeas);
            // After the feature heightmap, every tile in a non-water region is raised by another
            // 0.005.
            foreach (SpreadingRegion reg in allExceptSea)
            {
                foreach (Vector2i pos in reg.InternalTiles)
                {
                    mWorld.Terrain.TerrainTile(pos).Height += 0.005f;
                }
            }
        }

        /// <summary>
        /// Spends numRegions region assignments on runs of neighbouring regions. A run starts on a
        /// random region of startTerrain and continues into a random plains neighbour. After each
        /// assignment, the run ends if it is longer than maxRunLength, or with even chance once it
        /// has at least minRunLength regions.
        /// </summary>
        private void DrawTerrainRuns(GeographicRegionData.Terrain startTerrain, GeographicRegionData.Terrain terrain, int numRegions, int minRunLength, int maxRunLength, bool avoidTouchingNonPlains)
        {
            int currentRunLength = 0;
            SpreadingRegion currentReg = null;
            int numHillRegs = numRegions;
            int idForThisTerrainFeature = 0;
            while (numHillRegs > 0)
            {
                if (currentReg == null)
                {
                    currentReg = PickRandomRegion(mPatchworkRegions.Regions, startTerrain, avoidTouchingNonPlains);
                    currentRunLength = 0;
                }
                if(currentReg == null)
                {
                    return;
                }
                currentReg.Data = new GeographicRegionData(terrain);
                ((GeographicRegionData)currentReg.Data).TerrainFeatureId = idForThisTerrainFeature;
                currentRunLength++;
                numHillRegs--;

                float restartChance = 0.5f;
                // The test uses > rather than >=, so with a maximum of 3 a run is not cut at
                // length 3 and can hold 4 regions.
                if (currentRunLength > maxRunLength)
                {
                    currentReg = null;
                }
                else if (currentRunLength >= minRunLength && mPatchworkRegions.RNG.RandomBool(restartChance))
                {
                    currentReg = null;
                }
                else
                {
                    // If no plains neighbour qualifies, this gives null and the next pass starts a
                    // new run; if no start region exists either, the method returns with
                    // assignments left over.
                    currentReg = PickRandomRegion(currentReg.Neighbours, GeographicRegionData.Terrain.Plains, avoidTouchingNonPlains);
                }
            }
        }

        /// <summary>
        /// Filters the list to regions matching terrainMask. When avoidTouchingNonPlains is set,
        /// regions with at most one non-plains neighbour are preferred, and if none qualify any
        /// match is picked. Callers check the pick for null.
        /// </summary>
        private SpreadingRegion PickRandomRegion(List<SpreadingRegion> list, GeographicRegionData.Terrain terrainMask, bool avoidTouchingNonPlains)
        {
            List<SpreadingRegion> withTerrain = GetSubsetMatchingTerrain(list, terrainMask);
            if(avoidTouchingNonPlains)
            {
                List<SpreadingRegion> reallyJustPlains = new List<SpreadingRegion>();
                for (int i = 0; i < withTerrain.Count; i++)
                {
                    List<SpreadingRegion> justPlains = GetSubsetMatchingTerrain(withTerrain[i].Neighbours, GeographicRegionData.Terrain.Plains);
                    int numPlainsNeighbours = justPlains.Count;
                    if (numPlainsNeighbours >= withTerrain[i].Neighbours.Count - 1)
                    {
                        reallyJustPlains.Add(withTerrain[i]);
                    }
                }
                if (reallyJustPlains.Count >= 1)
                {
                    return mPatchworkRegions.RNG.PickFromList(reallyJustPlains, false);
                }
            }
            return mPatchworkRegions.RNG.PickFromList(withTerrain, false);            
        }

        /// <summary>
        /// Matches with a bitwise AND, so a mask may combine terrains, as DrawForests does with
        /// Hills; a terrain that shares no bit with the mask is left out.
        /// </summary>
        private static List<SpreadingRegion> GetSubsetMatchingTerrain(List<SpreadingRegion> list, GeographicRegionData.Terrain terrainMask)
        {
            List<SpreadingRegion> withTerrain = new List<SpreadingRegion>();
            for (int i = 0; i < list.Count; i++)
            {
                if ((GetTerrain(list[i]) & terrainMask) != 0)
                {
                    withTerrain.Add(list[i]);
                }
            }
            return withTerrain;
        }

        /// <summary>
        /// Returns true at once, so the Climates stage passes in one call.
        /// </summary>
        private bool Nodeland_AssignClimates(World world)
        {
            return true;
        }

        /// <summary>
        /// Returns true at once, so the Rivers stage passes in one call.
        /// </summary>
        private bool Nodeland_Rivers(World world)
        {
            return true;
        }

        /// <summary>
        /// Uses the same run logic as DrawTerrainRuns, but sets vegetation and a vegetation feature
        /// id instead of terrain, and takes a fresh id from the region system for each run. Runs
        /// continue into neighbours matching the start mask or Hills. Nothing skips already
        /// forested regions, so numRegions counts assignments, not distinct regions.
        /// </summary>
        private void DrawForests(GeographicRegionData.Terrain startTerrainMask, GeographicRegionData.Vegetation vegetation, int numRegions, int minRunLength, int maxRunLength, bool avoidTouchingNonPlains)
        {
            int currentRunLength = 0;
            SpreadingRegion currentReg = null;
            int numHillRegs = numRegions;
            int idForThisVegFeature = 0;
            while (numHillRegs > 0)
            {
                if (currentReg == null)
                {
                    currentReg = PickRandomRegion(mPatchworkRegions.Regions, startTerrainMask, avoidTouchingNonPlains);
                    currentRunLength = 0;
                    idForThisVegFeature = mPatchworkRegions.TakeNextId();
                }
                if (currentReg == null)
                {
                    return;
                }
                ((GeographicRegionData)currentReg.Data).MyVegetation = vegetation;
                ((GeographicRegionData)currentReg.Data).VegFeatureId = idForThisVegFeature;
                currentRunLength++;
                numHillRegs--;

                float restartChance = 0.5f;
                if (currentRunLength > maxRunLength)
                {
                    currentReg = null;
                }
                else if (currentRunLength >= minRunLength && mPatchworkRegions.RNG.RandomBool(restartChance))
                {
                    currentReg = null;
                }
                else
                {
                    currentReg = PickRandomRegion(currentReg.Neighbours, startTerrainMask | GeographicRegionData.Terrain.Hills, avoidTouchingNonPlains);
                }
            }
        }

        /// <summary>
        /// Forest assignments are half the plains count plus one and a half times the chasm count,
        /// using integer math: 4 chasms give 6.
        /// </summary>
        private bool Nodeland_Veg(World world)
        {
            int numPlains = CountRegionsWithTerrain(GeographicRegionData.Terrain.Plains);
            int numForests = numPlains / 2;
            DrawForests(GeographicRegionData.Terrain.Plains, GeographicRegionData.Vegetation.Forest, numForests, 1, 5, false);
            int numChasms = CountRegionsWithTerrain(GeographicRegionData.Terrain.Chasm);
            numForests = numChasms * 3 / 2;
            DrawForests(GeographicRegionData.Terrain.Chasm, GeographicRegionData.Vegetation.Forest, numForests, 1, 5, false);
            return true;
        }

        /// <summary>
        /// Repeatedly merges the first same-terrain neighbour found into its region, restarting the
        /// scan after each merge. It stops when a full pass finds no two neighbouring regions with
        /// the same terrain, and then recomputes the edge regions.
        /// </summary>
        private void AgglomerateRegions()
        {
            bool change;
            do
            {
                change = false;
                foreach (SpreadingRegion reg in mPatchworkRegions.Regions)
                {
                    foreach (SpreadingRegion neigh in reg.Neighbours)
                    {
                        if (GetTerrain(reg) == GetTerrain(neigh))
                        {
                            reg.Absorb(neigh);
                            change = true;
                            break;
                        }
                    }
                    if (change)
                    {
                        break;
                    }
                }
            }
            while (change);
            mPatchworkRegions.CalculateEdgeRegions();
        }

        /// <summary>
        /// Changes the terrain in place, so reg.Data must already hold a GeographicRegionData.
        /// </summary>
        private void SetTerrain(SpreadingRegion reg, GeographicRegionData.Terrain terrain)
        {
            ((GeographicRegionData)reg.Data).MyTerrain = terrain;
        }

        private static GeographicRegionData.Terrain GetTerrain(SpreadingRegion reg)
        {
            return ((GeographicRegionData)reg.Data).MyTerrain;
        }

        private static GeographicRegionData.Vegetation GetVegetation(SpreadingRegion reg)
        {
            return ((GeographicRegionData)reg.Data).MyVegetation;
        }

        /// <summary>
        /// Region count for blob growth, based on world area: a 100 by 100 world gives 10 + 10000 /
        /// 50 = 210.
        /// </summary>
        private static int DetermineNumRegions(World world)
        {
            int type = 0;
            if (type == 0)
            {
                int extraN = 50;
                return 10 + ((world.Width * world.Height) / extraN);
            }
            return Math.Max(world.Width, world.Height) / 3;
        }

        /// <summary>
        /// Transparent black until the first stage has created the region system.
        /// </summary>
        public override Jalromex.Core.ColorF GetBuildInfoColour(int x, int y)
        {
            if (mPatchworkRegions != null)
            {
                return mPatchworkRegions.GetTileColour(x, y);
            }
            return new Jalromex.Core.ColorF(0,0,0,0);
        }

        /// <summary>
        /// Appends the enum name of the current stage, such as NodeLand:GrowBaseRegions.
        /// </summary>
        public override string GetName()
        {
            return "NodeLand:" + mCurrentState;
        }

        /// <summary>
        /// Adds min(iteration count, maxIter) times heightScalar to each internal tile of the
        /// region: a count of 12 with cap 8 and scalar 0.3 adds 2.4. A cap of zero or less adds
        /// nothing.
        /// </summary>
        private static void MakeHeightFromIterCounts(World world, float heightScalar, SpreadingRegion region, float maxIter)
        {
            if(maxIter > 0)
            {
                foreach (Vector2i pos in region.InternalTiles)
                {
                    float iter = region.System.GetIterCountAtTile(pos);
                    float minVal = Math.Min(iter, maxIter);
                    float height  = minVal * heightScalar;
                    world.Terrain.TerrainTile(pos).Height += height;//Add means ones with no ramp don't get height.
                }
            }
        }

        /// <summary>
        /// Collects the ids of water regions and builds a region-system mask from them, passing
        /// false as the flag.
        /// </summary>
        private bool[,] BuildMaskFromWater(List<SpreadingRegion> regions)
        {
            List<int> waterIds = new List<int>();
            foreach (SpreadingRegion reg in regions)
            {
                GeographicRegionData.Terrain terrain = GetTerrain(reg);
                if (terrain == GeographicRegionData.Terrain.Water)
                {
                    waterIds.Add(reg.Id);
                }
            }
            bool[,] mask = mPatchworkRegions.BuildMaskFromRegions(waterIds, false);
            return mask;
        }

        /// <summary>
        /// Grows one iteration at a time, up to the given number of iterations or until growth
        /// finishes, and adds slope to every tile inside any region after each one. Tiles reached
        /// earlier therefore gather more height: over 5 iterations at 0.1, a tile inside from the
        /// start gains 0.5. Returns whether growth has finished, so the caller can call again.
        /// </summary>
        private bool GrowAndIncreaseHeightMap(World world, SpreadingRegionSystem regionSystem, int iterations, float slope)
        {
            for (int i = 0; i < iterations && !regionSystem.GrowthFinished; i++)
            {
                regionSystem.Grow(1);
                foreach (SpreadingRegion reg in regionSystem.Regions)
                {
                    foreach (Vector2i pos in reg.InternalTiles)
                    {
                        world.Terrain.TerrainTile(pos).Height += slope;
                    }
                }
            }
            return regionSystem.GrowthFinished;
        }
    }
}
