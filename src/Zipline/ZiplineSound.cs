// The zipline's sounds - generated rather than sampled. Three clips: the LOOP
// that rises and falls with how fast the carriage is going, the CLACK as you
// grab hold, and the LAND at the far end. One AudioSource loops the whir,
// another plays the one-shots, so no audio asset is shipped.

using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Zipline;

internal static class ZiplineSound
{
    /// <summary>
    /// _whir loops the speed-dependent clip and _fx plays the one-shots. Both are null until Ensure
    /// runs, and SetSpeed and Stop check for that.
    /// </summary>
    private static AudioSource _whir, _fx;
    private static AudioClip _loop, _clack, _land;

    /// <summary>
    /// Renders wave at 22050 samples per second into a mono clip, so 2 seconds gives 44100 samples.
    /// Each sample is clamped to [-1, 1], and the clip is flagged so unused-asset unloading keeps
    /// it.
    /// </summary>
    private static AudioClip Make(string name, float seconds, System.Func<float, float> wave)
    {
        int n = (int)(seconds * 22050);
        var samples = new float[n];
        for (int i = 0; i < n; i++)
            samples[i] = Mathf.Clamp(wave(i / 22050f), -1f, 1f);
        var clip = AudioClip.Create(name, n, 1, 22050, false);
        clip.SetData(new Il2CppStructArray<float>(samples), 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    public static void Prewarm() { try { Ensure(); } catch { } }

    /// <summary>
    /// Builds the audio object and all three clips on the first call only. The _whir check makes
    /// later calls return at once, and DontDestroyOnLoad keeps the object across scenes.
    /// </summary>
    private static void Ensure()
    {
        if (_whir != null) return;
        var go = new GameObject("ZL_Audio");
        Object.DontDestroyOnLoad(go);
        _whir = go.AddComponent<AudioSource>();
        _whir.loop = true; _whir.spatialBlend = 0f; _whir.playOnAwake = false; _whir.volume = 0f;
        _fx = go.AddComponent<AudioSource>();
        _fx.spatialBlend = 0f; _fx.playOnAwake = false; _fx.volume = 0.35f;

        // The whir: filtered noise for the line itself, with two tones on top
        // and a soft pulse. Speed raises volume and pitch.
        var rng = new System.Random(9); float lp = 0, hp = 0, prev = 0;
        // The lambda carries lp, hp and prev from one sample to the next, so it relies on Make
        // calling it in sample order. The fixed seed gives the same noise on every run.
        _loop = Make("ZL_Whir", 2f, t =>
        {
            float n = (float)rng.NextDouble() * 2 - 1;
            lp += (n - lp) * 0.35f; hp = lp - prev; prev = lp;
            float beat = 0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * 18f * t);
            float tone = 0.25f * Mathf.Sin(2 * Mathf.PI * 196 * t)
                       + 0.12f * Mathf.Sin(2 * Mathf.PI * 392 * t + 0.7f);
            // edge fades over the first and last 0.05 s: at t = 0.025 it is 0.5, which scales the
            // sample by 0.925.
            float edge = Mathf.Min(1f, Mathf.Min(t, 2f - t) / 0.05f);
            return (hp * 1.6f * beat + tone * 0.6f) * 0.5f * Mathf.Lerp(0.85f, 1f, edge);
        });
        _clack = Make("ZL_Clack", 0.25f, t =>
            Mathf.Exp(-t * 28) * (Mathf.Sin(2 * Mathf.PI * 900 * t) * 0.6f + Mathf.Sin(2 * Mathf.PI * 1370 * t) * 0.4f));
        _land = Make("ZL_Land", 0.35f, t =>
            Mathf.Exp(-t * 14) * Mathf.Sin(2 * Mathf.PI * (110 - 60 * t) * t) * 0.9f);
    }

    public static void Start()
    {
        // Plays the grab clack, then restarts the loop at zero volume and pitch 0.7, so it stays
        // silent until SetSpeed is called.
        try { Ensure(); _fx.PlayOneShot(_clack); _whir.clip = _loop; _whir.volume = 0f; _whir.pitch = 0.7f; _whir.Play(); }
        catch { }
    }

    public static void SetSpeed(float f)
    {
        if (_whir == null) return;
        f = Mathf.Clamp01(f);
        // f = 0 gives volume 0.075 and pitch 0.7; f = 1 gives volume 0.35 and pitch 1.4.
        _whir.volume = (0.15f + 0.55f * f) * 0.5f;
        _whir.pitch = 0.7f + 0.7f * f;
    }

    public static void Stop(bool landed)
    {
        try
        {
            if (_whir != null) _whir.Stop();
            if (landed && _fx != null) _fx.PlayOneShot(_land);
        }
        catch { }
    }
}
