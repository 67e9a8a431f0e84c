using System;
using System.Collections.Generic;
using FybCommon;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using ZenroLix;
using Object = UnityEngine.Object;

namespace Zipline;

// ZIPLINE KIT
// ============================================================================
//
// A cable strung between two poles, with a handle you hang off and glide down.
//
// The first pole is placed like any other item, and then the placement mode
// carries on: the player walks across to where the line should end and places
// the second. The second end and both pole heights go into the save, and the
// line is rebuilt from them.
//
// The cable must not run through anything. Both poles are raised together, a
// step at a time, until the wire clears what lies between them. If it still
// doesn't clear at the tallest height, placement says so rather than stringing
// a line through a wall.
// ============================================================================
internal static class Lines
{
    private sealed class Line
    {
        public Placement.Placed P;
        public Vector3 BaseA, BaseB;     // where each pole stands
        public Vector3 TopA, TopB;       // where the cable anchors at the top of each pole
        public float HeightA, HeightB;
        public float Sag;
        public Transform PoleA, PoleB;
    }
    private static readonly Dictionary<Placement.Placed, Line> All = new();

    // ---- building the line -------------------------------------------------
    private static Vector3? _start;
    private static GameObject _startPole;
    private static GameObject _ghostEnd;
    private static GameObject _ghostCable;
    private static bool _ghostValid;
    private static float _startedAt;
    private static float _cableAt;
    private static Vector3 _cableA, _cableB;

    // ---- riding ------------------------------------------------------------
    private static bool _riding;
    private static Line _line;
    private static bool _forward;
    private static float _t;
    private static float _duration;
    private static float _endedAt = -10f;

    public static bool Riding => _riding;

    public static bool Place(ItemSpec spec, Camera cam, Player player, out string hint)
    {
        hint = null;
        // Surfaces with a normal below 0.75 are rejected, which is steeper than about 41 degrees.
        // The hint changes depending on whether a first pole is already down.
        if (!Placement.Aim(cam, 10f, player, out var hit) || hit.normal.y < 0.75f)
        {
            HideGhost();
            hint = _start.HasValue ? StartedHint("Aim at flat ground for the other end")
                : "Aim at flat ground for the first pole";
            return true;
        }

        var at = hit.point;

        if (!_start.HasValue)
        {
            // With no first pole yet, only the ground clearance is checked. A single pole needs no
            // cable test.
            var ok = Clear(at, player);
            ShowGhost(at, null, ok);                 // a single pole, drawn before there's anywhere to anchor to
            hint = ok ? "[Click] Place the first pole"
                : "No room for a pole here";
            if (ok && GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick))
            {
                SetStart(at);
                // This stamp starts the 0.4 s window during which a click cannot place the second
                // end.
                _startedAt = Time.unscaledTime;
            }
            return true;
        }

        var a = _start.Value;
        var length = Flat(a, at);
        var message = (string)null;
        // These defaults are what the ghost shows when a check before Heights fails. When Heights
        // runs, it overwrites both values even if it fails.
        float ha = 6.5f, hb = 4.5f;

        if (length < ZiplineCore.MinLength) message = $"Too close to the first pole (at least {ZiplineCore.MinLength:0} m)";
        else if (length > ZiplineCore.MaxLength) message = $"Too far from the first pole ({length:0} m, at most {ZiplineCore.MaxLength:0} m)";
        else if (!Clear(at, player)) message = "No room for a pole here";
        else if (!Heights(a, at, player, out ha, out hb)) message = "Something's in the way of the cable";

        ShowGhost(at, a, message == null, ha, hb);

        if (message != null)
        {
            hint = StartedHint(message);
            return true;
        }

        hint = StartedHint($"[Click] Place the other end ({length:0} m)");
        if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)
            && Time.unscaledTime - _startedAt > 0.4f
            && Placement.PlaceNow(spec, a, Quaternion.identity, new[] { at, new Vector3(ha, hb, 0) }) != null)
        {
            Kit.Log?.Msg($"Zipline strung: {length:0} m, poles {ha:0.#} m and {hb:0.#} m.");
            // The first pole is cleared only after PlaceNow succeeds, so a failed placement keeps
            // the half-built line.
            ClearStart();
            FortifyApi.Notify("Zipline ready", $"{length:0} m line. Press {Core.ViewKey} at either pole to ride.");
        }
        return true;
    }

    private static string StartedHint(string s) => s + "    [Right Click] Start over";

    // ---- the first pole ----------------------------------------------------
    private static void SetStart(Vector3 at)
    {
        ClearStart();
        _start = at;
        _startPole = Models.ZiplinePole(6.5f, null, false);
        _startPole.name = Kit.Prefix + "StartPole";
        _startPole.transform.position = at;
        // The preview pole loses its colliders so it can't block aiming or the clearance checks.
        foreach (var c in _startPole.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        // Layer 2 is Unity's Ignore Raycast layer. The clearance casts mask it out, so preview
        // objects never block their own checks.
        Placement.SetLayer(_startPole.transform, 2);
    }

    private static void ClearStart()
    {
        _start = null;
        if (_startPole != null) Object.Destroy(_startPole);
        _startPole = null;
    }

    // ---- the ghost ---------------------------------------------------------
    private static void ShowGhost(Vector3 at, Vector3? from, bool valid, float ha = 6.5f, float hb = 4.5f)
    {
        if (_ghostEnd == null)
        {
            // The pole is the same model the finished line uses, built once and reused.
            _ghostEnd = Models.ZiplinePole(6.5f, null, false);
            _ghostEnd.name = Kit.Prefix + "GhostPole";
            foreach (var c in _ghostEnd.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            foreach (var l in _ghostEnd.GetComponentsInChildren<Light>(true)) l.enabled = false;  // a real pole is lit; a ghost isn't
            Placement.SetLayer(_ghostEnd.transform, 2);
            // This starts from the opposite of `valid`, so the first call below always assigns the
            // ghost materials.
            _ghostValid = !valid;
        }
        _ghostEnd.transform.position = at;

        if (from.HasValue)
        {
            var facing = from.Value - at; facing.y = 0;
            // Below 0.1 m of horizontal separation (0.01 squared), there's no usable direction to
            // face, so the rotation is left unchanged.
            if (facing.sqrMagnitude > 0.01f) _ghostEnd.transform.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
            SetPoleHeight(_ghostEnd, hb);

            // Both the end being placed and the pole it anchors to need their own
            // height while a line is being worked out.
            if (_startPole != null)
            {
                SetPoleHeight(_startPole, ha);
                var outgoing = at - from.Value; outgoing.y = 0;
                if (outgoing.sqrMagnitude > 0.01f) _startPole.transform.rotation = Quaternion.LookRotation(outgoing.normalized, Vector3.up);
            }
            UpdateGhostCable(Top(from.Value, at, ha), Top(at, from.Value, hb), valid);
        }
        else if (_ghostCable != null)
            _ghostCable.SetActive(false);

        if (!_ghostEnd.activeSelf) _ghostEnd.SetActive(true);
        // Materials are swapped only when validity flips, not every frame.
        if (valid == _ghostValid) return;
        _ghostValid = valid;

        Material m = Ghost(valid);
        foreach (var r in _ghostEnd.GetComponentsInChildren<Renderer>(true))
        {
            // At least one slot is filled, so a renderer with no materials still shows the ghost.
            int n = Mathf.Max(1, r.sharedMaterials.Length);
            var mats = new Il2CppReferenceArray<Material>(n);
            for (int j = 0; j < n; j++) mats[j] = m;
            r.sharedMaterials = mats;
        }
    }

    // Falls back to a flat colour if the game's ghost material can't be found.
    private static Material Ghost(bool valid)
    {
        Material built = null;
        try
        {
            var b = NetworkSingleton<BuildManager>.Instance;
            // Any failure reading the build manager leaves `built` null and falls through to the
            // flat colour.
            if (b != null) built = valid ? b.ghostMaterial_White : b.ghostMaterial_Red;
        }
        catch { }
        return built
            ?? Models.Mat(valid ? "ghost_ok" : "ghost_bad",
                   valid ? new Color(0.8f, 0.9f, 1f) : new Color(1f, 0.3f, 0.3f),
                   0f, 0.3f, null);
    }

    // Rebuilding the cable mesh every frame made it flicker; only rebuild when the
    // endpoints actually move.
    private static void UpdateGhostCable(Vector3 a, Vector3 b, bool valid)
    {
        // The cable is rebuilt when either end moves more than 0.2 m (0.04 squared), or after 0.5
        // s regardless.
        if (_ghostCable != null && (a - _cableA).sqrMagnitude < 0.04f && (b - _cableB).sqrMagnitude < 0.04f && Time.unscaledTime - _cableAt < 0.5f)
        {
            if (!_ghostCable.activeSelf) _ghostCable.SetActive(true);
            return;
        }
        if (_ghostCable != null) Object.Destroy(_ghostCable);
        _cableA = a; _cableB = b; _cableAt = Time.unscaledTime;
        // Sag is 2.5% of the span. A 100 m cable hangs 2.5 m low at its middle.
        _ghostCable = Models.Cable(a, b, Vector3.Distance(a, b) * 0.025f, null);
        _ghostCable.name = Kit.Prefix + "GhostCable";
        var mat = Ghost(valid);
        foreach (var r in _ghostCable.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = mat;
        Placement.SetLayer(_ghostCable.transform, 2);
    }

    private static void HideGhost()
    {
        if (_ghostEnd != null && _ghostEnd.activeSelf) _ghostEnd.SetActive(false);
        if (_ghostCable != null && _ghostCable.activeSelf) _ghostCable.SetActive(false);
    }

    private static void DestroyGhost()
    {
        if (_ghostEnd != null) Object.Destroy(_ghostEnd);
        if (_ghostCable != null) Object.Destroy(_ghostCable);
        _ghostCable = null; _ghostEnd = null;
    }

    // ---- heights -----------------------------------------------------------
    // A taller or shorter pole is the standard pole stretched along its height.
    private static void SetPoleHeight(GameObject pole, float h)
    {
        var s = pole.transform.localScale;
        // Dirty-checked: the ghost pole re-calls this every frame.
        var yScale = h / 6.5f;
        // Scale is relative to the 6.5 m model. For example, 21.5 m gives a y scale of about 3.31.
        // x and z are reset to 1.
        if (Mathf.Abs(s.y - yScale) > 0.001f) pole.transform.localScale = new Vector3(1, yScale, 1);
    }

    private static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

    private static Vector3 Top(Vector3 baseAt, Vector3 toward, float height)
    {
        var facing = toward - baseAt; facing.y = 0;
        // When both points coincide, the pole faces world forward instead of using a zero vector.
        var d = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
        // The cable anchors 0.55 m out from the pole, toward the other end.
        return baseAt + Vector3.up * height + d * 0.55f;
    }

    // How far below the straight line the cable hangs at `t` — zero at both ends,
    // deepest in the middle. The checks use the same sagging curve the player sees.
    private static Vector3 Point(Vector3 a, Vector3 b, float sag, float t)
        => Vector3.Lerp(a, b, t) + Vector3.down * (4f * sag * t * (1f - t));

    // Step both poles up together until the cable clears everything. Raising both
    // ends at once keeps the line's slope instead of one end shooting up to chase
    // a ridge the other end never sees.
    private static bool Heights(Vector3 a, Vector3 b, Player player, out float ha, out float hb)
    {
        ha = 6.5f;
        hb = 4.5f;
        // There are eleven tries in all, so the tallest tested poles are 21.5 m and 19.5 m. Pole A
        // stays 2 m taller than pole B throughout. On failure the values have already stepped once
        // more, to 23 m and 21 m.
        for (int raise = 0; raise < 11; raise++)
        {
            if (CableClear(Top(a, b, ha), Top(b, a, hb), player)) return true;
            ha += 1.5f; hb += 1.5f;
        }
        return false;
    }

    // Checks the sagging wire itself, not the straight line between its anchors,
    // sampled below it where the rider hangs. The player, NPCs and vehicles are
    // skipped so somebody walking past can't refuse a line.
    private static bool CableClear(Vector3 a, Vector3 b, Player player)
    {
        float sag = Vector3.Distance(a, b) * 0.025f;
        // There is one segment per 6 m of cable, clamped to between 8 and 60. A 30 m line gets 8
        // segments and a 300 m line gets 50.
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / 6f), 8, 60);
        // 2 m below the wire covers the rider, who hangs 1.8 m below it while gliding.
        const float clearance = 2f;

        for (int i = 0; i < steps; i++)
        {
            var from = Point(a, b, sag, (float)i / steps) + Vector3.down * clearance;
            var to = Point(a, b, sag, (float)(i + 1) / steps) + Vector3.down * clearance;
            var delta = to - from;
            // RaycastAll reports every hit along the segment, so the ignored colliders below can
            // be skipped without hiding something solid behind them.
            var hits = Physics.RaycastAll(from, delta.normalized, delta.magnitude, ~(1 << 2), QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                // Property bounds colliders don't count as obstacles.
                if (hit.collider == null || hit.collider.isTrigger || Placement.IsPropertyBounds(hit.collider)) continue;
                if (player != null && hit.collider.transform.IsChildOf(player.transform)) continue;
                if (hit.collider.GetComponentInParent<NPC>() != null || hit.collider.GetComponentInParent<LandVehicle>() != null) continue;
                return false;
            }
        }
        return true;
    }

    private static bool Clear(Vector3 at, Player player)
    {
        // The box spans 0.2 m to 2.6 m above the aimed point and is 0.7 m square.
        var hits = Physics.OverlapBox(at + Vector3.up * 1.4f, new Vector3(0.35f, 1.2f, 0.35f), Quaternion.identity, ~(1 << 2), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            var c = hits[i];
            if (c == null || c.isTrigger || Placement.IsPropertyBounds(c)) continue;
            // Terrain is skipped, so a rise in the ground under the pole doesn't refuse it.
            if (c.GetIl2CppType().Name == "TerrainCollider") continue;
            if (player != null && c.transform.IsChildOf(player.transform)) continue;
            return false;
        }
        return true;
    }

    // ---- building for real -------------------------------------------------
    public static void Build(Placement.Placed p)
    {
        // Every placement reaches this method. Only this kit's placements with both extras are
        // turned into a line.
        if (p?.Spec?.Id != ZiplineCore.KitId || p.Go == null || p.Extra == null || p.Extra.Length < 2) return;
        var root = p.Go;
        var at = root.transform.position;
        root.transform.rotation = Quaternion.identity;

        // The placed model is replaced by the two poles and the cable, built from
        // the second end and both heights kept in p.Extra.
        for (int i = root.transform.childCount - 1; i >= 0; i--) Object.Destroy(root.transform.GetChild(i).gameObject);
        foreach (var c in root.GetComponents<Collider>()) Object.Destroy(c);
        foreach (var l in root.GetComponents<Light>()) Object.Destroy(l);

        var other = p.Extra[0];

        // A height of zero or less falls back to the default for that end.
        float ha = p.Extra[1].x > 0f ? p.Extra[1].x : 6.5f;
        float hb = p.Extra[1].y > 0f ? p.Extra[1].y : 4.5f;

        var line = new Line { P = p, BaseA = at, BaseB = other, HeightA = ha, HeightB = hb };
        line.PoleA = Pole("PoleA", root.transform, at, other, ha);
        line.PoleB = Pole("PoleB", root.transform, other, at, hb);
        line.TopA = Top(at, other, ha);
        line.TopB = Top(other, at, hb);
        line.Sag = Vector3.Distance(line.TopA, line.TopB) * 0.025f;
        Models.Cable(line.TopA, line.TopB, line.Sag, root.transform).name = "Cable";

        // Lines are keyed by placement, so building the same placement again replaces its entry.
        All[p] = line;
    }

    private static Transform Pole(string name, Transform parent, Vector3 at, Vector3 facing, float height)
    {
        var pole = Models.ZiplinePole(height, parent, true);
        pole.name = name;
        pole.transform.position = at;
        var d = facing - at; d.y = 0;
        pole.transform.rotation = Quaternion.LookRotation(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward, Vector3.up);
        return pole.transform;
    }

    public static void Removed(Placement.Placed p)
    {
        if (p == null) return;
        // If the player is riding the line being removed, the ride is ended before its entry goes.
        if (_riding && _line != null && _line.P == p) EndRide(arrived: false);
        All.Remove(p);
    }

    public static void OnLoaded()
    {
        var n = All.Count;
        if (n > 0) Kit.Log?.Msg($"{n} zipline(s) strung.");
    }

    public static void Reset()
    {
        if (_riding) EndRide(arrived: false);
        All.Clear();
        ClearStart();
        DestroyGhost();
    }

    // ---- using it ----------------------------------------------------------
    public static bool TryUse(Placement.Placed p, RaycastHit hit, out string hint)
    {
        hint = null;
        if (!All.TryGetValue(p, out var line)) return false;

        // Ride from whichever pole was looked at, since that's the end that's
        // about to be left behind.
        bool fromA = true;
        // The loop walks up from the collider that was hit until it reaches the placement root. If
        // neither pole is met, the ride starts from A.
        for (var t = hit.collider.transform; t != null && t != p.Go.transform; t = t.parent)
        {
            if (t == line.PoleB) { fromA = false; break; }
            if (t == line.PoleA) { fromA = true; break; }
        }
        float length = Vector3.Distance(line.TopA, line.TopB);
        hint = $"[{Core.ViewKey}] Ride the zipline ({length:0} m)    [Hold Right Click] Take the zipline down";
        // Key presses within 0.5 s of a ride ending are ignored, so landing doesn't immediately
        // start another ride.
        if (Time.unscaledTime - _endedAt > 0.5f && FortifyApi.KeyDown(Core.ViewKey)) StartRide(line, fromA);
        return true;
    }

    // =======================================================================
    // RIDING
    // =======================================================================
    private static void StartRide(Line line, bool fromA)
    {
        var move = PlayerSingleton<PlayerMovement>.Instance;
        if (move == null) return;
        _line = line; _forward = fromA; _t = 0;
        // The ride lasts at least 2.5 s. For example, 140 m at 14 m/s takes 10 s, and a 20 m line
        // takes 2.5 s instead of 1.4 s.
        _duration = Mathf.Max(2.5f, Vector3.Distance(line.TopA, line.TopB) / ZiplineCore.Speed);
        _riding = true;
        // The kit's placement ghost is hidden for the duration of the ride.
        Placement.HideGhost();
        move.CanMove = false;                  // frozen, so there's no CharacterController to fight
        ZiplineSound.Start();
    }

    // Putting the kit away takes back a half-built line.
    private static void ClearStartIfUnequipped()
    {
        HideGhost();
        if (_start.HasValue)
        {
            Kit.Log?.Msg("Zipline: the kit was put away, so the first pole was taken back.");
            ClearStart();
        }
    }

    public static void Update()
    {
        // Right click only starts over while the kit is equipped and a first pole is down.
        if (!ZiplineCore_Equipped()) ClearStartIfUnequipped();
        else if (_start.HasValue && Mouse1Down())
        {
            Kit.Log?.Msg("Zipline: starting over.");
            ClearStart();
            HideGhost();
        }

        if (!_riding) return;

        // The state has to die with the player: quitting to the menu mid-glide can't
        // un-teleport anything, but it can stop us driving the next world's player.
        var move = PlayerSingleton<PlayerMovement>.Instance;
        if (move == null || _line == null || _line.P.Go == null) { _riding = false; return; }

        _t += Time.deltaTime / _duration;
        // The position is eased with SmoothStep so the ride starts and stops gently. The progress
        // bar follows the raw `_t` instead.
        float e = Mathf.SmoothStep(0, 1, Mathf.Clamp01(_t));
        // The squeak tracks the glide, rising off the line and falling back as it
        // slows at the far pole.
        float u = Mathf.Clamp01(_t);
        // 6u(1−u) is the rate of SmoothStep, which peaks at 1.5 mid-ride. Dividing by 1.5 scales
        // that peak to 1.
        ZiplineSound.SetSpeed(6f * u * (1f - u) / 1.5f);  // the glide's speed, 1 at the middle of the ride

        var from = _forward ? _line.TopA : _line.TopB;
        var to = _forward ? _line.TopB : _line.TopA;
        // The rider hangs 1.8 m below the sagging cable, on the same curve the clearance check
        // sampled.
        var pos = Point(from, to, _line.Sag, e) + Vector3.down * 1.8f;

        // Face down the line.
        try
        {
            var dir = to - from; dir.y = 0;
            var yaw = Quaternion.LookRotation(dir.normalized, Vector3.up);
            // The player can't move during the ride, so the position is set directly every frame.
            move.Teleport(pos, yaw, true);
        }
        catch { }

        // The final frame is teleported to the far end before the ride ends.
        if (_t >= 1f) EndRide(arrived: true);
    }

    private static void EndRide(bool arrived)
    {
        _riding = false;
        // This is the stamp TryUse compares against for its 0.5 s cooldown.
        _endedAt = Time.unscaledTime;
        ZiplineSound.Stop(arrived);
        var move = PlayerSingleton<PlayerMovement>.Instance;
        if (move == null) return;
        try
        {
            if (arrived && _line != null)
            {
                // Set down just past the pole at the far end, facing away from it
                // so they don't land straight back in the handle.
                var baseAt = _forward ? _line.BaseB : _line.BaseA;
                var pole = _forward ? _line.PoleB : _line.PoleA;
                // Each pole faces the other base, so this offset is 1.6 m from the far base back
                // along the line.
                var away = pole != null ? pole.forward * 1.6f : Vector3.zero;
                move.Teleport(baseAt + away + Vector3.up * 0.1f, true);
            }
            // Movement is handed back on both arrival and cancellation.
            move.CanMove = true;
        }
        catch { }
        _line = null;
    }

    public static void DrawGui()
    {
        if (!_riding || !FortifyApi.InGame) return;
        // The bar is 180 by 30 px, centred horizontally, with its top 120 px above the bottom of
        // the screen.
        var r = new Rect(Screen.width * 0.5f - 90f, Screen.height - 120f, 180f, 30f);
        FortifyApi.UiFill(r, new Color(0, 0, 0, 0.5f));
        // Thin progress bar underneath, so there's something to watch while
        // hanging on.
        FortifyApi.UiFill(new Rect(r.x + 4f, r.y + r.height - 6f, (r.width - 8f) * Mathf.Clamp01(_t), 3f),
            new Color(1f, 0.8f, 0.2f, 0.9f));
        FortifyApi.UiText(r, "Ziplining", 16, Color.white, TextAnchor.MiddleCenter, true);
    }

    private static bool ZiplineCore_Equipped()
        => string.Equals(Placement.EquippedId(), ZiplineCore.KitId, System.StringComparison.OrdinalIgnoreCase);

    // Right click starts a half-built line over; falls back to the raw mouse
    // button if the game's input can't be read.
    private static bool Mouse1Down() { try { return GameInput.GetButtonDown(GameInput.ButtonCode.SecondaryClick); } catch { return Keys.MouseDown(1); } }
}
