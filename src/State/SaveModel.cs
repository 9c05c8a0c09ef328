/*
 * Holds everything a player's game saves, as settable properties whose initializers describe a
 * brand-new game. Each instance gets its own quest, finance, job, school, health and driving state
 * objects. SaveMigrator reads SchemaVersion and StartTutorialCompleted from here and backfills the
 * fields that later versions added, so a model built in code needs no migration while a loaded
 * older save does.
 */
using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.Jobs;
using WelneLia.Core.Quests;
using WelneLia.Core.School;

namespace WelneLia.Core.State;

/// <summary>
/// One piece of furniture in the house, placed by grid column and row, with its rotation stored as
/// a whole number of turns.
/// </summary>
public class PlacedItem
{
    public string Kind { get; set; } = "";
    public int Col { get; set; }
    public int Row { get; set; }
    public int RotationTurns { get; set; }
}

public class SaveModel
{
    public bool PaidThisWeek { get; set; }
    public bool EziStoreJob { get; set; }


    /// <summary>
    /// SaveMigrator copies this count into Finance.LastFinanceDay, Jobs.LastProcessedDay and
    /// Health.LastRollDay when it upgrades a save past versions 2, 3 and 5.
    /// </summary>
    public int Days { get; set; }
    public double InJob { get; set; }
    public double InChores { get; set; }
    public double Tax { get; set; }
    public double ExFood { get; set; }
    public double GrossIncome { get; set; }
    public double NetIncome { get; set; }
    public double GrossExpense { get; set; }
    /// <summary>
    /// Wallet below repeats 500 as a literal rather than reading this constant, so the two have to
    /// be changed together.
    /// </summary>
    public const double StartingWallet = 500;

    public double Hunger { get; set; } = 100;
    /// <summary>
    /// The shop currency the player buys with, kept apart from Wallet.
    /// </summary>
    public double TelnelinDollars { get; set; } = 100;
    public double Hygiene { get; set; } = 100;
    public double Sleep { get; set; } = 100;
    public double Mood { get; set; } = 70;
    public double ExEntertainment { get; set; } = 15;
    public double ExPhone { get; set; } = 10;
    public double ExTransport { get; set; } = 25;
    public double ExClothing { get; set; } = 15;
    public double ExSchool { get; set; } = 5;
    public double ExSocial { get; set; } = 10;
    public double GameTimeSeconds { get; set; } = 46800.0;
    public double Wallet { get; set; } = 500;
    public string SaveGame { get; set; } = "0";
    public int TourBuildStep { get; set; } = -1;
    public bool TourOffered { get; set; } = true;
    public int SchoolHealth { get; set; } = 5;
    public string SubscriptionTier { get; set; } = "0";
    /// <summary>
    /// A model built in code starts at the current version and counts as fully migrated.
    /// IsFromNewerBuild compares a loaded value against CurrentSchemaVersion, and raising that
    /// constant means adding a matching block to SaveMigrator.Migrate.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public const int CurrentSchemaVersion = 9;
    public bool MondayDone { get; set; }
    public bool TuesdayDone { get; set; }
    public bool WednesdayDone { get; set; }
    public bool ThursdayDone { get; set; }
    public bool FridayDone { get; set; }
    public bool AtSchool { get; set; }
    /// <summary>
    /// Whether the original start tutorial was finished; read when an older
    /// save is migrated to the tour.
    /// </summary>
    public bool StartTutorialCompleted { get; set; }
    public int TutorialStep { get; set; }
    /// <summary>
    /// Progress through the home part of the tour; -1 when there is nothing
    /// left to show.
    /// </summary>
    public int TourHomeStep { get; set; }
    /// <summary>
    /// Progress through the town part of the tour; see TourHomeStep.
    /// </summary>
    public int TourTownStep { get; set; }
    public int TourBuildVersion { get; set; }
    public int YardGardenVersion { get; set; }
    public int TutorialPage { get; set; }
    public bool AtWork { get; set; }
    /// <summary>
    /// These initializers only cover new games. SaveMigrator still guards each of them with ??=
    /// before writing into it, so a null here from an older save is replaced.
    /// </summary>
    public FinanceState Finance { get; set; } = new();
    public JobState Jobs { get; set; } = new();
    public SchoolState School { get; set; } = new();
    public int SchoolEvents { get; set; }
    public HealthState Health { get; set; } = new();
    public string LastPlace { get; set; } = "";
    public string TownArea { get; set; } = "";
    public DrivingState Driving { get; set; } = new();
    public bool MovementHowTo { get; set; }
    public int SchoolScore { get; set; }
    public int SchoolRemindedDay { get; set; } = -1;
    public QuestState Quests { get; set; } = new();
    public List<GameNotification> Notifications { get; set; } = new();
    public string? UserId { get; set; }
    public int UsersXp { get; set; }
    /// <summary>
    /// Where the player was standing when they last saved, in town space.
    /// </summary>
    public float TownX { get; set; }
    public float TownY { get; set; }
    public int SchoolDaysAttended { get; set; }
    public int SchoolDaysSkipped { get; set; }
    public int StarterHomeLayoutVersion { get; set; }

    public int PreviousDayIndex { get; set; } = -1;

    public string SelectedCharacter { get; set; } = "PlayerFemaleWhite";
    public string PlayerName { get; set; } = "player";
    public CharacterAppearance Appearance { get; set; } = CharacterAppearance.Default;
    /// <summary>
    /// The initializer calls the builder once per instance, so each save gets its own set and
    /// unlocking a key on one save leaves another untouched.
    /// </summary>
    public HashSet<string> UnlockedCosmeticKeys { get; set; } = DefaultUnlockedCosmeticKeys();

    /// <summary>
    /// Unions the keys of every CharacterCatalog category and then adds "Scarf". Because the result
    /// is a set, a key found in two categories is stored only once.
    /// </summary>
    private static HashSet<string> DefaultUnlockedCosmeticKeys()
    {
        var keys = new HashSet<string>();
        keys.UnionWith(CharacterCatalog.BodyTypes.Keys);
        keys.UnionWith(CharacterCatalog.Hairstyles.Keys);
        keys.UnionWith(CharacterCatalog.Tops.Keys);
        keys.UnionWith(CharacterCatalog.Bottoms.Keys);
        keys.UnionWith(CharacterCatalog.Outfits.Keys);
        keys.UnionWith(CharacterCatalog.Shoes.Keys);
        keys.UnionWith(CharacterCatalog.Hats.Keys);
        keys.UnionWith(CharacterCatalog.Glasses.Keys);
        keys.Add("Scarf");
        return keys;
    }

    public double HomeworkGrade { get; set; } = 50;

    // The week index when homework was last processed.
    public int LastHomeworkWeek { get; set; } = -1;

    /// <summary>
    /// Which building's stage this house is on.
    /// </summary>
    public string HouseStageId { get; set; } = "starter";
    /// <summary>
    /// SaveMigrator's version 3 block relies on this empty-list default and backfills nothing for
    /// it.
    /// </summary>
    public List<SavedLayout> SavedLayouts { get; set; } = new();
    public List<PlacedItem> PlacedFurniture { get; set; } = new();

    /// <summary>
    /// Seven short names starting from Sunday, so index 0 is "Sun" and index 6 is "Sat".
    /// </summary>
    public static readonly string[] DaysOfWeek = { "Sun", "Mon", "Tues", "Wed", "Thurs", "Fri", "Sat" };
}
