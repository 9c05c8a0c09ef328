/*
 * Holds a fixed table of the town's locations, each with a blurb, opening hours, a list of actions
 * and a flag for whether it is entered with Enter. Lookups go by exact location name. The static
 * fields build one after another at type initialisation: the shared hours first, then the All
 * array through the L helper, then the ByKey index built from that array. Locations hands out the
 * array itself, while TryGet, Has and ClickToEnter query ByKey. InteriorStyleOf reads a separate
 * name-to-style table, so a location only gets an interior style when its name also appears there.
 * PictureNameOf needs no table and turns any name into a lower-case, underscore-separated file
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.State;

/// <summary>Catalogue of every location: a blurb, opening hours and what the player can do there.</summary>
public static class LocationCatalog
{
    /// <summary>
    /// Shop is shared hours, used by the Mall entry. Static readonly fields initialise in textual
    /// order, so this has to sit above All; if it were declared below, the Mall would be built
    /// while Shop was still null. Week takes three (open, close) pairs. Other entries pass null as
    /// the third pair, as the Bank does, so that slot accepts null.
    /// </summary>
    private static readonly OpeningHours Shop = OpeningHours.Week((9, 21), (9, 21), (11, 18));
    /// <summary>
    /// Office is another static, so textual order also applies to it. Weekdays takes a single
    /// (open, close) pair instead of three. Here the hours run from 9 to 17, the same values the
    /// Job Centre passes inline.
    /// </summary>
    private static readonly OpeningHours Office = OpeningHours.Weekdays(9, 17);

    // Builds a location that is entered with Enter; outdoor places switch this off.
    private static LocationDef L(string key, string blurb, OpeningHours hours, params PlaceAction[] actions) =>
        new(key, blurb, hours, actions, ClickToEnter: true);

    /// <summary>
    /// All is the master list. Its element order is the order Locations returns, and every Key here
    /// must be unique because ByKey is built from it. Each entry goes through L, which sets
    /// ClickToEnter to true. Six outdoor entries (Sports Fields, School Track, Park, Plaza, Zoo and
    /// Stadium) apply a with-expression that copies the record with ClickToEnter false. Actions are
    /// positional PlaceAction records, and some share trailing strings across locations: Clinic and
    /// Pharmacy both carry "Clinic", and both banks carry "visited_bank". Names must match the
    /// InteriorStyles keys character for character, or InteriorStyleOf returns null.
    /// </summary>
    private static readonly LocationDef[] All =
    {
        L("Home", "Your home.", OpeningHours.Always, new PlaceAction("Go inside", "Open your front door.", 1, 0, 0, 0, 0, 0, SpendKind.None, null, "", "PlayerHome")),
        L("Ezi's Grocery Store", "Fresh produce, ready meals and everything for the cupboard.", OpeningHours.Daily(7, 22),
            new PlaceAction("Grab a snack", "A pastry from the bakery shelf.", 10, 3, 15, 0, 0, 2, SpendKind.Food, null, "You ate a snack on the way out."),
            new PlaceAction("Buy a ready meal", "Heat-and-eat, good enough for tonight.", 20, 8, 45, 0, 0, 1, SpendKind.Food, null, "A decent ready meal."),
            new PlaceAction("Shop for ingredients", "Buy real ingredients to cook at home.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Grocery")),
        L("Cafe", "Strong coffee and warm sandwiches.", OpeningHours.Daily(7, 20),
            new PlaceAction("Coffee and a pastry", "A quick pick-me-up.", 20, 5, 10, 8, 0, 3, SpendKind.Food, null, "Coffee. You feel more awake."),
            new PlaceAction("Lunch special", "Soup and a sandwich.", 35, 10, 45, 0, 0, 3, SpendKind.Food, null, "A proper lunch."),
            new PlaceAction("Linger with a book", "Nurse a drink and watch the street.", 60, 4, -3, 3, 0, 7, SpendKind.Food, null, "A lazy hour in a window seat.")),
        L("Cafe / Hangout", "Where the students hang out between classes.", OpeningHours.Daily(7, 23),
            new PlaceAction("Coffee and a bagel", "Fuel for the next lecture.", 15, 5, 18, 8, 0, 3, SpendKind.Food, null, "Caffeinated."),
            new PlaceAction("Meal deal", "Burger, fries and a drink.", 30, 9, 50, 0, 0, 3, SpendKind.Food, null, "Cheap and filling."),
            new PlaceAction("Hang out with friends", "Swap stories and homework tips.", 90, 4, -4, 0, 0, 9, SpendKind.Food, null, "A good catch-up.")),
        L("Mall", "Shops, a food court and a fountain.", Shop,
            new PlaceAction("Window shop", "Wander the shops without buying.", 45, 0, -2, 0, 0, 4, SpendKind.None, null, "Fun to look at, even if you bought nothing."),
            new PlaceAction("Food court meal", "Noodles, pizza or a burrito.", 30, 11, 55, 0, 0, 2, SpendKind.Food, null, "Full and happy."),
            new PlaceAction("Buy new clothes", "A new outfit lifts the spirits.", 75, 40, -4, 0, 0, 10, SpendKind.None, null, "New clothes, new confidence.")),
        L("Commercial Plaza", "A row of small shops.", OpeningHours.Week((9, 20), (9, 20), (11, 17)),
            new PlaceAction("Browse the shops", "Poke around the stores.", 40, 0, -2, 0, 0, 3, SpendKind.None, null, "Nothing you needed, but nice to browse."),
            new PlaceAction("Buy household goods", "Candles, cushions and bits for the home.", 40, 15, 0, 0, 0, 3, SpendKind.None, null, "A few little things to brighten the home.")),
        L("Bank", "Accounts, savings, cards and friendly advice.", OpeningHours.Week((9, 17), (9, 13), null), new PlaceAction("See a teller", "Open an account, deposit or withdraw cash, cash a cheque.", 5, 0, 0, 0, 0, 0, SpendKind.None, "visited_bank", "", "Banking"), new PlaceAction("Credit cards and your score", "Apply for a card, pay a statement, check your credit score.", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Credit"), new PlaceAction("Fraud awareness desk", "Spot the scams that target teens and savers.", 30, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Scam"), new PlaceAction("Ask about saving", "A short chat about putting money aside.", 30, 0, 0, 0, 0, 1, SpendKind.None, null, "The teller suggests paying yourself first: move a little to savings every payday, and look for a savings account with no fee and a good rate.")),
        L("Credit Union", "A small, member-owned bank.", OpeningHours.Week((9, 17), (9, 13), null), new PlaceAction("See a teller", "Open an account, deposit or withdraw cash, cash a cheque.", 5, 0, 0, 0, 0, 0, SpendKind.None, "visited_bank", "", "Banking"), new PlaceAction("Ask about membership", "What does it take to join?", 20, 0, 0, 0, 0, 0, SpendKind.None, null, "Membership is free for locals. Credit unions are owned by their members and often charge lower fees than banks.")),
        L("Gym", "Weights, treadmills and a juice bar.", OpeningHours.Daily(5, 23),
            new PlaceAction("Workout", "Lifting and cardio. A day pass, or free with a membership.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Workout:Gym"),
            new PlaceAction("Juice bar", "A protein shake.", 15, 5, 12, 0, 0, 2, SpendKind.Food, null, "A thick, sweet shake.")),
        L("Clinic", "A walk-in family clinic.", OpeningHours.Week((8, 18), (9, 13), null),
            new PlaceAction("See the nurse", "A quick check-up.", 40, 20, 0, 0, 5, 4, SpendKind.None, null, "All clear. The nurse says to rest and eat well."),
            new PlaceAction("Doctor and pharmacy", "See the doctor or buy medicine.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Clinic"),
            new PlaceAction("Check my health", "See your health score and what to improve.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Health"),
            new PlaceAction("Health advice leaflet", "Pick up a leaflet on sleep and food.", 10, 0, 0, 0, 0, 1, SpendKind.None, null, "Sleep well, eat well, keep clean.")),
        L("Pharmacy", "Medicine, vitamins and toiletries.", OpeningHours.Week((8, 21), (9, 18), (10, 16)),
            new PlaceAction("Medicine and advice", "See the doctor or buy medicine.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Clinic"),
            new PlaceAction("Buy toiletries", "Soap, shampoo and toothpaste.", 15, 7, 0, 0, 25, 1, SpendKind.None, null, "You feel fresher already."),
            new PlaceAction("Buy vitamins", "A bottle of daily vitamins.", 10, 9, 0, 4, 0, 2, SpendKind.None, null, "A little boost to get you through.")),
        L("Dentist", "Gentle family dentistry.", OpeningHours.Weekdays(9, 17),
            new PlaceAction("Dental check-up", "A clean and a polish.", 45, 40, 0, 0, 15, 2, SpendKind.None, null, "Sparkling clean.")),
        L("Vet", "Care for pets and a few strays.", OpeningHours.Week((9, 17), (9, 13), null),
            new PlaceAction("Visit the animals", "Say hello to the patients in the waiting room.", 30, 0, 0, 0, 0, 5, SpendKind.None, null, "A very fluffy cuddle.")),
        L("Police Station", "The local police department.", OpeningHours.Always,
            new PlaceAction("Chat with an officer", "Ask about safety in town.", 15, 0, 0, 0, 0, 1, SpendKind.None, null, "The officer reminds you to lock your door at night.")),
        L("Fire Station", "Engines, ladders and a firefighter or two.", OpeningHours.Always,
            new PlaceAction("Look at the fire engine", "The crew are happy to show you around.", 20, 0, 0, 0, 0, 3, SpendKind.None, null, "You got to sit in the driver's seat.")),
        L("Town Hall", "Permits, records and public notices.", OpeningHours.Weekdays(8, 16),
            new PlaceAction("Read the notice board", "Upcoming events and community news.", 15, 0, 0, 0, 0, 1, SpendKind.None, null, "A town fair is planned for the spring."),
            new PlaceAction("Tax help desk", "File a tax return or practise one with a volunteer.", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Tax"),
            new PlaceAction("Ask about permits", "What would you need to start a business?", 25, 0, 0, 0, 0, 0, SpendKind.None, null, "The clerk hands you a stack of forms. Business permits arrive in a later update.")),
        L("Library", "Quiet rooms, shelves and free internet.", OpeningHours.Week((9, 20), (9, 17), (12, 17)),
            new PlaceAction("Read a book", "Curl up in a reading chair.", 60, 0, 0, -2, 0, 5, SpendKind.None, null, "You lost track of time in a good story."),
            new PlaceAction("Learn strategies", "Take the Learning Anything Strategies lessons.", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Telnelin"),
            new PlaceAction("Study quietly", "Get some homework done.", 90, 0, -6, -8, 0, -1, SpendKind.None, "studied", "A productive study session.", null, 15)),
        L("DMV", "Licences and vehicle registration.", OpeningHours.Weekdays(8, 16),
            new PlaceAction("Licences and permits", "Documents, the driver's handbook, the written test, the road test and your licence.", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Dmv"),
            new PlaceAction("Ask about a licence", "What do you need to start driving?", 15, 0, 0, 0, 0, 0, SpendKind.None, null, "You gather your documents, study the handbook, pass a written test for a learner's permit, practise with an adult and then pass a road test. Tickets add points, and too many suspend your licence.")),
        L("Job Centre", "Local job listings and career advice.", OpeningHours.Weekdays(9, 17),
            new PlaceAction("Job board and applications", "See openings, apply, interview and sign your paperwork.", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Jobs"),
            new PlaceAction("Odd jobs (half a day)", "Yard work and errands for the town. Paid by cheque, with a pay stub.", 240, 0, -20, -15, -15, -2, SpendKind.None, "odd_job", "A tiring half day, but honest work.", null, 30, null, null, 45, "Willow Creek Odd Jobs")),
        L("High School", "Classes run on weekday mornings and afternoons.", OpeningHours.Weekdays(7, 16),
            new PlaceAction("Go to class", "Join the school day.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "SchoolDay"),
            new PlaceAction("Report card and transcript", "Your classes, grades and GPA.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "ReportCard"),
            new PlaceAction("Enrol for classes", "Pick your two electives at the front office.", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Enrol"),
            new PlaceAction("Chat in the hallway", "Catch up with classmates.", 20, 0, 0, 0, 0, 3, SpendKind.None, null, "Good to see friendly faces."),
            new PlaceAction("After-school club", "Chess, coding or basketball with the school clubs.", 60, 0, -6, -4, 0, 6, SpendKind.None, "club", "You had fun and made some friends.", null, 15)),
        L("College / University", "A campus of lecture halls, libraries and lawns.", OpeningHours.Week((7, 22), (8, 18), (10, 18)),
            new PlaceAction("Pay tuition (semester)", "Pay for a semester in cash, by card or with a student loan.", 15, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Tuition"),
            new PlaceAction("Tour the campus", "Walk the quads and peek into the lecture halls.", 45, 0, -3, 0, 0, 4, SpendKind.None, null, "It would be a nice place to study. Enrolment arrives in a later update."),
            new PlaceAction("Study at the library", "A quiet corner among the shelves.", 90, 0, -6, -8, 0, 0, SpendKind.None, "studied", "A good study session on campus.", null, 15)),
        L("Technical School", "Hands-on trades and workshops.", OpeningHours.Weekdays(7, 18),
            new PlaceAction("Visit the workshops", "See students learning a trade.", 40, 0, -3, 0, 0, 3, SpendKind.None, null, "Sparks, sawdust and proud students. Courses arrive in a later update.")),
        L("Dorms", "Student housing.", OpeningHours.Always,
            new PlaceAction("Visit a friend", "Pop in on someone down the hall.", 60, 0, -3, 0, 0, 6, SpendKind.None, null, "Pizza boxes and laughter.")),
        L("Hotel", "Rooms, a bar and a lobby lounge.", OpeningHours.Always,
            new PlaceAction("Rest in the lobby lounge", "A comfy chair and quiet music.", 30, 0, 0, 4, 0, 3, SpendKind.None, null, "A peaceful half hour."),
            new PlaceAction("Stay the night", "A proper bed for the night.", 480, 85, -20, 80, 20, 6, SpendKind.None, null, "A long, comfortable sleep.")),
        L("Apartments", "A block of flats.", OpeningHours.Always,
            new PlaceAction("Visit a neighbour", "Knock on a door and say hi.", 45, 0, -2, 0, 0, 5, SpendKind.None, null, "A friendly chat over tea.")),
        L("Offices North", "Offices for local businesses.", OpeningHours.Weekdays(8, 18),
            new PlaceAction("Read the directory", "Which companies are in here?", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "Accountants, architects and a software start-up.")),
        L("Offices South", "Offices for local businesses.", OpeningHours.Weekdays(8, 18),
            new PlaceAction("Read the directory", "Which companies are in here?", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "A law firm, an insurance agent and a travel agency.")),
        L("Sports Fields", "Open pitches for a pickup game.", OpeningHours.Daily(7, 21),
            new PlaceAction("Play a pickup game", "Join whoever is playing.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Workout:Sports Fields"),
            new PlaceAction("Kick a ball about", "A relaxed kickabout.", 30, 0, -4, 0, 0, 5, SpendKind.None, null, "Just what you needed.")) with { ClickToEnter = false },
        L("School Track", "A running track.", OpeningHours.Daily(6, 21),
            new PlaceAction("Go for a run", "A few laps around the track.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Workout:School Track")) with { ClickToEnter = false },
        L("Park", "Paths, ponds and benches.", OpeningHours.Always,
            new PlaceAction("Jog or stretch", "Run the paths or stretch on the grass.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Workout:Park"),
            new PlaceAction("Walk in the park", "A gentle stroll.", 30, 0, -3, 0, 0, 6, SpendKind.None, null, "Fresh air and birdsong."),
            new PlaceAction("Rest on a bench", "Watch the world go by.", 30, 0, 0, 6, 0, 3, SpendKind.None, null, "You feel rested.")) with { ClickToEnter = false },
        L("Plaza", "The town square.", OpeningHours.Always,
            new PlaceAction("Sit by the fountain", "People-watch for a while.", 20, 0, 0, 3, 0, 4, SpendKind.None, null, "Pigeons, buskers and sunshine.")) with { ClickToEnter = false },
        L("Zoo", "Animals from around the world.", OpeningHours.Week((9, 17), (9, 18), (9, 18)),
            new PlaceAction("Visit the zoo", "See the animals.", 120, 14, -8, 0, 0, 14, SpendKind.None, null, "The monkeys stole the show.")) with { ClickToEnter = false },
        L("Stadium", "Home of the Falcons.", OpeningHours.Daily(10, 23),
            new PlaceAction("Watch a game", "Cheer on the Falcons.", 120, 12, -6, 0, 0, 13, SpendKind.None, null, "What a game! The crowd went wild.", null, 0, 17, 22),
            new PlaceAction("Walk the stands", "Wander the empty stands.", 20, 0, 0, 0, 0, 2, SpendKind.None, null, "Quiet now, but you can imagine the roar.")) with { ClickToEnter = false },
        L("Sports Centre", "A pool and indoor courts.", OpeningHours.Daily(6, 22),
            new PlaceAction("Swim laps", "A refreshing swim.", 50, 5, -8, -6, 6, 8, SpendKind.None, null, "Refreshed.", null, 20)),
        L("Movies", "A cinema showing the latest films.", OpeningHours.Daily(12, 24),
            new PlaceAction("Watch a movie", "Settle in with the lights down.", 120, 11, -4, 0, 0, 12, SpendKind.None, null, "A great movie."),
            new PlaceAction("Buy popcorn", "Salty and warm.", 10, 6, 15, 0, 0, 1, SpendKind.Food, null, "Crunchy.")),
        L("Bowling", "Lanes, shoes and nachos.", OpeningHours.Daily(12, 24),
            new PlaceAction("Bowl a game", "Ten frames of fun.", 60, 9, -4, 0, 0, 9, SpendKind.None, null, "A strike on the last frame!"),
            new PlaceAction("Nachos and a soda", "Pub food.", 15, 8, 30, 0, 0, 1, SpendKind.Food, null, "Cheesy.")),
        L("Arcade", "Retro cabinets and prize tickets.", OpeningHours.Daily(12, 23),
            new PlaceAction("Play the machines", "A roll of tokens.", 45, 5, -3, 0, 0, 7, SpendKind.None, null, "You beat your own high score.")),
        L("Bus Terminal", "The town's bus station.", OpeningHours.Always,
            new PlaceAction("Read the timetable", "Buses run through the day.", 5, 0, 0, 0, 0, 0, SpendKind.None, null, "A single ride costs $2.25. Use the map to take the bus anywhere in town.")),
        L("Gas Station", "Fuel, snacks and drinks.", OpeningHours.Daily(6, 24),
            new PlaceAction("Fill the tank", "Fill up your car at the going price per gallon.", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Fuel"),
            new PlaceAction("Buy a snack", "Chips and a candy bar.", 5, 3, 12, 0, 0, 1, SpendKind.Food, null, "Junk food, but tasty."),
            new PlaceAction("Buy an energy drink", "Cold and fizzy.", 5, 3, 2, 6, 0, 0, SpendKind.Food, null, "A buzz of energy.")),
        L("Car Dealership", "New and used cars.", OpeningHours.Week((9, 19), (9, 17), null),
            new PlaceAction("Browse and buy a car", "See the used cars, work out the real price and choose cash or a loan.", 20, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Car"),
            new PlaceAction("Test drive dreams", "Sit in a few cars and dream.", 30, 0, 0, 0, 0, 4, SpendKind.None, null, "The dealer reminds you that you need a valid driver's licence to buy a car. Get yours at the DMV.")),
        L("Car Wash", "Sparkling clean cars.", OpeningHours.Daily(8, 18),
            new PlaceAction("Watch the cars go through", "Hypnotic bubbles.", 10, 0, 0, 0, 0, 1, SpendKind.None, null, "The brushes spin and the foam flies.")),
        L("Mechanic", "Repairs and servicing.", OpeningHours.Week((8, 18), (8, 13), null),
            new PlaceAction("Chat with the mechanic", "Ask about keeping a car healthy.", 15, 0, 0, 0, 0, 0, SpendKind.None, null, "Oil, tyres and brakes: look after all three.")),
        L("Warehouse", "Storage and deliveries.", OpeningHours.Weekdays(6, 18),
            new PlaceAction("Watch the loading dock", "Forklifts and pallets.", 10, 0, 0, 0, 0, 0, SpendKind.None, null, "Busy but not hiring today.")),
        L("Workshop", "A makers' workshop.", OpeningHours.Weekdays(8, 17),
            new PlaceAction("Peek at the projects", "Benches full of half-built things.", 20, 0, 0, 0, 0, 2, SpendKind.None, null, "Wooden toys, a half-built drone, a very squeaky bicycle.")),
        L("Recycling", "Bins for glass, paper and metal.", OpeningHours.Week((8, 16), (8, 16), null),
            new PlaceAction("Drop off recycling", "Do your bit.", 20, 0, 0, 0, 0, 2, SpendKind.None, null, "A little better for the planet.")),
    };

    /// <summary>
    /// ByKey is the name index behind TryGet, Has and ClickToEnter. It must come after All, since
    /// it reads that array during initialisation. ToDictionary throws on a duplicate key, so two
    /// entries sharing a name would make the whole type fail to initialise on first use. It uses
    /// the default string comparer, which is ordinal and case-sensitive, so "bank" does not find
    /// "Bank".
    /// </summary>
    private static readonly Dictionary<string, LocationDef> ByKey = All.ToDictionary(l => l.Key);

    /// <summary>Which interior map style each location opens, by location name.</summary>
    public static readonly IReadOnlyDictionary<string, string> InteriorStyles =
        new Dictionary<string, string>
        {
            ["Home"]                = "lobby",
            ["Ezi's Grocery Store"] = "shop",
            ["Mall"]                = "shop",
            ["Commercial Plaza"]    = "shop",
            ["Pharmacy"]            = "shop",
            ["Gas Station"]         = "shop",
            ["Cafe"]                = "cafe",
            ["Cafe / Hangout"]      = "cafe",
            ["Bank"]                = "bank",
            ["Credit Union"]        = "bank",
            ["Gym"]                 = "gym",
            ["Clinic"]              = "clinic",
            ["Dentist"]             = "clinic",
            ["Vet"]                 = "clinic",
            ["Police Station"]      = "office",
            ["Town Hall"]           = "office",
            ["DMV"]                 = "office",
            ["Job Centre"]          = "office",
            ["Offices North"]       = "office",
            ["Offices South"]       = "office",
            ["Fire Station"]        = "fire",
            ["Library"]             = "library",
            ["High School"]         = "school",
            ["College / University"]= "school",
            ["Technical School"]    = "school",
            ["Dorms"]               = "lobby",
            ["Hotel"]               = "lobby",
            ["Apartments"]          = "lobby",
            ["Sports Centre"]       = "pool",
            ["Movies"]              = "cinema",
            ["Bowling"]             = "bowling",
            ["Arcade"]              = "arcade",
            ["Bus Terminal"]        = "terminal",
            ["Car Dealership"]      = "showroom",
            ["Car Wash"]            = "garage",
            ["Mechanic"]            = "garage",
            ["Warehouse"]           = "workshop",
            ["Workshop"]            = "workshop",
            ["Recycling"]           = "workshop",
            ["Park"]                = "park",
            ["Plaza"]               = "plaza",
            ["Sports Fields"]       = "field",
            ["School Track"]        = "field",
            ["Zoo"]                 = "zoo",
            ["Stadium"]             = "stadium",
        };

    /// <summary>Every location, in a stable order.</summary>
    public static IReadOnlyCollection<LocationDef> Locations => All;

    /// <summary>Looks a location up by its exact map name. False for names it does not know.</summary>
    public static bool TryGet(string key, out LocationDef def) => ByKey.TryGetValue(key, out def);

    /// <summary>True when a location has a definition.</summary>
    public static bool Has(string key) => ByKey.ContainsKey(key);

    /// <summary>The interior map style a location opens, or null when it has none.</summary>
    public static string InteriorStyleOf(string key) =>
        InteriorStyles.GetValueOrDefault(key);

    /// <summary>A file-friendly name for a location: the map name lower-cased with
    /// spaces and punctuation turned into underscores and apostrophes dropped,
    /// e.g. ezis_grocery_store.</summary>
    public static string PictureNameOf(string key)
    {
        // The builder collects lower-case letters and digits, with at most one underscore between
        // runs of them. Calling this with a null key throws NullReferenceException at
        // ToLowerInvariant. An empty key yields an empty string.
        var sb = new System.Text.StringBuilder();
        // The whole name is lowered first with the invariant culture, so the result does not
        // depend on the machine's locale. For example, "Ezi's Grocery Store" becomes "ezi's
        // grocery store" before the loop walks it one character at a time.
        foreach (char c in key.ToLowerInvariant())
        {
            // This check has to run before the letter-or-digit test. Without it, the apostrophe
            // would fall into the else branch and produce "ezi_s_grocery_store" instead of
            // "ezis_grocery_store".
            if (c == '\'') continue;                       // so an apostrophe leaves no gap
            // Any other character that is not a letter or digit becomes an underscore, but only if
            // the builder is non-empty and does not already end in one. That keeps leading
            // separators out and collapses runs of them. For "Cafe / Hangout", the space after
            // "cafe" adds "_", then the slash and the second space are both skipped, giving
            // "cafe_hangout". char.IsLetterOrDigit also accepts accented and other Unicode
            // letters, so those pass through unchanged.
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        // Leading underscores cannot occur because of the length check, so the Trim only removes a
        // trailing underscore. That happens when a name ends in punctuation or a space: "Plaza!"
        // builds "plaza_" and is returned as "plaza". A name made only of separators returns an
        // empty string.
        return sb.ToString().Trim('_');
    }

    /// <summary>True when a location is reached with Enter rather than walking onto its
    /// tiles. False for unknown names.</summary>
    public static bool ClickToEnter(string key) => ByKey.TryGetValue(key, out var d) && d.ClickToEnter;
}
