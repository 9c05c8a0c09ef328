/*
 * Builds shifts of job-training tasks from one Random: Generate asks One for five tasks, and One
 * picks either a difficult-customer question or a per-job builder (Grocery, FastFood, Retail,
 * Barista, Library) by job id and level. The builders turn the static tables into sequence,
 * choice, change, timing or match tasks. Sequence items carry their correct rank and are handed
 * over in random order. Choice options are shuffled as they are built and again in One, and the
 * correct index is recomputed each time. Every draw comes from the same Random, so changing the
 * order or number of draws changes what a given seed produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.School;

namespace WelneLia.Core.Jobs;

/// <summary>
/// Teaching tasks a customer asks of the player, grouped by role and scaled by education level.
/// Every task has one correct, realistic answer and a lesson that reinforces it.
/// Supervisor roles (levels 3 and 4) also get problem-solving tasks.
/// </summary>
public static class WorkTasks
{
    /// <summary>Number of tasks in one shift.</summary>
    public const int TasksPerShift = 5;

    /// <summary>
    /// Colour sprites for library books; Library indexes this shuffled array by book position 0 to
    /// 5, so it needs at least six entries.
    /// </summary>
    private static readonly string[] BookSprites = { "book_red", "book_blue", "book_green", "book_orange", "book_purple", "book_teal" };
    /// <summary>
    /// Customer sprites that One draws from for choice and change tasks that have no customer set.
    /// </summary>
    private static readonly string[] Customers = { "customer_a", "customer_b", "customer_c", "customer_d" };
    /// <summary>
    /// Each entry is a Dewey number, a space and author letters; Library parses the part before the
    /// space as a number, so that part must stay numeric and the values distinct to give one right
    /// order.
    /// </summary>
    private static readonly string[] CallNumbers = { "004.6 JON", "133.9 PAT", "398.2 GRI", "510 HAR", "599.7 WIL", "636.7 SMI", "796.3 LEE", "813.54 ROW", "909 BRO", "973.9 CLA" };

    /// <summary>
    /// Rank is the packing layer used as the answer order: 0 for heavy items on the bottom, 1 for
    /// boxes, 2 for fragile items on top.
    /// </summary>
    private static readonly (string Name, string Sprite, int Rank)[] Groceries =
    {
        ("Cans of soup", "soup_can", 0), ("Bag of potatoes", "potatoes", 0), ("Gallon of milk", "milk", 0), ("Bottles of juice", "juice", 0),
        ("Cereal box", "cereal", 1), ("Pasta boxes", "pasta", 1), ("Rice bag", "rice", 1), ("Paper towels", "paper_towels", 1),
        ("Loaf of bread", "bread", 2), ("Carton of eggs", "eggs", 2), ("Tomatoes", "tomatoes", 2), ("Bag of chips", "chips", 2)
    };

    /// <summary>
    /// Each recipe is listed bottom to top, and FastFood uses each ingredient's position as its
    /// correct rank.
    /// </summary>
    private static readonly (string Name, string Sprite)[][] Burgers =
    {
        new[] { ("Bottom bun", "bun_bottom"), ("Patty", "patty"), ("Cheese", "cheese"), ("Pickles", "pickles"), ("Top bun", "bun_top") },
        new[] { ("Bottom bun", "bun_bottom"), ("Chicken fillet", "chicken"), ("Lettuce", "lettuce"), ("Mayo", "mayo"), ("Top bun", "bun_top") },
        new[] { ("Bottom bun", "bun_bottom"), ("Patty", "patty"), ("Cheese", "cheese"), ("Tomato", "tomato_slice"), ("Lettuce", "lettuce"), ("Top bun", "bun_top") }
    };

    /// <summary>
    /// Parallel to Burgers: the same index gives the recipe and its ticket name, so both arrays
    /// must keep the same length and order.
    /// </summary>
    private static readonly string[] BurgerNames = { "Cheeseburger", "Chicken sandwich", "Deluxe burger" };

    /// <summary>
    /// Each drink's steps are in recipe order; Barista uses the step position as the step's rank.
    /// </summary>
    private static readonly (string Drink, (string Name, string Sprite)[] Steps)[] Drinks =
    {
        ("Latte", new[] { ("Grind the beans", "beans"), ("Pull the espresso shot", "shot"), ("Steam the milk", "steam_milk"), ("Pour the milk", "pour_milk"), ("Add the lid", "cup_lid") }),
        ("Americano", new[] { ("Grind the beans", "beans"), ("Pull the espresso shot", "shot"), ("Add hot water", "hot_water"), ("Add the lid", "cup_lid") }),
        ("Cappuccino", new[] { ("Grind the beans", "beans"), ("Pull the espresso shot", "shot"), ("Steam the milk into foam", "steam_milk"), ("Spoon foam on top", "foam"), ("Add the lid", "cup_lid") }),
        ("Iced latte", new[] { ("Grind the beans", "beans"), ("Pull the espresso shot", "shot"), ("Fill the cup with ice", "ice"), ("Pour cold milk", "pour_milk"), ("Add the lid", "cup_lid") })
    };

    /// <summary>Generates a shift of tasks for the job and education level.</summary>
    public static List<WorkTask> Generate(string jobId, int level, int seed)
    {
        var rng = new Random(seed);
        var tasks = new List<WorkTask>();
        for (var i = 0; i < TasksPerShift; i++)
        {
            // Only the third task (i = 2; i = 5 is never reached) may drop to a lower level, drawn
            // from 1 to level - 1; for level 4 that is 1, 2 or 3. At level 1 the condition
            // short-circuits, so no number is drawn here.
            var taskLevel = level > 1 && i % 3 == 2 ? rng.Next(1, level) : level;
            tasks.Add(One(jobId, taskLevel, rng));
        }

        return tasks;
    }

    /// <summary>One task for a specific job and level.</summary>
    public static WorkTask One(string jobId, int level, Random rng)
    {
        // From level 3 up, one draw in four gives a difficult-customer question instead of a job
        // task; the draw is consumed at these levels even when it misses.
        if (level >= 3 && rng.Next(4) == 0)
        {
            return ShuffleChoices(DifficultCustomer(rng), rng);
        }

        // Any job id not listed, null included, falls through to the library tasks.
        var task = jobId switch
        {
            "grocery" => Grocery(level, rng),
            "fastfood" => FastFood(level, rng),
            "retail" => Retail(level, rng),
            "barista" => Barista(level, rng),
            _ => Library(level, rng)
        };

        // Options built with Shuffle are shuffled a second time here; the correct index is
        // recomputed, so the answer stays right after both shuffles.
        task = ShuffleChoices(task, rng);
        // The pattern binds as task is (ChoiceTask or ChangeTask), so sequence, match and timing
        // tasks get no customer, and difficult-customer tasks already have one and return earlier.
        if (task.Customer == null && task is ChoiceTask or ChangeTask)
        {
            // The with expression makes a copy, so Customer is set on the new record and not on
            // the instance the builder or ShuffleChoices returned.
            var copy = task with { };
            copy.Customer = Customers[rng.Next(Customers.Length)];
            return copy;
        }

        return task;
    }

    /// <summary>
    /// Shuffles the answer options of a multiple-choice task so players take in the idea
    /// rather than memorising that the right answer is always first.
    /// </summary>
    public static WorkTask ShuffleChoices(WorkTask task, Random rng)
    {
        // Non-choice tasks, and choice tasks whose options QuestionSession.CanShuffle rejects,
        // come back as the same instance, unshuffled.
        if (task is not ChoiceTask choice || !QuestionSession.CanShuffle(choice.Options))
        {
            return task;
        }

        // A random permutation of indexes: new slot k takes old option order[k]. Example: options
        // A, B, C, D with Correct 0 and order [2, 0, 3, 1] give C, A, D, B, and IndexOf(order, 0)
        // is 1, where A now sits.
        var order = Enumerable.Range(0, choice.Options.Length).OrderBy(_ => rng.Next()).ToArray();
        var clone = choice with { };
        clone.Options = order.Select(i => choice.Options[i]).ToArray();
        // Sprites are permuted with the same order so each sprite stays with its option; a null
        // sprite array stays null.
        clone.OptionSprites = choice.OptionSprites == null ? null : order.Select(i => choice.OptionSprites[i]).ToArray();
        clone.Correct = Array.IndexOf(order, choice.Correct);
        return clone;
    }

    /// <summary>Picks a random item from the list.</summary>
    private static T Pick<T>(IList<T> items, Random rng) => items[rng.Next(items.Count)];

    /// <summary>Shuffles a set of answer options and returns them with the index of the correct one.</summary>
    private static (string[] Options, int Correct) Shuffle(string correct, IEnumerable<string> wrong, Random rng)
    {
        // The correct answer is put in front of the wrong ones, then all are sorted by random
        // keys. Array.IndexOf returns the first matching string, so if the correct text also
        // appeared among the wrong options, only its first copy would count as correct.
        var options = wrong.Prepend(correct).OrderBy(_ => rng.Next()).ToArray();
        return (options, Array.IndexOf(options, correct));
    }

    /// <summary>
    /// Builds a sequence task from items whose Rank is their correct position. The items are
    /// shuffled first, so labels, ranks and sprites arrive in random order but stay aligned with
    /// each other. Ranks need not start at 0, as stock rotation shows with days left. time becomes
    /// TimeLimit, 30 unless given.
    /// </summary>
    private static SequenceTask Sequence(string title, string prompt, string lesson, IList<(string Label, string Sprite, int Rank)> source, SequenceStyle style, Random rng, double time = 30)
    {
        var steps = source.OrderBy(_ => rng.Next()).ToArray();
        return new SequenceTask(title, prompt, steps.Select(s => s.Label).ToArray(), steps.Select(s => s.Rank).ToArray(), lesson)
        {
            Sprites = steps.Select(s => s.Sprite).ToArray(),
            Style = style,
            TimeLimit = time
        };
    }

    /// <summary>
    /// Turns cents into a dollar string with two decimals; invariant culture keeps a point as the
    /// separator, so 1234 gives $12.34.
    /// </summary>
    private static string Dollars(int cents) => "$" + (cents / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private static WorkTask Grocery(int level, Random rng)
    {
        switch (level)
        {
            case 1:
                // Bag the groceries before they fall off the conveyor.
                var picked = Groceries.OrderBy(_ => rng.Next()).Take(6)
                    .OrderBy(g => g.Rank + rng.NextDouble() * 1.4)
                    .ToArray();
                // The belt order comes from rank plus a random 0 to 1.4, so neighbouring layers
                // can swap, but a rank 0 item (key below 1.4) always comes before a rank 2 item
                // (key 2 or more). The ranks travel with the labels as the packing order, apart
                // from the belt order.
                return new SequenceTask("Bag the groceries",
                    "Items come down the belt. Drag each one into the bag before it falls off the end: heavy things first on the bottom, boxes in the middle, fragile things on top. You can choose which one to grab first.",
                    picked.Select(g => g.Name).ToArray(), picked.Select(g => g.Rank).ToArray(),
                    "Pack heavy items first and fragile ones (bread, eggs, tomatoes) last so nothing gets crushed.")
                {
                    Sprites = picked.Select(g => g.Sprite).ToArray(),
                    Style = SequenceStyle.Bag,
                    Conveyor = true,
                    TimeLimit = 45
                };
            case 2:
                // Total runs from 250 to 1799 cents ($2.50 to $17.99), since the upper bound of
                // Next is exclusive.
                var total = rng.Next(250, 1800);
                // 2000 is listed twice, so a $20 payment comes up half the time and $25 and $50 a
                // quarter each. Example: a total of 1234 paid with 2000 leaves 766 cents of
                // change.
                var paid = Pick(new[] { 2000, 2000, 2500, 5000 }, rng);
                if (paid <= total) paid = 2500;
                // Total and paid go to ChangeTask in cents, while the prompt shows them through
                // Dollars.
                return new ChangeTask("Count the change", $"The total is {Dollars(total)}. The customer pays {Dollars(paid)}. Drag bills and coins onto the counter to give the right change.", total, paid, "Count up from the total to what they paid, and say each amount out loud as you hand it over.") { TimeLimit = 40 };
            case 3:
                // Products and shelf lives are shuffled separately and then paired by index, so
                // any product can get any of 2, 4, 6 or 9 days.
                var groups = new[] { ("Milk", "milk"), ("Juice", "juice"), ("Bread", "bread"), ("Eggs", "eggs") }.OrderBy(_ => rng.Next()).ToArray();
                var days = new[] { 2, 4, 6, 9 }.OrderBy(_ => rng.Next()).ToArray();
                // Each item's rank is its days left, so ascending rank runs from the soonest to
                // the latest expiry; the ranks are 2, 4, 6 and 9 rather than 0 to 3.
                var source = groups.Select((p, i) => ($"{p.Item1} - {days[i]} days left", p.Item2, days[i])).ToList();
                // The with expression copies the task to add slot labels; only the first and last
                // slots are named.
                return Sequence("Rotate the stock", "Fresh deliveries go at the back. Drag the products onto the shelf with the one that expires soonest at the FRONT (left) and the freshest at the back.", "First in, first out: the product that expires soonest goes at the front.", source, SequenceStyle.Shelf, rng) with { SlotLabels = new[] { "Front", "", "", "Back" } };
            // Any level other than 1 to 3 lands here, so level 4 and up get one of two supervisor
            // questions with equal odds.
            default:
                if (rng.Next(2) == 0)
                {
                    var twenties = rng.Next(3, 8);
                    var fives = rng.Next(5, 15);
                    var ones = rng.Next(8, 25);
                    // Example: 5 twenties, 10 fives and 12 ones count 162, so diff is 12 and the
                    // answer reads $12 over. Counts span 93 to 234 dollars, so diff runs from -57
                    // to 84.
                    var counted = twenties * 20 + fives * 5 + ones;
                    var diff = counted - 150;
                    // The distractors are diff + 5, diff - 10 and the opposite sign; for diff 12
                    // they read $17 over, $2 over and $12 short. The opposite matches the answer
                    // only when diff is 0, so the filter drops it and Distinct removes repeats,
                    // leaving three options.
                    var (options, correct) = Shuffle(Signed(diff), new[] { Signed(diff + 5), Signed(diff - 10), Signed(-diff) }.Where(s => s != Signed(diff)).Distinct(), rng);
                    // Show pairs each bill sprite with how many of that bill to display.
                    return new ChoiceTask("Count the till", $"The drawer holds {twenties} twenties, {fives} fives and {ones} ones. The starting float was $150. How much is over or short?", options, correct, "Count the drawer, subtract the starting float, and report the difference to the manager. Never hide a shortage.") { TimeLimit = 45, Show = new[] { ("bill_20", twenties), ("bill_5", fives), ("bill_1", ones) } };
                }
                var (opts, correctPrice) = Shuffle("Check the shelf price, apologise and give the shelf price if the sign is right, and tell the manager", new[] { "Charge the till price because the computer is always right", "Tell the customer to come back tomorrow", "Give the item free without telling anyone" }, rng);
                return new ChoiceTask("A price query", "A customer says the sign shows $3.49 but the item rang up as $4.19. What do you do?", opts, correctPrice, "Pricing errors are fixed on the spot by checking the sign, and reported so the label gets corrected.") { TimeLimit = 30 };
        }
    }

    /// <summary>
    /// Zero, positive and negative amounts read as exact, over and short; -7 gives $7 short.
    /// </summary>
    private static string Signed(int v) => v == 0 ? "Exactly right ($0)" : v > 0 ? $"${v} over" : $"${-v} short";

    private static WorkTask FastFood(int level, Random rng)
    {
        switch (level)
        {
            case 1:
                // One index picks both the recipe and its ticket name from the parallel arrays.
                var burgerIndex = rng.Next(Burgers.Length);
                var ingredients = Burgers[burgerIndex];
                var names = string.Join(", ", ingredients.Select(s => s.Item1));
                // Each ingredient's position in the recipe is its rank, so the bottom bun is 0 and
                // the top bun last; the prompt also spells out the order.
                return Sequence("Build the order", $"Ticket: {BurgerNames[burgerIndex]}: {names}. Drag the ingredients onto the plate from the bottom up, in ticket order.", "Follow the ticket exactly. A wrong order means a remake, which wastes food and time.", ingredients.Select((s, i) => (s.Item1, s.Item2, i)).ToList(), SequenceStyle.Burger, rng);
            case 2:
                if (rng.Next(2) == 0)
                {
                    // The golden zone is 0.55 to 0.72; the fifth argument varies per task from
                    // 0.35 up to just under 0.5.
                    return new TimingTask("Fry the fries", "Press Stop when the basket is in the golden zone. Too early is raw, too late is burnt.", 0.55, 0.72, 0.35 + rng.NextDouble() * 0.15, "Fry times matter: pull when the fries are golden, not dark.") { TimeLimit = 15 };
                }
                var (opts, correct) = Shuffle("160°F (71°C)", new[] { "120°F (49°C)", "140°F (60°C)", "100°F (38°C)" }, rng);
                return new ChoiceTask("Food safety", "What internal temperature must a hamburger patty reach to be safe to serve?", opts, correct, "Ground beef must reach 160°F; poultry 165°F. Use a thermometer, not the colour.") { TimeLimit = 20 };
            case 3:
                // Wait times 6, 4, 2 and 1 are shuffled over the four fixed order numbers.
                var waits = new[] { 6, 4, 2, 1 }.OrderBy(_ => rng.Next()).ToArray();
                var labels = new[] { "Order 41", "Order 42", "Order 43", "Order 44" }.Select((l, i) => $"{l} (waiting {waits[i]} min)").ToArray();
                // The answer is the ticket with the longest wait; the waits are distinct, so
                // IndexOf finds exactly one. Example: waits [2, 6, 1, 4] make Order 42 (waiting 6
                // min) correct at index 1. The wait shuffle already moves the answer, and every
                // option gets the same ticket sprite.
                return new ChoiceTask("Run the line", "Four tickets are on the screen. Which do you make next?", labels, Array.IndexOf(waits, waits.Max()), "Make orders in the order they came in so every customer waits a fair time.") { OptionSprites = labels.Select(_ => "ticket").ToArray(), TimeLimit = 20 };
            // Level 4 and up: cash-up or lunch rush, each half the time.
            default:
                if (rng.Next(2) == 0)
                {
                    var (opts3, correct3) = Shuffle("Count it again, then write down the difference and tell the owner", new[] { "Take the extra money home", "Put money in from your own pocket to match", "Ignore it, it's only a few dollars" }, rng);
                    return new ChoiceTask("Cash up", "The drawer should hold $412.50 but holds $407.50. What do you do?", opts3, correct3, "Recount first. If it is still off, record the difference and report it. Honest records protect everyone.") { TimeLimit = 30 };
                }
                var (opts2, correct2) = Shuffle("Move one crew member to the fryer and call in a part-timer", new[] { "Close the doors", "Tell everyone to work faster", "Stop taking orders for an hour" }, rng);
                return new ChoiceTask("Lunch rush", "Twelve orders are waiting and you have three crew on shift. What is your best move?", opts2, correct2, "A manager keeps the line moving by moving people to where the bottleneck is and getting help early.") { TimeLimit = 25 };
        }
    }

    private static WorkTask Retail(int level, Random rng)
    {
        switch (level)
        {
            case 1:
                var tags = new[] { "S", "M", "L", "XL" };
                // Four of the five garments are picked at random; the third value of each is the
                // tint tuple handed on through Tints.
                var items = new[] { ("blue jacket", "jacket", (80, 130, 220)), ("grey hoodie", "hoodie", (150, 150, 160)), ("red shirt", "shirt", (225, 90, 80)), ("black jeans", "jeans", (70, 70, 90)), ("green shirt", "shirt", (90, 170, 100)) }.OrderBy(_ => rng.Next()).Take(4).ToArray();
                // target is a random permutation of 0 to 3: item i gets size tag tags[target[i]]
                // and belongs on rack target[i], so each rack receives exactly one item. Example:
                // target [2, 0, 3, 1] labels the first item (L) and expects it on Large.
                var target = Enumerable.Range(0, 4).OrderBy(_ => rng.Next()).ToArray();
                // The rack names follow the same order as tags, which lets target serve as both
                // the tag index and the expected rack.
                return new MatchTask("Return to the rack", "Customers left these in the fitting rooms. Check the size tag and drag each item onto the rack for its size before time runs out.", items.Select((k, i) => $"{k.Item1} ({tags[target[i]]})").ToArray(), items.Select(k => k.Item2).ToArray(), target, new[] { "Small", "Medium", "Large", "X-Large" }, "Return items to the right size section so the next customer can find them.")
                {
                    Tints = items.Select(k => k.Item3).ToArray(),
                    TimeLimit = 30
                };
            case 2:
                var (opts, correct) = Shuffle("Waterproof trail runners, $59", new[] { "Canvas sneakers, $35", "Leather dress shoes, $80", "Open sandals, $25" }, rng);
                return new ChoiceTask("Help a customer", "A customer says: \"I need running shoes for wet weather and want to spend under $60.\" Which do you show them?", opts, correct, "Ask questions, listen, and match the product to the need and budget instead of selling the priciest thing.") { OptionSprites = opts.Select(_ => "shoes").ToArray(), TimeLimit = 25 };
            case 3:
                // Ranks 0 to 3 run top to bottom and line up with the four slot labels added
                // below.
                var source = new[] { ("Mannequin with the outfit", "mannequin", 0), ("Folded sweaters", "sweaters", 1), ("Shoes on the shelf", "shoes", 2), ("Clearance bin on the floor", "bin", 3) };
                return Sequence("Build the display", "Follow the display plan from the top down: eye level, waist, low, then the floor. Drag each item into its place.", "Displays follow a plan so the best items are at eye level and the layout looks the same in every store.", source, SequenceStyle.Display, rng) with { SlotLabels = new[] { "Eye level", "Waist", "Low", "Floor" } };
            default:
                // The prompt's numbers back the answer: 2 a week for 4 weeks sells about 8 of the
                // 40 coats at full price.
                var (opts3, correct3) = Shuffle("Mark them down 30% now so they sell before the season ends", new[] { "Keep full price and hope", "Throw them away", "Hide them in the back" }, rng);
                return new ChoiceTask("Markdowns", "40 winter coats are left, only 2 sell per week and the season ends in 4 weeks. What do you decide?", opts3, correct3, "Stock that will not sell at full price before the season ends should be marked down early to free space and cash.") { TimeLimit = 30 };
        }
    }

    private static WorkTask Barista(int level, Random rng)
    {
        // The checks below test this one draw in order, so each band starts where an earlier one
        // ends. Level 1: under 18 opening, 18 to 35 closing, else a drink (64%). Level 2: under 45
        // upsell. Level 3: under 22 opening, 22 to 44 upsell. Level 4: under 30 closing, 30 to 54
        // upsell. Everything else reaches the switch.
        var mix = rng.Next(100);
        if ((level == 1 && mix < 18) || (level == 3 && mix < 22))
        {
            return Opening(rng);
        }

        if ((level == 1 && mix < 36) || (level == 4 && mix < 30))
        {
            return Closing(rng);
        }

        if ((level == 2 && mix < 45) || (level == 3 && mix < 45) || (level == 4 && mix < 55))
        {
            return Upsell(rng);
        }

        // The drink is drawn at every level that reaches here, though only level 1 uses it, so
        // this draw always advances rng.
        var (drink, steps) = Pick(Drinks, rng);

        switch (level)
        {
            case 1:
                // Step positions become ranks, so the recipe order is the answer; the prompt lists
                // the steps, lowercased, in that order.
                return Sequence("Make the drink", $"Ticket: {drink}. Drag the steps onto the cup in the order of the recipe: {string.Join(", then ", steps.Select(s => s.Item1.ToLowerInvariant()))}.", "Follow the recipe order so every drink tastes the same.", steps.Select((s, i) => (s.Item1, s.Item2, i)).ToList(), SequenceStyle.Cup, rng);
            case 2:
                var (opts, correct) = Shuffle("Start the latte first, then make the drip coffee while it brews", new[] { "Make the drip coffee first, then start the latte", "Make both at the same time with one cup", "Ask the second customer to wait for the first" }, rng);
                return new ChoiceTask("Two orders", "A latte (3 minutes) and a drip coffee (30 seconds) both come in. How do you work?", opts, correct, "Start the long task first and fill the gaps with the quick ones, so both customers wait less.") { TimeLimit = 25 };
            case 3:
                // The trainee's order has the pour before the steam, which is the mistake the
                // correct option names.
                var order = new[] { "Grind the beans", "Pull the espresso shot", "Pour the milk", "Steam the milk", "Add the lid" };
                var (opts3, correct3) = Shuffle("The milk was poured before it was steamed", new[] { "The lid went on too late", "The shot was pulled too early", "The beans were ground too fine" }, rng);
                return new ChoiceTask("Coach the trainee", "Your trainee made a latte in this order: " + string.Join(", ", order) + ". What do you tell them?", opts3, correct3, "Good coaching names the exact mistake and shows the right order, kindly.") { TimeLimit = 25 };
            default:
                // Any level other than 1 to 3 lands here; the lesson works the sum: 4 a day for 5
                // days is 20, less the 6 on hand is 14.
                var (opts4, correct4) = Shuffle("Order about 14 gallons", new[] { "Order 6 gallons", "Order 30 gallons", "Order nothing, it will be fine" }, rng);
                return new ChoiceTask("Order supplies", "You have 6 gallons of milk. You use 4 gallons a day and the next delivery is in 3 days after you order. How many gallons do you order for 5 days?", opts4, correct4, "Order enough to cover the use until the next delivery, not so much that it goes off. 4 per day x 5 days = 20, minus the 6 on hand = 14.") { OptionSprites = opts4.Select(_ => "milk").ToArray(), TimeLimit = 35 };
        }
    }

    private static WorkTask Opening(Random rng)
    {
        // Ranks 0 to 4 follow the checklist and match the 1st to 5th slot labels added below.
        var steps = new[] { ("Unlock the door", "key", 0), ("Switch on the espresso machine", "espresso_machine", 1), ("Check the milk and supplies", "milk", 2), ("Count the till float", "bill_20", 3), ("Turn the sign to Open", "door_sign", 4) };
        return Sequence("Open the cafe", "It is opening time. Put the opening checklist in order: first the door, then the machine, then stock, then the till, and open for customers last.", "Opening follows a checklist so the machine is hot, the stock is ready and the till is right before the first customer walks in.", steps, SequenceStyle.Display, rng) with { SlotLabels = new[] { "1st", "2nd", "3rd", "4th", "5th" } };
    }

    private static WorkTask Closing(Random rng)
    {
        // Same pattern as Opening: ranks follow the checklist from cleaning to locking up, matched
        // to the 1st to 5th slots.
        var steps = new[] { ("Wipe the counters", "cloth", 0), ("Clean the espresso machine and switch it off", "espresso_machine", 1), ("Count the till and lock the cash away", "bill_20", 2), ("Take out the rubbish", "trash_bag", 3), ("Lock the door and set the alarm", "key", 4) };
        return Sequence("Close the cafe", "It is closing time. Put the closing checklist in order: clean up, then the machine, then the cash, then the rubbish, and lock up last.", "Closing follows a checklist: clean first, secure the cash, and lock up last so nothing is left unsafe overnight.", steps, SequenceStyle.Display, rng) with { SlotLabels = new[] { "1st", "2nd", "3rd", "4th", "5th" } };
    }

    private static WorkTask Upsell(Random rng)
    {
        // Each entry is (prompt, correct answer, wrong answers); rng.Next(3) picks one, so its
        // bound must match the number of entries.
        var options = new[]
        {
            ("A customer orders a medium latte and a pastry sits fresh in the display. What is the best way to upsell?", "Ask once, politely: \"Would you like a croissant with that? They just came out of the oven.\"", new[] { "Add a croissant to the order without asking", "Say nothing and ring up the latte", "Tell them they really should buy more, it is a bargain" }),
            ("A customer orders a small coffee and looks tired. How do you offer a bigger size?", "Mention that a large is only 60 cents more and lasts longer, then accept their answer", new[] { "Charge for a large without telling them", "Insist the small is too small", "Roll your eyes when they say no" }),
            ("A customer is paying for a coffee. How do you offer the loyalty card?", "Briefly explain the card gives a free drink after ten, and let them decide", new[] { "Sign them up without asking", "Skip it so the line moves", "Keep asking until they say yes" })
        }[rng.Next(3)];

        // Shuffle mixes the correct answer in with the wrong ones and returns its new index.
        var (options2, correct) = Shuffle(options.Item2, options.Item3, rng);
        return new ChoiceTask("Offer an extra", options.Item1, options2, correct, "Good upselling is helpful, honest and short: offer once, mention a real benefit and respect a no.") { TimeLimit = 30 };
    }

    private static WorkTask DifficultCustomer(Random rng)
    {
        // Same layout as in Upsell: (prompt, correct answer, wrong answers), one of three picked
        // at random.
        var options = new[]
        {
            ("A customer is shouting that their order is wrong and demands the manager. You are the senior person on shift.", "Stay calm, listen, apologise, offer to fix it right away and involve the manager only if they still want that", new[] { "Shout back so they hear you", "Hand the order back and walk away", "Refund everything at once without listening" }),
            ("A customer has waited a long time and is angry. What do you do first?", "Acknowledge the wait, apologise sincerely and tell them exactly what you will do next", new[] { "Say it is not your fault", "Tell them to be patient", "Ignore them until they stop talking" }),
            ("A customer says they were charged twice. What do you do?", "Look at the receipt with them, confirm the double charge and refund the extra amount", new[] { "Tell them they must be wrong", "Refund twice as much", "Ask them to come back with a manager tomorrow" })
        }[rng.Next(3)];

        var (options2, correct) = Shuffle(options.Item2, options.Item3, rng);
        // Customer is set here, so One does not assign a random customer to this task.
        return new ChoiceTask("A difficult customer", options.Item1, options2, correct, "Handling a difficult customer calmly is a core supervisor skill: listen, apologise, solve, and know when to escalate.") { TimeLimit = 30, Customer = "customer_b" };
    }

    private static WorkTask Library(int level, Random rng)
    {
        switch (level)
        {
            case 1:
                // Six of the ten call numbers are chosen, and each is later paired with one of the
                // six shuffled colours.
                var numbers = CallNumbers.OrderBy(_ => rng.Next()).Take(6).ToArray();
                var colours = BookSprites.OrderBy(_ => rng.Next()).ToArray();
                // Books are sorted by the numeric Dewey part, so 510 comes before 599.7 and
                // 813.54; that sorted position becomes the rank, and Sequence then shuffles the
                // books for the player. colours[i] needs as many colours as books, and the time
                // limit is 40 seconds.
                return Sequence("Shelve the books", "Drag the books onto the shelf in order, lowest call number on the left (non-fiction by Dewey number).", "Libraries shelve non-fiction by Dewey decimal number, then by the author's letters.", numbers.OrderBy(s => double.Parse(s.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture)).Select((s, i) => (s, colours[i], i)).ToList(), SequenceStyle.Shelf, rng, 40);
            case 2:
                var days = new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
                var index = rng.Next(7);
                // The wrong days sit 1, 3 and 5 places after the right one, modulo 7, so all four
                // differ. Example: index 5 (Sat) gives Sun, Tue and Thu as distractors.
                var (opts, correct) = Shuffle(days[index] + " (3 weeks later)", new[] { days[(index + 1) % 7] + " (3 weeks later)", days[(index + 3) % 7] + " (3 weeks later)", days[(index + 5) % 7] + " (3 weeks later)" }, rng);
                return new ChoiceTask("Check out a book", "A patron checks out a book on a " + days[index] + ". Loans are 21 days. On which weekday is it due?", opts, correct, "21 days is exactly three weeks, so the due date falls on the same weekday.") { TimeLimit = 25 };
            case 3:
                // The only 90-minute gap is 11:00 to 12:30; each other option overlaps a booking,
                // and the 13:30 to 14:00 gap is only 30 minutes.
                var (opts3, correct3) = Shuffle("11:00 to 12:30", new[] { "10:30 to 12:00", "12:00 to 13:30", "13:30 to 15:00" }, rng);
                return new ChoiceTask("Book a study room", "Room 2 is booked 10:00-11:00, 12:30-13:30 and 14:00-15:00. A group needs 90 minutes. Which slot fits?", opts3, correct3, "Check the existing bookings first and fit new ones into the free gaps without clashes.") { TimeLimit = 30 };
            default:
                // The correct option follows the lesson's order: the safety item comes first, then
                // the dated email.
                var (opts4, correct4) = Shuffle("Fix the broken door lock, then answer the email", new[] { "Answer the email, then the door", "Reshelve books first", "Chat with a friend" }, rng);
                return new ChoiceTask("Prioritise", "Three requests arrive: a door lock that will not close (safety), an email about next week's event, and a cart of books to reshelve. Which first?", opts4, correct4, "Safety and security first, then deadlines, then routine tasks.") { TimeLimit = 30 };
        }
    }
}
