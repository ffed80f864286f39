using HarmonyLib;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Music.Infrastructure;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;

#pragma warning disable CS1591

namespace SuperSoundSliderThingPlus.Integrations.Harmony
{
    /// <summary>
    /// Hand the game's <see cref="MusicVolume"/> components to PoiMusic: each is registered
    /// when it wakes and unregistered when destroyed, PoiMusic.Caller names the component
    /// whose Update or PlayMusic is running (restored afterwards), PoiMusic decides whether
    /// MusicMan's location music may start, and every started named music is listed.
    /// </summary>
    [HarmonyPatch]
    internal static class PoiMusicPatch
    {
        /// <summary>Each component is registered when it wakes.</summary>
        [HarmonyPatch(typeof(MusicVolume), "Awake")]
        [HarmonyPostfix]
        private static void Awoke(MusicVolume __instance)
        {
            PoiMusic.Register(__instance);
        }

        [HarmonyPatch(typeof(MusicVolume), "OnDestroy")]
        [HarmonyPrefix]
        private static void Destroyed(MusicVolume __instance)
        {
            PoiMusic.Unregister(__instance);
        }

        [HarmonyPatch(typeof(MusicVolume), "Update")]
        [HarmonyPrefix]
        private static void UpdateStarts(MusicVolume __instance, out MusicVolume __state)
        {
            __state = PoiMusic.Caller;
            PoiMusic.Caller = __instance;
        }

        [HarmonyPatch(typeof(MusicVolume), "Update")]
        [HarmonyPostfix]
        private static void UpdateEnds(MusicVolume __state)
        {
            PoiMusic.Caller = __state;
        }

        [HarmonyPatch(typeof(MusicVolume), "PlayMusic")]
        [HarmonyPrefix]
        private static void PlayStarts(MusicVolume __instance, out MusicVolume __state)
        {
            __state = PoiMusic.Caller;
            PoiMusic.Caller = __instance;
        }

        [HarmonyPatch(typeof(MusicVolume), "PlayMusic")]
        [HarmonyPostfix]
        private static void PlayEnds(MusicVolume __state)
        {
            PoiMusic.Caller = __state;
        }

        /// <summary>
        /// Prefix: false skips the game's LocationMusic call, as PoiMusic.Allow decides.
        /// </summary>
        [HarmonyPatch(typeof(MusicMan), "LocationMusic")]
        [HarmonyPrefix]
        private static bool Location(MusicMan __instance, string name)
        {
            return PoiMusic.Allow(__instance, name);
        }

        /// <summary>
        /// Every named music the game starts passes StartMusic, so this is where it is
        /// added to the sound list.
        /// </summary>
        [HarmonyPatch(typeof(MusicMan), "StartMusic", new[] { typeof(MusicMan.NamedMusic) })]
        [HarmonyPostfix]
        private static void Started(MusicMan.NamedMusic music)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("PoiMusicPatch.Started(music=" + music + ")");
            }

            if (music != null && SoundList.On)
            {
                SoundList.Add(SoundList.KindMusic, music.m_name);
            }
        }
    }
}
