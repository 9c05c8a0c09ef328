using WelneLia.Core.Quests;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>School work you do at home: tests, homework, studying.</summary>
public static class Coursework
{
  public const int UnitTestQuestions = 8;
  public const int FinalQuestions = 12;
  public const int HomeworkQuestions = 4;
  /// <summary>Extra study boost points each study session is worth.</summary>
  public const double StudyPointsPerSession = 4.0;
  public const double MaxStudyBoost = 15.0;
  /// <summary>How long a study session takes, in minutes.</summary>
  public const int StudyMinutes = 45;

  /// <summary>The course-map steps below the graduation track: each class's own
  /// lessons, a unit test after every fourth lesson and the final exam after the last.</summary>
  public static IReadOnlyList<CourseStep> Sequence(ClassDef def, int level)
  {
    // Builds the whole series fresh on every call. Lessons are 0-based, so with 10 lessons a unit
    // test follows lessons 4 and 8 and the final follows lesson 10.
    var list = new List<CourseStep>();
    int lessons = def.LessonCount(level);
    for (int i = 0; i < lessons; i++)
    {
      list.Add(new CourseStep(StepKind.Lesson, i, "", $"Lesson {i + 1}", Array.Empty<int>(), 3));
      bool last = i + 1 == lessons;
      // The last lesson gets the final instead of a unit test even when its number is a multiple
      // of four. Every unit test uses the same key "u1", so after the first is done the later ones
      // are skipped.
      if (last) list.Add(new CourseStep(StepKind.Test, -1, "final", "Final exam", new[] { 1, 2 }, FinalQuestions));
      else if ((i + 1) % 4 == 0) list.Add(new CourseStep(StepKind.Test, -1, "u1", "Unit 1 test", new[] { 1 }, UnitTestQuestions));
    }
    return list;
  }

  /// <summary>The class level this player's own course series is at.</summary>
  public static int SeriesLevel(ClassRecord rec, ClassDef def)
  {
    // A live series level wins over the record's own level, so a switched series keeps its level
    // until it is changed again.
    if (rec.ActiveSeries > 0) return rec.ActiveSeries;
    return def.EffectiveLevel(rec.Level);
  }

  /// <summary>What comes next in a student's course:
  /// lesson 1 ... lesson 4, Unit 1 test, lesson 5 ..., the final exam after the last lesson.
  /// Once everything is done, a review of the last lesson comes up.
  /// Homework is not a step here.</summary>
  public static CourseStep NextStep(ClassRecord rec, ClassDef def)
  {
    // Lessons are done in order, so a lesson counts as open once its index reaches LessonsDone.
    // Tests are checked by key instead.
    int level = SeriesLevel(rec, def);
    foreach (var step in Sequence(def, level))
      if (step.Kind == StepKind.Lesson ? step.LessonIndex >= rec.LessonsDone : !rec.TestsDone.Contains(step.TestKey))
        return step;
    // With no lessons the review points at lesson 0 rather than -1.
    return new CourseStep(StepKind.Review, Math.Max(0, def.LessonCount(level) - 1), "", "Review",
      Array.Empty<int>(), 3);
  }

  /// <summary>Whether the current course series is finished (every lesson and test done).</summary>
  public static bool CourseFinished(ClassRecord rec, ClassDef def) => NextStep(rec, def).Kind == StepKind.Review;

  /// <summary>Pick questions from a set of units, mostly those units. Used by the
  /// tests and the final exam, which cover earlier units as well.</summary>
  public static List<SchoolQuestion> PickFromUnits(string classId, int[] units, int count, Random rng, int level = default)
    => Difficulty.PickFromUnits(classId, units, level, count, rng);

  // ---- mood works against the player here, too ----
  /// <summary>How well the player can work right now, from 0.8 (miserable)
  /// to 1.0 (fully rested, fed and happy).</summary>
  public static double NeedsFactor(SaveModel save) => 0.8 + 0.2 * NeedsSystem.PerformanceMultiplier(save);

  /// <summary>A score scaled by how well the player can work, plus any study boost
  /// and strategy points, kept between 0 and 100.</summary>
  public static double Effective(SaveModel save, double raw, ScoreKind kind, string classId, double studyBoost = 0)
    => Math.Clamp(raw * NeedsFactor(save) + studyBoost + StrategyBoosts.Points(save, kind, classId),
      0, 100);

  // ---- homework ----
  public static int NextSchoolDay(int day)
  {
    // Starts from tomorrow, so homework is never due on the day it is set. If no weekday counts as
    // a school day this loop never ends.
    int d = day + 1;
    while (!Timetable.IsSchoolDay(d % 7)) d++;
    return d;
  }

  public static Assignment? AssignHomework(SaveModel save, string classId, int lessonIndex)
  {
    var sch = save.School;
    var rec = SchoolService.Record(save, classId);
    // Uses the live series level when there is one, so the homework matches the series being
    // taught.
    int level = rec?.ActiveSeries > 0 ? rec.ActiveSeries : Difficulty.LevelFor(save, classId);
    // The id holds class, level, series count and lesson. Setting the same lesson twice in one
    // series returns null, and a repeated series gets new ids.
    string id = $"{classId}-{level}-{rec?.Results.Count ?? 0}-{lessonIndex}";
    if (sch.Homework.Any(h => h.Id == id)) return null;           // already assigned
    int today = SchoolService.GameDay(save);
    var a = new Assignment
    {
      Id = id, ClassId = classId, LessonIndex = lessonIndex, Level = level,
      AssignedDay = today, DueDay = NextSchoolDay(today),
    };
    sch.Homework.Add(a);
    while (sch.Homework.Count > 80) sch.Homework.RemoveAt(0);
    return a;
  }

  public static IReadOnlyList<Assignment> Pending(SaveModel save) =>
    save.School.Homework.Where(h => h.Status == AssignmentStatus.Pending).OrderBy(h => h.DueDay).ToList();

  /// <summary>
  /// Handing in on the due day itself is not late.
  /// </summary>
  public static bool IsLate(SaveModel save, Assignment a) => SchoolService.GameDay(save) > a.DueDay;

  /// <summary>The homework questions for an assignment's lesson, always the same
  /// set for the same assignment.</summary>
  public static List<SchoolQuestion> HomeworkSet(SaveModel save, Assignment a)
  {
    int level = a.Level > 0 ? a.Level : Difficulty.LevelFor(save, a.ClassId);
    // Seeding from the id hash gives the same questions each time the homework is opened. Random's
    // own seed would change between runs.
    return SchoolService.PickQuestions(a.ClassId, level, a.LessonIndex, HomeworkQuestions, new Random(StableHash(a.Id)));
  }

  /// <summary>Returns the final percent (after late penalty). Late = 20% off.</summary>
  public static double SubmitHomework(SaveModel save, Assignment a, double rawPercent)
  {
    bool late = IsLate(save, a);
    // The desk bonus multiplies the clamped score, so a 95 with a 0.1 bonus becomes 104.5 before
    // the late cut and the clamp.
    double p = Effective(save, rawPercent, ScoreKind.Homework, a.ClassId) * (1 + DeskBonus(save));
    // A late 90 becomes 72. This is applied before the final clamp, so 104.5 late gives 83.6.
    if (late) p *= 0.8;
    p = Math.Clamp(p, 0, 100);
    a.Status = AssignmentStatus.Done; a.Percent = p; a.Late = late;
    SchoolService.AddScore(save, a.ClassId, ScoreKind.Homework, $"Homework {a.LessonIndex + 1}" + (late ? " (late)" : ""), p);
    QuestService.Instance.Report("homework_done");
    return p;
  }

  /// <summary>Anything past a day overdue becomes a zero, once.</summary>
  public static void ExpireHomework(SaveModel save)
  {
    int today = SchoolService.GameDay(save);
    // Work is late from DueDay + 1 and missed only from DueDay + 2, which leaves one late day. The
    // ToList snapshot lets the status change while looping, and Missed items are never picked up
    // again.
    foreach (var a in save.School.Homework.Where(h => h.Status == AssignmentStatus.Pending && today > h.DueDay + 1).ToList())
    {
      a.Status = AssignmentStatus.Missed;
      SchoolService.AddScore(save, a.ClassId, ScoreKind.Homework, $"Homework {a.LessonIndex + 1} (missed)", 0);
      NotificationCenter.Post(save, NotificationKind.School, "Missed homework",
        $"You did not hand in your {SchoolService.ClassName(a.ClassId)} homework. It counts as zero.");
    }
  }

  /// <summary>The biggest study-bonus any placed furniture adds (a nice desk etc.).</summary>
  public static double DeskBonus(SaveModel save)
  {
    double best = 0;
    foreach (var p in save.PlacedFurniture)
      try { if (BuildCatalog.Get(p.Kind).Effect?.HomeworkBonus is { } b) best = Math.Max(best, b); }
      catch (KeyNotFoundException) { /* unknown furniture; ignore */ }
    return best;
  }

  // ---- studying ----
  /// <summary>Study ahead of your next test in a class; raises its boost.
  /// Strategies multiply the boost.</summary>
  public static string Study(SaveModel save, string classId)
  {
    var rec = SchoolService.Record(save, classId);
    if (rec is null) return "You are not taking that class.";
    // The gain shrinks with poor needs. At multipliers of 1 and 1, four sessions reach the
    // 15-point cap, not 16.
    double gain = StudyPointsPerSession * StrategyBoosts.StudyMultiplier(save)
                * WelneLia.Core.State.NeedsSystem.PerformanceMultiplier(save);
    rec.StudyBoost = Math.Min(MaxStudyBoost, rec.StudyBoost + gain);
    save.Hunger = Math.Max(0, save.Hunger - 4);
    save.Sleep = Math.Max(0, save.Sleep - 3);
    QuestService.Instance.Report("studied");
    return $"You studied {SchoolService.ClassName(classId)}. Your next test there gets +{rec.StudyBoost:0} points.";
  }

  /// <summary>Record a finished test (unit test or final exam).</summary>
  public static void FinishTest(SaveModel save, ClassRecord rec, CourseStep step, double rawPercent)
  {
    // The study boost is added after the needs scaling, so it is not reduced by mood. The clamp
    // still caps the sum at 100.
    double p = Effective(save, rawPercent, ScoreKind.Test, rec.ClassId, rec.StudyBoost);
    rec.StudyBoost = 0;                 // studying only counts for one test
    rec.TestsDone.Add(step.TestKey);
    SchoolService.AddScore(save, rec.ClassId, ScoreKind.Test, step.Label, p);
    // "u1" ends term 1 and "final" ends term 2. Other test keys record no term.
    if (step.TestKey is "u1" or "final") RecordTerm(save, rec, step.TestKey == "u1" ? 1 : 2);
    // Runs after the term is recorded, because CompleteSeries may reset the live scores.
    if (step.TestKey == "final") Difficulty.CompleteSeries(save, rec);
    QuestService.Instance.Report("test_taken");
    Graduation.Refresh(save);
  }

  /// <summary>A term is the part of your course that ends with a unit test. The
  /// second term ends with the final exam. Each class's term grade goes on your
  /// transcript; once every class has finished a term, its report card is announced.</summary>
  static void RecordTerm(SaveModel save, ClassRecord rec, int term)
  {
    SchoolState sch = save.School;
    // Each class, term and series count gets only one transcript entry. This series count is read
    // before CompleteSeries adds a new result.
    if (sch.Transcript.Any(t => t.Term == term && t.ClassId == rec.ClassId && t.Series == rec.Results.Count))
      return;
    double percent = Grading.Percent(rec) ?? 0;
    sch.Transcript.Add(new TermResult
    {
      Term = term, Series = rec.Results.Count, ClassId = rec.ClassId,
      Percent = percent, Letter = Grading.Letter(percent), Points = Grading.Points(percent),
    });
    // This is the fewest transcript entries any class has, counting every series.
    sch.TermsCompleted = sch.Classes.Min(c => sch.Transcript.Count(t => t.ClassId == c.ClassId));
    // The report card is posted only when each class has exactly one entry for this term. Once
    // repeated series add a second entry, no later card is posted for that term.
    if (sch.Classes.All(c => sch.Transcript.Any(t => t.Term == term && t.ClassId == c.ClassId))
      && sch.Transcript.Count(t => t.Term == term) == sch.Classes.Count)
    {
      double? gpa = Grading.TermGpa(sch, term);
      NotificationCenter.Post(save, NotificationKind.School, $"Term {term} report card",
        $"All your classes have finished term {term}. Your GPA for the term is {Grading.GpaText(gpa)}. " +
        "See your transcript in the School app.");
    }
  }

  /// <summary>
  /// An unchecked multiply-by-31 string hash that lets overflow wrap. It stays the same across
  /// runs, unlike string.GetHashCode.
  /// </summary>
  static int StableHash(string s) { unchecked { int h = 17; foreach (char c in s) h = h * 31 + c; return h; } }
}
