// Stand-in for the mod loader (MelonLoader): the mod base class, its logger, the preferences file,
// and the loader's own part: load a mod, patch it, run its frames, unload a scene, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
    {
        public Type SystemType { get; } = type;
        public string Name { get; } = name;
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        // Every line written, for the host to read back.
        public static readonly List<string> Lines = new();

        public class Instance(string name)
        {
            public void Msg(string text) => Write(text);
            public void Warning(string text) => Write("[Warning] " + text);
            public void Error(string text) => Write("[Error] " + text);

            /// <summary>
            /// Each line is kept in memory for the host and printed with only the mod's name in
            /// brackets, while MelonLoader's own logger also stamps every line with the time and
            /// writes it to its log file.
            /// </summary>
            private void Write(string text)
            {
                Lines.Add(text);
                Console.WriteLine($"[{name}] {text}");
            }
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; init; }
        public abstract string Saved { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public override string Saved => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; init; }
        internal readonly Dictionary<string, MelonPreferences_Entry> Entries = new();

        // The value saved in the file wins over the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var value = MelonPreferences.Saved.TryGetValue((Identifier, identifier), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : default_value;
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = value };
            Entries[identifier] = entry;
            return entry;
        }
    }

    // UserData/MelonPreferences.cfg: a [Category] line, then Key = value lines.
    public static class MelonPreferences
    {
        public static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        internal static readonly Dictionary<(string, string), string> Saved = new();
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            if (!Categories.TryGetValue(identifier, out var c)) Categories[identifier] = c = new MelonPreferences_Category { Identifier = identifier };
            return c;
        }

        /// <summary>
        /// This stub reads untyped Key = value text with no quoting or comments and turns it into
        /// the entry type only later through Convert.ChangeType, unlike MelonLoader, which stores
        /// the same file as TOML.
        /// </summary>
        public static void Load()
        {
            Saved.Clear();
            if (!File.Exists(FilePath)) return;
            string category = null;
            foreach (var line in File.ReadAllLines(FilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[')) category = line.Trim('[', ']');
                else if (line.Split('=', 2) is [var key, var value]) Saved[(category, key.Trim())] = value.Trim();
            }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Categories.Values.SelectMany(c =>
                c.Entries.Values.Select(e => $"{e.Identifier} = {e.Saved}").Prepend($"[{c.Identifier}]")));
        }
    }

    // The loader's part, as the game runs it.
    public static class Loader
    {
        public static readonly List<MelonMod> Mods = new();

        public static void Load(string path)
        {
            if (Mods.Count == 0) MelonPreferences.Load();
            var assembly = Assembly.LoadFrom(path);
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            new Harmony(info.Name).PatchAll(assembly);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.OnInitializeMelon();
            Mods.Add(mod);
        }

        // One frame: time moves on, a physics step, the mods' OnUpdate, then this frame's presses end.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.time += dt;
            Physics.Step(dt);
            foreach (var m in Mods) m.OnUpdate();
            Keyboard.current.EndFrame();
        }

        public static void Run(float seconds)
        {
            for (var end = Time.time + seconds; Time.time < end;) Frame();
        }

        // Every object of the scene is destroyed, then the mods hear of it.
        public static void UnloadScene(string name = "Main")
        {
            foreach (var go in GameObject.All) UnityEngine.Object.Destroy(go);
            GameObject.All.Clear();
            foreach (var m in Mods) m.OnSceneWasUnloaded(1, name);
        }

        public static void Quit() => MelonPreferences.Save();
    }
}
