/*
 * Builds a debug tool that moves the player to a chosen creature group or interest location. The
 * constructor indexes every critter-group type that has live instances and every interest-node
 * type that has regions, keeping each type's name in a list parallel to the dictionary keys. Each
 * frame, Update draws the player's position, facing and current selection. The O key steps through
 * the active list and P teleports; holding Shift reverses O and makes P switch between creature
 * and location mode. Teleport and the display string index the active list, so the list for the
 * active mode must not be empty.
 */
using System;
using System.Collections.Generic;
using Jalromex.Debugging;
using SdlDotNet.Input;
using Proteus;
using Proteus.Game;
using Jalromex.Core;
using Jalromex.Maths;
using System.Drawing;

namespace Proteus.World
{
    class DebugTeleporter
    {

        /// <summary>
        /// Position in mCreatureNames, used only while creature mode is on.
        /// </summary>
        int mCurrentCreatureIndex = 0;
        int mCurrentLocationIndex = 0;
        /// <summary>
        /// Chooses which list O and P act on; the constructor seeds it from
        /// GameWorldRegion.AnimalTestHack.
        /// </summary>
        bool mCreatureMode = false;
        Dictionary<string, List<CritterGroup>> mCreatures = new Dictionary<string, List<CritterGroup>>();
        // creature names are just dictionary keys, but it's more efficient to iterate over the list.
        List<string> mCreatureNames = new List<string>();  
        /// <summary>
        /// Keyed by the interest-node type's ToString(), with a matching entry added to
        /// mLocationNames in the same order.
        /// </summary>
        Dictionary<string, List<GameWorldRegion>> mLocations = new Dictionary<string, List<GameWorldRegion>>();
        List<string> mLocationNames = new List<string>(); 
        WwRandom rng = new WwRandom();

        public DebugTeleporter(GameWorld world)
        {
            mCreatureMode = GameWorldRegion.AnimalTestHack;
            // Only types with at least one instance in the object list are kept, so every stored
            // list has a target to pick.
            var existingCreatures = world.WorldDatabase.GetAll<WDBI_CritterGroup>();
            foreach (var item in existingCreatures)
            {
                var instances = FindInstances(item.Name, world);
                if (instances != null && instances.Count > 0)
                {
                    mCreatures.Add(item.Name, instances);
                    mCreatureNames.Add(item.Name);
                }
            }
            mCurrentCreatureIndex = 0;
            // Locations are collected per enum value, so a node type with no matching region never
            // appears in the cycle.
            foreach (var item in Utils.GetEnumValues<InterestNodeType>())
            {
                var regions = FindAllRegionsWithNode(item, world);
                if (regions != null && regions.Count > 0)
                {
                    mLocations.Add(item.ToString(), regions);
                    mLocationNames.Add(item.ToString());
                }
            }
            // Starts on the debug node type when it has regions; otherwise FindLocationIndex falls
            // back to the first entry.
            mCurrentLocationIndex = FindLocationIndex(InterestNodeSystem.DebugNodeType);
        }

        /// <summary>
        /// Matches by name rather than enum value, because the lists store names; returns 0 when
        /// nothing matches.
        /// </summary>
        private int FindLocationIndex(InterestNodeType interestNodeType)
        {
            for (int i = 0; i < mLocationNames.Count; i++)
            {
                if (mLocationNames[i] == interestNodeType.ToString())
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// Linear scan over every region; returns an empty list, never null, when none match.
        /// </summary>
        private List<GameWorldRegion> FindAllRegionsWithNode(InterestNodeType nodeType, GameWorld world)
        {
            List<GameWorldRegion> regions = new List<GameWorldRegion>();
            foreach (GameWorldRegion region in world.GameWorldRegions.Values)
            {
                if (region.InterestNodeType == nodeType)
                    regions.Add(region);
            }
            return regions;
        }

        /// <summary>
        /// Matches on CritterGroup.TypeName, so every group of the same database type is returned
        /// together.
        /// </summary>
        private List<CritterGroup> FindInstances(string name, GameWorld world)
        {
            List<CritterGroup> instances = new List<CritterGroup>();
            foreach (var item in world.ObjectManager.ObjectList)
            {
                if (item is CritterGroup)
                {
                    var critterItem = item as CritterGroup;
                    if (critterItem.TypeName == name)
                        instances.Add(critterItem);
                }
            }
            return instances;
        }

        internal string GetDisplayStr()
        {
            if (mCreatureMode)
                return "CRT " + mCreatureNames[mCurrentCreatureIndex];
            return "LOC " + mLocationNames[mCurrentLocationIndex];
        }

        /// <summary>
        /// Wraps from the first entry to the last: index 0 becomes -1, and adding Count gives Count
        /// - 1.
        /// </summary>
        internal void PreviousItem()
        {
            if (mCreatureMode)
            {
                mCurrentCreatureIndex--;
                if (mCurrentCreatureIndex < 0)
                    mCurrentCreatureIndex += mCreatureNames.Count;
            }
            else
            {
                mCurrentLocationIndex--;
                if (mCurrentLocationIndex < 0)
                    mCurrentLocationIndex += mLocationNames.Count;
            }
        }

        /// <summary>
        /// Wraps forward with modulo: with 5 names, index 4 becomes (4 + 1) % 5 = 0.
        /// </summary>
        internal void NextItem()
        {
            if (mCreatureMode)
                mCurrentCreatureIndex = (mCurrentCreatureIndex + 1) % mCreatureNames.Count;
            else
                mCurrentLocationIndex = (mCurrentLocationIndex + 1) % mLocationNames.Count;
        }

        internal CritterGroup PickTargetCreature()
        {
            // Chooses one random instance of the selected type, so repeated teleports can land at
            // different groups.
            var target = rng.PickFromList(mCreatures[mCreatureNames[mCurrentCreatureIndex]], false);
            return target;
        }

        private GameWorldRegion PickTargetLocation()
        {
            var target = rng.PickFromList(mLocations[mLocationNames[mCurrentLocationIndex]], false);
            return target;
        }

        internal void Update(Proteus.World.PlayerObject playerObject)
        {
            String displayStr = "pos = " + playerObject.Position + "f = " + playerObject.FacingAngle;
            displayStr = displayStr + "\n " + GetDisplayStr();

            // Drawn every frame while Update is called; the text has two lines, position and
            // facing, then the mode and selection.
            DebugText.DrawString(displayStr, new Vector2i(400, 40), Color.Wheat);
            
            if (ProteusGame.CheatKeyJustPressed(Key.O))
            {
                // Either Shift key reverses the meaning of O and P.
                if (ProteusGame.CheatKeyHeld(Key.LeftShift) || ProteusGame.CheatKeyHeld(Key.RightShift))
                {
                    PreviousItem();
                }
                else
                {
                    NextItem();
                }
            }
            if (ProteusGame.CheatKeyJustPressed(Key.P))
            {
                if (ProteusGame.CheatKeyHeld(Key.LeftShift) || ProteusGame.CheatKeyHeld(Key.RightShift))
                {
                    SwitchMode();
                }
                else
                {
                    Teleport(playerObject);
                }
            }
        }

        private void SwitchMode()
        {
            mCreatureMode = !mCreatureMode;
        }

        /// <summary>
        /// Places the player 3 units behind the target along the player's current ahead vector, so
        /// the target ends up in front of the player.
        /// </summary>
        private void Teleport(PlayerObject playerObject)
        {
            if (mCreatureMode)
            {
                var target = PickTargetCreature();
                playerObject.Position = target.Position - playerObject.AheadVec * 3.0f;
            }
            else
            {

                var target = PickTargetLocation();
                // Locations use the centre of the region's central tile as the target point.
                playerObject.Position = target.World.GetTile(target.CentralTile).GetCentrePos() - playerObject.AheadVec * 3.0f;
            }
        }
    }
}
