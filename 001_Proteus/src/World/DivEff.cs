/*
 * Numbers the DivEff effects with fixed explicit values, so moving a line changes no member's
 * number. NUMEFFECTS sits after the last effect, and Num is an alias for it rather than a separate
 * entry.
 */
using Jalromex.Core;
using System.Xml.XPath;
using Jalromex.Maths;
using Jalromex.Debugging;
using System.Windows.Forms;
using Jalromex.Filing;
using Jalromex.Drawing;
using Proteus.Game;

namespace Proteus.World
{
	/// <summary>
	/// Values run 0 to 82 with no gaps, and NUMEFFECTS (83), also named Num, is the count. New
	/// effects go before it and NUMEFFECTS must go up by one.
	/// </summary>
	public enum DivEff
	{
		StarPulse = 0,
		Nova = 1,
		MeteorRandom = 2,
		MeteorShower = 3,
		Wind = 4,
		Aurora = 5,
		TimeAccel = 6,
		TimeDecel = 7,
		TimeSkipNight = 8,
		TimeSkipDay = 9,
		GiantSprites = 10,
		MuteTerrain = 11,
		MutePlants = 12,
		MuteCreatures = 13,
		PlayerMoveSpeedSlow = 14,
		PlayerMoveSpeedFast = 15,
		FovZoom = 16,
		HueShiftSky = 17,
		HueShiftGround = 18,
		HueShiftOnOff = 19,
		ColourOscillatorOnOff = 20,
		EyesCloseSlow = 21,
		EyesCloseQuick = 22,
		WhiteOut = 23,
		TriggerSpirit = 24,
		RollStars = 25,
		CloudHole = 26,
		SkipSeason = 27,

		/// <summary>
		/// Numbering runs on across these blank-line groups without gaps; the blank lines add no
		/// values.
		/// </summary>
		AnimalStealthMode = 28,
		AnimalFriendMode = 29,

		AnimalGatherFrogA = 30,
		AnimalGatherFrogB = 31,
		AnimalGatherFrogC = 32,
		AnimalGatherBee = 33,
		AnimalGatherSquirrel = 34,
		AnimalGatherQuail = 35,
		AnimalGatherWorms1 = 36,
		AnimalGatherWorms2 = 37,
		AnimalGatherWorms3 = 38,
		AnimalGatherFlashbugs = 39,
		AnimalDisperse = 40,
		AnimalCloning = 41,

		WeatherModRain = 42,
		WeatherModSnow = 43,
		WeatherModClear = 44,

		TimeAccelSlow = 45,
		Mute = 46,
		MuteSickness = 47,
		MutePost = 48,
		MuteGravity = 49,
		ColourR = 50,
		ColourG = 51,
		ColourB = 52,
		SunX = 53,
		SunY = 54,
		SunZ = 55,
		SunSaturation = 56,
		RandomTint = 57,
		SensitivityModifier = 58,
		SensitivityModifierInv = 59,
		PlayerThreatRange = 60,
		TeleportMedow = 61,
		TeleportForest = 62,
		TeleportSea = 63,
		WaterLevel = 64,
		TextureDetail = 65,
		FogStart = 66,
		FogEnd = 67,
		MaterialProps0A = 68,
		MaterialProps0B = 69,
		MaterialProps1A = 70,
		MaterialProps1B = 71,
		MaterialProps2A = 72,
		MaterialProps2B = 73,
		IdMapMat0 = 74,
		IdMapMat1 = 75,
		IdMapMat2 = 76,
		IdMapToggle = 77,
		PauseMenu = 78,
		HudFade = 79,
		CharCreateRed = 80,
		CharCreateGreen = 81,
		CharCreateBlue = 82,

		/// <summary>
		/// Because Num shares this value, a switch cannot list both as case labels, and turning 83
		/// into a name may yield either one.
		/// </summary>
		NUMEFFECTS = 83,
		Num = NUMEFFECTS
	}
}
