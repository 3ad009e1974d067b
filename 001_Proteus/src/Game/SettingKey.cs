/*
 * Keys for the settings store, plus two styles for showing a boolean setting. The four negative
 * separators sit well apart from Null at zero and the positive keys 1 to 15.
 */
namespace Proteus.Game
{
    public enum SettingKey
    {
        Separator_Controls = -999,

        Separator_Graphics = -998,

        Separator_Sound = -997,

        Separator_Secrets = -996,

        Null = 0,

        Fullscreen = 1,
        Mouselook = 2,
        InvertY = 3,
        ExtrasUnlocked = 4,
        VeryLongDrawDist = 5,

        FOV = 6,
        MouseSensitivity = 7,
        FullscreenRes = 8,

        Volume = 9,

        Crosshair = 10,
        DayLength = 11,
        Wild = 12,
        RotateKeys = 13,
        MovementKeys = 14,

        HideCircleVortex = 15,
    }

    public enum BoolDisplay
    {
        OnOff,
        YesNo
    }
}
