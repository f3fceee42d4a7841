// Stand-in for the mod loader's API (MelonLoader): a mod base class, a logger that prints to
// standard output, and preferences read from UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; set; }
        public HarmonyLib.Harmony HarmonyInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{_name}] [Warning] {txt}");
        }
    }

    public static class MelonPreferences
    {
        public const string FilePath = "UserData/MelonPreferences.cfg";

        static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            var category = new MelonPreferences_Category(identifier, Read(identifier));
            _categories.Add(category);
            return category;
        }

        public static MelonPreferences_Category GetCategory(string identifier) => _categories.Find(c => c.Identifier == identifier);

        // Lines "Key = value" under the "[identifier]" section.
        static Dictionary<string, string> Read(string section)
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return values;
            string current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[")) { current = line.Trim('[', ']').Trim(); continue; }
                int eq = line.IndexOf('=');
                // Only flat Key = value lines are read, and nothing is written back; MelonLoader
                // parses this file as TOML and saves entries to it.
                if (current == section && eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();
        readonly Dictionary<string, string> _saved;

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> saved)
        { Identifier = identifier; _saved = saved; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            T value = default_value;
            if (_saved.TryGetValue(identifier, out var text))
                value = (T)Convert.ChangeType(text.Trim('"'), typeof(T), CultureInfo.InvariantCulture);
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = value };
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
    }
}
