// The host's side for the example and the tests: what MelonLoader and the game would do, against
// the stand-ins in stubs/. Start creates the game's managers and the mod and calls
// OnInitializeMelon once; Enter builds a scene (flat ground, a local player with a camera,
// movement and inventory, the two hardware shops) and fires the game's load-complete event; Frame
// drives one frame: time, input, OnUpdate, OnGUI and the coroutines.
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using Zipline;

namespace ZiplineHost
{
    public static class Game
    {
        public const string KitId = "zl_zipline_kit";
        public const float Dt = 0.05f;
        public const float WalkSpeed = 8f;

        public static ZiplineCore Mod { get; private set; }
        public static GameObject Player { get; private set; }
        public static PlayerInventory Inventory => PlayerInventory.Instance;
        public static PlayerMovement Movement => PlayerMovement.Instance;

        /// <summary>Creates the managers that outlive scenes, then the mod, as MelonLoader does; once.</summary>
        public static void Start()
        {
            if (Mod != null) return;
            var managers = new GameObject("Managers");
            managers.AddComponent<LoadManager>();
            managers.AddComponent<SaveManager>();
            managers.AddComponent<Registry>();
            managers.AddComponent<NotificationsManager>();
            Object.DontDestroyOnLoad(managers);
            Mod = new ZiplineCore();
            Mod.OnInitializeMelon();
            Frame();
        }

        /// <summary>Builds the scene and loads the save in folder.</summary>
        public static void Enter(string folder)
        {
            new GameObject("Ground").AddComponent<TerrainCollider>();
            new GameObject("BuildManager").AddComponent<BuildManager>();
            Player = new GameObject("Player");
            var body = Player.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            Player.AddComponent<Player>();
            Player.AddComponent<PlayerMovement>();
            Player.AddComponent<PlayerInventory>();
            var head = new GameObject("Camera");
            head.transform.SetParent(Player.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            // looking 20 degrees down: the aim meets the ground 4.4 m ahead
            head.transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
            head.AddComponent<Camera>();
            foreach (var name in new[] { "Dan's Hardware", "Handy Hank's Hardware" })
                new GameObject(name).AddComponent<ShopInterface>().ShopName = name;
            LoadManager.Instance.LoadGame(folder);
            Frame();
        }

        /// <summary>Back to the menu: the scene ends.</summary>
        public static void Exit()
        {
            LoadManager.Instance.ExitToMenu();
            Frame();
        }

        /// <summary>One frame, with the given keys (or Mouse0/Mouse1) going down at its start.</summary>
        public static void Frame(params KeyCode[] press)
        {
            Time.Advance(Dt);
            foreach (var k in press) Input.Press(k);
            Mod.OnUpdate();
            GUI.Drawn.Clear();
            Mod.OnGUI();
            MelonCoroutines.Tick();
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void Wait(float seconds) => Frames((int)System.Math.Ceiling(seconds / Dt));

        /// <summary>Presses and releases a key in one frame.</summary>
        public static void Tap(KeyCode key) { Frame(key); Input.Release(key); }

        /// <summary>Holds a key down for the given time.</summary>
        public static void Hold(KeyCode key, float seconds)
        {
            Frame(key);
            Wait(seconds);
            Input.Release(key);
        }

        /// <summary>Walks in a straight line at walking speed, one step a frame, while movement is allowed.</summary>
        public static void WalkTo(Vector3 to)
        {
            Face(to);
            while (Movement.CanMove && Vector3.Distance(Player.transform.position, to) > 0.01f)
            {
                var at = Player.transform.position;
                var step = to - at;
                Player.transform.position = step.magnitude <= WalkSpeed * Dt ? to : at + step.normalized * (WalkSpeed * Dt);
                Frame();
            }
        }

        public static void Face(Vector3 target)
        {
            var d = target - Player.transform.position; d.y = 0f;
            if (d.sqrMagnitude > 0.0001f) Player.transform.rotation = Quaternion.LookRotation(d.normalized);
        }

        /// <summary>The texts drawn in the last frame's GUI.</summary>
        public static List<string> Labels => GUI.Drawn.Where(c => c.Kind == "label").Select(c => c.Text).ToList();

        public static int Kits => Inventory.Count(KitId);

        /// <summary>Buys a Zipline Kit at Dan's Hardware and puts it in hand.</summary>
        public static void BuyAndEquipKit()
        {
            Shop("Dan's Hardware").Purchase(KitId);
            Inventory.Equip(Inventory.ItemSlots.FindIndex(s => s.ItemInstance?.ID == KitId));
        }

        public static ShopInterface Shop(string name) => ShopInterface.AllShops.First(s => s.ShopName == name);

        /// <summary>The bases of the strung poles, read from the scene.</summary>
        public static List<Transform> Poles => Resources.FindObjectsOfTypeAll<Transform>()
            .Where(t => t.name == "PoleA" || t.name == "PoleB").OrderBy(t => t.name).ToList();

        /// <summary>A pole's height, from its top lamp's light 0.3 m above the pole.</summary>
        public static float PoleHeight(Transform pole) =>
            pole.GetComponentsInChildren<Light>(true).First(l => l.name == "ZL_LampTop").transform.position.y - pole.position.y - 0.3f;
    }
}
