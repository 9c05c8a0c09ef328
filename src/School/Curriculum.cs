using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>One level (difficulty) of a class's content, split into units of lessons.</summary>
public sealed class LevelDef
{
    public int Level { get; set; }
    public string Name { get; set; } = "";
    public List<UnitDef> Units { get; set; } = new();

    public int LessonCount => Units.Sum(u => u.Lessons.Count);
    /// <summary>
    /// Maps a flat lesson index across all units to a 1-based unit number. With units of 3 and 4
    /// lessons, index 2 gives 1, index 3 gives 2.
    /// </summary>
    public int UnitOfLesson(int lessonIndex)
    {
        int start = 0;
        for (int i = 0; i < Units.Count; i++)
        {
            start += Units[i].Lessons.Count;
            if (lessonIndex < start) return i + 1;
        }
        // An index past the last lesson counts as the last unit, and a level with no units still
        // reports unit 1.
        return Math.Max(1, Units.Count);
    }

    /// <summary>
    /// Same flat index as UnitOfLesson, but an index past the end gives null instead of clamping.
    /// </summary>
    public LessonDef? Lesson(int lessonIndex)
    {
        int idx = lessonIndex;
        foreach (var u in Units)
        {
            if (idx < u.Lessons.Count) return u.Lessons[idx];
            idx -= u.Lessons.Count;
        }
        return null;
    }
}

/// <summary>
/// One class's curriculum: several levels (difficulty), each one a separate
/// series of units and lessons.
/// </summary>
public sealed class ClassDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Blurb { get; set; } = "";
    public bool Core { get; set; }
    public List<LevelDef> Levels { get; set; } = new();
    public List<UnitDef> Units { get; set; } = new();

    /// <summary>
    /// A class counts as authored only if some level holds at least one lesson; the top-level Units
    /// list plays no part here.
    /// </summary>
    public bool Authored => Levels.Any(l => l.LessonCount > 0);

    /// <summary>Levels that actually contain lessons, ascending.</summary>
    public IEnumerable<int> AvailableLevels =>
        Levels.Where(l => l.LessonCount > 0).Select(l => l.Level).OrderBy(l => l);

    /// <summary>The level to teach when the student asks for `wanted` - never a
    /// level that does not exist: fall back to the highest beneath it, then the
    /// lowest present.</summary>
    public int EffectiveLevel(int wanted)
    {
        var avail = AvailableLevels.ToList();
        // With no lessons in any level, the wanted level passes through unchanged even though no
        // series exists for it.
        if (avail.Count == 0) return wanted;
        if (avail.Contains(wanted)) return wanted;
        var below = avail.Where(l => l < wanted).ToList();
        // With levels 1 and 3 present, asking for 2 gives 1 and asking for 0 gives 1; asking for 5
        // gives 3.
        return below.Count > 0 ? below.Max() : avail.Min();
    }

    public LevelDef? Series(int level) => Levels.FirstOrDefault(l => l.Level == level);
    public int LessonCount(int level) => Series(level)?.LessonCount ?? 0;
    /// <summary>
    /// A missing level reads as unit 1, matching the empty-series fallback in LevelDef.
    /// </summary>
    public int UnitOfLesson(int level, int lessonIndex) => Series(level)?.UnitOfLesson(lessonIndex) ?? 1;
    public LessonDef? Lesson(int level, int lessonIndex) => Series(level)?.Lesson(lessonIndex);
}

public sealed class UnitDef
{
    public string Name { get; set; } = "";
    public List<LessonDef> Lessons { get; set; } = new();
}

/// <summary>One lesson. It reads as its pages, or, when it has none, as a single
/// page made of its flat paragraphs.</summary>
public sealed class LessonDef
{
    public string Title { get; set; } = "";
    public List<string> Paragraphs { get; set; } = new();   // concept (flat fallback)
    public string Key { get; set; } = "";
    public string Promo { get; set; } = "";
    /// <summary>The reader's pages.</summary>
    public List<LessonPage> Pages { get; set; } = new();

    /// <summary>
    /// The fallback page shares the lesson's Paragraphs list rather than copying it, so edits
    /// through it reach the lesson.
    /// </summary>
    public IReadOnlyList<LessonPage> ReaderPages()
        => Pages.Count > 0
            ? Pages
            : new[] { new LessonPage { Paragraphs = Paragraphs } };
}

public sealed class LessonPage
{
    public string Heading { get; set; } = "";
    public List<string> Paragraphs { get; set; } = new();
    public string Example { get; set; } = "";
}
