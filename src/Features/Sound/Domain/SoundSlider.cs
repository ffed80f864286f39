/*
 * The mod's sliders and the categories a game sound falls into. Each category has the slider of
 * the same name; Master and Music have no category of their own.
 */
namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    /// <summary>One slider each in the settings and on the hub's sound tab.</summary>
    internal enum SoundSlider
    {
        Master,
        Music,
        Effects,
        Weather,
        WolfPup,
        ShieldGenerator,
        ChickenLove,
        Portal
    }

    /// <summary>What kind of sound a game sound is; sounds with no own kind are Effects.</summary>
    internal enum SoundCategory
    {
        Effects,
        Weather,
        WolfPup,
        ShieldGenerator,
        ChickenLove,
        Portal
    }
}
