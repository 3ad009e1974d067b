using Jalromex.Core;
using Proteus.Core;
using Proteus.Utility;
using System.Xml.XPath;
using Jalromex.Maths;
using Jalromex.Debugging;
using Proteus.World.Player.Actions;
using Jalromex.Scene;
using Proteus.World.Gardens;
using System.Windows.Forms;
using Jalromex.Filing;
using Jalromex.Drawing;
using Proteus.Game;
using Proteus.World.Creatures;
using Proteus.World.Player.PostProcessing;
using Proteus.World.Player.Objects;
using Jalromex.Modelling;
using Jalromex.Drawing.Shaders;
using Proteus.World.Environment;

namespace Proteus.World
{
	/// <summary>
	/// Values run 0 to 44 with no gaps, and NUMEFFECTS (45) is the count. New effects go before it
	/// and NUMEFFECTS must go up by one.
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

		NUMEFFECTS = 45
	}
}
