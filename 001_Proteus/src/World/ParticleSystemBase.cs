/*
 * Keeps a fixed pool of particles that follows the camera. Init fills the pool and sets the area
 * centre, and Update then re-centres on the camera, emits particles into free slots at a fixed
 * interval, moves and ticks every slot, and wraps live ones back inside a square around the
 * camera. Render sets up fog and a camera-right vector, then hands the drawing to the subclass.
 * Subclasses supply placement, lifetime, colour, motion and drawing through hooks called in the
 * order BeforeUpdate, then per slot GetParticleLifetime, GenerateCloudPos, OnSpawn and
 * MoveParticle. Until Init runs the pool is empty, so nothing spawns.
 */
using System;
using MonoSource;
using Proteus.Game;
using SdlDotNet.Input;
using SdlDotNet.Core;
using Jalromex;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Filing;
using Jalromex.Maths;
using Tao.OpenGl;
using Jalromex.Input;
using System.Collections.Generic;

namespace Proteus.World
{
    public abstract class ParticleSystemBase
    {
        /// <summary>
        /// The pool size stays at mNumClouds. Slots are reused through Respawn rather than removed.
        /// </summary>
        protected List<Particle> mClouds = new List<Particle>();
        private Vector3f mAverageParticlePos;
        private GameWorld mWorld;
        protected Vector3f mCurrentBillboardCloudAreaCentre;
        protected Vector3f mLastBillboardCloudAreaCentre;
        /// <summary>
        /// Half the side of the square kept around the camera. Subclasses also use it as the spread
        /// when placing particles.
        /// </summary>
        protected float mBillboardCloudAreaRadius;
        protected int mNumClouds;
        protected float mEmissionInterval;
        /// <summary>
        /// Leftover fractional time is carried between frames, so the emission rate holds whatever
        /// the frame length.
        /// </summary>
        private float mTimeSinceLastEmission;

        public bool AffectedByFog { get; set; }

        public bool Enabled { get; set; }

        public Vector3f AverageParticlePos { get { return mAverageParticlePos; } }

        public GameWorld World { get { return mWorld; } }

        public ParticleSystemBase(GameWorld world, float areaRadius, int particleCount, float emissionInterval)
        {
            Enabled = true;
            AffectedByFog = true;
            mWorld = world;
            mBillboardCloudAreaRadius = areaRadius;
            mNumClouds = particleCount;
            mEmissionInterval = emissionInterval;
        }

        public void Init(Vector3f camPos)
        {
            // The centre starts at the camera position. InitObjects then builds a fresh pool,
            // dropping any existing particles.
            mLastBillboardCloudAreaCentre = mCurrentBillboardCloudAreaCentre = camPos;
            InitObjects();
        }

        public void InitObjects()
        {
            InitClouds();
        }

        public void Update(Vector3f camPos, float time)
        {
            if(!Enabled)
            {
                return;
            }
            mLastBillboardCloudAreaCentre = mCurrentBillboardCloudAreaCentre;
            mCurrentBillboardCloudAreaCentre = camPos;
            // Pressing the R cheat key rebuilds the pool and discards every live particle.
            if (ProteusGame.CheatKeyJustPressed(Key.R))
            {
                InitObjects();
            }
            UpdateClouds(time);
        }

        public void Render()
        {
            if (!Enabled)
            {
                return;
            }
            if (!AffectedByFog)
            {
                // Queued draws are flushed before fog is switched off, so earlier geometry still
                // renders with fog. The flush after DoRender does the same for the particles
                // before fog is turned back on.
                Batcher.Instance.Flush();
                Gl.glDisable(Gl.GL_FOG);
            }
            ColorF col = GetColour();
            Vector3f camFwrd = World.TxRenderer.Camera.Target - World.TxRenderer.Camera.Position;
            camFwrd.Normalize();
            // Camera-right is the cross product of the view direction with world up. Subclasses
            // use it to orient their quads.
            Vector3f camRight = camFwrd.CrossProduct(Vector3f.UnitZ);
            camRight.Normalize();

            DoRender(col, camRight);

            Batcher.Instance.Flush();
            if (!AffectedByFog)
            {
                Gl.glEnable(Gl.GL_FOG);
            }
        }

        private bool WithinDrawRadius(Vector3f pos)
        {
            if((pos - mWorld.Player.Position).XY.LengthSquared < (this.mBillboardCloudAreaRadius * this.mBillboardCloudAreaRadius))
            {
                return true;
            }
            return false;
        }

        private void InitClouds()
        {
            mClouds = new List<Particle>();
            for (int i = 0; i < mNumClouds; ++i)
            {
                mClouds.Add(new Particle());
            }
        }

        protected virtual void BeforeUpdate(float time) { }

        private void UpdateClouds(float time)
        {
            BeforeUpdate(time);
            mAverageParticlePos = Vector3f.Zero;
            int numSpawned = 0;

            mTimeSinceLastEmission += time;
            // For example, with an interval of 0.5, a carried 0.3 plus a 0.9 frame gives 1.2 / 0.5
            // = 2.4. That means 2 spawns and 0.4 * 0.5 = 0.2 carried over. Spawns that find no
            // free slot this frame are dropped rather than carried.
            float timeEquivalence = mTimeSinceLastEmission / mEmissionInterval;
            int numSpawns = (int)Math.Floor(timeEquivalence);
            mTimeSinceLastEmission = (timeEquivalence - numSpawns) * mEmissionInterval;

            for (int i = 0; i < mClouds.Count; ++i)
            {
                Particle cloud = mClouds[i];
                //Not spawned in? Should this one respawn?
                if (!cloud.Spawned && numSpawns > 0)
                {
                    // Spawns fill the earliest free slots in list order.
                    cloud.Respawn(GetParticleLifetime(), GenerateCloudPos(false));
                    OnSpawn(cloud);
                    --numSpawns;
                }
                // Every slot is moved and ticked whether spawned or not. Only live slots are
                // wrapped and counted in the average.
                MoveParticle(cloud, time);
                cloud.Tick(time);
                if (cloud.Spawned)
                {
                    CheckAndReposition(cloud); //Keep the cloud snug in our AABB.
                    mAverageParticlePos += cloud.mPos;
                    ++numSpawned;
                }
            }
            // The average stays at zero when no particle is live.
            if(numSpawned > 0)
            {
                mAverageParticlePos /= numSpawned;
            }
        }

        protected virtual void OnSpawn(Particle cloud) { }

        protected virtual void MoveParticle(Particle cloud, float time) { }

        protected abstract ColorF GetColour();

        protected abstract Vector3f GenerateCloudPos(bool midfall);

        protected abstract float GetParticleLifetime();

        private void CheckAndReposition(Particle obj)
        {
            //Check if we've gone outside the maximum square bounds.
            Vector3f cloudOffset = obj.mPos - mCurrentBillboardCloudAreaCentre;
            // The offset is measured once before any move, so each axis wraps at most once per
            // call. With radius 15, an X offset of 16 becomes -14. Z is never changed.
            float totalDist = mBillboardCloudAreaRadius * 2f;
            if (cloudOffset.X > mBillboardCloudAreaRadius)
            {
                obj.ChangePosition(-totalDist, 0, 0);
            }
            else if (cloudOffset.X < -mBillboardCloudAreaRadius)
            {
                obj.ChangePosition(totalDist, 0, 0);
            }
            if (cloudOffset.Y > mBillboardCloudAreaRadius)
            {
                obj.ChangePosition(0, -totalDist, 0);
            }
            else if (cloudOffset.Y < -mBillboardCloudAreaRadius)
            {
                obj.ChangePosition(0, totalDist, 0);
            }
        }

        protected abstract void DoRender(ColorF col, Vector3f camRight); //Draw the particles.
    }
}
