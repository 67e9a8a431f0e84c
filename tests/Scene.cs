// Each test plays in a fresh scene of the example host's game, loaded from its own empty save
// folder; the mod itself is started once per run, as MelonLoader starts it once.
using System;
using System.IO;
using MelonLoader;
using UnityEngine;
using Xunit;
using ZenroLix;
using ZiplineHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zipline.Tests
{
    public abstract class Scene : IDisposable
    {
        protected readonly string SaveFolder = Path.Combine(Path.GetTempPath(), "zipline-test-" + Guid.NewGuid().ToString("N"));

        protected Scene()
        {
            Directory.CreateDirectory(SaveFolder);
            Game.Start();
            Setting<bool>("DevKeys").Value = false;
            Setting<float>("PriceMultiplier").Value = 1f;
            Setting<float>("RideSpeed").Value = 14f;
            Game.Enter(SaveFolder);
        }

        public void Dispose()
        {
            foreach (var k in new[] { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.E, KeyCode.LeftAlt, KeyCode.Z }) Input.Release(k);
            Game.Exit();
            Directory.Delete(SaveFolder, true);
        }

        protected static MelonPreferences_Entry<T> Setting<T>(string name) => MelonPreferences.GetCategory("Zipline").GetEntry<T>(name);

        /// <summary>The hint drawn in the last frame.</summary>
        protected static string Hint => Placement.Hint;

        /// <summary>Buys a kit and, from (x, 0, 0) looking along z, places the first pole 4.4 m
        /// ahead and the far one 40 m on.</summary>
        protected static void PlaceLine(float x = 0f)
        {
            Game.Player.transform.position = new Vector3(x, 0f, 0f);
            Game.BuyAndEquipKit();
            Game.Frame();
            Game.Tap(KeyCode.Mouse0);
            Game.WalkTo(new Vector3(x, 0f, 40f));
            Game.Tap(KeyCode.Mouse0);
        }

        /// <summary>Stands 2.4 m short of the first pole, looking at it.</summary>
        protected static void LookAtFirstPole()
        {
            Game.Player.transform.position = new Vector3(0f, 0f, 2f);
            Game.Face(new Vector3(0f, 0f, 10f));
            Game.Frame();
        }

        /// <summary>A solid box standing on the ground.</summary>
        protected static GameObject Wall(Vector3 at, Vector3 size)
        {
            var go = new GameObject("Wall");
            go.transform.position = at + Vector3.up * (size.y * 0.5f);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }
    }
}
