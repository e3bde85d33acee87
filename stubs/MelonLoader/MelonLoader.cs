// Stand-in for the MelonLoader mod loader, so the mod compiles and runs outside the game.
// It provides the mod base classes (lifecycle hooks with empty bodies), a console logger, a
// coroutine runner the host advances with Step(), and TOML-backed preferences (via Tomlet)
// that load and save a single MelonPreferences.cfg file.
// Host handles (not part of the real API): MelonLogger.Out, MelonCoroutines.Step, MelonPreferences.FilePath.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

public abstract class MelonBase { }

public abstract class MelonMod : MelonBase
{
    // The host calls these in the order the loader would; mods override what they need.
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnDeinitializeMelon() { }
}

public static class MelonLogger
{
    // Host handle: where the lines go (the console when unset), so a host's own output shows them.
    public static TextWriter Out;
    // One line per call, tagged with the mod name as the loader's console would show it.
    public static void Msg(string text) => (Out ?? Console.Out).WriteLine("[BoneBuilder] " + text);
    public static void Warning(string text) => (Out ?? Console.Out).WriteLine("[BoneBuilder] [Warning] " + text);
    public static void Error(string text) => (Out ?? Console.Out).WriteLine("[BoneBuilder] [Error] " + text);
}

public static class MelonCoroutines
{
    // Each running coroutine is a stack: a yielded IEnumerator is pushed and runs to its end
    // before the routine below it continues.
    private sealed class Routine
    {
        public readonly object Token;
        public readonly Stack<IEnumerator> Stack = new();
        public Routine(IEnumerator root) { Token = root; Stack.Push(root); }
    }

    private static readonly List<Routine> running = new();

    /// <summary>Queues the routine; it first runs on the next Step. Returns the routine as its token.</summary>
    public static object Start(IEnumerator routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        running.Add(new Routine(routine));
        return routine;
    }

    /// <summary>Host handle: one frame. Every routine runs until its next yield (a nested
    /// IEnumerator starts at once and, when it ends, the outer one resumes in the same frame,
    /// as Unity does). Any other yielded value, including null, waits one frame.</summary>
    public static void Step()
    {
        // A snapshot, so routines started during this step wait for the next one.
        foreach (Routine routine in running.ToArray())
        {
            if (!running.Contains(routine)) continue; // Cleared while stepping.
            bool finished;
            try { finished = Advance(routine); }
            catch (Exception ex)
            {
                MelonLogger.Error("Coroutine failed: " + ex);
                finished = true;
            }
            if (finished) running.Remove(routine);
        }
    }

    // Returns true once the outermost enumerator has ended.
    private static bool Advance(Routine routine)
    {
        while (routine.Stack.Count > 0)
        {
            IEnumerator top = routine.Stack.Peek();
            if (!top.MoveNext()) { routine.Stack.Pop(); continue; }
            if (top.Current is IEnumerator nested) { routine.Stack.Push(nested); continue; }
            return false;
        }
        return true;
    }
}

public static class MelonPreferences
{
    /// <summary>Host handle: where all categories are stored as one TOML document.</summary>
    public static string FilePath = Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

    private static readonly Dictionary<string, MelonPreferences_Category> categories = new();

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        if (categories.TryGetValue(identifier, out MelonPreferences_Category existing)) return existing;
        TomlDocument document = ReadDocument();
        TomlTable saved = document != null && document.TryGetValue(identifier, out TomlValue value) ? value as TomlTable : null;
        var category = new MelonPreferences_Category(identifier, saved);
        categories.Add(identifier, category);
        return category;
    }

    // Null when there is no file yet; a broken file is reported and treated as empty.
    internal static TomlDocument ReadDocument()
    {
        if (!File.Exists(FilePath)) return null;
        try { return new TomlParser().Parse(File.ReadAllText(FilePath)); }
        catch (Exception ex)
        {
            MelonLogger.Warning("Could not read preferences from " + FilePath + ": " + ex.Message);
            return null;
        }
    }
}

public class MelonPreferences_Category
{
    public string Identifier { get; }

    // The table loaded from the file when the category was created; entries take their start
    // value from it. Entries keep creation order so the saved table does too.
    private readonly TomlTable saved;
    private readonly List<MelonPreferences_Entry> entries = new();

    internal MelonPreferences_Category(string identifier, TomlTable saved)
    {
        Identifier = identifier;
        this.saved = saved;
    }

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
        string description = null, bool is_hidden = false, bool dont_save_default = false)
    {
        foreach (MelonPreferences_Entry existing in entries)
            if (existing.Identifier == identifier) return (MelonPreferences_Entry<T>)existing;
        T value = default_value;
        if (saved != null && saved.TryGetValue(identifier, out TomlValue stored) && TomlConvert.TryRead(stored, out T read))
            value = read;
        var entry = new MelonPreferences_Entry<T>(identifier, this, default_value, value, dont_save_default);
        entries.Add(entry);
        return entry;
    }

    /// <summary>Rewrites the whole file, keeping other categories and replacing this one's table.</summary>
    public void SaveToFile(bool printmsg = true)
    {
        TomlDocument document = MelonPreferences.ReadDocument() ?? TomlDocument.CreateEmpty();
        var table = new TomlTable { ForceNoInline = true };
        foreach (MelonPreferences_Entry entry in entries)
            if (!entry.SkipSave) table.PutValue(entry.Identifier, TomlConvert.Write(entry.BoxedValue));
        document.PutValue(Identifier, table);
        // Tomlet writes small tables inline; keep every category as a [section] like the loader.
        foreach (KeyValuePair<string, TomlValue> pair in document)
            if (pair.Value is TomlTable other) other.ForceNoInline = true;
        string directory = Path.GetDirectoryName(Path.GetFullPath(MelonPreferences.FilePath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(MelonPreferences.FilePath, document.SerializedValue);
        if (printmsg) MelonLogger.Msg("Saved preferences");
    }
}

public abstract class MelonPreferences_Entry
{
    public string Identifier { get; }
    public MelonPreferences_Category Category { get; }
    public abstract object BoxedValue { get; }
    internal abstract bool SkipSave { get; }

    internal MelonPreferences_Entry(string identifier, MelonPreferences_Category category)
    {
        Identifier = identifier;
        Category = category;
    }
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    public T Value { get; set; }
    public T DefaultValue { get; }
    public override object BoxedValue => Value;

    private readonly bool dontSaveDefault;
    // dont_save_default: an entry still at its default is left out of the file.
    internal override bool SkipSave => dontSaveDefault && EqualityComparer<T>.Default.Equals(Value, DefaultValue);

    internal MelonPreferences_Entry(string identifier, MelonPreferences_Category category, T defaultValue, T value, bool dontSaveDefault)
        : base(identifier, category)
    {
        DefaultValue = defaultValue;
        Value = value;
        this.dontSaveDefault = dontSaveDefault;
    }
}

// Maps the supported entry types (bool, int, float, double, string) to and from Tomlet values.
internal static class TomlConvert
{
    public static bool TryRead<T>(TomlValue stored, out T result)
    {
        object value = null;
        Type type = typeof(T);
        if (type == typeof(bool) && stored is TomlBoolean b) value = b.Value;
        else if (type == typeof(int) && stored is TomlLong l && l.Value >= int.MinValue && l.Value <= int.MaxValue) value = (int)l.Value;
        // A hand-edited "22" must still load into a float entry, so integers are accepted too.
        else if (type == typeof(float) && Number(stored, out double f)) value = (float)f;
        else if (type == typeof(double) && Number(stored, out double d)) value = d;
        else if (type == typeof(string) && stored is TomlString s) value = s.Value;
        result = value is T typed ? typed : default;
        return value is T;
    }

    private static bool Number(TomlValue stored, out double number)
    {
        number = stored is TomlDouble d ? d.Value : stored is TomlLong l ? l.Value : double.NaN;
        return stored is TomlDouble || stored is TomlLong;
    }

    public static TomlValue Write(object value) => value switch
    {
        bool b => TomlBoolean.ValueOf(b),
        int i => new TomlLong(i),
        // Widen through the float's shortest text, so 0.065f is written as 0.065 (not
        // 0.0649999976...) and reads back, cast to float, as the same float.
        float f => new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
        double d => new TomlDouble(d),
        string s => new TomlString(s),
        null => new TomlString(""),
        _ => throw new NotSupportedException("Preference type not supported by the stub: " + value.GetType()),
    };
}
