/*
 * Describes one signpost site on a map tile. Given a pathfinder and destination tiles, it stores
 * for each other town the first step of a road path from the sign, and then turns those steps into
 * unit pointer directions. The sign's own town is found from the first neighbouring tile that has
 * a town and is left out. SetDirections must run before GeneratePointerDirections, which reads the
 * targets it fills.
 */
using System;
using System.Collections.Generic;
using Proteus.World;
using Jalromex.AI;
using Jalromex.Maths;

namespace Proteus.World
{	
	public class SignpostLoc
	{
        public enum Type { Junction = 0, TownPerimeter = 1 };

        MapTile mCentre;
        public MapTile Centre
        {
            get { return mCentre; }
            set { mCentre = value; }
        }

        Dictionary<int, MapTile> mTargets;
        Type mType;
        public Type TypeOfSign
        {
            get { return mType; }
            set { mType = value; }
        }
        public SignpostLoc(Type type, MapTile centre)
        {
            mType = type;
            mCentre = centre;
        }

        internal void SetDirections(AstarManager<MapTile> pathfinder, List<MapTile> signpostDestinations)
        {
            int nbTownId = FindNeighbouringTownId();

            mTargets = new Dictionary<int, MapTile>();

            // A town is retried with later destination tiles whenever an earlier path fails or has
            // 5 tiles or fewer, because nothing is stored in those cases.
            foreach (var wp in signpostDestinations)
            {
                var destTownId = wp.Region.Town.Id;
                if (destTownId == nbTownId)
                    continue;
                if (!mTargets.ContainsKey(destTownId))
                {
                    var spec = new RoadFollowerPathSpec(mCentre, wp, nbTownId);
                    var path = pathfinder.FindPath(spec);
                    // path[1] is the tile after the sign, so the pointer follows the road's first
                    // step rather than aiming straight at the town.
                    if (path != null && path.Count > 5)
                        mTargets[destTownId] = path[1];
                }
            }
        }

        private int FindNeighbouringTownId()
        {
            // Returns -1 when no neighbouring tile has a town.
            var neighbs = mCentre.GetNeighbours(true);
            foreach (var nb in neighbs)
            {
                if (nb.Region.Town != null)
                    return nb.Region.Town.Id;
            }
            return -1;
        }

        /// <summary>
        /// Puts a townSign object on the centre tile with this location attached as its sign data.
        /// </summary>
        internal void MakeObject()
        {
            var signPost = new SignpostObjData(ObjData.Class.Major, "townSign", new Vector2f(0.5f, 0.5f), 0.0f);
            signPost.mSignData = this;
            mCentre.SetObject(signPost);
        }

        /// <summary>
        /// Maps each destination town id to the normalised vector from this tile's centre to the
        /// centre of that target step.
        /// </summary>
        internal Dictionary<int, Vector3f> GeneratePointerDirections()
        {
            var directions = new Dictionary<int, Vector3f>();
            var myPos = mCentre.GetCentrePos();
            foreach (var target in mTargets)
            {
                var dir = target.Value.GetCentrePos() - myPos;
                dir.Normalize();
                directions[target.Key] = dir;
            }
            return directions;
        }
    }

}
