/*
 * Settings and callbacks shared by the kit code. Host.Init fills the log and names, the mod fills
 * the price multiplier, the dev give key and the per-item place and use handlers, and Placement
 * raises Created and Removed and asks Busy before it places, uses or takes anything down.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using ZenroLix;

namespace FybCommon
{
    internal static class Kit
    {
        public static MelonLoader.MelonLogger.Instance Log;
        public static string Prefix = "";
        public static string Title = "";
        public static string ModelResourcePrefix = "";

        public static KeyCode RotateKey = KeyCode.R;
        public static KeyCode DevGiveKey = KeyCode.None;
        /// <summary>Multiplies each item's shop price when it is listed.</summary>
        public static Func<float> PriceMultiplier = () => 1f;

        /// <summary>Runs each frame while the item is in hand, in place of the default placing.</summary>
        public delegate bool PlaceHandler(ItemSpec spec, Camera cam, Player player, out string hint);
        /// <summary>Runs each frame while a placed item is aimed at; false leaves the default hint.</summary>
        public delegate bool UseHandler(Placement.Placed placed, RaycastHit hit, out string hint);

        public static readonly Dictionary<string, PlaceHandler> CustomPlace = new Dictionary<string, PlaceHandler>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, UseHandler> Use = new Dictionary<string, UseHandler>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised after an item is placed or restored from a save.</summary>
        public static Action<Placement.Placed> Created;
        /// <summary>Raised after a placed item is taken down.</summary>
        public static Action<Placement.Placed> Removed;
        public static Func<bool> Busy = () => false;
    }
}
