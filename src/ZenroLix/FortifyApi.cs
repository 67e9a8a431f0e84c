/*
 * The link between the kit and the game: the mod's preference category, the game's load, save and
 * return-to-menu events (hooked again whenever the game's managers are replaced), whether a game
 * is being played, keys, notifications and the on-screen hint and GUI helpers.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using ZenroLix;

namespace FybCommon
{
    /// <summary>
    /// Links the kit to the game's load, save and scene-change events, to preferences and to
    /// on-screen drawing. Init records the folder and the linked mod names, creates the preference
    /// category and its DevKeys entry, and hooks the current managers. Hook runs again on every
    /// InGame read, so managers that a new scene replaces get listeners once per instance. Each
    /// event goes through Raise, which logs a handler's exception as a warning instead of letting
    /// it reach the game's event. Hint, UiFill and UiText are drawing helpers meant to run inside
    /// OnGUI.
    /// </summary>
    internal static class FortifyApi
    {
        /// <summary>
        /// AfterLoad fires on load complete, Unloaded before a scene change, and BeforeSave when a
        /// save starts.
        /// </summary>
        public static event Action AfterLoad, BeforeSave, Unloaded;

        /// <summary>The folder name Host.Init passed: the preference category and the save file's name.</summary>
        public static string Folder { get; private set; }
        public static KeyCode UseKey => KeyCode.E;
        /// <summary>
        /// This stays false until Init has created the entry.
        /// </summary>
        public static bool DevKeys => _devKeys?.Value ?? false;

        private static MelonPreferences_Entry<bool> _devKeys;
        /// <summary>
        /// Empty by default, so Linked is false before Init or when Init gets null.
        /// </summary>
        private static string[] _linkedMods = Array.Empty<string>();
        /// <summary>
        /// The managers last hooked, compared by reference so that each instance gets its listeners
        /// only once.
        /// </summary>
        private static LoadManager _load;
        private static SaveManager _save;
        private static string _iconName;
        /// <summary>
        /// The sprite found for _iconName is cached here; SetNotifyIcon clears it.
        /// </summary>
        private static Sprite _icon;

        public static void Init(MelonMod mod, string folder, string title, string[] linkedMods)
        {
            Folder = folder;
            _linkedMods = linkedMods ?? Array.Empty<string>();
            var cat = MelonPreferences.CreateCategory(folder, title);
            _devKeys = cat.CreateEntry("DevKeys", false, "Dev keys", "Left Alt + the dev give key gives one of each item.");
            Hook();
        }

        /// <summary>Listens to the current load and save managers once each.</summary>
        private static void Hook()
        {
            var load = LoadManager.Instance;
            if (load != null && !ReferenceEquals(load, _load))
            {
                _load = load;
                load.onLoadComplete.AddListener(() => Raise(AfterLoad, "After load"));
                load.onPreSceneChange.AddListener(() => Raise(Unloaded, "Unload"));
            }
            var save = SaveManager.Instance;
            if (save != null && !ReferenceEquals(save, _save))
            {
                _save = save;
                save.onSaveStart.AddListener(() => Raise(BeforeSave, "Before save"));
            }
        }

        private static void Raise(Action handlers, string what)
        {
            // If one subscriber throws, the ones after it in the delegate do not run.
            try { handlers?.Invoke(); }
            catch (Exception e) { Kit.Log?.Warning(what + ": " + e.Message); }
        }

        public static bool InGame
        {
            get
            {
                // Calling Hook here picks up managers created after Init, such as the ones that
                // come with a newly loaded scene.
                Hook();
                return _load != null && _load.IsGameLoaded && Player.Local != null;
            }
        }

        public static void Frame() => InputUtil.Suppressed = Il2CppScheduleOne.GameInput.IsTyping || PauseMenu.IsPaused;

        /// <summary>
        /// True when any registered melon's Info.Name is in the linked list.
        /// </summary>
        public static bool Linked => _linkedMods.Length > 0 && MelonBase.RegisteredMelons.Any(m => _linkedMods.Contains(m.Info.Name));

        public static bool KeyDown(KeyCode key) => InputUtil.Down(key);
        public static bool KeyHeld(KeyCode key) => InputUtil.Held(key);

        public static void SetNotifyIcon(string name) { _iconName = name; _icon = null; }

        public static void Notify(string title, string text)
        {
            var n = NotificationsManager.Instance;
            if (n == null) return;
            // A failed search leaves _icon null, so the next call searches again.
            if (_icon == null && _iconName != null)
                _icon = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s != null && s.name == _iconName);
            n.SendNotification(title, text, _icon);
        }

        /// <summary>A dark box with the text, centred at 68% of the screen height.</summary>
        public static void Hint(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The width is 40 px of padding plus 8 px per character, capped at the screen width
            // minus 40; for example, 20 characters give 200 px.
            float w = Mathf.Min(Screen.width - 40f, 40f + text.Length * 8f);
            // The box is 32 px tall and its top sits 16 px above the 68% line; on a 1080 px screen
            // the top is at 718.4.
            var box = new Rect(Screen.width * 0.5f - w * 0.5f, Screen.height * 0.68f - 16f, w, 32f);
            UiFill(box, new Color(0f, 0f, 0f, 0.55f));
            UiText(box, text, 15, Color.white, TextAnchor.MiddleCenter, false);
        }

        public static void UiFill(Rect r, Color c)
        {
            // The previous colour is restored afterwards so that later GUI drawing is not tinted.
            var was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
        }

        public static void UiText(Rect r, string text, int size, Color color, TextAnchor anchor, bool bold)
        {
            // A new style is built on each call, so one call's size and colour never carry over to
            // another.
            var style = new GUIStyle { fontSize = size, alignment = anchor, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal };
            style.normal.textColor = color;
            GUI.Label(r, text, style);
        }
    }
}
