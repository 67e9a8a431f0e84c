/*
 * Reads input under either Unity input backend and attaches the mod to the shared fortify API.
 * InputUtil tries the legacy Input class, and once any legacy call throws, it answers every later
 * query from the Input System. Host.Init has to run first: it fills the Kit settings, starts the
 * API and subscribes the load, save and unload handlers. Update and DrawHint do nothing until Ok
 * is set.
 */
using System;
using UnityEngine;
using MelonLoader;
using FybCommon;

namespace ZenroLix
{
    internal static class InputUtil
    {
        /// <summary>
        /// Set the first time a legacy call throws and never cleared, so after one failure all
        /// reads skip the legacy path.
        /// </summary>
        private static bool _legacyBroken;
        /// <summary>
        /// Only Down and Held check this; the Raw and Mouse methods read input regardless.
        /// </summary>
        public static bool Suppressed;

        /// <summary>
        /// Trims and ignores case, so " f5 " gives KeyCode.F5; blank or unknown text returns
        /// fallback.
        /// </summary>
        public static KeyCode Parse(string name, KeyCode fallback) =>
            !string.IsNullOrWhiteSpace(name) && Enum.TryParse(name.Trim(), true, out KeyCode k) ? k : fallback;

        public static bool Down(KeyCode key) => !Suppressed && RawDown(key);
        public static bool Held(KeyCode key) => !Suppressed && RawHeld(key);

        public static bool RawDown(KeyCode key) => _legacyBroken ? NewDown(key) : SafeLegacy(() => Input.GetKeyDown(key), () => NewDown(key));
        public static bool RawHeld(KeyCode key) => _legacyBroken ? NewHeld(key) : SafeLegacy(() => Input.GetKey(key), () => NewHeld(key));
        public static bool MouseDown(int button) => _legacyBroken ? NewMouseDown(button) : SafeLegacy(() => Input.GetMouseButtonDown(button), () => NewMouseDown(button));
        public static bool MouseHeld(int button) => _legacyBroken ? NewMouseHeld(button) : SafeLegacy(() => Input.GetMouseButton(button), () => NewMouseHeld(button));

        /// <summary>
        /// On the first exception it latches the switch and answers that same call from fallback,
        /// so the failing frame still gets a reading.
        /// </summary>
        private static bool SafeLegacy(Func<bool> read, Func<bool> fallback)
        {
            try { return read(); }
            catch { _legacyBroken = true; return fallback(); }
        }

        /// <summary>
        /// Translates legacy key names to Input System names, such as Alpha1 to Digit1 and Keypad5
        /// to Numpad5, then looks up the keyboard control. No keyboard, no matching name or an
        /// error gives null, which NewDown and NewHeld read as not pressed.
        /// </summary>
        private static UnityEngine.InputSystem.Controls.KeyControl Control(KeyCode key)
        {
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb == null) return null;
                string keyName = key.ToString();
                if (keyName.StartsWith("Alpha")) keyName = "Digit" + keyName.Substring(5);
                else if (keyName == "Return") keyName = "Enter";
                else if (keyName == "KeypadEnter") keyName = "NumpadEnter";
                else if (keyName.StartsWith("Keypad")) keyName = "Numpad" + keyName.Substring(6);
                return Enum.TryParse(keyName, true, out UnityEngine.InputSystem.Key k) ? kb[k] : null;
            }
            catch { return null; }
        }

        private static bool NewDown(KeyCode key) { var c = Control(key); return c != null && c.wasPressedThisFrame; }
        private static bool NewHeld(KeyCode key) { var c = Control(key); return c != null && c.isPressed; }

        private static UnityEngine.InputSystem.Mouse Mouse() { try { return UnityEngine.InputSystem.Mouse.current; } catch { return null; } }
        /// <summary>
        /// Button 0 is the left button; any other number reads the right button.
        /// </summary>
        private static bool NewMouseDown(int b) { try { var m = Mouse(); return m != null && (b == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame); } catch { return false; } }
        private static bool NewMouseHeld(int b) { try { var m = Mouse(); return m != null && (b == 0 ? m.leftButton.isPressed : m.rightButton.isPressed); } catch { return false; } }
    }

    /// <summary>Wires a small mod into the shared fortify API: the load, save and
    /// unload hooks, the per-frame update and the placement hint.</summary>
    internal static class Host
    {
        public static bool Ok;
        private static bool _linkedTold;
        private static string _linkedNote; // optional line logged when the paired mod is present
        private static System.Action _onLoaded, _onUnloaded;
        private static string _folder;

        public static void Init(MelonMod mod, string folder, string title, string prefix, string linkedNote = null, System.Action onLoaded = null, System.Action onUnloaded = null)
        {
            _folder = folder;
            Kit.Log = mod.LoggerInstance;
            Kit.Prefix = prefix;
            Kit.Title = title;
            // Becomes the mod type's namespace plus ".models.", which GltfLoader.LoadEmbedded
            // prepends to model file names.
            Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
            FortifyApi.Init(mod, folder, title, Array.Empty<string>());
            _linkedNote = linkedNote; _onLoaded = onLoaded; _onUnloaded = onUnloaded;
            FortifyApi.AfterLoad += Loaded;
            FortifyApi.BeforeSave += Placement.Save;
            FortifyApi.Unloaded += Unloaded;
        }

        private static void Loaded()
        {
            // Registration is reset before saved placements are loaded. A failing onLoaded
            // callback is logged, and the icon coroutine still starts.
            Registration.ResetForNewScene();
            Placement.Load();
            try { _onLoaded?.Invoke(); } catch (Exception e) { Kit.Log?.Warning("Loading: " + e.Message); }
            MelonCoroutines.Start(Registration.RenderIcons());
        }

        private static void Unloaded()
        {
            // Errors in the callback are swallowed so that Placement.Reset still runs.
            try { _onUnloaded?.Invoke(); } catch { }
            Placement.Reset();
        }

        public static bool Update()
        {
            if (!Ok) return false;
            // Registration is retried every frame, even outside a game, before the in-game check.
            try { Registration.TryRegister(); } catch { }
            if (!FortifyApi.InGame) return false;
            FortifyApi.Frame();

            // With the partner mod present and a note given, this mod stays out of the shops;
            // otherwise it offers its items to them every frame.
            if (FortifyApi.Linked && _linkedNote != null)
            {
                if (!_linkedTold) { _linkedTold = true; Kit.Log?.Msg(_linkedNote); TellLinkedOnce(); }
            }
            else
                Registration.TryAddToShops();

            try { Placement.Update(); }
            catch (Exception e) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + e.Message); }

            // The dev give needs dev keys enabled, Left Alt held and Kit.DevGiveKey pressed.
            if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey)) Placement.DevGive();
            return true;
        }

        /// <summary>When the partner mod is loaded, tell the player once that the
        /// other mod already sells these items.</summary>
        private static void TellLinkedOnce()
        {
            try
            {
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                // The flag is stored in the mod's preference category and saved right after the
                // notice, so the notice appears only once across sessions.
                var told = cat.GetEntry<bool>("LinkedNoticeShown") ?? cat.CreateEntry("LinkedNoticeShown", false, "Linked notice shown", "Set once the in-game note about Fortify Your Base has been shown.", true);
                if (told.Value) return;
                told.Value = true;
                FortifyApi.Notify(Kit.Title, "Fortify Your Base already sells these at the hardware stores.");
                MelonPreferences.Save();
            }
            catch { }
        }

        public static void DrawHint()
        {
            if (!Ok || !FortifyApi.InGame) return;
            try
            {
                FortifyApi.Hint(Placement.Hint);
                PickupHold.Draw();
            }
            catch { }
        }
    }
}
