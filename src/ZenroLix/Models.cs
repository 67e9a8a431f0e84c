/*
 * Builds scenery from Unity primitives and keeps the shared pieces alive across scenes. Materials
 * come from Mat, which picks a lit shader once and caches each material by key, so every palette
 * property hands out one instance per key. Builders such as ZiplinePole and Cable parent
 * primitives made by Prim, Box and Rod under a given transform, then call Combine to merge
 * same-material pieces into one mesh each. Anything added after Combine, such as lamps, colliders
 * and lights, stays a separate object. Templates made through NewRoot sit under an inactive root
 * that is kept through scene loads.
 */
using System;
using System.Collections.Generic;
using FybCommon;
using UnityEngine;

namespace ZenroLix;

// ---------------------------------------------------------------------------
// Models
// ---------------------------------------------------------------------------

internal static class Models
{
    /// <summary>
    /// Created lazily by Root. Unity's overloaded null check also reports a destroyed object as
    /// null, so a destroyed root is rebuilt on the next access.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// Cache keyed only by the string key: the first call fixes the colour and surface values, and
    /// later calls with the same key get that material whatever they pass.
    /// </summary>
    private static readonly Dictionary<string, Material> Mats = new();
    private static Shader _litShader;

    public const float WallHeight = 2.4f;
    public const float WallThick = 0.25f;

    public static Transform Root
    {
        get
        {
            if (_root == null)
            {
                _root = new GameObject(Kit.Prefix + "Templates");
                // Inactive, so every template parented here is inactive in the hierarchy and
                // neither renders nor runs until it is copied out.
                _root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }

            return _root.transform;
        }
    }

    // palette
    internal static Material Concrete => Mat("concrete", new Color(0.58f, 0.58f, 0.56f), 0f, 0.12f);
    internal static Material Mortar => Mat("mortar", new Color(0.42f, 0.42f, 0.41f), 0f, 0.05f);
    internal static Material SteelDark => Mat("steel_dark", new Color(0.20f, 0.21f, 0.23f), 0.8f, 0.45f);
    internal static Material SteelLight => Mat("steel_light", new Color(0.55f, 0.57f, 0.60f), 0.85f, 0.55f);
    internal static Material Housing => Mat("housing", new Color(0.86f, 0.86f, 0.84f), 0.1f, 0.5f);
    internal static Material BlackPlastic => Mat("black", new Color(0.05f, 0.05f, 0.06f), 0.2f, 0.6f);
    internal static Material LedRed => Mat("led_red", new Color(1f, 0.1f, 0.1f), 0f, 0.8f, new Color(4f, 0.2f, 0.2f));
    internal static Material LensWarm => Mat("lens_warm", new Color(1f, 0.96f, 0.85f), 0f, 0.9f, new Color(3f, 2.8f, 2.3f));
    internal static Material Chain => Mat("chain", new Color(0.52f, 0.54f, 0.57f), 0.7f, 0.4f);
    internal static Material Burlap => Mat("burlap", new Color(0.62f, 0.55f, 0.40f), 0f, 0.05f);
    internal static Material Hazard => Mat("hazard", new Color(0.95f, 0.75f, 0.10f), 0f, 0.3f);

    /// <summary>
    /// Parts are placed relative to height, with the arm pointing along local +Z. For height 6.5
    /// the pole centre is at 3.25, and the strap spans 4.55 to 6.45, so the handle at 4.55 hangs at
    /// its lower end.
    /// </summary>
    public static GameObject ZiplinePole(float height, Transform parent, bool collider)
    {
        var root = new GameObject("ZL_Pole");
        root.transform.SetParent(parent, false);
        var t = root.transform;
        Box(t, new Vector3(0, 0.15f, 0), new Vector3(0.7f, 0.3f, 0.7f), Concrete).name = "Footing";
        Rod(t, new Vector3(0, height * 0.5f, 0), 0.09f, height, SteelDark).name = "Pole";
        Box(t, new Vector3(0, 0.9f, 0), new Vector3(0.20f, 0.12f, 0.20f), Hazard).name = "Band";
        Box(t, new Vector3(0, height - 0.05f, 0.3f), new Vector3(0.10f, 0.10f, 0.7f), SteelDark).name = "Arm";
        Box(t, new Vector3(0, height - 0.35f, 0.15f), new Vector3(0.06f, 0.5f, 0.06f), SteelDark, new Vector3(-35, 0, 0)).name = "Brace";
        Rod(t, new Vector3(0, height - 0.05f, 0.55f), 0.08f, 0.05f, SteelLight, new Vector3(0, 0, 90)).name = "Pulley";
        Box(t, new Vector3(0, height - 1.0f, 0.55f), new Vector3(0.025f, 1.9f, 0.025f), SteelDark).name = "Strap";
        Box(t, new Vector3(0, height - 1.95f, 0.55f), new Vector3(0.45f, 0.05f, 0.05f), Hazard).name = "Handle";
        // Here the four SteelDark parts (pole, arm, brace, strap) merge into one mesh and the two
        // Hazard parts into another. The footing and pulley are alone in their materials and stay
        // as they are.
        Combine(t);
        // The box runs from the ground to the top and is pushed 0.2 toward the arm so it also
        // covers the overhang.
        if (collider) AddBoxCollider(root, new Vector3(0, height * 0.5f, 0.2f), new Vector3(0.8f, height, 1f));

        // single warm lamp above the head; plus a low fill light near the base
        var lampMat = Mat("zip_lamp", new Color(1f, 0.85f, 0.55f), 0, 0.5f, new Color(1f, 0.80f, 0.45f) * 3);
        // The lamp sphere is made after Combine, so it stays its own object with the emissive
        // material, whose emission (1, 0.8, 0.45) times 3 gives (3, 2.4, 1.35).
        Prim(PrimitiveType.Sphere, t, new Vector3(0, height + 0.14f, 0), new Vector3(0.24f, 0.24f, 0.24f), lampMat).name = "Lamp";
        AddPointLight(t, "ZL_LampTop", new Vector3(0, height + 0.3f, 0), 9f, 1.6f, new Color(1f, 0.82f, 0.50f));
        // The fill light sits at a fixed height of 2.6, whatever the pole height.
        AddPointLight(t, "ZL_LampBase", new Vector3(0, 2.6f, 0.6f), 6f, 1.2f, new Color(1f, 0.82f, 0.50f));
        return root;
    }

    /// <summary>
    /// The host is not placed under Root, so it is active where it is created. It holds a tall pole
    /// with its lights off, widened 2.4 times on X and Z and tilted 45 degrees about Z.
    /// </summary>
    public static GameObject ZiplineKitIcon()
    {
        var host = new GameObject("ZL_KitIcon");
        var pole = ZiplinePole(6.5f, host.transform, false);
        foreach (var l in pole.GetComponentsInChildren<Light>(true)) l.enabled = false;
        pole.transform.localScale = new Vector3(2.4f, 1f, 2.4f);
        pole.transform.localRotation = Quaternion.Euler(0, 0, -45f);
        return host;
    }

    /// <summary>
    /// a and b are used as world positions: each segment is placed in world space, and Combine
    /// later maps them back into the cable root's space.
    /// </summary>
    public static GameObject Cable(Vector3 a, Vector3 b, float sag, Transform parent)
    {
        var root = new GameObject("ZL_Cable");
        root.transform.SetParent(parent, false);
        var mat = Mat("cable", new Color(0.15f, 0.15f, 0.16f), 0.8f, 0.5f);
        // One segment per 2 units, kept between 8 and 300. A 30 unit span gives 15 segments, and a
        // 5 unit span, which would give 3, is raised to 8.
        var segs = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / 2f), 8, 300);
        var prev = a;
        for (int i = 1; i <= segs; i++)
        {
            var f = i / (float)segs;
            // The parabolic droop 4·sag·f·(1−f) is zero at both ends and equals sag at the
            // midpoint, where f is 0.5 and 4 × 0.5 × 0.5 is 1.
            var p = Vector3.Lerp(a, b, f) + Vector3.down * (4f * sag * f * (1 - f));
            // The box's Z size is the segment length plus 0.02, so neighbouring segments overlap
            // slightly and leave no visible gap at the joints.
            var seg = Box(root.transform, Vector3.zero, new Vector3(0.025f, 0.025f, Vector3.Distance(prev, p) + 0.02f), mat);
            seg.transform.position = (prev + p) * 0.5f;
            // LookRotation turns the box's Z axis, its long side, along the segment.
            seg.transform.rotation = Quaternion.LookRotation(p - prev);
            prev = p;
        }
        Combine(root.transform);
        return root;
    }

    /// <summary>
    /// Draws a 50-pixel square (x and y from 7 to 56) on a transparent 64×64 texture, with a
    /// 4-pixel border darkened to 55 percent. Unity's colour multiply also scales alpha, so the
    /// border is partly see-through.
    /// </summary>
    public static Sprite FallbackIcon(Color color)
    {
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var transparent = new Color(0, 0, 0, 0);
        for (int x = 0; x < 64; x++)
        for (int y = 0; y < 64; y++)
        {
            bool inner = x > 6 && x < 57 && y > 6 && y < 57;
            bool rim = inner && (x < 11 || x > 52 || y < 11 || y > 52);
            tex.SetPixel(x, y, !inner ? transparent : rim ? color * 0.55f : color);
        }
        tex.Apply();
        // Both the texture and the sprite are flagged so that unloading unused assets does not
        // free them.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var s = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return s;
    }

    // ---- materials ----

    private static Shader LitShader()
    {
        // Lookup order is URP Lit, then URP Simple Lit, then the shader of any loaded material
        // whose shader name contains "Lit", then Standard. A found shader is cached; if every step
        // fails, the field stays null and the search runs again on the next call.
        if (_litShader != null) return _litShader;
        _litShader = Shader.Find("Universal Render Pipeline/Lit");
        if (_litShader == null) _litShader = Shader.Find("Universal Render Pipeline/Simple Lit");
        if (_litShader == null)
        {
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m != null && m.shader != null && m.shader.name.Contains("Lit"))
                {
                    _litShader = m.shader;
                    break;
                }
            }
        }

        if (_litShader == null) _litShader = Shader.Find("Standard");
        return _litShader;
    }

    public static Material Mat(string key, Color color, float metallic = 0f, float smoothness = 0.3f, Color? emission = null)
    {
        // A cached entry whose material has been destroyed compares as null and is rebuilt.
        if (Mats.TryGetValue(key, out var m) && m != null) return m;
        var mat = new Material(LitShader());
        mat.name = Kit.Prefix + key;
        // Colour is set both through mat.color and through _BaseColor, the URP name, and
        // smoothness through both _Smoothness and _Glossiness. This way whichever shader was found
        // gets the values, and HasProperty skips the names it lacks.
        mat.color = color;
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
        if (emission.HasValue)
        {
            // The keyword turns emission on in the shader, and the flags mark the material as
            // realtime emissive for global illumination.
            mat.EnableKeyword("_EMISSION");
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emission.Value);
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }

        mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Mats[key] = mat;
        return mat;
    }

    // ---- mesh building ----

    internal static GameObject NewRoot(string name)
    {
        // Parented under the inactive Root, so the new object starts inactive in the hierarchy.
        var go = new GameObject(name);
        go.transform.SetParent(Root, false);
        return go;
    }

    internal static GameObject Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat,
        Vector3? euler = null, bool keepCollider = false)
    {
        var go = GameObject.CreatePrimitive(type);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = euler.HasValue ? Quaternion.Euler(euler.Value) : Quaternion.identity;
        go.transform.localScale = scale;
        var r = go.GetComponent<MeshRenderer>();
        if (r != null) r.sharedMaterial = mat;
        // Primitives come with a collider. It is removed at once with DestroyImmediate rather than
        // at frame end, so callers that add their own colliders or combine meshes right after see
        // only what they added.
        if (!keepCollider)
        {
            var col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
        }

        return go;
    }

    internal static GameObject Box(Transform p, Vector3 pos, Vector3 size, Material m, Vector3? euler = null) =>
        Prim(PrimitiveType.Cube, p, pos, size, m, euler);

    /// <summary>
    /// For radius 0.09 and height 6.5 the scale is (0.18, 3.25, 0.18).
    /// </summary>
    internal static GameObject Rod(Transform p, Vector3 pos, float radius, float height, Material m, Vector3? euler = null) =>
        // unity cylinder is 2 high, 1 wide by default
        Prim(PrimitiveType.Cylinder, p, pos, new Vector3(radius * 2f, height * 0.5f, radius * 2f), m, euler);

    internal static void AddBoxCollider(GameObject go, Vector3 center, Vector3 size)
    {
        var c = go.AddComponent<BoxCollider>();
        c.center = center;
        c.size = size;
    }

    internal static void NavBlock(GameObject go, Vector3 center, Vector3 size) => AddNavObstacle(go, center, size);

    private static void AddNavObstacle(GameObject go, Vector3 center, Vector3 size)
    {
        try
        {
            // Carving cuts the box out of the navigation mesh. Any exception while adding the
            // component is swallowed, leaving the object without an obstacle.
            var o = go.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            o.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
            o.center = center;
            o.size = size;
            o.carving = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Merges children that share the same material into one mesh each and destroys the merged children.
    /// </summary>
    public static void Combine(Transform root)
    {
        var filters = root.GetComponentsInChildren<MeshFilter>(true);
        var byMat = new Dictionary<int, List<MeshFilter>>();
        var mats = new Dictionary<int, Material>();
        foreach (var f in filters)
        {
            // The root's own filter and empty filters are skipped, so the root never merges into
            // itself.
            if (f.transform == root || f.sharedMesh == null) continue;
            // One unreadable mesh ends the whole call before anything is merged, because
            // CombineMeshes needs readable mesh data.
            if (!f.sharedMesh.isReadable) return;
            var mr = f.GetComponent<MeshRenderer>();
            if (mr == null || mr.sharedMaterial == null) continue;
            var id = mr.sharedMaterial.GetInstanceID();
            if (!byMat.TryGetValue(id, out var list)) byMat[id] = list = new List<MeshFilter>();
            list.Add(f);
            mats[id] = mr.sharedMaterial;
        }

        // Each child's world matrix is taken into root space, so the merged mesh is expressed in
        // the root's local space and its object can sit at identity under root.
        var world = root.worldToLocalMatrix;
        foreach (var kv in byMat)
        {
            // A material used by only one child gains nothing from merging, so that child is left
            // as it is.
            if (kv.Value.Count < 2) continue;
            var combine = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<CombineInstance>(kv.Value.Count);
            for (int i = 0; i < kv.Value.Count; i++)
            {
                var ci = default(CombineInstance);
                ci.mesh = kv.Value[i].sharedMesh;
                ci.transform = world * kv.Value[i].transform.localToWorldMatrix;
                combine[i] = ci;
            }

            var mesh = new Mesh { name = "HTF_Combined" };
            // 32-bit indices let a merged mesh go past 65,535 vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // The two true arguments merge everything into a single submesh and apply each
            // instance's transform.
            mesh.CombineMeshes(combine, true, true);
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;

            var go = new GameObject("Combined_" + mats[kv.Key].name);
            go.transform.SetParent(root, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mats[kv.Key];

            // Destroying a merged child also destroys any children it had.
            foreach (var f in kv.Value) UnityEngine.Object.DestroyImmediate(f.gameObject);
        }
    }

    internal static void MeshColliders(GameObject root, params string[] prefixes)
    {
        foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
        {
            foreach (var p in prefixes)
            {
                // The break stops at the first matching prefix, so a filter never gets two
                // colliders. Merged objects are named Combined_ plus the material name, so a
                // prefix must match that name to give them colliders.
                if (f.name.StartsWith(p, StringComparison.Ordinal))
                {
                    var mc = f.gameObject.AddComponent<MeshCollider>();
                    mc.sharedMesh = f.sharedMesh;
                    break;
                }
            }
        }
    }

    internal static Light AddPointLight(Transform parent, string name, Vector3 local, float range, float intensity, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.range = range;
        l.intensity = intensity;
        l.color = color;
        // Shadows are off for every light made here.
        l.shadows = LightShadows.None;
        return l;
    }

    internal static AudioSource AddAudio(Transform parent, string name, Vector3 local, AudioClip clip, bool loop, bool playOnAwake, float volume, float maxDistance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.loop = loop;
        src.playOnAwake = playOnAwake;
        // Fully 3D sound that fades linearly to silence between 1.5 and maxDistance.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 1.5f;
        src.maxDistance = maxDistance;
        src.volume = volume;
        return src;
    }
}
