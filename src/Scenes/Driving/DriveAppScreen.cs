/*
 * Shows the phone's driving summary and starts drives. Each frame it draws three cards: the
 * licence stage from DrivingService, the active car with insurance and fuel from FuelService and
 * InsuranceService, and two drive buttons. A drive starts by storing a DriveRequest in
 * Town2DScreen.StartDriveNow and popping this screen, leaving the town screen to act on it. Both
 * drive buttons stay disabled unless the static InTown flag is true.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes.Driving;

/// <summary>
/// The driving app on the phone. It starts a free or practice drive and shows your
/// licence, your car and your records.
/// </summary>
public sealed class DriveAppScreen : ImmediateScreen
{
    /// <summary>True on the town map, where a drive can start. Set by the town screen.</summary>
    public static bool InTown;

    protected override UiArea Area => UiArea.Town;

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        SaveModel save = GameState.Instance.Save;
        DrivingState d = save.Driving;
        DrivingRules rules = DrivingRules.Current;

        Rectangle panel = PanelBounds;
        int x = panel.X + 30;
        int w = panel.Width - 60;
        // A false return ends the frame before any card is drawn.
        if (!Frame("Driving", "Free drive, practice and your driving record.")) return;
        int top = panel.Y + 84;

        // --- The licence summary ---------------------------------------------------
        Rectangle licence = new Rectangle(x, top, w, 128);
        Card(licence);
        Text("Licence", licence.X + 16, licence.Y + 10, Theme.Text);
        // Any stage not listed here, including the default one, shows "No permit yet."
        string status = DrivingService.Stage(save) switch
        {
            DrivingStage.Licensed => $"Licensed driver: {d.LicenceNumber}, valid until {DrivingService.DateText(d.LicenceExpiresDay)}.",
            DrivingStage.Suspended => "Licence suspended.",
            DrivingStage.Permit => "Learner's permit until " + DrivingService.DateText(d.PermitExpiresDay) + ": practice with an adult.",
            _ => "No permit yet.",
        };
        // Green only when MayDriveAlone holds, so a permit holder's line stays muted.
        Text(status, licence.X + 16, licence.Y + 10 + Font.LineSpacing + 4,
             DrivingService.MayDriveAlone(save) ? Theme.Success : Theme.TextMuted);
        // Licence holders see their active points; everyone else sees practice hours and night
        // hours.
        if (d.HasLicence)
            Text($"Points: {DrivingService.ActivePoints(save)} (a suspension at {rules.SuspensionPoints}).",
                 licence.X + 16, licence.Y + 10 + 2 * (Font.LineSpacing + 4), Theme.TextMuted);
        else
            Text($"Practice so far: {DrivingService.H(d.PracticeHours)} of {DrivingService.H(rules.PracticeHours)} hours, " +
                 $"{DrivingService.H(d.NightHours)} of {DrivingService.H(rules.NightHours)} at night.",
                 licence.X + 16, licence.Y + 10 + 2 * (Font.LineSpacing + 4), Theme.TextMuted);
        Wrapped("Next: " + DrivingService.NextStep(save), licence.X + 16,
                licence.Y + 10 + 3 * (Font.LineSpacing + 4), w - 32, Theme.Text);

        // --- Your car --------------------------------------------------------------
        top = licence.Bottom + 10;
        OwnedCar car = FuelService.ActiveCar(save);
        Rectangle carCard = new Rectangle(x, top, w, 96);
        Card(carCard);
        Text("Your car", carCard.X + 16, carCard.Y + 10, Theme.Text);
        if (car == null)
        {
            Text("You do not have a car yet. Visit the Car Dealership (you need a licence).",
                 carCard.X + 16, carCard.Y + 10 + Font.LineSpacing + 4, Theme.TextMuted);
        }
        else
        {
            // The car counts as insured when any auto policy exists in the finance state.
            bool insured = InsuranceService.Policy(save.Finance, InsuranceKind.Auto) != null;
            Text(car.Name + "   -   " + (insured ? "insured" : "NOT insured"),
                 carCard.X + 16, carCard.Y + 10 + Font.LineSpacing + 4,
                 insured ? Theme.Success : Theme.Warning);

            // The fraction of the tank drives the colours: below 0.15 is danger, below 0.3 is
            // warning. At 0.2 the bar is in the warning colour while the text stays muted.
            float share = (float)FuelService.Share(car);
            // The "0.#" format shows at most one decimal. Replace forces a decimal point even
            // where the current culture formats with a comma.
            Text($"Fuel: {FuelService.Level(car):0.#} of {FuelService.SpecFor(car).TankGallons:0.#} gallons".Replace(',', '.'),
                 carCard.X + 16, carCard.Y + 10 + 2 * (Font.LineSpacing + 4),
                 share < 0.15f ? Theme.Danger : Theme.TextMuted);
            Bar(new Rectangle(carCard.Right - 260, carCard.Y + 14, 240, 14), share,
                share < 0.15f ? Theme.Danger : share < 0.3f ? Theme.Warning : Theme.Success);
        }

        // --- Starting a drive ------------------------------------------------------
        top = carCard.Bottom + 14;
        string tripBlocker = FuelService.TripBlocker(save);
        // A free drive needs the town map and no trip blocker. A practice drive needs the town map
        // and a valid permit, and does not consult the trip blocker.
        bool canFree = InTown && tripBlocker == null;
        bool canPractice = InTown && DrivingService.HasValidPermit(save);

        if (Btn("free", "Free drive in your car", new Rectangle(x, top, 360, 52),
                ButtonStyle.Primary, enabled: canFree))
        {
            // The request is stored before Pop so that it is already waiting when this screen
            // closes.
            Town2DScreen.StartDriveNow = new DriveRequest(DriveMode.Trip, 0, "");
            Screens.Pop();
            return;
        }
        if (Btn("practice", "Practice drive (with an adult)", new Rectangle(x + 380, top, 380, 52),
                ButtonStyle.Secondary, enabled: canPractice))
        {
            Town2DScreen.StartDriveNow = new DriveRequest(DriveMode.Practice, 60, "");
            Screens.Pop();
            return;
        }
        top += 64;
        // Not being in town is explained first; the trip blocker is shown only when in town.
        if (!InTown)
            top += Wrapped("Go out into town first: driving starts from the road.", x, top, w, Theme.Warning) + 4;
        else if (!canFree && tripBlocker != null)
            top += Wrapped("Free drive: " + tripBlocker, x, top, w, Theme.Warning) + 4;
        top += Wrapped("In a free drive you pick the turns: signal left or right and the car takes " +
                       "that turn at the next junction (no signal goes straight on). To drive to a " +
                       "building, choose it on the Map and pick Drive: the car signals and turns by " +
                       "itself, and you manage the pedals.",
                       x, top, w, Theme.TextMuted) + 4;

        MessageLine();
    }
}
