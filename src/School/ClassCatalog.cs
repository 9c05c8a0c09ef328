/*
 * Loads class definitions, per-class question banks and activities from JSON and serves them
 * through static lookups. Each stream is converted to the player's unit system before it is
 * parsed. Load parses the classes and asks a callback for each class's question stream. It then
 * swaps in metric answers, gives flat-unit classes a default level, replaces the shared static
 * lists and clears activities, so LoadActivities must run after Load. LoadFromContent reads
 * through TitleContainer and reloads on unit changes, while LoadFromDirectory reads a plain folder
 * and turns that reload off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.School;

/// <summary>The class ids of classes.json that the code names.</summary>
public static class ClassIds
{
    public const string English = "english", Math = "math", Science = "science", Social = "social",
        PE = "pe", Health = "health", Spanish = "spanish", CS = "cs", Business = "business";
}

public static class ClassCatalog
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static List<ClassDef> _classes = new();
    private static Dictionary<string, List<SchoolQuestion>> _questions = new();
    private static List<ActivityDef> _activities = new();

    public const string ClassesPath = "Content/School/classes.json";
    public const string ActivitiesPath = "Content/School/activities.json";

    private static bool _watchingUnits, _loadedFromContent;

    // Make the question bank imperial-native and show its
    // figures in the player's unit system (metric shows the asked
    // conversions), so every screen and sentence agrees.
    private static string ReadLocalized(Stream stream)
    {
        using var reader = new StreamReader(stream);
        string text = reader.ReadToEnd();
        // A forced unit system wins over the current one. Localizing the raw JSON text before
        // deserializing converts every string field at once.
        return Units.Localize(text, Units.Forced ?? Units.Current);
    }

    private static void ApplyMetric(IEnumerable<SchoolQuestion> questions)
    {
        // Imperial play keeps the deserialized Answer and Tolerance untouched.
        if ((Units.Forced ?? Units.Current) != UnitSystem.Metric)
        {
            return;
        }
        // Only questions with a metric answer change, e.g. Answer 12 with AnswerMetric 30.48
        // becomes 30.48. When ToleranceMetric is null, the imperial tolerance stays.
        foreach (SchoolQuestion q in questions.Where(q => q.AnswerMetric != null))
        {
            q.Answer = (double)q.AnswerMetric;
            if (q.ToleranceMetric != null)
            {
                q.Tolerance = (double)q.ToleranceMetric;
            }
        }
    }

    public static IReadOnlyList<ClassDef> All => _classes;
    public static IEnumerable<ClassDef> Core => _classes.Where(c => c.Core);
    public static IEnumerable<ClassDef> Electives => _classes.Where(c => !c.Core);

    /// <summary>
    /// Returns null for an unknown id; with duplicate ids the first one wins.
    /// </summary>
    public static ClassDef? Get(string id) => _classes.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// An unknown class or a class without a question file yields an empty list, never null.
    /// </summary>
    public static IReadOnlyList<SchoolQuestion> Questions(string classId) =>
        _questions.TryGetValue(classId, out List<SchoolQuestion>? q) ?
            q : Array.Empty<SchoolQuestion>();

    public static IEnumerable<SchoolQuestion> Questions(string classId, int unit) =>
        Questions(classId).Where(q => q.Unit == unit);

    public static IReadOnlyList<ActivityDef> Activities => _activities;

    /// <summary>The action-grade activity for a class level, if one is authored,
    /// e.g. Activity("math", 1, 3).</summary>
    public static ActivityDef? Activity(string classId, int level, int lesson) =>
        _activities.FirstOrDefault(a =>
            a.Class == classId && a.Level == level && a.Lesson == lesson);

    private sealed class ClassFile
    {
        public List<ClassDef> Classes { get; set; } = new();
    }

    private sealed class QuestionFile
    {
        public string ClassId { get; set; } = "";
        public List<SchoolQuestion> Questions { get; set; } = new();
    }

    private sealed class ActivityFile
    {
        public List<ActivityDef> Activities { get; set; } = new();
    }

    /// <summary>
    /// A null stream, or JSON that parses to null, leaves an empty activity list.
    /// </summary>
    public static void LoadActivities(Stream? activities) =>
        _activities = activities == null ? new() :
            JsonSerializer.Deserialize<ActivityFile>(
                ReadLocalized(activities), Json)?.Activities ?? new();

    public static void Load(Stream classes, Func<string, Stream?> questionsFor)
    {
        ClassFile file = JsonSerializer.Deserialize<ClassFile>(
            ReadLocalized(classes), Json) ?? new ClassFile();
        var qs = new Dictionary<string, List<SchoolQuestion>>();
        foreach (ClassDef c in file.Classes)
        {
            using Stream? stream = questionsFor(c.Id);
            // A class with no question stream is left out of the bank rather than stored as empty.
            if (stream == null) continue;
            QuestionFile? qf = JsonSerializer.Deserialize<QuestionFile>(
                ReadLocalized(stream), Json);
            if (qf != null)
            {
                ApplyMetric(qf.Questions);
                // If two classes share an id, the later question file replaces the earlier one.
                qs[c.Id] = qf.Questions;
            }
        }
        // Any class authored with flat units gets the high
        // school band, so levels and school years work for every class.
        foreach (ClassDef c in file.Classes.Where(c =>
            c.Levels.Count == 0 && c.Units.Count > 0))
            c.Levels.Add(new LevelDef { Level = 3, Name = "High school",
                Units = c.Units });
        // The statics are assigned only after all parsing succeeds, so a parse exception leaves
        // the previous catalog in place. The added High school level shares its class's Units list
        // instead of copying it.
        _classes = file.Classes;
        _questions = qs;
        // Callers must call LoadActivities after Load, or the activity list stays empty.
        _activities = new(); // reloaded separately; see LoadActivities
    }

    public static void LoadFromContent()
    {
        // Re-localize on a live unit change, so the question
        // bank follows the player's unit system.
        if (!_watchingUnits)
        {
            // The flag is set before subscribing, so repeated calls attach only one handler.
            _watchingUnits = true;
            Units.Changed += () =>
            {
                // After LoadFromDirectory clears the flag, a unit change does not replace the
                // directory data with content data.
                if (_loadedFromContent)
                    LoadFromContent();
            };
        }
        _loadedFromContent = true;
        // Only a missing question file or folder maps to null and skips that class. Any other IO
        // error propagates out of Load.
        Load(TitleContainer.OpenStream(ClassesPath), id =>
        {
            try { return TitleContainer.OpenStream($"Content/School/questions_{id}.json"); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        });
        // A missing activities file gives an empty list instead of an exception.
        try
        {
            using Stream activities = TitleContainer.OpenStream(ActivitiesPath);
            LoadActivities(activities);
        }
        catch (FileNotFoundException) { LoadActivities(null); }
        catch (DirectoryNotFoundException) { LoadActivities(null); }
    }

    // For the command-line tools, which run outside MonoGame's content pipeline.
    public static void LoadFromDirectory(string folder)
    {
        // Direct loads are not re-localized on a unit change.
        _loadedFromContent = false;
        // A missing classes.json throws here. Question files are checked with File.Exists first.
        Load(File.OpenRead(Path.Combine(folder, "classes.json")),
            id => File.Exists(Path.Combine(folder, $"questions_{id}.json"))
                ? File.OpenRead(Path.Combine(folder, $"questions_{id}.json")) : null);
        string actPath = Path.Combine(folder, "activities.json");
        // When activities.json is absent, LoadActivities is skipped, and activities stay empty
        // because Load already cleared them.
        if (File.Exists(actPath))
        {
            using FileStream s = File.OpenRead(actPath);
            LoadActivities(s);
        }
    }
}
