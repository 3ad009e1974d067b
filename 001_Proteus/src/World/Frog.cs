/*
 * Drives one frog through a state machine of relaxing, croaking, hopping and hiding, with per-type
 * hop choreography and sound cues. A static bank of five FrogData entries, picked by the A–E
 * letter in additionalInfo, supplies the animations and hop sequences, and each frog keeps its own
 * struct copy, so its sequence cursor advances apart from other frogs. While relaxing, excitement
 * builds toward a croak at a rate set by rain stimulus, which Update keeps from cloud cover. A
 * moving threat in range queues a whole hop sequence, and each StartHop launches one ballistic hop
 * until LandCheck returns the frog to Relaxing.
 */
using System;
using System.Linq;
using Jalromex.Animationery;
using Jalromex.Maths;
using Jalromex.Core;
using SdlDotNet.Input;
using Jalromex.AI;

namespace Proteus.World
{
    class Frog : Critter
    {
        /// <summary>
        /// Sparkle respawn interval is 7/125 = 0.056 s, about 18 repositions per second, so each of
        /// the 15 ring slots is reused roughly every 0.84 s.
        /// </summary>
        const float mTimeBetweenSparkles = 7f / 125f;
        static AnimInitData mSparkleAid = new AnimInitData("frogs", 16, 0, 6, 5, false);
        Animation mSparkleAnim;

        /// <summary>
        /// One hop: base launch speed plus an inclusive range of 1-based sound ids; the single-id
        /// constructor sets both ends equal, so GetSoundId returns that id without drawing from the
        /// RNG.
        /// </summary>
        struct HopData
        {
            public float vel;
            int minSoundId;
            int maxSoundId;

            public HopData(float v, int i)
            {
                vel = v;
                minSoundId = maxSoundId = i;
            }

            public HopData(float v, int minI, int maxI)
            {
                vel = v;
                minSoundId = minI;
                maxSoundId = maxI;
            }

            /// <summary>
            /// When the ends differ, maxSoundId + 1 is passed as the upper bound so that maxSoundId
            /// itself can be drawn as with an exclusive limit; Frog B's (8, 11) entry then gives 8,
            /// 9, 10 or 11.
            /// </summary>
            internal int GetSoundId(WwRandom rng)
            {
                if (minSoundId != maxSoundId)
                {
                    return rng.Next(minSoundId, maxSoundId + 1);
                }
                return minSoundId;
            }
        }

        /// <summary>
        /// Per-type configuration: four animation descriptors, the foot offset, and the hop
        /// sequences with a cursor into them. Being a struct, each copy carries its own cursor, so
        /// advancing a frog's mMyTypeInitData leaves the static bank entry unchanged.
        /// </summary>
        struct FrogData
        {
            public AnimInitData jumpingAid;
            public AnimInitData relaxingAid;
            public AnimInitData callingAid;
            public AnimInitData footAid;
            public float footOffset;
            public int globalCurrentSequenceIndex;
            public HopData[][] hopSequences;

            /// <summary>
            /// Returns the cursor's value before advancing and wraps to 0 past the end: with three
            /// sequences and the cursor at 2 it returns 2 and leaves 0. StartHop uses it only for
            /// the side effect.
            /// </summary>
            public int NextSequenceIndex()
            {
                int ret = globalCurrentSequenceIndex;
                ++globalCurrentSequenceIndex;
                if (globalCurrentSequenceIndex >= hopSequences.Length)
                {
                    globalCurrentSequenceIndex = 0;
                }
                return ret;
            }

            /// <summary>
            /// Reads hop innerIndex of the sequence under the cursor; innerIndex must stay below
            /// that sequence's length, which holds because RelaxingMovement sizes the hop queue
            /// from the same sequence.
            /// </summary>
            public HopData GetHopData(int innerIndex)
            {
                return hopSequences[globalCurrentSequenceIndex][innerIndex];
            }
        }

        /// <summary>
        /// Indexed 0–4 for types A–E by PickInitData and filled once by the static constructor.
        /// </summary>
        static FrogData[] mFrogInitDataBank;
        /// <summary>
        /// Copy of the bank entry whose sequence cursor only this frog moves.
        /// </summary>
        FrogData mMyTypeInitData;

        bool mCanClone;
        /// <summary>
        /// 0 to 1 measure of nearby rain: eased toward 1 while cloud covers, or will soon cover,
        /// the frog and reset to 0 when it is not raining. It speeds croaking and crossfades the
        /// ambient cues.
        /// </summary>
        float mRainStimulus;
        float mHopVelX;
        /// <summary>
        /// Rises while relaxing and triggers Calling at 1; Croak resets it to a random value
        /// between -0.25 and 0.5, so successive croaks are unevenly spaced.
        /// </summary>
        float mCroakExcitement;
        /// <summary>
        /// Per-frog rate multiplier from 0.8 to 1.2, so frogs of the same type reach the croak
        /// threshold at different times.
        /// </summary>
        float mExcitementScalar;

        string mCroakCue;
        string mHopCue;
        string mRainTuneCue;
        string mProximityCue;

        Foot[] mFeet;

        public static AnimInitData hatAid = new AnimInitData("frogs", 16, 0, 7, 8, true);
        TailSegment[] mSparkles;

        public bool CanClone
        {
            set { mCanClone = value; }
        }

        /// <summary>
        /// Every type uses a foot offset of 0.02. Frog B's 16 sequences are four repeats of the
        /// same three short runs that differ only in the final long hop's sound: random 8–11, then
        /// 9, 10 and 11. D and E likewise alternate their last sound (12/13 and 7/8), D reuses B's
        /// animation variant 1 and E reuses A's variant 0.
        /// </summary>
        static Frog()
        {
            const float footOffset = 0.02f;
            mFrogInitDataBank = new FrogData[5];

            // Frog A
            float shortJumpVel = 0.75f;
            float longJumpVel = 1.4f;
            mFrogInitDataBank[0] = MakeFrogData
            (
                0,
                footOffset,
                new HopData[][]
                {
                    new HopData[]
                    {
                        new HopData(shortJumpVel, 1),
                        new HopData(shortJumpVel, 2),
                        new HopData(shortJumpVel, 3)
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVel, 2),
                        new HopData(shortJumpVel, 3),
                        new HopData(shortJumpVel, 4)
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVel, 3),
                        new HopData(shortJumpVel, 4),
                        new HopData(longJumpVel, 5)
                    }
                }
            );

            // Frog B
            float jump1Vel = 0.75f;
            float jump2Vel = 1f;
            float jump3Vel = 1.5f;
            mFrogInitDataBank[1] = MakeFrogData
            (
                1,
                footOffset,
                new HopData[][]
                {
                    new HopData[]
                    {
                        new HopData(jump1Vel, 1),
                        new HopData(jump1Vel, 2),
                    },
                    new HopData[]
                    {
                        new HopData(jump1Vel, 3),
                        new HopData(jump1Vel, 4),
                    },
                    new HopData[]
                    {
                        new HopData(jump2Vel, 5),
                        new HopData(jump2Vel, 6),
                        new HopData(jump2Vel, 7),
                    },
                    new HopData[]
                    {
                        new HopData(jump3Vel, 8, 11)
                    },

                    new HopData[]
                    {
                        new HopData(jump1Vel, 1),
                        new HopData(jump1Vel, 2),
                    },
                    new HopData[]
                    {
                        new HopData(jump1Vel, 3),
                        new HopData(jump1Vel, 4),
                    },
                    new HopData[]
                    {
                        new HopData(jump2Vel, 5),
                        new HopData(jump2Vel, 6),
                        new HopData(jump2Vel, 7),
                    },
                    new HopData[]
                    {
                        new HopData(jump3Vel, 9)
                    },

                    new HopData[]
                    {
                        new HopData(jump1Vel, 1),
                        new HopData(jump1Vel, 2),
                    },
                    new HopData[]
                    {
                        new HopData(jump1Vel, 3),
                        new HopData(jump1Vel, 4),
                    },
                    new HopData[]
                    {
                        new HopData(jump2Vel, 5),
                        new HopData(jump2Vel, 6),
                        new HopData(jump2Vel, 7),
                    },
                    new HopData[]
                    {
                        new HopData(jump3Vel, 10)
                    },

                    new HopData[]
                    {
                        new HopData(jump1Vel, 1),
                        new HopData(jump1Vel, 2),
                    },
                    new HopData[]
                    {
                        new HopData(jump1Vel, 3),
                        new HopData(jump1Vel, 4),
                    },
                    new HopData[]
                    {
                        new HopData(jump2Vel, 5),
                        new HopData(jump2Vel, 6),
                        new HopData(jump2Vel, 7),
                    },
                    new HopData[]
                    {
                        new HopData(jump3Vel, 11)
                    }
                }
            );

            // Frog C
            float jumpSpeeds1 = 2.95f;
            // Frog C makes single long hops at 2.95 from three one-hop sequences, each with its
            // own sound.
            mFrogInitDataBank[2] = MakeFrogData(2, footOffset, new HopData[][] 
                    {	
                        new HopData[]{new HopData(jumpSpeeds1,1)},
                        new HopData[]{new HopData(jumpSpeeds1,2)},
                        new HopData[]{new HopData(jumpSpeeds1,3)}
                    }
            );

            // Frog D
            float shortJumpVelD = 0.75f;
            float longJumpVelD = 1.4f;
            mFrogInitDataBank[3] = MakeFrogData(
                1,
                footOffset,
                new HopData[][]
                {
                    new HopData[]
                    {
                        new HopData(shortJumpVelD, 1),
                        new HopData(shortJumpVelD, 2),
                        new HopData(shortJumpVelD, 3),
                        new HopData(shortJumpVelD, 4),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelD, 5),
                        new HopData(shortJumpVelD, 6),
                        new HopData(shortJumpVelD, 7),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelD, 8),
                        new HopData(shortJumpVelD, 9),
                        new HopData(shortJumpVelD, 10),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelD, 11),
                        new HopData(longJumpVelD, 12),
                    },

                    new HopData[]
                    {
                        new HopData(shortJumpVelD, 1),
                        new HopData(shortJumpVelD, 2),
                        new HopData(shortJumpVelD, 3),
                        new HopData(shortJumpVelD, 4),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelD, 5),
                        new HopData(shortJumpVelD, 6),
                        new HopData(shortJumpVelD, 7),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelD, 8),
                        new HopData(shortJumpVelD, 9),
                        new HopData(shortJumpVelD, 10),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelD, 11),
                        new HopData(longJumpVelD, 13),
                    },
                }
            );

            // Frog E
            float shortJumpVelE = 0.75f;
            float longJumpVelE = 1.4f;
            // The second hop of E's middle runs uses jump1Vel from Frog B's block, which is 0.75
            // like shortJumpVelE.
            mFrogInitDataBank[4] = MakeFrogData
            (
                0,
                footOffset,
                new HopData[][]
                {
                    new HopData[]
                    {
                        new HopData(shortJumpVelE, 1),
                        new HopData(shortJumpVelE, 2),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelE, 3),
                        new HopData(jump1Vel, 4),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelE, 5),
                        new HopData(shortJumpVelE, 6),
                        new HopData(longJumpVelE, 7),
                    },

                    new HopData[]
                    {
                        new HopData(shortJumpVelE, 1),
                        new HopData(shortJumpVelE, 2),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelE, 3),
                        new HopData(jump1Vel, 4),
                    },
                    new HopData[]
                    {
                        new HopData(shortJumpVelE, 5),
                        new HopData(shortJumpVelE, 6),
                        new HopData(longJumpVelE, 8),
                    }
                }
            );
        }

        /// <summary>
        /// animVariant picks a pair of texture rows: start Y 2v for jumping and relaxing, 2v+1 for
        /// calling and the foot frames, which begin at column 6. For variant 2 (Frog C) that is
        /// rows 4 and 5. Jumping has 1 frame, relaxing 8, calling 5 and the foot 2.
        /// </summary>
        static FrogData MakeFrogData(int animVariant, float footOffset, HopData[][] hopData)
        {
            const int frogAnimCols = 16;
            return new FrogData() 
            {
                jumpingAid = new AnimInitData("frogs", frogAnimCols, 0, animVariant * 2, 1, false),
                relaxingAid = new AnimInitData("frogs", frogAnimCols, 0, animVariant * 2, 8, true),
                callingAid = new AnimInitData("frogs", frogAnimCols, 0, animVariant * 2 + 1, 5, false),
                footAid = new AnimInitData("frogs", frogAnimCols, 6, animVariant * 2 + 1, 2, false),
                footOffset = footOffset,
                globalCurrentSequenceIndex = 0,
                hopSequences = hopData
            };
        }

        /// <summary>
        /// Seconds ahead to test for approaching cloud cover, so rain stimulus can start rising
        /// before the cloud reaches the frog.
        /// </summary>
        float mPredictionTime = 17f;

        /// <summary>
        /// Rates passed to StepTowards in Update: the stimulus can rise at 1 per second (about 1 s
        /// to register full rain) and fall at 1/8 per second (about 8 s to forget it).
        /// </summary>
        float mTimeToForgetRainInv = 1f / 8f;
        float mTimeToRegisterRainInv = 1f;

        /// <summary>
        /// Croak excitement gain per second, lerped by rain stimulus: in dry weather with scalar 1,
        /// climbing from 0 to the threshold of 1 takes 10 s, and in full rain it takes 0.4 s.
        /// </summary>
        float mLowStimCroakGapInv = 0.1f;
        float mHighStimCroakGapInv = 2.5f;

        public Frog(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos,
            GameWorld world)
            :base(group, localId, additionalInfo, typename, pos, world)
        {
            // StartHop clears this and RelaxingMovement sets it again after 0.5 s of rest.
            Group.GetsScaredByOtherCreatures = true;

            // Throws for any additionalInfo other than A–E, so the type letter must be valid
            // before construction.
            mMyTypeInitData = PickInitData(additionalInfo);

            BillboardResFactor = 6;

            mExcitementScalar = World.RNG.RandomInRange(0.8f, 1.2f);

            Vector3f aheadVec, rightVec;
            GetFacingVectors(out aheadVec, out rightVec);

            // The two feet sit one offset to each side and half an offset behind: with 0.02 that
            // gives (-0.02, 0, -0.01) and (0.02, 0, -0.01).
            mFeet = new Foot[3];
            mFeet[0] = new Foot(this, new Vector3f(-mMyTypeInitData.footOffset, 0f, -mMyTypeInitData.footOffset * 0.5f),
                                        mMyTypeInitData.footAid,
                                        mMyTypeInitData.footOffset);
            mFeet[0].Init(aheadVec, rightVec);

            mFeet[1] = new Foot(this, new Vector3f(mMyTypeInitData.footOffset, 0f, -mMyTypeInitData.footOffset * 0.5f),
                                        mMyTypeInitData.footAid,
                                        mMyTypeInitData.footOffset);
            mFeet[1].Init(aheadVec, rightVec);

            mSparkleAnim = Animation.FromInitData(mSparkleAid);

            // D and E share the rain, proximity and croak cue banks of A and B, while the hop cue
            // keeps the original letter; type D uses "frog croak A" but "frog hop D".
            string suffix = additionalInfo;
            if (suffix == "D")
            {
                suffix = "A";
            }
            else if (suffix == "E")
            {
                suffix = "B";
            }
            mRainTuneCue = "frog rain " + suffix;
            mProximityCue = "frog prox " + suffix;
            mCroakCue = "frog croak " + suffix;
            mHopCue = "frog hop " + additionalInfo;

            // Only type C gets sparkles; mSparkles stays null otherwise, and UpdateSparks and Draw
            // test for that.
            if (additionalInfo == "C")
            {
                mSparkles = new TailSegment[15];
                for (int i = 0; i < mSparkles.Length; ++i)
                {
                    mSparkles[i] = new TailSegment(this, null, 0f);
                }
            }

            // Relaxing leaves for Calling when excitement reaches 1, for Hidden when sunk below
            // the surface, or for Launching once hops are queued.
            mFSM.AddState(new CritterState(this, State.Relaxing, mMyTypeInitData.relaxingAid)
                .WithStartEvent(StartRelax)
                .WithConditionTransition(ExcitedEnoughToCroakCheck, State.Calling)
                .WithConditionTransition(SinkCheck, State.Hidden)
                .WithConditionTransition(TimeToHop, State.Launching)
                .WithMovement(RelaxingMovement));

            // Launching reuses the relaxing animation. StartHop sets the launch velocity, and
            // OnLand runs as the exit event, so each hop posts a scary event at takeoff and again
            // on touchdown.
            mFSM.AddState(new CritterState(this, State.Launching, mMyTypeInitData.relaxingAid)
                .WithStartEvent(StartHop)
                .WithExitEvent(OnLand)
                .WithConditionTransition(LandCheck, State.Relaxing)
                .WithMovement(HoppingMovement)
                .WithConditionTransition(SinkCheck, State.Hidden));

            // Calling plays once per croak and returns to Relaxing after 0.5 to 0.7 s.
            mFSM.AddState(new CritterState(this, State.Calling, mMyTypeInitData.callingAid)
                .WithTimeTransition(0.5f, 0.7f, State.Relaxing)
                .WithStartEvent(Croak));

            // Hidden is added with no transitions; StartHide drops the frog 10 units.
            mFSM.AddState(new CritterState(this, State.Hidden)
                .WithStartEvent(StartHide));

            SetStartState(State.Relaxing);
        }

        private FrogData PickInitData(string additionalInfo)
        {
            switch (additionalInfo)
            {
                case "A":
                    return mFrogInitDataBank[0];
                case "B":
                    return mFrogInitDataBank[1];
                case "C":
                    return mFrogInitDataBank[2];
                case "D":
                    return mFrogInitDataBank[3];
                case "E":
                    return mFrogInitDataBank[4];
            }
            throw new Exception("No matching frog data");
        }

        void StartRelax(CritterState state, Critter owner)
        {
            // Snaps height to the terrain at the current XY, removing the small sink left because
            // LandCheck fires once terrain is at or above the frog.
            SetPosOnTerrain(Position.X, Position.Y);
        }

        void Croak(CritterState state, Critter owner)
        {
            // Picks croak index 1 to 5; when rain stimulus exceeds 0.8, 30% of croaks use index 0
            // instead.
            int sound = World.RNG.Next(5) + 1;
            if (mRainStimulus > 0.8f && World.RNG.RandomBool(0.3f))
            {
                sound = 0;
            }
            state.CueSoundFromBank(mCroakCue, 1.0f, sound);
            // A negative start delays the next croak: from -0.25 in dry weather at scalar 1 it
            // takes 12.5 s to reach 1.
            mCroakExcitement = World.RNG.RandomInRange(-0.25f, 0.5f);
        }

        bool ExcitedEnoughToCroakCheck(CritterState state, Critter owner)
        {
            return mCroakExcitement >= 1f;
        }

        bool TimeToHop(CritterState state, Critter owner)
        {
            return mQueuedHops > 0;
        }

        bool SinkCheck(CritterState state, Critter owner)
        {
            // Below 0.0001 counts as sunk; StartHide's -10 shift keeps a hidden frog well under
            // this.
            return this.Position.Z < 0.0001f;
        }

        void OnLand(CritterState state, Critter owner)
        {
            World.EventPinboard.AddEvent(Position, EventPinboard.EvType.Scary, Group.GlobalId);
        }

        void StartHide(CritterState state, Critter owner)
        {
            // Moves the frog 10 units down, below the sink threshold, and re-seats the feet at the
            // new position.
            ChangePosition(0f, 0f, -10f);
            ResetFeet();
        }

        void StartHop(CritterState state, Critter owner)
        {
            // Stops other creatures scaring the frog during the hop; RelaxingMovement turns this
            // back on after 0.5 s of rest.
            Group.GetsScaredByOtherCreatures = false;
            // A cloneable frog spawns one sibling on its first hop while the group holds fewer
            // than 3 critters, then loses the ability.
            if (mCanClone && Group.Critters.Count < 3)
            {
                SpawnClone();
                mCanClone = false;
            }

            // Flat direction from threat to frog, normalised below only when non-zero, so a frog
            // exactly on the threat gets its heading from the random jitter alone.
            Vector3f hopAwayDir = Position - Group.Threat.Position;
            hopAwayDir.Z = 0f;
            float normLen = hopAwayDir.Length;

            // mNumHops - mQueuedHops is the 0-based place in the sequence: with 3 of 3 queued this
            // reads hop 0, then 1, then 2. The read must come before NextSequenceIndex below, or
            // the last hop would come from the next sequence.
            HopData hd = mMyTypeInitData.GetHopData(mNumHops - mQueuedHops);
            --mQueuedHops;

            World.EventPinboard.AddEvent(Position, EventPinboard.EvType.Scary, Group.GlobalId);

            // The cursor advances once the sequence's last hop launches, so the next trigger plays
            // the following sequence.
            if (mQueuedHops == 0)
            {
                mMyTypeInitData.NextSequenceIndex();
            }

            // Hop ids are 1-based in HopData, hence the -1 before indexing the cue bank.
            int hopSound = hd.GetSoundId(World.RNG) - 1; // Cues referred to by 1-based index.
            state.CueSoundFromBank(mHopCue, 1f, hopSound);

            if (normLen > 0f)
            {
                hopAwayDir *= (1f / normLen);
            }

            // Random jitter of up to 0.53 per axis scatters the heading; renormalising afterwards
            // leaves speed to mHopVelX alone.
            float randFactor = 0.53f;
            hopAwayDir.X += World.RNG.RandomInRange(-1f, 1f) * randFactor;
            hopAwayDir.Y += World.RNG.RandomInRange(-1f, 1f) * randFactor;
            hopAwayDir.Normalize();

            // The unit direction is scaled by the horizontal speed and the vertical speed is set
            // to twice the base speed. Under HoppingMovement's gravity of 5, a 0.75 hop rises at
            // 1.5, peaks after 0.3 s and lands about 0.6 s after launch on flat ground.
            mHopVelX = GetHorizontalHopVel(hd, hopAwayDir);
            hopAwayDir *= mHopVelX;
            hopAwayDir.Z = hd.vel * 2f;
            this.BugVel = hopAwayDir;
        }

        private float GetHorizontalHopVel(HopData hd, Vector3f hopAwayDir)
        {
            // Projects the player's horizontal velocity onto the hop direction and takes the
            // larger of that and the base speed: base 0.75 with a player closing at 2 along the
            // hop line gives 2.
            float threateningAmount = World.Player.VelXY.DotProduct(hopAwayDir.XY);
            return Math.Max(hd.vel, threateningAmount);
        }

        void SpawnClone()
        {
            Group.SpawnCritter(Position);
        }

        void HoppingMovement(CritterState state, Critter owner, float timeDelta)
        {
            // Clearing excitement every hopping tick makes croak build-up restart from 0 after
            // each landing.
            mCroakExcitement = 0f;
            // Gravity of 5 units per second squared, then explicit Euler steps of velocity and
            // position.
            BugVel += new Vector3f(0f, 0f, -5f) * timeDelta;
            Vector3f vel = BugVel;

            if (vel.LengthSquared > 0f)
                FacingAngle = Utils.RadToDeg(BugVel.Direction);
            Position += BugVel * timeDelta;

            UpdateFeet(Foot.Mode.Jump, timeDelta);
            UpdateSparks(timeDelta);
        }

        bool LandCheck(CritterState state, Critter owner)
        {
            Vector3f vel = BugVel;
            // Only a descending frog can land; on the launch tick it still sits at terrain height,
            // and this test keeps it from landing at once.
            if (vel.Z < 0f)
            {
                float z = World.GetTerrainHeight(Position.X, Position.Y);
                return z >= Position.Z;
            }
            return false;
        }

        void RelaxingMovement(CritterState state, Critter owner, float timeDelta)
        {
            if (state.TimeInState > 0.5f)
            {
                Group.GetsScaredByOtherCreatures = true;
            }

            // Excitement gain per second runs from 0.1 when dry to 2.5 at full rain, scaled by the
            // per-frog mExcitementScalar.
            float txRatio = Utils.Lerp(mLowStimCroakGapInv, mHighStimCroakGapInv, mRainStimulus);
            mCroakExcitement += txRatio * timeDelta * mExcitementScalar;

            DoProxSound(state);
            
            // Faces the player while resting; the facing is left alone when the XY offset is zero.
            Vector2f facingDir = (World.Player.Position - Position).XY;
            if (facingDir.LengthSquared > 0f)
                FacingAngle = Utils.RadToDeg(facingDir.Direction);

            // Queues a full sequence only when none is pending and the threat is both in range and
            // moving; the count comes from the sequence under the cursor, matching what GetHopData
            // reads.
            if (mQueuedHops == 0 && Group.Threat.InTriggerRange && Group.Threat.Moving)
            {
                mNumHops = mMyTypeInitData.hopSequences[mMyTypeInitData.globalCurrentSequenceIndex].Length;
                mQueuedHops = mNumHops;
            }

            UpdateFeet(Foot.Mode.Walk, timeDelta);
            UpdateSparks(timeDelta);
        }

        private bool IsPlayerNearby()
        {
            return Group.Threat.InTriggerRange;
        }

        private void DoProxSound(CritterState state)
        {
            // Remaps rain stimulus from the 0.4–0.6 band onto 0–1, clamped, and splits unit volume
            // between the rain tune and the proximity cue; at 0.5 each gets 0.5.
            float rainMix = Utils.Lerp(mRainStimulus, 0.4f, 0.6f, 0f, 1f, true);
            state.CueSound(mRainTuneCue, rainMix);
            state.CueSound(mProximityCue, 1f - rainMix);
        }

        internal override void Update(float time)
        {
            base.Update(time);

            if (World.CloudLayer.IsRaining())
            {
                bool cloudCloseToUs = World.CloudLayer.CloudCoverAtPos(this.Position);
                if (cloudCloseToUs == false)
                {
                    // Only when no cloud is overhead now does it look mPredictionTime (17) seconds
                    // ahead.
                    cloudCloseToUs = World.CloudLayer.CloudCoverAtPosInFuture(this.Position, mPredictionTime);
                }

                float rainStim = cloudCloseToUs ? 1f : 0f;
                Utils.StepTowards(ref mRainStimulus, rainStim, mTimeToRegisterRainInv, mTimeToForgetRainInv, time);
            }
            else
            {
                // Without rain the stimulus drops to 0 at once instead of fading at the forget
                // rate.
                mRainStimulus = 0f;
            }
        }

        public override void Draw()
        {
            base.Draw();
            if (CurrentAnimation != null)
            {
                // Unit vector and distance from frog to camera, shared by every foot and sparkle
                // draw; left unnormalised when the camera sits exactly on the frog.
                Vector3f viewVec = World.TxRenderer.Camera.Position - Position;
                float dist = viewVec.Length;
                if (dist > 0f)
                {
                    viewVec /= dist;
                }

                ColorF modulate = World.ClutManager.GetColor(ColorName);
                for (int i = 0; i < mFeet.Length; ++i)
                {
                    if (mFeet[i] != null)
                    {
                        mFeet[i].Draw(viewVec, dist, modulate);
                    }
                }

                if (mSparkles != null)
                {
                    for (int i = 0; i < mSparkles.Length; ++i)
                    {
                        // The sparkle animation is shared, so one of its 5 frames is chosen at
                        // random just before each sparkle draws, letting each flicker separately
                        // every frame.
                        mSparkleAnim.CurrentFrame = World.RNG.Next(5);
                        mSparkles[i].Draw(mSparkleAnim, viewVec, dist, modulate);
                    }
                }
            }
        }

        private void UpdateSparks(float time)
        {
            if (mSparkles != null)
            {
                // Adding the interval rather than resetting keeps any overshoot, so the average
                // stays at one sparkle per 0.056 s, though one call moves at most one sparkle.
                mTimeTilNextSparkle -= time;
                if (mTimeTilNextSparkle < 0f)
                {
                    mTimeTilNextSparkle += mTimeBetweenSparkles;
                    Vector3f sparkPos = World.RNG.RandomVec3fDir();
                    sparkPos *= 0.3f;
                    sparkPos += Position;
                    // Round-robin index into the ring, so the oldest sparkle is always the one
                    // moved.
                    mSparkles[mNextSparkleToUpdate].SetPosition(sparkPos);
                    ++mNextSparkleToUpdate;
                    mNextSparkleToUpdate %= mSparkles.Length;
                }
            }
        }

        private void ResetFeet()
        {
            Vector3f aheadVec, rightVec;
            GetFacingVectors(out aheadVec, out rightVec);

            // Fixed mode with zero elapsed time re-seats both feet against the current facing;
            // hiding and repositioning use it so the feet match the new spot.
            for (int i = 0; i < 2; ++i)
            {
                mFeet[i].Update(Foot.Mode.Fixed, aheadVec, rightVec, 0f);
            }
        }

        protected override void OnReposition()
        {
            ResetFeet();
        }

        /// <summary>
        /// Length of the sequence queued at the last trigger; with mQueuedHops it yields the index
        /// of the next hop.
        /// </summary>
        int mNumHops;
        /// <summary>
        /// Hops still to launch; 0 means no sequence is pending and a new trigger may queue one.
        /// </summary>
        int mQueuedHops;

        float mTimeTilNextSparkle;
        int mNextSparkleToUpdate;

        private void UpdateFeet(Foot.Mode mode, float time)
        {
            Vector3f aheadVec, rightVec;
            GetFacingVectors(out aheadVec, out rightVec);

            if (Jalromex.Core.Game.Keys.KeyJustPressed(Key.T) && mFeet[2] != null)
            {
                mFeet[2].CurrentFrame = World.RNG.Next(8);
            }

            for (int i = 0; i < 2; ++i)
            {
                // Feet show frame 1 in the air and frame 0 on the ground.
                if (mode == Foot.Mode.Jump)
                {
                    mFeet[i].CurrentFrame = 1;
                }
                else
                {
                    mFeet[i].CurrentFrame = 0;
                }
                mFeet[i].Update(mode, aheadVec, rightVec, time);
            }

            if (mFeet[2] != null)
            {
                mFeet[2].Update(Foot.Mode.Adjust, aheadVec, rightVec, time);
            }
        }

        private void GetFacingVectors(out Vector3f aheadVec, out Vector3f rightVec)
        {
            // Facing is stored in degrees; the right vector is the facing turned by +90°.
            aheadVec = new Vector3f(Utils.DegToRad(FacingAngle));
            rightVec = new Vector3f(Utils.DegToRad(FacingAngle + 90f));
        }

        public override void OnSeasonChange()
        {
            base.OnSeasonChange();
            if (World.CurrentSeason == (int)Season.Autumn)
            {
                SetStartState(State.Hidden);
            }
            if (mFeet[2] != null)
            {
                switch (World.CurrentSeason)
                {
                    case (int)Season.Spring:
                        mFeet[2].CurrentFrame = World.RNG.RandomBool() ? 1 : 4;
                        break;
                    case (int)Season.Summer:
                        mFeet[2].CurrentFrame = World.RNG.RandomBool() ? 5 : 7;
                        break;
                    case (int)Season.Autumn:
                        mFeet[2].CurrentFrame = World.RNG.RandomBool() ? 0 : 6;
                        break;
                    case (int)Season.Winter:
                        mFeet[2].CurrentFrame = World.RNG.RandomBool() ? 2 : 3;
                        break;
                }
            }
        }

        public override void OnVignetteChange(VignetteManager.VigType vigType, bool start)
        {
        }
    }
}
