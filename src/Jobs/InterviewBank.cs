using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.Jobs;

/// <summary>
/// One reply the player can give. Each is scored 0 to <see cref="InterviewBank.MaxPerAnswer"/> on
/// the three things the interviewer listens for, with the interviewer's reaction as the comment.
/// </summary>
public sealed record InterviewAnswer(string Text, int Professionalism, int Honesty, int Fit, string Comment);

public sealed record InterviewQuestion(string Question, InterviewAnswer[] Answers);

/// <summary>
/// The questions an entry-level employer asks (the same kinds at the grocery, the burger bar,
/// the store, the cafe and the library), and how the answers add up to an offer or a polite no.
/// </summary>
public static class InterviewBank
{
    /// <summary>Questions in one interview, drawn from the pool.</summary>
    public const int QuestionCount = 5;
    /// <summary>The most one answer scores in each of the three categories.</summary>
    public const int MaxPerAnswer = 3;
    /// <summary>The share of all points, as a percentage, needed for an offer.</summary>
    public const int PassPercent = 60;

    /// <summary>Shown before the interview; the first also goes into the invitation message.</summary>
    public static readonly string[] Tips =
    {
        "Be honest about what you have and have not done, and give a real example when you can.",
        "Answer politely and to the point: the interviewer is imagining you in front of their customers.",
        "Show you know what the job involves and that you can turn up when you are scheduled.",
        "If you lack experience, say what you would do and how you would learn.",
    };

    /// <summary>The interview's totals. Max is the sum of the three categories' maxima.</summary>
    public sealed record Result(int Professionalism, int Honesty, int Fit, int Max)
    {
        public int Percent => Max == 0 ? 0 : (Professionalism + Honesty + Fit) * 100 / Max;

        /// <summary>Enough points overall, and at least half the honesty points: polish does not make up for bluffing.</summary>
        public bool Passed => Percent >= PassPercent && Honesty >= Max / 6;
    }

    private static InterviewAnswer A(string text, int professionalism, int honesty, int fit, string comment) =>
        new(text, professionalism, honesty, fit, comment);

    private static readonly InterviewQuestion[] Pool =
    {
        new("Tell me a little about yourself.", new[]
        {
            A("I am a student at Willow Creek High. I keep my homework up to date and I help out at home, so I am used to getting things done on time.", 3, 3, 3, "A short, true answer linked to the job. Good."),
            A("I am a hard worker, a fast learner and a natural leader, and I have never once been late for anything.", 2, 0, 1, "It sounds rehearsed, and nobody believes 'never once'."),
            A("Not much to say really. I just need some money.", 0, 3, 0, "Honest, but it tells them nothing about why they should hire you."),
            A("I like gaming and hanging out with my friends.", 1, 3, 1, "Friendly, but say something that matters for the job."),
        }),
        new("Have you had a job before?", new[]
        {
            A("Not a paid one yet. I have babysat for neighbours and helped at a school fundraiser, where I handled the cash box.", 3, 3, 3, "Honest, with a real example of responsibility."),
            A("Yes, I managed a team at a big store last summer.", 2, 0, 1, "Employers check references. An invented job ends the interview."),
            A("No.", 1, 3, 0, "True, but add what you have done instead."),
            A("No, but how hard can it be?", 0, 2, 0, "That sounds as if you would not take the work seriously."),
        }),
        new("A customer is upset about something that is not your fault. What do you do?", new[]
        {
            A("Stay calm, listen, apologise for the trouble and fix it or get my supervisor if I cannot.", 3, 3, 3, "Exactly what they want to hear."),
            A("Tell them it was not me and that they should complain to someone else.", 1, 2, 0, "True, perhaps, but the customer is still upset."),
            A("Give them whatever they want for free so they go away.", 1, 2, 1, "Kind, but you cannot give the store's money away."),
            A("I have never had a problem with a customer, everybody likes me.", 1, 0, 1, "That does not answer the question."),
        }),
        new("When are you available to work?", new[]
        {
            A("Weekday afternoons after school and weekend mornings. I can give you my school timetable so you can plan.", 3, 3, 3, "Clear and realistic. Schedulers love that."),
            A("Any time at all, day or night, including school hours.", 2, 0, 1, "They know you are at school, so this is not believable."),
            A("Whenever I feel like it.", 0, 3, 0, "Shifts only work if people come when they are booked."),
            A("Mostly weekends. Weekdays depend on my homework.", 2, 3, 2, "Honest. Saying exactly when would be even better."),
        }),
        new("Why do you want to work here?", new[]
        {
            A("I come here often, the staff are friendly, and I want to learn how the work is done and earn my own money.", 3, 3, 3, "You know the place and you have a reason. Good."),
            A("It is the best company in the world and I have dreamed of working here all my life.", 2, 0, 1, "Too much praise sounds false."),
            A("It was the first opening I saw.", 1, 3, 0, "Honest, but find one real reason you would like it."),
            A("My parents told me to get a job.", 1, 3, 1, "Fine, but show some interest of your own."),
        }),
        new("What would you do if you saw a coworker taking money from the till?", new[]
        {
            A("Tell my manager privately what I saw, and not spread it around.", 3, 3, 3, "Right: report it to the person in charge, and keep it private."),
            A("Nothing. It is none of my business.", 1, 2, 0, "Staying quiet about theft makes you part of the problem."),
            A("Confront them in front of the customers.", 0, 2, 1, "A public scene helps no one. Go to the manager."),
            A("That would never happen where I work.", 1, 0, 1, "It does happen. They want to know what you would do."),
        }),
        new("What is your biggest weakness?", new[]
        {
            A("I can be shy with new people. I have been working on it by helping out at school events.", 3, 3, 3, "A real weakness and what you are doing about it. Well answered."),
            A("I work too hard and care too much.", 2, 0, 1, "Interviewers hear this every day and it tells them nothing."),
            A("I do not really have any.", 1, 0, 0, "Everybody has one. This sounds as if you are hiding it."),
            A("I am always late.", 0, 3, 0, "Honest, but say how you are fixing it."),
        }),
        new("You will be late for your shift. What do you do?", new[]
        {
            A("Call my manager as soon as I know, say when I will arrive, and make up the time if they need me to.", 3, 3, 3, "Telling them early lets them plan. Good."),
            A("Ask a friend to clock in for me.", 0, 0, 0, "That is time fraud. It gets people fired."),
            A("Just get there as fast as I can and explain then.", 1, 3, 1, "They would rather know before, not after."),
            A("Not go in at all, it is too embarrassing.", 0, 2, 0, "A no-show is much worse than being late."),
        }),
    };

    /// <summary>
    /// The questions for one interview: <see cref="QuestionCount"/> from the pool, each with its
    /// answers shuffled. The same seed always gives the same interview.
    /// </summary>
    public static List<InterviewQuestion> PickFor(int seed)
    {
        var rng = new Random(seed);
        return Pool.OrderBy(_ => rng.Next()).Take(QuestionCount)
            .Select(q => q with { Answers = q.Answers.OrderBy(_ => rng.Next()).ToArray() })
            .ToList();
    }

    /// <summary>Adds up the answers given; each one counts for <see cref="MaxPerAnswer"/> in every category.</summary>
    public static Result Score(IReadOnlyList<InterviewAnswer> answers) => new(
        answers.Sum(a => a.Professionalism), answers.Sum(a => a.Honesty), answers.Sum(a => a.Fit),
        answers.Count * MaxPerAnswer * 3);
}
