using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>Weighted grading, letters, points out of 4 and GPA.</summary>
public static class Grading
{
  public const double HomeworkWeight = 0.25;
  public const double QuizWeight = 0.20;
  public const double TestWeight = 0.40;
  public const double ParticipationWeight = 0.15;
  /// <summary>Overall percent a class needs to pass.</summary>
  public const double PassPercent = 60;
  /// <summary>GPA needed to pass.</summary>
  public const double PassGpa = 2;

  /// <summary>
  /// Participation is not a ScoreKind here. Every kind except homework and quiz is weighted as a
  /// test.
  /// </summary>
  public static double Weight(ScoreKind kind) => kind switch
  {
    ScoreKind.Homework => HomeworkWeight,
    ScoreKind.Quiz => QuizWeight,
    _ => TestWeight,
  };

  /// <summary>Average percent of one category, or null if none recorded yet.</summary>
  public static double? CategoryPercent(ClassRecord r, ScoreKind kind)
  {
    var xs = r.Scores.Where(s => s.Kind == kind).ToList();
    return xs.Count == 0 ? null : xs.Average(s => s.Percent);
  }

  /// <summary>Participation percentage from earned/possible points.</summary>
  public static double? ParticipationPercent(ClassRecord r) =>
    r.ParticipationMax <= 0 ? null : Math.Clamp(100.0 * r.ParticipationPoints / r.ParticipationMax, 0, 100);

  /// <summary>Overall percent using the syllabus weights. Null if nothing recorded.</summary>
  public static double? Percent(ClassRecord r)
  {
    double sum = 0, w = 0;
    foreach (ScoreKind k in new[] { ScoreKind.Homework, ScoreKind.Quiz, ScoreKind.Test })
    {
      var p = CategoryPercent(r, k);
      if (p.HasValue) { sum += p.Value * Weight(k); w += Weight(k); }
    }
    var part = ParticipationPercent(r);
    if (part.HasValue) { sum += part.Value * ParticipationWeight; w += ParticipationWeight; }
    // The result is divided by the weights actually present. With only homework at 80 and tests at
    // 60 it gives (20 + 24) / 0.65 ≈ 67.7, not a figure out of the full 1.0.
    return w <= 0 ? null : sum / w;
  }

  /// <summary>Letter grade for a percent.</summary>
  public static string Letter(double percent) => HomeworkQuizBank.LetterFor(percent);

  /// <summary>Points out of 4 from a percent.</summary>
  public static double Points(double percent) => percent >= 80 ? 4 : percent >= 70 ? 3 : percent >= PassPercent ? 2 : percent >= 50 ? 1 : 0;

  /// <summary>Overall class percent = average over classes that have scores.</summary>
  public static double? Overall(SchoolState s)
  {
    var xs = s.Classes.Select(Percent).Where(p => p.HasValue).Select(p => p!.Value).ToList();
    return xs.Count == 0 ? null : xs.Average();
  }

  /// <summary>GPA average of letter points (2.0 needed to pass).</summary>
  public static double? CurrentGpa(SchoolState s)
  {
    var ps = s.Classes.Select(Percent).Where(p => p.HasValue).Select(p => Points(p!.Value)).ToList();
    return ps.Count == 0 ? null : ps.Average();
  }

  /// <summary>GPA of one term's grades, one per class that finished that term.</summary>
  public static double? TermGpa(SchoolState s, int term)
  {
    var ps = s.Transcript.Where(t => t.Term == term).Select(t => t.Points).ToList();
    return ps.Count == 0 ? null : ps.Average();
  }

  /// <summary>What graduation counts: the average over every finished term.</summary>
  public static double CumulativeGpa(SchoolState s) =>
    s.Transcript.Count > 0 ? s.Transcript.Average(t => t.Points) : CurrentGpa(s) ?? 0;

  /// <summary>
  /// The invariant culture keeps the decimal point a dot in every locale, so 2.5 shows as "2.50".
  /// </summary>
  public static string GpaText(double? gpa) => gpa is null ? "-" : gpa.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}
