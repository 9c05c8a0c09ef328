/*
 * End-to-end tests of the game's money system. Most facts drive a finance screen frame by frame
 * through the shared GameFixture, and the rest call the finance services directly and check
 * balances, bills, credit records and notifications. Each test starts from NewGame, which resets
 * the one GameState save, so no test inherits another's money. The constructor registers every
 * finance screen on the fixture's own screen manager, and Dispose pops them and restores the
 * static switches the tests change. Open, Press and Type each end with frames, so the next lookup
 * reads a freshly laid-out button dictionary.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The money system. Each job is played on its screen, opened on the test game's screen manager
/// under the host's name and clicked and typed through the pointer and the soft keyboard; frames
/// are Update then Draw, as the host runs them. The finance screens lay out their buttons each
/// frame from measured and wrapped text and keep them by id, so a button's place is read from
/// that id's entry (a text box's from its field, and which answer is safe from the scam desk's
/// round, drawn at random); the inbox's rows are the screen's own math.
/// Game days pass the way WelneLiaHost passes them: the clock, then FinanceEngine.CatchUp. The
/// rules, CatchUp over many days and the refusals are tested on the services.
/// </summary>
[Collection(GameFixture.Collection)]
public class FinanceTests : IDisposable
{
    private readonly GameFixture _game;
    /// <summary>
    /// Static settings the tests overwrite, captured before any test touches them so Dispose can
    /// put them back; the tests set NextMode and NextKind just before opening the screen that reads
    /// them.
    /// </summary>
    private readonly bool _softKeyboard = PlatformBridge.UsesSoftKeyboard;
    private readonly BankingMode _bankingMode = BankingScreen.NextMode;
    private readonly PurchaseKind _purchaseKind = PurchaseScreen.NextKind;

    public FinanceTests(GameFixture game)
    {
        _game = game;
        // Type feeds characters through PlatformBridge.CharacterInput, so the soft keyboard stays
        // on for the whole test.
        PlatformBridge.UsesSoftKeyboard = true;
        // All screen-manager work goes through Run, because the game and its device live on the
        // fixture's own thread.
        _game.Run(() =>
        {
            _game.Screens.Register("Inbox", () => new NotificationInboxScreen());
            _game.Screens.Register("Banking", () => new BankingScreen());
            _game.Screens.Register("Budget", () => new BudgetScreen());
            _game.Screens.Register("Credit", () => new CreditScreen());
            _game.Screens.Register("Tax", () => new TaxScreen());
            _game.Screens.Register("Loans", () => new LoansScreen());
            _game.Screens.Register("Purchase", () => new PurchaseScreen());
            _game.Screens.Register("Scam", () => new ScamScenarioScreen());
        });
    }

    public void Dispose()
    {
        // The text boxes let go of the soft keyboard before it is put back.
        _game.Run(() =>
        {
            while (_game.Screens.Depth > 0) _game.Screens.Pop();
        });
        // Leaves the pointer released so no press carries over into the next test.
        PointerInput.SetStateForTests(0, 0, false);
        PlatformBridge.UsesSoftKeyboard = _softKeyboard;
        BankingScreen.NextMode = _bankingMode;
        PurchaseScreen.NextKind = _purchaseKind;
    }

    /// <summary>
    /// Resets the shared GameState to a fresh game and sets the wallet, returning the save that
    /// every service call in a test works on; the default 500 is the wallet the scam test expects
    /// untouched at the end.
    /// </summary>
    private static SaveModel NewGame(double wallet = 500)
    {
        GameState.Instance.ResetToNewGame();
        GameState.Instance.Save.Wallet = wallet;
        return GameState.Instance.Save;
    }

    /// <summary>Days pass one at a time, as the host's per-frame CatchUp sees them.</summary>
    private static void PassDays(SaveModel save, int days)
    {
        for (int i = 0; i < days; i++)
        {
            // One step is 24 * 60 = 1440 game minutes, so each CatchUp call sees exactly one more
            // day.
            GameState.Instance.Clock.AdvanceGameMinutes(24 * 60);
            FinanceEngine.CatchUp(save);
        }
    }

    /// <summary>
    /// Passes days until save.Days reaches the given day; if that day is today or already past, the
    /// count is zero or negative and the loop does not run.
    /// </summary>
    private static void PassTo(SaveModel save, int day) => PassDays(save, day - save.Days);

    private void Open(string name)
    {
        // Releases the pointer first so the new screen's first frame does not see a press left
        // over from an earlier click.
        PointerInput.SetStateForTests(0, 0, false);
        // The frame after navigating lets the screen lay out its buttons, which ButtonOf then
        // reads.
        _game.Run(() => _game.Screens.NavigateToNow(name));
        Frames();
    }

    private void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) _game.Frame();
    }

    private T Field<T>(string name)
    {
        var screen = _game.Screens.Current;
        // Walks up the base types because GetField with NonPublic and Instance does not return
        // private fields declared on a base class, such as _buttons, which GameFixture reads from
        // ImmediateScreen.
        for (var type = screen.GetType(); type != null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) is { } field)
                return (T)field.GetValue(screen)!;
        // A field missing from the whole chain throws instead of returning null, so a renamed
        // field fails loudly.
        throw new MissingFieldException(screen.GetType().Name, name);
    }

    /// <summary>The button the current screen laid out under this id.</summary>
    private Button ButtonOf(string id) => Field<Dictionary<string, Button>>("_buttons")[id];

    /// <summary>
    /// Click ends with frames, so a ButtonOf that follows sees the layout the press produced.
    /// </summary>
    private void Press(string id) => _game.Click(ButtonOf(id).Bounds.Center);

    /// <summary>Clears the text box and types into it on the soft keyboard.</summary>
    private void Type(TextInput box, string text)
    {
        // The click focuses the box, then one backspace per character empties it before the new
        // text goes in: a box holding "100" gets three '\b' and then "150".
        _game.Click(box.Bounds.Center);
        _game.Run(() => { foreach (char c in new string('\b', box.Text.Length) + text) PlatformBridge.CharacterInput!(c); });
        Frames();
    }

    [Fact]
    public void OpenAccountsAtTheBranchAndMoveMoneyOnline()
    {
        var save = NewGame();
        var f = save.Finance;
        double start = save.GameTimeSeconds;
        BankingScreen.NextMode = BankingMode.Branch;
        Open("Banking");
        var amount = Field<TextInput>("_amount");

        // The branch opens on "Open an account" with Student Checking: under 18 a parent must come.
        Type(amount, "100");
        // With no cosigner yet, this first attempt opens nothing.
        Press("openacct");
        Assert.Empty(f.Accounts);
        // Once a parent co-signs, the same press opens Student Checking with the 100 typed
        // earlier.
        Press("cosign");
        Press("openacct");
        Type(amount, "150");
        Press("openacct");  // the first savings product offered
        var (checking, savings) = (f.Checking!, f.Savings!);

        Press("tabMove");
        Press("mv" + checking.Id);
        Type(amount, "40");
        Press("xfer");
        Press("mv" + savings.Id);
        Type(amount, "20");
        Press("wdcash");
        // Checking 100 - 40 = 60, savings 150 + 40 - 20 = 170, wallet 500 - 100 - 150 + 20 = 270.
        Assert.Equal((60m, 170m, 270.0), (checking.Balance, savings.Balance, save.Wallet));
        Assert.Equal(TransactionKind.TransferOut, checking.Transactions[^1].Kind);
        // With a checking account open, debit becomes the preferred way to pay.
        Assert.Equal(PayMethod.Debit, Payments.PreferredMethod(save));
        // A branch visit takes game time.
        Assert.True(save.GameTimeSeconds > start);

        // Online banking from the phone moves money between accounts only, and takes no time.
        double online = save.GameTimeSeconds;
        BankingScreen.NextMode = BankingMode.Online;
        Open("Banking");
        Press("tabMove");
        // The amount is read past its dollar sign: checking 60 - 25.50 = 34.50, savings 170 +
        // 25.50 = 195.50.
        Type(Field<TextInput>("_amount"), "$25.50");
        Press("xfer");
        Assert.Equal((34.50m, 195.50m), (checking.Balance, savings.Balance));
        // The online mode lays out no cash-deposit button.
        Assert.False(Field<Dictionary<string, Button>>("_buttons").ContainsKey("depcash"));
        Assert.Equal(online, save.GameTimeSeconds);
    }

    [Fact]
    public void PlanABudgetThatFitsTheIncome()
    {
        var save = NewGame();
        var f = save.Finance;
        // One CatchUp before opening, so the planner has the save's income to work with.
        FinanceEngine.CatchUp(save);
        Open("Budget");  // no budget yet: the Plan tab's intro
        var suggested = BudgetPlanner.Suggest(save);
        // Presses of plus that push the plan over the income: if 37 were unassigned and Step were
        // 10, over would be 4, since three presses fit and the fourth overspends.
        int over = (int)(BudgetPlanner.Unassigned(suggested, f) / BudgetPlanner.Step) + 1;

        Press("startwiz");
        // Four Next presses reach the step whose buttons include the Entertainment plus and minus.
        for (int step = 0; step < 4; step++) Press("wiznext");
        for (int i = 0; i < over; i++) Press("wEntertainmentp");
        Press("wiznext");
        Press("wiznext");
        Assert.False(ButtonOf("wizsave").Enabled);  // more planned than earned
        Press("wizback");
        Press("wizback");
        // One step back down leaves over - 1 extra steps, which still fit the income.
        Press("wEntertainmentm");
        Press("wiznext");
        Press("wiznext");
        Press("wizsave");

        Assert.True(f.Plan.Created);
        decimal limit = f.Plan.LimitOf("Entertainment");
        Assert.Equal(suggested.LimitOf("Entertainment") + (over - 1) * BudgetPlanner.Step, limit);
        // Spending 5 past the saved limit, in cash, is still approved, and the category is then
        // reported over its limit.
        Assert.True(Payments.Charge(save, (double)limit + 5, "Cinema", PayMethod.Cash, "Entertainment").Approved);
        Assert.Contains("Entertainment", BudgetPlanner.OverLimit(f));
    }

    [Fact]
    public void CardStatementAutopayAndTheScoreRising()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_student", 300m, cosigner: true);
        Open("Credit");
        Press("goapply");
        Press("depsrc");  // the $200 deposit from cash
        Press("apply");
        Assert.Single(f.Credit.Pending);
        // Wallet 500, less 300 into checking, less the 200 secured deposit, leaves 0.
        Assert.Equal(0.0, save.Wallet);
        // The card opens only after the application's waiting days have passed.
        PassDays(save, CreditService.ApplicationDays);
        var card = Assert.Single(f.Cards);
        int opened = f.Credit.LastScore;

        Press("tabCards");
        // Two presses step the card's autopay setting to Full.
        Press("au" + card.Id);
        Press("au" + card.Id);
        Assert.Equal(AutopayMode.Full, card.Autopay);
        Assert.True(Payments.Charge(save, 50, "Groceries", PayMethod.Credit, "Food").Approved);
        PassTo(save, card.NextStatementDay);
        Assert.Equal(50m, card.StatementBalance);
        PassTo(save, card.DueDay);
        Press("tabScore");

        // Autopay paid the 50 statement from checking: 300 - 50 = 250, with nothing left on the
        // card.
        Assert.Equal((0m, 250m), (card.Balance, f.Checking!.Balance));
        Assert.Equal(1, f.Credit.OnTimePayments);
        Assert.True(f.Credit.LastScore > opened);
    }

    [Fact]
    public void FileATaxReturnAndGetTheRefund()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_student", 50m, cosigner: true);
        Bank.SetDirectDeposit(save, f.Checking);
        Payroll.FileW4(save, FilingStatus.Single, 10m);
        // Four paychecks of 300 make the 1,200 of wages that the W-2 reports.
        for (int i = 0; i < 4; i++) Payroll.Run(save, "Diner", 300m);
        // Reaching the end of the first game year opens filing for year 0.
        PassTo(save, GameCalendar.DaysPerYear);
        Assert.Equal(TaxSeason.Open, TaxService.SeasonOf(save, 0));
        // 1,100 of wages does not match the W-2's 1,200, so the service refuses the return.
        Assert.False(TaxService.File(save, 0, 1100m, 40m, dependent: true).Ok);  // not what the W-2 says

        Open("Tax");
        Press("file0");
        Press("wnext");
        Press("wnext");
        // Box 1 and box 2 are copied from the W-2 (1,200 wages, 40 withheld); Next waits for a match.
        Type(Field<TextInput>("_wagesInput"), "1,200.00");
        // "4" does not match the 40 withheld, so Next stays disabled until the box is retyped.
        Type(Field<TextInput>("_federalInput"), "4");
        Assert.False(ButtonOf("wnext").Enabled);
        Type(Field<TextInput>("_federalInput"), "40");
        for (int step = 2; step < 6; step++) Press("wnext");  // a dependent, the deduction, the tax
        Press("wfile");

        Assert.Equal(TaxSeason.Filed, TaxService.SeasonOf(save, 0));
        PassDays(save, TaxService.RefundDays);
        // With direct deposit on checking, the refund of the full 40 withheld lands there after
        // the waiting days.
        Assert.Contains(f.Checking!.Transactions, t => t.Kind == TransactionKind.Refund && t.Amount == 40m);
    }

    [Fact]
    public void QuoteTakeAndRepayALoan()
    {
        var save = NewGame(3000);
        var f = save.Finance;
        Bank.Open(save, "chk_student", 1500m, cosigner: true);
        PurchaseScreen.NextKind = PurchaseKind.Tuition;
        Open("Purchase");
        Press("dn0");  // 10% down over the bursar's 120 months, co-signed under 18
        // The same terms are evaluated on the service to get the quote and down payment the screen
        // should have used.
        var (decision, quote, down) = BigPurchases.Evaluate(save, BigPurchases.Tuition, 0.10m, 120, coSigner: true);
        Assert.True(decision.Approved);
        Press("finance");

        var loan = Assert.Single(f.Loans);
        // Tuition of 1,200 less 10% down leaves 1,080 financed.
        Assert.Equal((1080m, quote.Payment), (loan.Principal, loan.MonthlyPayment));
        // The wallet paid 1,500 into checking and then the down payment.
        Assert.Equal(3000.0 - 1500 - (double)down, save.Wallet);
        var bill = f.Bills.Single(b => b.LoanId == loan.Id);

        Open("Loans");
        // Paying 50 extra from checking: loan 1,080 - 50 = 1,030, checking 1,500 - 50 = 1,450.
        Press("e50" + loan.Id);
        Assert.Equal((1030m, 1450m), (loan.Balance, f.Checking!.Balance));
        // Paying the remaining 1,030 clears the loan and its bill and leaves checking at 1,450 -
        // 1,030 = 420.
        Press("eall" + loan.Id);
        Assert.True(loan.PaidOff);
        Assert.False(bill.Active);
        Assert.Equal(420m, f.Checking.Balance);
    }

    [Theory]
    [InlineData(PayMethod.Cash)]
    [InlineData(PayMethod.Debit)]
    [InlineData(PayMethod.Credit)]
    public void BigPurchasePaidByEachMethod(PayMethod method)
    {
        var save = NewGame(3000);
        var f = save.Finance;
        Bank.Open(save, "chk_student", 1500m, cosigner: true);
        f.Cards.Add(new CreditCard { Id = "card1", Name = "Rewards", Limit = 2000m, Apr = 0.2m });
        PurchaseScreen.NextKind = PurchaseKind.Tuition;
        Open("Purchase");
        // The button id is "m" plus the method's enum name, for example "mCash".
        Press("m" + method);
        Press("payfull");

        // Only the chosen source drops by the 1,200 tuition: the wallet or checking falls from
        // 1,500 to 300, or the card owes 1,200.
        Assert.Equal(method == PayMethod.Cash ? 300.0 : 1500.0, save.Wallet);
        Assert.Equal(method == PayMethod.Debit ? 300m : 1500m, f.Checking!.Balance);
        Assert.Equal(method == PayMethod.Credit ? 1200m : 0m, f.Cards[0].Balance);
        Assert.Equal(1, f.TuitionSemesters);
        Assert.Equal(1200m, f.MonthSpend[SpendCategory.School]);
    }

    [Fact]
    public void ScamRightAndWrongChoicesCountAndCostNothing()
    {
        var save = NewGame();
        var f = save.Finance;
        Open("Scam");
        // The round is drawn at random, so which answer is safe is read from the screen's own
        // scenarios.
        var round = Field<List<ScamScenario>>("_round");
        // Safe, unsafe, safe: two passes and one failure.
        Press("c" + Array.FindIndex(round[0].Choices, c => c.Safe));
        Press("next");
        Press("c" + Array.FindIndex(round[1].Choices, c => !c.Safe));
        Press("next");
        Press("c" + Array.FindIndex(round[2].Choices, c => c.Safe));
        Press("next");  // Finish
        Press("close");

        Assert.Equal((2, 1), (f.ScamsPassed, f.ScamsFailed));
        Assert.Equal(500.0, save.Wallet);
        Assert.Equal(0, _game.Screens.Depth);
        // A fresh draw of the same size with a fixed seed repeats none of the scenarios just
        // played.
        Assert.DoesNotContain(ScamScenarios.Pick(f, round.Count, new Random(2)), round.Contains);
    }

    [Fact]
    public void InboxListsWhatTheFinanceServicesPosted()
    {
        var save = NewGame();
        Bank.Open(save, "chk_student", 100m, cosigner: true);
        Payroll.Run(save, "Diner", 100m);
        // Passing to the end of the first month brings the month-end statement and budget summary.
        PassTo(save, GameCalendar.DaysPerMonth);
        var titles = save.Notifications.Select(n => n.Title).ToList();
        Assert.Contains("Your pay stub - Diner", titles);
        Assert.Contains(titles, t => t.StartsWith("January statement - Student Checking"));
        Assert.Contains("January budget summary", titles);

        // The newest message opens read; the list runs newest first from the top of its column.
        Open("Inbox");
        // Opening the inbox marks only the newest message read.
        Assert.Equal(save.Notifications.Count - 1, NotificationCenter.UnreadCount(save));
        // These offsets repeat the inbox screen's own panel and row math, so the point lands on
        // the second row, which holds the second-newest message.
        var panel = Layout.Panel(1160, 640, 40, 40);
        _game.Click(new Point(panel.X + 60, panel.Y + 70 + 6 + 62 + 29));
        Assert.True(save.Notifications[^2].Read);
        _game.Click(new Point(panel.X + 24 + 100, panel.Bottom - 62 + 18));  // Mark all read
        Assert.Equal(0, NotificationCenter.UnreadCount(save));
    }

    [Fact]
    public void MissedCardPaymentIsChargedThenReportedAndTheScoreFalls()
    {
        var save = NewGame();
        var f = save.Finance;
        // A secured card backed by a 200 cash deposit, opened after the application days.
        CreditService.Apply(save, CreditProducts.Get("card_secured")!, 200m, fromCash: true);
        PassDays(save, CreditService.ApplicationDays);
        var card = f.Cards[0];
        Payments.Charge(save, 100, "Shoes", PayMethod.Credit, "Shopping");
        PassTo(save, card.NextStatementDay);
        PassTo(save, card.DueDay);

        // Nothing was paid by the due day, so a late fee is added to the 100 charged.
        Assert.Equal(100m + CreditService.LateFee, card.Balance);
        // The score is taken before the late payment is reported, so the drop can be measured
        // against it.
        int beforeReport = CreditScoring.Evaluate(save).Score;
        PassDays(save, CreditService.ReportLateAfterDays);
        Assert.Contains(f.Credit.Events, e => e.Kind == CreditEventKind.Late && e.CardId == card.Id);
        Assert.True(f.Credit.LastScore < beforeReport);
    }

    [Fact]
    public void CatchUpOverSeveralDaysRunsPayrollBillsInterestAndLifeEvents()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_student", 200m, cosigner: true);
        Bank.Open(save, "sav_high", 250m, cosigner: true);
        Bank.SetDirectDeposit(save, f.Checking);
        save.InChores = 50;
        // One CatchUp first creates the regular bills, so the streaming bill can be found and put
        // on autopay.
        FinanceEngine.CatchUp(save);
        BillService.SetAutopay(f.Bills.Single(b => b.Id == "bill_stream"), true);

        PassDays(save, 120);

        Assert.InRange(f.PayStubs.Count, 16, 18);
        Assert.Contains(f.Checking.Transactions, t => t.Kind == TransactionKind.Paycheck);
        Assert.Contains(f.Checking.Transactions, t => t.Memo == "Streaming service");
        // The phone plan is not on autopay, so it goes unpaid and draws a late fee.
        Assert.Contains(save.Notifications, n => n.Title == "Late fee: Phone plan");
        Assert.Contains(f.Savings.Transactions, t => t.Kind == TransactionKind.Interest);
        Assert.Equal(4, f.Summaries.Count);
        // The month-end draw is seeded by the day: nothing on day 83, a surprise bill on day 111.
        Assert.DoesNotContain(f.Bills, b => b.Id == "bill_event_83");
        Assert.Contains(f.Bills, b => b.Id == "bill_event_111" && b.Active);
        // CatchUp records the last day it processed, here the 120th.
        Assert.Equal(120, f.LastFinanceDay);
    }

    [Fact]
    public void OneCatchUpOverManyDaysDatesEachDayAsItsOwn()
    {
        var save = NewGame(3000);
        var f = save.Finance;
        Bank.Open(save, "chk_student", 1500m, cosigner: true);
        BigPurchases.Finance(save, BigPurchases.Tuition, 0.10m, 120, true, PayMethod.Cash);
        var loan = f.Loans[0];
        var bill = f.Bills.Single(b => b.LoanId == loan.Id);
        BillService.SetAutopay(bill, true);
        int due = bill.NextDue;

        // Days jump straight ahead without the clock, so a single CatchUp has to cover every day
        // up to due + 10.
        save.Days = due + 10;
        FinanceEngine.CatchUp(save);

        Assert.Equal(1, loan.PaymentsMade);
        Assert.Equal(1, f.Credit.OnTimePayments);
        // The payment is dated on its due day, not on the day CatchUp ran, so it counts as on
        // time.
        Assert.Equal(due, bill.LastPaidDay);
        Assert.Equal(due + 10, save.Days);
    }

    [Fact]
    public void PaymentRefusedForWantOfFundsChangesNothing()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_student", 100m, cosigner: true);

        // A 150 debit charge against 100 in checking is declined.
        var declined = Payments.Charge(save, 150, "Headphones", PayMethod.Debit, "Shopping");
        Assert.False(declined.Approved);
        Assert.Equal(100m, f.Checking.Balance);
        // The wallet of 500 less the 100 put into checking cannot cover the 1,200 tuition in cash.
        Assert.False(BigPurchases.PayInFull(save, BigPurchases.Tuition, PayMethod.Cash).Ok);
        Assert.Equal(400.0, save.Wallet);
        Assert.Equal(0, f.TuitionSemesters);
        Assert.Empty(f.MonthSpend);
    }

    [Fact]
    public void MonthlyFeeIsChargedUnlessDirectDepositWaivesIt()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_basic", 100m, cosigner: true);
        // Two months of the basic account without direct deposit bring exactly one fee.
        PassTo(save, 2 * GameCalendar.DaysPerMonth);
        Assert.Single(f.Checking.Transactions, t => t.Kind == TransactionKind.Fee);

        Bank.SetDirectDeposit(save, f.Checking);
        Payroll.Run(save, "Diner", 100m);
        PassTo(save, 3 * GameCalendar.DaysPerMonth);
        // After direct deposit and a paycheck, the next month adds no second fee.
        Assert.Single(f.Checking.Transactions, t => t.Kind == TransactionKind.Fee);
    }

    [Fact]
    public void HealthCoverLeavesTheDeductibleThenTheShareOfAMedicalBill()
    {
        var save = NewGame();
        var f = save.Finance;
        Assert.True(InsuranceService.Buy(save, InsuranceService.PlanOf("health_basic")!).Ok);
        // Buying the plan adds its monthly premium as a 45 bill.
        Assert.Contains(f.Bills, b => b.Id == "bill_ins_Health" && b.Amount == 45m);

        var ankle = LifeEvents.All.First(e => e.Kind == LifeEventKind.Medical);
        // The same medical event twice: the first bill still carries the deductible, the second
        // only the plan's share.
        LifeEvents.Happen(save, ankle, 60);
        LifeEvents.Happen(save, ankle, 61);
        Assert.Equal(580m, f.Bills.Single(b => b.Id == "bill_event_60").Amount);
        Assert.Equal(180m, f.Bills.Single(b => b.Id == "bill_event_61").Amount);
    }

    [Fact]
    public void DebitShortfallIsCoveredFromSavingsForAFee()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_student", 100m, cosigner: true);
        Bank.Open(save, "sav_high", 200m, cosigner: true);
        // Overdraft coverage is off, but a shortfall may be drawn from savings.
        Bank.SetOverdraft(f.Checking, coverage: false, fromSavings: true);

        Assert.True(Payments.Charge(save, 150, "Headphones", PayMethod.Debit, "Shopping").Approved);
        Assert.Equal(0m, f.Checking.Balance);
        // The 50 shortfall on the 150 charge comes from savings, along with the transfer fee.
        Assert.Equal(200m - 50m - Bank.OverdraftTransferFee, f.Savings.Balance);
    }
}
