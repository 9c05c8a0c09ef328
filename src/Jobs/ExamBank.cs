/*
 * Decides which certificate a job and career level requires, records which certificates a JobState
 * holds, builds a repeatable randomized multiple-choice exam for that certificate, and scores the
 * result. Questions calls Required to pick a certificate, switches on that certificate to build
 * one six-question pool through Q, then shuffles the pool and keeps the first QuestionCount. One
 * seeded Random flows through every option shuffle and the final pick, so the same job, level and
 * seed always give the same exam. Has and Grant share one storage split: two base certificates are
 * boolean flags on JobState, and every other certificate goes into its Certificates collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.Jobs;

/// <summary>
/// Certificate levels for employee career progression.
///
/// Level 2 "qualified" uses the single base certificate for that job. Levels 3 and 4
/// are promotions with stronger exams.
/// </summary>
public static class ExamBank
{
    /// <summary>
    /// Every pool below holds six questions, so an exam takes five and leaves one out. If a pool
    /// ever had fewer than five, Take would return all of them without error, and callers that pass
    /// this constant as the total to Passed would then score against the wrong count.
    /// </summary>
    public const int QuestionCount = 5;
    /// <summary>
    /// Passed compares with &gt;=, so exactly 80% passes. On a five-question exam 4/5 = 0.8 passes
    /// and 3/5 = 0.6 fails. 4.0/5.0 rounds to the same double as the literal 0.80, so the boundary
    /// case is not lost to rounding.
    /// </summary>
    public const double PassShare = 0.80;

    // Base certificates plus promotion-only ones.
    public const string FoodHandler = "Food handler card";
    /// <summary>
    /// These strings are both the certificate ids and their display text. Required, Questions, Has
    /// and Grant all match on the exact text. Changing one means any entry already stored in
    /// Certificates under the old text stops matching.
    /// </summary>
    public const string WorkplaceBasics = "Workplace basics certificate";
    /// <summary>
    /// From here down to Espresso, the certificates are stored only in JobState.Certificates.
    /// FoodHandler and WorkplaceBasics go into dedicated flags instead.
    /// </summary>
    public const string CashAudit = "Cash register audit";
    public const string FoodManager = "Food safety manager certificate";
    public const string Inventory = "Inventory and loss prevention certificate";
    public const string Records = "Records and privacy certificate";
    /// <summary>
    /// This is the only certificate that is not tied to a specific job; Required returns it for
    /// level 4 whatever the job id is.
    /// </summary>
    public const string ShiftManagement = "Shift management certificate";
    public const string Espresso = "Barista skills certificate";

    /// <summary>
    /// Returns the certificate id needed to reach a career level at a job.
    /// targetLevel: 2 = qualified, 3 = senior, 4 = lead/manager.
    /// </summary>
    public static string Required(string jobId, int targetLevel)
    {
        // Arms are tested top to bottom, so job-specific arms win over the level-4 arm, and the
        // final discard arm catches everything else. For example, ("barista", 3) gives Espresso
        // and ("grocery", 4) falls through to ShiftManagement. An unknown job such as "mechanic"
        // at level 2 or 3 gets WorkplaceBasics, and so does any level other than 2, 3 or 4, such
        // as 1 or 5, even for "grocery". Matching is case-sensitive, so "Grocery" is treated as an
        // unknown job. A null jobId matches only the discard arms.
        return jobId switch
        {
            // Grocery: food handler -> cash audit cert
            "grocery" when targetLevel == 2 => FoodHandler,
            "grocery" when targetLevel == 3 => CashAudit,

            // Fast Food: food handler -> food manager cert
            "fastfood" when targetLevel == 2 => FoodHandler,
            "fastfood" when targetLevel == 3 => FoodManager,

            // Barista: food handler -> espresso cert
            "barista" when targetLevel == 2 => FoodHandler,
            "barista" when targetLevel == 3 => Espresso,

            // Retail: workplace certificate -> inventory cert
            "retail" when targetLevel == 2 => WorkplaceBasics,
            "retail" when targetLevel == 3 => Inventory,

            // Library: workplace certificate -> records cert
            "library" when targetLevel == 2 => WorkplaceBasics,
            "library" when targetLevel == 3 => Records,

            // Any job's level 4 is the management cert
            _ when targetLevel == 4 => ShiftManagement,

            _ => WorkplaceBasics
        };
    }

    /// <summary>The certificate required to be Qualified.</summary>
    public static string CertificateFor(string jobId)
    {
        // Because level 2 is used, an unrecognized job id gets WorkplaceBasics rather than an
        // error.
        return Required(jobId, 2);
    }

    /// <summary>Does the player already hold this certificate?</summary>
    public static bool Has(JobState s, string certificate)
    {
        // The two base certificates are read only from their flags. A FoodHandler string sitting
        // in Certificates would not count, and a set flag counts even if the collection is empty.
        // Grant writes to the same place this method reads, so the two must change together.
        return certificate switch
        {
            FoodHandler => s.FoodHandlerCard,
            WorkplaceBasics => s.WorkplaceBasics,
            _ => s.Certificates.Contains(certificate)
        };
    }

    /// <summary>Award a certificate to the player.</summary>
    public static void Grant(JobState s, string certificate)
    {
        // This mirrors the split in Has. Granting a base certificate twice just sets its flag
        // again, while the handling of a repeated promotion certificate depends on the
        // Certificates collection itself.
        if (certificate == FoodHandler) s.FoodHandlerCard = true;
        else if (certificate == WorkplaceBasics) s.WorkplaceBasics = true;
        else s.Certificates.Add(certificate);
    }

    // A helper that turns a prompt, correct answer and wrong answers into a shuffled quiz task.
    private static ChoiceTask Q(string prompt, string correct, string[] wrong, string lesson, Random rng)
    {
        // The correct answer is added in front of the wrong ones, and then every option gets a
        // random sort key from the shared rng. With three wrong answers that uses four draws per
        // question. So adding, removing or reordering any question, or any option, changes every
        // later shuffle for the same seed.
        string[] options = wrong.Prepend(correct).OrderBy(_ => rng.Next()).ToArray();
        // The answer index is looked up after the shuffle, by the first position whose text equals
        // the correct answer. The correct text must therefore differ from every wrong answer, or
        // the index could point at a wrong option. Every exam question gets the same TimeLimit of
        // 40 through the object initializer.
        return new ChoiceTask("Exam question", prompt, options, Array.IndexOf(options, correct), lesson) { TimeLimit = 40 };
    }

    /// <summary>Picks the qualifying exam questions for a job in a given shuffle.</summary>
    public static List<ChoiceTask> Questions(string jobId, int seed)
    {
        // Level 2 is the qualifying exam, so this overload gives the same result as
        // Questions(jobId, 2, seed).
        return Questions(jobId, 2, seed);
    }

    /// <summary>Picks exam questions for a specific job and career level.</summary>
    public static List<ChoiceTask> Questions(string jobId, int targetLevel, int seed)
    {
        // This single Random is passed into the pool builder and then reused for the final pick.
        // The option order and the selected questions therefore both follow from the one seed.
        var rng = new Random(seed);

        // The switch is on the certificate, not the job, so jobs that share a certificate share a
        // pool. grocery, fastfood and barista at level 2 all get FoodQuestions. retail and library
        // at level 2, plus every unknown job or level that Required maps to WorkplaceBasics, reach
        // the default arm. Only the chosen pool is built, so only its questions draw from rng
        // before the final shuffle.
        List<ChoiceTask> pool = Required(jobId, targetLevel) switch
        {
            FoodHandler => FoodQuestions(rng),
            CashAudit => CashQuestions(rng),
            FoodManager => FoodManagerQuestions(rng),
            Inventory => InventoryQuestions(rng),
            Records => RecordsQuestions(rng),
            Espresso => EspressoQuestions(rng),
            ShiftManagement => ManagementQuestions(rng),
            _ => WorkplaceQuestions(rng)
        };

        // Each question gets a fresh random key, the pool is sorted by key, and the first five are
        // kept. For example, with six questions, whichever one gets the largest key is left out of
        // the exam.
        return pool.OrderBy(_ => rng.Next()).Take(QuestionCount).ToList();
    }

    // ----- Level 2 question pools: qualified for a single job -----

    private static List<ChoiceTask> FoodQuestions(Random rng)
    {
        // Each Q call shuffles its options as it is built, so the order of entries here is part of
        // what a given seed produces.
        var bank = new List<ChoiceTask>
        {
            Q("How long should you wash your hands with soap before handling food?",
              "At least 20 seconds", new[] { "2 seconds", "5 seconds", "Only if they look dirty" },
              "Wash for 20 seconds, and after the bathroom, touching your face or handling raw meat.", rng),
            Q("What is the 'danger zone' for food temperature?",
              "40°F to 140°F (4°C to 60°C)", new[] { "Below 0°F", "Above 200°F", "70°F to 90°F only" },
              "Bacteria grow fastest between 40°F and 140°F, so keep food cold or hot.", rng),
            Q("A customer says they have a peanut allergy. What do you do?",
              "Tell your manager and check the ingredients before serving", new[] { "Say it is probably fine", "Remove the nuts and serve it", "Ignore it, allergies are rare" },
              "Allergens can be life-threatening. Never guess.", rng),
            Q("You dropped a clean knife on the floor. What next?",
              "Wash, rinse and sanitise it before using it again", new[] { "Wipe it on your apron", "Use it, the floor is clean", "Rinse it with cold water" },
              "Anything that touches the floor must be cleaned and sanitised.", rng),
            Q("How should raw chicken and salad be stored?",
              "Raw chicken below and away from ready-to-eat food", new[] { "Chicken above the salad", "Together in one box", "On the counter" },
              "Raw meat goes on the lowest shelf so it cannot drip onto food that is eaten raw.", rng),
            Q("When should you stay home from a food job?",
              "When you have vomiting or diarrhoea", new[] { "Never, the show must go on", "Only if you have a fever over 104°F", "Only on weekends" },
              "Sick workers can spread illness through food, so staying home protects customers.", rng)
        };
        // A new list is built on every call, so Questions can reorder and trim it without
        // affecting later exams.
        return bank;
    }

    /// <summary>
    /// This pool serves retail and library at level 2, and it is also the fallback for any job or
    /// level that Required does not map to a specific certificate.
    /// </summary>
    private static List<ChoiceTask> WorkplaceQuestions(Random rng)
    {
        // Like every pool, it has six questions, one more than QuestionCount, so each exam from it
        // drops one at random.
        var bank = new List<ChoiceTask>
        {
            Q("You are going to be late. What is the best thing to do?",
              "Tell your manager as early as you can", new[] { "Say nothing and rush", "Ask a friend to clock in for you", "Do not go in" },
              "Telling someone early lets them plan around you.", rng),
            Q("A customer is angry about something that is not your fault. What do you do?",
              "Listen calmly, apologise for the problem and get help if needed", new[] { "Argue back", "Walk away", "Blame a coworker" },
              "Customers want to feel heard and see a solution.", rng),
            Q("You see a spill on the floor. What do you do?",
              "Put out a warning sign and clean it up, or tell someone who will", new[] { "Walk around it", "Wait for someone else", "Ignore it, it will dry" },
              "A spill is a slip hazard, and keeping people safe is everyone's job.", rng),
            Q("What should you do with a customer's personal information?",
              "Keep it private and use it only for the job", new[] { "Post it online", "Share it with friends", "Write it on a sticky note on the counter" },
              "Privacy is part of trust. Only use it for what the customer asked for.", rng),
            Q("A coworker asks you to swap shifts without telling the manager. What do you do?",
              "Ask the manager to approve the swap first", new[] { "Just swap and hope", "Refuse and tell the others", "Swap but do not turn up" },
              "Shift changes need approval so the schedule stays covered.", rng),
            Q("What is a good reason to ask a question at work?",
              "You are not sure how to do a task safely or correctly", new[] { "Never, it looks weak", "Only to avoid work", "Only once a month" },
              "Asking early prevents mistakes. Good employees ask.", rng)
        };
        return bank;
    }

    /// <summary>
    /// This pool is reached only through CashAudit, which Required returns for grocery at level 3.
    /// </summary>
    private static List<ChoiceTask> CashQuestions(Random rng)
    {
        // The first question's shortage follows from its own numbers: 320 - 314 = 6. The change
        // question also adds up: $20 - $6.50 = $13.50, which is why handing over $14 is listed as
        // a wrong option.
        var bank = new List<ChoiceTask>
        {
            Q("The till should hold $320 but counts $314. What is the first thing to do?",
              "Recount carefully, then report the $6 shortage to your supervisor", new[] { "Add $6 from your wallet", "Say nothing", "Take $6 from tomorrow's float" },
              "A cash audit compares what the register says with what is in the drawer. Differences are recorded and reported, never hidden.", rng),
            Q("When should a large bill be put in the safe or drop box?",
              "When the drawer builds up above the limit, so less cash sits in the till", new[] { "Never", "At the end of the year", "Only when asked by a customer" },
              "Pulling extra cash during the shift reduces the loss if there is a robbery or mistake.", rng),
            Q("A customer hands you a $20 for a $6.50 purchase. What is the right way to give change?",
              "Say the total, count up from $6.50 to $20 and keep the $20 on the till until the change is given", new[] { "Put the $20 in the drawer at once", "Hand over $14", "Guess the change quickly" },
              "Keep the customer's bill visible until the change is counted, so there is no argument about what they paid with.", rng),
            Q("Two cashiers share one drawer. Why is that discouraged?",
              "You cannot tell who made a counting mistake", new[] { "It is faster", "Cash does not count", "The law forbids it" },
              "One cashier per drawer keeps an audit trail.", rng),
            Q("What does a 'void' on a sale mean?",
              "A transaction is cancelled, and it needs a supervisor's approval and a reason", new[] { "A free item", "A discount code", "A tip" },
              "Voids are a common way for theft to hide, so they are checked.", rng),
            Q("A bill looks counterfeit. What should you do?",
              "Follow store policy: do not accuse, ask a supervisor, and do not return it to the customer if unsure", new[] { "Accept it", "Shout at the customer", "Tear it up" },
              "Stay calm and let a supervisor handle it.", rng)
        };
        return bank;
    }

    /// <summary>
    /// This pool is reached only through FoodManager, which Required returns for fastfood at level
    /// 3.
    /// </summary>
    private static List<ChoiceTask> FoodManagerQuestions(Random rng)
    {
        var bank = new List<ChoiceTask>
        {
            Q("How often should a fryer's oil temperature and a fridge temperature be logged?",
              "At set times every day, written on a log sheet", new[] { "Once a year", "Only if something breaks", "Only when a customer complains" },
              "Temperature logs prove food was kept safe if a health inspector asks.", rng),
            Q("What does 'cross-contamination' mean?",
              "Germs moving from raw food, hands or tools onto food that is ready to eat", new[] { "Cooking two meals at once", "Mixing two sauces", "A late delivery" },
              "Separate boards, gloves and clean tools prevent it.", rng),
            Q("Cooked food needs to be cooled quickly. Which is the safest way?",
              "Shallow pans in an ice bath or a blast chiller", new[] { "Leave it on the counter all night", "Put a huge hot pot in the fridge", "Cover it and forget it" },
              "Cooling fast gets the food through the danger zone before bacteria multiply.", rng),
            Q("An employee reports a sore throat and a fever. What do you do as the person in charge?",
              "Send them home and do not let them handle food", new[] { "Let them work with a mask", "Move them to the fryer", "Ask them to hide it" },
              "People in charge decide who works. Illness stays out of the kitchen.", rng),
            Q("What is the correct minimum internal temperature for poultry?",
              "165°F (74°C)", new[] { "145°F", "130°F", "100°F" },
              "Poultry needs 165°F; ground meat 160°F.", rng),
            Q("Which sign belongs at a hand sink?",
              "A sign reminding staff to wash hands, and the sink must be kept free for hand washing", new[] { "A recipe", "A price list", "Nothing" },
              "Hand sinks are only for hands, and blocked sinks mean no hand washing.", rng)
        };
        return bank;
    }

    /// <summary>
    /// This pool is reached only through Inventory, which Required returns for retail at level 3.
    /// </summary>
    private static List<ChoiceTask> InventoryQuestions(Random rng)
    {
        // In the stock-count question the gap is 20 - 18 = 2 shirts, and the correct answer
        // records that difference only after a recount.
        var bank = new List<ChoiceTask>
        {
            Q("What is 'shrinkage' in retail?",
              "Stock lost to theft, damage or errors", new[] { "Clothes that shrink in the wash", "A sale", "A new brand" },
              "Shrinkage shows up when a stock count is lower than the system says.", rng),
            Q("A stock count shows 18 shirts but the system says 20. What first?",
              "Recount, check for items in fitting rooms or returns, then record the difference", new[] { "Change the system to 18 without checking", "Blame the last worker", "Ignore it" },
              "Check the obvious causes before recording a loss.", rng),
            Q("Why do stores put the most popular items at the back of the store?",
              "So shoppers pass other products on the way", new[] { "To hide them", "Because they are heavy", "No reason" },
              "Layout planning (a planogram) steers shoppers past more products.", rng),
            Q("What should you do with an item that has no price tag?",
              "Look it up in the system or ask a supervisor, and never guess a price", new[] { "Guess a price", "Give it away", "Put it back in the stock room silently" },
              "Wrong prices cost the store or the customer.", rng),
            Q("What does 'first in, first out' mean for stock?",
              "Older stock is sold before newer stock", new[] { "Newest first", "Cheapest first", "Biggest first" },
              "It stops old stock being forgotten.", rng),
            Q("A customer returns a worn item with no receipt. What do you do?",
              "Follow the return policy and ask a supervisor if it is outside the policy", new[] { "Refuse rudely", "Refund in full without checking", "Throw it away" },
              "Policies protect the store and make decisions fair.", rng)
        };
        return bank;
    }

    /// <summary>
    /// This pool is reached only through Records, which Required returns for library at level 3.
    /// </summary>
    private static List<ChoiceTask> RecordsQuestions(Random rng)
    {
        var bank = new List<ChoiceTask>
        {
            Q("A patron asks what books another patron borrowed. What do you say?",
              "Library records are private, so you cannot share them", new[] { "Tell them, it is public", "Print the list", "Guess" },
              "Libraries protect patron privacy by law and by ethics.", rng),
            Q("How should a file be named so others can find it later?",
              "A clear, consistent name with the topic and date", new[] { "Untitled1", "A random word", "Your nickname" },
              "Consistent names make records easy to search.", rng),
            Q("A booking system shows two groups in Room 3 at 2pm. What do you do?",
              "Contact both groups, offer another room or time, and fix the record", new[] { "Pick one and say nothing", "Delete both", "Ignore it" },
              "Scheduling conflicts are resolved by communicating early.", rng),
            Q("A patron wants to reserve a book that is checked out. What is the right process?",
              "Place a hold in the system so they are notified when it is returned", new[] { "Tell them to come back every day", "Hide the book when it returns", "Say it is not possible" },
              "Holds keep the queue fair.", rng),
            Q("Why back up important digital files?",
              "Because disks fail and files get deleted by mistake", new[] { "It is not necessary", "To fill space", "Only for big companies" },
              "A backup in a second place protects against loss.", rng),
            Q("You find a patron's library card left on a desk. What do you do?",
              "Keep it safe and return it to the patron or the front desk", new[] { "Use it", "Throw it away", "Post a photo online" },
              "A card is linked to someone's account and privacy.", rng)
        };
        return bank;
    }

    /// <summary>
    /// This pool is reached only through Espresso, which Required returns for barista at level 3.
    /// </summary>
    private static List<ChoiceTask> EspressoQuestions(Random rng)
    {
        var bank = new List<ChoiceTask>
        {
            Q("Steamed milk should be heated to about what temperature?",
              "About 140-155°F (60-68°C)", new[] { "100°F", "190°F", "212°F" },
              "Too hot burns the milk and tastes flat and scalds customers.", rng),
            Q("An espresso shot pulls in 8 seconds and tastes weak. What is the likely fix?",
              "Grind finer or tamp more firmly so water flows through more slowly", new[] { "Grind coarser", "Use cold water", "Add more milk" },
              "Shot time is a clue about grind size and tamping.", rng),
            Q("What should you do before steaming milk each time?",
              "Purge the steam wand, and wipe it after use", new[] { "Nothing", "Rinse the pitcher in the sink", "Add vanilla" },
              "A clean, purged wand avoids water in the milk and bacteria.", rng),
            Q("A customer orders an oat milk latte, and the pitcher you used was dairy. What do you do?",
              "Use a clean pitcher and fresh oat milk, because of allergies", new[] { "Use the same pitcher", "Add oat milk to the dairy", "Explain it will be fine" },
              "Cross-contact can cause allergic reactions.", rng),
            Q("When is the best time to restock milk during a busy shift?",
              "During a lull, before it runs out", new[] { "When it runs out", "Never", "At close" },
              "Good baristas keep stock ahead of the rush.", rng),
            Q("Why do baristas weigh or time shots?",
              "Consistency: every customer gets the same taste", new[] { "To look busy", "To save milk", "For fun" },
              "Recipes only work when they are repeated exactly.", rng)
        };
        return bank;
    }

    /// <summary>
    /// This pool is used for level 4 of every job, including job ids Required does not recognize,
    /// because the level-4 arm in Required ignores the job id.
    /// </summary>
    private static List<ChoiceTask> ManagementQuestions(Random rng)
    {
        var bank = new List<ChoiceTask>
        {
            Q("Two employees both ask for the same day off. What do you do?",
              "Check the schedule and the policy, and decide fairly, explaining your reason", new[] { "Pick your favourite", "Say no to both", "Give both days off" },
              "Fair rules, applied equally, keep a team's trust.", rng),
            Q("An employee is regularly late. What is your first step?",
              "Talk privately, listen to the reason and set clear expectations", new[] { "Shout at them in front of everyone", "Ignore it", "Fire them on the spot" },
              "Coaching comes before discipline, and it is private.", rng),
            Q("A busy shift is short-staffed because someone called in sick. What do you do?",
              "Call people on the cover list, rebalance the stations and tell the team the plan", new[] { "Work alone silently", "Close the shop", "Ask customers to wait for hours" },
              "Managers find cover and communicate.", rng),
            Q("A customer demands a refund the policy does not allow. What is the best response?",
              "Stay calm, explain the policy, offer what you can, and involve the manager if needed", new[] { "Give in immediately", "Argue", "Walk away" },
              "Respectful firmness resolves most complaints.", rng),
            Q("Which is the best way to give feedback to a new hire?",
              "Praise what went well, be specific about what to fix, and show how", new[] { "Say nothing until they fail", "Only criticise", "Tell the whole team" },
              "Specific, kind and timely feedback helps people improve.", rng),
            Q("What should a closing manager always check before locking up?",
              "Cash counted and secured, equipment off, doors locked and alarm set", new[] { "Only the lights", "Nothing", "Only the cash" },
              "Closing checklists prevent loss and accidents.", rng)
        };
        return bank;
    }

    /// <summary>An exam is passed with at least 4 of 5 correct (80%). Returns true when passed.</summary>
    public static bool Passed(int correct, int total)
    {
        // The total > 0 check runs first, so a zero total returns false instead of dividing by
        // zero. The method does not check correct against total: correct larger than total still
        // passes, and a negative correct fails. For example, Passed(4, 5) gives 0.8 and passes,
        // while Passed(4, 6) gives about 0.667 and fails.
        return total > 0 && (double)correct / total >= PassShare;
    }
}
