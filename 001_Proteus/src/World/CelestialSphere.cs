/*
 * Keeps the game clock (day and hour) and the sky that follows it: several hundred stars, a
 * recurring nova, an optional wandering star, the sun, the moon and meteors. Each Update scales
 * the accelerated frame time by divine time-skip effects, converts it to game hours using the
 * configured day length and TimeFreeze, and wraps the hour into a day count. It then moves the
 * meteors, rotates every body into terrain space by hour and latitude, and blends the two
 * surrounding times of day for the audio and palette managers. After that it advances the star
 * pulse and reports the sun angle to the player. Render draws all bodies and meteors with depth
 * testing and fog turned off.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using Jalromex.Maths;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Debugging;
using Proteus.Game;
using SdlDotNet;
using SdlDotNet.Input;
using Tao.OpenGl;

namespace Proteus.World
{
    public class CelestialSphere
    {
        /// <summary>
        /// Rate at which TimeFreeze climbs back to 1 per unit of user time. From 0 it takes 5 units
        /// to fully thaw.
        /// </summary>
        const float TIME_FREEZE_THAW_RATE = 0.2f;

        /// <summary>
        /// Multiplies the flow of game hours: 0 stops the clock and 1 is normal speed. Being an
        /// auto property, it starts at 0, so the clock ramps in as Update thaws it.
        /// </summary>
        public float TimeFreeze
        {
            get;
            set;
        }
        public int CurrentDay
        {
            get
            {
                return mCurrentDay;
            }
        }
        float mCurrentHour = 10;
        public float CurrentHour
        {
            get
            {
                return mCurrentHour;
            }
        }
        public void SetHour(float hour)
        {
            // A new hour lower than the current one is treated as passing midnight. For example,
            // going from 22 to 3 counts one new day.
            if (hour < mCurrentHour)
                mCurrentDay++;
            mCurrentHour = hour;
        }
        float mGameDayDurationMinutes = 15;
        float mLatitude = 35;
        bool mEarthwiseRotation = true;

        int mCurrentDay;
        GameWorld mWorld;

        Dictionary<string, CelestialBody> mCelestialBodies = new Dictionary<string, CelestialBody>();

        CelestialBody mSun;
        CelestialBody mNova;
        List<WanderingStar> mWanderingStars;
        MeteorDispenser mMeteorDispenser;
        float mTimeUntilNextNova;

        Matrix mLatitudeMat;

        // Size of the stars is in 'real' units, but not orders of magnitude away from the nearby planets
        public const float MIN_STAR_SIZE = 0.003f;
        const float MAX_STAR_SIZE = 0.0065f;
        const float MIN_CONSTEL_STAR_SIZE = 0.0045f;
        const float MAX_CONSTEL_STAR_SIZE = 0.01f;

        const float SECONDS_IN_AN_HOUR = 60f * 60f;
        const float MINUTES_IN_A_DAY = 24f * 60f;

        public GameWorld World
        {
            get
            {
                return mWorld;
            }
        }

        // Times of day
        private Dictionary<string, TimeOfDay> mTimesOfDayTable;
        private List<TimeOfDay> mTimesOfDaySequence;
        private string mCurrentTimeOfDay;

        // Pulse effect
        float mStarPulseFadeInTime = 15;
        float mStarPulseFadeAwayTime = 33;
        float mStarPulseEffect;
        float mStarPulseEffectTarget;
        float mStarPulsePhase;
        float mStarPulsePeriod = 1.5f;

        public CelestialSphere(GameWorld world)
        {
            // Replaces the default of 15 minutes per game day with the configured day length. This
            // figure drives GameSpeedMultiplier.
            mGameDayDurationMinutes = ProteusGame.ProteusInstance.Settings.GetNumber(SettingKey.DayLength);

            mWorld = world;

            // Stars
            for (int i = 0; i < 500; i++)
            {
                Vector2f pos;
                float size;
                if (i > 200)
                {
                    // "Constellations"
                    pos = RandomPosInSky(false);
                    size = mWorld.RNG.RandomInRange(MIN_CONSTEL_STAR_SIZE, MAX_CONSTEL_STAR_SIZE);
                }
                else
                {
                    // "Milky Way"
                    pos = RandomPosInSky(true);
                    size = mWorld.RNG.RandomInRange(MIN_STAR_SIZE, MAX_STAR_SIZE);
                }

                AddBody("star-" + i, CelestialBody.Type.Star, pos, "cel_star1", size);
            }

            // Nova!
            mTimeUntilNextNova = 10;
            // Starts invisible at size 0 until UpdateNova gives it a position and size.
            mNova = AddBody("Nova", CelestialBody.Type.Star, new Vector2f(0, 90), "cel_star1", 0f);

            // Wandering Stars
            mWanderingStars = new List<WanderingStar>();
            // The wandering star exists only in wild worlds and is stored under "sat1" alongside
            // the other bodies, so UpdatePositions and Render treat it like them.
            if (world.WorldInitData.WorldWildness)
            {
                var star = new WanderingStar("sat1",
                    CelestialBody.Type.Star,
                    new Vector2f(120, 0),
                    "cel_star1",
                    MAX_STAR_SIZE * 0.75f);
                star.SetMotion(0, -2.3f);
                mWanderingStars.Add(star);

                mCelestialBodies["sat1"] = star;
            }

            // Sun and moon sit 180 degrees apart in longitude, so they are always on opposite
            // sides of the sky.
            AddBody("Sol", CelestialBody.Type.Sun, new Vector2f(0f, 0f), "cel_sun", 0.25f);
            AddBody("Luna", CelestialBody.Type.Moon, new Vector2f(180f, 0f), "cel_moon", 0.25f);

            mSun = mCelestialBodies["Sol"];

            mMeteorDispenser = new MeteorDispenser(this);

            // Must run after mWorld is assigned, because the time-of-day table is read from the
            // world's init data.
            InitTimesOfDay();
        }

        public static Vector2f RandomPosOnSphere(WwRandom rng, bool onZodiac)
        {
            // Longitude is uniform over 0 to 360 degrees. Latitude comes from acos(2u-1) with u
            // uniform, which spreads points evenly over the sphere's area rather than bunching
            // them at the poles.
            float theta = (float)(rng.NextDouble() * 360d); // Longitude

            double u = rng.NextDouble();
            float phi = (float)Math.Acos((2.0 * u) - 1.0); // Latitude

            if (!onZodiac) 
            {
                phi *= Utils.RadToDeg(phi);
            }

            return new Vector2f(theta, phi);
        }

        Vector2f RandomPosInSky(bool onZodiac) 
        {
            return RandomPosOnSphere(mWorld.RNG, onZodiac);
        }

        float GetNovaInterval()
        {
            return mWorld.RNG.RandomInRange(1f, 10f); // game hours
        }

        void UpdateNova(float elapsedUserTime)
        {
            // Novas appear only outside spring and during the star-pulse hours, that is, after
            // 20:00 or before 04:00.
            if (mWorld.CurrentSeason == Seasons.Spring)
            {
                return;
            }

            if (!IsStarPulseTime())
            {
                return;
            }

            if (mNova.BaseSize > 0.002f)
            {
                // Halves the size every 1/7 of a unit of user time. Going from 0.03 down to 0.002
                // is about 3.9 halvings, or roughly 0.56 units.
                mNova.BaseSize *= (float)Math.Pow(0.5, elapsedUserTime * 7f);
            }
            else
            {
                // Once the nova has faded, it stays hidden while the countdown runs. When the
                // countdown expires, a new nova appears at full size somewhere in the sky and a
                // fresh interval of 1 to 10 is drawn.
                mTimeUntilNextNova -= elapsedUserTime;
                mNova.BaseSize = 0;
                if (mTimeUntilNextNova < 0)
                {
                    mNova.CelestialPosition = RandomPosInSky(false);
                    mNova.BaseSize = 0.03f;
                    mTimeUntilNextNova = GetNovaInterval();
                }
            }
        }

        CelestialBody AddBody(string name, CelestialBody.Type type, Vector2f pos, string col, float size)
        {
            // Assigning by key means a repeated name replaces the earlier body instead of
            // throwing.
            mCelestialBodies[name] = new CelestialBody(name, type, pos, col, size);

            return mCelestialBodies[name];
        }

        float GameSpeedMultiplier
        {
            get
            {
                // Number of game minutes per real minute. With the default 15-minute day this is
                // 1440/15 = 96.
                return MINUTES_IN_A_DAY / mGameDayDurationMinutes;
            }
        }

        void DebugChangeParam(ref float value, float min, float max, float step)
        {
        }

        public void Update(float elapsedUserTime, float elapsedAcceleratedTime)
        {
            // Both warps normally return 1. When a time-skip effect is active, they multiply the
            // frame's time, so night and day skipping can stack.
            elapsedAcceleratedTime *= GetSelectiveTimeWarpFactor(DivEff.TimeSkipNight, false);
            elapsedAcceleratedTime *= GetSelectiveTimeWarpFactor(DivEff.TimeSkipDay, true);

            UpdateNova(elapsedUserTime);

            // Time freezes a bit when camera turns toward the sun.
            if (TimeFreeze < 1f)
            {
                // TimeFreeze thaws in user time, not game time, so it recovers even while the
                // clock is nearly stopped.
                TimeFreeze = Math.Min(1f, TimeFreeze + TIME_FREEZE_THAW_RATE * elapsedUserTime);
            }

            // Convert elapsed seconds into elapsed game hours
            float elapsedGameHours = ConvertToGameHours(elapsedAcceleratedTime);

            // Debugging only
            if (ProteusGame.CheatKeyHeld(Key.P))
            {
                DebugText.DrawString("h = " + mCurrentHour.ToString() + "\n     + " + elapsedGameHours, new Vector2i(400, 70), Color.Wheat);
            }

            // Add to time counter
            mCurrentHour += elapsedGameHours;
            // Wraps at most once per frame, which assumes less than 24 game hours pass in a single
            // Update.
            if (mCurrentHour > 24f)
            {
                mCurrentHour -= 24f;
                mCurrentDay++;
            }
            // This happens when we leave wandering mode and time moves back to what it
            // should be again.
            if (mCurrentHour < 0)
            {
                mCurrentHour += 24f;
                mCurrentDay--;
            }

            // Update sky objects
            mMeteorDispenser.Update(elapsedUserTime);
            UpdatePositions(elapsedAcceleratedTime);
            UpdateTimeOfDay();
            UpdateStarPulse(elapsedUserTime);
            UpdateSunEffects(elapsedUserTime);
        }

        private float GetSelectiveTimeWarpFactor(DivEff divEff, bool day)
        {
            // With no active effect (factor 0 or less), the time flows at the normal rate of 1.
            float factor = World.DivineAdministrator.GetEffect(divEff);

            if (factor > 0f)
            {
                float timeOfDayEffect;
                if (day)
                {
                    // This is the 'no warp' area in open daylight
                    timeOfDayEffect = Utils.Lerp(Math.Abs(GetHoursAwayFromMidnight()), 6, 8, 0, 1, clamp: true);
                }
                else
                {
                    // This is the 'no warp' area in the middle of the night
                    timeOfDayEffect = Utils.Lerp(Math.Abs(GetHoursAwayFromMidnight()), 4, 6, 1, 0, clamp: true);
                }

                timeOfDayEffect = Utils.Sigmoid(timeOfDayEffect);

                // After the sigmoid, the rate is 1 plus 7 times the effect strength times the
                // time-of-day weight, so it reaches at most 8 when both factors are 1.
                return 1f + (7 * factor * timeOfDayEffect);
            }

            return 1f;
        }

        public float ConvertToGameHours(float seconds)
        {
            // Units:-
            // seconds = time that has elapsed in terms of desktop sec
            // (time unit)
            // seconds / SECONDS_IN_AN_HOUR = hours
            // game hours = hours * ( Day Length (GA config) / Real Life day length )
            float realHours = seconds / SECONDS_IN_AN_HOUR;
            // For example, 60 real seconds is 0.0167 hours, which at the default 96x speed and
            // TimeFreeze 1 comes to 1.6 game hours.
            float gameHours = realHours * GameSpeedMultiplier * TimeFreeze;
            return gameHours;
        }

        public void DebugDisplay()
        {
            var timesOfDay = GetCurrentTimeIntensities();
            DebugDisplayTimes(timesOfDay, 180, 50);
            DebugText.DrawString("sunZ: " + mSun.TerrainSpacePos.Z, (Vector2i)new Point(200, 42), Color.DarkGray);
                
            Vector3f campos = mWorld.TxRenderer.Camera.Target - mWorld.TxRenderer.Camera.Position;
            campos.Z = 0;
            campos.Normalize();
            // Converts the camera's horizontal heading into a compass-style angle, then wraps
            // negative results into 0 to 360.
            float camang = 90 - Utils.RadToDeg(campos.Direction);
            if (camang < 0f)
            {
                camang += 360f;
            }

            DebugText.DrawString("hour# " + string.Format("{0:0.0}", mCurrentHour) +
                                " day# " + mCurrentDay +
                                " (day length = " + mGameDayDurationMinutes, (Vector2i)new Point(140, 72), Color.Orange);
        }

        void UpdatePositions(float time)
        {
            // Rebuilt on every update, so a change to mLatitude takes effect on the next frame.
            UpdateLatitudeMatrix();

            float factor = 0f;
            foreach (CelestialBody body in mCelestialBodies.Values)
            {
                // Wandering stars run their own motion. The later branch needs factor above 0,
                // which this method sets to 0, so the other bodies keep fixed celestial positions
                // and only the hour rotation below moves them.
                var w = body as WanderingStar;
                if (w != null)
                {
                    ((WanderingStar)body).Update(time);
                }
                else if (factor > 0f && body.MType == CelestialBody.Type.Star)
                {
                    body.MoveOnSphere(time * factor);
                }

                body.UpdateTerrainSpacePos(ConvertCelestialToTerrainSpacePos(body.CelestialPosition));
            }
        }

        void UpdateLatitudeMatrix()
        {
            // Tilts the sky by 90 minus the latitude about the X axis. At the default latitude of
            // 35 this is 55 degrees.
            float theta = 90 - mLatitude;

            mLatitudeMat = new Matrix();
            mLatitudeMat.Rotate(Vector3f.UnitX, Utils.DegToRad(theta));
        }

        public static float HoursToDegrees(float hour)
        {
            // Maps a full day to a full turn: 6 hours is 90 degrees and 24 hours is 360 degrees.
            float deg = (hour / 24f) * 360;
            return deg;
        }

        public static Vector3f ConvertSphericalToCartesian(Vector2f sphericalPos)
        {
            // X is treated as longitude and Y as latitude, in degrees. Latitude sets the height (z
            // = sin) and the radius of the horizontal circle (cos). For example, (0, 90) gives (0,
            // 0, 1) and (90, 0) gives about (0, 1, 0).
            Vector2f radPos = new Vector2f(Utils.DegToRad(sphericalPos.X), Utils.DegToRad(sphericalPos.Y));
            float z = (float)Math.Sin(radPos.Y);
            float absXYLengthOnPlainCrossSec = (float)Math.Cos(radPos.Y);
            float x = (float)Math.Cos(radPos.X) * absXYLengthOnPlainCrossSec;
            float y = (float)Math.Sin(radPos.X) * absXYLengthOnPlainCrossSec;
            return new Vector3f(x, y, z);
        }

        public static Vector3f ConvertSphericalToCartesian(Vector2f sphericalPos, Matrix mat)
        {
            Vector3f ret = ConvertSphericalToCartesian(sphericalPos);
            ret = ret.Transform(mat);
            return ret;
        }

        public Vector3f ConvertCelestialToTerrainSpacePos(Vector2f celestialPos)
        {
            Vector2f offsetPos = celestialPos;
            // At 06:00 the offset is zero. Each later hour turns the sky by 15 degrees, negated
            // for earthwise rotation, so at noon the offset is -90. Only values above 360 are
            // wrapped, since sin and cos accept any angle.
            offsetPos.X += HoursToDegrees(mCurrentHour - 6) * (mEarthwiseRotation ? -1 : 1);
            if (offsetPos.X > 360f)
                offsetPos.X -= 360f;
            return ConvertSphericalToCartesian(offsetPos, mLatitudeMat);
        }

        public void Render(bool reflection)
        {
            // Flushes queued geometry before changing GL state, so that geometry is drawn with the
            // state it was queued under.
            Batcher.Instance.Flush();

            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glDisable(Gl.GL_FOG); // Fog makes it impossible to see stars :)

            float spaceSize = 1f;
            Vector3f camTo = mWorld.TxRenderer.Camera.Position;
            {
                float starFogStart; float starFogEnd;
                mWorld.Fog.GetStarFogValues(mWorld.CurrentSeason, out starFogStart, out starFogEnd);
                
                float dist = mWorld.Player.Position.Z;
                starFogEnd = Utils.Lerp(dist, 0, mWorld.CloudLayer.GetCloudLayerTop(), 1f, 0.05f, true);
            }
            
            // Hours from noon, from 0 at midday to 12 at midnight, passed to every body's Draw.
            float hour = Math.Abs(CurrentHour - 12);
            float phaseOffset = 0;
            
            // Each body gets a phase a little further along the pulse cycle, so the stars flash in
            // a ripple rather than all at once. With 504 bodies and a period of 1.5, the step is
            // about 0.003.
            float phaseOffsetStep = CalcPhaseOffsetStep(mCelestialBodies.Values.Count);
            foreach (var body in mCelestialBodies.Values)
            {
                float pulseEffect = CalcPulseEffect(phaseOffset);
                phaseOffset += phaseOffsetStep;

                body.Draw(camTo, spaceSize, mWorld.ClutManager, mWorld.RNG, pulseEffect, hour);
            }
            
            Batcher.Instance.Flush();
            // After the depth buffer is cleared, meteors are drawn over the sun, and the final
            // clear keeps the sky's depth from hiding scene geometry drawn later. Fog and depth
            // testing are then switched back on.
            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT); // Allow meteors to appear in front of the sun
            mMeteorDispenser.Render(camTo);
            Batcher.Instance.Flush();
            
            
            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);
            Gl.glEnable(Gl.GL_FOG);

            Gl.glEnable(Gl.GL_DEPTH_TEST);
            
        }
        
        public float CalcPhaseOffsetStep(int numObjects)
        {
            float period = mStarPulsePeriod;

            // Stars have a flashing animation
            float phaseOffsetStep = period / numObjects;
            return phaseOffsetStep;
        }

        public float CalcPulseEffect(float phaseOffset)
        {
            return CalcPulseEffect(phaseOffset, mStarPulseEffect);
        }

        public float CalcPulseEffect(float phaseOffset, float effectLevel)
        {
            float period = mStarPulsePeriod;

            // Maps the cosine from -1..1 onto 0..1 and scales it by the effect level. At phase 0
            // the result equals effectLevel, and at half a period it is 0.
            float pulseEffect = (float)Math.Cos(((mStarPulsePhase + phaseOffset) / period) * (Math.PI * 2));
            pulseEffect = (pulseEffect + 1f) * 0.5f * effectLevel;
            return pulseEffect;
        }
        #region TIME OF DAY STUFF

        void InitTimesOfDay()
        {
            // Sorted by TimeOfDay's own comparison. FindTimesAroundHour relies on this order
            // running from earliest to latest time.
            mTimesOfDayTable = mWorld.WorldInitData.TimeOfDayTable;
            mTimesOfDaySequence = new List<TimeOfDay>();
            mTimesOfDaySequence.AddRange(mTimesOfDayTable.Values);
            mTimesOfDaySequence.Sort();
        }

        public string CurrentTimeOfDay
        {
            get
            {
                return mCurrentTimeOfDay;
            }
        }

        public Time GetCurrentTime()
        {
            return new Time(CurrentDay, CurrentHour);
        }

        /// <summary>
        /// Works out the dominant time of day and passes the current blend of times of day to the audio and palette managers.
        /// </summary>
        public void UpdateTimeOfDay()
        {
            Intensity[] currentIntensities = GetCurrentTimeIntensities();
            // Picks the more intense of the two times of day. On a tie the later one wins, and a
            // single entry wins outright.
            if (currentIntensities.Length == 1 || currentIntensities[0].amount > currentIntensities[1].amount)
            {
                mCurrentTimeOfDay = currentIntensities[0].audioTag;
            }
            else
            {
                mCurrentTimeOfDay = currentIntensities[1].audioTag;
            }
            mWorld.AudioManager.SetTimeVolumeScales(currentIntensities);
            mWorld.ClutManager.SetTimePeriodPalettes(currentIntensities);
        }

        #region DEBUGGING

        private static void DebugDisplayTimes(Intensity[] currentIntensities, int x, int y)
        {
            foreach (var intensity in currentIntensities)
            {
                DebugText.DrawString(intensity.audioTag + " " + string.Format("{0:0.0}", intensity.amount), (Vector2i)new Point(x, y), Color.Wheat);
                y += 10;
            }
        }

        #endregion

        private Intensity[] GetCurrentTimeIntensities()
        {
            Intensity? outputIntensityA;
            Intensity? outputIntensityB;
            GetActiveTimes(out outputIntensityA, out outputIntensityB);

            if (!outputIntensityA.HasValue)
            {
                
                return null;
            }

            if (!outputIntensityB.HasValue)
            {
                return new[] {outputIntensityA.Value};
            }

            // We have two, so let's normalize
            var timesOfDay = new[] {outputIntensityA.Value, outputIntensityB.Value};
            
            // Rescales the two amounts to sum to 1. In the wee hours both arrive as 1 and become
            // 0.5 each.
            float total = timesOfDay[0].amount + timesOfDay[1].amount;

            timesOfDay[0].amount = timesOfDay[0].amount / total;
            timesOfDay[1].amount = timesOfDay[1].amount / total;

            return timesOfDay;
        }

        /// <summary>
        /// Finds the times of day either side of the current hour and the intensity of each.
        /// </summary>
        /// <param name="outputIntensityA">The intensity of the time of day before the current hour.</param>
        /// <param name="outputIntensityB">The intensity of the time of day after the current hour.</param>
        private void GetActiveTimes(out Intensity? outputIntensityA, out Intensity? outputIntensityB)
        {
            TimeOfDay before, after;
            FindTimesAroundHour(out before, out after);

            InterpolateIntensities(
                out outputIntensityA, out outputIntensityB, before, after, mCurrentHour);
        }

    

        private void FindTimesAroundHour(out TimeOfDay before, out TimeOfDay after)
        {
            // For example, with times at 6, 12 and 18 and hour 14, the first time later than 14 is
            // 18, so before is 12 and after is 18. At hour 3, after is 6 and so is before.
            for (int i = 0; i < mTimesOfDaySequence.Count; i++)
            {
                if (mCurrentHour < mTimesOfDaySequence[i].Time)
                {
                    after = mTimesOfDaySequence[i];
                    if (i > 0)
                    {
                        before = mTimesOfDaySequence[i-1];
                        return;
                    }
                    else
                    {
                        before = after;
                        return;
                    }
                }
            }
 
            // No after time? Must be in the wee hours
            before = after = mTimesOfDaySequence[mTimesOfDaySequence.Count - 1];
        }

        /// <summary>
        /// Linearly interpolates the intensities of the two times of day around the current hour.
        /// </summary>
        /// <param name="outputIntensityA">The intensity of the earlier time of day</param>
        /// <param name="outputIntensityB">The intensity of the later time of day</param>
        /// <param name="before"></param>
        /// <param name="after"></param>
        /// <param name="currentHour"></param>
        private static void InterpolateIntensities(
            out Intensity? outputIntensityA, out Intensity? outputIntensityB, TimeOfDay before, TimeOfDay after, float currentHour)
        {
            // The weights are computed before the gap check. A zero gap makes the float divisions
            // non-finite, and the check below replaces those values.
            var game_hrs_btwn_times = after.Time - before.Time;
            var game_hrs_since_last = currentHour - before.Time;
            var game_hrs_until_next = after.Time - currentHour;

            // For example, with before 12, after 18 and hour 14, the gap is 6: A = 1 - 2/6 ≈ 0.667
            // and B = 1 - 4/6 ≈ 0.333, so the two weights sum to 1.
            outputIntensityA = new Intensity(
                before.AudioTag, before.Pal, 1f - game_hrs_since_last / game_hrs_btwn_times);

            outputIntensityB = new Intensity(after.AudioTag, after.Pal, 1f - game_hrs_until_next / game_hrs_btwn_times);

            // In the wee hours.
            if (game_hrs_btwn_times <= 0)
            {
                outputIntensityA = new Intensity(before.AudioTag, before.Pal, 1);
                outputIntensityB = new Intensity(before.AudioTag, before.Pal, 1);
            }
        }

        internal int GetFutureTime(out float hour, int daysAhead, float hoursAhead)
        {
            int day = mCurrentDay + daysAhead;
            hour = mCurrentHour + hoursAhead;

            // Handles any number of whole days. For example, 10 plus 50 hours ends at hour 12 two
            // days later. Negative results are not wrapped.
            while (hour > 24)
            {
                hour -= 24;
                day++;
            }

            return day;
        }

        #endregion
        #region NOVA STUFF

        internal void SetStarPulse(float effectLevel)
        {
            mStarPulseEffectTarget = effectLevel;
        }

        public float StarPulseEffect
        {
            get
            {
                return mStarPulseEffect;
            }
        }

        public bool IsStarPulseTime()
        {
            const float BUFFER = 4f;

            // True after 20:00 or before 04:00, which is 8 hours centred on midnight.
            if (CurrentHour > (24f - BUFFER) || CurrentHour < BUFFER)
            {
                return true;
            }

            return false;
        }

        void UpdateStarPulse(float time)
        {
            float invoked = mWorld.DivineAdministrator.GetEffect(DivEff.StarPulse);

            const float NightDimmingBonus = 0.5f;
            // About 0.53 (1/33 plus 0.5). The larger of this and the current effect is the fourth
            // argument to StepTowards.
            float IN_MAX_EFF = 1f / mStarPulseFadeAwayTime + NightDimmingBonus;

            float starPulseEffect = Math.Max(IN_MAX_EFF, mStarPulseEffect);
            // An active star-pulse effect overrides the target set by SetStarPulse and is
            // amplified 25-fold.
            float starPulseEffectTarget = invoked > 0 ? invoked * 25 : mStarPulseEffectTarget;
            Utils.StepTowards(ref mStarPulseEffect, starPulseEffectTarget, 1f / mStarPulseFadeInTime, starPulseEffect, time);

            this.World.AudioManager.Cue("starpulse 1", mStarPulseEffect); // Low
            float factor = Math.Max(0, mStarPulseEffect - 0.5f) * 2f;
            // The second layer sounds only when the effect is above 0.5, reaching full volume at
            // 1. It is also faded by hours from noon, going from 0 at 2 hours to 1 at 4 hours.
            var mhVol = mStarPulseEffect > 0.5f ? Utils.Lerp(mStarPulseEffect, 0.5f, 1f, 0f, 1) : 0f;
            const float MID_HIGH_CUTOVER = 4f;
            mhVol *= Utils.Lerp(Math.Abs(CurrentHour - 12), 2f, MID_HIGH_CUTOVER, 0f, 1f);
            this.World.AudioManager.Cue("starpulse 2", mhVol);

            mStarPulsePhase += time;

            // Keeps the phase within one period. The cosine in CalcPulseEffect repeats every
            // period anyway.
            if (mStarPulsePhase > mStarPulsePeriod)
            {
                mStarPulsePhase -= mStarPulsePeriod;
            }
        }

        void UpdateSunEffects(float time)
        {
            // Calculate angle between sun and straight at the player
            Vector3f sunPos = mSun.TerrainSpacePos;
            sunPos.Normalize();
            Vector3f camVec = World.TxRenderer.Camera.Target - World.TxRenderer.Camera.Position;
            camVec.Normalize();
            float dotProd = sunPos.DotProduct(camVec);
            // Angle between the direction to the sun and the view direction, from unit vectors, in
            // degrees from 0 to 180. 0 means looking straight at the sun.
            float angle = (float)Math.Acos(dotProd);
            angle = Utils.RadToDeg(angle);
            World.Player.SetSunAngle(angle);
        }

        public float SunburnFactor()
        {
            float hoursFromNoon = Math.Abs(CurrentHour - 12);
            return CelestialSphere.SunburnFactor(hoursFromNoon);
        }

        public static float SunburnFactor(float hoursFromNoon)
        {
            // Returns 0 at 5 or more hours from noon and 1 within 3 hours, with a linear ramp
            // between. For example, 4 hours gives 0.5.
            return Utils.Lerp(hoursFromNoon, 5, 3, 0, 1, clamp:true);
        }

        internal float GetHoursAwayFromMidnight()
        {
            // Folds the clock around noon: 18:00 gives 6 and 03:00 gives 3, so the result stays
            // between 0 and 12.
            float reflectedHour = CurrentHour;
            if (reflectedHour > 12)
            {
                reflectedHour = 24 - reflectedHour;
            }
            return reflectedHour;
        }

        #endregion

        internal void OnSeasonChange()
        {
            if (mWorld.CurrentSeason == Seasons.Summer)
            {
                mSun.PulseFlames = true;
            }
            else
            {
                mSun.PulseFlames = false;
            }

            UpdateLatitudeMatrix();
            mMeteorDispenser.OnSeasonChange();
        }

        internal void ReadWritePostCardData(WwBuffer postcardBuffer, bool write)
        {
            mMeteorDispenser.ReadWritePostCardData(postcardBuffer, write);
        }

        internal void SetTime(int day, float hour)
        {
            // Unlike SetHour, this sets both values directly and never advances the day.
            mCurrentDay = day;
            mCurrentHour = hour;            
        }

        internal float GetNightTimeFactor(
            float startDusk, float endDusk, float startDawn, float endDawn)
        {
            float factor = 0f;
            float reflectedHour = CurrentHour;
            // After noon the dusk ramp goes from 0 to 1. For example, startDusk 18 and endDusk 20
            // give 0.5 at 19:00. At noon or earlier the dawn ramp goes from 1 to 0.
            if (reflectedHour > 12)
            {
                factor = Utils.Lerp(reflectedHour, startDusk, endDusk, 0, 1, clamp:true);
            }
            else
            {
                factor = Utils.Lerp(reflectedHour, startDawn, endDawn, 1, 0, clamp:true);
            }
            return factor;
        }
    }
}
