/*
 * Tracks one right-button hold on one target across frames and reports completion once after 0.6
 * seconds of unscaled time. Held must be called every frame the target is aimed at; its static
 * fields carry the start time, the target's instance id and the frame of the last call between
 * calls. The hold resets on a gap of more than two frames, a new target, releasing the button, or
 * a ranged or melee weapon being equipped, and a new hold needs a fresh press. Draw shows the bar
 * only while Held keeps being called.
 */
using FybCommon;
using UnityEngine;

namespace ZenroLix;

/// <summary>
/// Keep RMB held on a target (no weapon equipped) for a fixed time to complete the action.
/// A small progress bar shows how far the hold has come.
/// </summary>
internal static class PickupHold
{
    private const float Seconds = 0.6f;
    private static float _start = -1f;
    private static int _target;
    /// <summary>
    /// Starts far back, so the first call counts as a break in calls.
    /// </summary>
    private static int _lastFrame = -10;

    public static float Progress { get; private set; }
    public static bool Showing => Progress > 0f && Time.frameCount - _lastFrame <= 2;

    /// <summary>True once on the frame the hold completes.</summary>
    public static bool Held(GameObject target)
    {
        var id = target != null ? target.GetInstanceID() : 0;
        int f = Time.frameCount;
        bool change = f - _lastFrame > 2;
        _lastFrame = f;

        if (id == 0 || !MouseHeld() || HoldingWeapon())
        {
            _start = -1f;
            Progress = 0f;
            _target = id;
            return false;
        }

        if (_start < 0f || id != _target || change)
        {
            _target = id;
            Progress = 0f;
            // the hold only starts on a fresh press
            if (!InputUtil.MouseDown(1)) { _start = -1f; return false; }
            _start = Time.unscaledTime;
        }

        // After 0.3 seconds Progress is 0.5. At 0.6 seconds it reaches 1, and the call returns
        // true once and resets.
        Progress = Mathf.Clamp01((Time.unscaledTime - _start) / Seconds);
        if (Progress < 1f) return false;
        _start = -1f;
        Progress = 0f;
        return true;
    }

    private static bool MouseHeld()
    {
        try { return Input.GetMouseButton(1); } catch { }
        try { return UnityEngine.InputSystem.Mouse.current?.rightButton.isPressed ?? false; } catch { return false; }
    }

    private static bool HoldingWeapon()
    {
        try
        {
            var eq = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>
                .Instance?.Equippable;
            if (eq == null) return false;
            return eq.TryCast<Il2CppScheduleOne.Equipping.Equippable_RangedWeapon>() != null
                   || eq.TryCast<Il2CppScheduleOne.Equipping.Equippable_MeleeWeapon>() != null;
        }
        catch { return false; }
    }

    public static void Draw()
    {
        if (!Showing) return;
        const float w = 220f;
        float x = Screen.width * 0.5f - w * 0.5f;
        float y = Screen.height * 0.68f + 40f;
        FortifyApi.UiFill(new Rect(x, y, w, 8f), new Color(0f, 0f, 0f, 0.6f));
        FortifyApi.UiFill(new Rect(x, y, w * Progress, 8f), new Color(1f, 1f, 1f, 0.9f));
    }
}
