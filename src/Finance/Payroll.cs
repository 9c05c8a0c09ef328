using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// Withholding and pay stubs. Tax still comes off every paycheque; what it really gives at the end
/// of the year is a refund you file for.
/// </summary>
public static class Payroll
{
    public const int PaysPerYear = 52;

    /// <summary>2025 standard deduction, single.</summary>
    public const decimal StandardDeductionSingle = 16_100m;
    public const decimal SocialSecurityRate = 0.062m;
    public const decimal MedicareRate = 0.0145m;
    public const decimal StateRate = 0.04m;

    public static decimal FederalTaxOnAnnual(decimal annualGross)
    {
        // Income below the standard deduction pays no federal tax.
        decimal taxable = Math.Max(0m, annualGross - StandardDeductionSingle);
        decimal tax = 0m, floor = 0m;
        foreach ((decimal ceiling, decimal rate) in Brackets)
        {
            // Each band taxes only the part between the previous ceiling and its own, so 20,000
            // taxable is 1,240 at 10% plus 912 at 12%.
            if (taxable <= floor) break;
            tax += (Math.Min(taxable, ceiling) - floor) * rate;
            floor = ceiling;
        }
        return tax;
    }

    /// <summary>Each bracket the taxable amount reaches: the rate, what was taxed at that rate, and the tax.</summary>
    public static List<(decimal Rate, decimal Amount, decimal Tax)> BracketLines(decimal taxable)
    {
        var lines = new List<(decimal Rate, decimal Amount, decimal Tax)>();
        decimal floor = 0m;
        foreach ((decimal ceiling, decimal rate) in Brackets)
        {
            if (taxable <= floor) break;
            // The slices are not rounded, so the line items sum exactly to FederalTaxOnTaxable.
            decimal slice = Math.Min(taxable, ceiling) - floor;
            lines.Add((rate, slice, slice * rate));
            floor = ceiling;
        }
        return lines;
    }

    /// <summary>Tax on a taxable-income figure with no standard deduction applied: the top of the itemised return.</summary>
    public static decimal FederalTaxOnTaxable(decimal taxable)
    {
        decimal tax = 0m, floor = 0m;
        foreach ((decimal ceiling, decimal rate) in Brackets)
        {
            if (taxable <= floor) break;
            tax += (Math.Min(taxable, ceiling) - floor) * rate;
            floor = ceiling;
        }
        return tax;
    }

    /// <summary>Compute, record and post one paycheque. Tax is withheld every run.</summary>
    public static PayStub Run(SaveModel save, string employer, decimal gross)
    {
        FinanceState f = save.Finance;

        int year = GameCalendar.Year(save.Days);
        while (f.TaxYear < year) TaxService.IssueW2(save, f.TaxYear);

        PayStub stub = Compute(f, employer, gross);
        stub.Day = save.Days;
        f.YtdGross += stub.Gross;
        f.YtdFederal += stub.Federal;
        f.YtdSocialSecurity += stub.SocialSecurity;
        f.YtdMedicare += stub.Medicare;
        f.YtdState += stub.State;
        stub.YtdGross = f.YtdGross;
        stub.YtdWithheld = f.YtdFederal + f.YtdSocialSecurity + f.YtdMedicare + f.YtdState;

        BankAccount dest = f.Find(f.DirectDepositAccountId);
        if (dest is not null)
        {
            stub.DirectDeposit = true;
            Bank.Post(save, dest, stub.Net, TransactionKind.Paycheck, "Direct deposit - " + employer);
            // This payday counts as the account's direct deposit for the month.
            dest.DirectDepositThisMonth = true;
        }
        else
        {
            f.Cheques.Add(new PaperCheque { Id = "chq" + f.NextId++, From = employer, Amount = stub.Net, Day = save.Days });
        }
        Budgeting.RecordIncome(save, stub.Net);

        f.PayStubs.Add(stub);
        // Only the latest 30 stubs are kept. The year-to-date totals still hold the full year.
        if (f.PayStubs.Count > 30) f.PayStubs.RemoveAt(0);

        NotificationCenter.Post(save, NotificationKind.PayStub, "Your pay stub - " + employer, Describe(stub));
        FinanceEvents.Raise("paid_by_employer");
        return stub;
    }

    /// <summary>The withholding for one pay period, before anything touches the bank.</summary>
    public static PayStub Compute(FinanceState f, string employer, decimal gross)
    {
        gross = Money.Round(gross);
        // Annualises the pay: $500 a week is $26,000 a year, taxable 9,900 after deduction, $990
        // tax, so about $19.04 a week.
        decimal federal = f.W4.Status == FilingStatus.Exempt
            ? 0m
            : Money.Round(FederalTaxOnAnnual(gross * PaysPerYear) / PaysPerYear);
        // Extra withholding applies only on a filed W-4. Federal is capped at gross, but the other
        // taxes can still push Net below zero.
        federal = Math.Min(gross, federal + (f.W4.Filed ? f.W4.ExtraWithholdingPerPay : 0m));
        decimal social = Money.Round(gross * SocialSecurityRate);
        decimal medicare = Money.Round(gross * MedicareRate);
        decimal state = Money.Round(gross * StateRate);
        return new PayStub
        {
            Employer = employer, Gross = gross, Federal = federal, SocialSecurity = social,
            Medicare = medicare, State = state, Net = gross - federal - social - medicare - state,
        };
    }

    // 2025 single brackets: the top of each band and its rate.
    private static readonly (decimal, decimal)[] Brackets =
    {
        (12_400m, 0.10m), (50_400m, 0.12m), (105_700m, 0.22m),
        (201_775m, 0.24m), (256_225m, 0.32m), (640_600m, 0.35m), (decimal.MaxValue, 0.37m),
    };

    public static string Describe(PayStub s) =>
        $"Gross pay: {Money.Format(s.Gross)}\n" +
        $"Federal income tax: -{Money.Format(s.Federal)}\n" +
        $"Social Security (6.2%): -{Money.Format(s.SocialSecurity)}\n" +
        $"Medicare (1.45%): -{Money.Format(s.Medicare)}\n" +
        $"State income tax (4%): -{Money.Format(s.State)}\n" +
        $"Net pay: {Money.Format(s.Net)}\n" +
        $"Year to date: gross {Money.Format(s.YtdGross)}, withheld {Money.Format(s.YtdWithheld)}\n" +
        (s.DirectDeposit
            ? "Your net pay was deposited straight into your account."
            : "You were handed a paper cheque. Deposit it at the bank, or you pay a fee to cash it without an account.");

    public static void FileW4(SaveModel save, FilingStatus status, decimal extraPerPay)
    {
        // A negative extra is clamped to zero. Filing again replaces the whole form.
        save.Finance.W4 = new W4Form { Filed = true, Status = status, ExtraWithholdingPerPay = Math.Max(0m, Money.Round(extraPerPay)) };
        FinanceEvents.Raise("w4_filed");
    }
}
