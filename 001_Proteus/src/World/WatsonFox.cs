/*
 * A fox that peeks from behind a tree in the player's view. Sleeping waits for a timer and
 * vignette permission. Calling picks a tree, Emerging slides the fox out sideways, and Waiting
 * watches until time runs out or the player gets close. Submerging slips it back, or it dissolves
 * when the player is very near. mTimesHiddenUntilSuprise counts the emergences, and once it
 * reaches zero the next hide becomes a dissolve. A tree position with negative Z marks "no tree"
 * for both movement and the abort check.
 */
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using System;
using Jalromex.AI;

namespace Proteus.World
{
	public class WatsonFox : Critter
	{
		private const int framesize = 32;
		/// <summary>
		/// Emergences allowed before the surprise dissolve. Update also passes this value, 4, into
		/// the distance-based Lerp for animation speed.
		/// </summary>
		private const int mMaxTimesHiddenUntilSuprise = 4;
		private static AnimInitData emergingAid = new AnimInitData("watson", framesize, 0, 0, 8, false);
		private static AnimInitData hidingAid = new AnimInitData("watson", framesize, 0, 1, 8, false);
		private static AnimInitData watchingAid = new AnimInitData("watson", framesize, 0, 2, 4, true);
		private static AnimInitData dissolvingAid = new AnimInitData("watson", framesize, 0, 3, 6, false);
		/// <summary>
		/// +1 or -1, choosing which side of the trunk the fox leans out from. Negative values also
		/// flip the billboard.
		/// </summary>
		private float mOutFromTreeSign;
		/// <summary>
		/// Progress from 0 (hidden) to 1 (fully out), eased in OtherSideOfTreeMovement.
		/// </summary>
		private float mOutFromTreeLinear;
		private float mOutFromTreeMaxDist;
		private float mBehindTreeHeight;
		private Vector3f mTreePos;
		/// <summary>
		/// Starts at 0, so the first wake only needs FoxCanAppear.
		/// </summary>
		private float mSleepTime;
		private float mMaxAppearTime;
		private int mTimesHiddenUntilSuprise = mMaxTimesHiddenUntilSuprise;

		#region initialization

		public WatsonFox(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
			: base(group, localId, additionalInfo, typename, pos, world)
		{
			BillboardResFactor = 6;
			// Update overwrites AnimSpeedScale every frame from the player distance.
			AnimSpeedScale = 0.65f;

			float soundAttenuation = 0.5f;

			mFSM.AddState(new CritterState(this, State.Sleeping)
				.WithConditionTransition(TimeToWakeCheck, State.Calling)
				.WithSoundAttenuation(soundAttenuation)
				);
			mFSM.AddState(new CritterState(this, State.Calling)
				.WithStartEvent(StartCalling)
				.WithMovement(OtherSideOfTreeMovement)
				.WithConditionTransition(AbortAppearanceCheck, State.Sleeping)
				.WithTimeTransition(0.5f, State.Emerging)
				.WithSoundAttenuation(soundAttenuation)
				);
			mFSM.AddState(new CritterState(this, State.Emerging, emergingAid)
				.WithStartEvent(StartEmerging)
				.WithMovement(OtherSideOfTreeMovement)
				.WithAnimTransition(1, State.Waiting)
				.WithSound("arpspirit")
				.WithSoundAttenuation(soundAttenuation)
				);
			mFSM.AddState(new CritterState(this, State.Waiting, watchingAid)
				.WithStartEvent(StartWaiting)
				.WithMovement(OtherSideOfTreeMovement)
				.WithConditionTransition(TimeToDuckBackCheck, State.Submerging)
				.WithConditionTransition(TimeToDissolveCheck, State.Panicking)
				.WithSoundAttenuation(soundAttenuation)
				);
			mFSM.AddState(new CritterState(this, State.Submerging, hidingAid)
				.WithStartEvent(StartHiding)
				.WithSound("watson_pad")
				.WithMovement(OtherSideOfTreeMovement)
				.WithConditionTransition(SupriseDissolveCheck, State.Panicking)
				.WithAnimTransition(1, State.Sleeping)
				.WithSoundAttenuation(soundAttenuation)
				);
			mFSM.AddState(new CritterState(this, State.Panicking, dissolvingAid)
				.WithStartEvent(StartDissolving)
				.WithSound("watson_pad")
				.WithAnimTransition(1, State.Sleeping)
				.WithSoundAttenuation(soundAttenuation)
				);

			SetStartState(State.Sleeping);

		}



		internal override void Update(float time)
		{
			// Cues the proximity sound every frame while the vignette lets the fox appear,
			// whatever state it is in.
			if (World.VignetteManager.FoxCanAppear)
			{
				(mFSM.CurrentState as CritterState).CueSound("watson_proximity", 1f);
			}
			float distFromPlayer = (Position - World.Player.Position).Length;
			AnimSpeedScale = Utils.Lerp(distFromPlayer, 1f, mMaxTimesHiddenUntilSuprise, 0.75f, 0.45f, true);
			base.Update(time);
		}

		private void StartCalling(CritterState state, Critter owner)
		{
			//find a tree to converse beside!
			Tree commTree = FindTreeInRegion(Group.HomeRegion, ScoreFoxTree);
			if(commTree != null)
			{
				mTreePos = commTree.Position;
			}
			else
			{
				mTreePos = new Vector3f(0, 0, -1);
			}
		}

		/// <summary>
		/// Great for making critters that might appear while the player is walking near,
		/// trusting in the weirdness of just how close they have to get for a 'co-incidence'.
		/// </summary>
		private float ScoreFoxTree(Tree candidateTree)
		{
			// Only trees inside half the field of view around the player's facing direction, and
			// more than 2.5 away, score. The score is squared XY distance minus 6.25, so the
			// nearest one wins. A tree 3 ahead scores 9 - 6.25 = 2.75; a tree 2 ahead scores
			// MaxValue.
			float tooClose = 2.5f;
			tooClose *= tooClose;
			Vector3f treetopRel = candidateTree.Position - World.Player.Position;
			Vector2f cand = treetopRel.XY;
			float lookDot = World.Player.AheadVec.XY.DotProduct(cand.NormalizedVersion());
			// The clamp keeps rounding from pushing the dot product outside Acos's domain.
			Utils.Clamp(ref lookDot, -1f, 1f);
			float deg = Utils.RadToDeg((float)Math.Acos(lookDot));
			if(Math.Abs(deg) < World.GetFOV()*0.5f)
			{
				float score = cand.LengthSquared - tooClose;
				if(score > 0f)
				{
					return score;
				}
			}
			return Single.MaxValue;
		}

		private void StartEmerging(CritterState state, Critter owner)
		{
			// Random peek height of 0.2 to 0.35 above the terrain, a random side, a 0.35 reach and
			// 2.5 to 4.5 s in view. Each emergence uses up one of the four.
			mBehindTreeHeight = World.RNG.RandomInRange(0.2f, 0.35f);
			mOutFromTreeSign = World.RNG.RandomSign();
			BillboardFlip = mOutFromTreeSign < 0f;
			mOutFromTreeLinear = 0f;
			mOutFromTreeMaxDist = 0.35f;
			mMaxAppearTime = World.RNG.RandomInRange(2.5f, 4.5f);
			mTimesHiddenUntilSuprise--;
		}

		private void StartWaiting(CritterState state, Critter owner)
		{
		}

		private void StartHiding(CritterState state, Critter owner)
		{
			// A normal hide sleeps 6.5 to 26.5 s. A dissolve sleeps 3.5 to 8.5 s and restores the
			// count to four.
			mSleepTime = World.RNG.RandomInRange(6.5f, 26.5f);
		}

		private void StartDissolving(CritterState state, Critter owner)
		{
			mSleepTime = World.RNG.RandomInRange(3.5f, 8.5f);
			mTimesHiddenUntilSuprise = mMaxTimesHiddenUntilSuprise;
		}

		private void OtherSideOfTreeMovement(CritterState state, Critter owner, float timeDelta)
		{
			if (mTreePos.Z < 0)
			{
				return;
			}
			switch (state.Name)
			{
				case State.Emerging:
					Utils.StepTowards(ref mOutFromTreeLinear, 1f, 0.5f, 0.5f, timeDelta);
					break;

				case State.Submerging:
					Utils.StepTowards(ref mOutFromTreeLinear, 0f, 0.5f, 0.5f, timeDelta);
					break;
			}
			// Ease-out curve 1 - (1 - t)²: t = 0.5 gives 0.75, so the fox is 0.2625 to the side of
			// the trunk with the 0.35 reach.
			float scale = 1 - mOutFromTreeLinear;
			scale *= scale;
			scale = 1 - scale;
			scale *= mOutFromTreeSign * mOutFromTreeMaxDist;
			Vector3f toPlayer = World.Player.Position - mTreePos;
			toPlayer.Z = 0f;
			toPlayer.Normalize();
			Vector3f r = toPlayer.CrossProduct(Vector3f.UnitZ);
			// Places the fox 0.25 behind the tree on the side away from the player and shifts it
			// sideways along the horizontal perpendicular. Its height is terrain plus the peek
			// height, read at the previous XY.
			Vector3f v = mTreePos + toPlayer * -0.25f + r * -scale;
			v.Z = World.GetTerrainHeight(Position.X, Position.Y) + mBehindTreeHeight;
			Position = v;
		}

		#endregion

		#region conditions & transitions

		private bool TimeToWakeCheck(CritterState state, Critter owner)
		{
			// Wakes only after mSleepTime has passed and while the vignette allows.
			if (state.TimeInState > mSleepTime && World.VignetteManager.FoxCanAppear)
			{
				return true;
			}
			return false;
		}

		public float GetPlayerDist()
		{
			PlayerObject play = World.Player;
			Vector3f playerpos = play.Position;
			float dist = (Position - playerpos).Length;
			return dist;
		}

		private bool AbortAppearanceCheck(CritterState state, Critter owner)
		{
			float dist = GetPlayerDist();
			// Calls the appearance off when the player is within 2 or no tree was found.
			return (dist < 2f || mTreePos.Z < 0f); //compare distance between player to fox
		}

		private bool TimeToDuckBackCheck(CritterState state, Critter owner)
		{
			if (state.TimeInState > mMaxAppearTime)
			{
				return true;
			}
			// compare distance between fox and player, between 2 and 1 metres
			float dist = GetPlayerDist();
			// The fox ducks back when its time is up or the player is 1 to 2 away. Closer than 1,
			// TimeToDissolveCheck sends it to Panicking instead.
			return dist < 2f && dist > 1f;
		}

		private bool SupriseDissolveCheck(CritterState state, Critter owner)
		{
			// Dictates how many times fox will hide until it 'surprises' the player and prepares to dissolve
			return mTimesHiddenUntilSuprise <= 0;
		}

		private bool TimeToDissolveCheck(CritterState state, Critter owner)
		{
			//Compare distance between player and fox
			float dist = GetPlayerDist();
			return dist < 1f;
		}

		#endregion

		public override void OnSeasonChange()
		{
			// Any season change sends the fox straight back to Sleeping.
			mFSM.Reset(State.Sleeping);
		}
	}
}
