/*
 * Placed kit items: each frame Update hands a held catalog item to its place handler, or, when a
 * placed item is aimed at, shows its use handler's hint and takes it down on a completed right
 * button hold, giving one back. PlaceNow takes one from the inventory and builds the item from
 * its template. Save writes every placement as a PlacedRecord list in JSON into the loaded save's
 * folder; Load rebuilds them and Reset destroys them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FybCommon;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace ZenroLix
{
    internal enum PlaceKind { Ground }

    internal static class Placement
    {
        /// <summary>One placed item: its spec, its object and the extra vectors its handler stored.</summary>
        internal sealed class Placed
        {
            public ItemSpec Spec;
            public GameObject Go;
            public Vector3[] Extra;
        }

        /// <summary>Reach for using and taking down placed items.</summary>
        private const float UseRange = 4f;
        // every layer but Ignore Raycast
        private const int AimMask = ~(1 << 2);
        private static readonly List<Placed> All = new List<Placed>();

        public static string Hint;

        public static void Update()
        {
            Hint = null;
            if (Kit.Busy()) return;
            var player = Player.Local;
            var cam = Camera.main;
            if (player == null || cam == null) return;

            var spec = Catalog.Get(EquippedId());
            if (spec != null && Kit.CustomPlace.TryGetValue(spec.Id, out var place))
            {
                place(spec, cam, player, out Hint);
                return;
            }

            Placed target = Aim(cam, UseRange, player, out RaycastHit hit) ? Owner(hit.collider) : null;
            if (target == null) { PickupHold.Held(null); return; }
            if (!Kit.Use.TryGetValue(target.Spec.Id, out var use) || !use(target, hit, out Hint))
                Hint = $"[{Core.PickupLabel}] Take down the {target.Spec.Name}";
            if (PickupHold.Held(target.Go)) TakeDown(target);
        }

        public static void HideGhost() => Hint = null;

        /// <summary>The placement whose object holds the collider, or null.</summary>
        private static Placed Owner(Collider c)
        {
            for (var t = c.transform; t != null; t = t.parent)
                foreach (var p in All)
                    if (p.Go != null && p.Go.transform == t) return p;
            return null;
        }

        private static void TakeDown(Placed p)
        {
            All.Remove(p);
            UnityEngine.Object.Destroy(p.Go);
            Kit.Removed?.Invoke(p);
            Give(p.Spec, 1);
            Kit.Log?.Msg($"Took down the {p.Spec.Name}.");
        }

        private static void Give(ItemSpec spec, int quantity)
        {
            var def = Il2CppScheduleOne.Registry.GetItem(spec.Id);
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (def != null && inv != null) inv.AddItemToInventory(def.GetDefaultInstance(quantity));
        }

        /// <summary>The nearest hit straight ahead of the camera, passing over the player's own
        /// colliders and property bounds.</summary>
        public static bool Aim(Camera cam, float range, Player player, out RaycastHit hit)
        {
            hit = default;
            var t = cam.transform;
            foreach (var h in Physics.RaycastAll(t.position, t.forward, range, AimMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider == null || IsPropertyBounds(h.collider)) continue;
                if (player != null && h.collider.transform.IsChildOf(player.transform)) continue;
                hit = h;
                return true;
            }
            return false;
        }

        /// <summary>The id of the item in the player's hand, or null.</summary>
        public static string EquippedId() => PlayerSingleton<PlayerInventory>.Instance?.EquippedSlot?.ItemInstance?.ID;

        public static Placed PlaceNow(ItemSpec spec, Vector3 pos, Quaternion rot, Vector3[] extra)
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return null;
            // The slot in hand first, then any slot holding the item.
            var slot = inv.EquippedSlot?.ItemInstance?.ID == spec.Id ? inv.EquippedSlot
                : inv.ItemSlots.FirstOrDefault(s => s.ItemInstance?.ID == spec.Id);
            if (slot == null) return null;
            var p = Build(spec, pos, rot, extra);
            if (p != null) slot.ChangeQuantity(-1);
            return p;
        }

        private static Placed Build(ItemSpec spec, Vector3 pos, Quaternion rot, Vector3[] extra)
        {
            Catalog.BuildTemplates();
            if (spec.Template == null) return null;
            var go = UnityEngine.Object.Instantiate(spec.Template, pos, rot);
            go.name = spec.Id;
            var p = new Placed { Spec = spec, Go = go, Extra = extra ?? Array.Empty<Vector3>() };
            All.Add(p);
            Kit.Created?.Invoke(p);
            return p;
        }

        public static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        /// <summary>The game names its invisible property boundary colliders "PropertyBounds".</summary>
        public static bool IsPropertyBounds(Collider c) =>
            c != null && c.gameObject.name.IndexOf("PropertyBound", StringComparison.OrdinalIgnoreCase) >= 0;

        public static void DevGive()
        {
            foreach (var spec in Catalog.Items) Give(spec, 1);
            Kit.Log?.Msg("Dev: gave one of each item.");
        }

        private static string SavePath()
        {
            var folder = LoadManager.Instance?.LoadedGameFolderPath;
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, FortifyApi.Folder + ".json");
        }

        public static void Save()
        {
            var path = SavePath();
            if (path == null) return;
            var records = All.Where(p => p.Go != null).Select(p =>
            {
                var at = p.Go.transform.position;
                var q = p.Go.transform.rotation;
                return new PlacedRecord
                {
                    Id = p.Spec.Id,
                    Pos = new[] { at.x, at.y, at.z },
                    Rot = new[] { q.x, q.y, q.z, q.w },
                    Extra = p.Extra.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray()
                };
            }).ToList();
            File.WriteAllText(path, JsonSerializer.Serialize(records));
        }

        public static void Load()
        {
            var path = SavePath();
            if (path == null || !File.Exists(path)) return;
            try
            {
                foreach (var r in JsonSerializer.Deserialize<List<PlacedRecord>>(File.ReadAllText(path)) ?? new List<PlacedRecord>())
                {
                    var spec = Catalog.Get(r.Id);
                    if (!r.Active || spec == null || r.Pos == null || r.Pos.Length < 3) continue;
                    var rot = r.Rot != null && r.Rot.Length == 4 ? new Quaternion(r.Rot[0], r.Rot[1], r.Rot[2], r.Rot[3]) : Quaternion.identity;
                    var f = r.Extra ?? Array.Empty<float>();
                    var extra = Enumerable.Range(0, f.Length / 3).Select(i => new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2])).ToArray();
                    Build(spec, new Vector3(r.Pos[0], r.Pos[1], r.Pos[2]), rot, extra);
                }
            }
            catch (Exception e) { Kit.Log?.Warning("Couldn't load placements: " + e.Message); }
        }

        public static void Reset()
        {
            foreach (var p in All) if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
            All.Clear();
        }
    }
}
