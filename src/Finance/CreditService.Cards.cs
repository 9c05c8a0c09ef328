/*
 * Runs the credit-card life cycle on top of the card fields: Apply takes any secured deposit, logs
 * a hard inquiry and queues a pending application. ProcessDay, run with each day's number, decides
 * applications whose day has come and then drives every open card through its cycle: reminder,
 * autopay, due-date check, late report, collections and the next statement. Pay and Close are
 * player actions that change the same fields ProcessDay reads (Balance, PaidSinceStatement,
 * PastDueDay, InCollections). Most state changes end with Refresh so LastScore follows the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// The card side of CreditService: applying, the monthly statement, paying,
/// and the day-by-day work (statements, due dates, late reports, collections).
/// </summary>
public static partial class CreditService
{
    // --- Applying ---

    public static BankResult Apply(SaveModel save, CreditProduct product, decimal deposit, bool fromCash)
    {
        var f = save.Finance;
        var credit = f.Credit;

        // Checked before the general pending check so that reapplying for the same card gets the
        // more specific message; only one application may wait at a time.
        if (credit.Pending.Any(p => p.ProductId == product.Id)) return BankResult.Fail("You already have an application for that card waiting.");
        if (credit.Pending.Count >= 1) return BankResult.Fail("Wait for the decision on your other application first. Applying for several cards at once hurts your score.");
        if (f.Cards.Any(c => c.ProductId == product.Id && !c.Closed)) return BankResult.Fail("You already have that card.");
        // DeclinedUntil holds the first day a new application for the product is accepted, set by
        // Decide on a decline.
        if (credit.DeclinedUntil.TryGetValue(product.Id, out int cooldown) && save.Days < cooldown)
            return BankResult.Fail("You were declined recently. You can apply again on " + GameCalendar.Label(cooldown) + ": a new application right away would only add another hard inquiry.");

        // Rounded before the range check so the stored deposit and the bounds compare like for
        // like.
        deposit = Money.Round(deposit);
        if (product.Secured)
        {
            if (deposit < product.MinDeposit || deposit > product.MaxDeposit)
                return BankResult.Fail($"The deposit has to be between {Money.Format(product.MinDeposit)} and {Money.Format(product.MaxDeposit)}.");
            if (fromCash)
            {
                // Wallet is a double, so it is cast to decimal for the comparison and the deposit
                // is cast back when taken out.
                if ((decimal)save.Wallet < deposit) return BankResult.Fail("You do not have that much cash with you.");
                save.Wallet -= (double)deposit;
            }
            else
            {
                var acc = f.Checking;
                if (acc == null || acc.Balance < deposit) return BankResult.Fail("There is not enough in your checking account for the deposit.");
                Bank.Post(save, acc, -deposit, TransactionKind.Withdrawal, "Credit card security deposit");
            }
        }

        // A real hard pull for every application, approved or not.
        credit.Inquiries.Add(save.Days);

        // The deposit is held on the pending application until Decide either turns it into the
        // card's limit or refunds it.
        credit.Pending.Add(new PendingApplication
        {
            Id = "app" + f.NextId++,
            ProductId = product.Id,
            Deposit = product.Secured ? deposit : 0m,
            AppliedDay = save.Days,
            DecisionDay = save.Days + ApplicationDays
        });

        NotificationCenter.Post(save, NotificationKind.Info, "Application received: " + product.Name,
            $"We are reviewing your application. You will hear back in {ApplicationDays} days. " +
            "Checking your credit leaves a hard inquiry on your report, which can lower your score a little for a while.");

        // The inquiry just added counts in the score at once.
        Refresh(save);
        return BankResult.Success($"Application sent for the {product.Name}. A decision takes {ApplicationDays} days.");
    }

    /// <summary>Why this card would be declined, in plain language.</summary>
    public static List<string> DeclineReasons(SaveModel save, CreditProduct product)
    {
        var f = save.Finance;
        var reasons = new List<string>();
        var score = CreditScoring.Evaluate(save);

        // A card in collections is listed even for secured products, so it still blocks approval
        // of a secured card.
        if (f.Cards.Any(c => c.InCollections)) reasons.Add("An account of yours is in collections");
        if (product.Secured) return reasons; // no real score gate

        // Evaluate reports no score until FirstCardDay is set, so with no card ever opened every
        // unsecured product is declined here and only a secured card can be the first.
        if (!score.HasScore) { reasons.Add("Limited credit history: you have no accounts reporting yet"); return reasons; }

        int age = f.Credit.FirstCardDay < 0 ? 0 : save.Days - f.Credit.FirstCardDay;
        if (score.Score < product.MinScore) reasons.Add($"Credit score ({score.Score}) is below the {product.MinScore} this card needs");
        if (age < product.MinHistoryDays) reasons.Add("Length of credit history is too short");
        // Same 168-day window the scoring uses for new credit; more than 2 means three or more
        // applications, counting the one being decided.
        int recent = f.Credit.Inquiries.Count(d => save.Days - d <= 168);
        if (recent > 2) reasons.Add("Too many recent credit applications");
        if (BudgetPlanner.ExpectedIncome(save) < product.MinMonthlyIncome) reasons.Add("Income is too low for this limit");
        return reasons;
    }

    static void Decide(SaveModel save, PendingApplication app)
    {
        var f = save.Finance;
        var product = CreditProducts.Get(app.ProductId);
        // Removing before deciding is safe because ProcessDay loops over a copied list.
        f.Credit.Pending.Remove(app);

        // The score is evaluated again on the decision day, not taken from the day of application.
        var reasons = DeclineReasons(save, product);
        if (reasons.Count == 0)
        {
            // A secured card's limit is its deposit; an unsecured one takes the product's fixed
            // limit.
            var card = new CreditCard
            {
                Id = "card" + f.NextId++,
                ProductId = product.Id,
                Name = product.Name,
                Secured = product.Secured,
                Limit = product.Secured ? app.Deposit : product.Limit,
                Deposit = app.Deposit,
                Apr = product.Apr,
                OpenedDay = save.Days,
                NextStatementDay = save.Days + StatementCycleDays
            };
            f.Cards.Add(card);
            f.Credit.Events.Add(new CreditEvent { Day = save.Days, Kind = CreditEventKind.Opened, CardId = card.Id, Memo = "Opened " + card.Name });
            // Set only once, on the first card ever opened; from then on Evaluate returns a score
            // and DeclineReasons measures history length from this day.
            if (f.Credit.FirstCardDay < 0) f.Credit.FirstCardDay = save.Days;

            NotificationCenter.Post(save, NotificationKind.Info, "Approved: " + product.Name,
                $"Congratulations! Your {product.Name} has a limit of {Money.Format(card.Limit)} and an APR of {Money.Percent(card.Apr)}. " +
                "APR is the yearly rate charged on any balance you do not pay off. Pay the whole statement each month and you pay no interest at all. " +
                (product.Secured ? $"Your {Money.Format(app.Deposit)} deposit is held as security and comes back when you close the card in good standing." : ""));
            FinanceEvents.Raise("card_opened");
        }
        else
        {
            // With the 14-day cooldown, a decline on day 50 blocks reapplying for this product
            // until day 64.
            f.Credit.DeclinedUntil[product.Id] = save.Days + DeclineCooldownDays;
            if (app.Deposit > 0) RefundDeposit(save, app.Deposit);

            // Reports the stored LastScore from the last Refresh; 0 means there is no score.
            string scoreLine = f.Credit.LastScore > 0
                ? $"Your credit score used: {f.Credit.LastScore}."
                : "You do not have a credit score yet.";
            NotificationCenter.Post(save, NotificationKind.Info, "Application declined: " + product.Name,
                "We are sorry: we could not approve your application at this time. This is your adverse action notice. Principal reasons:\n- " +
                string.Join("\n- ", reasons) + "\n" + scoreLine + " You have the right to a free copy of your credit report. " +
                (product.Secured ? $"Your deposit has been returned. " : "A secured card can help you build the history you need. ") +
                $"You can apply again in {DeclineCooldownDays} days.");
            FinanceEvents.Raise("card_declined");
        }
        Refresh(save);
    }

    static void RefundDeposit(SaveModel save, decimal amount)
    {
        // The refund goes to checking when there is one, otherwise back into cash.
        var acc = save.Finance.Checking;
        if (acc != null) Bank.Post(save, acc, amount, TransactionKind.Refund, "Credit card deposit returned");
        else save.Wallet += (double)amount;
    }

    /// <summary>The card to charge for a spend: the oldest usable one with enough room left.</summary>
    public static CreditCard? CardFor(FinanceState f, decimal amount)
        => f.Cards.Where(c => !c.Closed && !c.InCollections && c.Available >= amount).OrderBy(c => c.OpenedDay).FirstOrDefault();

    /// <summary>
    /// Closed cards and cards in collections cannot be charged.
    /// </summary>
    public static bool HasUsableCard(FinanceState f) => f.Cards.Any(c => !c.Closed && !c.InCollections);

    // --- Paying ---

    public static BankResult Pay(SaveModel save, CreditCard card, decimal amount, bool fromCash)
    {
        // Rounded first so the clamp to the balance and the wallet check use the same amount.
        amount = Money.Round(amount);
        if (card.Closed) return BankResult.Fail("That card is closed.");
        if (amount <= 0) return BankResult.Fail("Choose an amount above zero.");
        // Overpaying is capped at the balance: offering 100 on a 40 balance pays 40.
        amount = Math.Min(amount, card.Balance);
        if (amount <= 0) return BankResult.Fail("There is nothing to pay on that card.");

        if (fromCash)
        {
            if ((decimal)save.Wallet < amount) return BankResult.Fail("You do not have that much cash.");
            save.Wallet -= (double)amount;
        }
        else
        {
            var acc = save.Finance.Checking;
            if (acc == null) return BankResult.Fail("You need a checking account to pay from.");
            // Unlike a deposit, a card payment fails rather than taking checking below the amount.
            if (acc.Balance < amount) return BankResult.Fail("There is not enough in your checking account. A card payment cannot overdraw it.");
            Bank.Post(save, acc, -amount, TransactionKind.Bill, card.Name + " payment");
        }

        card.Balance -= amount;
        // PaidSinceStatement counts toward this cycle's minimum in CheckDue and toward the unpaid
        // part MakeStatement charges interest on.
        card.PaidSinceStatement += amount;

        // Paying at least the minimum that was missed clears the past-due
        // state. Marks already on the report stay there.
        if (card.PastDueDay >= 0)
        {
            // PaidSincePastDue starts from what was paid before the due date (set in CheckDue):
            // with a 25 minimum and 10 already paid, paying 15 more clears the past-due state.
            card.PaidSincePastDue += amount;
            if (card.PaidSincePastDue >= card.PastDueMinimum || card.Balance <= 0)
            {
                // With PastDueDay negative, ProcessDay no longer schedules CheckLate or
                // CheckCollections for this card; Late and Collection events already recorded stay
                // in the report.
                card.PastDueDay = -1;
                card.LateReported = false;
            }
        }

        // A collections account leaves that state only at a zero balance; it stays open but
        // unusable until then.
        if (card.InCollections && card.Balance <= 0)
        {
            card.InCollections = false;
            NotificationCenter.Post(save, NotificationKind.Info, "Collections account paid: " + card.Name,
                "You paid off the account. The collection stays on your report for a long time, but it hurts less as it ages and you pay on time.");
        }

        FinanceEvents.Raise("card_paid");
        Refresh(save);
        return BankResult.Success($"Paid {Money.Format(amount)} to your {card.Name}. {(card.Balance <= 0 ? "Nothing owed now." : "You still owe " + Money.Format(card.Balance) + ".")}");
    }

    public static BankResult Close(SaveModel save, CreditCard card)
    {
        if (card.Closed) return BankResult.Fail("Already closed.");
        // A card can only be closed with nothing owed, so closing never writes off a balance.
        if (card.Balance > 0) return BankResult.Fail("Pay the balance first.");
        card.Closed = true;
        card.Autopay = AutopayMode.Off;
        save.Finance.Credit.Events.Add(new CreditEvent { Day = save.Days, Kind = CreditEventKind.Closed, CardId = card.Id, Memo = "Closed " + card.Name });

        string extra = "";
        // Only secured cards carry a deposit, which is refunded through the same path as a
        // declined application.
        if (card.Deposit > 0) { RefundDeposit(save, card.Deposit); extra = $" Your {Money.Format(card.Deposit)} deposit was returned."; }

        Refresh(save);
        return BankResult.Success($"Closed {card.Name}.{extra} Closing a card shortens your credit history over time, so close cards only when you must.");
    }

    public static void SetAutopay(CreditCard card, AutopayMode mode) => card.Autopay = mode;

    // --- Day by day ---

    public static void ProcessDay(SaveModel save, int day)
    {
        var f = save.Finance;

        // Decisions on outstanding applications.
        foreach (var app in f.Credit.Pending.Where(a => a.DecisionDay <= day).ToList()) Decide(save, app);

        foreach (var card in f.Cards.Where(c => !c.Closed).ToList())
        {
            // Due-date steps run only once a statement has set a non-negative due day.
            if (card.DueDay >= 0)
            {
                // A single reminder three days before the due date, only while the minimum is
                // still unmet; MakeStatement clears ReminderSent for the next cycle.
                if (day == card.DueDay - 3 && card.StatementBalance > 0 && card.PaidSinceStatement < card.MinimumDue && !card.ReminderSent)
                {
                    card.ReminderSent = true;
                    NotificationCenter.Post(save, NotificationKind.Bill, "Payment due soon: " + card.Name,
                        $"Your minimum payment of {Money.Format(Math.Max(0, card.MinimumDue - card.PaidSinceStatement))} is due on {GameCalendar.Label(card.DueDay)}. " +
                        $"Pay the full statement balance of {Money.Format(card.StatementBalance)} to avoid interest.");
                }
                // Autopay runs the day before so that CheckDue on the due day already sees the
                // payment.
                if (day == card.DueDay - 1) RunAutopay(save, card);
                if (day == card.DueDay) CheckDue(save, card);
            }
            if (card.PastDueDay >= 0)
            {
                // Both steps are timed from the first missed due date and match on an exact day,
                // so the day must not be skipped: past due on day 100 means reported on day 107
                // and collections on day 130.
                if (day == card.PastDueDay + ReportLateAfterDays) CheckLate(save, card);
                if (day == card.PastDueDay + CollectionsAfterDays) CheckCollections(save, card);
            }
            // The statement runs after the due-date steps; due day is statement plus 21 and the
            // next statement plus 28, so they never coincide.
            if (day == card.NextStatementDay) MakeStatement(save, card, day);
        }
    }

    static void RunAutopay(SaveModel save, CreditCard card)
    {
        if (card.Autopay == AutopayMode.Off || card.StatementBalance <= 0) return;
        // Full mode pays the whole statement, otherwise the minimum; either way what was already
        // paid this cycle is subtracted.
        decimal target = card.Autopay == AutopayMode.Full ? card.StatementBalance : card.MinimumDue;
        // Example: statement 400, 100 already paid, Full mode pays 300; in minimum mode with a 25
        // minimum nothing is owed, so it returns without paying.
        decimal pay = Math.Min(Math.Max(0, target - card.PaidSinceStatement), card.Balance);
        if (pay <= 0) return;
        // Pays from checking through Pay, so a failure sends its reason in the notice instead of
        // overdrawing.
        var result = Pay(save, card, pay, fromCash: false);
        if (!result.Ok)
            NotificationCenter.Post(save, NotificationKind.Bill, "Autopay failed: " + card.Name,
                result.Message + " Pay it yourself before the due date to avoid a late fee.");
        else
            NotificationCenter.Post(save, NotificationKind.Bill, "Autopay: " + card.Name,
                $"{Money.Format(pay)} was paid from checking.");
    }

    static void CheckDue(SaveModel save, CreditCard card)
    {
        // A zero statement counts as neither on time nor late.
        if (card.StatementBalance <= 0) return;
        if (card.PaidSinceStatement >= card.MinimumDue)
        {
            // Each on-time statement adds to OnTimePayments; the scoring gives full credit from 6
            // of them.
            save.Finance.Credit.OnTimePayments++;
            save.Finance.Credit.Events.Add(new CreditEvent { Day = save.Days, Kind = CreditEventKind.OnTime, CardId = card.Id, Memo = card.Name + " paid on time" });
            FinanceEvents.Raise("card_paid_on_time");
            Refresh(save);
            return;
        }

        card.LateFeeCharged = true;
        // PastDueDay is set only on the first miss, so later misses while still past due do not
        // move the late and collections dates.
        if (card.PastDueDay < 0)
        {
            card.PastDueDay = save.Days;
            card.PastDueMinimum = card.MinimumDue;
            card.PaidSincePastDue = card.PaidSinceStatement;
        }
        // The fee lands on the balance, so next month's statement carries it
        // and interest gets charged on it. Missed payments compound.
        card.Balance += LateFee;
        // The fee is also logged as spending under Fees, like interest in MakeStatement.
        Budgeting.RecordSpend(save, LateFee, "Fees");

        NotificationCenter.Post(save, NotificationKind.Bill, "Missed payment: " + card.Name,
            $"You did not pay the minimum of {Money.Format(card.MinimumDue)} by the due date. A {Money.Format(LateFee)} late fee was added. " +
            $"If it is still unpaid in {ReportLateAfterDays} days it is reported to the credit bureaus and your score will drop.");
        NeedsSystem.AdjustMood(save, -5);
        FinanceEvents.Raise("card_late_fee");
    }

    static void CheckLate(SaveModel save, CreditCard card)
    {
        // Skips when the past-due state was cleared by a payment or the late mark was already
        // reported.
        if (card.PastDueDay < 0 || card.LateReported) return;
        card.LateReported = true;
        // This Late event costs up to 0.18 of the history rating, fading to nothing over 168 days
        // in the scoring.
        save.Finance.Credit.Events.Add(new CreditEvent { Day = save.Days, Kind = CreditEventKind.Late, CardId = card.Id, Memo = card.Name + " reported late" });
        NotificationCenter.Post(save, NotificationKind.Bill, "Late payment reported: " + card.Name,
            "Your missed payment has been reported to the credit bureaus. It will stay on your report and lower your score. " +
            "Pay the minimum now and keep paying on time: the effect fades over time.");
        FinanceEvents.Raise("card_late_reported");
        Refresh(save);
    }

    static void CheckCollections(SaveModel save, CreditCard card)
    {
        // Skips when payment cleared the past-due state or the card is already in collections.
        if (card.PastDueDay < 0 || card.InCollections) return;
        // InCollections keeps the card out of CardFor and HasUsableCard; the Collection event
        // below costs up to 0.45 of history and fades over 336 days.
        card.InCollections = true;
        save.Finance.Credit.Events.Add(new CreditEvent { Day = save.Days, Kind = CreditEventKind.Collection, CardId = card.Id, Memo = card.Name + " sent to collections" });
        NotificationCenter.Post(save, NotificationKind.Bill, "Sent to collections: " + card.Name,
            $"After {CollectionsAfterDays} days without a payment, your {card.Name} was closed to new purchases and sent to collections. " +
            $"You owe {Money.Format(card.Balance)}. A collection is one of the worst marks on a credit report. Pay it off to stop collectors calling and to start repairing your score.");
        NeedsSystem.AdjustMood(save, -8);
        FinanceEvents.Raise("card_collections");
        Refresh(save);
    }

    static void MakeStatement(SaveModel save, CreditCard card, int day)
    {
        // Interest is only charged on the part of the last statement that
        // was not paid off. Paying the whole statement in full means no
        // interest at all: the grace period.
        decimal unpaid = Math.Max(0, card.StatementBalance - card.PaidSinceStatement);
        // Example: a 500 statement with 200 paid leaves 300 unpaid; at 24% APR that is 300 × 0.24
        // / 12 = 6 interest.
        decimal interest = 0;
        if (unpaid > 0)
        {
            interest = Money.Round(unpaid * card.Apr / 12m);
            card.Balance += interest;
            Budgeting.RecordSpend(save, interest, "Fees");
        }

        // The whole current balance, new spends, fees and interest included, becomes the new
        // statement.
        card.StatementBalance = card.Balance;
        // Three percent of the balance, at least 25, never more than the balance: 2000 needs 60,
        // 500 needs 25, and 10 needs only 10.
        card.MinimumDue = card.Balance <= 0 ? 0 : Math.Min(card.Balance, Math.Max(MinimumPayment, Money.Round(card.Balance * MinimumRate)));
        card.PaidSinceStatement = 0;
        card.DueDay = day + GraceDays;
        card.NextStatementDay = day + StatementCycleDays;
        // Clearing these per-cycle flags lets the reminder and late-fee steps run again next
        // cycle.
        card.LateFeeCharged = false;
        card.ReminderSent = false;
        card.AutopayTried = false;

        NotificationCenter.Post(save, NotificationKind.Statement, card.Name + " statement",
            StatementText(card, interest));
        FinanceEvents.Raise("card_statement");
    }

    /// <summary>The statement, explained rather than just stated.</summary>
    public static string StatementText(CreditCard card, decimal interest)
    {
        string msg = $"Statement balance: {Money.Format(card.StatementBalance)}\n" +
                     $"Minimum payment: {Money.Format(card.MinimumDue)}\n" +
                     $"Payment due: {GameCalendar.Label(card.DueDay)}\n" +
                     $"Credit limit: {Money.Format(card.Limit)}   Available: {Money.Format(card.Available)}\n";
        if (interest > 0) msg += $"Interest charged this month: {Money.Format(interest)} (APR {Money.Percent(card.Apr)}) because you did not pay the whole last statement.\n";
        if (card.StatementBalance > 0)
        {
            // Only shown when something is owed, since a zero balance takes zero months.
            int months = MonthsToPayOff(card.StatementBalance, card.Apr);
            msg += $"Paying only the minimum each month, this balance would take about {months} months to clear and cost far more in interest. " +
                   "Pay the whole statement balance to pay no interest.";
        }
        return msg;
    }

    /// <summary>How long a balance lasts if only minimums are paid. Shown to the player.</summary>
    public static int MonthsToPayOff(decimal balance, decimal apr)
    {
        int months = 0;
        // Returns 600 if the balance has not cleared by then.
        while (balance > 0 && months < 600)
        {
            // Each simulated month adds a month's interest first, then takes the same minimum
            // MakeStatement would set: 100 at 24% APR clears in 5 months (102 less 25, then 78.54
            // less 25, and so on down to a last payment of 5.30).
            balance += Money.Round(balance * apr / 12m);
            decimal pay = Math.Min(balance, Math.Max(MinimumPayment, Money.Round(balance * MinimumRate)));
            balance -= pay;
            months++;
        }
        return months;
    }

    public static void RecordMonth(SaveModel save, int monthIndex)
    {
        // The score is refreshed first so the month stores a current value.
        Refresh(save);
        var credit = save.Finance.Credit;
        // Months without a score are not recorded.
        if (credit.LastScore <= 0) return;
        credit.History.Add(new ScorePoint { MonthIndex = monthIndex, Score = credit.LastScore });
        // Only the latest 12 monthly points are kept; the oldest is dropped first.
        if (credit.History.Count > 12) credit.History.RemoveAt(0);
    }
}
