/*
 * Builds and rides ziplines. While the kit is held, Place runs each frame: the first click drops a
 * local start pole, then a ghost pole and a preview cable follow the aim while Clear, Flat and
 * Heights check room, length and the cable's path, and a second click hands the far base and both
 * pole heights to Placement.PlaceNow. Build turns each placement into two poles and a sagged cable
 * and records it in All, which TryUse looks up when the use key is pressed at a pole. StartRide
 * locks movement, Update moves the player along the same Point curve each frame, and EndRide sets
 * them down at the far base.
 */
using System;
using System.Collections.Generic;
using FybCommon;
using UnityEngine;
using ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using GameInput = Il2CppScheduleOne.GameInput;

namespace Zipline
{
    /// <summary>
    /// Zipline: two steel poles and a cable between them. Place the first pole, then the other end, and the poles
    /// grow until the cable clears what's in between. Press the use key at either pole to ride to the other one.
    /// </summary>
    internal static class Lines
    {
        /// <summary>
        /// Starting pole heights; Heights adds HeightStep to both after each failed try, so the
        /// tallest pair tested is 21.5 m and 19.5 m.
        /// </summary>
        private const float FirstPoleHeight = 6.5f;
        private const float SecondPoleHeight = 4.5f;
        private const float HeightStep = 1.5f;
        private const int HeightTries = 11;
        /// <summary>
        /// Sag depth as a fraction of the distance between pole tops: a 100 m cable dips 2.5 m at
        /// its middle.
        /// </summary>
        private const float CableSag = 0.025f;
        // every layer but Ignore Raycast
        private const int SolidMask = ~(1 << 2);

        /// <summary>
        /// One strung line: its placement, both bases, the cable ends from Top, pole heights, sag
        /// depth, and the two pole transforms that TryUse uses to tell which end was looked at.
        /// </summary>
        private sealed class Line
        {
            public Placement.Placed P;
            public Vector3 BaseA, BaseB, TopA, TopB;
            public float HeightA, HeightB, Sag;
            public Transform PoleA, PoleB;
        }
        /// <summary>
        /// Built lines keyed by placement; Build adds or replaces, Removed and Reset drop them.
        /// </summary>
        private static readonly Dictionary<Placement.Placed, Line> All = new Dictionary<Placement.Placed, Line>();
        /// <summary>
        /// Time the last ride ended; starting at -10 keeps the half-second re-ride guard in TryUse
        /// from blocking the first ride.
        /// </summary>
        private static float _endedAt = -10f;

        /// <summary>True while you're riding a line.</summary>
        public static bool Riding { get { return _riding; } }

        // Building the line. LeftClick places the first pole and again at the second, the ghost pole and the
        // preview cable pick the colour and height up from the aim and whether both ends stand, and
        // Heights tries raising both poles 1.5 m at a time (eleven tries) so the cable clears what's in between.
        private static Vector3? _start;
        /// <summary>
        /// Local preview of the first pole; it has no colliders and sits on layer 2, which
        /// SolidMask leaves out, so it never blocks Clear or CableClear.
        /// </summary>
        private static GameObject _startPole;
        private static GameObject _ghostEnd;
        private static GameObject _ghostCable;
        /// <summary>
        /// Which tint the ghost pole wears now, so materials are swapped only when validity flips.
        /// </summary>
        private static bool _ghostValid;
        private static float _startedAt;
        private static float _cableAt;
        /// <summary>
        /// Ends and build time of the preview cable, compared in UpdateGhostCable to decide whether
        /// to rebuild it.
        /// </summary>
        private static Vector3 _cableA, _cableB;

        // the ride under way
        private static bool _riding;
        private static Line _line;
        private static bool _forward;
        /// <summary>
        /// Ride progress from 0 to 1, advanced by Update; it can pass 1 on the last frame.
        /// </summary>
        private static float _t;
        /// <summary>
        /// Ride time in seconds, set by StartRide.
        /// </summary>
        private static float _duration;

        /// <summary>Kit mode: place the two ends, the distance on the hint, refused when the ends are too close
        /// or far, when anything is in the way (people and vehicles don't count), or when there's no room for a pole.</summary>
        public static bool Place(ItemSpec spec, Camera cam, Player player, out string hint)
        {
            // Place returns true on every path; only the hint text and the ghost change.
            hint = null;
            // Needs a hit within 10 m on ground whose normal points at least 0.75 up, so slopes
            // steeper than about 41 degrees are refused.
            if (!Placement.Aim(cam, 10f, player, out RaycastHit hit) || hit.normal.y < 0.75f)
            {
                HideGhost();
                hint = _start.HasValue ? StartedHint("Aim at flat ground for the other end")
                    : "Aim at flat ground for the first pole";
                return true;
            }
            Vector3 aim = hit.point;

            // no first pole yet: the ghost shows where it goes, a click puts it down.
            if (!_start.HasValue)
            {
                bool ok = Clear(aim, player);
                ShowGhost(aim, null, ok);
                hint = ok ? "[Click] Place the first pole" : "No room for a pole here";
                if (ok && GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick))
                {
                    SetStart(aim);
                    // Time of the first click; a second click within 0.4 s of it does not place
                    // the far end.
                    _startedAt = Time.unscaledTime;
                }
                return true;
            }

            Vector3 first = _start.Value;
            // Horizontal distance only, so the length limits ignore any height difference between
            // the ends.
            float far = Flat(first, aim);
            string problem = null;
            // These defaults stay for the ghost when an earlier check fails; a failed Heights
            // leaves them at 23 m and 21 m, one step past its last try.
            float ha = FirstPoleHeight, hb = SecondPoleHeight;
            if (far < ZiplineCore.MinLength) problem = $"Too close to the first pole (at least {ZiplineCore.MinLength:0} m)";
            else if (far > ZiplineCore.MaxLength) problem = $"Too far from the first pole ({far:0} m, at most {ZiplineCore.MaxLength:0} m)";
            else if (!Clear(aim, player)) problem = "No room for a pole here";
            else if (!Heights(first, aim, player, out ha, out hb)) problem = "Something's in the way of the cable";
            // The ghost is drawn even when refused, tinted as invalid, with the heights worked out
            // above.
            ShowGhost(aim, first, problem == null, ha, hb);
            if (problem != null)
            {
                hint = StartedHint(problem);
                return true;
            }
            hint = StartedHint($"[Click] Place the other end ({far:0} m)");
            // the ghost shows each pole raised to exactly what the cable needs, so the build carries those
            // heights and the line that's up matches what you aimed.
            if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick) && Time.unscaledTime - _startedAt > 0.4f
                && Placement.PlaceNow(spec, first, Quaternion.identity, new[] { aim, new Vector3(ha, hb, 0f) }) != null)
            {
                // PlaceNow's extra vectors become the placement's Extra: the far base first, then
                // the two heights in x and y, which Build reads back; if PlaceNow returns null the
                // first pole stays set.
                Kit.Log?.Msg($"Zipline strung: {far:0} m, poles {ha:0.#} m and {hb:0.#} m.");
                // The real placement now draws this line, so the local start pole is destroyed.
                ClearStart();
                FortifyApi.Notify("Zipline ready", $"{far:0} m line. Press {Core.UseKey} at either pole to ride.");
            }
            return true;
        }
        private static string StartedHint(string s) { return s + "    [Right Click] Start over"; }

        /// <summary>Put a pole down as the first end, and show it through the ghost until the other end is placed.</summary>
        private static void SetStart(Vector3 at)
        {
            // Destroys any earlier start pole so only one exists.
            ClearStart();
            _start = at;
            _startPole = Models.ZiplinePole(FirstPoleHeight, null, false);
            _startPole.name = Kit.Prefix + "StartPole";
            _startPole.transform.position = at;
            foreach (Collider c in _startPole.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            Placement.SetLayer(_startPole.transform, 2);
        }

        private static void ClearStart()
        {
            _start = null;
            if (_startPole != null) UnityEngine.Object.Destroy(_startPole);
            _startPole = null;
        }

        /// <summary>Move the ghost pole and cable into place without rebuilding them on aim's small wobbles.</summary>
        private static void ShowGhost(Vector3 at, Vector3? from, bool valid, float ha = FirstPoleHeight, float hb = SecondPoleHeight)
        {
            // Built once and reused; setting _ghostValid to the opposite of valid forces the
            // material swap below on this first call.
            if (_ghostEnd == null)
            {
                _ghostEnd = Models.ZiplinePole(FirstPoleHeight, null, false);
                _ghostEnd.name = Kit.Prefix + "GhostPole";
                foreach (Collider c in _ghostEnd.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                foreach (Light l in _ghostEnd.GetComponentsInChildren<Light>(true)) l.enabled = false;
                Placement.SetLayer(_ghostEnd.transform, 2);
                _ghostValid = !valid;
            }
            _ghostEnd.transform.position = at;
            if (from.HasValue)
            {
                // Turns the ghost toward the first pole; a horizontal offset under 10 cm (squared
                // 0.01) is skipped because LookRotation needs a non-zero direction.
                Vector3 f = from.Value - at; f.y = 0f;
                if (f.sqrMagnitude > 0.01f) _ghostEnd.transform.rotation = Quaternion.LookRotation(f.normalized, Vector3.up);
                SetPoleHeight(_ghostEnd, hb);
                if (_startPole != null)
                {
                    SetPoleHeight(_startPole, ha);
                    Vector3 s = at - from.Value; s.y = 0f;
                    if (s.sqrMagnitude > 0.01f) _startPole.transform.rotation = Quaternion.LookRotation(s.normalized, Vector3.up);
                }
                // The preview cable runs between the same Top points that Heights tested, so what
                // is shown is the path that was checked.
                UpdateGhostCable(Top(from.Value, at, ha), Top(at, from.Value, hb), valid);
            }
            else
            {
                // The first pole's ghost stands upright at its own 6.5 m, not as the last far-end preview left it.
                _ghostEnd.transform.rotation = Quaternion.identity;
                SetPoleHeight(_ghostEnd, FirstPoleHeight);
                if (_ghostCable != null) _ghostCable.SetActive(false);
            }
            if (!_ghostEnd.activeSelf) _ghostEnd.SetActive(true);
            if (valid == _ghostValid) return;
            _ghostValid = valid;
            Material m = Ghost(valid);
            foreach (Renderer r in _ghostEnd.GetComponentsInChildren<Renderer>(true))
            {
                // At least one slot, so a renderer with no materials still gets the ghost; the
                // array is an Il2Cpp one because sharedMaterials takes one.
                int n = Mathf.Max(1, r.sharedMaterials.Length);
                var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(n);
                for (int i = 0; i < n; i++) arr[i] = m;
                r.sharedMaterials = arr;
            }
        }

        /// <summary>The same ghost material placement uses (tinted white or red), or a soft tint if that can't be found.</summary>
        private static Material Ghost(bool valid)
        {
            Material ghost = null;
            try
            {
                // The game's build manager may be missing or throw; either way the tints from
                // Models.Mat are used instead.
                var bm = NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance;
                if (bm != null) ghost = valid ? bm.ghostMaterial_White : bm.ghostMaterial_Red;
            }
            catch { }
            return ghost != null ? ghost : (valid
                ? Models.Mat("ghost_ok", new Color(0.8f, 0.9f, 1f), 0f, 0.3f)
                : Models.Mat("ghost_bad", new Color(1f, 0.3f, 0.3f), 0f, 0.3f));
        }

        /// <summary>The preview line between the two ghost poles: rebuilt only when an end moves or half a second has
        /// passed, in the ghost material.</summary>
        private static void UpdateGhostCable(Vector3 a, Vector3 b, bool valid)
        {
            // Reuses the cable while both ends moved less than 0.2 m (squared 0.04) and it is
            // under 0.5 s old; otherwise it is destroyed and rebuilt.
            if (_ghostCable != null && (a - _cableA).sqrMagnitude < 0.04f && (b - _cableB).sqrMagnitude < 0.04f
                && Time.unscaledTime - _cableAt < 0.5f)
            {
                if (!_ghostCable.activeSelf) _ghostCable.SetActive(true);
                return;
            }
            if (_ghostCable != null) UnityEngine.Object.Destroy(_ghostCable);
            _cableA = a; _cableB = b; _cableAt = Time.unscaledTime;
            // Same sag fraction as Build and CableClear, so the preview dips the way the strung
            // cable will.
            _ghostCable = Models.Cable(a, b, Vector3.Distance(a, b) * CableSag, null);
            _ghostCable.name = Kit.Prefix + "GhostCable";
            Material m = Ghost(valid);
            foreach (Renderer r in _ghostCable.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = m;
            Placement.SetLayer(_ghostCable.transform, 2);
        }

        private static void HideGhost()
        {
            // hidden, not destroyed, so small aim changes don't rebuild them every frame
            if (_ghostEnd != null && _ghostEnd.activeSelf) _ghostEnd.SetActive(false);
            if (_ghostCable != null && _ghostCable.activeSelf) _ghostCable.SetActive(false);
        }

        /// <summary>Put the kit away: both ghosts are destroyed.</summary>
        private static void DestroyGhost()
        {
            if (_ghostEnd != null) UnityEngine.Object.Destroy(_ghostEnd);
            if (_ghostCable != null) UnityEngine.Object.Destroy(_ghostCable);
            // Nulled after Destroy so ShowGhost builds fresh ones on its next call.
            _ghostCable = _ghostEnd = null;
        }

        /// <summary>Scale a pole model (6.5 m tall) to the given height.</summary>
        private static void SetPoleHeight(GameObject pole, float h)
        {
            Vector3 s = pole.transform.localScale;
            // The model stands 6.5 m at scale 1, so the y scale is the ratio: a 9.5 m pole gets
            // about 1.46; the write is skipped when the scale is already within 0.001.
            float y = h / 6.5f;
            if (Mathf.Abs(s.y - y) > 0.001f) pole.transform.localScale = new Vector3(1f, y, 1f);
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>Where the cable meets a pole: above the base, a touch out toward the other pole.</summary>
        private static Vector3 Top(Vector3 baseAt, Vector3 toward, float height)
        {
            // Flat direction toward the other pole, or world forward when the bases are within 10
            // cm horizontally; the cable end sits 0.55 m out that way, so both ends lean toward
            // each other.
            Vector3 d = toward - baseAt; d.y = 0f;
            d = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
            return baseAt + Vector3.up * height + d * 0.55f;
        }

        /// <summary>A point along the cable: straight between the two ends, sagged in the middle.</summary>
        private static Vector3 Point(Vector3 a, Vector3 b, float sag, float t)
        {
            // A quadratic dip of 4 times sag times t(1 minus t): zero at both ends and the full
            // sag at t = 0.5; with sag 2.5, t = 0.25 drops 1.875 m.
            return Vector3.Lerp(a, b, t) + Vector3.down * (4f * sag * t * (1f - t));
        }

        /// <summary>Start the poles at 6.5 m and 4.5 m and raise both by 1.5 m at a time (eleven tries) until the
        /// cable clears what's between them.</summary>
        private static bool Heights(Vector3 a, Vector3 b, Player player, out float ha, out float hb)
        {
            // Tries 6.5/4.5, then 8/6 and so on up to 21.5/19.5, returning the first pair whose
            // cable clears.
            ha = FirstPoleHeight; hb = SecondPoleHeight;
            for (int i = 0; i < HeightTries; i++)
            {
                if (CableClear(Top(a, b, ha), Top(b, a, hb), player)) return true;
                ha += HeightStep; hb += HeightStep;
            }
            return false;
        }

        /// <summary>True when nothing solid crosses a line 2 m under the sagged cable, where the rider hangs. NPCs,
        /// vehicles, triggers, property bounds and your own player are ignored.</summary>
        private static bool CableClear(Vector3 a, Vector3 b, Player player)
        {
            float gap = Vector3.Distance(a, b);
            float sag = gap * CableSag;
            // a step every 6 m (at least 8, at most 60)
            int steps = Mathf.Clamp(Mathf.CeilToInt(gap / 6f), 8, 60);
            for (int i = 0; i < steps; i++)
            {
                // The tested line runs 2 m under the cable; a 100 m gap gives ceil(16.7) = 17
                // segments of about 5.9 m, while a 30 m gap gives 5 and is raised to 8.
                Vector3 o = Point(a, b, sag, i / (float)steps) + Vector3.down * 2f;
                Vector3 to = Point(a, b, sag, (i + 1) / (float)steps) + Vector3.down * 2f;
                Vector3 seg = to - o;
                // RaycastAll reports every hit on the segment, so an ignored collider in front
                // cannot hide a solid one behind it.
                var hits = Physics.RaycastAll(o, seg.normalized, seg.magnitude, SolidMask, QueryTriggerInteraction.Ignore);
                for (int k = 0; k < hits.Length; k++)
                {
                    Collider c = hits[k].collider;
                    // Triggers, property bounds, the player's own parts, NPCs and land vehicles
                    // are passed over; any other collider fails the whole cable.
                    if (c == null || c.isTrigger || Placement.IsPropertyBounds(c)) continue;
                    if (player != null && c.transform.IsChildOf(player.transform)) continue;
                    if (c.GetComponentInParent<NPC>() != null || c.GetComponentInParent<LandVehicle>() != null) continue;
                    return false;
                }
            }
            return true;
        }

        /// <summary>True when there's room for a pole: nothing solid but the terrain in a small box above the spot.</summary>
        private static bool Clear(Vector3 at, Player player)
        {
            // Box 0.7 m wide and 2.4 m tall, spanning 0.2 m to 2.6 m above the spot, so low ground
            // bumps don't count.
            var hits = Physics.OverlapBox(at + Vector3.up * 1.4f, new Vector3(0.35f, 1.2f, 0.35f), Quaternion.identity, SolidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i];
                // Terrain is matched by its Il2Cpp type name and allowed, since the pole stands on
                // it.
                if (c == null || c.isTrigger || Placement.IsPropertyBounds(c) || c.GetIl2CppType().Name == "TerrainCollider") continue;
                if (player != null && c.transform.IsChildOf(player.transform)) continue;
                return false;
            }
            return true;
        }

        #region Build + restore
        /// <summary>A placed or restored line: rebuild both poles and the cable from the saved far end and heights.</summary>
        public static void Build(Placement.Placed p)
        {
            // Acts only on this kit's placements that carry the saved far end and heights;
            // anything else is left untouched.
            if (p?.Spec?.Id != ZiplineCore.KitId || p.Go == null || p.Extra == null || p.Extra.Length < 2) return;
            GameObject host = p.Go;
            Vector3 baseA = host.transform.position;
            host.transform.rotation = Quaternion.identity;
            // Clears the placed pole model's children, colliders and lights so only the rebuilt
            // parts remain; Unity's Destroy takes effect at the end of the frame.
            for (int i = host.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(host.transform.GetChild(i).gameObject);
            foreach (Collider s in host.GetComponents<Collider>()) UnityEngine.Object.Destroy(s);
            foreach (Light l in host.GetComponents<Light>()) UnityEngine.Object.Destroy(l);
            Vector3 baseB = p.Extra[0];
            // A saved height of zero or less falls back to that end's default height.
            float ha = p.Extra[1].x > 0f ? p.Extra[1].x : FirstPoleHeight;
            float hb = p.Extra[1].y > 0f ? p.Extra[1].y : SecondPoleHeight;
            Line line = new Line { P = p, BaseA = baseA, BaseB = baseB, HeightA = ha, HeightB = hb };
            line.PoleA = Pole("PoleA", host.transform, baseA, baseB, ha);
            line.PoleB = Pole("PoleB", host.transform, baseB, baseA, hb);
            line.TopA = Top(baseA, baseB, ha);
            line.TopB = Top(baseB, baseA, hb);
            line.Sag = Vector3.Distance(line.TopA, line.TopB) * CableSag;
            Models.Cable(line.TopA, line.TopB, line.Sag, host.transform).name = "Cable";
            // The indexer replaces an earlier entry, so rebuilding the same placement doesn't add
            // a second line.
            All[p] = line;
        }

        /// <summary>A pole model under the line's host, standing at its base and facing the other pole.</summary>
        private static Transform Pole(string name, Transform parent, Vector3 at, Vector3 facing, float height)
        {
            GameObject pole = Models.ZiplinePole(height, parent, true);
            pole.name = name;
            pole.transform.position = at;
            Vector3 d = facing - at; d.y = 0f;
            // Faces the other pole; EndRide uses this forward for the landing offset.
            pole.transform.rotation = Quaternion.LookRotation(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward, Vector3.up);
            return pole.transform;
        }

        public static void Removed(Placement.Placed p)
        {
            if (p == null) return;
            // Removing the line being ridden ends the ride without the landing step.
            if (_riding && _line != null && ReferenceEquals(_line.P, p)) EndRide(false);
            All.Remove(p);
        }

        public static void OnLoaded()
        {
            int count = All.Count;
            if (count > 0) Kit.Log?.Msg($"{count} zipline(s) strung.");
        }

        public static void Reset()
        {
            if (_riding) EndRide(false);
            All.Clear();
            ClearStart();
            DestroyGhost();
        }
        #endregion

        #region Ride
        /// <summary>The use key at either pole rides the line to the other pole.</summary>
        public static bool TryUse(Placement.Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            // Returns false when this placement has no built line.
            if (!All.TryGetValue(p, out Line line)) return false;
            // which pole was looked at decides the direction; anything else rides from the first pole
            bool fromA = true;
            // Walks up from the hit collider toward the host and stops at whichever pole it meets
            // first.
            for (Transform t = hit.collider.transform; t != null && t != p.Go.transform; t = t.parent)
            {
                if (t == line.PoleB) { fromA = false; break; }
                if (t == line.PoleA) { fromA = true; break; }
            }
            float length = Vector3.Distance(line.TopA, line.TopB);
            hint = $"[{Core.UseKey}] Ride the zipline ({length:0} m)    [{Core.PickupLabel}] Take the zipline down";
            // No new ride starts within 0.5 s of the last one ending.
            if (Time.unscaledTime - _endedAt > 0.5f && FortifyApi.KeyDown(Core.UseKey))
                StartRide(line, fromA);
            return true;
        }

        private static void StartRide(Line line, bool fromA)
        {
            PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;
            if (move == null) return;
            _line = line;
            _forward = fromA;
            _t = 0f;
            // Length divided by Speed with a 2.5 s floor: 70 m at 14 m/s rides 5 s, while 20 m
            // would be 1.43 s and is held to 2.5 s.
            _duration = Mathf.Max(2.5f, Vector3.Distance(line.TopA, line.TopB) / ZiplineCore.Speed);
            _riding = true;
            Placement.HideGhost();
            // Movement stays locked until EndRide sets it back.
            move.CanMove = false;
            ZiplineSound.Start();
        }

        public static void Update()
        {
            // Putting the kit away or right-clicking while a first pole is set drops that pole.
            if (!KitEquipped()) ClearStartIfUnequipped();
            else if (_start.HasValue && SecondaryClickDown())
            {
                Kit.Log?.Msg("Zipline: starting over.");
                ClearStart();
                HideGhost();
            }
            if (!_riding) return;
            PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;
            // If the player movement or the line's host is gone, riding just stops here.
            if (move == null || _line == null || _line.P.Go == null)
            {
                _riding = false;
                return;
            }
            // SmoothStep eases the position so the ride starts and stops slowly; the raw progress
            // drives the sound.
            _t += Time.deltaTime / _duration;
            float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t));
            float t = Mathf.Clamp01(_t);
            // 6t(1 minus t) is SmoothStep's slope, and dividing by its 1.5 peak gives sound speed
            // 0 at both ends and 1 at t = 0.5; t = 0.25 gives 0.75.
            ZiplineSound.SetSpeed(6f * t * (1f - t) / 1.5f);
            Vector3 from = _forward ? _line.TopA : _line.TopB;
            Vector3 to = _forward ? _line.TopB : _line.TopA;
            // the rider hangs 1.8 m under the cable
            Vector3 at = Point(from, to, _line.Sag, eased) + Vector3.down * 1.8f;
            try
            {
                // The rider faces the horizontal direction of travel.
                Vector3 dir = to - from; dir.y = 0f;
                move.Teleport(at, Quaternion.LookRotation(dir.normalized, Vector3.up), true);
            }
            catch { }
            // The ride ends on the frame progress reaches 1, after the rider was placed at the far
            // cable end.
            if (_t >= 1f) EndRide(true);
        }

        private static void EndRide(bool arrived)
        {
            _riding = false;
            // Stamp read by the re-ride guard in TryUse.
            _endedAt = Time.unscaledTime;
            ZiplineSound.Stop(arrived);
            PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;
            if (move == null) return;
            try
            {
                if (arrived && _line != null)
                {
                    // step off just in front of the far pole
                    Vector3 landing = _forward ? _line.BaseB : _line.BaseA;
                    Transform far = _forward ? _line.PoleB : _line.PoleA;
                    // The far pole faces back along the line, so the landing is 1.6 m toward the
                    // cable side, raised 0.1 m; with no pole it is the bare base.
                    Vector3 foot = far != null ? far.forward * 1.6f : Vector3.zero;
                    move.Teleport(landing + foot + Vector3.up * 0.1f, true);
                }
            }
            catch (Exception e) { Kit.Log?.Warning("Zipline: couldn't set the rider down: " + e.Message); }
            // Movement is unlocked whether or not the rider arrived, even when the landing failed.
            move.CanMove = true;
            _line = null;
        }

        public static void DrawGui()
        {
            if (!_riding || !FortifyApi.InGame) return;
            // A 180 by 30 box centred and 120 px above the bottom; the bar fills 172 px times
            // progress, so 86 px at halfway.
            Rect box = new Rect(Screen.width * 0.5f - 90f, Screen.height - 120f, 180f, 30f);
            FortifyApi.UiFill(box, new Color(0f, 0f, 0f, 0.5f));
            FortifyApi.UiFill(new Rect(box.x + 4f, box.y + box.height - 6f, (box.width - 8f) * Mathf.Clamp01(_t), 3f), new Color(1f, 0.8f, 0.2f, 0.9f));
            FortifyApi.UiText(box, "Ziplining", 16, Color.white, TextAnchor.MiddleCenter, true);
        }

        private static bool KitEquipped()
        {
            // Case-insensitive match against the kit id.
            return string.Equals(Placement.EquippedId(), ZiplineCore.KitId, StringComparison.OrdinalIgnoreCase);
        }

        private static void ClearStartIfUnequipped()
        {
            // Runs every frame while the kit isn't held.
            HideGhost();
            if (!_start.HasValue) return;
            Kit.Log?.Msg("Zipline: the kit was put away, so the first pole was taken back.");
            ClearStart();
        }

        private static bool SecondaryClickDown()
        {
            // Falls back to the raw right mouse button if GameInput throws.
            try { return GameInput.GetButtonDown(GameInput.ButtonCode.SecondaryClick); }
            catch { return InputUtil.MouseDown(1); }
        }
        #endregion
    }
}
