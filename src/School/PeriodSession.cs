using System.Collections.Generic;

namespace WelneLia.Core.School;

/// <summary>
/// A class period a student has begun: the lesson, the questions their
/// skill level chose, and which course step it belongs to.
/// </summary>
/// <param name="Level">The course level this lesson is taught and tested at.</param>
public sealed record PeriodSession(
    int PeriodIndex,
    string ClassId,
    int LessonIndex,
    LessonDef Lesson,
    List<SchoolQuestion> Questions,
    StepKind Kind = StepKind.Lesson,
    CourseStep? Step = null,
    CheckFormat Format = CheckFormat.Quiz,
    int Level = 1);
