// One test a job, through the mod as the example host starts it in the stand-in world.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Example;
using SuperSoundSliderThingPlus.Features.Example.Infrastructure;
using SuperSoundSliderThingPlus.Features.Music.Domain;
using SuperSoundSliderThingPlus.Features.Music.Infrastructure;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using UnityEngine;
using Xunit;

namespace SuperSoundSliderThingPlus.Tests
{
    /// <summary>
    /// The "world" collection makes xUnit run these tests one at a time, not in parallel, since
    /// they all act on the one static ExampleWorld, its local player and the mod's settings.
    /// </summary>
    [Collection("world")]
    public sealed class JobTests
    {
        /// <summary>
        /// Writes through SetSerializedValue, so the string is parsed by the entry's own type as a
        /// config file line would be, then steps twice before the caller checks results; an unknown
        /// section or key leaves entry null and this throws.
        /// </summary>
        private static void Set(string section, string key, string value)
        {
            ExampleWorld.Manager.GetComponent<Plugin>().Config.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase entry);
            entry.SetSerializedValue(value);
            ExampleWorld.Step(2);
        }

        /// <summary>
        /// Places a copy of the named prefab on the local player and steps three times so the mod
        /// can act on it; the returned source is null if the prefab carries none.
        /// </summary>
        private static AudioSource Spawn(string prefab)
        {
            GameObject copy = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Player.m_localPlayer.transform.position, Quaternion.identity);
            ExampleWorld.Step(3);
            return copy.GetComponent<AudioSource>();
        }

        /// <summary>
        /// Counts only patches owned by the mod's Guid, so other Harmony users cannot make this
        /// true.
        /// </summary>
        private static bool Patched() =>
            Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(ModInfo.Guid));

        [Fact]
        public void StartRegistersTabsAndPatchesAndStopTakesThemBackSettingsKept()
        {
            Assert.Equal(new[] { "sound", "example", "settings" }, KyHub.Tabs(ModInfo.Guid).Select(t => t.Id));
            Assert.True(Patched());
            // Changed before the stop so the restart below can show the setting survives it.
            Set("General", "WolfPupMute", "77");

            // Destroying the Manager object, which carries the Plugin, is the stop path:
            // afterwards no tabs and no mod patches remain.
            Object.Destroy(ExampleWorld.Manager);
            Assert.Empty(KyHub.Tabs(ModInfo.Guid));
            Assert.False(Patched());

            ExampleWorld.StartPlugins();
            ExampleWorld.Step(1);
            Assert.Equal(3, KyHub.Tabs(ModInfo.Guid).Count);
            Assert.True(Patched());
            Assert.Equal(77f, ModSettings.WolfPupMute.Value);
        }

        [Fact]
        public void WeatherMuteSettingSilencesThunderAndIsSaved()
        {
            // A mute of 100 takes the category fully down, so the thunder is spawned at volume 0;
            // the value also lands in the BepInEx file in its "Key = Value" form.
            Set("General", "WeatherMute", "100");
            AudioSource thunder = Spawn("sfx_thunder");
            Assert.Equal(0f, thunder.volume);
            Assert.Contains("WeatherMute = 100", File.ReadAllText(ExampleWorld.Manager.GetComponent<Plugin>().Config.ConfigFilePath));

            Set("General", "WeatherMute", "0");
            // The same source, not a new spawn, gets its volume back, so the mod re-applies a
            // changed mute to sounds already playing.
            Assert.True(thunder.volume > 0f);
            Object.Destroy(thunder.gameObject);
        }

        [Fact]
        public void PortalMuteHoldsTheFadeAndShieldMuteScalesTheHum()
        {
            Set("General", "PortalMute", "100");
            AudioSource portal = Spawn("vfx_portal_activate");
            // Forty steps give a fade time to raise the volume; it still reads 0.
            ExampleWorld.Step(40);
            Assert.Equal(0f, portal.volume);
            Set("General", "PortalMute", "0");

            Set("General", "ShieldGeneratorMute", "50");
            AudioSource generator = Spawn("piece_shieldgenerator");
            // Spawning the generator within 20 units starts AudioMan's hum, whose base volume is
            // 0.6; a mute of 50 gives 0.6 × (1 − 50/100) = 0.3.
            Assert.StartsWith("hum clip shield_hum base 0.600 applied 0.300", TestHookHost.Invoke(ModInfo.Name + ".hum.info", new string[0]));
            Object.Destroy(portal.gameObject);
            Object.Destroy(generator.gameObject);
        }

        [Fact]
        public void GameMasterSliderMovesMasterMute()
        {
            PlatformPrefs.SetFloat("MasterVolume", 0.5f);
            ExampleWorld.Step(30);
            // The game's master volume maps to the mute as (1 − volume) × 100: 0.5 gives 50 and 1
            // gives 0, compared to one decimal place.
            Assert.Equal(50f, ModSettings.MasterMute.Value, 1);

            PlatformPrefs.SetFloat("MasterVolume", 1f);
            ExampleWorld.Step(30);
            Assert.Equal(0f, ModSettings.MasterMute.Value, 1);
        }

        [Fact]
        public void LoudnessEqualiserRaisesQuietClipsAboveLoudOnes()
        {
            Set("General", "EqualizeLoudness", "true");
            AudioSource chop = Spawn("sfx_chop");
            AudioSource hum = Spawn("piece_shieldgenerator");
            ExampleWorld.Step(60);
            float quiet = LoudnessEqualizer.GainFor(chop.clip);
            Assert.True(quiet > 1f, "quiet gain " + quiet);
            Assert.True(LoudnessEqualizer.GainFor(hum.clip) < quiet);
            // The hum clip's RMS is that of a sine of amplitude 0.4, 0.4 / √2 ≈ 0.28 at two
            // decimals.
            Assert.Equal(0.4f / Mathf.Sqrt(2f), ClipMeter.RmsOf(hum.clip), 2);

            Set("General", "EqualizeLoudness", "false");
            // With the equaliser off every clip's gain is exactly 1.
            Assert.Equal(1f, LoudnessEqualizer.GainFor(chop.clip));
            Set("General", "EqualizeLoudness", "true");
            Object.Destroy(chop.gameObject);
            Object.Destroy(hum.gameObject);
        }

        [Fact]
        public void CustomSoundNamedInConfigGetsItsOwnSlider()
        {
            // Naming a sound in CustomSounds creates a slider entry for it; at 100 that sound
            // spawns silent, and clearing the list removes the entry again.
            Set("General", "CustomSounds", "sfx_chop");
            ConfigEntry<float> entry = CustomSounds.EntryOf("sfx_chop");
            Assert.NotNull(entry);
            entry.Value = 100f;
            AudioSource chop = Spawn("sfx_chop");
            Assert.Equal(0f, chop.volume);

            Set("General", "CustomSounds", "");
            Assert.Null(CustomSounds.EntryOf("sfx_chop"));
            Object.Destroy(chop.gameObject);
        }

        [Fact]
        public void HeardSoundsAreWrittenToTheListFile()
        {
            Set("General", "LogSounds", "true");
            AudioSource hen = Spawn("sfx_hen_love");
            // The list file sits in the mod's cache folder under SoundList.FileName.
            string file = ModCache.File(ModInfo.Name, SoundList.FileName);
            Assert.Contains("sfx_hen_love", File.ReadAllText(file));

            Set("General", "LogSounds", "false");
            Object.Destroy(hen.gameObject);
        }

        [Fact]
        public void KeepPlayingLetsTheFirstPlaceMusicPlayOn()
        {
            Set("Music", "PoiOverlap", MusicOverlapMode.KeepPlaying.ToString());
            Player.m_localPlayer.transform.position = new Vector3(15f, 0f, 0f);
            ExampleWorld.Step(10);
            // At x = 15 the first place's track plays.
            Assert.True(PoiMusic.IsActive(MusicMan.instance, "ssst_track_a"));

            Player.m_localPlayer.transform.position = new Vector3(40f, 0f, 0f);
            ExampleWorld.Step(10);
            // At x = 40 track a is still active and b is not: KeepPlaying lets the music already
            // playing go on.
            Assert.True(PoiMusic.IsActive(MusicMan.instance, "ssst_track_a"));
            Assert.False(PoiMusic.IsActive(MusicMan.instance, "ssst_track_b"));

            // Back at the origin so later tests start from the same spot.
            Player.m_localPlayer.transform.position = Vector3.zero;
            ExampleWorld.Step(10);
        }

        [Fact]
        public void SoundTabSliderSetsTheCategoryMute()
        {
            // Index 3 of the sound tab's sliders drives WeatherMute; setting value fires the
            // slider's change callback, which writes the setting.
            Program.Sliders("sound")[3].value = 30f;
            Assert.Equal(30f, ModSettings.WeatherMute.Value);
        }

        [Fact]
        public void ExampleTabSliderSetsTheValueWithinItsRange()
        {
            Program.Sliders("example")[0].value = 7f;
            Assert.Equal(7f, ExampleFeature.Instance.Value);
            // 70 lands at 10, the top of the slider's range.
            Program.Sliders("example")[0].value = 70f;
            Assert.Equal(10f, ExampleFeature.Instance.Value);
        }

        [Fact]
        public void TestHooksAnswerByName()
        {
            // Hooks are called by "<mod name>.<hook>" with string arguments and answer with a
            // string.
            Assert.Contains("PASS", TestHookHost.Invoke(ModInfo.Name + ".selftest", new string[0]));
            Assert.Equal("True", TestHookHost.Invoke(ModInfo.Name + ".featureRunning", new[] { "sound" }));

            TestHookHost.Invoke(ModInfo.Name + ".mob.forget", new string[0]);
            TestHookHost.Invoke(ModInfo.Name + ".arena", new string[0]);
            TestHookHost.Invoke(ModInfo.Name + ".mob.tourStart", new[] { "1", "Wolf" });
            ExampleWorld.Step(200);
            Assert.Equal("2", TestHookHost.Invoke(ModInfo.Name + ".mob.report", new string[0]));
            // The tour moves the player, so it is put back at the origin for later tests.
            Player.m_localPlayer.transform.position = Vector3.zero;
            ExampleWorld.Step(10);
        }
    }
}
