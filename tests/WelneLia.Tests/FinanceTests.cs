using WelneLia.Core.Finance;
using WelneLia.Core.State;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The money system through the services its screens call. The finance screens need a graphics device
/// for their font and lay out widgets from it, so each job is driven through the same Bank, BudgetPlanner,
/// CreditService, TaxService, BigPurchases, LoanService, ScamScenarios and NotificationCenter calls the
/// screens make; game days pass the way WelneLiaHost passes them: the clock, then FinanceEngine.CatchUp.
/// </summary>
public class FinanceTests
{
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
            GameState.Instance.Clock.AdvanceGameMinutes(24 * 60);
            FinanceEngine.CatchUp(save);
        }
    }

    private static void PassTo(SaveModel save, int day) => PassDays(save, day - save.Days);

    [Fact]
    public void OpenAccountsAndMoveMoney()
    {
        var save = NewGame();
        var f = save.Finance;
        Assert.False(Bank.Open(save, "chk_student", 100m, cosigner: false).Ok);
        Assert.True(Bank.Open(save, "chk_student", 100m, cosigner: true).Ok);
        Assert.True(Bank.Open(save, "sav_high", 150m, cosigner: true).Ok);

        Assert.True(Bank.Transfer(save, f.Checking, f.Savings, 40m).Ok);
        Assert.True(Bank.WithdrawCash(save, f.Savings, 20m).Ok);

        Assert.Equal(60m, f.Checking.Balance);
        Assert.Equal(170m, f.Savings.Balance);
        Assert.Equal(270.0, save.Wallet);
        Assert.Equal(TransactionKind.TransferOut, f.Checking.Transactions[^1].Kind);
        Assert.Equal(PayMethod.Debit, Payments.PreferredMethod(save));
    }

    [Fact]
    public void PlanABudget()
    {
        var save = NewGame();
        FinanceEngine.CatchUp(save);
        var draft = BudgetPlanner.Suggest(save);
        Assert.True(BudgetPlanner.Save(save, draft).Ok);
        Assert.True(save.Finance.Plan.Created);

        draft.Limits["Entertainment"] += 1000m;
        Assert.False(BudgetPlanner.Save(save, draft).Ok);

        decimal limit = save.Finance.Plan.LimitOf("Entertainment");
        Assert.True(Payments.Charge(save, (double)limit + 5, "Cinema", PayMethod.Cash, "Entertainment").Approved);
        Assert.Contains("Entertainment", BudgetPlanner.OverLimit(save.Finance));
    }

    [Fact]
    public void CardStatementAutopayAndTheScoreRising()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_student", 300m, cosigner: true);
        Assert.True(CreditService.Apply(save, CreditProducts.Get("card_secured")!, 200m, fromCash: true).Ok);
        PassDays(save, CreditService.ApplicationDays);
        var card = Assert.Single(f.Cards);
        int opened = f.Credit.LastScore;

        Assert.True(Payments.Charge(save, 50, "Groceries", PayMethod.Credit, "Food").Approved);
        CreditService.SetAutopay(card, AutopayMode.Full);
        PassTo(save, card.NextStatementDay);
        Assert.Equal(50m, card.StatementBalance);
        PassTo(save, card.DueDay);

        Assert.Equal(0m, card.Balance);
        Assert.Equal(250m, f.Checking.Balance);
        Assert.Equal(1, f.Credit.OnTimePayments);
        Assert.True(f.Credit.LastScore > opened);
    }

    [Fact]
    public void MissedCardPaymentIsChargedThenReportedAndTheScoreFalls()
    {
        var save = NewGame();
        var f = save.Finance;
        CreditService.Apply(save, CreditProducts.Get("card_secured")!, 200m, fromCash: true);
        PassDays(save, CreditService.ApplicationDays);
        var card = f.Cards[0];
        Payments.Charge(save, 100, "Shoes", PayMethod.Credit, "Shopping");
        PassTo(save, card.NextStatementDay);
        PassTo(save, card.DueDay);

        Assert.Equal(100m + CreditService.LateFee, card.Balance);
        int beforeReport = CreditScoring.Evaluate(save).Score;
        PassDays(save, CreditService.ReportLateAfterDays);
        Assert.Contains(f.Credit.Events, e => e.Kind == CreditEventKind.Late && e.CardId == card.Id);
        Assert.True(f.Credit.LastScore < beforeReport);
    }

    [Fact]
    public void FileATaxReturnAndGetTheRefund()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_student", 50m, cosigner: true);
        Bank.SetDirectDeposit(save, f.Checking);
        Payroll.FileW4(save, FilingStatus.Single, 10m);
        for (int i = 0; i < 4; i++) Payroll.Run(save, "Diner", 300m);

        PassTo(save, GameCalendar.DaysPerYear);
        var w2 = TaxService.W2For(f, 0)!;
        Assert.Equal(1200m, w2.Wages);
        Assert.Equal(40m, w2.Federal);
        Assert.Equal(TaxSeason.Open, TaxService.SeasonOf(save, 0));

        Assert.False(TaxService.File(save, 0, 1100m, 40m, dependent: true).Ok);
        Assert.True(TaxService.File(save, 0, 1200m, 40m, dependent: true).Ok);
        Assert.Equal(TaxSeason.Filed, TaxService.SeasonOf(save, 0));
        PassDays(save, TaxService.RefundDays);
        Assert.Contains(f.Checking.Transactions, t => t.Kind == TransactionKind.Refund && t.Amount == 40m);
    }

    [Fact]
    public void QuoteTakeAndRepayALoan()
    {
        var save = NewGame(3000);
        var f = save.Finance;
        Bank.Open(save, "chk_student", 1500m, cosigner: true);
        var (decision, quote, down) = BigPurchases.Evaluate(save, BigPurchases.Tuition, 0.10m, 120, coSigner: true);
        Assert.True(decision.Approved);
        Assert.Equal(1080m, quote.Principal);
        Assert.Equal(0m, quote.Schedule[^1].Balance);

        Assert.True(BigPurchases.Finance(save, BigPurchases.Tuition, 0.10m, 120, true, PayMethod.Cash).Ok);
        Assert.Equal(3000.0 - 1500 - (double)down, save.Wallet);
        var loan = Assert.Single(f.Loans);
        Assert.Equal(quote.Payment, loan.MonthlyPayment);
        var bill = f.Bills.Single(b => b.LoanId == loan.Id);
        PassTo(save, bill.NextDue);
        Assert.True(BillService.Pay(save, bill, PayMethod.Debit).Ok);
        Assert.Equal(1, loan.PaymentsMade);
        Assert.True(loan.Balance < 1080m);

        Assert.True(LoanService.PayExtra(save, loan, loan.Balance, fromCash: false).Ok);
        Assert.True(loan.PaidOff);
        Assert.False(bill.Active);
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

        Assert.True(BigPurchases.PayInFull(save, BigPurchases.Tuition, method).Ok);
        Assert.Equal(method == PayMethod.Cash ? 300.0 : 1500.0, save.Wallet);
        Assert.Equal(method == PayMethod.Debit ? 300m : 1500m, f.Checking.Balance);
        Assert.Equal(method == PayMethod.Credit ? 1200m : 0m, f.Cards[0].Balance);
        Assert.Equal(1, f.TuitionSemesters);
        Assert.Equal(1200m, f.MonthSpend[SpendCategory.School]);
    }

    [Fact]
    public void ScamRightAndWrongChoicesCountAndCostNothing()
    {
        var save = NewGame();
        var f = save.Finance;
        var round = ScamScenarios.Pick(f, 2, new Random(1));
        ScamScenarios.Record(f, round[0], round[0].Choices.Single(c => c.Safe));
        ScamScenarios.Record(f, round[1], round[1].Choices.First(c => !c.Safe));

        Assert.Equal(1, f.ScamsPassed);
        Assert.Equal(1, f.ScamsFailed);
        Assert.Equal(500.0, save.Wallet);
        var next = ScamScenarios.Pick(f, ScamScenarios.All.Length - 2, new Random(2));
        Assert.DoesNotContain(next, s => s.Id == round[0].Id || s.Id == round[1].Id);
    }

    [Fact]
    public void InboxListsWhatTheFinanceServicesPosted()
    {
        var save = NewGame();
        Bank.Open(save, "chk_student", 100m, cosigner: true);
        Payroll.Run(save, "Diner", 100m);
        PassTo(save, GameCalendar.DaysPerMonth);

        var titles = save.Notifications.Select(n => n.Title).ToList();
        Assert.Contains("Your pay stub - Diner", titles);
        Assert.Contains(titles, t => t.StartsWith("January statement - Student Checking"));
        Assert.Contains("January budget summary", titles);
        Assert.Equal(save.Notifications.Count, NotificationCenter.UnreadCount(save));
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
        FinanceEngine.CatchUp(save);
        BillService.SetAutopay(f.Bills.Single(b => b.Id == "bill_stream"), true);

        PassDays(save, 120);

        Assert.InRange(f.PayStubs.Count, 16, 18);
        Assert.Contains(f.Checking.Transactions, t => t.Kind == TransactionKind.Paycheck);
        Assert.Contains(f.Checking.Transactions, t => t.Memo == "Streaming service");
        Assert.Contains(save.Notifications, n => n.Title == "Late fee: Phone plan");
        Assert.Contains(f.Savings.Transactions, t => t.Kind == TransactionKind.Interest);
        Assert.Equal(4, f.Summaries.Count);
        // The month-end draw is seeded by the day: nothing on day 83, a surprise bill on day 111.
        Assert.DoesNotContain(f.Bills, b => b.Id == "bill_event_83");
        Assert.Contains(f.Bills, b => b.Id == "bill_event_111" && b.Active);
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

        save.Days = due + 10;
        FinanceEngine.CatchUp(save);

        Assert.Equal(1, loan.PaymentsMade);
        Assert.Equal(1, f.Credit.OnTimePayments);
        Assert.Equal(due, bill.LastPaidDay);
        Assert.Equal(due + 10, save.Days);
    }

    [Fact]
    public void PaymentRefusedForWantOfFundsChangesNothing()
    {
        var save = NewGame();
        var f = save.Finance;
        Bank.Open(save, "chk_student", 100m, cosigner: true);

        var declined = Payments.Charge(save, 150, "Headphones", PayMethod.Debit, "Shopping");
        Assert.False(declined.Approved);
        Assert.Equal(100m, f.Checking.Balance);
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
        PassTo(save, 2 * GameCalendar.DaysPerMonth);
        Assert.Single(f.Checking.Transactions, t => t.Kind == TransactionKind.Fee);

        Bank.SetDirectDeposit(save, f.Checking);
        Payroll.Run(save, "Diner", 100m);
        PassTo(save, 3 * GameCalendar.DaysPerMonth);
        Assert.Single(f.Checking.Transactions, t => t.Kind == TransactionKind.Fee);
    }

    [Fact]
    public void HealthCoverLeavesTheDeductibleThenTheShareOfAMedicalBill()
    {
        var save = NewGame();
        var f = save.Finance;
        Assert.True(InsuranceService.Buy(save, InsuranceService.PlanOf("health_basic")!).Ok);
        Assert.Contains(f.Bills, b => b.Id == "bill_ins_Health" && b.Amount == 45m);

        var ankle = LifeEvents.All.First(e => e.Kind == LifeEventKind.Medical);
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
        Bank.SetOverdraft(f.Checking, coverage: false, fromSavings: true);

        Assert.True(Payments.Charge(save, 150, "Headphones", PayMethod.Debit, "Shopping").Approved);
        Assert.Equal(0m, f.Checking.Balance);
        Assert.Equal(200m - 50m - Bank.OverdraftTransferFee, f.Savings.Balance);
    }
}
