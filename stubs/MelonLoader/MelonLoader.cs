// Stand-in for MelonLoader, the mod loader that starts GhostBuster inside the game. Only the
// members that GhostBuster and the stand-in host call. Logging prints to the console; preferences
// persist for real in UserData/MelonPreferences.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class MelonMod
    {
        /// <summary>Handed in by the loader before OnInitializeMelon.</summary>
        public MelonLogger.Instance LoggerInstance { get; set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string txt) => Console.WriteLine("[" + _name + "] " + txt);
            public void Warning(string txt) => Console.WriteLine("[" + _name + "] [Warning] " + txt);
            public void Error(string txt) => Console.WriteLine("[" + _name + "] [Error] " + txt);
        }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static Dictionary<string, string> _saved;

        internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = new MelonPreferences_Category(identifier);
            Categories.Add(c);
            return c;
        }

        /// <summary>Writes every category, as the loader does when the game starts and quits.</summary>
        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var c in Categories)
            {
                sb.Append('[').Append(c.Identifier).Append("]\n");
                foreach (var e in c.Entries)
                    sb.Append(e.Identifier).Append(" = ").Append(e.Text()).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }

        /// <summary>The value text saved for category.entry, or null.</summary>
        internal static string SavedText(string category, string entry)
        {
            if (_saved == null)
            {
                _saved = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                {
                    string section = "";
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                        int eq = line.IndexOf('=');
                        if (eq > 0 && !line.StartsWith("#"))
                            _saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            return _saved.TryGetValue(category + "." + entry, out var v) ? v : null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        /// <summary>A value saved in MelonPreferences.cfg wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            var e = new MelonPreferences_Entry<T>(identifier, default_value);
            string saved = MelonPreferences.SavedText(Identifier, identifier);
            if (saved != null && e.TryParse(saved, out T v)) e.Value = v;
            Entries.Add(e);
            return e;
        }

        public void SaveToFile() => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string Text();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value)
        {
            Identifier = identifier;
            Value = value;
        }

        public T Value { get; set; }

        internal override string Text()
        {
            if (Value is string s) return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (Value is bool b) return b ? "true" : "false";
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }

        internal bool TryParse(string text, out T value)
        {
            value = default;
            try
            {
                object o;
                if (typeof(T) == typeof(string))
                {
                    if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"') return false;
                    var sb = new StringBuilder();
                    for (int i = 1; i < text.Length - 1; i++)
                        sb.Append(text[i] == '\\' && i < text.Length - 2 ? text[++i] : text[i]);
                    o = sb.ToString();
                }
                else o = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)o;
                return true;
            }
            catch (FormatException) { return false; }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData under the working folder.</summary>
        public static string UserDataDirectory => Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
