/*
 * Runs a drifting dust effect on top of the pool, emission and wrap-around loop in
 * ParticleSystemBase, and both its spawn placement and its per-frame motion switch on
 * CurrentState. GenerateCloudPos chooses where each respawned particle appears: around FocalPoint,
 * on the terrain near the area centre, in a ring of columns, or in the air above the ground for
 * rain and snow. MoveParticle then drifts the particle, and in every state but Trail it also
 * pushes the particle away from the player. Intensity and EffectBalance are read on each spawn and
 * each move, so changing them takes effect without rebuilding the pool. DoRender draws each live
 * particle as a quad whose size follows its pool index and its lifetime progress.
 */
using System;
using System.Drawing;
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

namespace Proteus.World
{
    public class GhostDust : ParticleSystemBase
    {
        private TextureHandle mTexture;
        /// <summary>
        /// Stays in terrain-hugging ambience until a caller sets CurrentState.
        /// </summary>
        private State mCurrentState = State.DefaultAmbience;
        public enum State
        {
            DefaultAmbience,
            RisingColumns,
            WavesTowardsPoint,
            Clusters,
            RisingFire,
            GiantSphere,
            Rain,
            Snow,
            Trail
        }
        private float mIntensity;
        private float mEffectBalance;
        private Vector3f mFocalPoint;
        /// <summary>
        /// A 16 by 16 region at the texture origin, used for every quad.
        /// </summary>
        private Rectangle mSourceRect = new Rectangle(0, 0, 16, 16);
        private Oscillator mOscillator;
        /// <summary>
        /// Zero suppresses all drawing in DoRender. Any other value is divided across the pool to
        /// grade particle sizes.
        /// </summary>
        public float ParticleScale;

        public State CurrentState { get { return mCurrentState; } set { mCurrentState = value; } }
        public float Intensity { get { return mIntensity; } set { mIntensity = value; } }
        public float EffectBalance { get { return mEffectBalance; } set { mEffectBalance = value; } }
        public Vector3f FocalPoint { get { return mFocalPoint; } set { mFocalPoint = value; } }

        /// <summary>
        /// The arguments are an area radius of 15, a pool of 600 particles and one emission step
        /// every 0.5 time units.
        /// </summary>
        public GhostDust(GameWorld world) :
            base(world, 15f, 600, 0.5f)
        {
            mTexture = TextureLoader.Instance.Load("resources/bitmaps/ghostdust.png");
            mOscillator = new Oscillator(1.0f, 4.0f, 0);
        }

        protected override void DoRender(ColorF col, Vector3f camRight)
        {
            float ArbitrarySizeFactor = ParticleScale;
            if(ArbitrarySizeFactor == 0)
            {
                return;
            }
            // Size grows with pool index as min(1, f * (i + 1)) * 0.1, where f = ParticleScale /
            // count. For example, ParticleScale 300 over 600 particles gives 0.05 at index 0 and
            // 0.1 from index 1 up, while ParticleScale 600 gives 0.1 for all.
            float cloudSizeFactor = ArbitrarySizeFactor / mClouds.Count;

            // In the first quarter of fractionComplete the size fades in, and over the remaining
            // three quarters it fades out linearly.
            float appearanceRetardFraction = 0.25f;
            float vanishingPointFraction = 1 - appearanceRetardFraction;

            for(int i = 0; i < mClouds.Count; ++i)
            {
                if(mClouds[i].Spawned)
                {
                    Vector3f pos = mClouds[i].mPos;

                    //Size
                    float cloudSize = Math.Min(1, cloudSizeFactor + cloudSizeFactor * i);
                    cloudSize *= 0.1f;

                    //Brightness
                    float Brightness;
                    float fractionComplete = 1 - mClouds[i].GetLifeTimeProgress();
                    if (fractionComplete < appearanceRetardFraction)
                    {
                        // This is a quadratic ease-in: a fractionComplete of 0.125 gives 0.5
                        // squared, which is 0.25.
                        Brightness = fractionComplete / appearanceRetardFraction;
                        Brightness *= Brightness;
                    }
                    else
                    {
                        // This is a linear fade from 1 at 0.25 down to 0 at 1. A fractionComplete
                        // of 0.625 gives 1 - 0.375 / 0.75 = 0.5.
                        Brightness = 1 - (fractionComplete - appearanceRetardFraction) / vanishingPointFraction;
                    }
                    // Brightness scales the quad size, not its colour. mSizeScale, which OnSpawn's
                    // cheat path sets to 3, enlarges it further.
                    cloudSize *= Brightness * mClouds[i].mSizeScale;

                    float width = cloudSize;
                    float height = cloudSize;
                    // Width and height are equal. Up is the world Z axis, so quads stay upright
                    // while turning with the camera's right vector.
                    SimpleBB.Draw(col, mSourceRect, mTexture, pos, height, width, Vector3f.UnitZ, camRight);
                }
            }
        }

        protected override ColorF GetColour()
        {
            return new ColorF(1.0f, 1.0f, 1.0f, 1.0f);
        }

        /// <summary>
        /// The base calls this for each respawned particle, and the midfall flag is not read here.
        /// Each branch that rolls RandomBool passes it EffectBalance * 0.8 and otherwise falls back
        /// to plain terrain placement, so EffectBalance sets how often the focused placement is
        /// picked.
        /// </summary>
        protected override Vector3f GenerateCloudPos(bool midfall)
        {
            Vector3f end = new Vector3f();
            switch(mCurrentState)
            {
                case State.RisingColumns:
                    if(World.RNG.RandomBool(EffectBalance * 0.8f))
                    {
                        //Column
                        float posOffset = 0.25f;
                        // Picks one of 17 evenly spaced angles around the area centre; for
                        // example, i = 4 gives 4 * 2π / 17, about 1.48 radians. The direction is
                        // pushed out to 0.35 of the area radius (5.25 with radius 15) and jittered
                        // by ±0.25 on X and Y, forming a ring of columns.
                        int numVolumes = 17;
                        int i = ((MonoRandom)World.RNG).Next(numVolumes);
                        double rad = (Math.PI * 2 / numVolumes) * i;
                        Vector2f dir = new Vector2f(rad);
                        dir *= mBillboardCloudAreaRadius * 0.35f;

                        end.X = mCurrentBillboardCloudAreaCentre.X + dir.X + World.RNG.RandomInRange(-posOffset, posOffset);
                        end.Y = mCurrentBillboardCloudAreaCentre.Y + dir.Y + World.RNG.RandomInRange(-posOffset, posOffset);
                        
                        float height = World.GetTerrainHeight(end.X, end.Y);
                        // Height is the terrain plus 0.2, plus a whole number of 0.35 steps taken
                        // from Next(13). This stacks particles in separate layers along each
                        // column.
                        end.Z = height + 0.2f + (((MonoRandom)World.RNG).Next(13) * 0.35f);
                    }
                    else
                    {
                        //Terrain
                        end = GeneratePosOnTerrain(0.1f, 0.6f, true);
                    }
                    break;
                case State.DefaultAmbience:
                    end = GeneratePosOnTerrain(0.1f, 0.6f, true);
                    break;
                case State.WavesTowardsPoint:
                    {
                        const float minPlaneRad = 0.25f;
                        const float maxPlaneRad = 1.5f;

                        const float minSphereRad = 0.75f;
                        const float maxSphereRad = 5.5f;

                        // Both radii scale with Intensity and are passed as the minimum and
                        // maximum distance from FocalPoint. At Intensity 0.5 they are 0.875 and
                        // 3.125.
                        float plRad = Utils.Lerp(minPlaneRad, maxPlaneRad, Intensity);
                        float spRad = Utils.Lerp(minSphereRad, maxSphereRad, Intensity);
                        end = GeneratePosAroundFocus(0.1f, plRad, spRad, false); 
                        break;
                    }
                case State.GiantSphere:
                    if(World.RNG.RandomBool(EffectBalance * 0.8f))
                    {
                        // The distance lies between Intensity and 1.1 * Intensity, giving a thin
                        // spherical shell around FocalPoint.
                        end = GeneratePosAroundFocus(0.2f, Intensity, Intensity * 1.1f, false);
                    }
                    else
                    {
                        end = GeneratePosOnTerrain(0.1f, 0.6f, true);
                    }
                    break;
                case State.Trail:
                    if (World.RNG.RandomBool(EffectBalance * 0.8f))
                    {
                        // A tight shell of 0.05 to 0.2 keeps trail particles close to the focal
                        // point.
                        end = GeneratePosAroundFocus(0.1f, 0.05f, 0.2f, false);
                    }
                    else
                    {
                        end = GeneratePosOnTerrain(0.1f, 0.6f, true);
                    }
                    break;
                case State.Rain:
                case State.Snow:
                    // Particles spawn within half the area radius of the centre, at a random
                    // height between the terrain and the top of the cloud layer. MoveParticle then
                    // carries them downward.
                    end = GeneratePosAroundCentre(0.5f);
                    float height1 = World.GetTerrainHeight(end.X, end.Y);
                    end.Z = height1 + World.RNG.RandomInRange(0, World.CloudLayer.GetCloudLayerTop() - height1);
                    break;
                case State.RisingFire:
                    if(World.RNG.RandomBool(EffectBalance * 0.8f))
                    {
                        end = GeneratePosAroundFocus(0.2f, 0.3f, 0.4f, false);
                    }
                    else
                    {
                        end = GeneratePosOnTerrain(0.1f, 0.6f, true);
                    }
                    break;
                case State.Clusters:
                    if (World.RNG.RandomBool(EffectBalance * 0.8f))
                    {
                        end = GeneratePosAroundFocus(0.1f, 0.4f * Intensity, 0.6f * Intensity, false);
                    }
                    else
                    {
                        end = GeneratePosOnTerrain(0.1f, 0.6f, true);
                    }
                    break;
            }
            return end;
        }

        private Vector3f GeneratePosAroundFocus(float minH, float minRadius, float maxRadius, bool flat)
        {
            // Squaring the uniform sample biases distances toward minRadius. With the Trail radii
            // of 0.05 and 0.2, a sample of 0.5 gives 0.25 * 0.15 + 0.05 = 0.0875.
            float randRadius = World.RNG.RandomFloat();
            randRadius *= (randRadius);
            randRadius *= (maxRadius - minRadius);
            randRadius += minRadius;
            Vector3f randDirFlat;
            if (flat)
            {
                randDirFlat = World.RNG.RandomVec2fDir().XYZ;
            }
            else
            {
                Vector2f randDirSpherical = CelestialSphere.RandomPosOnSphere(World.RNG, false);
                randDirFlat = CelestialSphere.ConvertSphericalToCartesian(randDirSpherical);
            }
            // The offset is added to FocalPoint in three dimensions, so FocalPoint's own Z also
            // sets the height.
            Vector3f end = FocalPoint + (randDirFlat * randRadius);
            float h = World.GetTerrainHeight(end.X, end.Y);
            if (flat)
            {
                end.Z = h + World.RNG.RandomInRange(minH, minH * 2);
            }
            else
            {
                // Points that land below terrain + minH are lifted to exactly that height. Points
                // above it keep their height.
                float meta = (end.Z - (h + minH));
                if (meta < 0)
                {
                    end.Z = h + minH;
                }
            }
            return end;
        }

        private Vector3f GeneratePosOnTerrain(float minH, float maxH, bool hideOverWater)
        {
            // The point is uniform over the full square, twice the area radius on a side, around
            // the current centre.
            Vector3f end = GeneratePosAroundCentre(1);
            float h1 = World.GetTerrainHeight(end.X, end.Y);
            // Only where the terrain height is above 0, or hideOverWater is false, is the particle
            // placed minH to maxH above the ground. Elsewhere it is parked at Z = -5.
            if(h1 > 0 || !hideOverWater)
            {
                end.Z = h1 + World.RNG.RandomInRange(minH, maxH);
            }
            else
            {
                end.Z = -5;
            }
            return end;
        }

        private Vector3f GeneratePosAroundCentre(float radFactor)
        {
            // X and Y are each offset by up to ±radius * radFactor, so the area is a square rather
            // than a circle. Z is left at 0 for callers to set.
            Vector3f end = new Vector3f(mCurrentBillboardCloudAreaCentre.X + World.RNG.RandomInRange(-mBillboardCloudAreaRadius, mBillboardCloudAreaRadius) * radFactor,
                mCurrentBillboardCloudAreaCentre.Y + World.RNG.RandomInRange(-mBillboardCloudAreaRadius, mBillboardCloudAreaRadius)*radFactor,
                                        0);
            return end;
        }

        protected override float GetParticleLifetime()
        {
            // Each particle lives 2.5 to 4.5 time units before its slot can be reused.
            return World.RNG.RandomInRange(2.5f, 4.5f);
        }

        protected override void BeforeUpdate(float time)
        {
            // Advances the oscillator once per frame, before any particle moves.
            mOscillator.Update(time);
        }
        protected override void MoveParticle(Particle particle, float time)
        {
            // This runs for every pool slot each frame, whether spawned or not.
            switch(mCurrentState)
            {
                case State.RisingColumns:
                    // Columns rise at 0.15 per time unit, rain falls at 0.15 and snow at 0.05,
                    // with no terrain following.
                    particle.ChangePosition(0, 0, time * 0.15f);
                    break;
                case State.Rain:
                    particle.ChangePosition(0, 0, time * -0.15f);
                    break;
                case State.Snow:
                    particle.ChangePosition(0, 0, time * -0.05f);
                    break;
                case State.RisingFire:
                    // This is the horizontal outward direction from FocalPoint. Adding its
                    // perpendicular, from the cross product with Z, turns it into a 45-degree
                    // outward swirl, which is then scaled by 0.15.
                    Vector3f moveVec = particle.mPos - FocalPoint;
                    moveVec.Z = 0; moveVec.Normalize();
                    Vector3f sideVec = moveVec.CrossProduct(Vector3f.UnitZ);
                    sideVec += moveVec;
                    sideVec *= 0.15f;
                    // Vertical lift and an extra drift along world X both grow with Intensity. At
                    // Intensity 1 the step before scaling is 0.3 on Z and +0.2 on X, and the whole
                    // vector is then multiplied by time * 1.5.
                    sideVec.Z = 0.05f + (0.25f) * Intensity;
                    sideVec.X += 0.05f + 0.15f * Intensity;
                    sideVec *= time * (0.5f + Intensity);
                    particle.ChangePosition(sideVec);
                    break;
                case State.WavesTowardsPoint:
                    {
                        // The vector is horizontal only, and the terrain-following move supplies
                        // any vertical change.
                        Vector3f vecToFocus = FocalPoint - particle.mPos;
                        vecToFocus.Z = 0;
                        float dist = vecToFocus.Length;
                        const float mM = 1.5f;
                        const float mP = 0.25f;
                        // The speed comes from dist through Utils.Lerp with distance bounds of
                        // 0.25 and 1.5 and speeds of 0 and 1. Dividing by dist normalises the
                        // direction before it is scaled by speed and time.
                        float speedM = Utils.Lerp(dist, mP, mM, 0, 1, true);
                        if (speedM > 0)//Avoid weird perceived shimmering due to points in center.
                        {
                            vecToFocus /= dist;
                            vecToFocus *= speedM;
                            vecToFocus *= time;
                            MoveParticleFollowTerrain(particle, vecToFocus);
                        }
                        break;
                    }
                case State.DefaultAmbience:
                case State.Clusters:
                case State.GiantSphere:
                case State.Trail:
                    // With no host on the season transition gate, these states get no drift of
                    // their own, only the player avoidance below.
                    if (World.SeasonTransitionGate.CurrentHost == null)
                        break;
                    Vector3f vecFromHost = particle.mPos - World.SeasonTransitionGate.CurrentHost.Position;
                    vecFromHost.Z = 0;
                    vecFromHost.Normalize();
                    // The perpendicular of the outward vector makes particles circle the host at
                    // 0.05 per time unit while following the terrain.
                    Vector3f sideVec1 = vecFromHost.CrossProduct(Vector3f.UnitZ);
                    sideVec1 *= 0.05f;
                    sideVec1 *= time;
                    MoveParticleFollowTerrain(particle, sideVec1);
                    break;
            }

            // Trail particles are exempt, so they stay near FocalPoint even when the player passes
            // through them.
            if (mCurrentState != State.Trail)
            {
                FlowAroundPlayer(particle, time); //Rear particles flow around the player.
            }            
        }

        private void FlowAroundPlayer(Particle particle, float time)
        {
            const float fieldRadius = 2f;
            Vector3f vecToPlayer = World.Player.Position - particle.mPos;
            // The IsZero check keeps the division below from using a zero length when a particle
            // sits exactly at the player position.
            if (!vecToPlayer.IsZero() && vecToPlayer.InSquareRange(fieldRadius))
            {
                float lengthVecToPlayer = vecToPlayer.Length;
                vecToPlayer /= lengthVecToPlayer;
                const float maxAvoidStrength = 3f;
                // Utils.Lerp maps the distance from the 0 to 2 range onto strengths from 3 down to
                // 0. The particle is then moved away from the player along the full 3D vector.
                float avoidStrength = Utils.Lerp(lengthVecToPlayer, 0, fieldRadius, maxAvoidStrength, 0, true);
                particle.ChangePosition(vecToPlayer * (-avoidStrength * time));
            }
        }

        private void MoveParticleFollowTerrain(Particle cloud, Vector3f move)
        {
            // Z is shifted by the change in terrain height between the start and end positions, so
            // the height above ground is kept. For example, terrain at 1.0 at the start and 1.3 at
            // the end adds 0.3 on top of move.Z.
            float height = World.GetTerrainHeight(cloud.mPos.X, cloud.mPos.Y);
            cloud.ChangePosition(move.X, move.Y, move.Z);
            float endHeight = World.GetTerrainHeight(cloud.mPos.X, cloud.mPos.Y);
            cloud.ChangePosition(0, 0, endHeight - height);
        }

        protected override void OnSpawn(Particle cloud)
        {
            // While the H cheat key is held, particles that spawn within a squared horizontal
            // distance of 10 (about 3.16 units) of the player are tripled in size. Each of them
            // also plays the arpspirit cue at a volume attenuated by its position.
            if (ProteusGame.CheatKeyHeld(Key.H))
            {
                Vector3f distVec = cloud.mPos - World.Player.Position;
                distVec.Z = 0;

                float len = distVec.LengthSquared;
                if(len < 10)
                {
                    cloud.mSizeScale = (3);
                    float spiritVolume = World.Player.GetAttenuatedVolume(cloud.mPos, 1, true);
                    World.AudioManager.Cue("arpspirit", spiritVolume);
                }
            }
        }

    }
}
