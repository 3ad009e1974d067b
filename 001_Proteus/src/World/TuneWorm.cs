/*
 * Drives sedentary worms that sing in a chain and hide from danger. Each worm starts Hidden and
 * emerges after 5 s when no threat is in range and the time of day is in the singing list. It then
 * sits Relaxing, and after 5 s it sings a note and sends "sing" onward. A Relaxing worm that
 * receives "sing" waits the group's song rhythm and answers the same way. A threat, or the end of
 * the singing hours, sends the worm through Panicking and Submerging back to Hidden, where the
 * group is asked for a new position.
 */
using System;
using System.Collections.Generic;
using Jalromex;
using Jalromex.AI;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using MonoSource;

namespace Proteus.World
{
	/// <summary>
	/// Large, brightly coloured sedentary worms that sing a lot, and get scared easily.
	/// </summary>
	internal class TuneWorm: Critter
	{
		private readonly List<string> singingTimes =
			new List<string> { "dawn1", "dawn2", "dawn3", "preNoon", "noon", "postNoon" };

		public TuneWorm(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
			: base(group, localId, additionalInfo, typename, pos, world)
		{
			// Set on the group, not the worm, so every worm constructed sets the same flag.
			group.HasSong = true;

			// These guys'll disappear on any little thing.
			Group.GetsScaredByOtherCreatures = true;

			mThinkingSpeed = World.RNG.RandomInRange(0.75f, 1.25f);
			BillboardResFactor = 6;
			BillboardFlip = World.RNG.RandomBool();

			const int animFrameCount = 24;

			// The sprite sheet name comes from additionalInfo, so each group can pick its own
			// sheet.
			AnimInitData synthAID = new AnimInitData(additionalInfo, animFrameCount, 0, 0, 5, false);
			AnimInitData idleBeatAID = new AnimInitData(additionalInfo, animFrameCount, 0, 1, 5, true);
			AnimInitData singBeatAID = new AnimInitData(additionalInfo, animFrameCount, 0, 2, 5, true);
			AnimInitData singSynthAID = new AnimInitData(additionalInfo, animFrameCount, 0, 3, 5, false);
			AnimInitData panicBeatAID = new AnimInitData(additionalInfo, animFrameCount, 0, 4, 5, true);
			AnimInitData panicSynthAID = new AnimInitData(additionalInfo, animFrameCount, 0, 5, 5, false);

			// Alternative Metal Worm.

			string loopingSound = null;
			// The "wormcritter2" sheet uses 16-frame animation data and a looping sound. With any
			// other sheet, loopingSound stays null.
			if (additionalInfo == "wormcritter2")
			{
				const int newAnimFrameCount = 16;

				synthAID = new AnimInitData(additionalInfo, newAnimFrameCount, 0, 0, 8, false);
				idleBeatAID = new AnimInitData(additionalInfo, newAnimFrameCount, 0, 2, 4, true);
				singBeatAID = new AnimInitData(additionalInfo, newAnimFrameCount, 0, 2, 4, true);
				singSynthAID = new AnimInitData(additionalInfo, newAnimFrameCount, 0, 3, 4, false);
				panicBeatAID = new AnimInitData(additionalInfo, newAnimFrameCount, 0, 4, 4, true);
				panicSynthAID = new AnimInitData(additionalInfo, newAnimFrameCount, 0, 5, 4, false);

				loopingSound = "metal critter loop";
			}

			// Each entry to Hidden flags the group to request a new position.
			mFSM.AddState(new CritterState(this, Critter.State.Hidden)
			         .WithConditionTransition(new CheckCondition(StopHidingCheck), Critter.State.Emerging)
					.WithStartEvent(new TransitionCallback(RequestNewGroupPos)));

			mFSM.AddState(new CritterState(this, Critter.State.Emerging, synthAID)
			         .WithAnimTransition(1, Critter.State.Checking)
				.WithSound("wormemerge"));

			mFSM.AddState(new CritterState(this, Critter.State.Checking, idleBeatAID)
				.WithConditionTransition(new CheckCondition(DangerSpottedCheck), Critter.State.Panicking)
				.WithTimeTransition(1, Critter.State.Relaxing));

			// Only Relaxing has the "sing" message transition, so a worm that is Checking, Calling
			// or already responding does not answer a note.
			mFSM.AddState(new CritterState(this, Critter.State.Relaxing, singBeatAID)
			         .WithConditionTransition(new CheckCondition(DangerSpottedCheck), Critter.State.Panicking)
			         .WithTimeTransition(5, Critter.State.Calling)
			         .WithMessageTransition("sing", Critter.State.PreparingToRespond)
			         .WithSoundContinuous(loopingSound));

			mFSM.AddState(new CritterState(this, Critter.State.Waiting, singBeatAID)
			         .WithConditionTransition(new CheckCondition(DangerSpottedCheck), Critter.State.Panicking)
			         .WithSoundContinuous(loopingSound));

			// Calling and Responding both play a song note and pass "sing" on, which carries the
			// chain from worm to worm.
			mFSM.AddState(new CritterState(this, Critter.State.Calling, singSynthAID)
			         .WithConditionTransition(new CheckCondition(DangerSpottedCheck), Critter.State.Panicking)
	                 .WithAnimTransition(1, Critter.State.Relaxing)
			         .WithSongNote().WithMessageToNext("sing")
			         .WithSoundContinuous(loopingSound));

			// The pause before answering is the group's SongRhythm.
			mFSM.AddState(new CritterState(this, Critter.State.PreparingToRespond, singBeatAID)
			         .WithConditionTransition(new CheckCondition(DangerSpottedCheck), Critter.State.Panicking)
			         .WithTimeTransition(group.InitData.SongRhythm, Critter.State.Responding)
			         .WithSoundContinuous(loopingSound));

			mFSM.AddState(new CritterState(this, Critter.State.Responding, singSynthAID)
			         .WithConditionTransition(new CheckCondition(DangerSpottedCheck), Critter.State.Panicking)
			         .WithAnimTransition(1, Critter.State.Relaxing)
			         .WithSongNote().WithMessageToNext("sing")
			         .WithSoundContinuous(loopingSound));

			// Panic lasts 0.5 s and plays a sound cue chosen by the group's song type.
			mFSM.AddState(new CritterState(this, Critter.State.Panicking, panicBeatAID)
			         .WithTimeTransition(0.5f, Critter.State.Submerging)
			         .WithStartEvent(new TransitionCallback(StartPanic))
			         .WithSound("wormpanic" + group.InitData.SongType));

			mFSM.AddState(new CritterState(this, Critter.State.Submerging, panicSynthAID)
			         .WithAnimTransition(1, Critter.State.Hidden));

			// These guys won't simply spawn - they always start off underground.

			SetStartState(Critter.State.Hidden);
		}

		/// <summary>
		/// Emerging needs more than 5 s underground, no threat in trigger range and a singing time
		/// of day.
		/// </summary>
		private bool StopHidingCheck(CritterState state, Critter owner)
		{
			return (state.TimeInState > 5.0f) && 
				(!owner.Group.Threat.InTriggerRange) && TimeToWakeCheck(state, owner);
		}

		private bool DangerSpottedCheck(CritterState state, Critter owner)
		{
			// The end of the singing hours counts as danger, so worms also panic and hide when the
			// singing period ends.
			return owner.Group.Threat.InTriggerRange || TimeToSleepCheck(state, owner);
		}

		private bool TimeToWakeCheck(CritterState state, Critter owner)
		{
			return singingTimes.Contains(World.CelestialSphere.CurrentTimeOfDay);
		}

		private bool TimeToSleepCheck(CritterState state, Critter owner)
		{
			return !singingTimes.Contains(World.CelestialSphere.CurrentTimeOfDay);
		}

		private void StartPanic(CritterState state, Critter owner)
		{
			// Posts a Scary event at the group's position, tagged with the group's global id.
			World.EventPinboard.AddEvent(Group.Position, EventPinboard.EvType.Scary, Group.GlobalId);
		}

		private void RequestNewGroupPos(CritterState state, Critter owner)
		{
			owner.Group.RequestNewPosition = true;
		}
	}
}
