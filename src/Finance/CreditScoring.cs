using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// Credit scoring, computed from what is actually on the report, the way
/// FICO uses it. Five parts:
///
///   payment history  35%   every on-time payment adds, every late one
///                          hurts, and the hurt fades with time
///   credit use       30%   how much of your limit is charged right now
///   age of accounts  15%   how long your oldest account has been open
///   new credit       10%   recent applications
///   mix              10%   cards and installment loans together
///
/// The curve is steep on purpose. The danger is not missing a single
/// payment, it is how long late marks and collections keep counting for.
/// </summary>
public static class CreditScoring
{
    /// <summary>
    /// Payment history is not scored from all of time: late marks and collections count from their
    /// own day, and each penalty's span sets how long it keeps counting.
    /// </summary>
    public const int HistoryDays = 168;           // 6 months
    public const int LatePenaltyDays = 168;
    public const int CollectionPenaltyDays = 336; // 12 months

    public const decimal WeightHistory = 0.35m;
    public const decimal WeightUse = 0.30m;
    public const decimal WeightLength = 0.15m;
    public const decimal WeightNew = 0.10m;
    public const decimal WeightMix = 0.10m;

    public static CreditReport Evaluate(SaveModel save)
    {
        var f = save.Finance;
        var credit = f.Credit;
        int today = save.Days;
        var factors = new List<ScoreFactor>();

        if (credit.FirstCardDay < 0)
            return new CreditReport(false, 0, "No score", factors);

        // --- Payment history ---
        decimal history = 0;
        int lates = 0, collections = 0;
        foreach (var e in credit.Events)
        {
            if (e.Kind == CreditEventKind.Late)
            {
                // A fresh late mark takes 0.18 off the history rating, and that falls to zero over
                // 168 days. At day 84 it takes 0.09.
                history += 0.18m * Fade(today - e.Day, LatePenaltyDays);
                lates++;
            }
            else if (e.Kind == CreditEventKind.Collection)
            {
                // A fresh collection costs 0.45, two and a half times a late mark, and keeps
                // counting for twice as long.
                history += 0.45m * Fade(today - e.Day, CollectionPenaltyDays);
                collections++;
            }
        }
        // Six on-time payments reach the full 0.45 bonus. With none, the rating starts at 0.55, so
        // one fresh collection (0.45) brings it down to 0.10.
        decimal onTime = Math.Min(1m, credit.OnTimePayments / 6m);
        decimal historyRating = Clamp01(0.55m + 0.45m * onTime - history);
        factors.Add(new ScoreFactor("Payment history", WeightHistory, historyRating,
            $"{credit.OnTimePayments} on-time payment(s), {lates} late, {collections} in collections",
            historyRating < 0.9m
                ? (lates + collections > 0
                    ? "Pay at least the minimum by the due date. Late marks fade slowly if you keep paying on time."
                    : "Pay each statement on time. It is the biggest part of your score.")
                : "Keep paying on time, every time."));

        // --- Credit use ---
        var open = f.Cards.Where(c => !c.Closed).ToList();
        decimal limit = open.Sum(c => c.Limit);
        decimal used = open.Sum(c => c.Balance);
        decimal utilisation = limit > 0 ? used / limit : 0;
        // Having no open limit scores 0.5 rather than 0. That keeps a card holder whose cards are
        // all closed out of the bottom band.
        decimal useRating = limit <= 0 ? 0.5m
            : utilisation <= 0.10m ? 1m
            : utilisation <= 0.30m ? 0.85m
            : utilisation <= 0.50m ? 0.6m
            : utilisation <= 0.75m ? 0.35m
            : 0.1m;
        factors.Add(new ScoreFactor("Credit use", WeightUse, useRating,
            limit > 0 ? $"You are using {Money.Percent(Math.Round(utilisation, 2))} of your limit" : "No open card",
            utilisation > 0.30m
                ? "Pay balances down. Staying under 30% of your limit helps, and under 10% is best."
                : "Keep balances low compared to your limit."));

        // --- Age of accounts ---
        int oldest = f.Cards.Count == 0 ? 0 : f.Cards.Max(c => today - c.OpenedDay);
        // Account age reaches full marks at 168 days. Closed cards still count here, so closing
        // the oldest card does not shorten this right away.
        decimal ageRating = Clamp01(oldest / 168m);
        factors.Add(new ScoreFactor("Age of accounts", WeightLength, ageRating,
            $"Your oldest card is {oldest / 7} weeks old",
            ageRating < 1m ? "This only improves with time. Keep your oldest card open." : "A long history helps. Keep your oldest card open."));

        // --- New credit ---
        int recent = credit.Inquiries.Count(d => today - d <= 168);
        // Three or more inquiries inside the window all rate the same 0.3.
        decimal newRating = recent switch { 0 => 1m, 1 => 0.85m, 2 => 0.6m, _ => 0.3m };
        factors.Add(new ScoreFactor("New credit", WeightNew, newRating,
            $"{recent} application(s) in the last six months",
            recent > 1 ? "Every application leaves a hard inquiry. Apply only when you need to." : "Apply for credit only when you need it."));

        // --- Mix ---
        bool hasInstallment = f.Loans.Any(l => !l.PaidOff);
        decimal mixRating = hasInstallment ? 1m : (open.Count > 0 ? 0.6m : 0m);
        factors.Add(new ScoreFactor("Mix of credit", WeightMix, mixRating,
            hasInstallment ? "Cards and a loan" : "Cards only",
            "Having both cards and an installment loan (like a car loan) helps a little. Never borrow just for this."));

        // The weights add to 1, so raw falls between 0 and 1. For example, raw 0.8 gives 300 + 440
        // = 740. The clamp guards the ends against rounding.
        decimal raw = factors.Sum(x => x.Weight * x.Rating);
        int score = (int)Math.Round(300 + 550 * raw);
        score = Math.Clamp(score, 300, 850);
        return new CreditReport(true, score, CreditReport.BandOf(score), factors);
    }

    /// <summary>A problem entry fades linearly until it stops counting at all.</summary>
    static decimal Fade(int ageDays, int span)
    {
        // Ages at or past the span return 0 exactly, so old entries never add negative penalties.
        // A negative age, from a future-dated entry, counts as fresh.
        if (ageDays >= span) return 0;
        return 1m - Math.Max(0, ageDays) / (decimal)span;
    }

    static decimal Clamp01(decimal v) => Math.Max(0m, Math.Min(1m, v));
}
