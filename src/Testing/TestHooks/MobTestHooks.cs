/*
 * Exposes test hooks that place the local player, switch fly and ghost mode, spawn and remove
 * creatures, read and clear the sound recorder, and drive MobTour. MobTour is a component created
 * per tour. Its coroutine first strips trees, rocks and pickables within 180 m and creatures
 * within 150 m. It then spawns each matching creature prefab in name order, steps the player away
 * in stages and puts them back. It snapshots the recorder's pair list before and after each
 * creature and counts the pairs that appeared. The tour hooks start it, poll its Done flag and
 * read its summary; only the latest tour is kept, in a static.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using KydlCore.Common;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Testing.TestHooks;

/// <summary>
/// In-game support for listening to every creature's sounds: teleporting to dry land, ghost mode,
/// sound-event recording, and a tour that runs every creature one by one.
/// </summary>
internal static class MobTestHooks
{
    /// <summary>
    /// Looks for dry, level ground at the given distance from the arena start, which is stored in
    /// AppDomain data under "Kydl.TestArena.Start", or from the player when that isn't set. Sixteen
    /// candidates 22.5° apart begin at the player's current bearing from the centre, so the first
    /// one tried lies straight past the player. When the player is within 1 m of the centre, the
    /// bearing defaults to +x.
    /// </summary>
    [TestHook("SuperSoundSliderThingPlus.mob.moveAway")]
    static string MoveAway(double metres)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZoneSystem.instance == null)
        {
            return "Failed: no player or zones";
        }
        object arena = AppDomain.CurrentDomain.GetData("Kydl.TestArena.Start");
        Vector3 centre = (arena is Vector3 a) ? a : player.transform.position;
        Vector3 away = player.transform.position - centre;
        away.y = 0f;
        float heading = away.sqrMagnitude > 1f ? Mathf.Atan2(away.z, away.x) : 0f;

        // Sixteen headings and the flattest dry spot wins.
        Vector3 best = Vector3.zero;
        float bestSpread = float.MaxValue;
        for (int i = 0; i < 16; i++)
        {
            float bearing = heading + i * Mathf.PI * 2f / 16f;
            Vector3 candidate = centre + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * (float)metres;
            float lo = float.MaxValue;
            float hi = float.MinValue;
            // Each candidate is sampled on a 5 × 5 grid with points 10 m apart, covering 40 m by
            // 40 m around it.
            for (int dx = -2; dx <= 2; dx++)
            {
                for (int dz = -2; dz <= 2; dz++)
                {
                    float ground = ZoneSystem.instance.GetGroundHeight(candidate + new Vector3(dx * 10f, 0f, dz * 10f));
                    lo = Mathf.Min(lo, ground);
                    hi = Mathf.Max(hi, ground);
                }
            }
            // A candidate with any sample below 31 is dropped. The rest are ranked by spread, the
            // gap between the highest and lowest sample: samples from 32.0 to 34.5 give 2.5 m. The
            // strict < keeps the earlier heading on a tie.
            if (lo < 31f)
            {
                continue;
            }
            float spread = hi - lo;
            if (spread < bestSpread)
            {
                bestSpread = spread;
                best = candidate;
            }
        }
        // bestSpread only leaves float.MaxValue when some candidate passed the height check, so
        // reaching this means all sixteen were rejected.
        if (bestSpread >= float.MaxValue)
        {
            return "Failed: no dry ground " + metres + " m from the start";
        }
        best.y = ZoneSystem.instance.GetGroundHeight(best) + 0.3f;
        // The body position and the transform are both set and velocity is zeroed, and ZNet's
        // reference position is moved to the new spot too; the player lands 0.3 m above the
        // ground.
        Rigidbody rb = player.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.position = best;
        }
        player.transform.position = best;
        player.transform.rotation = Quaternion.identity;
        if (ZNet.instance != null)
        {
            ZNet.instance.SetReferencePosition(best);
        }
        // The reported distance is horizontal and ignores height.
        string result = "moved to " + best.ToString("F0") + ", " +
                        Vector3.Distance(new Vector3(best.x, 0f, best.z), new Vector3(centre.x, 0f, centre.z)).ToString("F0") +
                        " m from the lab start, height spread " + bestSpread.ToString("F1") + " m";
        ModLog.Info("MobTestHooks: " + result);
        return result;
    }

    /// <summary>
    /// Turns debug flying off if it is on and never turns it on, reading the private m_debugFly
    /// field and calling ToggleDebugFly through reflection. The reply shows the flag before and
    /// after, together with the god, ghost and flying states.
    /// </summary>
    [TestHook("SuperSoundSliderThingPlus.mob.noFly")]
    static string NoFly()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return "Failed: no player";
        }
        FieldInfo debugFly = typeof(Player).GetField("m_debugFly", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (debugFly == null)
        {
            return "Failed: Player has no m_debugFly field";
        }
        bool before = (bool)debugFly.GetValue(player);
        if (before)
        {
            MethodInfo toggle = typeof(Player).GetMethod("ToggleDebugFly", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (toggle == null)
            {
                return "Failed: Player has no ToggleDebugFly";
            }
            toggle.Invoke(player, null);
        }
        bool after = (bool)debugFly.GetValue(player);
        string result = "fly before " + before + " after " + after + ", god mode " + player.InGodMode() + ", ghost " + player.InGhostMode() + ", flying " + player.IsFlying();
        ModLog.Info("MobTestHooks: " + result);
        return result;
    }

    /// <summary>
    /// Starts a tour that lingers the given seconds on each creature, limited to prefab names
    /// containing filter; returns false when there is no player or scene.
    /// </summary>
    [TestHook("SuperSoundSliderThingPlus.mob.tourStart")]
    static bool TourStart(double seconds, string filter)
    {
        return MobTour.Begin((float)seconds, filter);
    }

    /// <summary>
    /// True only once the current tour's coroutine has finished.
    /// </summary>
    [TestHook("SuperSoundSliderThingPlus.mob.tourDone")]
    static bool TourDone()
    {
        return MobTour.IsDone();
    }

    [TestHook("SuperSoundSliderThingPlus.mob.tourSummary")]
    static string TourSummary()
    {
        return MobTour.State();
    }

    [TestHook("SuperSoundSliderThingPlus.mob.ghost")]
    static string Ghost(bool on)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return "Failed: no player";
        }
        player.SetGhostMode(on);
        return "ghost " + on;
    }

    /// <summary>
    /// Instantiates each comma-separated prefab name around the player and keeps the result for the
    /// clear hook. Names are trimmed, and unknown ones go to the missing list but still take up
    /// their slot in the circle.
    /// </summary>
    [TestHook("SuperSoundSliderThingPlus.mob.spawn")]
    static string Spawn(string prefabs)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null)
        {
            return "Failed: no player or scene";
        }
        StringBuilder spawned = new StringBuilder();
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
            // Spread them around the player, a little apart.
            float angle = (i + 0.5f) / names.Length * Mathf.PI * 2f;
            Vector3 pos = player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (6f + (i % 3) * 3f);
            Spawned.Add(UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity));
            spawned.Append(name).Append(' ');
        }
        string result = "spawned: " + spawned + "| missing: " + missing;
        ModLog.Info("MobTestHooks: " + result);
        return result;
    }

    [TestHook("SuperSoundSliderThingPlus.mob.report")]
    // Logs the distinct pairs seen so far and returns their count.
    static int Report()
    {
        ModLog.Info("MobTestHooks: REPORT distinct pairs " + Features.Sound.Infrastructure.SoundRecorder.Distinct +
                    " | " + Features.Sound.Infrastructure.SoundRecorder.Summary());
        ModLog.Info("MobTestHooks: PAIRS " + Features.Sound.Infrastructure.SoundRecorder.List());
        return Features.Sound.Infrastructure.SoundRecorder.Distinct;
    }

    [TestHook("SuperSoundSliderThingPlus.mob.forget")]
    // Empties the sound-event log.
    static bool Forget() => Features.Sound.Infrastructure.SoundRecorder.Clear();

    /// <summary>
    /// Destroys the creatures made by the spawn hook through ZNetScene, skipping entries already
    /// gone, and empties the list. The tour's own creatures are not in this list.
    /// </summary>
    [TestHook("SuperSoundSliderThingPlus.mob.clear")]
    static bool Clear()
    {
        foreach (GameObject go in Spawned)
        {
            if (go != null && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(go);
            }
        }
        Spawned.Clear();
        return Spawned.Count == 0;
    }

    static readonly List<GameObject> Spawned = new List<GameObject>();
}

/// <summary>
/// Hosts one tour's coroutine on its own GameObject; Done and Summary hold its results, which are
/// read through the static helpers.
/// </summary>
internal sealed class MobTour : MonoBehaviour
{
    /// <summary>
    /// Holds the latest tour. Begin destroys the previous tour's GameObject, which stops its
    /// coroutine, before creating a new one.
    /// </summary>
    static MobTour Current;
    float seconds;
    string filter;
    internal bool Done { get; private set; }
    internal string Summary { get; private set; } = "not started";

    internal static bool Begin(float seconds, string filter)
    {
        if (Player.m_localPlayer == null || ZNetScene.instance == null)
        {
            return false;
        }
        if (Current != null)
        {
            UnityEngine.Object.Destroy(Current.gameObject);
        }
        Current = new GameObject("SSST_MobTour").AddComponent<MobTour>();
        Current.seconds = seconds;
        // A null filter becomes empty, which matches every creature.
        Current.filter = filter ?? "";
        Current.StartCoroutine(Current.Run());
        return true;
    }

    internal static string State() => Current == null ? "not started" : Current.Summary;

    internal static bool IsDone() => Current != null && Current.Done;

    /// <summary>
    /// Takes a snapshot of the recorder's pairs, split on "; ". Snapshots taken before and after
    /// each creature differ by what that creature added.
    /// </summary>
    static HashSet<string> Pairs() => new HashSet<string>(
        Features.Sound.Infrastructure.SoundRecorder.List()
                .Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries));

    const float ClearRadius = 150f;
    const float NatureRadius = 180f;

    /// <summary>
    /// Destroys every non-player character within 150 m of the player and returns how many there
    /// were. Matches are gathered first and destroyed only after the walk over GetAllCharacters
    /// ends.
    /// </summary>
    static int ClearArea()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null)
        {
            return 0;
        }
        List<GameObject> found = new List<GameObject>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && !(c is Player) &&
                Vector3.Distance(c.transform.position, player.transform.position) <= ClearRadius)
            {
                found.Add(c.gameObject);
            }
        }
        foreach (GameObject go in found)
        {
            if (go != null)
            {
                ZNetScene.instance.Destroy(go);
            }
        }
        return found.Count;
    }

    /// <summary>
    /// Removes the trees, logs, rocks and forageable bushes around the player.
    /// </summary>
    static int ClearNature()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null)
        {
            return 0;
        }
        List<GameObject> found = new List<GameObject>();
        // Scans every networked object in the scene and keeps those within 180 m that carry a
        // tree, log, rock or pickable component; as above, they are destroyed after the scan.
        foreach (ZNetView zn in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (zn == null)
            {
                continue;
            }
            GameObject go = zn.gameObject;
            if (Vector3.Distance(go.transform.position, player.transform.position) > NatureRadius)
            {
                continue;
            }
            if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null ||
                go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null ||
                go.GetComponent<Pickable>() != null)
            {
                found.Add(go);
            }
        }
        foreach (GameObject go in found)
        {
            if (go != null)
            {
                ZNetScene.instance.Destroy(go);
            }
        }
        return found.Count;
    }

    IEnumerator Run()
    {
        int cleared = ClearNature();
        ModLog.Info("MobTour: removed " + cleared + " trees, logs, rocks and pickables within " +
                    NatureRadius + " m of the player");
        yield return null;

        int stray = ClearArea();
        ModLog.Info("MobTour: cleared " + stray + " creatures within " + ClearRadius + " m of the player");
        yield return null;
        // Optional environment variables narrow the tour by ordinal name: SSST_TOUR_FROM is an
        // inclusive lower bound and SSST_TOUR_TO an exclusive upper bound. With FROM "D" and TO
        // "G", names starting with D, E or F pass.
        string tourFrom = Environment.GetEnvironmentVariable("SSST_TOUR_FROM") ?? "";
        string tourTo = Environment.GetEnvironmentVariable("SSST_TOUR_TO") ?? "";
        List<string> names = new List<string>();
        foreach (GameObject p in ZNetScene.instance.m_prefabs)
        {
            // Only prefabs that have a Character and no Player are toured; the filter is a
            // case-sensitive substring test.
            if (p == null || p.GetComponent<Character>() == null || p.GetComponent<Player>() != null)
            {
                continue;
            }
            if (filter.Length > 0 && !p.name.Contains(filter))
            {
                continue;
            }
            if (tourFrom.Length > 0 && string.CompareOrdinal(p.name, tourFrom) < 0)
            {
                continue;
            }
            if (tourTo.Length > 0 && string.CompareOrdinal(p.name, tourTo) >= 0)
            {
                continue;
            }
            names.Add(p.name);
        }
        names.Sort();
        ModLog.Info("MobTour: " + names.Count + " creatures: " + string.Join(" ", names.ToArray()));

        int withNew = 0;
        int totalNew = 0;
        StringBuilder quiet = new StringBuilder();
        // The spot the player returns to after each creature, taken once before the first.
        Vector3 start = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        foreach (string name in names)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            // A missing player or prefab ends the tour early, but the summary is still written and
            // Done is still set.
            if (player == null || prefab == null)
            {
                break;
            }
            int removed = ClearArea();
            if (removed > 0)
            {
                ModLog.Info("MobTour: removed " + removed + " other creatures before " + name);
            }
            yield return null;
            HashSet<string> before = Pairs();
            // The creature is spawned 5 m in front of the player, and retreat stays fixed to the
            // opposite of the player's facing at this moment.
            Vector3 where = player.transform.position + player.transform.forward * 5f;
            GameObject mob = UnityEngine.Object.Instantiate(prefab, where, Quaternion.identity);

            Vector3 retreat = -player.transform.forward;
            float waited = 0f;
            int phase = 0;
            // The wait ends early if the creature is destroyed, which is reported as died. With
            // seconds ≤ 0 the loop is skipped and the creature is removed in the frame it
            // appeared.
            while (waited < seconds && mob != null)
            {
                waited += Time.deltaTime;
                // The time is split into thirds: phase 0 stays near the creature, then the player
                // moves 20 m and 45 m past it along retreat. With seconds = 9, the phases change
                // at 3 s and 6 s, and each change moves the player once.
                int want = waited < seconds / 3f ? 0 : waited < seconds * 2f / 3f ? 1 : 2;
                if (want != phase && Player.m_localPlayer != null)
                {
                    phase = want;
                    // Step back from the mob, further in each later phase.
                    Vector3 spot = mob.transform.position + retreat * (phase == 1 ? 20f : 45f);
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
                    Player p = Player.m_localPlayer;
                    Rigidbody rb = p.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.linearVelocity = Vector3.zero;
                        rb.position = spot;
                    }
                    p.transform.position = spot;
                    if (ZNet.instance != null)
                    {
                        ZNet.instance.SetReferencePosition(spot);
                    }
                }
                yield return null;
            }
            bool died = mob == null;
            // The player goes back to start before the creature is removed.
            if (Player.m_localPlayer != null)
            {
                Player p = Player.m_localPlayer;
                Rigidbody rb = p.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.position = start;
                }
                p.transform.position = start;
                if (ZNet.instance != null)
                {
                    ZNet.instance.SetReferencePosition(start);
                }
            }
            if (mob != null && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(mob);
            }
            // A pair already heard from an earlier creature is not new, so a creature can be
            // listed as quiet even though it made sounds.
            HashSet<string> after = Pairs();
            after.ExceptWith(before);
            if (after.Count > 0)
            {
                withNew++;
                totalNew += after.Count;
            }
            else
            {
                quiet.Append(name).Append(' ');
            }
            ModLog.Info("MobTour: " + name + (died ? " (died early)" : "") + " -> " + after.Count +
                        " new sound pairs: " + string.Join("; ", new List<string>(after).ToArray()));
            yield return null;
        }

        // Summary is final before Done is set, so a caller that sees Done reads the finished
        // summary.
        Summary = "tour of " + names.Count + " creatures: " + withNew + " added sounds (" + totalNew +
                  " new pairs), " + Features.Sound.Infrastructure.SoundRecorder.Distinct +
                  " pairs in total (" + Features.Sound.Infrastructure.SoundRecorder.Summary() +
                  "); added nothing new: " + quiet;
        ModLog.Info("MobTour: DONE " + Summary);
        Done = true;
    }
}
