/*
 * Holds a fixed bank of sixty multiple-choice maths questions and the grade rules used around
 * homework. The questions are arranged as five weekday topics, three templates per topic and four
 * number sets per template. Get reads one question by position. AdvanceGradeOnCompletion,
 * DockGradeOnSkip and LetterFor share the 50/60/70/80 cut-offs, so the grades the first two return
 * always fall inside a known letter band. Each method depends only on its arguments and the static
 * array, which the static initialiser builds before Get can read it.
 */
using System;
using System.Linq;

namespace WelneLia.Core.State;

// Maths quiz bank: 5 weekday topics, 3 question templates per topic,
// 4 number sets per template = 60 multiple-choice questions. Each wrong
// answer is a common misconception (e.g. subtracting the wrong way,
// adding change to the bill, only covering half a VAT/discount).
public static class HomeworkQuizBank
{
    /// <summary>
    /// The weekday index is zero-based (0 to 4) and used as is, but template (1 to 3) and set (1 to
    /// 4) are one-based and each has one subtracted. For example, Get(2, 3, 4) reads Bank[2][2][3],
    /// the laptop VAT question whose answer is B. Any index outside those ranges, including a
    /// template or set of 0, throws IndexOutOfRangeException from the jagged array instead of
    /// returning a fallback.
    /// </summary>
    public static QuizQuestion Get(int weekdayIndex, int template, int set)
        => Bank[weekdayIndex][template - 1][set - 1];

    // Completing homework lifts the grade into the next band.
    public static double AdvanceGradeOnCompletion(double grade)
    {
        // Each return value sits inside the next letter band as LetterFor sees it: 55 is D, 65 is
        // C, 75 is B and 85 is A. So 42 becomes 55 (F to D) and 58 becomes 65 (D to C).
        if (grade < 50) return 55;
        // The bounds are strict less-than tests, so a grade of exactly 50 skips the first line and
        // returns 65, not 55.
        if (grade < 60) return 65;
        if (grade < 70) return 75;
        // Every grade of 70 or above lands on exactly 85, whether it is a B of 72 or an A of 95. A
        // NaN grade also reaches this line, because every less-than test against NaN is false.
        return 85;
    }

    /// <summary>
    /// Mirrors AdvanceGradeOnCompletion downward and checks the top band first, so the first match
    /// wins. A grade of 80 or more drops to 75 (A to B), 70 to 79 drops to 65 (B to C), and 60 to
    /// 69 drops to 55 (C to D).
    /// </summary>
    public static double DockGradeOnSkip(double grade)
    {
        if (grade >= 80) return 75;
        if (grade >= 70) return 65;
        if (grade >= 60) return 55;
        // Every grade below 60 lands on 25, so a D of 55 falls to F. A grade already under 25,
        // such as 10, is moved up to 25. A NaN grade also ends here, since each greater-or-equal
        // test against NaN is false.
        return 25;
    }

    /// <summary>
    /// Maps a grade to a letter using inclusive lower bounds, checked from the top, so 80 is A but
    /// 79.9 is B. No clamping is done: 120 is still A, and negative values and NaN fall through to
    /// F.
    /// </summary>
    public static string LetterFor(double grade)
    {
        if (grade >= 80) return "A";
        if (grade >= 70) return "B";
        if (grade >= 60) return "C";
        // 50 is the lowest cut-off that is not F. The 55 that AdvanceGradeOnCompletion returns for
        // grades under 50 falls inside this D band, as does the 55 that DockGradeOnSkip returns
        // for grades of 60 to 69.
        if (grade >= 50) return "D";
        return "F";
    }

    /// <summary>
    /// Indexed as Bank[weekday][template][set]. The five day arrays come in the order change, time,
    /// discount, saving/budget and data, and each holds exactly three template arrays of exactly
    /// four questions. Each QuizQuestion takes the question text, then four options labelled A to
    /// D, then the letter of the correct option. In the first change question, 50 − 23 = 27, so the
    /// last argument is "B", matching "B) $27". Get depends on this exact shape, so a day or
    /// template added without its full three-by-four set makes lookups into it throw.
    /// </summary>
    private static readonly QuizQuestion[][][] Bank =
    {
        // ---------------- Day 0: CHANGE ----------------
        new[]
        {
            new[]
            {
                new QuizQuestion("You buy snacks that cost $23. You pay with $50. How much change should you get back?", "A) $33", "B) $27", "C) $37", "D) $23", "B"),
                new QuizQuestion("Your lunch costs $67. You hand over $100. What change do you receive?", "A) $43", "B) $67", "C) $33", "D) $23", "C"),
                new QuizQuestion("Groceries come to $148. You pay with $200. How much change is that?", "A) $48", "B) $62", "C) $52", "D) $148", "C"),
                new QuizQuestion("A book costs $312. You pay with $400. What is your change?", "A) $88", "B) $112", "C) $78", "D) $98", "A"),
            },
            new[]
            {
                new QuizQuestion("You have $85. You want chips for $15 AND a cooldrink for $20. Can you afford both?", "A) No, it costs too much", "B) Yes, and you'll have $50 left", "C) Yes, but just barely", "D) No, you're $10 short", "B"),
                new QuizQuestion("You have $60. Lunch costs $45 and juice costs $25. Can you buy both?", "A) Yes, you have $10 left", "B) Yes, exactly enough", "C) No, you're $10 short", "D) No, you're $5 short", "C"),
                new QuizQuestion("You have $120. A book costs $55 and a pen costs $30. Can you afford both?", "A) No, you're $5 short", "B) Yes, and you'll have $35 left", "C) Yes, exactly enough", "D) No, you're $15 short", "B"),
                new QuizQuestion("You have $90. A snack is $50 and water is $45. Can you buy both?", "A) Yes, exactly enough", "B) Yes, with $5 to spare", "C) No, you're $5 short", "D) No, you're $10 short", "C"),
            },
            new[]
            {
                new QuizQuestion("You and your best friend share a pizza that costs $60. Split equally. How much do you each pay?", "A) $20", "B) $25", "C) $30", "D) $60", "C"),
                new QuizQuestion("4 friends go to a restaurant. The total bill is $120. They split it equally. How much each?", "A) $40", "B) $25", "C) $30", "D) $48", "C"),
                new QuizQuestion("3 family members share groceries worth $90 equally. What does each person owe?", "A) $27", "B) $45", "C) $30", "D) $33", "C"),
                new QuizQuestion("You and a friend buy stationery together. Total: $86. Split equally. How much is your share?", "A) $38", "B) $46", "C) $43", "D) $40", "C"),
            },
        },

        // ---------------- Day 1: TIME ----------------
        new[]
        {
            new[]
            {
                new QuizQuestion("The bus leaves at 07:30. The trip takes 25 minutes. What time do you arrive?", "A) 07:45", "B) 07:55", "C) 08:05", "D) 07:25", "B"),
                new QuizQuestion("You catch the bus at 08:00. The journey takes 45 minutes. When do you arrive at school?", "A) 08:30", "B) 08:55", "C) 08:45", "D) 09:00", "C"),
                new QuizQuestion("The taxi leaves at 13:15 and takes 30 minutes. What time do you arrive?", "A) 13:30", "B) 13:55", "C) 13:45", "D) 14:15", "C"),
                new QuizQuestion("You leave at 14:50. The bus ride is 35 minutes long. What time do you get there?", "A) 15:20", "B) 15:35", "C) 15:30", "D) 15:25", "D"),
            },
            new[]
            {
                new QuizQuestion("You left home at 07:20 and arrived at school at 07:50. How long was the trip?", "A) 20 minutes", "B) 40 minutes", "C) 30 minutes", "D) 25 minutes", "C"),
                new QuizQuestion("You left at 08:00 and got there at 08:35. How many minutes did the trip take?", "A) 25 minutes", "B) 45 minutes", "C) 30 minutes", "D) 35 minutes", "D"),
                new QuizQuestion("You left at 13:10 and arrived at 14:00. How long was the journey in minutes?", "A) 40 minutes", "B) 60 minutes", "C) 45 minutes", "D) 50 minutes", "D"),
                new QuizQuestion("You left home at 09:45 and arrived at your destination at 10:15. How long did it take?", "A) 20 minutes", "B) 40 minutes", "C) 30 minutes", "D) 25 minutes", "C"),
            },
            new[]
            {
                new QuizQuestion("You walk at 4 km per hour. The destination is 8 km away. How many hours will it take?", "A) 3 hours", "B) 4 hours", "C) 1 hour", "D) 2 hours", "D"),
                new QuizQuestion("You jog at 5 km per hour. The park is 15 km away. How long will it take?", "A) 2 hours", "B) 5 hours", "C) 3 hours", "D) 4 hours", "C"),
                new QuizQuestion("Walking speed is 3 km/h. You need to walk 9 km to visit your friend. How many hours?", "A) 2 hours", "B) 4 hours", "C) 3 hours", "D) 6 hours", "C"),
                new QuizQuestion("You cycle at 6 km per hour. The mall is 12 km away. How long will the ride take?", "A) 3 hours", "B) 6 hours", "C) 1 hour", "D) 2 hours", "D"),
            },
        },

        // ---------------- Day 2: DISCOUNT ----------------
        new[]
        {
            new[]
            {
                new QuizQuestion("A jacket costs $200. It's 10% off. How much money do you SAVE?", "A) $10", "B) $30", "C) $20", "D) $200", "C"),
                new QuizQuestion("Sneakers cost $300. There's a 20% discount. How much do you save?", "A) $20", "B) $80", "C) $30", "D) $60", "D"),
                new QuizQuestion("A jersey is $500 and it's 50% off. How much is the SAVING?", "A) $50", "B) $150", "C) $250", "D) $500", "C"),
                new QuizQuestion("A cap costs $80 with a 25% sale. How much cheaper is it?", "A) $25", "B) $8", "C) $40", "D) $20", "D"),
            },
            new[]
            {
                new QuizQuestion("Out of 100 learners, 20 got an A. What percentage got an A?", "A) 2%", "B) 80%", "C) 25%", "D) 20%", "D"),
                new QuizQuestion("10 out of 50 learners passed the test. What percentage passed?", "A) 10%", "B) 50%", "C) 20%", "D) 25%", "C"),
                new QuizQuestion("50 out of 200 students chose soccer as their favourite sport. What percentage is that?", "A) 50%", "B) 20%", "C) 10%", "D) 25%", "D"),
                new QuizQuestion("8 out of 40 learners were absent. What percentage were absent?", "A) 8%", "B) 40%", "C) 20%", "D) 25%", "C"),
            },
            new[]
            {
                new QuizQuestion("A lunchbox costs $100 before VAT. With 15% VAT added, what is the total price?", "A) $85", "B) $150", "C) $115", "D) $105", "C"),
                new QuizQuestion("Headphones cost $200 before VAT. What do they cost with 15% VAT added?", "A) $215", "B) $300", "C) $230", "D) $185", "C"),
                new QuizQuestion("A chair is priced at $500 before tax. With 15% VAT, what do you pay?", "A) $515", "B) $750", "C) $600", "D) $575", "D"),
                new QuizQuestion("A laptop costs $1000 before VAT. At 15% VAT, what is the final price?", "A) $1500", "B) $1150", "C) $1015", "D) $1100", "B"),
            },
        },

        // ---------------- Day 3: SAVING / BUDGET ----------------
        new[]
        {
            new[]
            {
                new QuizQuestion("You want to save $200. You save $50 per week. How many weeks will it take?", "A) 2 weeks", "B) 5 weeks", "C) 3 weeks", "D) 4 weeks", "D"),
                new QuizQuestion("Your goal is to save $300. You put away $100 every week. How long until you reach it?", "A) 2 weeks", "B) 4 weeks", "C) 3 weeks", "D) 30 weeks", "C"),
                new QuizQuestion("You want $150 for a new game. You save $30 each week. How many weeks?", "A) 3 weeks", "B) 4 weeks", "C) 6 weeks", "D) 5 weeks", "D"),
                new QuizQuestion("You're saving for a $240 pair of shoes. You save $60 per week. When will you reach your goal?", "A) 3 weeks", "B) 6 weeks", "C) 4 weeks", "D) 5 weeks", "C"),
            },
            new[]
            {
                new QuizQuestion("You put $500 in a savings account at 10% interest per year. How much interest after 1 year?", "A) $100", "B) $5", "C) $50", "D) $150", "C"),
                new QuizQuestion("You save $1000. The bank offers 5% interest per year. What interest do you earn in a year?", "A) $100", "B) $500", "C) $50", "D) $150", "C"),
                new QuizQuestion("$200 is saved at 10% interest per year. What is your interest after 1 year?", "A) $10", "B) $20", "C) $200", "D) $100", "B"),
                new QuizQuestion("You save $800 at 5% annual interest. How much interest do you get after 1 year?", "A) $80", "B) $400", "C) $8", "D) $40", "D"),
            },
            new[]
            {
                new QuizQuestion("Your monthly allowance is $500. You spend 20% on food. How much money is that?", "A) $20", "B) $200", "C) $50", "D) $100", "D"),
                new QuizQuestion("You receive $400 per month. You spend 25% on transport. How much goes to transport?", "A) $25", "B) $40", "C) $100", "D) $200", "C"),
                new QuizQuestion("Monthly allowance is $600. Half (50%) goes on food. How much is spent on food?", "A) $50", "B) $600", "C) $150", "D) $300", "D"),
                new QuizQuestion("You earn $1000 per month. You put 10% into savings. How many dollars is that?", "A) $10", "B) $1000", "C) $100", "D) $50", "C"),
            },
        },

        // ---------------- Day 4: DATA ----------------
        new[]
        {
            new[]
            {
                new QuizQuestion("Your test scores this week were 60, 70, and 80. What is your average score?", "A) 80", "B) 65", "C) 75", "D) 70", "D"),
                new QuizQuestion("Four quiz results: 50, 60, 70, 80. What is the average?", "A) 70", "B) 80", "C) 65", "D) 60", "C"),
                new QuizQuestion("Three friends scored 40, 60, and 80 in a game. What is the average score?", "A) 80", "B) 50", "C) 55", "D) 60", "D"),
                new QuizQuestion("Your English marks were 75, 85, and 95. What is the average?", "A) 80", "B) 95", "C) 85", "D) 75", "C"),
            },
            new[]
            {
                new QuizQuestion("Items sold: Mon=15, Tue=22, Wed=18, Thu=30, Fri=27. On which day were the MOST items sold?", "A) Tuesday", "B) Friday", "C) Wednesday", "D) Thursday", "D"),
                new QuizQuestion("TV hours: Mon=2, Tue=1, Wed=3, Thu=4, Fri=2. On which day was the LEAST TV watched?", "A) Monday", "B) Friday", "C) Tuesday", "D) Wednesday", "C"),
                new QuizQuestion("Rainfall (mm): Mon=5, Tue=12, Wed=0, Thu=8, Fri=3. What was the TOTAL rainfall?", "A) 24 mm", "B) 30 mm", "C) 28 mm", "D) 20 mm", "C"),
                new QuizQuestion("Goals: Sipho=4, Thabo=7, Lebo=3, Keanu=9, Mpho=2. How many MORE goals did Keanu score than Sipho?", "A) 4", "B) 6", "C) 3", "D) 5", "D"),
            },
            new[]
            {
                new QuizQuestion("The highest temperature this week was 35C and the lowest was 18C. What is the range?", "A) 53", "B) 18", "C) 15", "D) 17", "D"),
                new QuizQuestion("Temperatures ranged from a high of 28C to a low of 10C. What is the range?", "A) 28", "B) 20", "C) 18", "D) 38", "C"),
                new QuizQuestion("This week's top temperature was 40C and the coolest night was 25C. What is the temperature range?", "A) 65", "B) 20", "C) 10", "D) 15", "D"),
                new QuizQuestion("Prices at the market ranged from $5 (cheapest) to $22 (most expensive). What is the price range?", "A) $22", "B) $27", "C) $12", "D) $17", "D"),
            },
        },
    };
}
