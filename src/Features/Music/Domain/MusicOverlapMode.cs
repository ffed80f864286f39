/*
 * What a point of interest's music does to music already playing (MusicOverlapRules.Allow).
 */
namespace SuperSoundSliderThingPlus.Features.Music.Domain
{
    internal enum MusicOverlapMode
    {
        // The new track waits until no other POI track plays.
        KeepPlaying,
        // Every POI plays its music.
        Both,
        // The closest POI plays; a tie lets the new one play.
        ClosestWins
    }
}
