using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using KydlCore.Common;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Testing.TestHooks
{
    /// <summary>
    /// Each hook is found by its TestHook name. A hook that returns a string reports "Failed: ..."
    /// instead of throwing when the player or world is not there.
    /// </summary>
    static class MobTestHooks
    {
        // Move the player a given number of metres away from the lab start, in whichever of
        // sixteen directions has the flattest dry ground.
        [TestHook("SuperSoundSliderThingPlus.mob.moveAway")]
        static string MoveAway(double metres)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null) return "Failed: no player or zones";

            // The stored lab start is used only if it is a Vector3. Otherwise the player's current
            // spot is the start, so the distance is measured from where the player stands.
            Vector3 start = AppDomain.CurrentDomain.GetData("Kydl.TestArena.Start") is Vector3 a
                ? a
                : player.transform.position;
            Vector3 away = player.transform.position - start;
            away.y = 0f;
            // The first direction tried carries on from the start through the player's current
            // spot. Within 1 m of the start there is no usable line, so it falls back to angle 0
            // (the +x axis).
            float bearing = away.sqrMagnitude > 1f ? Mathf.Atan2(away.z, away.x) : 0f;

            Vector3 best = Vector3.zero;
            float bestSpread = float.MaxValue;
            // Sixteen directions, each at the requested distance; the ground is sampled on a
            // five by five grid 10 m apart and the point with the smallest height spread wins.
            for (int i = 0; i < 16; i++)
            {
                // The sixteen directions are 22.5 degrees apart, starting at the bearing.
                float angle = bearing + i * Mathf.PI * 2f / 16f;
                Vector3 point = start + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (float)metres;
                float low = float.MaxValue, high = float.MinValue;
                for (int x = -2; x <= 2; x++)
                    for (int z = -2; z <= 2; z++)
                    {
                        // The 25 samples cover a 40 m by 40 m square centred on the candidate
                        // point.
                        float h = ZoneSystem.instance.GetGroundHeight(point + new Vector3(x * 10f, 0f, z * 10f));
                        low = Mathf.Min(low, h);
                        high = Mathf.Max(high, h);
                    }
                // One sample below 31 rules out the whole point, even if the rest of the square is
                // dry.
                if (low < 31f) continue; // ground below this is taken as water
                float spread = high - low;
                // On a tie in spread the earlier direction wins, so the result stays closest to
                // the bearing.
                if (spread < bestSpread)
                {
                    bestSpread = spread;
                    best = point;
                }
            }
            // bestSpread keeps its starting value only when all sixteen points were ruled out as
            // water.
            if (bestSpread >= float.MaxValue)
                return "Failed: no dry ground " + metres + " m from the start";

            // The player is set 0.3 m above the ground at the chosen point rather than at ground
            // level.
            best.y = ZoneSystem.instance.GetGroundHeight(best) + 0.3f;
            // The rigidbody is moved and its velocity cleared along with the transform. This keeps
            // leftover motion from carrying the player away from the new spot.
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.position = best;
            }
            player.transform.position = best;
            player.transform.rotation = Quaternion.identity;
            // The ZNet reference position moves with the player to the new spot.
            if (ZNet.instance != null) ZNet.instance.SetReferencePosition(best);
            // The reported distance ignores height, so it matches the requested metres on flat
            // ground.
            string report = "moved to " + best.ToString("F0") + ", "
                + Vector3.Distance(new Vector3(best.x, 0f, best.z), new Vector3(start.x, 0f, start.z)).ToString("F0")
                + " m from the lab start, height spread " + bestSpread.ToString("F1") + " m";
            ModLog.Info("MobTestHooks: " + report);
            return report;
        }

        // Turn debug fly off if it is on, and report the fly, god mode, ghost and flying state.
        [TestHook("SuperSoundSliderThingPlus.mob.noFly")]
        static string NoFly()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "Failed: no player";
            // The field is looked up by name with every binding flag, so it is found whether it is
            // public or not.
            FieldInfo field = typeof(Player).GetField("m_debugFly",
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) return "Failed: Player has no m_debugFly field";
            bool before = (bool)field.GetValue(player);
            // The toggle is called only when fly is on, so this hook never turns fly on.
            if (before)
            {
                MethodInfo toggle = typeof(Player).GetMethod("ToggleDebugFly",
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (toggle == null) return "Failed: Player has no ToggleDebugFly";
                toggle.Invoke(player, null);
            }
            // Re-read after the toggle so the report shows the real state, not the assumed one.
            bool after = (bool)field.GetValue(player);
            string report = "fly before " + before + " after " + after
                + ", god mode " + player.InGodMode() + ", ghost " + player.InGhostMode()
                + ", flying " + player.IsFlying();
            ModLog.Info("MobTestHooks: " + report);
            return report;
        }

        // Start a tour of every creature prefab for a few seconds each; the filter (a
        // case-sensitive substring, empty for all) limits the tour to matching names.
        [TestHook("SuperSoundSliderThingPlus.mob.tourStart")]
        static bool TourStart(double seconds, string filter)
        {
            // The duration is narrowed to float. A null filter becomes empty and tours every
            // creature.
            return MobTour.Begin((float)seconds, filter);
        }

        /// <summary>
        /// False until a tour has been started and has finished. A new tourStart makes it false
        /// again.
        /// </summary>
        [TestHook("SuperSoundSliderThingPlus.mob.tourDone")]
        static bool TourDone()
        {
            return MobTour.IsDone();
        }

        /// <summary>
        /// This reads "not started" until the tour finishes, even while it is running. Poll
        /// tourDone first.
        /// </summary>
        [TestHook("SuperSoundSliderThingPlus.mob.tourSummary")]
        static string TourSummary()
        {
            return MobTour.State();
        }

        // Turn the player's ghost mode on or off.
        [TestHook("SuperSoundSliderThingPlus.mob.ghost")]
        static string Ghost(bool on)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "Failed: no player";
            player.SetGhostMode(on);
            return "ghost " + on;
        }

        // Spawn creatures by prefab name around the player, 6 to 12 m away, spread over a
        // full circle. Pass a comma separated list; the creatures are kept for mob.clear.
        static readonly List<GameObject> Spawned = new List<GameObject>();

        /// <summary>
        /// Names are split on commas and trimmed. Names with no prefab are listed under "missing"
        /// and spawn nothing.
        /// </summary>
        [TestHook("SuperSoundSliderThingPlus.mob.spawn")]
        static string Spawn(string prefabs)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return "Failed: no player or scene";
            StringBuilder found = new StringBuilder();
            StringBuilder missing = new StringBuilder();
            string[] names = prefabs.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    missing.Append(name).Append(' ');
                    continue;
                }
                // Each name gets an equal slice of the circle, offset by half a slice. With four
                // names they sit at 45, 135, 225 and 315 degrees. Missing names still use up their
                // slice.
                float bearing = (i + 0.5f) / names.Length * Mathf.PI * 2f;
                Vector3 at = player.transform.position
                    + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * (6f + (i % 3) * 3f);
                Spawned.Add(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity));
                found.Append(name).Append(' ');
            }
            string report = "spawned: " + found + "| missing: " + missing;
            ModLog.Info("MobTestHooks: " + report);
            return report;
        }

        // Report every (sound, trigger) pair the recorder has witnessed into the game log.
        [TestHook("SuperSoundSliderThingPlus.mob.report")]
        static int Report()
        {
            // The count of distinct pairs is logged and also returned, so a caller can check it
            // without reading the log.
            ModLog.Info("MobTestHooks: REPORT distinct pairs " + Features.Sound.Infrastructure.SoundRecorder.Distinct
                + " | " + Features.Sound.Infrastructure.SoundRecorder.Summary());
            ModLog.Info("MobTestHooks: PAIRS " + Features.Sound.Infrastructure.SoundRecorder.List());
            return Features.Sound.Infrastructure.SoundRecorder.Distinct;
        }

        [TestHook("SuperSoundSliderThingPlus.mob.forget")]
        static bool Forget()
        {
            return Features.Sound.Infrastructure.SoundRecorder.Clear();
        }

        [TestHook("SuperSoundSliderThingPlus.mob.clear")]
        static bool Clear()
        {
            // Entries that were already destroyed are skipped. The list is emptied even when the
            // scene is gone, so those objects are no longer tracked.
            foreach (GameObject go in Spawned)
                if (go != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            Spawned.Clear();
            // Always true here, because the list was just cleared.
            return Spawned.Count == 0;
        }
    }
}
