using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// Credit cards: applying, statements, interest, autopay, missed payments,
/// late marks and collections.
///
/// The card model, closely:
///
///   - Between statements, spends just go on the balance.
///   - On the statement day the whole balance, spends included, is rolled
///     into a statement. If a real balance was left from before and not
///     paid, interest is charged on it for the month.
///     Pay the WHOLE statement balance before the due date and there is no
///     interest that month. That is the grace period, and it is how a card
///     becomes a free loan instead of an expensive one.
///   - A minimum payment is due 21 days after the statement.
///   - Missed minimum: fee added, and next statement interest is charged on
///     the larger balance. Missed payments compound.
///   - After a week it is reported to the bureaus and the score drops.
///     The mark fades slowly over the following months.
///   - After a month of being past due the card is closed to spending and
///     sent to collections. Paying it off ends the process but the report
///     keeps a record of it for a long time.
/// </summary>
public static partial class CreditService
{
    /// <summary>
    /// The 21-day grace fits inside the 28-day cycle, so each due date falls before the next
    /// statement.
    /// </summary>
    public const int StatementCycleDays = 28;
    public const int GraceDays = 21;
    public const int ApplicationDays = 2;
    /// <summary>
    /// Both counts start at PastDueDay, not at the due date, so collections comes 30 days after the
    /// first missed due date.
    /// </summary>
    public const int ReportLateAfterDays = 7;
    public const int CollectionsAfterDays = 30;
    public const int DeclineCooldownDays = 14;

    public const decimal LateFee = 30m;
    public const decimal MinimumPayment = 25m;
    public const decimal MinimumRate = 0.03m;

    /// <summary>Recomputes the credit score and keeps the latest value.</summary>
    public static void Refresh(SaveModel save)
    {
        var report = CreditScoring.Evaluate(save);
        // A LastScore of 0 stands for "no score". Decide's decline notice and RecordMonth rely on
        // it, and a real score is never below 300.
        save.Finance.Credit.LastScore = report.HasScore ? report.Score : 0;
    }
}
