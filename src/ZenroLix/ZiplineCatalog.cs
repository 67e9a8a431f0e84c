/*
 * Keeps the list of placeable item definitions, looked up by id without regard to case, and builds
 * each one's template model once. Items stay in the order they were added, and BuildTemplates
 * walks them and parents each new root-level template under Models.Root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FybCommon;

namespace ZenroLix
{
    internal static class Catalog
    {
        public static readonly List<ItemSpec> Items = new List<ItemSpec>();
        private static readonly Dictionary<string, ItemSpec> ById = new Dictionary<string, ItemSpec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A repeated id adds a second list entry, while the lookup keeps only the later one.
        /// </summary>
        public static void Add(ItemSpec s) { Items.Add(s); ById[s.Id] = s; }
        public static ItemSpec Get(string id) => !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out var s) ? s : null;

        public static void BuildTemplates()
        {
            foreach (var s in Items)
            {
                // An item whose builder threw still has no template, so the next call tries it
                // again.
                if (s.Template != null || s.BuildModel == null) continue;
                try
                {
                    s.Template = s.BuildModel();
                    if (s.Template != null && s.Template.transform.parent == null)
                        s.Template.transform.SetParent(Models.Root, false);
                }
                catch (Exception e) { Kit.Log?.Error("Couldn't build the " + s.Name + " model: " + e.Message); }
            }
        }
    }

    internal sealed class ItemSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public float Price;
        public PlaceKind Kind;
        public Func<GameObject> BuildModel;
        public Func<GameObject> IconModel;
        public string[] Stores;
        public bool NotSold;
        public float FitLift;
        public Bounds? FitBounds;
        public GameObject Template;
        public int StackLimit = 10;
        public float RotateStep = 90f;
        public Color IconColor = Color.gray;
    }
}
