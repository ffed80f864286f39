using System.Collections;
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Testing.TestHooks
{
    // Spawns one creature after another for a few seconds each and records which new
    // (sound, trigger) pairs each one adds. Runs as its own MonoBehaviour; the Begin test
    // hook starts it and the state is polled separately.
    internal sealed class MobTour : MonoBehaviour
    {
        /// <summary>
        /// Only one tour exists at a time; State and IsDone always read this one.
        /// </summary>
        static MobTour _current;

        internal string Summary { get; private set; } = "not started";
        internal bool Done { get; private set; }

        internal static bool Begin(float seconds, string filter)
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null) return false;
            // Destroying the old tour's object also stops its coroutine, so two tours never run at
            // once.
            if (_current != null) Destroy(_current.gameObject);
            _current = new GameObject("SSST_MobTour").AddComponent<MobTour>();
            _current._seconds = seconds;
            _current._filter = filter ?? string.Empty;
            _current.StartCoroutine(_current.Run());
            return true;
        }

        internal static string State()
        {
            return _current == null ? "not started" : _current.Summary;
        }

        internal static bool IsDone()
        {
            return _current != null && _current.Done;
        }

        /// <summary>
        /// A snapshot of the recorder's pairs, split on "; " with empty pieces dropped. The set
        /// difference between two snapshots is what one creature added.
        /// </summary>
        static HashSet<string> Pairs()
        {
            return new HashSet<string>(Features.Sound.Infrastructure.SoundRecorder.List()
                .Split(new[] { "; " }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        // Remove every creature within ClearRadius of the player (never the player).
        const float ClearRadius = 150f;

        // Remove every tree, log, rock and pickable within NatureRadius of the player,
        // found by component.
        const float NatureRadius = 180f;

        /// <summary>
        /// Distance is measured in three dimensions. The count is taken before the objects are
        /// destroyed.
        /// </summary>
        static int ClearNature()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return 0;
            List<GameObject> cut = new List<GameObject>();
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null) continue;
                GameObject g = view.gameObject;
                if (Vector3.Distance(g.transform.position, player.transform.position) > NatureRadius) continue;
                if (g.GetComponent<TreeBase>() != null || g.GetComponent<TreeLog>() != null
                    || g.GetComponent<MineRock>() != null || g.GetComponent<MineRock5>() != null
                    || g.GetComponent<Pickable>() != null)
                    cut.Add(g);
            }
            foreach (GameObject g in cut)
                if (g != null) ZNetScene.instance.Destroy(g);
            return cut.Count;
        }

        /// <summary>
        /// Creatures are gathered first and destroyed afterwards, so objects are not removed while
        /// the character list is being walked.
        /// </summary>
        static int ClearArea()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return 0;
            List<GameObject> gone = new List<GameObject>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player) continue;
                if (Vector3.Distance(c.transform.position, player.transform.position) > ClearRadius) continue;
                gone.Add(c.gameObject);
            }
            foreach (GameObject g in gone)
                if (g != null) ZNetScene.instance.Destroy(g);
            return gone.Count;
        }

        float _seconds;
        string _filter;

        IEnumerator Run()
        {
            // The nature around the lab is cut once, before the area is cleared and the
            // spawning starts.
            int cutOnce = ClearNature();
            ModLog.Info("MobTour: removed " + cutOnce + " trees, logs, rocks and pickables within "
                + NatureRadius + " m of the player");
            // Wait a frame so the removals take effect before the next step.
            yield return null;
            int cleared = ClearArea();
            ModLog.Info("MobTour: cleared " + cleared + " creatures within " + ClearRadius + " m of the player");
            yield return null;

            // SSST_TOUR_FROM and SSST_TOUR_TO limit the tour to an ordinal range of the
            // sorted creature names.
            string from = System.Environment.GetEnvironmentVariable("SSST_TOUR_FROM") ?? "";
            string to = System.Environment.GetEnvironmentVariable("SSST_TOUR_TO") ?? "";
            List<string> names = new List<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Character>() == null) continue;
                if (prefab.GetComponent<Player>() != null) continue;
                if (_filter.Length > 0 && !prefab.name.Contains(_filter))
                    continue;
                // FROM is inclusive and TO is exclusive, compared ordinally and so case-sensitive.
                // For example, FROM "D" and TO "G" keep names starting D, E or F in upper case.
                if (from.Length > 0 && string.CompareOrdinal(prefab.name, from) < 0) continue;
                if (to.Length > 0 && string.CompareOrdinal(prefab.name, to) >= 0) continue;
                names.Add(prefab.name);
            }
            names.Sort();
            int withNew = 0;
            int totalNew = 0;
            StringBuilder quiet = new StringBuilder();
            ModLog.Info("MobTour: " + names.Count + " creatures: " + string.Join(" ", names.ToArray()));
            // The player is carried back here after every creature.
            Vector3 start = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position
                : Vector3.zero;
            foreach (string name in names)
            {
                Player player = Player.m_localPlayer;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                // A lost player or prefab ends the whole tour, not just this creature. The summary
                // still counts every name.
                if (player == null || prefab == null) break;
                // Creatures left over from the last one are removed, so their sounds are not
                // credited to the next.
                int stray = ClearArea();
                if (stray > 0) ModLog.Info("MobTour: removed " + stray + " other creatures before " + name);
                yield return null;
                // Snapshot taken before the spawn; anything recorded after this counts for this
                // creature.
                HashSet<string> before = Pairs();
                Vector3 at = player.transform.position + player.transform.forward * 5f;
                GameObject mob = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                // Fixed at spawn time from the player's facing. Later spots lie on the line from
                // the mob back through the player's first position.
                Vector3 back = -player.transform.forward;
                float waited = 0f;
                int phase = 0;
                while (waited < _seconds && mob != null)
                {
                    // The window is measured in game time. With 9 seconds, the phases run 0–3 s,
                    // 3–6 s and 6–9 s.
                    waited += Time.deltaTime;
                    // Three phases over the window: near the mob, then 20 m behind it, then
                    // 45 m behind it.
                    int wanted = waited < _seconds / 3f ? 0 : waited < _seconds * 2f / 3f ? 1 : 2;
                    // The player is moved only when the phase changes, so there are at most two
                    // moves per creature.
                    if (wanted != phase && Player.m_localPlayer != null)
                    {
                        phase = wanted;
                        Vector3 spot = mob.transform.position + back * (phase == 1 ? 20f : 45f);
                        spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
                        Player ph = Player.m_localPlayer;
                        Rigidbody rb = ph.GetComponent<Rigidbody>();
                        if (rb != null) { rb.linearVelocity = Vector3.zero; rb.position = spot; }
                        ph.transform.position = spot;
                        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(spot);
                    }
                    yield return null;
                }
                // True when the mob was gone before its window ran out. The window ends early in
                // that case.
                bool died = mob == null;
                if (Player.m_localPlayer != null)
                {
                    Player pl = Player.m_localPlayer;
                    Rigidbody rb = pl.GetComponent<Rigidbody>();
                    if (rb != null) { rb.linearVelocity = Vector3.zero; rb.position = start; }
                    pl.transform.position = start;
                    if (ZNet.instance != null) ZNet.instance.SetReferencePosition(start);
                }
                if (mob != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(mob);
                // Pairs recorded while the player was carried home still count for this creature.
                HashSet<string> fresh = Pairs();
                fresh.ExceptWith(before);
                if (fresh.Count > 0) { withNew++; totalNew += fresh.Count; }
                else quiet.Append(name).Append(' ');
                ModLog.Info("MobTour: " + name + (died ? " (died early)" : "") + " -> " + fresh.Count
                    + " new sound pairs: " + string.Join("; ", new List<string>(fresh).ToArray()));
                yield return null;
            }
            // Summary and Done are set only here, after every creature has been handled.
            Summary = "tour of " + names.Count + " creatures: " + withNew + " added sounds (" + totalNew
                + " new pairs), " + Features.Sound.Infrastructure.SoundRecorder.Distinct + " pairs in total ("
                + Features.Sound.Infrastructure.SoundRecorder.Summary() + "); added nothing new: " + quiet;
            ModLog.Info("MobTour: DONE " + Summary);
            Done = true;
        }
    }
}
