using WelneLia.Core.World;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.UI.Tour;

/// <summary>
/// The words Bolt speaks in the home, build and town parts of the tour. Each one is produced
/// as a function of touch so that the controls named match the input of the build being played.
/// </summary>
public static class TourContent
{
    /// <summary>Picks the phone words when the build is driven by touch, and the PC words otherwise.</summary>
    private static string Pick(bool touch, string pc, string phone) => touch ? phone : pc;

    /// <summary>The fourteen steps of the home part.</summary>
    public static IReadOnlyList<TourStep> HomeSteps(HomeTourTargets t) => new List<TourStep>
    {
        new("welcome", _ => "Hi, I'm Bolt! This is your home, and I'll show you how to get around. It takes about two minutes, and you can skip it at any time."),

        new("walk", touch => Pick(touch,
            "Click anywhere on the floor and your character will walk there. Try it!",
            "Tap anywhere on the floor and your character will walk there. Try it!"),
            TourAdvance.Event, "walked"),

        new("look", touch => Pick(touch,
            "To look around, click and drag the ground. The arrow keys or W, A, S, D do the same, and holding the right mouse button turns the view. Try dragging!",
            "To look around, drag the ground with one finger. Twisting two fingers turns the view. Try dragging!"),
            TourAdvance.Event, "panned"),

        new("zoom", touch => Pick(touch,
            "To zoom, roll the mouse wheel or use the Zoom + and Zoom - buttons. You can only zoom out as far as the whole house. Try it!",
            "To zoom, pinch with two fingers or tap the Zoom + and Zoom - buttons. You can only zoom out as far as the whole house. Try it!"),
            TourAdvance.Event, "zoomed", Target: t.Zoom, Pose: BoltPose.Point),

        new("needs", _ => "These bars are how your character is doing: Hunger, Sleep, Hygiene and Mood. They go down as time passes. When they run low, your mood and your results at school and work suffer.",
            Target: t.Needs, Pose: BoltPose.Point),

        new("fridge", touch => Pick(touch,
            "Hungry? Click the fridge. Your character walks over and opens it. Go on!",
            "Hungry? Tap the fridge. Your character walks over and opens it. Go on!"),
            TourAdvance.Event, "ate", Target: t.Fridge, Pose: BoltPose.Point),

        new("bed", _ => "The bed fills your Sleep bar and the shower fills Hygiene. Sleeping always lasts until 6 in the morning. Other things in the house, like the sofa and the TV, lift your Mood.",
            Target: t.Bed, Pose: BoltPose.Point),

        new("phone", touch => Pick(touch,
            "Your phone is down here. Click it to open it!",
            "Your phone is down here. Tap it to open it!"),
            TourAdvance.Event, "phoneOpened", Target: t.Phone, Pose: BoltPose.Point),

        new("apps", _ => "Everything you need is in your phone: your Inbox, Banking and Budget, Jobs, School, Health and the Map for getting around town. Check it often!",
            Target: t.Phone, Pose: BoltPose.Point),

        new("journal", _ => "The Journal lists tasks that teach real-life skills, like saving money. Open it whenever you want something to do.",
            Target: t.Journal, Pose: BoltPose.Point),

        new("build", _ => "Build Mode lets you redecorate. Pick furniture, walls and floors, then place them in your house. Have a look when you're ready.",
            Target: t.Build, Pose: BoltPose.Point),

        new("xp", touch => Pick(touch,
            "This is your XP. XP pays for your time in the game: 4 XP buys one minute of play. Click it any time to see how to get more.",
            "This is your XP. XP pays for your time in the game: 4 XP buys one minute of play. Tap it any time to see how to get more."),
            Target: t.Xp, Pose: BoltPose.Point),

        new("time", touch => Pick(touch,
            "These buttons pause the game or speed time up. Space pauses too. The X saves your game and closes it, and the game also saves itself every so often.",
            "These buttons pause the game or speed time up. The X saves your game and closes it, and the game also saves itself every so often."),
            Target: t.Dock, Pose: BoltPose.Point),

        new("town", touch => Pick(touch,
            "Ready to see the town? Click Town to head outside!",
            "Ready to see the town? Tap Town to head outside!"),
            TourAdvance.Event, "townClicked", Target: t.Town, Pose: BoltPose.Point),
    };

    /// <summary>The ten steps of the build part.</summary>
    public static IReadOnlyList<TourStep> BuildSteps(BuildTourTargets t) => new List<TourStep>
    {
        new("welcome", _ => "Welcome to Build Mode! Here is a quick look at how it works. You can skip it any time."),

        new("look", touch => Pick(touch,
            "To look around, click and drag the empty ground. The mouse wheel zooms and the right mouse button turns the view. Try dragging!",
            "To look around, drag the empty ground with one finger. Two fingers pinch to zoom and twist to turn the view. Try dragging!"),
            TourAdvance.Event, "buildPanned"),

        new("tray", touch => Pick(touch,
            "Your items are down here. Scroll the row to see more, switch between Walls, Floors, Furniture, Doors and Bathroom with the tabs, or search by name. Click an item to choose it.",
            "Your items are down here. Swipe the row to see more, switch between Walls, Floors, Furniture, Doors and Bathroom with the tabs, or search by name. Tap an item to choose it."),
            Target: t.Tray, Pose: BoltPose.Point),

        new("place", touch => Pick(touch,
            "Now choose some furniture, then click in your house where it should go.",
            "Now choose some furniture, then tap in your house where it should go."),
            TourAdvance.Event, "buildGhost"),

        new("adjust", touch => Pick(touch,
            "Drag it until it sits just right. Blue means it fits, red means it can't go there and a note tells you why. Rotate turns it, X puts it away and Place buys it.",
            "Drag it until it sits just right. Blue means it fits, red means it can't go there and a note tells you why. Rotate turns it, X puts it away and Place buys it.")),

        new("select", touch => Pick(touch,
            "To change something you already placed, click it. If an item is still chosen, press Edit placed items first.",
            "To change something you already placed, tap it. If an item is still chosen, press Edit placed items first."),
            TourAdvance.Event, "buildSelected"),

        new("edit", _ => "A bar appears over it: Rotate turns it, Copy places another one like it, Sell gives some of your money back, and Done lets go. You can also drag it to a new spot. Things lose value as soon as you own them, like a second-hand bike, so selling something you already bought gets you less than you paid. This is called depreciation."),

        new("walls", touch => Pick(touch,
            "For walls and floors, choose one, click where it starts, then click the far end and press Build. Press Line to switch it to Room and a whole room's walls go up at once. Dragging the ground still moves the view.",
            "For walls and floors, choose one, tap where it starts, then tap the far end and press Build. Press Line to switch it to Room and a whole room's walls go up at once. Dragging the ground still moves the view."),
            Target: t.Tabs, Pose: BoltPose.Point),

        new("undo", _ => "Made a mistake? Undo and Redo take back and bring back your last changes.",
            Target: t.Undo, Pose: BoltPose.Point),

        new("help", _ => "Press How to build any time to see this again. Have fun!",
            Target: t.Help, Pose: BoltPose.Cheer),
    };

    /// <summary>The six steps of the town part.</summary>
    public static IReadOnlyList<TourStep> TownSteps(TownTourTargets t) => new List<TourStep>
    {
        new("welcome", touch => Pick(touch,
            "This is your town! Click the ground, or a building, and your character walks there.",
            "This is your town! Tap the ground, or a building, and your character walks there.")),

        new("camera", touch => Pick(touch,
            "Drag the map to look around, roll the mouse wheel to zoom, and press C to bring the camera back to your character.",
            "Drag the map with one finger to look around. Use the zoom slider to zoom, and tap Follow to bring the camera back to your character."),
            Target: t.Zoom, Pose: BoltPose.Point),

        new("map", touch => Pick(touch,
            "To go somewhere far away, open the Map on your phone, pick a building, and choose to walk, take the bus or drive. Open it now!",
            "To go somewhere far away, open the Map on your phone, pick a building, and choose to walk, take the bus or drive. Open it now!"),
            TourAdvance.Event, "mapOpened", Target: t.Phone, Pose: BoltPose.Point),

        new("bus", touch => Pick(touch,
            "On the bus you wait at the stop, then ride. Clicking the map won't make you walk away: the Skip ride button is the only way off.",
            "On the bus you wait at the stop, then ride. Tapping the map won't make you walk away: the Skip ride button is the only way off.")),

        new("buildings", _ => "Go into buildings to shop, bank, work or learn. School runs from 8 to 3, and you'll get a reminder before school and before any shift you have."),

        new("home", touch => Pick(touch,
            "The Home button brings you back to your house, and the X saves and closes the game. You can replay this tour in Settings. Have fun!",
            "The Home button brings you back to your house, and the X saves and closes the game. You can replay this tour in Settings. Have fun!"),
            Target: t.Home, Pose: BoltPose.Cheer),
    };
}
