using System;
using System.Collections.Generic;
using Jalromex.Maths;
using Jalromex.Core;
using Jalromex.World;
using Jalromex.Audio;

namespace Proteus.World
{
	// a group of creatures generated from one spawn point
    // world object because they need to react to the player
    public class CritterGroup : WorldObject
    {
        //--- statics ---//
        private static SoundBank[] mSoundBankBank = new SoundBank[4];
		public const float DefaultPlayerDetectionRange = 1.2f;
		
		//--- struct definitions ---//
		public struct ThreatInfo
        {
            public Vector3f Position;
			public float Distance;
			public bool Player;
			public bool Moving;
			public bool Standing;
			public bool InTriggerRange;
			
			internal void Reset()
			{
				InTriggerRange = false;
			}
			internal void Set(Vector3f pos, float dist, bool player, bool moving, bool standing)
			{
				Position = pos;
				Distance = dist;
				Player = player;
				Moving = moving;
				Standing = standing;
				InTriggerRange = true;
			}
        }
		
		//--- in-game-code variables not dependent on world factory saves ---//
        
		int mGlobalId;
		public int GlobalId {
			get { return mGlobalId; }
			set { mGlobalId = value; }
		}
		
		bool mGetsScaredByOtherCreatures;
		public bool GetsScaredByOtherCreatures {
			get { return mGetsScaredByOtherCreatures; }
			set { mGetsScaredByOtherCreatures = value; }
		}
		
        ThreatInfo mThreat = new ThreatInfo();
		public ThreatInfo Threat { get { return mThreat; } }
		
		bool mSpawning = false;
		float mPlayerDetectionRange = DefaultPlayerDetectionRange;
		public float PlayerDetectionRange {
			get { return mPlayerDetectionRange; }
			set { mPlayerDetectionRange = value; }
		}
		
		//--- saved variables ---//
		
		WDBI_CritterGroup mInitData;
		public WDBI_CritterGroup InitData { get { return mInitData; } }
		
        List<Critter> mCritters;
        internal List<Critter> Critters { get { return mCritters; } }
		
		Vector3f mNestPos;
		public Vector3f NestPos { get { return mNestPos; } }
		internal void SetNestPos(Vector3f pos) { mNestPos = pos; }
		Tree mNestTree;
		public Tree NestTree { get { return mNestTree; } }
		internal void SetNestObject(Tree homeTree)
		{
			mNestTree = homeTree;
			mNestPos = mNestTree.GetHiddenPosition();
		}
		
		Vector2f mWanderDir;
		public Vector2f WanderDir { get { return mWanderDir; } set { mWanderDir = value; } }
		
		GameWorldRegion mHomeRegion;
		public GameWorldRegion HomeRegion { get { return mHomeRegion; } set { mHomeRegion = value; } }
		
		public bool RequestNewPosition { get; set; }
		
		const int mMaxLoops = 5;
		List<string> mSong;
        int mCurrentNoteIndex = 0;
        int mTimesLooped;
        public bool HasSong;
        SoundBank mSoundBank;
        int mNextId = 0;
        float mGroupRadius = 0f; // updated here
		
		bool mInUpdateRange = true;
		
        // collision info
        MapTile mLastCollisionUpdateTile;
        List<WorldObject> mCollidables;
		
		float mAlarmLevel;
		float mAlarmDecSpeed = 1f;
		
		float mTimeSinceLastInActiveArea;
		
		
		MapTile mLastValidTile;
		
		public CritterGroup(string typename, Vector3f pos, GameWorld world)
            : base(typename, pos, world)
        {
            System.Console.WriteLine("Spawning " + typename + " at " + pos.ToString() + " (world = " + world.WorldInitData.WorldSeed + ")");
            
			// find the home region
			mHomeRegion = World.GetTile(pos).Region;
			
			mInitData = (WDBI_CritterGroup)world.WorldDatabase.GetItem(typename);
			mInitData.CollisionRadius = 0f; // disabled
            InitCommon(mInitData);
            
			SetNestPos(Position);
			
			MakeCritters();
            
			mWanderDir = world.RNG.RandomVec2fDir();
        }
		public void InitSong()
		{
			// get the song info
			string filePrefix;
			string[] soundCodes;
			int type = mInitData.SongType;
			switch(type)
			{
				case 0:
				default://-----
					soundCodes = new string[11] { "a", "b", "d", "e", "f", "g", "h", "i", "j", "k", "l" };
					filePrefix = "Resources/Audio/animals2/orn_";
				break;
				
				case 1://-----
					soundCodes = new string[17] { "1a", "1b", "1c", "1d", "2a", "2b", "2c", "3a", "3b", "3c", "5a", "5b", "5c", "6a", "6c", "7a", "7b" };
					filePrefix = "Resources/Audio/animals/animal";
				break;
				
				case 2://-----
					soundCodes = new string[7] { "1", "2", "3", "4", "5", "6", "7" };
					filePrefix = "Resources/Audio/rock";
				break;
				
				case 3://-----
					soundCodes = new string[5] { "1", "2", "3", "4", "5" };
					filePrefix = "Resources/Audio/metal animal/metal_finger";
				break;
			}
			
			// preload the sounds
			MakeSong(filePrefix, soundCodes, type);
			
			// reset the loop counter
			mTimesLooped = 0;
		}
        private void MakeSong(string filePrefix, string[] soundCodes, int soundbankIndex)
        {
            // lazily get the correct sound bank
            if (mSoundBankBank[soundbankIndex] == null)
                mSoundBankBank[soundbankIndex] = CreateSoundbank(filePrefix, soundCodes);

            mSoundBank = mSoundBankBank[soundbankIndex];

            // make up a random song
            mSong = new List<string>();
            // Random.Next excludes the upper bound, so a song starts with 5 to 8 notes before
            // phrasing.
            for (int i = 0, count = World.RNG.Next(5, 9); i < count; ++i)
            {
                string code = soundCodes[World.RNG.Next(soundCodes.Length)];
                mSong.Add(code);
            }

            PhrasifySong();
        }
        private void PhrasifySong()
        {
            // modify the phrases a little to make it more song-like
            int midIndex = (mSong.Count/4)*3;
            List<string> newPhrase = mSong.GetRange(0, midIndex);
            // The loop starts at 1 and stops below 4, so it inserts exactly three copies, always
            // at the same index, ahead of the untouched tail.
            for (int i = 1, count = 4; i < count; ++i)
                mSong.InsertRange(midIndex, newPhrase);
        }
        private SoundBank CreateSoundbank(string filePrefix, string[] soundCodes)
        {
            // create a soundbank from the files given
            SoundBank sb = new SoundBank(20, "critters", World.AudioManager.SoundManager);
            for (int i = 0, count = soundCodes.Length; i < count; ++i)
                sb.AddSound(filePrefix + soundCodes[i] + ".ogg", soundCodes[i]);
            sb.Load();

            return sb;
        }
        public void PlayNextSongNote(float volume)
        {
            string code = ClaimSongNote();
            // no code = muted / sleeping
            if (code != string.Empty)
            {
                // Song type 3 is played on a 0..100 scale while the others use 0..255, so the same
                // volume argument plays type 3 quieter.
                mSoundBank.PlaySound(code, (int)(volume * (mInitData.SongType == 3 ? 100 : 255)));

                // look for loop
                if (mTimesLooped >= mMaxLoops)
                    InitSong();
            }
        }
        public string ClaimSongNote()
        {
            // This relies on the song already existing. Update creates it lazily only when HasSong
            // is set, so callers must not claim notes before that.
            string code = mSong[mCurrentNoteIndex];

            // onto the next
            mCurrentNoteIndex++;

            // loop recording
            if (mCurrentNoteIndex >= mSong.Count)
            {
                mCurrentNoteIndex = 0;
                mTimesLooped++;
            }

            return code;
        }
        private void MakeCritters()
        {
            mCritters = new List<Critter>();
            // The upper bound is exclusive, so the group gets Min to Max-1 critters. If Min equals
            // Max, it gets exactly Min critters.
            for (int loop = 0, count = World.RNG.Next(mInitData.Min, mInitData.Max); loop < count; ++loop)
			{
                SpawnCritter();
			}
			
			// After spawning in a half-unit jitter around the nest, the group makes 100 random
			// nudges of a quarter of the separation (0.0625). Each nudge moves a critter that
			// isn't touching another toward the group position, tightening the cluster.
			PackPositions(0.25f, 100);
        }

        private void SpawnCritter()
        {
            // pick a random free spot
            Vector3f pos = FindFreePos();

            SpawnCritter(pos);
        }
        public void SpawnCritter(Vector3f pos)
        {
            // make a critter
            System.Type type = System.Type.GetType(mInitData.CritterClass);
            // CritterClass must name a type that Type.GetType can resolve and that has a
            // constructor with exactly this argument order. Otherwise creation fails at runtime.
            Critter c = (Critter)Activator.CreateInstance(type, this, mNextId, mInitData.CritterSubInfo, mInitData.CritterClass, pos, World);
            
			// extra inits from the init data
            c.ColorName = mInitData.ColorName;
            c.IgnoreLighting = mInitData.IgnoreLighting;

            // add it
            mCritters.Add(c);

            // for identification of critters on comms
            ++mNextId;
        }
        private void PackPositions(float seperation, int numIterations)
        {
            for (int loop = 0; loop < numIterations; ++loop)
            {
                // pick a random creature and have it adjust its position to be
                // further away from the centre, if it isn't already touching another one
                int i = World.RNG.Next(mCritters.Count);
                Critter c = mCritters[i];

                if (!IsTouchingAnyOther(c, seperation))
                {
                    Vector3f newPos = Position - mCritters[i].Position;
					newPos.Z = 0f;
                    // This skips critters already within 0.1 horizontal units of the centre, so
                    // Normalize never sees a near-zero vector.
                    if (newPos.LengthSquared > 0.01)
                    {
                        newPos.Normalize();
                        c.Position += newPos * (seperation * 0.25f);

                        // stick it onto the ground again
                        c.SetPosOnTerrain(c.Position.X, c.Position.Y);
                    }
                }
            }
        }
        private bool IsTouchingAnyOther(Critter c, float seperation)
        {
            // see if this critter is touching any other
            for (int loop = 0, count = mCritters.Count; loop < count; ++loop)
            {
                Critter oc = mCritters[loop];

                // Critters are compared by LocalId rather than by reference. Ids come from
                // mNextId, so they are unique within the group.
                if (oc.LocalId != c.LocalId)
                {
                    Vector3f p = oc.Position - c.Position;
					
					float length = p.Length;
					// The distance here is full 3D, unlike the horizontal push in PackPositions.
					if(length < seperation)
						return true;
                }
            }

            return false;
        }

        private Vector3f FindFreePos()
        {
			MapTile tile = World.GetTile(Position);
			if(tile != null)
			{
				// skew the region
				float skewSize = 0.5f;
				float dx = World.RNG.RandomInRange(-skewSize, skewSize);
				float dy = World.RNG.RandomInRange(-skewSize, skewSize);
				
				Vector3f pos = Position;
				pos.X += dx;
				pos.Y += dy;
				
				// get the height again
				pos.Z = World.GetTerrainHeight(pos.X, pos.Y);
				
				// all good:
				return pos;
			}
			
			// no tile here, just go with the centre of the nest at least
            return Position;
        }


        public void BroadcastMessageFrom(Critter sender, String msg)
        {
            for (int loop = 0, count = mCritters.Count; loop < count; ++loop)
            {
                Critter c = mCritters[loop];
                if (c.LocalId != sender.LocalId)
                    SendMessageFrom(sender, c, msg);
            }
        }
        internal override void Update(float time)
        {
			// Hidden seasons skip everything, including the activity timer, alarm decay and song
			// start.
			if(mInitData.HideInSeasons[World.CurrentSeason])
				return;
			
			// if we are in the active area, reset the activity timer
			mTimeSinceLastInActiveArea += time;
			Vector3f d = World.Player.Position - Position;
			// The test uses a square (per-axis) range on the XY plane, one tile wider than the
			// creature local area's outer radius.
			if( d.XY.InSquareRange((float)(RealtimeObjectManager.mCreatureLocalAreaOuterRad + 1)) )
				mTimeSinceLastInActiveArea = 0f;
			else
				mTimeSinceLastInActiveArea += 0f;
			
			// start the song
			if(HasSong && mSong == null)
				InitSong();
			
			// alarms go down over time
			Utils.StepTowards(ref mAlarmLevel, 0f, 0f, mAlarmDecSpeed, time);
			
			// only update this if we are in a near the player
			mInUpdateRange = World.Player.Position.GetManhattanDistanceTo(Position) < 40f;
			
			if(!mInUpdateRange)
				return;
			
			// always update self
            base.Update(time);
            
			// update wander state first (produces the seek vector and random wander vector)
			UpdateWander(time);
			
			// update threat - always run
            UpdateThreat();

            // collision detection on critters - calling this every time will keep the data fresh
            // but probably not a very high priority
            if(mCritters[0].AvoidCollisions)
                GatherCollisionData();

            // update critters
            for (int loop = 0; loop < mCritters.Count; ++loop)
			{
                mCritters[loop].UpdateGraphics(time);
                mCritters[loop].Update(time);
			}
			
            // update group position from its members - cheap
            UpdateGroupPos();
            
            // look for stuck-in-bog critters
			if(RequestNewPosition)
			{
				MapTile currentTile = World.GetTile(Position);
				if(currentTile != null)
				{
					GameWorldRegion region = currentTile.Region;
					List<MapTile> tilesSortedByDistance = region.GetValidTilesForAnimal(mInitData);
					
					// pick a good random one
					MapTile newTile = World.RNG.PickFromList(tilesSortedByDistance, false);
					if(newTile != null)
					{
						SetGroupPos(newTile.GetCentrePosXY());
					}
				}
				
				RequestNewPosition = false; // make sure this doesn't run too much
			}
			
			if(mSpawning)
				SpawnCritter();
        }
        private void UpdateGroupPos()
        {
            Vector3f p, gp;

            // calculate the overall position of the group first
            gp = new Vector3f();
            for (int loop = 0; loop < mCritters.Count; ++loop)
                gp += mCritters[loop].Position;
            // The average divides by the critter count, so an empty group would produce NaN
            // positions.
            gp /= mCritters.Count;
            Position = gp;

            // set the boundary
            float maxDist2 = 0f;
            for (int loop = 0; loop < mCritters.Count; ++loop)
            {
                p = mCritters[loop].Position - gp;
                float dist2 = p.XY.LengthSquared;
                if (dist2 > maxDist2)
                    maxDist2 = dist2;
            }
            // The radius is the horizontal distance to the farthest member. GatherCollisionData
            // uses it as the query radius.
            mGroupRadius = (float)Math.Sqrt(maxDist2);
        }
        private void GatherCollisionData()
        {
            // don't find collisions too often
            MapTile tile = World.GetTile(Position);
			if(tile != null)
			{
				// Collision data is refreshed only when the group centre enters a new tile, or
				// when nothing has been gathered yet. A null query result keeps the old list.
				if (mCollidables == null || mLastCollisionUpdateTile != tile)
				{
					// refresh it
					List<WorldObject> localCollidables = World.RequestCollisionObjects(Position, mGroupRadius);
					if (localCollidables != null)
					{
						// update
						mCollidables = localCollidables;
						mLastCollisionUpdateTile = tile;
					}
				}
			}
        }

        private void UpdateWander(float time)
        {
			UpdateWander2(time, Position, ref mLastValidTile, ref mWanderDir, 5f, 10f);
        }
		
		public void UpdateWander2(float time, Vector3f pos, ref MapTile lastValidTile, ref Vector2f wanderVec, float minAttractHomeDist, float maxAttractHomeDist)
		{
            // we will be seeking into good terrain, and trying to return home, and wandering randomly
			float wanderAmount = 1f;
			
            Vector2f outVec = wanderVec + World.RNG.RandomVec2fDir() * (wanderAmount * time);

            // attract force to the nest
            Vector2f toNest = (NestPos - pos).XY;
			if(!toNest.IsZero())
			{
                float dist = toNest.Normalize();
                // The nest pull scales from 0 at 5 units to full strength at 10 units and is
                // clamped. Example: a group 7.5 units from the nest gets half a unit of pull
                // toward it.
                float attractScale = Utils.Lerp(dist, minAttractHomeDist, maxAttractHomeDist, 0f, 1f, true);
                outVec += toNest * attractScale;
            }

            // attract force to nice terrain
            bool offMap;
			Vector2f seekGoodTerrainForce = GetSeekGoodTerrainForce(pos, ref lastValidTile, out offMap);
			// Off the map, or stuck with no good neighbours, the wander and nest forces are
			// dropped, so only the terrain return force steers.
			if(offMap)
			{
				outVec = Vector2f.Zero;
			}
            outVec += seekGoodTerrainForce;

            // update the outvec
            if (!outVec.IsZero())
            {
                wanderVec = outVec;
                wanderVec.Normalize();
            }
		}
		
		public Vector2f GetSeekGoodTerrainForce(Vector3f currentPos, ref MapTile lastValidTile, out bool offMap)
		{
			 // heuristic: based on number of good neighbours
			offMap = false;
			Vector2f out2 = new Vector2f();
            MapTile tile = World.GetTile(currentPos);
			if(tile != null)
			{
				// figure out the direction to the last one, and set it as the last one
				MapTile lastValidTile2 = lastValidTile;
				// The current tile is recorded as last valid even when its score is zero. The
				// previous value is kept in lastValidTile2 for the fallback.
				lastValidTile = tile;
				
                if (mInitData.GetPlacementScore(tile) == 0f)
                {
                    List<MapTile> neighbours = tile.GetNeighbours(true);
                    foreach (MapTile nt in neighbours)
                    {
                        if (mInitData.GetPlacementScore(nt) > 0)
                        {
                            out2 += (Vector2f)(nt.Pos - tile.Pos);
                        }
                    }
					
					// The sum of offsets to scoring neighbours is averaged over all neighbours, so
					// fewer good neighbours give a weaker push.
					out2 /= neighbours.Count;
					
					if(out2.IsZero() && lastValidTile2 != null)
					{
						Vector3f dir = lastValidTile2.GetCentrePos() - currentPos;
						out2 = dir.XY;
						if(!out2.IsZero())
							out2.Normalize();
						offMap = true;
					}
                }
            }
			else
			{
				if(lastValidTile != null)
				{
					out2 = (lastValidTile.GetCentrePos() - currentPos).XY;
					if(!out2.IsZero())
						out2.Normalize();
				}
				offMap = true;
			}

            return out2;
		}
		
        public override void Draw() 
        {
			if(mInitData.HideInSeasons[World.CurrentSeason])
				return;
			
			if(!mInUpdateRange)
				return;

            base.Draw();

            for (int loop = 0, count = mCritters.Count; loop < count; ++loop)
                mCritters[loop].Draw();
        }


        private void UpdateThreat()
        {
			mThreat.Reset();
			
			// other animals
			Vector3f creaturePos = Vector3f.Zero;
			bool aCreatureIsScared = false;
			if(GetsScaredByOtherCreatures)
				aCreatureIsScared = World.EventPinboard.ListenForEvent(out creaturePos, Position, PlayerDetectionRange, EventPinboard.EvType.Scary, true, GlobalId);
			
			
            PlayerObject player = World.Player;
			Vector3f playerPos = player.Position;
			Vector3f d = Position - playerPos;
			float distanceToPlayer = d.Length;
			
            // player found
            bool isInRange = !World.Player.AnimalStealthMode && (distanceToPlayer < mPlayerDetectionRange);
			
            if (isInRange)
            {
                float speed = player.VelXY.Length;
                // A player counts as moving above a horizontal speed of 0.1. A player in range
                // takes priority over scared creatures, and stealth mode hides the player
                // completely.
                mThreat.Set(playerPos, distanceToPlayer, true, speed > 0.1f, player.IsStanding());
				return;
            }
			
			// other animals
			if(aCreatureIsScared)
			{
				// A scared creature is recorded as a moving, standing non-player threat.
				mThreat.Set(creaturePos, (Position - creaturePos).Length, false, true, true);
			}
        }
        
		
		internal Critter GetNext(int fromId)
        {
            // This wraps to the first critter after the last one. An empty list would divide by
            // zero.
            int nid = (fromId + 1) % (mCritters.Count);
            return mCritters[nid];
        }
        internal void SendMessageFrom(Critter fromCritter, Critter otherCritter, string message)
        {
            otherCritter.RecieveMessageFrom(fromCritter, message);
        }

		public void SetGroupPos(Vector2f newPos)
		{
			Vector2f offset = newPos - Position.XY;
			Position = new Vector3f( newPos.X, newPos.Y, World.GetTerrainHeight(newPos.X, newPos.Y) );
			
			// adjust all critters
			float heightAboveGround;
			foreach(Critter c in mCritters)
			{
				// height fix
				heightAboveGround = c.Position.Z;
				// This shifts each critter by the group offset and adds the terrain height change,
				// keeping its relative height. Example: Z 3 moving from ground 2 to ground 5
				// becomes 6.
				Vector3f target = new Vector3f(c.Position.XY + offset);
				float dh = World.GetTerrainHeight(target.X, target.Y) - World.GetTerrainHeight(c.Position.X, c.Position.Y);
				target.Z = heightAboveGround + dh;
				
				// position
				c.Position = target;
			}
		}
		
		public Vector3f GetSeparationForce(int critterId, float innerRad, float outerRad)
		{
			Vector3f p = Critters[critterId].Position;
			
			// separation
			Vector3f o = Vector3f.Zero;
			int count = Critters.Count;
			for(int a = 0; a < count; ++a)
			{
				if(a != critterId)
				{
					Vector3f diff = p - Critters[a].Position;
					float dlen = diff.Length;
					if(dlen > 0f) // always inverted
					{
						// Separation is 1 at or inside innerRad, fading to 0 at outerRad, and
						// points away from each neighbour. Coincident critters are skipped to
						// avoid dividing by zero.
						float f = Utils.Lerp(dlen, innerRad, outerRad, 1f, 0f, true);
						diff *= (f / dlen);
						o += diff;
					}
				}
			}
			
			return o;
		}
		
		internal Vector3f GetAttractForce(int critterId, float innerRad, float outerRad)
		{
			return GetAttractForce(critterId, innerRad, outerRad, Position);
		}
		internal Vector3f GetAttractForce(int critterId, float innerRad, float outerRad, Vector3f targetPos)
		{
			// seek
			Vector3f diff = targetPos - Critters[critterId].Position;
			float dlen = diff.Length;
			if(dlen > 0f)
			{
				// The attraction is 0 inside innerRad and grows to a unit-length pull at outerRad
				// and beyond.
				float f = Utils.Lerp(dlen, innerRad, outerRad, 0f, 1f, true);
				diff *= (f / dlen);
			}
			
			return diff;
		}
		
		internal Vector3f GetSwirlForce(int critterId, Vector3f targetPos, Vector3f upVector)
		{
			// seek
			Vector3f diff = targetPos - Critters[critterId].Position;
            float len2 = diff.LengthSquared;
            if (len2 > 0f)
            {
                Vector3f diff2 = diff.CrossProduct(upVector);
                diff2.Normalize();
                return diff2;
            }

			return Vector3f.Zero;
		}
		
		internal Vector3f GetRepulsionForce(int critterId, float innerRad, float outerRad, Vector3f targetPos)
		{
			// just seek negatively for now
			Vector3f diff = targetPos - Critters[critterId].Position;
			float dlen = diff.Length;
			if(dlen > 0f)
			{
				// This is a mirror of attraction: a full unit push away inside innerRad, fading to
				// none at outerRad.
				float f = Utils.Lerp(dlen, innerRad, outerRad, -1f, 0f, true);
				diff *= (f / dlen);
			}
			
			return diff;
		}
		
		public override void OnSeasonChange()
		{
			// reset alarm
			mAlarmLevel = 0f;
			
			// reset critters
			for(int a = 0, count = mCritters.Count; a < count; ++a)
				mCritters[a].OnSeasonChange();
			
			base.OnSeasonChange();
		}
		
		internal Vector3f ModifyToAvoidCollision(Vector3f pos, float timeStep, Vector3f vel, WorldObject exception = null)
		{
			// return small vector nudge
			if (mCollidables == null || mCollidables.Count == 0)
				return Vector3f.Zero;

			Vector3f avoidCollisionVector = new Vector3f();

			// var the predicted point
			// problem: this will break if collision checking is done at a low fps
			// (such as, in this case, it is at present)
			Vector3f predicted = pos + vel*timeStep;

			// need to be able to migrate away from stuff at the start
			const float heightMargin = 0.1f;

			// influence based on speed
			float speed = vel.Length;

			// pay brief attention to the other prey animals
			for (int loop = 0, count = mCollidables.Count; loop < count; ++loop)
			{
				WorldObject w = mCollidables[loop];

				// exception: the player if he's holding us
				if (exception != null && (w.Position.GetManhattanDistanceTo(exception.Position) < 0.05f))
					continue;

                // ignore this one if we're doing the complex double circle thing
                if (w.DoubleCircleSeparation > 0f)
                    continue;

				Vector3f dist = predicted - w.Position;
				// Only obstacles whose top (plus 0.1) is above the predicted point count, so
				// anything the critter is well above is ignored.
				if (dist.Z < (w.Height + heightMargin))
				{
					dist.Z = 0;
					float horizontalDist = dist.Length;
					if (horizontalDist > 0)
					{
                        dist /= horizontalDist;

                        float atDist = 0.1f; // at this distance we will gradually turn either way
                        float minAvoidDist = 0.5f; // this is minimum dist we'll be avoiding from
                        // Repulsion is 0 when the gap beyond the obstacle radius is 0.5 or more,
                        // rises to 1 at 0.1, and is squared. Example: a gap of 0.3 gives 0.5, and
                        // squaring makes it 0.25.
                        float rep = Utils.Lerp(horizontalDist - w.CollisionRadius, minAvoidDist, atDist, 0, 1, true);
                        rep *= rep;

                        avoidCollisionVector += dist * rep * speed;

                        // perpendicular turn force
                        Vector3f turnVec = dist.CrossProduct(Vector3f.UnitZ);
                        // Sign picks the side the velocity already leans toward. A head-on
                        // velocity gives 0, so no turn is applied.
                        float leftOrRight = Math.Sign(vel.DotProduct(turnVec));
                        avoidCollisionVector += turnVec * rep * speed * leftOrRight;
					}
				}
			}

			return avoidCollisionVector;
		}

		
		public float AlarmLevel { get { return mAlarmLevel; } set { mAlarmLevel = value; } }
		public float AlarmDecSpeed { get { return mAlarmDecSpeed; } set { mAlarmDecSpeed = value; } }
		 
		internal void AddAlarm(float inc)
		{
			mAlarmLevel += inc;
		}
		
		public float TimeSinceLastInActiveArea { get { return mTimeSinceLastInActiveArea; } }
		
		internal void ChangeGroupPosition(Vector3f targetPos)
		{
			// make sure its correct on the terrain
			targetPos.Z = World.GetTerrainHeight(targetPos.X, targetPos.Y) + (Position.Z - World.GetTerrainHeight(Position.X, Position.Y));

			// shift the group
			Vector3f diff = targetPos - Position;
			Position = targetPos;


			// and all of its critters
			for(int a = 0, acount = mCritters.Count; a < acount; ++a)
			{
				Vector3f cpos = mCritters[a].Position; // note: all on the stack, so contiguous memory
				// Each critter's height above ground is measured before the move and reapplied
				// after snapping to the new terrain.
				float heightAboveGround = World.GetHeightAboveGround(cpos);
				
				// where the new critter position would be
				Vector3f newPos = cpos + diff;
				
				
				// stick on terrain
				World.SetZToTerrain(ref newPos);
				newPos.Z += heightAboveGround;

				// hardcode it into the creature position
				mCritters[a].Position = newPos;
			}
            UpdateGroupPos();

			// Moving the group counts as being in the active area, so it is not immediately
			// relocated again.
			mTimeSinceLastInActiveArea = 0f;
		}

		internal bool TryMoveToSuitableNewPosition(List<Proteus.World.MapTile> tilesAtEdgeOfActiveArea)
		{
			// check for the right terrain, otherwise move it randomly
			const int maxTries = 50; // otherwise player might sit in the dark for a while
			// Picks tiles at random, up to 50 attempts, taking the first with a positive placement
			// score. The list is passed with the true flag to PickFromList, which may remove
			// picks, and that is why its count is rechecked.
			for (int a = 0; tilesAtEdgeOfActiveArea.Count > 0 && a < maxTries; ++a)
			{
				// try it out
				MapTile np = World.RNG.PickFromList(tilesAtEdgeOfActiveArea, true);
				
				// check placement score - only check for this guy for now
				{
					float placementScore = mInitData.GetPlacementScore(np);
                    bool placementOk = placementScore > 0;
					if (placementOk)
					{
						// lovely new spot we found
						Vector3f targetPos = np.GetFixedRandomPosOnTile(0.3f);

						// move it all there in one go
						ChangeGroupPosition(targetPos);

						// success
						return true;
					}
				}
			}

			// bad luck
			return false;
		}
		
		internal bool AllCreaturesAwake()
		{
			for(int a = 0, count = mCritters.Count; a < count; ++a)
			{
				if(!mCritters[a].IsAwake())
					return false;
			}
			
			return true;
		}
		
		internal void OnVignetteChange(VignetteManager.VigType vigType, bool start)
		{
			for(int a = 0, count = mCritters.Count; a < count; ++a)
			{
				mCritters[a].OnVignetteChange(vigType, start);
			}
		}
    }
}
