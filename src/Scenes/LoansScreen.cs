/*
 * Shows loans, insurance plans and housing affordability across three tabs. The screen is rebuilt
 * every frame through helpers such as Btn, Text, Card and Wrapped, with Btn reporting a click.
 * Update sets up the frame, draws the tab strip, and hands a content rectangle to the method for
 * the active tab. Loan payments and plan purchases go through LoanService and InsuranceService,
 * and their returned text is passed to Say. The housing tab only calls Affordability.Check and
 * keeps the result. The fields hold choices between frames: the tab, the open schedule, the
 * payment source, the checked option and the insurance kind.
 */
using WelneLia.Core.Finance;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

/// <summary>
/// Loans, insurance and housing — the other half of what you own, and what a lender or a landlord will
/// or will not do with it. Loans are how you afford something now and pay for it in fixed monthly
/// payments; insurance is a small monthly cost for protection from a large bill; housing is what those
/// other two are usually attached to.
///
/// Loans and insurance act from here. Housing is observational: it checks whether you could afford
/// an option, because moving house is not available yet.
/// </summary>
public class LoansScreen : ImmediateScreen
{
    /// <summary>
    /// Set before the screen opens to choose the starting tab; OnLoaded reads it once and resets it
    /// to 0.
    /// </summary>
    public static int NextTab;

    private enum Tab { Loans, Insurance, Housing }
    private Tab _tab;
    /// <summary>
    /// Id of the loan whose payment schedule is expanded, or null when none is; only one can be
    /// open at a time.
    /// </summary>
    private string? _scheduleOf;
    /// <summary>
    /// Only has an effect when a checking account exists; with no checking account, payments always
    /// come from cash.
    /// </summary>
    private bool _fromCash;
    private AffordabilityResult? _checked;
    /// <summary>
    /// Records which option `_checked` belongs to, so a result is never shown under a different
    /// option.
    /// </summary>
    private string? _checkedFor;
    private InsuranceKind _insKind;

    protected override UiArea Area => UiArea.Finance;

    /// <summary>
    /// Out-of-range values are clamped, so NextTab 7 opens Housing and -1 opens Loans.
    /// </summary>
    protected override void OnLoaded() { _tab = (Tab)Math.Clamp(NextTab, 0, (int)Tab.Housing); NextTab = 0; }

    public override void Update(GameTime gameTime)
    {
        var save = GameState.Instance.Save;
        var f = save.Finance;
        BeginFrame();
        // When Frame returns false, nothing else is built this frame.
        if (!Frame("Loans, insurance and housing", "Educational example: rates and rules are typical, not advice.")) return;

        var p = PanelBounds;
        int x = p.X + 30;
        foreach (var t in new[] { Tab.Loans, Tab.Insurance, Tab.Housing })
        {
            var label = t.ToString();
            // Each tab is as wide as its measured label plus 36 px of padding, and tabs are
            // separated by 8 px.
            int w = (int)Font.MeasureString(label).X + 36;
            if (Btn("tab" + t, label, new Rectangle(x, p.Y + 82, w, 38), t == _tab ? ButtonStyle.Primary : ButtonStyle.Secondary)) { _tab = t; Message = ""; }
            x += w + 8;
        }
        // Leaves 136 px at the top for the header and tab strip, and 56 px at the bottom for the
        // message line.
        var area = new Rectangle(p.X + 30, p.Y + 136, p.Width - 60, p.Height - 136 - 56);
        switch (_tab)
        {
            case Tab.Loans: LoansTab(save, f, area); break;
            case Tab.Insurance: InsuranceTab(save, f, area); break;
            default: HousingTab(save, f, area); break;
        }
        MessageLine();
    }

    private void LoansTab(SaveModel save, FinanceState f, Rectangle a)
    {
        // Paid-off loans are left out here; they only appear in the "Paid off" line when no unpaid
        // loans remain.
        var loans = f.Loans.Where(l => !l.PaidOff).ToList();
        if (loans.Count == 0)
        {
            // Wrapped returns the height it used, so the paid-off line can start just below the
            // text.
            int used = Wrapped("You have no loans. A loan lets you buy something now and pay for it in fixed monthly payments, with interest. You can finance a car at the Car Dealership or a semester at the College. Compare the monthly payment, the rate and the total cost before you sign.",
                a.X, a.Y, a.Width - 40, Theme.TextMuted);
            var paid = f.Loans.Where(l => l.PaidOff).ToList();
            if (paid.Count > 0) Wrapped("Paid off: " + string.Join(", ", paid.Select(l => l.Name)) + ".", a.X, a.Y + used + 8, a.Width, Theme.Success);
            return;
        }

        int y = a.Y;
        Text("Pay from:", a.X, y + 6, Theme.TextMuted);
        // The source button is disabled when there is no checking account, and it then shows
        // "Cash".
        if (Btn("src", _fromCash || f.Checking == null ? "Cash" : "Checking", new Rectangle(a.X + 100, y, 130, 36), ButtonStyle.Secondary, f.Checking != null)) _fromCash = !_fromCash;
        y += 46;

        foreach (var l in loans)
        {
            var card = new Rectangle(a.X, y, a.Width, 118);
            Card(card);
            Text($"{l.Name}   {Money.Format(l.Balance)} left of {Money.Format(l.Principal)}", card.X + 16, card.Y + 10, Theme.Text);
            Text($"APR {Money.Percent(l.Apr)}   {Money.Format(l.MonthlyPayment)} a month   about {LoanService.MonthsLeft(l)} months left" + (l.CoSigned ? "   (co-signed)" : ""), card.X + 16, card.Y + 10 + Font.LineSpacing + 6, Theme.TextMuted);
            Text("Interest paid so far " + Money.Format(l.InterestPaid) + "   still to pay " + Money.Format(LoanService.RemainingInterest(l)), card.X + 16, card.Y + 10 + 2 * Font.LineSpacing + 12, Theme.TextMuted);
            // Shows how much of the principal has been repaid: a principal of 1000 with 250 left
            // fills 0.75 of the bar. A zero principal shows an empty bar instead of dividing by
            // zero.
            Bar(new Rectangle(card.X + 16, card.Y + 10 + 3 * Font.LineSpacing + 20, 420, 10), l.Principal > 0 ? (float)(1m - l.Balance / l.Principal) : 0f, Theme.Success);

            // Places the three 120 px payment buttons and the wide schedule button as a block near
            // the card's right edge.
            int cx = card.Right - 12 - 378;
            bool fromCash = _fromCash || f.Checking == null;
            if (Btn("e50" + l.Id, "Extra $50", new Rectangle(cx, card.Y + 10, 120, 36), ButtonStyle.Secondary)) Say(LoanService.PayExtra(save, l, 50m, fromCash));
            if (Btn("e200" + l.Id, "Extra $200", new Rectangle(cx + 126, card.Y + 10, 120, 36), ButtonStyle.Secondary)) Say(LoanService.PayExtra(save, l, 200m, fromCash));
            // Pays the full remaining balance through the same PayExtra call as the fixed amounts.
            if (Btn("eall" + l.Id, "Pay it off", new Rectangle(cx + 252, card.Y + 10, 120, 36), ButtonStyle.Primary)) Say(LoanService.PayExtra(save, l, l.Balance, fromCash));
            // Clicking the open loan's button closes its schedule; clicking another loan's button
            // moves the schedule to that loan.
            if (Btn("sch" + l.Id, _scheduleOf == l.Id ? "Hide schedule" : "Payment schedule", new Rectangle(cx, card.Y + 56, 372, 36), ButtonStyle.Secondary)) _scheduleOf = _scheduleOf == l.Id ? null : l.Id;
            // Moves down by the 118 px card height plus an 8 px gap.
            y += 126;

            if (_scheduleOf == l.Id)
            {
                // Quotes the remaining balance over the months left, with at least one month so
                // the quote always has a term.
                var q = LoanService.Quote(l.Balance, l.Apr, Math.Max(1, LoanService.MonthsLeft(l)));
                Text("Payment", a.X + 40, y, Theme.TextMuted); TextRight("Interest", a.X + 360, y, Theme.TextMuted); TextRight("Principal", a.X + 500, y, Theme.TextMuted); TextRight("Balance", a.X + 640, y, Theme.TextMuted);
                y += Font.LineSpacing + 4;
                // Shows only the first six rows of the schedule.
                foreach (var row in q.Schedule.Take(6))
                {
                    Text($"#{row.Number}   {Money.Format(row.Payment)}", a.X + 40, y, Theme.Text);
                    TextRight(Money.Format(row.Interest), a.X + 360, y, Theme.Warning);
                    TextRight(Money.Format(row.Principal), a.X + 500, y, Theme.Success);
                    TextRight(Money.Format(row.Balance), a.X + 640, y, Theme.Text);
                    y += Font.LineSpacing + 2;
                }
                Text("Over the whole loan you pay " + Money.Format(q.TotalInterest) + " in interest. Early payments are mostly interest.", a.X + 40, y + 4, Theme.TextMuted);
                y += Font.LineSpacing + 14;
            }
        }
    }

    private void InsuranceTab(SaveModel save, FinanceState f, Rectangle a)
    {
        int y = a.Y;
        y += Wrapped("Insurance trades a small monthly cost (the premium) for protection from a large bill. The deductible is what you pay first; the copay is a flat fee per visit; coinsurance is your share after the deductible.",
            a.X, y, a.Width, Theme.TextMuted) + 6;

        // One tab per kind. The covered one is marked, because that is the question.
        int tx = a.X;
        foreach (var k in new[] { InsuranceKind.Health, InsuranceKind.Auto, InsuranceKind.Renters })
        {
            // A kind is marked as covered when Policy finds a policy for it.
            bool covered = InsuranceService.Policy(f, k) != null;
            var label = k + (covered ? " (covered)" : "");
            int w = (int)Font.MeasureString(label).X + 36;
            if (Btn("ik" + k, label, new Rectangle(tx, y, w, 38), k == _insKind ? ButtonStyle.Primary : ButtonStyle.Secondary)) _insKind = k;
            tx += w + 8;
        }
        y += 50;

        var active = InsuranceService.ActivePlan(f, _insKind);
        Text(active == null ? "You are not covered. If something happens you pay the whole bill." : "Your plan: " + active.Name,
            a.X, y, active == null ? Theme.Warning : Theme.Success);
        y += Font.LineSpacing + 8;

        var offered = InsuranceService.Plans.Where(pl => pl.Kind == _insKind).ToList();
        int gap = 10;
        // For example, a 900 px area with three plans and 10 px gaps gives (900 - 20) / 3 = 293 px
        // per card.
        int cardW = (a.Width - gap * (offered.Count - 1)) / offered.Count;
        int cx = a.X;
        foreach (var plan in offered)
        {
            // Each card stretches to 2 px above the bottom of the area.
            var card = new Rectangle(cx, y, cardW, a.Bottom - y - 2);
            bool chosen = active?.Id == plan.Id;
            Card(card, chosen);
            Text(plan.Name, card.X + 14, card.Y + 10, Theme.Text);

            // The premium is worked out from the save, so it can differ from player to player.
            decimal premium = InsuranceService.PremiumFor(save, plan);
            int iy = card.Y + 10 + Font.LineSpacing + 6;
            Text(premium > 0 ? Money.Format(premium) + " a month" : "No premium", card.X + 14, iy, Theme.Success);
            iy += Font.LineSpacing + 2;
            // Deductible and copay share one line, and either part is left out when it is zero.
            if (plan.Deductible > 0 || plan.Copay > 0)
            {
                Text((plan.Deductible > 0 ? "Deductible " + Money.Format(plan.Deductible) : "") + (plan.Deductible > 0 && plan.Copay > 0 ? "   " : "") + (plan.Copay > 0 ? "Copay " + Money.Format(plan.Copay) : ""),
                    card.X + 14, iy, Theme.TextMuted);
                iy += Font.LineSpacing + 2;
            }
            if (plan.Coinsurance > 0) { Text("You share " + Money.Percent(plan.Coinsurance) + " after it", card.X + 14, iy, Theme.TextMuted); iy += Font.LineSpacing + 2; }
            Wrapped(plan.Blurb, card.X + 14, iy + 6, card.Width - 28, Theme.TextMuted);

            // An auto plan cannot be chosen without a car, and the current plan cannot be chosen
            // again.
            bool need = plan.Kind != InsuranceKind.Auto || f.Cars.Count > 0;
            if (Btn("buy" + plan.Id, chosen ? "Your plan" : plan.Kind == InsuranceKind.Auto && f.Cars.Count == 0 ? "Needs a car" : "Choose",
                new Rectangle(card.X + 14, card.Bottom - 50, card.Width - 28, 38),
                chosen ? ButtonStyle.Secondary : ButtonStyle.Primary, !chosen && need)) Say(InsuranceService.Buy(save, plan));
            cx += cardW + gap;
        }
    }

    /// <summary>
    /// Id of the housing option currently shown on the right; it starts on the studio rental.
    /// </summary>
    private string _housing = "rent_studio";

    private void HousingTab(SaveModel save, FinanceState f, Rectangle a)
    {
        int y = a.Y;
        Wrapped("Before you rent or buy, a landlord or a lender checks your income, credit and savings. Check yourself first to see what is missing. (Moving house arrives in a later update; this tells you what it would take.)",
            a.X, y, a.Width, Theme.TextMuted);
        // Leaves a fixed 58 px for the intro text instead of using the height that Wrapped
        // returns.
        y += 58;

        foreach (var h in Affordability.Options)
        {
            var card = new Rectangle(a.X, y, 330, 58);
            // Choosing a different option clears the last affordability result.
            if (Btn("h" + h.Id, "", card, h.Id == _housing ? ButtonStyle.Primary : ButtonStyle.Secondary)) { _housing = h.Id; _checked = null; }
            Text(h.Name, card.X + 12, card.Y + 6, Theme.Text);
            Text(h.Rent ? Money.Format(h.Price) + " a month" : Money.Format(h.Price), card.X + 12, card.Y + 6 + Font.LineSpacing + 2, Theme.TextMuted);
            y += 64;
        }

        // Finds the selected option's details by its id.
        var o = Affordability.Options.First(x => x.Id == _housing);
        // The detail panel sits to the right of the 330 px option cards.
        var side = new Rectangle(a.X + 360, a.Y + 58, a.Width - 360, a.Height - 58);
        int sy = side.Y;
        Text(o.Name, side.X, sy, Theme.Text);
        sy += Font.LineSpacing + 6;
        sy += Wrapped(o.Blurb, side.X, sy, side.Width, Theme.TextMuted) + 6;
        // The result is kept along with the option it was checked for, and it stays until the
        // selection changes.
        if (Btn("check", "Check if I can afford it", new Rectangle(side.X, sy, 300, 42), ButtonStyle.Primary)) { _checked = Affordability.Check(save, o); _checkedFor = o.Id; }
        sy += 52;

        if (_checked != null && _checkedFor == o.Id)
        {
            foreach (var line in _checked.Lines)
            {
                // Each check line shows whether it passes, followed by what is needed and what the
                // player has.
                Text((line.Ok ? "[x] " : "[ ] ") + line.Label, side.X, sy, line.Ok ? Theme.Success : Theme.Warning);
                sy += Font.LineSpacing + 2;
                Text("Needs " + line.Need + "   You have " + line.Have, side.X + 28, sy, Theme.TextMuted);
                sy += Font.LineSpacing + 6;
            }
            Wrapped(_checked.Summary, side.X, sy + 4, side.Width, _checked.Pass ? Theme.Success : Theme.Warning);
        }
    }
}
