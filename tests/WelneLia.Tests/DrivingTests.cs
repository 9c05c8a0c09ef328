/*
 * Each test starts from a new game and reloads DrivingRules and DrivingContent. The class
 * snapshots the static handoff fields of Town2DScreen, DriveAppScreen and DmvScreen when it is
 * built, then restores them in Dispose along with the pointer and an empty screen stack, so
 * nothing leaks into the next test. Screen tests turn panel and HUD layout numbers into click
 * points and drive the fixture through Click and Frame. Road tests run, each frame in this order:
 * HUD input, pedals into the session, traffic update, then the session's monitor. Helpers such as
 * Drive skip the HUD and set the target speed directly.
 */
using System.Collections;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes;
using WelneLia.Core.Scenes.Driving;
using WelneLia.Core.School;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The DMV and the phone's driving app opened on the test game's screen manager and clicked through
/// the pointer, and road tests driven through the drive HUD over a DriveSession on a small road
/// graph, frame by frame as the town runs them. The rules (documents, practice logging, signals,
/// tickets, suspension, fuel) are tested on DrivingService, DriveSession and FuelService; buying
/// fuel at the gas station is the place menu's action (TownDataTests) over FuelService.
/// </summary>
[Collection(GameFixture.Collection)]
public sealed class DrivingTests : IDisposable
{
    /// <summary>
    /// One frame of 1/30 s, used for every drive step.
    /// </summary>
    const float Dt = 1f / 30;

    readonly GameFixture _game;
    /// <summary>
    /// xUnit builds a new instance for each test, so this snapshot holds the values from before
    /// that test ran.
    /// </summary>
    readonly (DriveRequest?, string?, string?, DriveRequest?, bool, int) _statics =
        (Town2DScreen.NextDrive, Town2DScreen.NextArea, Town2DScreen.NextDoorLot, Town2DScreen.StartDriveNow, DriveAppScreen.InTown, DmvScreen.NextTab);
    SpriteBatch _batch = null!;
    SpriteFont _font = null!;
    TownTraffic _traffic = null!;
    DriveSession _drive = null!;
    DriveHud _hud = null!;

    public DrivingTests(GameFixture game)
    {
        _game = game;
        // The batch and font are made through Run, like every other graphics call here.
        _game.Run(() =>
        {
            _batch = new SpriteBatch(_game.GraphicsDevice);
            _font = _game.Content.Load<SpriteFont>("Fonts/DebugFont");
        });
    }

    public void Dispose()
    {
        (Town2DScreen.NextDrive, Town2DScreen.NextArea, Town2DScreen.NextDoorLot, Town2DScreen.StartDriveNow, DriveAppScreen.InTown, DmvScreen.NextTab) = _statics;
        PointerInput.SetStateForTests(0, 0, false);
        // Every screen is popped so the next test opens its screens on an empty stack.
        _game.Run(() => { while (_game.Screens.Depth > 0) _game.Screens.Pop(); _batch.Dispose(); });
    }

    /// <summary>A screen that stands in for one the screen under test leaves for.</summary>
    sealed class Elsewhere : GameScreen
    {
        public override void Update(GameTime gameTime) { }
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    static SaveModel NewGame()
    {
        GameState.Instance.ResetToNewGame();
        // Rules and content are reloaded after the reset, so fees and question counts come from
        // content files.
        DrivingRules.LoadFromContent();
        DrivingContent.LoadFromContent();
        return GameState.Instance.Save;
    }

    /// <summary>A permit holder who has done the practice and held the permit long enough.</summary>
    static SaveModel ReadyForRoadTest()
    {
        var save = NewGame();
        var d = save.Driving;
        d.HasPermit = true;
        // With the permit issued on day 0, the three-day hold shown in the booking test has passed
        // by day 5. A new game starts the wallet at 500, which the fee checks build on.
        d.PermitIssuedDay = 0;
        d.PermitExpiresDay = 90;
        d.PracticeDone = d.NightDone = true;
        save.Days = 5;
        return save;
    }

    /// <summary>A main road west to east (nodes 0, 1, 2) with a short side road south from node 1 to node 3.</summary>
    static TownTraffic TJunction() => new(new RoadGraph(new[]
    {
        new[] { new Vector2(-60, 0), new Vector2(0, 0), new Vector2(60, 0) },
        new[] { new Vector2(0, 0), new Vector2(0, 30) },
    }));

    /// <summary>
    /// The loop runs at most 3000 frames, about 100 s, and stops early when the session finishes or
    /// the condition holds. The gas pedal stays up, so speed comes only from SetTargetMph.
    /// </summary>
    static void Drive(TownTraffic traffic, DriveSession s, Func<bool> until, double hour = 12, bool brake = false)
    {
        for (int i = 0; i < 3000 && !s.Finished && !until(); i++)
        {
            s.Control(Dt, false, brake, false);
            traffic.Update(Dt, hour);
            s.Monitor(Dt, Dt, hour);
        }
    }

    // --- Screens ---------------------------------------------------------------------------

    /// <summary>ImmediateScreen.PanelBounds.</summary>
    static Rectangle Panel => Layout.Panel(1040, 640);

    T Open<T>(string name, Func<T> screen) where T : GameScreen
    {
        // The pointer is released first so a button still held from an earlier step cannot
        // register as a press. After navigating, one frame runs so the screen can lay itself out.
        PointerInput.SetStateForTests(0, 0, false);
        _game.Run(() => { _game.Screens.Register(name, screen); _game.Screens.NavigateToNow(name); });
        _game.Frame();
        return (T)_game.Screens.Current;
    }

    /// <summary>
    /// The 60 px subtracted is the 30 px padding on each side of the panel.
    /// </summary>
    int Lines(string text) => TextWrap.Lines(_font, text, Panel.Width - 60).Count;

    /// <summary>The DMV's content top, under its wrapped "Next:" line.</summary>
    int DmvTop(SaveModel save) =>
        Panel.Y + 84 + Lines("Next: " + DrivingService.NextStep(save)) * (_font.LineSpacing + 4) + 6;

    /// <summary>Answers every question of the DMV's written test, each right or each wrong. Which
    /// option is right is the run's own (shuffled) secret, read from the screen.</summary>
    void AnswerTheWrittenTest(DmvScreen dmv, bool right)
    {
        var save = GameState.Instance.Save;
        // The quiz run is private, so it is read by reflection to learn the shuffled correct
        // index.
        var run = (QuizRun)typeof(DmvScreen).GetField("_run", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dmv)!;
        // "Check answer", then "Next", in the bottom right of the test area.
        var check = new Point(Panel.Right - 30 - 90, Panel.Bottom - 30 - 54 + 24);
        while (run.Current is { } q)
        {
            // A wrong pick is the next option, wrapping round: with four options and answer 3, the
            // test picks 0.
            int pick = right ? q.CorrectIndex : (q.CorrectIndex + 1) % q.Options.Count;
            // Options start below the content top, one line plus 6 px, the wrapped prompt lines
            // plus 8 px. Each option is 54 px tall, and the click lands 23 px into it.
            int options = DmvTop(save) + _font.LineSpacing + 6 + Lines(q.Q.Prompt) * (_font.LineSpacing + 4) + 8;
            _game.Click(new Point(Panel.X + 30 + 100, options + pick * 54 + 23));
            // Each question takes two presses at the same point before Current moves on.
            _game.Click(check);
            _game.Click(check);
        }
    }

    // --- The drive HUD (its cells as DriveHud lays them out on the view) -------------------

    static Rectangle Strip
    {
        // The strip is at most 780 px wide and at most the view width minus 340 px, centred, at y
        // 602 and 104 px tall.
        get { int w = Math.Min(780, Layout.Width - 340); return new((Layout.Width - w) / 2, 602, w, 104); }
    }
    static Point RightSignal => new(Strip.X + 8 + 82 + 39, Strip.Center.Y);
    static Point Gas => new(Strip.Right - 8 - 46, Strip.Center.Y);
    static Point Brake => new(Strip.Right - 8 - 92 - 6 - 64, Strip.Center.Y);
    static Point ParkingTap => new(Layout.Width / 2, 96 + 190 - 62 + 24);

    void StartDrive(TownTraffic traffic, DriveSession drive)
    {
        (_traffic, _drive) = (traffic, drive);
        PointerInput.SetStateForTests(0, 0, false);
        // The HUD is built through Run because its constructor takes the content manager.
        _game.Run(() => _hud = new DriveHud(_game.Content));
    }

    /// <summary>Frames as the town runs a drive: the HUD reads the pointer, the session takes the
    /// pedals, the traffic moves, the session watches, and the HUD is drawn over it.</summary>
    void HudFrames(Func<bool> until, int most = 3000) => _game.Run(() =>
    {
        for (int i = 0; i < most && !_drive.Finished && !until(); i++)
        {
            // The HUD turns the pointer state into pedal input. The hour is fixed at noon.
            var input = _hud.Update(_drive, Dt);
            _drive.Control(Dt, input.Gas, input.Brake, input.Handbrake);
            _traffic.Update(Dt, 12);
            _drive.Monitor(Dt, Dt, 12);
            _batch.Begin();
            _hud.Draw(_batch, _font, _drive, "Road test");
            _batch.End();
        }
    });

    /// <summary>
    /// The pointer stays down for every frame until the condition holds, then is released without
    /// another frame.
    /// </summary>
    void Hold(Point p, Func<bool> until)
    {
        PointerInput.SetStateForTests(p.X, p.Y, true);
        HudFrames(until);
        PointerInput.SetStateForTests(p.X, p.Y, false);
    }

    /// <summary>
    /// Exactly one frame pressed and one frame released, so a HUD button sees one press.
    /// </summary>
    void Tap(Point p)
    {
        PointerInput.SetStateForTests(p.X, p.Y, true);
        HudFrames(() => false, 1);
        PointerInput.SetStateForTests(p.X, p.Y, false);
        HudFrames(() => false, 1);
    }

    // --- Jobs ------------------------------------------------------------------------------

    [Fact]
    public void ReadingTheHandbookThenFailingAndPassingTheWrittenTestAtTheDmv()
    {
        var save = NewGame();
        save.Driving.DocumentsDone = true;
        DmvScreen.NextTab = 1;   // the Handbook
        var dmv = Open("Dmv", () => new DmvScreen());
        // Lesson cards in two columns under the count line; each lesson is paged to its end.
        int lessons = DrivingContent.Lessons.Count, perColumn = (lessons + 1) / 2, cardW = (Panel.Width - 60 - 12) / 2;
        for (int i = 0; i < lessons; i++)
        {
            int gridY = DmvTop(save) + 52 + _font.LineSpacing + 10;
            _game.Click(new Point(Panel.X + 30 + i / perColumn * (cardW + 12) + cardW / 2, gridY + i % perColumn * 68 + 31));
            // One click per paragraph pages through the lesson; the last click finishes it.
            foreach (var _ in DrivingContent.Lessons[i].Paragraphs)
                _game.Click(new Point(Panel.Right - 30 - 110, Panel.Bottom - 56 - 48 + 22));   // Next page, then Done reading
        }
        Assert.True(save.Driving.StudyDone);

        // Tabs are 196 px apart, so index 2 is the third tab.
        _game.Click(new Point(Panel.X + 30 + 2 * 196 + 94, DmvTop(save) + 20));   // the Written test tab
        _game.Click(GameFixture.ButtonOf(dmv, "startwritten").Bounds.Center);
        AnswerTheWrittenTest(dmv, right: false);
        Assert.False(DrivingService.HasValidPermit(save));
        Assert.Contains("retake", DrivingService.WrittenBlocker(save));

        // The retake is blocked on the day of the failure; a new day allows it.
        save.Days++;
        _game.Frame();
        _game.Click(GameFixture.ButtonOf(dmv, "startwritten").Bounds.Center);
        AnswerTheWrittenTest(dmv, right: true);
        Assert.Equal(DrivingStage.Permit, DrivingService.Stage(save));
        Assert.Equal(100, save.Driving.LastWrittenPercent);
        Assert.Equal(500 - 25 - 10, save.Wallet, 2);   // the permit fee, then the retake fee
        // The retake passes on day 1, so the permit runs 90 days, to day 91.
        Assert.Equal(91, save.Driving.PermitExpiresDay);
    }

    [Fact]
    public void BookingTheRoadTestAtTheDmvWaitsOutThePermitHoldThenPaysAndHandsTheTownTheDrive()
    {
        var save = ReadyForRoadTest();
        // Day 2 is still inside the hold: the booking click leaves the screen, the attempt count
        // and the wallet as they were.
        save.Days = 2;
        DmvScreen.NextTab = 3;   // Road test
        _game.Run(() => _game.Screens.Register("Town2D", () => new Elsewhere()));
        var dmv = Open("Dmv", () => new DmvScreen());
        Assert.Contains("1 more", DrivingService.RoadTestBlocker(save));
        _game.Click(GameFixture.ButtonOf(dmv, "bookroad").Bounds.Center);
        Assert.Same(dmv, _game.Screens.Current);
        Assert.Equal(0, save.Driving.RoadTestAttempts);

        save.Days = 3;
        _game.Frame();
        _game.Click(GameFixture.ButtonOf(dmv, "bookroad").Bounds.Center);
        // Booking on day 3 costs 20, counts one attempt, and hands the drive to the town through
        // Town2DScreen's statics.
        Assert.Equal(500 - 20, save.Wallet, 2);
        Assert.Equal(1, save.Driving.RoadTestAttempts);
        Assert.IsType<Elsewhere>(_game.Screens.Current);
        Assert.Equal(new DriveRequest(DriveMode.RoadTest, 0, "DMV"), Town2DScreen.NextDrive);
        Assert.Equal("DMV", Town2DScreen.NextDoorLot);
    }

    [Fact]
    public void TheDrivingAppHandsAFreeDriveToTheTown()
    {
        var save = ReadyForRoadTest();
        save.Driving.HasLicence = true;
        save.Finance.Cars.Add(new OwnedCar { Name = "Used sedan" });
        Assert.True(InsuranceService.Buy(save, InsuranceService.PlanOf("auto_liability")!).Ok);
        DriveAppScreen.InTown = true;
        Open("Town2D", () => new Elsewhere());
        _game.Run(() => { _game.Screens.Register("DriveApp", () => new DriveAppScreen()); _game.Screens.Push("DriveApp"); });
        _game.Frame();
        // Under the licence card (128 tall) and the car card (96), 10 and 14 apart.
        _game.Click(new Point(Panel.X + 30 + 180, Panel.Y + 84 + 128 + 10 + 96 + 14 + 26));   // Free drive in your car
        Assert.Equal(new DriveRequest(DriveMode.Trip, 0, ""), Town2DScreen.StartDriveNow);
        Assert.IsType<Elsewhere>(_game.Screens.Current);
    }

    [Fact]
    public void ARoadTestOnTheHudSignalsItsTurnParksAndPasses()
    {
        var save = ReadyForRoadTest();
        var traffic = TJunction();
        // The car starts on the edge from node 0 to node 1 with node 3 listed next, so its way
        // goes onto the side road.
        var car = traffic.AddPlayerCar(null, 2.4f, 0, 1, 30, new[] { 3 });
        StartDrive(traffic, new DriveSession(traffic, save, DriveMode.RoadTest, car, 0));
        Tap(RightSignal);
        Assert.Equal(1, _drive.Indicator);
        // Heading east and then to positive y (south) makes this a right turn, matching the
        // indicator value of 1.
        Assert.Equal(TurnKind.Right, _drive.Upcoming().turn);
        Hold(Gas, () => _drive.TargetMph >= 20);
        // The car coasts until it is 8 units past node 1 on the side road, by which point the turn
        // has been scored.
        HudFrames(() => car.From == 1 && car.Distance > 8);
        Assert.Equal(DrivePhase.PullOver, _drive.Phase);
        Assert.Equal(100, _drive.Sheet.Score);   // the turn was signalled in time

        Hold(Brake, () => _drive.Phase == DrivePhase.Parking);
        var parking = _drive.Parking;
        // The parking check is tapped only when its marker is within 0.03 of the centre, 0.5;
        // otherwise one frame is advanced.
        while (!parking.Done)
            if (Math.Abs(parking.Marker - 0.5f) < 0.03f) Tap(ParkingTap);
            else HudFrames(() => false, 1);
        Assert.True(parking.Ok);
        Assert.Equal("You passed the road test.", _drive.EndReason);

        Assert.True(DrivingService.FinishRoadTest(save, _drive.Sheet));
        // A null result from IssueLicence means no blocking message.
        Assert.Null(DrivingService.IssueLicence(save));
        Assert.Equal(DrivingStage.Licensed, DrivingService.Stage(save));
    }

    [Fact]
    public void ARedLightRunOnTheHudFailsTheRoadTestOutright()
    {
        var save = ReadyForRoadTest();
        // Two through roads crossing at node 1 make a signal-controlled junction.
        var traffic = new TownTraffic(new RoadGraph(new[]
        {
            new[] { new Vector2(-60, 0), new Vector2(0, 0), new Vector2(60, 0) },
            new[] { new Vector2(0, -60), new Vector2(0, 0), new Vector2(0, 60) },
        }));
        var car = traffic.AddPlayerCar(null, 2.4f, 0, 1, 55, new[] { 2 });
        StartDrive(traffic, new DriveSession(traffic, save, DriveMode.RoadTest, car, 0));
        var junction = traffic.JunctionAt(1);
        Assert.Equal(JunctionControl.Signal, junction.Control);
        while (traffic.LightFor(junction, TownTraffic.ApproachFrom(junction, 0)) != LightState.Red) traffic.Update(Dt, 12);

        // No stop condition is given: the auto-fail finishes the session, which ends the loop.
        Hold(Gas, () => false);
        Assert.True(_drive.Sheet.AutoFailed);
        Assert.Equal("red_light", _drive.LastEvent.Code);   // the HUD's callout
        Assert.Contains("Ran a red light", _drive.EndReason);
        Assert.False(DrivingService.FinishRoadTest(save, _drive.Sheet));
        // The failure sets the next road test 2 days out.
        Assert.Equal(save.Days + 2, save.Driving.NextRoadTestDay);
    }

    // --- Rules -----------------------------------------------------------------------------

    [Fact]
    public void TheWrittenTestNeedsTheHandbookAndDrawsFromEveryLesson()
    {
        var save = NewGame();
        save.Driving.DocumentsDone = true;
        Assert.Contains("handbook", DrivingService.WrittenBlocker(save));
        var paper = DrivingContent.BuildWrittenTest(new Random(1), DrivingRules.Current.WrittenQuestions);
        // Seed 1 gives a paper of 12 distinct questions that covers every lesson unit.
        Assert.Equal(12, paper.Select(q => q.Id).Distinct().Count());
        Assert.Equal(DrivingContent.Lessons.Count, paper.Select(q => q.Unit).Distinct().Count());
    }

    [Fact]
    public void DocumentsNeedMailAndMinorsBringConsent()
    {
        var save = NewGame();
        // A new player is a minor, so consent is among the documents. Two bill notifications give
        // the mail that residency needs.
        Assert.Contains("consent", DrivingService.RequiredDocuments(save).Select(d => d.Id));
        Assert.Contains("mail", DrivingService.GatherBlocker(save, "residency"));
        NotificationCenter.Post(save, NotificationKind.Bill, "Phone bill", "");
        NotificationCenter.Post(save, NotificationKind.Bill, "Power bill", "");
        foreach (var doc in DrivingService.RequiredDocuments(save)) DrivingService.Gather(save, doc.Id);
        Assert.True(save.Driving.DocumentsDone);
        // Gathering all the documents costs 20 in total.
        Assert.Equal(500 - 20, save.Wallet, 2);

        save.Finance.PlayerAge = 18;
        Assert.DoesNotContain("consent", DrivingService.RequiredDocuments(save).Select(d => d.Id));
    }

    [Fact]
    public void PracticeDriveWithAnAdultLogsNightHoursUntilItsTimeIsUp()
    {
        var save = ReadyForRoadTest();
        save.Driving.PracticeDone = save.Driving.NightDone = false;
        // 21 × 3600 s puts the clock at 9 pm, so every logged minute counts as night.
        save.GameTimeSeconds = 21 * 3600;
        var traffic = TJunction();
        var car = traffic.AddPlayerCar(null, 2.4f, 0, 1, 5);
        // The 3 passed here matches the 3 night minutes logged when the session times out.
        var s = new DriveSession(traffic, save, DriveMode.Practice, car, 3);
        Drive(traffic, s, () => false, hour: 21);
        Assert.Equal("The practice session is over.", s.EndReason);
        Assert.Equal(3, save.Driving.NightMinutes, 1);
        Assert.Equal(save.Driving.PracticeMinutes, save.Driving.NightMinutes);
    }

    [Fact]
    public void AnUnsignalledTurnOnTheRoadTestCostsPoints()
    {
        var save = ReadyForRoadTest();
        var traffic = TJunction();
        var car = traffic.AddPlayerCar(null, 2.4f, 0, 1, 30, new[] { 3 });
        var s = new DriveSession(traffic, save, DriveMode.RoadTest, car, 0);
        s.SetTargetMph(20);
        Drive(traffic, s, () => car.From == 1 && car.Distance > 8);
        Assert.Equal(DrivePhase.PullOver, s.Phase);
        // A turn without a signal costs 5 of 100 points and is recorded as "no_signal".
        Assert.Equal(95, s.Sheet.Score);
        Assert.Equal("no_signal", s.LastEvent.Code);
    }

    [Fact]
    public void RunningAStopSignOnATripCostsAFineAndPoints()
    {
        var save = ReadyForRoadTest();
        save.Driving.HasLicence = true;
        var traffic = TJunction();
        // The car comes up the side road from node 3 to node 1 and, signalling left, turns west
        // toward node 0. It does not stop at the junction's stop sign.
        var car = traffic.AddPlayerCar(null, 2.4f, 3, 1, 10);
        var s = new DriveSession(traffic, save, DriveMode.Trip, car, 0);
        s.SetIndicator(-1);
        s.SetTargetMph(20);
        Drive(traffic, s, () => car.From == 1 && car.Distance > 2);
        Assert.Equal(0, car.To);
        var ticket = Assert.Single(s.Events);
        Assert.Equal("stop_sign", ticket.Code);
        Assert.Equal("Fine $120, 3 point(s)", ticket.Cost);
        Assert.Equal(500 - 120, save.Wallet, 2);
        Assert.Equal(3, DrivingService.ActivePoints(save));
    }

    [Fact]
    public void SixPointsSuspendUntilTheWaitIsOverAndTheFeeIsPaid()
    {
        var save = ReadyForRoadTest();
        save.Wallet = 1000;
        save.Driving.HasLicence = true;
        DrivingService.RecordViolation(save, "stop_sign");
        // The stop sign's 3 points alone do not suspend; adding the red light does.
        Assert.False(DrivingService.IsSuspended(save));
        DrivingService.RecordViolation(save, "red_light");
        Assert.Equal(DrivingStage.Suspended, DrivingService.Stage(save));
        Assert.Contains("must wait", DrivingService.Reinstate(save));

        // Once the wait is served the driver still may not drive alone until Reinstate succeeds,
        // which also clears the points.
        save.Days += DrivingRules.Current.SuspensionDays;
        Assert.False(DrivingService.MayDriveAlone(save));
        Assert.Null(DrivingService.Reinstate(save));
        Assert.Equal(0, DrivingService.ActivePoints(save));
        // 370 is deducted in all, as charges of 120, 150 and 100 across the two violations and the
        // reinstatement.
        Assert.Equal(1000 - 120 - 150 - 100, save.Wallet, 2);
    }

    [Fact]
    public void TripsBurnFuelThatTheGasStationSellsByTheGallon()
    {
        var save = NewGame();
        var car = new OwnedCar { Name = "Used sedan" };
        save.Finance.Cars.Add(car);
        // A newly added car starts with a full tank.
        Assert.Equal("Your tank is already full.", FuelService.Fill(save));

        FuelService.Burn(save, 1500);    // 30 miles at 30 mpg
        // One gallon burned leaves 13, so the tank holds 14 and Share returns to 1 once it is
        // refilled.
        Assert.Equal(13, FuelService.Level(car), 3);
        Assert.Equal("You put in 1.0 gallons for $3.50.", FuelService.Fill(save));
        Assert.Equal(500 - 3.5, save.Wallet, 2);
        Assert.Equal(1, FuelService.Share(car), 3);
    }

    [Fact]
    public void ATripNeedsLicenceInsuranceAndFuelAndStopsWhenTheTankRunsDry()
    {
        var save = ReadyForRoadTest();
        // Almost no fuel: the blockers are checked one by one, and each check follows the fix for
        // the one before.
        var car = new OwnedCar { Name = "Used hatchback", Fuel = 0.001 };
        save.Finance.Cars.Add(car);
        Assert.Contains("licence", FuelService.TripBlocker(save));
        save.Driving.HasLicence = true;
        Assert.Contains("insured", FuelService.TripBlocker(save));
        Assert.True(InsuranceService.Buy(save, InsuranceService.PlanOf("auto_liability")!).Ok);
        Assert.Null(FuelService.TripBlocker(save));

        var traffic = TJunction();
        var s = new DriveSession(traffic, save, DriveMode.Trip, traffic.AddPlayerCar(null, 2.4f, 0, 1, 5), 0);
        s.SetTargetMph(20);
        // The drive ends only when the tank runs dry, after which trips are blocked as empty.
        Drive(traffic, s, () => false);
        Assert.StartsWith("You ran out of fuel", s.EndReason);
        Assert.Contains("empty", FuelService.TripBlocker(save));
        Assert.False(FuelService.TripAvailability(save).Available);
    }
}
