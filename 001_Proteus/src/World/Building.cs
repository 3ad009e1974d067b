/*
 * A world object built from its WDBI_Building database entry and drawn with an optional, lazily
 * loaded model before the base drawing. When marked as an avenue stone, each update checks the
 * player's distance and side of the stone. A nearby player hears a proximity cue, and crossing the
 * stone's facing line plays a passing sound and spawns sparks, both reduced by the nighttime
 * factor.
 */
using System;
using Proteus.Game;
using Jalromex.World;
using Jalromex.Maths;
using Jalromex.Animationery;
using MonoSource;
using Jalromex.Core;
using Jalromex.Drawing;

namespace Proteus.World
{
    class Building : WorldObject
    {
        #region General Units

        private WDBI_Building mInitData;
        public WDBI_Building InitData
        {
            get { return mInitData; }
        }

        public Building(string typename, Vector3f pos, GameWorld world)
            :base (typename, pos, world)
        {
			// The cast throws if the database item for typename is not a WDBI_Building.
			mInitData = (WDBI_Building)world.WorldDatabase.GetItem(typename) ;
            this.ColorName = this.mInitData.ColorName;
            InitCommon(this.mInitData);

            if (mInitData.Billboard != null)
            {
                LoadBillboard(mInitData.Billboard);
                this.BillboardResFactor = 1;
                // A random starting frame and a random flip give each billboard building its own
                // look.
                CurrentAnimation.CurrentFrame = world.RNG.Next(this.mCurrentAnimation.GetNumFrames());
                this.BillboardFlip = World.RNG.RandomBool();
            }
        }

        #endregion General Units



        bool mIsAvenueStone;
        int mPassingSoundIndex;
        internal void EnablePassingSound()
        {
            // Only this flag turns on the per-update proximity and passing-sound checks.
            mIsAvenueStone = true;
            mPassingSoundIndex = World.RNG.Next(8) + 1; 
        }


        public override void Draw()
        {
            // The model loads on first draw, with its name lower-cased.
            if ((mInitData.Model != null)&&(Model == null))
            {
                LoadModel(mInitData.Model.ToLower());
            }

            if (Model != null)
            {
                ColorF color = World.ClutManager.GetColor(mInitData.ColorName);
                Model.Draw(this.FacingAngle, this.Position, color );
                float radius = this.CollisionRadius;
            }

            base.Draw();
        }

        float mCurrentPlayerDot;

        private void UpdatePassingSound(float time)
        {
            // The previous dot is kept so that a sign change between two updates can be detected.
            float oldDot = mCurrentPlayerDot;

            float dist;
            mCurrentPlayerDot = GetPlayerDot(out dist);

            if (dist < 1.5f)
            {
                // Proximity volume: a distance of 0.5 or less gives 1, 1.5 gives 0, and 1.0 gives
                // 0.5.
                float factor = Utils.Lerp(dist, 0.5f, 1.5f, 1,0, true);

                if (factor > 0)
                {
                    World.AudioManager.Cue("avenue_proximity", factor);
                }

                // Fires only on the update where the dot goes from positive to zero or below while
                // within 1.5; a crossing the other way, or farther off, plays nothing.
                if (oldDot > 0 && mCurrentPlayerDot <= 0)
                {
                    float nightFactor = World.VignetteManager.EffectiveNighttimeFactor;
                    if (nightFactor < 1)
                    {
						factor *= (1-nightFactor);
                        World.AudioManager.SetIndex("stone pass", World.SeasonTransitionGate.GetNextPassingSound());
                        World.AudioManager.Cue("stone pass", factor);
						// The spark count falls with night: a factor of 0 gives 9 sparks and 0.5
						// gives 4, while at full night nothing is played or spawned.
						World.SeasonTransitionGate.SpawnClueSparkCloud(Position + new Vector3f(0, 0, 0.3f), (int)((1 - nightFactor) * 9));
                    }
                }
            }

            
        }

        private float GetPlayerDot(out float playerDist)
        {
            // Vector from the player to the stone in the ground plane; height is ignored.
            Vector2f toPlayer = (this.Position - World.Player.Position).XY;
            if (toPlayer.IsZero()) { playerDist = 0; return 0; }
            // The return value of Normalize is taken as the distance.
            playerDist = toPlayer.Normalize();

            // The stone's facing is turned back a quarter turn (π/2) before the dot product; the
            // sign of the result tells which side of the stone the player is on.
            Vector2f FacingDir = new Vector2f(Utils.DegToRad(this.FacingAngle) - .5f * Utils.Pif);

            return FacingDir.DotProduct(toPlayer);
        }

		internal override void Update (float time)
		{
			base.Update (time);
            if (mIsAvenueStone){UpdatePassingSound(time);}

		}
    }



    #region structs

    public struct Intensity{
        public string colorTag;
		public string audioTag;
        public float amount;

		public Intensity(string audioTag_, string colorTag_, float amount_) {
			colorTag = colorTag_;
			audioTag = audioTag_;
			amount = amount_;
		}
    }

    #endregion structs
}
