using System;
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

namespace Zipline;

public sealed class ZiplineCore : MelonMod
{
    internal const string KitId = "zl_zipline_kit";
    internal const float MinLength = 8f;
    internal const float MaxLength = 300f;

    private static MelonPreferences_Entry<float> _speed;
    private static MelonPreferences_Entry<float> _price;
    /// <summary>
    /// Any stored value outside 4 to 60 m/s is clamped. A missing entry falls back to 14.
    /// </summary>
    internal static float Speed => Mathf.Clamp(_speed?.Value ?? 14f, 4f, 60f);

    public override void OnInitializeMelon()
    {
        try
        {
            // The "zl_" prefix matches the start of KitId.
            Host.Init(this, category: "Zipline", name: "Zipline", idPrefix: "zl_", info: null,
                onLoad: Lines.OnLoaded, onReset: Lines.Reset);

            var cat = MelonPreferences.GetCategory("Zipline");
            _speed = cat.CreateEntry("RideSpeed", 14f, "Ride speed",
                "How fast you ride, in metres per second (4 to 60).");
            _price = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier",
                "Multiplies the kit's shop price (1 = normal, 0 = free). Applies after a game restart.");
            // The multiplier is read through a delegate each time the kit asks for it.
            Kit.PriceMultiplier = () => _price?.Value ?? 1f;
            FortifyApi.SetNotifyIcon("metalsign");

            // ---- the kit ------------------------------------------------------
            // A steel pole in the ground; the whole point is that it turns into a
            // line once the second end is placed.
            Catalog.Add(new ItemSpec
            {
                Id = KitId,
                Name = "Zipline Kit",
                Price = 400f,
                Kind = PlaceKind.Ground,
                StackLimit = 5,
                RotateStep = 0f,
                IconColor = new Color(0.95f, 0.75f, 0.1f),
                Description = "Two steel poles and a cable. Place the first pole, then go to where you want the line to end " +
                              "(8 to 300 m away) and place the second. The poles grow tall enough for " +
                              "the cable to clear what's in between. Press E at either pole to ride.",
                BuildModel = () => Models.ZiplinePole(6.5f, Models.Root, true),
                IconModel = Models.ZiplineKitIcon,
            });

            // The kit places itself, and every created placement is handed to the
            // line builder.
            Kit.CustomPlace[KitId] = Lines.Place;
            Kit.Use[KitId] = Lines.TryUse;
            // Created fires for every placement, and Build filters by kit id itself.
            Kit.Created += Lines.Build;
            Kit.Removed += Lines.Removed;

            // While riding, the kit reports itself busy.
            Kit.Busy = () => Lines.Riding;
            Kit.DevGiveKey = KeyCode.Z;
            // Ok is set only once every registration above has succeeded.
            Host.Ok = true;
            LoggerInstance.Msg("Zipline loaded. The Zipline Kit is at Dan's Hardware and Handy Hank's Hardware.");
        }
        catch (Exception e)
        {
            LoggerInstance.Error($"Zipline couldn't start: {e.Message}. It needs MelonLoader 0.7 and S1API (Kestrel fork) 3.2.3 or newer.");
        }
    }

    /// <summary>
    /// Nothing runs unless Host.Update returns true. Errors are logged only on every 600th frame,
    /// and the rest are dropped.
    /// </summary>
    public override void OnUpdate() { if (!Host.Update()) return; try { Lines.Update(); } catch (Exception e) { if (Time.frameCount % 600 == 0) LoggerInstance.Warning("Zipline: " + e.Message); } }
    /// <summary>
    /// GUI errors are swallowed so the hint and the bar never interrupt the frame.
    /// </summary>
    public override void OnGUI() { Host.DrawHint(); try { Lines.DrawGui(); } catch { } }
}
