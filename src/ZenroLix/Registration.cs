/*
 * Makes the Catalog items game items: TryRegister adds each one to the game's item registry once
 * it exists, TryAddToShops lists the sold ones at their shops once per shop, and RenderIcons
 * replaces each fallback icon with a picture of the item's icon model. ResetForNewScene forgets
 * the shops and the registry, which a new scene replaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FybCommon;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace ZenroLix
{
    internal static class Registration
    {
        /// <summary>The hardware shops named in the mod's load message, for items with no Stores.</summary>
        private static readonly string[] HardwareShops = { "Dan's Hardware", "Handy Hank's Hardware" };
        private const int IconSize = 128;
        // a layer nothing else uses, so the icon camera sees only the model
        private const int IconLayer = 31;

        private static readonly Dictionary<string, ItemDefinition> Defs = new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Shop instance and item id pairs already listed.</summary>
        private static readonly HashSet<string> Stocked = new HashSet<string>();
        private static Il2CppScheduleOne.Registry _registry;

        public static void TryRegister()
        {
            var reg = Il2CppScheduleOne.Registry.Instance;
            if (reg == null || ReferenceEquals(reg, _registry)) return;
            Catalog.BuildTemplates();
            foreach (var s in Catalog.Items)
            {
                if (Defs.ContainsKey(s.Id)) continue;
                var def = Il2CppScheduleOne.Registry.GetItem(s.Id);
                if (def == null)
                {
                    def = ScriptableObject.CreateInstance<ItemDefinition>();
                    def.name = s.Id;
                    def.ID = s.Id;
                    def.Name = s.Name;
                    def.Description = s.Description;
                    def.StackLimit = s.StackLimit;
                    def.Icon = Models.FallbackIcon(s.IconColor);
                    reg.AddToRegistry(def);
                }
                Defs[s.Id] = def;
            }
            _registry = reg;
        }

        public static void TryAddToShops()
        {
            if (_registry == null) return;
            foreach (var s in Catalog.Items)
            {
                if (s.NotSold || !Defs.TryGetValue(s.Id, out var def)) continue;
                var stores = s.Stores ?? HardwareShops;
                foreach (var shop in ShopInterface.AllShops)
                {
                    if (shop == null || Array.IndexOf(stores, shop.ShopName) < 0) continue;
                    if (!Stocked.Add(shop.GetInstanceID() + "|" + s.Id)) continue;
                    float price = s.Price * Kit.PriceMultiplier();
                    shop.Listings.Add(new ShopListing { Item = def, Price = price });
                    Kit.Log?.Msg($"{s.Name} for sale at {shop.ShopName}: ${price:0}.");
                }
            }
        }

        public static void ResetForNewScene()
        {
            Stocked.Clear();
            Defs.Clear();
            _registry = null;
        }

        /// <summary>One item a frame, after a frame for the scene to settle.</summary>
        public static IEnumerator RenderIcons()
        {
            yield return null;
            foreach (var s in Catalog.Items.ToArray())
            {
                if (s.IconModel == null || !Defs.TryGetValue(s.Id, out var def)) continue;
                try { def.Icon = RenderIcon(s.IconModel) ?? def.Icon; }
                catch (Exception e) { Kit.Log?.Warning("Couldn't draw the " + s.Name + " icon: " + e.Message); }
                yield return null;
            }
        }

        /// <summary>Photographs the model far below the world with an orthographic camera that
        /// sees only the icon layer, frames it by its parts' positions, and destroys it after.</summary>
        private static Sprite RenderIcon(Func<GameObject> build)
        {
            var model = build();
            if (model == null) return null;
            var camGo = new GameObject(Kit.Prefix + "IconCamera");
            var rt = new RenderTexture(IconSize, IconSize, 24);
            var was = RenderTexture.active;
            try
            {
                model.transform.position = new Vector3(0f, -2000f, 0f);
                Placement.SetLayer(model.transform, IconLayer);
                var box = new Bounds(model.transform.position, Vector3.zero);
                foreach (var t in model.GetComponentsInChildren<Transform>(true)) box.Encapsulate(t.position);
                var cam = camGo.AddComponent<Camera>();
                cam.enabled = false;
                cam.orthographic = true;
                cam.orthographicSize = Mathf.Max(box.extents.x, box.extents.y) + 0.5f;
                cam.cullingMask = 1 << IconLayer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.clear;
                cam.targetTexture = rt;
                camGo.transform.position = box.center + Vector3.forward * -20f;
                cam.Render();
                RenderTexture.active = rt;
                var tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, IconSize, IconSize), 0, 0);
                tex.Apply();
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var sprite = Sprite.Create(tex, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f));
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sprite;
            }
            finally
            {
                RenderTexture.active = was;
                UnityEngine.Object.Destroy(model);
                UnityEngine.Object.Destroy(camGo);
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
        }

    }
}
