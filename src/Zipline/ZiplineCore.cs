/*
 * Registers the zipline mod: on start it sets up Host, creates the speed and price settings, adds
 * the kit to the catalogue and hooks Lines into Kit's place, use, create, remove and busy
 * callbacks. Each frame OnUpdate runs Lines.Update once Host.Update allows it, and OnGUI draws the
 * hint and the ride bar.
 */
using System;
using FybCommon;
using MelonLoader;
using UnityEngine;
using ZenroLix;

namespace Zipline
{
    /// <summary>
    /// The mod: puts the Zipline Kit in the shops, holds the ride speed and price settings, and runs the lines
    /// and the ride every frame.
    /// </summary>
    public sealed class ZiplineCore : MelonMod
    {
        /// <summary>
        /// Matched by Build and KitEquipped to tell this kit's placements apart.
        /// </summary>
        internal const string KitId = "zl_zipline_kit";
        /// <summary>
        /// Horizontal length limits that Place checks between the two ends.
        /// </summary>
        internal const float MinLength = 8f;
        internal const float MaxLength = 300f;

        private static MelonPreferences_Entry<float> _speed;
        private static MelonPreferences_Entry<float> _price;

        /// <summary>
        /// Read by StartRide for each ride; a missing entry gives 14, and settings are clamped to 4
        /// to 60, so 100 rides at 60 m/s.
        /// </summary>
        internal static float Speed { get { return Mathf.Clamp(_speed?.Value ?? 14f, 4f, 60f); } }

        public override void OnInitializeMelon()
        {
            try
            {
                // Lines.OnLoaded logs the number of lines strung; Lines.Reset ends any ride and
                // clears lines, the start pole and the ghosts.
                Host.Init(this, "Zipline", "Zipline", "zl_", null, Lines.OnLoaded, () => Lines.Reset());
                var cat = MelonPreferences.GetCategory("Zipline");
                _speed = cat.CreateEntry("RideSpeed", 14f, "Ride speed", "How fast you ride, in metres per second (4 to 60).");
                _price = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier", "Multiplies the kit's shop price (1 = normal, 0 = free). Applies after a game restart.");
                // Read through a delegate, so the current setting is used whenever Kit asks.
                Kit.PriceMultiplier = () => _price?.Value ?? 1f;

                FortifyApi.SetNotifyIcon("metalsign");
                Catalog.Add(new ItemSpec
                {
                    Id = KitId, Name = "Zipline Kit", Price = 400f, Kind = PlaceKind.Ground,
                    StackLimit = 5, RotateStep = 0f, IconColor = new Color(0.95f, 0.75f, 0.1f),
                    Description = $"Two steel poles and a cable. Place the first pole, then go to where you want the line to end ({MinLength:0} to {MaxLength:0} m away) and place the second. The poles grow tall enough for the cable to clear what's in between. Press E at either pole to ride.",
                    BuildModel = () => Models.ZiplinePole(6.5f, Models.Root, true),
                    IconModel = Models.ZiplineKitIcon
                });
                // CustomPlace drives the two-click setup, Use starts rides, Created and Removed
                // keep Lines' table in step with placements, and Busy reports riding.
                Kit.CustomPlace[KitId] = Lines.Place;
                Kit.Use[KitId] = Lines.TryUse;
                Kit.Created += Lines.Build;
                Kit.Removed += Lines.Removed;
                Kit.Busy = () => Lines.Riding;
                Kit.DevGiveKey = KeyCode.Z;
                Host.Ok = true;
                LoggerInstance.Msg("Zipline loaded. The Zipline Kit is at Dan's Hardware and Handy Hank's Hardware.");
            }
            catch (Exception e) { LoggerInstance.Error("Zipline couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Kestrel fork) 3.2.3 or newer."); }
        }
        public override void OnUpdate()
        {
            if (!Host.Update()) return;
            try { Lines.Update(); }
            catch (Exception e) { if (Time.frameCount % 600 == 0) LoggerInstance.Warning("Zipline: " + e.Message); }
        }
        /// <summary>
        /// The hint is drawn first, so a failure in the ride bar doesn't stop it.
        /// </summary>
        public override void OnGUI() { Host.DrawHint(); try { Lines.DrawGui(); } catch { } }
    }
}
