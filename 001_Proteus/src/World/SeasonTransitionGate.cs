/*
 * Runs a gate on a randomly chosen host object that moves the player into the next season. Update
 * is the per-tick entry: it measures the player's XY distance to the host, drives two spark pools,
 * pulls the player inward, and scales time acceleration and audio by that distance. Once the
 * player reaches the inner radius, a countdown whitens the screen and then calls NextSeason.
 * PickNewHost must run before the gate can become active, and OnSeasonChange resets the per-season
 * counters. In winter no gate is shown; instead the player floats away and the game ends after set
 * game hours.
 */
using System;
using System.Collections.Generic;
using Jalromex.Maths;
using Jalromex;
using Jalromex.Core;
using Jalromex.Animationery;
using Jalromex.Drawing;
using Proteus.Game;
using Proteus.World;
using Tao.OpenGl;
using Jalromex.AI;
using Jalromex.Debugging;
using System.Drawing;

namespace Proteus.World
{
    public class SeasonTransitionGate
    {
        /// <summary>
        /// Ring radii indexed by mCurrentRing; they hold the same values as the three constants
        /// below, and UpdateSparks steps the index inward as the player closes in.
        /// </summary>
        public float[] mRingRadii = { 3.0f, 1.7f, 0.25f };
        /// <summary>
        /// Distance bands around the host in position units: acceleration and audio ramp from the
        /// outer radius, and inside the inner radius the player counts as having entered the gate.
        /// </summary>
        public const float mOuterRadius = 3.0f;
        public const float mMiddleRadius = 1.7f;
        public const float mInnerRadius = 0.25f;

        /// <summary>
        /// Time acceleration at the inner radius; Update ramps it from 1 at the outer radius, e.g.
        /// 50.5 halfway between the two.
        /// </summary>
        public const float maxTimeAccelFactor = 100;

        /// <summary>
        /// Seconds of countdown between first reaching the inner radius and NextSeason, also the
        /// span over which the whiteout fades in.
        /// </summary>
        const float kTransitionDelay = 7f;
        float mTransitionAudioTailOff;
        /// <summary>
        /// mTimeUntilActive starts at this value and PickNewHost sets it back to it; it is never
        /// counted down, only zeroed once the hour passes timeToActivate, so activation depends on
        /// time of day.
        /// </summary>
        const float INITIAL_TIME_UNTIL_SPAWN_NEAR_PLAYER = 67.5f;
        const float REGULAR_TIME_UNTIL_SPAWN_NEAR_PLAYER = 0;
        float mTimeUntilActive = INITIAL_TIME_UNTIL_SPAWN_NEAR_PLAYER;

        /// <summary>
        /// Bounds for the gap between clue spark spawns; the gap grows from 0.08 s toward 10 s as
        /// the effective nighttime factor goes from 0 to 1.
        /// </summary>
        const float kMinTimeBetweenSparkRushes = 0.08f;
        const float kMaxTimeBetweenSparkRushes = 10f;
        

        GameWorld mWorld;
        public float UserTimeInCurrentSeason { get; set; }
        public float HoursInCurrentSeason { get; set; }
        /// <summary>
        /// Ring-buffer cursor into mClueSpawnSparks, so the oldest clue spark is reused once the
        /// pool wraps.
        /// </summary>
        int mClueSparkCurrentSpawnIndex;
        WorldObject mCurrentHost;
        public WorldObject CurrentHost
        {
            get { return mCurrentHost; }
        }
        Animation mSparkAnim;

        /// <summary>
        /// Fixed pools filled once by InitClouds; markers orbit the host while the gate is active,
        /// and clue sparks rise from spawn points around it.
        /// </summary>
        List<Spark> mCircleMarkerSparks = new List<Spark>();
        List<Spark> mClueSpawnSparks = new List<Spark>();

        /// <summary>
        /// Counts up seconds since the last clue spark spawn and is zeroed after each spawn.
        /// </summary>
        float mTimeUntilNextClueSparkSpawn;
        /// <summary>
        /// Celestial hour past which an inactive gate with a host switches on.
        /// </summary>
        const float timeToActivate = 19.5f;

        List<WorldObject> mPossibleHosts = new List<WorldObject>();
        List<WorldObject> mClueObjects = new List<WorldObject>();
        /// <summary>
        /// Player's XY distance to the host, refreshed each Update while a host exists; it starts
        /// large so the player counts as far away before then.
        /// </summary>
        float mPlayerDist = 999f;
        /// <summary>
        /// Latched true on entering the inner radius and cleared only by OnSeasonChange, so
        /// stepping back out does not stop the countdown.
        /// </summary>
        bool mPlayerWasInGateZone;
        public int mCurrentRing;
        public bool mPlayedExitSound;
        const float mTransitionTailOffTime = 3;

        public SeasonTransitionGate(GameWorld world)
        {
            mWorld = world;
            // 8x8 sprite sheet; DrawBillboard picks cells in 8-pixel steps.
            mSparkAnim = Animation.FromInitData(new AnimInitData("spark", new Size(8, 8), 0, 0, 1, true));
        }

        int mCurrentIndex;
        int[] mSoundSequence = { 1, 5, 2, 3, 4, 5, 2, 6, 4, 5, 7, 4, 5, 8, 6, 7, 8, 5, 6, 7, 8,
                                 1, 2, 3, 5, 4, 7, 5, 6, 8, 6, 7, 8, 7, 4, 5}; 

        public void Draw()
        {
            DrawSparks();
        }

        /// <summary>
        /// Draws both pools as camera-facing billboards with additive blending and fog off. The
        /// batcher is flushed before and after so the blend change covers only these quads, and
        /// then the usual alpha blending and fog are restored.
        /// </summary>
        private void DrawSparks()
        {
            Batcher.Instance.Flush();
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE);
            Gl.glDisable(Gl.GL_FOG);
            
            // Billboard basis from the camera: right is perpendicular to the view direction and
            // world up, and up is perpendicular to both.
            var camDir = mWorld.TxRenderer.Camera.Target - mWorld.TxRenderer.Camera.Position;
            float camDist = camDir.Length;
            camDir.Normalize();

            var right = camDir.CrossProduct(Vector3f.UnitZ);
            right.Normalize();
            var up = right.CrossProduct(camDir);

            var col = MakeSparkColour();
            // Alpha scales with camera-to-target distance: 0.3 at the inner radius or closer, 0.7
            // at the outer radius or beyond.
            col.A *= Utils.Lerp(camDist, SeasonTransitionGate.mInnerRadius, SeasonTransitionGate.mOuterRadius, 0.3f, 0.7f, true);

            // Markers draw only while active, but clue sparks draw in any state so scattering
            // sparks stay visible; dormant sparks skip themselves.
            if (IsActive())
            {
                for (int i = 0; i < mCircleMarkerSparks.Count; ++i)
                {
                    int frame = mWorld.RNG.Next(0, 4);
                    int type = mWorld.RNG.Next(2, 2);

                    mCircleMarkerSparks[i].DrawBillboard(col, frame, type, mSparkAnim, up, right);
                }
            }

            for (int i = 0; i < mClueSpawnSparks.Count; ++i)
            {
                int frame = mWorld.RNG.Next(0, 4);
                int type = mWorld.RNG.Next(2, 2);

                mClueSpawnSparks[i].DrawBillboard(col, frame, type, mSparkAnim, up, right);
            }

            Batcher.Instance.Flush();

            Gl.glEnable(Gl.GL_FOG);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
        }

        private ColorF MakeSparkColour()
        {
            var sunCol = mWorld.ClutManager.GetColor("cel_sun");
            var moonCol = mWorld.ClutManager.GetColor("cel_moon");

            var hour = mWorld.CelestialSphere.CurrentHour;
            if (hour > 12)
                hour = 24 - hour;
            
            return moonCol;
        }

        /// <summary>
        /// One particle; markers start spawned, clue sparks start dormant until RespawnAtClue, and
        /// dormant sparks are skipped by update, draw and distance checks.
        /// </summary>
        private class Spark
        {
            public enum Type { CircleMarker = 0, Clue = 1 };
            Type mType;
            int mFramesAlive;
            float mSwirlFactor;
            Vector3f mVel;
            Vector3f mPosition;
            float mSize;
            float mSizeScale = 1.0f;
            float mTimeInCentralZone;
            bool mSpawned;

            public Spark(Type type)
            {
                mType = type;
                mSpawned = mType == Type.CircleMarker;
            }

            // If there might be other checks later I don't use an out float
            public float CheckAgainstPlayerPos(Vector3f playerPos)
            {
                // Returns the squared distance, or 999 for a dormant spark so it rarely becomes
                // the minimum. It also enlarges far sparks: squared distance 400 gives scale 2,
                // clamped to the range 1 to 3.
                if (mSpawned)
                {
                    float dist = (playerPos - mPosition).LengthSquared;
                    mSizeScale = Math.Max(1, Math.Min(3, dist * 0.005f));
                    return dist;
                }
                else
                {
                    mSizeScale = 1.0f;
                    return 999f;
                }
            }

            /// <summary>
            /// Advances one spark by one tick and returns true when the caller should respawn it.
            /// That happens for a marker that has lingered near the centre, or for a scattering
            /// clue spark that has risen high enough; clue sparks that reach the centre despawn
            /// themselves and return false.
            /// </summary>
            internal bool Update(float time, WorldObject currentHost, GameWorld world, float zoneRad, float waftPhase)
            {
                if (!mSpawned)
                    return false;

                ++mFramesAlive;
                float heightAboveGround = mPosition.Z - world.GetTerrainHeight(mPosition.X, mPosition.Y);

                // Points from the spark to the host, so adding it pulls the spark inward; a spark
                // sitting exactly on the host gets a random direction instead of a zero vector.
                var repulse = currentHost.Position - mPosition;
                var distFromCircleXY = repulse.XY.LengthSquared;
                var dist = repulse.LengthSquared;
                var zoneRadSq = zoneRad * zoneRad;

                if (dist > 0.0f)
                    repulse.Normalize();
                else
                    repulse = world.RNG.RandomVec3fDir();

                // Tangential push around the vertical axis, negated to set the spin direction. Its
                // strength is the spark's swirl factor plus 0 to 1 as the XY squared distance goes
                // from zoneRad² to 1.5 zoneRad², so sparks outside the ring circle faster.
                var swirl = repulse.CrossProduct(Vector3f.UnitZ) * (mSwirlFactor + Utils.Lerp(distFromCircleXY, zoneRadSq, zoneRadSq * 1.5f, 0, 1, true));
                swirl = -swirl;

                // Clue sparks scatter upward instead of being drawn in while the gate is inactive.
                bool scatter = mType == Type.Clue && !world.SeasonTransitionGate.IsActive();

                if (mType == Type.CircleMarker)
                {
                    Vector3f vel = repulse + swirl;
                    // Speed scales from 0.3 at normal sky acceleration to 1 at 30x, so markers
                    // hurry when time is sped up.
                    vel *= Utils.Lerp(world.SkyAndWeatherAcceleration, 1, 30f, 0.3f, 1, true);
                    mVel = vel;
                    mPosition += mVel * time;

                    var oldPos = mPosition;
                    WorldObject.PreventEntryToCircle(oldPos, ref mPosition, currentHost.Position, zoneRad);
                }
                else
                {
                    if (scatter)
                    {

                        // Heading comes from the sky pulse at this spark's waft phase times 360.
                        // Horizontal speed and climb rate both grow from 0.5 at 1 unit above
                        // ground to 5 at 5 units.
                        mVel.Direction = world.CelestialSphere.CalcPulseEffect(waftPhase, 1.0f) * 360f;
                        var amt = Utils.Lerp(heightAboveGround, 1, 5, 0.5f, 5, true);
                        mVel *= amt;
                        mVel.Z = amt;
                    }
                    else
                    {
                        Vector3f vel = repulse;
                        vel *= Utils.Lerp(world.SkyAndWeatherAcceleration, 1, 30f, 0.6f, 1, true);
                        // Half the old velocity is kept each tick, so clue sparks turn toward the
                        // host gradually.
                        mVel = mVel * 0.5f + vel * 0.5f;
                    }
                    mPosition += mVel * time;
                }

                if (scatter)
                {
                    // waftPhase runs from 0 to just under 1 across the pool, giving each spark its
                    // own ceiling between 5 and 6 units above ground.
                    if (heightAboveGround > 5.0f + waftPhase)
                    {
                        return true;
                    }
                }
                else
                {
                    // Inside 40% of the squared ring radius the size halves every tick, so the
                    // spark shrinks rapidly as it is drawn in.
                    if (distFromCircleXY < (zoneRadSq * 0.4f))
                    {
                        // Suck in
                        mSize *= 0.5f;
                    }

                    // Consumption needs more than 0.2 s spent near the centre in total and more
                    // than 5 frames alive, so a fresh respawn that lands near the centre is not
                    // taken at once.
                    if (dist < (zoneRadSq * 1.1f))
                    {
                        mTimeInCentralZone += time;
                        if ((mTimeInCentralZone > 0.20f) && (mFramesAlive > 5))
                        {
                            if (mType == Type.Clue)
                            {
                                Despawn();
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // A spark under 1 unit above the ground keeps the clearance it had before
                        // this tick's move, so low sparks follow the terrain instead of sinking
                        // into it.
                        var height = world.GetTerrainHeight(mPosition.X, mPosition.Y);
                        if (heightAboveGround < 1)
                        {
                            mPosition.Z = height + heightAboveGround;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// x and y select an 8x8 sheet cell; the drawn size is mSize times the distance scale
            /// set by CheckAgainstPlayerPos.
            /// </summary>
            internal void DrawBillboard(Jalromex.Core.ColorF color, int x, int y, Animation anim, Vector3f up, Vector3f right)
            {
                if (mSpawned)
                {
                    Rectangle src = new Rectangle(x * 8, y * 8, 8, 8);
                    SimpleBB.Draw(color, src, anim.TextureHandle, mPosition, mSize * mSizeScale, up, right);
                }
            }

            /// <summary>
            /// Places a clue spark 0.3 to 0.5 units from cluePos in a random upward direction and
            /// gives it the same outward speed; any other spark type throws.
            /// </summary>
            internal void RespawnAtClue(SeasonTransitionGate gate, Vector3f cluePos)
            {
                if (mType != Type.Clue)
                    throw new Exception("Wrong spark spawn type");

                RestartLifetime();

                mSize = 0.05f;
                mSwirlFactor = 0.01f;

                float mag = gate.mWorld.RNG.RandomInRange(0.3f, 0.5f);
                float vertMag = mag;
                var dir = gate.mWorld.RNG.RandomVec3fDir();
                if (dir.Z < 0)
                    dir.Z = -dir.Z;

                mVel = dir * vertMag;
                dir *= mag;
                dir = dir + cluePos;

                mPosition = dir;
            }

            /// <summary>
            /// Resets the counters that Update uses to decide when a spark is consumed.
            /// </summary>
            private void RestartLifetime()
            {
                mSpawned = true;
                mTimeInCentralZone = 0f;
                mFramesAlive = 0;
            }

            /// <summary>
            /// Sets a marker at a random XY offset sized by 1.5 ring radii around the host, 0.01 to
            /// 0.1235 above the terrain; CurrentHost must be set.
            /// </summary>
            public void RespawnOnCircle(SeasonTransitionGate gate, float zoneRad)
            {
                if (mType != Type.CircleMarker)
                    throw new Exception("Wrong spark spawn type");

                RestartLifetime();

                mSize = 0.05f;
                mSwirlFactor = 0.35f;

                // random positioning
                var pos = gate.mWorld.RNG.RandomVector2(zoneRad*1.5f).XYZ;
                mPosition = pos + gate.CurrentHost.Position;
                mPosition.Z = gate.mWorld.GetTerrainHeight(mPosition.X, mPosition.Y) + gate.mWorld.RNG.RandomInRange(0.01f, 0.1235f);
            }

            internal void Despawn()
            {
                mSpawned = false;
            }
        }

        /// <summary>
        /// Builds both pools at their fixed sizes; ResetCloudPositions calls this only while the
        /// marker pool is empty, so it runs once.
        /// </summary>
        private void InitClouds()
        {
            for (int i = 0; i < mSparkCountInCircle; ++i)
            {
                mCircleMarkerSparks.Add(new Spark(Spark.Type.CircleMarker));
            }

            for (int i = 0; i < mClueSparkSpawnCount; ++i)
            {
                mClueSpawnSparks.Add(new Spark(Spark.Type.Clue));
            }
            mClueSparkCurrentSpawnIndex = 0;
        }

        /// <summary>
        /// Runs for each new host: it respawns every marker around that host at the current ring
        /// radius and puts all clue sparks to sleep.
        /// </summary>
        private void ResetCloudPositions()
        {
            if (mCircleMarkerSparks.Count == 0)
                InitClouds();

            for (int i = 0; i < mCircleMarkerSparks.Count; ++i)
            {
                mCircleMarkerSparks[i].RespawnOnCircle(this, CurrentRingRadius());
            }
            for (int i = 0; i < mClueSpawnSparks.Count; ++i)
            {
                mClueSpawnSparks[i].Despawn();
            }
        }

        /// <summary>
        /// With a ring buffer of 108 clue sparks, the 109th spawn reuses the first one.
        /// </summary>
        const int mSparkCountInCircle = 208;
        const int mClueSparkSpawnCount = 108;

        /// <summary>
        /// Seconds since the last season change, added in DoAudioCues; it fades in the proximity
        /// sound while the gate is inactive.
        /// </summary>
        private float mInactivePresenceTimer;

        /// <summary>
        /// Reuses the next numToSpawn clue sparks in ring order at pos, so the pool must already be
        /// filled by InitClouds; CurrentSeason is taken modulo 4 for the winter test.
        /// </summary>
        public void SpawnClueSparkCloud(Vector3f pos, int numToSpawn)
        {
            // No sparks during winter!!
            if (mWorld.CurrentSeason % 4 == Seasons.Winter)
                return;

            while (numToSpawn > 0)
            {
                mClueSpawnSparks[mClueSparkCurrentSpawnIndex].RespawnAtClue(this, pos);
                mClueSparkCurrentSpawnIndex += 1;
                if (mClueSparkCurrentSpawnIndex >= mClueSpawnSparks.Count)
                    mClueSparkCurrentSpawnIndex = 0;
                --numToSpawn;
            }
        }

        /// <summary>
        /// The ring steps one index inward on any tick the player is inside it, and only
        /// OnSeasonChange resets it. E.g. a player at 2.0 units moves the ring from 3.0 to 1.7 and
        /// then stops there.
        /// </summary>
        private void UpdateSparks(float time)
        {
            if (IsActive() && (mPlayerDist < CurrentRingRadius()))
            {
                if (mCurrentRing < (mRingRadii.Length - 1))
                    mCurrentRing += 1;
            }

            if (IsActive())
            {
                for (int i = 0; i < mCircleMarkerSparks.Count; ++i)
                {
                    var gone = mCircleMarkerSparks[i].Update(time, mCurrentHost, mWorld, CurrentRingRadius(), 0);
                    if (gone)
                    {
                        mCircleMarkerSparks[i].RespawnOnCircle(this, CurrentRingRadius());
                    }
                }
            }

            // Squared distances are compared and one square root is taken at the end; with no
            // spawned clue spark the result is sqrt(999), about 31.6.
            mMinSparkDistToPlayer = 999;
            var playerPos = mWorld.Player.Position;
            float waftPhase = 0;
            // Spreads phases evenly, e.g. with 108 sparks the spark at index i gets i/108.
            float waftStep = 1f / mClueSpawnSparks.Count;
            for (int i = 0; i < mClueSpawnSparks.Count; ++i)
            {
                var gone = mClueSpawnSparks[i].Update(time, mCurrentHost, mWorld, CurrentRingRadius(), waftPhase);
                waftPhase += waftStep;
                mMinSparkDistToPlayer = Math.Min(mMinSparkDistToPlayer, mClueSpawnSparks[i].CheckAgainstPlayerPos(playerPos));
            }
            mMinSparkDistToPlayer = (float)Math.Sqrt(mMinSparkDistToPlayer);
        }

        float mMinSparkDistToPlayer;

        /// <summary>
        /// Returns sequence entries in order and wraps to the start after the last one.
        /// </summary>
        internal int GetNextPassingSound()
        {
            int cueIndex = mSoundSequence[mCurrentIndex];
            mCurrentIndex = (mCurrentIndex + 1) % mSoundSequence.Length;
            return cueIndex;
        }

        bool mPlayedHymnSound;
        
        public void Update(float time)
        {
            // Without a host the distance keeps its previous value, initially 999.
            if (mCurrentHost != null)
                mPlayerDist = (mWorld.Player.Position - mCurrentHost.Position).XY.Length;

            // Suppress vignette darkness round players in all seasons
            var darknessSuppress = Utils.Lerp(mPlayerDist / mRingRadii[0], 1, 1.5f, 0, 1, true);
            // A distance ratio of 1 to 1.5 times the outer radius maps to suppression 0 to 1, e.g.
            // 3.75 units gives 0.5; the inactive branch below then overrides this with 0.
            mWorld.VignetteManager.SuppressionScaler = darknessSuppress;

            UserTimeInCurrentSeason += time;
            // Game hours grow by the converted tick times the sky acceleration, so accelerated
            // time near the gate advances these hours faster.
            HoursInCurrentSeason += (mWorld.CelestialSphere.ConvertToGameHours(time) * mWorld.SkyAndWeatherAcceleration);

            // No visible gate in winter
            if (mWorld.CurrentSeason % 4 == Seasons.Winter)
            {
                // In winter only audio, normal-rate time and the fly-away sequence run, and no
                // sparks update.
                DoAudioCues(time);
                HandleNormalAccel(1);
                UpdateWinterFlyAway(time);
                return;
            }

            UpdateSparks(time);

            if (IsActive())
            {
                // distance is a closeness value, 0 at the outer radius and 1 at the inner; e.g.
                // 1.625 units gives 0.5 and an acceleration of 50.5.
                float distance = Utils.Lerp(mPlayerDist, mOuterRadius, mInnerRadius, 0, 1, true);
                float timeAccelFactor = Utils.Lerp(1, maxTimeAccelFactor, distance);
                var settings = Proteus.Game.ProteusGame.ProteusInstance.Settings;
                {
                    float suckScalar;

                    // On a first spring playthrough the pull ramps from 0 to 1 as closeness goes
                    // from 0 to 0.25, about 3.0 to 2.3 units. Otherwise the pull stays at or below
                    // 0.25 and becomes 1 inside the inner radius.
                    if (mWorld.CurrentSeason == Seasons.Spring && mWorld.FirstPlaythrough)
                        suckScalar = Utils.Lerp(distance, 0, mInnerRadius, 0, 1, true);
                    else
                    {
                        suckScalar = Utils.Lerp(distance, 0, 1, 0, mInnerRadius, true);
                        if (mPlayerDist < mInnerRadius)
                            suckScalar = 1f;
                    }

                    if (suckScalar > 0)
                    {
                        // The wall faces the host in XY; at zero offset it cannot be normalised,
                        // so the previous wall is left in place.
                        var toGate = (mCurrentHost.Position - mWorld.Player.Position).XY;
                        if (!toGate.IsZero())
                        {
                            toGate.Normalize();
                            mWorld.Player.SetGlassWall(toGate, suckScalar);
                        }
                    }
                    else
                    {
                        mWorld.Player.ClearGlassWall();
                    }
                }
                if (Proteus.Game.ProteusGame.CheatKeyHeld(SdlDotNet.Input.Key.P))
                    DebugText.DrawString("accel = " + timeAccelFactor, new Vector2i(400, 90), Color.Wheat);
                HandleNormalAccel(timeAccelFactor);


                if (mPlayerDist < SeasonTransitionGate.mInnerRadius)
                {
                    mPlayerWasInGateZone = true;
                }

                // The spawn timer runs, and rushes spawn, only while the vortex is not hidden by
                // the settings.
                if (!settings.GetBool(SettingKey.HideCircleVortex))
                {
                    mTimeUntilNextClueSparkSpawn += time;

                var minTime = Utils.Lerp(kMinTimeBetweenSparkRushes, kMaxTimeBetweenSparkRushes, mWorld.VignetteManager.EffectiveNighttimeFactor);
                if (mTimeUntilNextClueSparkSpawn > minTime)
                {
                    // The spawn point is 3 units from the host in a random XY direction and 0.2
                    // above the terrain. A player beyond 3 units gets it raised another 3 to 10.4
                    // units; squaring the random value makes lower heights likelier.
                    var candidateSpawnPos = mCurrentHost.Position + (mWorld.RNG.RandomVec2fDir() * 3.0f).XYZ;
                    var candidateSpawnHeight = mWorld.GetTerrainHeight(candidateSpawnPos.X, candidateSpawnPos.Y) + 0.2f;
                    candidateSpawnPos.Z = candidateSpawnHeight;
                    if (mPlayerDist > 3.0f)
                    {
                        var height = mWorld.RNG.RandomFloat();
                        // square it, to make it more common towards the bottom
                        candidateSpawnPos.Z += (3f + (height * height * 7.4f));
                    }

                    SpawnClueSparkCloud(candidateSpawnPos, 1);
                    mTimeUntilNextClueSparkSpawn = 0;
                }
                }

                // During the countdown the whiteout rises from 0 at 7 s remaining to 1 at 0, e.g.
                // 0.5 at 3.5 s, and never lowers a higher current level; the exit cue plays once
                // below 2 s.
                if (mPlayerWasInGateZone)
                {
                    if (mCountdownToTransition > 0)
                    {
                        {
                            var fade = Utils.Lerp(mCountdownToTransition, 0, kTransitionDelay, 1, 0, true);
                            mWorld.Player.WhiteoutLevel = Math.Max(fade, mWorld.Player.WhiteoutLevel);

                            mCountdownToTransition -= time;

                            // Play an exit sound just before player moves off to next season
                            if (!mPlayedExitSound && mCountdownToTransition < 2)
                            {
                                mPlayedExitSound = true;
                                mWorld.AudioManager.Cue("portal_exit", 1.0f);
                            }
                        }
                    }
                    else
                    {
                        // At zero the season advances and the whiteout is pushed past full at
                        // 1.66.
                        mWorld.NextSeason();
                        mWorld.Player.WhiteoutLevel = 1.66f;
                    }
                }
                else
                {
                    // Outside the zone the countdown is held at its full delay.
                    mCountdownToTransition = kTransitionDelay;
                }

            }
            else
            {
                // While inactive, suppression and the glass wall are cleared and time runs
                // normally until an Update finds the hour past 19.5.
                mWorld.VignetteManager.SuppressionScaler = 0f;
                mWorld.Player.ClearGlassWall();

                if (mWorld.CelestialSphere.CurrentHour > timeToActivate)
                    mTimeUntilActive = 0;

                HandleNormalAccel(1);
            }

            DoAudioCues(time);
        }

        /// <summary>
        /// Both a host and a cleared activation delay are needed.
        /// </summary>
        private bool IsActive()
        {
            return (mCurrentHost != null) && (mTimeUntilActive <= 0);
        }

        float GetActivationLevel()
        {
            if (IsActive())
            {
                var dist = mWorld.CelestialSphere.GetHoursAwayFromMidnight();
                var activationLevel = Utils.Lerp(dist, 4.5f, 2.5f, 0, 1, true);
                return activationLevel;
            }
            return 0;
        }

        private void HandleNormalAccel(float normalRate)
        {
            mWorld.SkyAndWeatherAcceleration = GetModifiedTimeAcceleration(normalRate);
        }

        /// <summary>
        /// Holding the Z cheat key forces 60, or -60 with Shift; with cheat keys enabled, the
        /// trigger difference times 60 is added instead; otherwise the rate is multiplied by the
        /// time warp. When the result equals normalRate, time nearly stops at 1e-8 if mouse look is
        /// off or the intro runs in gallery mode.
        /// </summary>
        private float GetModifiedTimeAcceleration(float normalRate)
        {
            float rate = normalRate;
            if (Proteus.Game.ProteusGame.CheatKeyHeld(SdlDotNet.Input.Key.Z))
            {
                if (Proteus.Game.ProteusGame.CheatKeyHeld(SdlDotNet.Input.Key.LeftShift))
                    rate = -60f;
                else
                    rate = 60f;
            }
            else if (Proteus.Game.ProteusGame.CheatKeysEnabled)
            {
                float triggerAccel = (Jalromex.Core.Game.RightTrigger - Jalromex.Core.Game.LeftTrigger) * 60f;
                rate = normalRate + triggerAccel;
            }
            else
            {
                rate = normalRate * mWorld.DivineAdministrator.GetTimeWarp();
            }

            if (rate == normalRate)
            {
                if (!mWorld.Player.MouseLookEnabled || (mWorld.Player.IsInIntroState() && GameState_Title.GalleryMode))
                    rate = 1e-08f;
            }
            return rate;
        }

        private void DoSparkCue(string cueName)
        {
            // Volume and wind are full when the nearest clue spark is within 1 unit and fade to
            // nothing at 2 units.
            var level = Utils.Lerp(mMinSparkDistToPlayer, 1, 2, 1, 0, true);
            mWorld.AudioManager.Cue(cueName, level);
            mWorld.SetWindBlowEffectScalar(level);
        }

        /// <summary>
        /// Runs every tick in all seasons, mixing ambient cues from the player's distance to the
        /// host.
        /// </summary>
        public void DoAudioCues(float tickTime) 
        {
            mInactivePresenceTimer += tickTime;

            if (!IsActive())
            {
                // Trailoff for transition sound when Gate expires
                if (mTransitionAudioTailOff > 0)
                {
                    mTransitionAudioTailOff -= tickTime;
                    var amt = mTransitionAudioTailOff / mTransitionTailOffTime;
                    mWorld.AudioManager.Cue("magic_layer2", amt);
                    mWorld.AudioManager.Cue("portal_build2", amt);
                }

                // While inactive, the proximity warning fades in from 10 to 15 s after the season
                // change, and only after more than 2 game hours of the season; it fades out
                // between 4 and 7 units.
                var gateActiveWarnAmt = Utils.Lerp(mInactivePresenceTimer, kMaxTimeBetweenSparkRushes, 15, 0f, 1f, true);
                if (gateActiveWarnAmt > 0f)
                {
                    if (this.HoursInCurrentSeason > 2f)
                    {
                        var presenceAmt = Utils.Lerp(mPlayerDist, 4f, 7f, 1f, 0f, true);
                        mWorld.AudioManager.Cue("portal_proximity", gateActiveWarnAmt * presenceAmt);
                    }
                }
            }
            else
            {
                #region Do Gate Sound Effect
                float mid = 1.5f;
                // Wind and the stones loop are full within 1.5 units and silent beyond 4.
                float gateAmt = Utils.Lerp(mPlayerDist, mid, 4.0f, 1, 0, true);

                mWorld.SetWindBlowEffectScalar(gateAmt);

                // Windy effect sound
                mWorld.AudioManager.Cue("stones loop 2", gateAmt);

                float d = Utils.Lerp(mPlayerDist, 4.0f, 7, 1, 0, true);
                mWorld.AudioManager.Cue("portal_proximity", d);

                // Spinning gear slightly louder sound
                if (mPlayerDist > mInnerRadius)
                {
                        DoSparkCue("magic_layer1");
                }

                // portal_build1 is silent inside the inner radius, full up to 1.5, 0.8 up to 3.0
                // and silent beyond that; magic_layer2 is full inside the inner radius, 0.8 up to
                // 1.5 and silent further out.
                float vol = 0;
                if (mPlayerDist < SeasonTransitionGate.mInnerRadius)
                {
                    vol = 0;
                }
                else
                if (mPlayerDist < mid)
                {
                    vol = 1;
                }
                else if (mPlayerDist < SeasonTransitionGate.mOuterRadius)
                {
                    vol = 0.8f;
                }

                mWorld.AudioManager.Cue("portal_build1", vol);

                vol = 0f;
                if (mPlayerDist < SeasonTransitionGate.mInnerRadius)
                {
                    vol = 1f;
                }
                else
                if (mPlayerDist < mid)
                {
                    vol = 0.8f;
                }
                // Singing harmonic effect sound
                mWorld.AudioManager.Cue("magic_layer2", vol);

                // Transition audio for starting countdown
                if (mPlayerDist < mInnerRadius)
                {
                    // Full volume until 3 s of countdown remain, then a linear fade to silence at
                    // 0.
                    var transition2amt = Utils.Lerp(mCountdownToTransition, SeasonTransitionGate.mTransitionTailOffTime, 0, 1f, 0f, true);
                    mWorld.AudioManager.Cue("portal_build2", transition2amt);
                }
                #endregion
            }
        }

        /// <summary>
        /// Winter timeline in game hours of the season: floating from 11.5 to 15.5, flying away
        /// from 15.5 to 17.74, then quit.
        /// </summary>
        const float FLOATING_DURATION = 4f;
        const float FLYING_AWAY_DURATION = 2.24f;
        const float START_FLOATING_TIME = 11.5f;
        const float START_FLYING_AWAY_TIME = START_FLOATING_TIME + FLOATING_DURATION;
        const float QUIT_TIME = START_FLYING_AWAY_TIME + FLYING_AWAY_DURATION;
        public const float WINTER_START_TIME = 3.5f;		//hours... 
        const float TIME_UNTIL_MAGIC_EXIT = 11.5f;

        private float CurrentRingRadius()
        {
            return mRingRadii[mCurrentRing];
        }

        /// <summary>
        /// Clears the per-season counters; the host and the activation delay are set by
        /// PickNewHost.
        /// </summary>
        public void OnSeasonChange()
        {
            mCountdownToTransition = kTransitionDelay;
            HoursInCurrentSeason = 0;
            UserTimeInCurrentSeason = 0;
            mCurrentRing = 0;
            mPlayerWasInGateZone = false;
            mInactivePresenceTimer = 0;
            mPlayedExitSound = false;
        }

        internal void AddPossibleHostObject(WorldObject worldObject)
        {
            mPossibleHosts.Add(worldObject);
        }
        internal void AddClueObject(WorldObject worldObject)
        {
            mClueObjects.Add(worldObject);
        }

        float mCountdownToTransition;

        /// <summary>
        /// Weighted pick where each candidate weighs its squared XY distance from the player, so
        /// farther hosts are likelier; e.g. hosts 10 and 20 units away weigh 100 and 400. With no
        /// candidates the old host stays, but the delay and counters still reset.
        /// </summary>
        public void PickNewHost()
        {
            if (mPossibleHosts.Count > 0)
            {
                var wheel = new RouletteWheel<WorldObject>(mWorld.RNG);
                foreach (var cand in mPossibleHosts)
                {
                    // XY open space distance
                    var divDist = (cand.Position - mWorld.Player.Position).XY.LengthSquared;
                    wheel.AddSlice(cand, divDist);
                }
                mCurrentHost = wheel.Spin();
                ResetCloudPositions();
            }

            mTimeUntilActive = INITIAL_TIME_UNTIL_SPAWN_NEAR_PLAYER;
            HoursInCurrentSeason = 0;
            UserTimeInCurrentSeason = 0;
        }

        /// <summary>
        /// Snow starts once the hour passes 11 under clear skies. Past QUIT_TIME the quit state is
        /// set on every tick. While flying away, the minimum height is 1 + t³, reaching 2 at quit,
        /// and the hymn plays once. While floating, the height and the flight cue volume both rise
        /// from 0 to 1.
        /// </summary>
        private void UpdateWinterFlyAway(float time) 
        {
            if (Game.ProteusGame.CheatKeysEnabled)
            {
                DebugText.DrawString("h.i.s. = " + HoursInCurrentSeason, new Vector2i(0, 100), Color.Magenta);
            }

            if (mWorld.CelestialSphere.CurrentHour > 11 && mWorld.CloudLayer.Precipitation == Precipitation.None)
                mWorld.CloudLayer.Precipitation = Precipitation.Snow;

            if (HoursInCurrentSeason > QUIT_TIME)
            {
                mWorld.AudioManager.Cue("winter flight 1", 1.0f);
                mWorld.Player.SetQuitState();
                GameState_Title.GameWasJustCompleted = true;
                return;
            }

            if (HoursInCurrentSeason > START_FLYING_AWAY_TIME)
            {
                var floatUp = Utils.Lerp(HoursInCurrentSeason, START_FLYING_AWAY_TIME, QUIT_TIME, 0, 1, true);
                mWorld.Player.SetFloatUpwardsMinZ(1 + (floatUp * floatUp * floatUp));
                mWorld.AudioManager.Cue("winter flight 1", 1.0f);
                if (!mPlayedHymnSound)
                {
                    mWorld.AudioManager.Cue("winter flight 2", 1.0f);
                    mPlayedHymnSound = true;
                }
            }
            else
            if (HoursInCurrentSeason > START_FLOATING_TIME)
            {
                var floatUp = Utils.Lerp(HoursInCurrentSeason, START_FLOATING_TIME, START_FLYING_AWAY_TIME, 0, 1, true);
                mWorld.Player.SetFloatUpwardsMinZ(floatUp);
                mWorld.AudioManager.Cue("winter flight 1", floatUp);
            }
        }
    }
}
