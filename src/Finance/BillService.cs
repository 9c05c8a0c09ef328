/*
 * Keeps recurring bills on the game's day counter and moves each active bill through a fixed cycle
 * as ProcessDay runs for each day. The cycle is: a reminder ReminderDays before NextDue, billing
 * on the due day (by autopay or a notice), a late fee GraceDays later, then a rollover that adds
 * another Amount and pushes NextDue on if a full interval passes unpaid. Pay and TryAutopay settle
 * a bill in the same order. They first move late fees from Bills to Fees in the month's spend,
 * then judge on-time status before Settle clears the flags, then settle, then report to any linked
 * loan. All cycle state lives on RecurringBill: Owed, NextDue, LateFeeCharged and MissedCount.
 */
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance
{
    public sealed class RecurringBill
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Amount { get; set; }
        /// <summary>
        /// Day of the month, set once at creation; the cycle itself runs on NextDue.
        /// </summary>
        public int DueDay { get; set; }
        public bool Autopay { get; set; }
        public bool Optional { get; set; }
        public bool Active { get; set; } = true;
        /// <summary>
        /// Absolute day number on which the current cycle falls due, compared directly with
        /// save.Days.
        /// </summary>
        public int NextDue { get; set; }
        /// <summary>
        /// Stays zero until the due day bills the Amount; afterwards it also carries late fees and
        /// rolled-over amounts.
        /// </summary>
        public decimal Owed { get; set; }
        public bool LateFeeCharged { get; set; }
        /// <summary>
        /// Number of whole intervals that passed unpaid; each one added another Amount to Owed.
        /// </summary>
        public int MissedCount { get; set; }
        /// <summary>
        /// -1 means the bill has never been paid.
        /// </summary>
        public int LastPaidDay { get; set; } = -1;
        public int IntervalDays { get; set; } = GameCalendar.DaysPerMonth;
        /// <summary>
        /// When set, late fees become credit events against this id, and payments are reported to
        /// the matching loan.
        /// </summary>
        public string LoanId { get; set; }
        public string Category { get; set; } = "Bills";
        /// <summary>
        /// A one-time bill is deactivated by Settle after its first payment.
        /// </summary>
        public bool OneTime { get; set; }
    }

    // Recurring bills, autopay, reminders and late fees.
    // Missing a payment starts a cascade: late fees, then the next bill piles on top.
    public static class BillService
    {
        /// <summary>
        /// Days before NextDue that the reminder is sent.
        /// </summary>
        public const int ReminderDays = 3;
        /// <summary>
        /// Days after NextDue before the late fee is added.
        /// </summary>
        public const int GraceDays = 3;
        /// <summary>
        /// Days before NextDue from which a bill with nothing owed can already be paid.
        /// </summary>
        public const int EarlyDays = 7;
        public const decimal LateFee = 10m;

        public static void EnsureDefaults(SaveModel save)
        {
            FinanceState finance = save.Finance;
            // The seeded flag makes the three default bills appear only once per save.
            if (finance.BillsSeeded)
                return;
            finance.BillsSeeded = true;
            Add(save, "bill_phone", "Phone plan", 15m, 5, false);
            Add(save, "bill_stream", "Streaming service", 8m, 12, true);
            Add(save, "bill_utils", "Electricity and water", 35m, 20, false);
        }

        /// <summary>
        /// Works as an upsert by id: an existing bill is reactivated and its debt, fee flag and
        /// missed count are cleared, while its DueDay, LoanId, Category, Optional, OneTime and
        /// Autopay keep their old values.
        /// </summary>
        public static RecurringBill AddBill(SaveModel save, string id, string name, decimal amount, int firstDue, int intervalDays, bool optional, string loanId = null, string category = "Bills", bool oneTime = false)
        {
            RecurringBill existing = save.Finance.Bills.FirstOrDefault(b => b.Id == id);
            if (existing != null)
            {
                existing.Name = name;
                existing.Amount = amount;
                existing.Active = true;
                existing.NextDue = firstDue;
                existing.IntervalDays = intervalDays;
                existing.Owed = 0m;
                existing.LateFeeCharged = false;
                existing.MissedCount = 0;
                return existing;
            }

            var bill = new RecurringBill
            {
                Id = id,
                Name = name,
                Amount = amount,
                DueDay = GameCalendar.DayOfMonth(firstDue),
                Optional = optional,
                NextDue = firstDue,
                IntervalDays = intervalDays,
                LoanId = loanId,
                Category = category,
                OneTime = oneTime,
            };
            save.Finance.Bills.Add(bill);
            return bill;
        }

        private static void Add(SaveModel save, string id, string name, decimal amount, int dueDay, bool optional)
        {
            // The due day is placed in the current month, moved a month on if it has already
            // passed, and moved one more month while the game is still in its first DaysPerMonth
            // days.
            int nextDue = GameCalendar.FirstDayOfMonth(GameCalendar.MonthIndex(save.Days)) + dueDay - 1;
            if (nextDue < save.Days)
                nextDue += GameCalendar.DaysPerMonth;
            if (save.Days < GameCalendar.DaysPerMonth)
                nextDue += GameCalendar.DaysPerMonth;
            save.Finance.Bills.Add(new RecurringBill
            {
                Id = id,
                Name = name,
                Amount = amount,
                DueDay = dueDay,
                Optional = optional,
                NextDue = nextDue,
            });
        }

        /// <summary>
        /// The checks run in order: cancelled first, then Overdue only when money is owed and past
        /// due, Upcoming when more than EarlyDays remain, otherwise Due. Example: with NextDue 40,
        /// day 32 is Upcoming and day 33 is Due.
        /// </summary>
        public static BillStatus StatusOf(RecurringBill b, int day)
        {
            if (!b.Active)
                return BillStatus.Cancelled;
            if (b.Owed > 0m && IsPastDue(b, day))
                return BillStatus.Overdue;
            if (day < b.NextDue - EarlyDays)
                return BillStatus.Upcoming;
            return BillStatus.Due;
        }

        /// <summary>
        /// After a rollover NextDue has moved ahead, so MissedCount and LateFeeCharged keep the
        /// bill past due even though today is not after NextDue.
        /// </summary>
        private static bool IsPastDue(RecurringBill b, int day)
        {
            return b.MissedCount > 0 || b.LateFeeCharged || day > b.NextDue;
        }

        public static bool CanPay(RecurringBill b, int day)
        {
            // An amount already owed can be paid on any day; otherwise payment opens EarlyDays
            // before NextDue.
            return b.Active && (b.Owed > 0m || day >= b.NextDue - EarlyDays);
        }

        public static string DueText(RecurringBill b, int day)
        {
            if (!b.Active)
                return "Cancelled";
            int daysLeft = b.NextDue - day;
            if (b.Owed > 0m && IsPastDue(b, day))
                return "Overdue";
            // From here, money owed within the grace period still counts down like an unbilled
            // bill; a past date with nothing owed also reads Overdue.
            if (daysLeft == 0)
                return "Due today";
            if (daysLeft > 0)
                return daysLeft == 1 ? "Due tomorrow" : $"Due in {daysLeft} days ({GameCalendar.Label(b.NextDue)})";
            return "Overdue";
        }

        public static decimal AmountToPay(RecurringBill b)
        {
            // Paying early, with nothing yet billed, pays one Amount for the coming cycle.
            return b.Owed > 0m ? b.Owed : b.Amount;
        }

        public static BankResult Pay(SaveModel save, RecurringBill b, PayMethod method)
        {
            if (!b.Active)
                return BankResult.Fail("That bill is cancelled.");
            if (!CanPay(b, save.Days))
                return BankResult.Fail($"It is not due for a while. You can pay from {EarlyDays} days before the due date.");

            // The amount is captured before Settle clears Owed, so the message reports what was
            // charged.
            decimal amount = AmountToPay(b);
            PayResult result = Payments.Charge(save, (double)amount, b.Name, method, SpendCategory.Bills);
            if (!result.Approved)
                return BankResult.Fail(result.Message);

            // Fee reclassification and the on-time check both read Owed, MissedCount and
            // LateFeeCharged, so they must run before Settle resets them.
            MoveLateFeesToFees(save, b);
            bool onTime = !IsPastDue(b, save.Days);
            Settle(save, b);
            AfterPaid(save, b, onTime);
            FinanceEvents.Raise("bill_paid");
            return BankResult.Success($"Paid {b.Name}: {Money.Format(amount)}." + (result.Message.Length > 0 ? " " + result.Message : ""));
        }

        /// <summary>
        /// Settle has three paths: one-time bills close, overdue bills clear their debt, and
        /// regular payments advance one interval. Example: with NextDue 40, IntervalDays 30 and
        /// nothing owed, paying on day 35 moves NextDue to 70, so day 40 bills nothing.
        /// </summary>
        private static void Settle(SaveModel save, RecurringBill b)
        {
            b.LastPaidDay = save.Days;
            if (b.OneTime)
            {
                b.Owed = 0m;
                b.Active = false;
                return;
            }

            // Overdue path. Example: NextDue 40 with a late fee, paid on day 45, clears the debt
            // and moves NextDue to 70. After a rollover has already moved NextDue to 70, paying on
            // day 72 moves it to 100.
            if (b.Owed > 0m && (b.MissedCount > 0 || b.LateFeeCharged || save.Days > b.NextDue))
            {
                b.Owed = 0m;
                b.MissedCount = 0;
                b.LateFeeCharged = false;
                if (save.Days >= b.NextDue)
                    b.NextDue += b.IntervalDays;
                return;
            }

            b.Owed = 0m;
            b.NextDue += b.IntervalDays;
            b.LateFeeCharged = false;
        }

        private static void MoveLateFeesToFees(SaveModel save, RecurringBill b)
        {
            // Whatever exceeds one Amount per billed cycle is fees. Example: Amount 35 with one
            // late fee owes 45, giving 10 in fees; after a rollover MissedCount is 1 and Owed is
            // 80, and 80 − 70 = 10 again.
            decimal fees = b.Owed - b.Amount * (1 + b.MissedCount);
            if (fees <= 0m)
                return;
            // The negative Bills entry and the positive Fees entry shift the fee part of this
            // month's spend from Bills to Fees without changing the total.
            Budgeting.RecordSpend(save, -fees, SpendCategory.Bills);
            Budgeting.RecordSpend(save, fees, SpendCategory.Fees);
        }

        private static void AfterPaid(SaveModel save, RecurringBill b, bool onTime)
        {
            // Only loan-linked bills report payments, so loan repayment status follows the bill.
            if (b.LoanId == null)
                return;
            Loan loan = save.Finance.Loans.FirstOrDefault(l => l.Id == b.LoanId);
            if (loan != null)
                LoanService.OnPaid(save, loan, onTime);
        }

        public static void SetAutopay(RecurringBill b, bool on)
        {
            b.Autopay = on;
        }

        public static BankResult Cancel(SaveModel save, RecurringBill b)
        {
            // Only optional bills with nothing owed can be cancelled; autopay is switched off
            // along with the bill.
            if (!b.Optional)
                return BankResult.Fail("You cannot cancel that one: you need it.");
            if (b.Owed > 0m)
                return BankResult.Fail("Pay what you owe before you cancel.");
            b.Active = false;
            b.Autopay = false;
            return BankResult.Success($"Cancelled {b.Name}. That saves {Money.Format(b.Amount)} a month.");
        }

        public static void ProcessDay(SaveModel save, int day)
        {
            // Each trigger below matches one exact day, so the cycle depends on ProcessDay running
            // for every day in turn.
            foreach (RecurringBill b in save.Finance.Bills.Where(x => x.Active))
            {
                if (b.Owed <= 0m && day == b.NextDue - ReminderDays)
                {
                    NotificationCenter.Post(save, NotificationKind.Bill, "Reminder: " + b.Name,
                        $"Your {b.Name} bill of {Money.Format(b.Amount)} is due in {ReminderDays} days ({GameCalendar.Label(b.NextDue)}). "
                        + (b.Autopay ? "Autopay is on: make sure your checking account has the money." : "Pay it in the Budget app so you are not charged a late fee."));
                }

                if (day == b.NextDue)
                {
                    // A carried balance is left as is; otherwise the due day bills one Amount.
                    if (b.Owed <= 0m)
                        b.Owed = b.Amount;
                    if (b.Autopay)
                    {
                        TryAutopay(save, b);
                    }
                    else
                    {
                        NotificationCenter.Post(save, NotificationKind.Bill, b.Name + " is due today",
                            $"{Money.Format(b.Owed)} is due today. Pay it now in the Budget app; after {GraceDays} days a {Money.Format(LateFee)} late fee is added.");
                    }
                }

                // The late fee is added once per cycle, on NextDue + GraceDays. Example: NextDue
                // 40 charges the fee on day 43, raising Owed from 35 to 45.
                if (b.Owed > 0m && !b.LateFeeCharged && day == b.NextDue + GraceDays)
                {
                    b.LateFeeCharged = true;
                    b.Owed += LateFee;
                    NotificationCenter.Post(save, NotificationKind.Bill, "Late fee: " + b.Name,
                        $"You did not pay {b.Name} on time. A {Money.Format(LateFee)} late fee was added: you now owe {Money.Format(b.Owed)}. Late payments also hurt your credit once you have a credit card.");
                    NeedsSystem.AdjustMood(save, -4d);
                    // Only loan-linked bills are reported to credit; the loan id is stored in the
                    // event's CardId field.
                    if (b.LoanId != null)
                    {
                        save.Finance.Credit.Events.Add(new CreditEvent
                        {
                            Day = day,
                            Kind = CreditEventKind.Late,
                            CardId = b.LoanId,
                            Memo = b.Name + " reported late",
                        });
                        CreditService.Refresh(save);
                    }
                    FinanceEvents.Raise("bill_late");
                }

                // Rollover happens a full interval after NextDue, and only once the late fee was
                // charged. Clearing the flag lets the new cycle be charged a fee again. Example:
                // NextDue 40 becomes 70 on day 70, Owed goes from 45 to 80, and the next fee falls
                // on day 73.
                if (b.Owed > 0m && b.LateFeeCharged && day == b.NextDue + b.IntervalDays)
                {
                    b.MissedCount++;
                    b.LateFeeCharged = false;
                    b.NextDue += b.IntervalDays;
                    b.Owed += b.Amount;
                    NotificationCenter.Post(save, NotificationKind.Bill, "Overdue: " + b.Name,
                        $"You still owe {b.Name}. With this month's bill added, you owe {Money.Format(b.Owed)}. Pay as soon as you can.");
                }
            }
        }

        private static void TryAutopay(SaveModel save, RecurringBill b)
        {
            BankAccount checking = save.Finance.Checking;
            // Autopay runs only when checking covers the whole amount owed, including fees and
            // carried balances.
            if (checking != null && checking.Balance >= b.Owed)
            {
                Payments.Charge(save, (double)b.Owed, b.Name, PayMethod.Debit, SpendCategory.Bills);
                MoveLateFeesToFees(save, b);
                bool onTime = !IsPastDue(b, save.Days);
                Settle(save, b);
                AfterPaid(save, b, onTime);
                NotificationCenter.Post(save, NotificationKind.Bill, "Autopay: " + b.Name,
                    Money.Format(b.Amount) + " was paid from " + Bank.Label(checking) + ".");
                FinanceEvents.Raise("bill_paid");
                return;
            }

            // A failed autopay leaves Owed in place, so the grace period, late fee and rollover
            // steps in ProcessDay continue as for a manual bill.
            NotificationCenter.Post(save, NotificationKind.Bill, "Autopay failed: " + b.Name,
                $"Your checking account did not have {Money.Format(b.Owed)}, so {b.Name} was not paid. Pay it yourself before the late fee, or add money to checking.");
        }
    }
}
