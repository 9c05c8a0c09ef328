using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>What a level asks for, in plain words and numbers.</summary>
public static class Difficulty
{
  public const int MinLevel = 1;
  public const int MaxLevel = 3;
  /// <summary>What a series needs out of 100 to move the student up a level.</summary>
  public const double AdvancePercent = 70;

  /// <summary>Name shown to the player for a level (the real subject name lives in ClassDef).</summary>
  public static string LevelName(int level) => $"Level {level}";
  public static string Name(DifficultySetting setting) => setting switch
  {
    DifficultySetting.Easy => "Easy (level 1)",
    DifficultySetting.Medium => "Medium (level 2)",
    DifficultySetting.Hard => "Hard (level 3)",
    _ => "Automatic",
  };

  /// <summary>The level a class should be at right now, before checking that a
  /// series exists for it.</summary>
  static int Wanted(Core.State.SaveModel save, ClassRecord? rec) => save.School.Difficulty switch
  {
    DifficultySetting.Easy => 1,
    DifficultySetting.Medium => 2,
    DifficultySetting.Hard => 3,
    _ => Math.Clamp(rec?.Level ?? 1, MinLevel, MaxLevel),
  };

  /// <summary>The level a class should be at right now, falling back to the
  /// nearest series the subject actually has.</summary>
  public static int LevelFor(Core.State.SaveModel save, string classId)
  {
    var rec = save.School.Classes.FirstOrDefault(c => c.ClassId == classId);
    int wanted = Wanted(save, rec);
    var def = ClassCatalog.Get(classId);
    // Classes missing from the catalog keep the wanted level unchanged.
    return def is null ? wanted : def.EffectiveLevel(wanted);
  }

  /// <summary>Switch a student's live course to the series their level calls for,
  /// parking the unfinished series aside so they can carry on where they left off.</summary>
  public static void Sync(Core.State.SaveModel save, ClassRecord rec)
  {
    var def = ClassCatalog.Get(rec.ClassId);
    // Classes that are not authored never get a series, so ActiveSeries stays 0 for them.
    if (def is null || !def.Authored) return;
    int level = LevelFor(save, rec.ClassId);
    if (rec.ActiveSeries == level) return;
    // The first sync only marks the level. Existing progress stays live and nothing is parked.
    if (rec.ActiveSeries == 0) { rec.ActiveSeries = level; return; }
    Park(rec);
    Load(rec, level);
  }

  /// <summary>File the current series away against its level.</summary>
  static void Park(ClassRecord rec)
  {
    // Only one parked entry is kept per level, so parking again replaces the older one.
    rec.Parked.RemoveAll(p => p.Level == rec.ActiveSeries);
    rec.Parked.Add(new SeriesProgress
    {
      Level = rec.ActiveSeries, LessonsDone = rec.LessonsDone, Scores = rec.Scores,
      ParticipationPoints = rec.ParticipationPoints, ParticipationMax = rec.ParticipationMax,
      StudyBoost = rec.StudyBoost, TestsDone = rec.TestsDone,
    });
  }

  /// <summary>Take out the requested level's progress, or start it fresh.</summary>
  static void Load(ClassRecord rec, int level)
  {
    var p = rec.Parked.FirstOrDefault(s => s.Level == level);
    if (p is null) ResetLive(rec);
    else
    {
      // Once restored, the entry leaves the parked list so it is not restored twice.
      rec.Parked.Remove(p);
      rec.LessonsDone = p.LessonsDone;
      rec.Scores = p.Scores;
      rec.ParticipationPoints = p.ParticipationPoints;
      rec.ParticipationMax = p.ParticipationMax;
      rec.StudyBoost = p.StudyBoost;
      rec.TestsDone = p.TestsDone;
    }
    rec.ActiveSeries = level;
  }

  static void ResetLive(ClassRecord rec)
  {
    rec.LessonsDone = 0;
    // New lists are made here rather than cleared, because the old ones may belong to a parked
    // entry.
    rec.Scores = new List<ScoreEntry>();
    rec.ParticipationPoints = 0;
    rec.ParticipationMax = 0;
    rec.StudyBoost = 0;
    rec.TestsDone = new List<string>();
  }

  /// <summary>A series was finished with its final exam: note the result, repeat the
  /// level if the result is too low and, under automatic levels, move the student up.</summary>
  public static void CompleteSeries(Core.State.SaveModel save, ClassRecord rec)
  {
    // The overall percent for the series is read before any reset, so it holds this series'
    // scores.
    int level = rec.ActiveSeries > 0 ? rec.ActiveSeries : LevelFor(save, rec.ClassId);
    double percent = Grading.Percent(rec) ?? 0;
    rec.Results.Add(new SeriesResult { Level = level, Percent = percent, Day = save.Days });
    string name = SchoolService.ClassName(rec.ClassId);
    var def = ClassCatalog.Get(rec.ClassId);

    // Below 70% the same level is repeated with its progress cleared. The level is not raised,
    // even in automatic mode.
    if (percent < AdvancePercent)
    {
      ResetLive(rec);
      NotificationCenter.Post(save, NotificationKind.School, $"{name}: try level {level} again",
        $"You finished {name} ({LevelName(level)}) with {percent:0}%. You need {AdvancePercent:0}% to move " +
        "up, so you will go through it again with fresh questions. The strategies lessons can help, and " +
        "so can How to Revise and Revision Master in the TELNELIN app (T-A-T-E: Test, Apply, Test, Exit).");
      return;
    }

    // Takes the first listed level above the current one. Zero means there is none, which assumes
    // levels are positive and sorted.
    int next = def is null ? 0 : def.AvailableLevels.FirstOrDefault(l => l > level);
    // Only moves up in automatic mode, and only when the series level is still the record's level.
    // Fixed settings and fallback levels never raise it.
    if (save.School.Difficulty == DifficultySetting.Auto && level == rec.Level && next > 0)
    {
      // The live progress is not switched here. The next Sync parks this series and loads the new
      // level.
      rec.Level = next;
      NotificationCenter.Post(save, NotificationKind.School, $"{name}: moving up to level {next}",
        $"You finished {name} ({LevelName(level)}) with {percent:0}%. Your next lessons are at level {next}.");
    }
    else
      NotificationCenter.Post(save, NotificationKind.School, $"{name}: series finished",
        $"You finished {name} ({LevelName(level)}) with {percent:0}%.");
  }

  // ---- question selection ----

  /// <summary>A level's own questions, falling back to the shared set and then to
  /// whatever the subject has.</summary>
  static IReadOnlyList<SchoolQuestion> ForLevel(string classId, int level)
  {
    var all = ClassCatalog.Questions(classId);
    var own = all.Where(q => q.Level == level).ToList();
    // When a level has its own questions, the shared level-0 questions are not added.
    if (own.Count > 0) return own;
    var shared = all.Where(q => q.Level == 0).ToList();
    if (shared.Count > 0) return shared;
    int near = ClassCatalog.Get(classId)?.EffectiveLevel(level) ?? level;
    var nearest = all.Where(q => q.Level == near).ToList();
    return nearest.Count > 0 ? nearest : all;
  }

  /// <summary>Everything a level's questions cover so far: the lesson's own questions
  /// first, then those of earlier lessons, then questions tied to no lesson from units
  /// up to the lesson's unit, each group shuffled. Pass lesson = -1 to get only the
  /// questions tied to no lesson, from any unit. With includeUntaught the remaining
  /// questions follow, in lesson order.</summary>
  public static List<SchoolQuestion> Covered(string classId, int level, int lesson, Random rng, bool includeUntaught = false)
  {
    var pool = ForLevel(classId, level);
    // The lambda is lazy, so each group is shuffled once by the ToList below. Order depends on
    // rng.
    Func<IEnumerable<SchoolQuestion>, IEnumerable<SchoolQuestion>> shuffled = q => q.OrderBy(_ => rng.Next());
    var now = shuffled(pool.Where(q => lesson >= 0 && q.Lesson == lesson));
    var previous = shuffled(pool.Where(q => q.Lesson >= 0 && q.Lesson < lesson));
    // With lesson -1 the unit limit is int.MaxValue and both lesson groups are empty, so only
    // questions tied to no lesson come back.
    int unit = lesson >= 0 ? (ClassCatalog.Get(classId)?.UnitOfLesson(level, lesson) ?? 1) : int.MaxValue;
    var scattered = shuffled(pool.Where(q => q.Lesson < 0 && q.Unit <= unit));
    var result = now.Concat(previous).Concat(scattered).ToList();
    if (includeUntaught)
      result.AddRange(pool.Where(q => !result.Contains(q))
        .OrderBy(q => q.Lesson < 0 ? int.MaxValue : q.Lesson).ThenBy(_ => rng.Next()));
    return result;
  }

  /// <summary>Questions for one lesson that mostly cover that level's topic.</summary>
  public static List<SchoolQuestion> Pick(string classId, int level, int lesson, int count, Random rng) =>
    Covered(classId, level, lesson, rng, true).Take(count).ToList();

  /// <summary>Pick questions from an explicit set of units, used by tests and finals.</summary>
  public static List<SchoolQuestion> PickFromUnits(string classId, int[] units, int level, int count, Random rng)
  {
    var q = ForLevel(classId, level);
    // Wanted units come first and other units only fill any shortfall. The result can be shorter
    // than count if the pool is small.
    var wanted = q.Where(x => units.Contains(x.Unit));
    var others = q.Where(x => !units.Contains(x.Unit));
    return wanted.OrderBy(_ => rng.Next()).ToList()
      .Concat(others.OrderBy(_ => rng.Next()))
      .Take(count).ToList();
  }
}
