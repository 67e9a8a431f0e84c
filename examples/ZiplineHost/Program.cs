// The example host: loads the mod as MelonLoader would and plays the zipline kit through with
// simulated input against the stand-ins in stubs/, printing what the mod does at each step.
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace ZiplineHost
{
    /// <summary>
    /// Plays the kit through from start to finish and prints each step: it starts the mod, loads a
    /// save in a temporary folder, buys and equips a kit, places two poles 40 m apart, rides the
    /// line, saves, reloads, takes the line down and tries the dev give key. Play runs each action
    /// and then prints any new hint and any notifications not yet shown, using _hint and _notes as
    /// state carried between calls. The order matters: Game.Start must run before Enter, and Enter
    /// must run before anything touches the player or the shops.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Count of notifications already printed, so each notification in the sent list is printed
        /// only once.
        /// </summary>
        private static int _notes;
        /// <summary>
        /// The last hint seen; a hint that stays the same across calls is printed once, and a null
        /// clears it so the same hint can print again later.
        /// </summary>
        private static string _hint;

        public static void Main()
        {
            string save = Path.Combine(Path.GetTempPath(), "zipline-example-save");
            Directory.CreateDirectory(save);
            // Removing the old placement file makes each run start with no poles; File.Delete does
            // not throw when the file is absent.
            File.Delete(Path.Combine(save, "Zipline.json"));
            // The preferences go in the same temporary folder, so the DevKeys entry starts fresh.
            MelonPreferences.FilePath = Path.Combine(save, "MelonPreferences.cfg");

            Step("MelonLoader starts the mod");
            Game.Start();
            Step("The game loads a save");
            Game.Enter(save);
            foreach (var shop in new[] { "Dan's Hardware", "Handy Hank's Hardware" })
                foreach (var l in Game.Shop(shop).Listings) Say($"{shop} lists {l.Item.Name} at ${l.Price:0}");

            Step("Buy a Zipline Kit and equip it");
            Game.BuyAndEquipKit();
            Say($"Zipline Kits in the inventory: {Game.Kits}");
            Play(() => Game.Frames(2));

            Step("Click to place the first pole");
            Play(() => Game.Tap(KeyCode.Mouse0));
            Step("Walk about 40 m and click again");
            // WalkTo stops early if movement is turned off on the way.
            Play(() => Game.WalkTo(new Vector3(0f, 0f, 40f)));
            Play(() => Game.Tap(KeyCode.Mouse0));
            Say($"Zipline Kits left: {Game.Kits}");
            ShowPoles();

            Step("Look at the first pole and press E");
            // This puts the player back beside the first pole, facing along the line, so the
            // camera ray can hit it.
            Game.Player.transform.position = new Vector3(0f, 0f, 2f);
            Game.Face(new Vector3(0f, 0f, 10f));
            // An empty frame draws the hint for the aimed-at pole, so Play prints it before E is
            // tapped.
            Play(() => Game.Frame());
            Play(() => Game.Tap(KeyCode.E));
            // Movement stays off during the ride, so frames run until CanMove returns; the
            // 1000-frame cap (50 s at 0.05 s a frame) stops a ride that never ends from hanging
            // the run.
            for (int f = 0; !Game.Movement.CanMove && f < 1000; f++)
            {
                Game.Frame();
                // Every tenth frame (0.5 s) prints the position and the GUI: labels as their text,
                // and anything else as a bar with its width in pixels.
                if (f % 10 == 0) Say($"riding at {Game.Player.transform.position}, GUI: {string.Join(" | ", GUI.Drawn.Select(c => c.Kind == "label" ? c.Text : $"bar {c.Rect.width:0} px"))}");
            }
            Say($"landed at {Game.Player.transform.position}");

            Step("The game saves");
            // The save raises BeforeSave through the listener FortifyApi hooked; the file read
            // next must exist by then, or ReadAllText throws.
            Play(() => Il2CppScheduleOne.Persistence.SaveManager.Instance.Save());
            Say("Zipline.json:\n" + File.ReadAllText(Path.Combine(save, "Zipline.json")));

            Step("Quit to the menu and load the save again");
            Play(() => Game.Exit());
            Say($"poles in the menu scene: {Game.Poles.Count}");
            Play(() => Game.Enter(save));
            ShowPoles();

            Step("Hold the right button at a pole to take the line down");
            Game.Player.transform.position = new Vector3(0f, 0f, 2f);
            Game.Face(new Vector3(0f, 0f, 10f));
            // Hold presses Mouse1 in one frame, then waits ceil(0.7 / 0.05) = 14 more frames
            // before releasing it.
            Play(() => Game.Hold(KeyCode.Mouse1, 0.7f));
            Say($"poles left: {Game.Poles.Count}, Zipline Kits in the inventory: {Game.Kits}");

            Step("Left Alt + Z with dev keys on");
            // Setting the entry's Value is what FortifyApi.DevKeys reads, so the give key is live
            // from the next frame.
            MelonPreferences.GetCategory("Zipline").GetEntry<bool>("DevKeys").Value = true;
            // LeftAlt is held down across the Z tap as the modifier, then released.
            Input.Press(KeyCode.LeftAlt);
            Play(() => Game.Tap(KeyCode.Z));
            Input.Release(KeyCode.LeftAlt);
            Say($"Zipline Kits in the inventory: {Game.Kits}");
        }

        /// <summary>Runs part of the play, then prints new hints and notifications.</summary>
        private static void Play(Action act)
        {
            act();
            var hint = Game.Labels.FirstOrDefault(t => t != "Ziplining");
            if (hint != null && hint != _hint) Say($"hint: {hint}");
            _hint = hint;
            var sent = NotificationsManager.Instance.Sent;
            for (; _notes < sent.Count; _notes++) Say($"notification: {sent[_notes].Title}: {sent[_notes].Text}");
        }

        private static void ShowPoles()
        {
            var poles = Game.Poles;
            if (poles.Count == 2)
                Say($"line: {Vector3.Distance(poles[0].position, poles[1].position):0.0} m between bases, poles {Game.PoleHeight(poles[0]):0.0} m and {Game.PoleHeight(poles[1]):0.0} m");
        }

        private static void Step(string text) => Console.WriteLine("\n== " + text);
        private static void Say(string text) => Console.WriteLine("   " + text);
    }
}
