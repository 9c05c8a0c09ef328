/*
 * Sells cars and college tuition, either paid in full or financed with a loan. PayInFull and
 * Finance both run Blocker first, which checks for a licence on car purchases. PayInFull then
 * charges the whole TotalPrice. Finance gets a decision and quote from Evaluate, charges the down
 * payment, and originates a loan. Both success paths end in Complete, which records the purchase
 * on save.Finance, posts a notification and raises a finance event. Price figures come from
 * TotalPrice, which adds sales tax and the document fee to cars only, so tuition is charged at its
 * listed price.
 */
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Driving;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance
{
    // Dealership showroom and college sales desk: big purchases paid in full or financed.
    public static class BigPurchases
    {
        /// <summary>
        /// Applied only to car purchases, together with DocumentFee, inside TotalPrice.
        /// </summary>
        public const decimal SalesTaxRate = 0.07m;
        public const decimal DocumentFee = 300m;
        /// <summary>
        /// Amount of the yearly registration bill that Complete adds for each car bought.
        /// </summary>
        public const decimal RegistrationFee = 75m;

        /// <summary>
        /// Car loan lengths in months; Evaluate and Finance take the month count from the caller,
        /// and tuition loans use 120 months whatever is passed.
        /// </summary>
        public static readonly int[] Terms = { 24, 36, 48, 60 };

        /// <summary>
        /// Fractions of TotalPrice, not of the sticker price, that DownPayment turns into a cash
        /// amount.
        /// </summary>
        public static readonly decimal[] DownPaymentShares = { 0.10m, 0.20m, 0.30m };

        public static readonly PurchaseOffer[] Cars =
        {
            new PurchaseOffer("car_hatch", PurchaseKind.Car, "Used hatchback", "12 years old, 130,000 miles. Cheap to buy and to run.", 3800m),
            new PurchaseOffer("car_sedan", PurchaseKind.Car, "Used sedan", "7 years old, 78,000 miles. A sensible all-rounder.", 6500m),
            new PurchaseOffer("car_suv", PurchaseKind.Car, "Used SUV", "5 years old, 54,000 miles. Roomy, but it costs more to insure and fuel.", 9800m),
        };

        /// <summary>
        /// Not a car, so TotalPrice returns its 1200 unchanged and Category files it under School.
        /// </summary>
        public static readonly PurchaseOffer Tuition = new PurchaseOffer("tuition", PurchaseKind.Tuition, "College semester", "One semester of tuition and fees at the town college.", 1200m);

        public static decimal TotalPrice(PurchaseOffer offer)
        {
            if (offer.Kind != PurchaseKind.Car)
                return offer.Price;
            // Example: the sedan costs 6500 × 1.07 = 6955, plus the 300 fee, for a total of 7255.
            return Money.Round(offer.Price * (1m + SalesTaxRate) + DocumentFee);
        }

        public static decimal DownPayment(PurchaseOffer offer, decimal share)
        {
            // Example: the sedan's 7255 total at a 0.20 share gives a 1451 down payment.
            return Money.Round(TotalPrice(offer) * share);
        }

        public static string Category(PurchaseOffer offer)
        {
            // Every kind other than Car falls to School, so a new PurchaseKind would be filed as
            // schooling.
            return offer.Kind != PurchaseKind.Car ? SpendCategory.School : SpendCategory.Transport;
        }

        public static string Blocker(SaveModel save, PurchaseOffer offer)
        {
            // Only cars need a licence check; a null return means nothing blocks the purchase, and
            // both buying paths rely on that.
            if (offer.Kind == PurchaseKind.Car)
            {
                string problem = DrivingService.LicenceProblem(save);
                if (problem != null)
                    return "The dealer needs to see a valid driver's licence. " + problem;
            }
            return null;
        }

        public static BankResult PayInFull(SaveModel save, PurchaseOffer offer, PayMethod method)
        {
            string blocker = Blocker(save, offer);
            if (blocker != null)
                return BankResult.Fail(blocker);

            decimal total = TotalPrice(offer);
            // Payments.Charge takes a double, so the decimal total is cast; an empty decline
            // message falls back to the generic text below.
            PayResult result = Payments.Charge(save, (double)total, offer.Name, method, Category(offer));
            if (!result.Approved)
                return BankResult.Fail(result.Message.Length > 0 ? result.Message : "That payment did not go through.");

            // A null loan leaves the new car's LoanId unset, which marks it as bought outright.
            return Complete(save, offer, null, $"Bought with {Payments.Name(method)}: {Money.Format(total)}.");
        }

        /// <summary>
        /// Returns the decision, the quote and the down payment amount; the principal is the
        /// tax-inclusive total minus the down payment.
        /// </summary>
        public static (LoanDecision, LoanQuote, decimal) Evaluate(SaveModel save, PurchaseOffer offer, decimal downShare, int months, bool coSigner)
        {
            decimal total = TotalPrice(offer);
            decimal down = DownPayment(offer, downShare);
            decimal principal = total - down;

            // Tuition skips the auto-loan decision and only checks the annual limit. Example: 1200
            // with 10% down is 120 down and 1080 principal, quoted at StudentRate over 120 months;
            // months and coSigner are ignored.
            if (offer.Kind == PurchaseKind.Tuition)
            {
                var reasons = new List<string>();
                if (principal > LoanService.StudentAnnualLimit)
                    reasons.Add("Student loans are limited to " + Money.Format(LoanService.StudentAnnualLimit) + " a year");
                return (new LoanDecision(reasons.Count == 0, LoanService.StudentRate, reasons), LoanService.Quote(principal, LoanService.StudentRate, 120), down);
            }

            // The quote uses the APR chosen by the decision, so a declined decision still carries
            // a quote at whatever rate it holds.
            LoanDecision decision = LoanService.DecideAuto(save, principal, months, coSigner);
            return (decision, LoanService.Quote(principal, decision.Apr, months), down);
        }

        public static BankResult Finance(SaveModel save, PurchaseOffer offer, decimal downShare, int months, bool coSigner, PayMethod downMethod)
        {
            FinanceState finance = save.Finance;
            string blocker = Blocker(save, offer);
            if (blocker != null)
                return BankResult.Fail(blocker);

            // Ownership is matched by offer name, so a second car of the same model is refused
            // here.
            if (offer.Kind == PurchaseKind.Car && finance.Cars.Any(c => c.Name == offer.Name))
                return BankResult.Fail("You already own that car.");

            // Evaluation runs only after the blocker and duplicate checks pass, so those refusals
            // record no credit inquiry.
            var (decision, quote, down) = Evaluate(save, offer, downShare, months, coSigner);

            // The inquiry is logged on today's day before approval is known, so declined car
            // applications count too; co-signed applications add none.
            if (offer.Kind == PurchaseKind.Car && !coSigner)
                finance.Credit.Inquiries.Add(save.Days);

            if (!decision.Approved)
            {
                // Credit is refreshed so the inquiry just added shows up, and the adverse action
                // notice lists each decline reason on its own line.
                CreditService.Refresh(save);
                NotificationCenter.Post(save, NotificationKind.Info, "Loan declined: " + offer.Name,
                    "We are sorry: we could not approve your loan. This is your adverse action notice. Principal reasons:\n- " + string.Join("\n- ", decision.Reasons));
                return BankResult.Fail("Declined: " + string.Join("; ", decision.Reasons) + ".");
            }

            // The down payment is charged only after approval; if it fails, no loan is originated,
            // but the inquiry above stays recorded.
            if (down > 0m)
            {
                PayResult downResult = Payments.Charge(save, (double)down, offer.Name + " down payment", downMethod, Category(offer));
                if (!downResult.Approved)
                    return BankResult.Fail("You need " + Money.Format(down) + " for the down payment. " + downResult.Message);
            }

            bool isCar = offer.Kind == PurchaseKind.Car;
            LoanKind kind = isCar ? LoanKind.Auto : LoanKind.Student;
            string loanName = isCar ? "Auto loan" : "Student loan";
            // The loan uses the quoted principal; its term is the chosen months for cars and 120
            // for tuition, matching the quote built in Evaluate.
            Loan loan = LoanService.Originate(save, kind, loanName, quote.Principal, decision.Apr, isCar ? months : 120, coSigner);

            return Complete(save, offer, loan, $"Loan approved at {Money.Percent(decision.Apr)} APR: {Money.Format(loan.MonthlyPayment)} a month for {loan.TermMonths} months.");
        }

        /// <summary>
        /// Shared success step for both buying paths; the how text opens the notification and is
        /// also the returned success message.
        /// </summary>
        private static BankResult Complete(SaveModel save, PurchaseOffer offer, Loan loan, string how)
        {
            FinanceState finance = save.Finance;
            if (offer.Kind == PurchaseKind.Car)
            {
                finance.Cars.Add(new OwnedCar
                {
                    Id = "car" + (finance.NextId++).ToString(),
                    Name = offer.Name,
                    Price = offer.Price,
                    PurchaseDay = save.Days,
                    LoanId = loan?.Id,
                });
                // The fixed id makes AddBill reuse the one registration bill, so a second car
                // resets it instead of adding another; it first falls due one year after purchase
                // and then recurs yearly.
                BillService.AddBill(save, "bill_registration", "Vehicle registration", RegistrationFee, save.Days + GameCalendar.DaysPerYear, GameCalendar.DaysPerYear, false, null, SpendCategory.Bills, false);
                NotificationCenter.Post(save, NotificationKind.Info, "You bought a " + offer.Name.ToLowerInvariant(),
                    how + " Owning a car means more bills: insurance (required by law before you drive), a yearly registration fee, fuel and repairs. Get an insurance policy in online banking before you drive it.");
                FinanceEvents.Raise("car_bought");
            }
            else
            {
                // Each tuition purchase adds one to the semester count.
                finance.TuitionSemesters++;
                NotificationCenter.Post(save, NotificationKind.Info, "Tuition paid", how + " You are enrolled for the semester.");
                FinanceEvents.Raise("tuition_paid");
            }
            return BankResult.Success(how);
        }
    }
}
