// Stand-in for MelonLoader, the host that loads the mod: MelonBase/MelonMod with the callbacks the
// mod overrides, MelonLogger.Instance (prints to the console and keeps each line in Lines),
// MelonPreferences (categories and typed entries in memory; Save writes them to a plain file at
// FilePath) and MelonCoroutines (Start queues an IEnumerator; the host's Tick runs one step of
// each per frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        public sealed class MelonInfo
        {
            public string Name;
        }

        public static readonly List<MelonBase> RegisteredMelons = new List<MelonBase>();
        public MelonInfo Info { get; }
        public MelonLogger.Instance LoggerInstance { get; }

        protected MelonBase()
        {
            Info = new MelonInfo { Name = GetType().Assembly.GetName().Name };
            LoggerInstance = new MelonLogger.Instance(Info.Name);
            RegisteredMelons.Add(this);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        /// <summary>Every line logged by any instance, as printed.</summary>
        public static readonly List<string> Lines = new List<string>();

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Write("", text);
            public void Warning(string text) => Write("[WARNING] ", text);
            public void Error(string text) => Write("[ERROR] ", text);
            private void Write(string level, string text)
            {
                var line = $"[{_name}] {level}{text}";
                Lines.Add(line);
                Console.WriteLine(line);
            }
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier, DisplayName, Description;
        public bool IsHidden;
        public abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value;
        public T DefaultValue;
        public override object BoxedValue => Value;
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        public string Identifier, DisplayName;

        /// <summary>An existing entry of that id is returned as it is.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null, bool is_hidden = false)
        {
            var e = GetEntry<T>(identifier);
            if (e != null) return e;
            e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value, DefaultValue = default_value, DisplayName = display_name ?? identifier, Description = description, IsHidden = is_hidden };
            Entries.Add(e);
            return e;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) =>
            Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier);
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        public static string FilePath = Path.Combine(Path.GetTempPath(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category GetCategory(string identifier) => Categories.FirstOrDefault(c => c.Identifier == identifier);

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var c = GetCategory(identifier);
            if (c != null) return c;
            c = new MelonPreferences_Category { Identifier = identifier, DisplayName = display_name ?? identifier };
            Categories.Add(c);
            return c;
        }

        /// <summary>Writes "[Category]" headers and "Name = value" lines.</summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Categories.SelectMany(c =>
                new[] { $"[{c.Identifier}]" }.Concat(c.Entries.Select(e => $"{e.Identifier} = {e.BoxedValue}")).Append("")));
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        public static object Start(IEnumerator routine) { Running.Add(routine); return routine; }

        /// <summary>For the host: runs one step of every coroutine, dropping those that finished.</summary>
        public static void Tick()
        {
            foreach (var r in Running.ToArray())
                if (!r.MoveNext()) Running.Remove(r);
        }
    }
}
