/*
 * Draws an immediate-mode screen for buying a car or paying tuition, either in full or with a
 * loan, laying out every widget again on each Update. OnLoaded reads the static NextKind, which
 * must be set before the screen opens, picks the first offer and turns the co-sign toggle on for
 * players under 18. Each frame lists the offers on the left. The right pane shows the price
 * breakdown, the pay-in-full method buttons, the down payment, term and co-sign choices, and a
 * loan quote from BigPurchases.Evaluate. The selection fields persist between frames and feed both
 * the quote and the two buy actions, whose results go to Say.
 */
using WelneLia.Core.Finance;
using WelneLia.Core.UI;
using WelneLia.Core.State;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes;

/// <summary>Financing one of the big purchases: the car dealership or the college bursar.</summary>
public class PurchaseScreen : ImmediateScreen
{
    /// <summary>The purchase kind to let the player finance; headlines and copy change with it.</summary>
    public static PurchaseKind NextKind;

    /// <summary>
    /// Copied from NextKind at load, so changing the static later does not affect a screen that is
    /// already open.
    /// </summary>
    private PurchaseKind _kind;
    /// <summary>
    /// The initializer only gives a non-null offer before OnLoaded, which replaces it according to
    /// the kind.
    /// </summary>
    private PurchaseOffer _offer = BigPurchases.Cars[0];
    /// <summary>
    /// Both indexes start at 1, the second entry, so DownPaymentShares and Terms need at least two
    /// entries or the lookups in Update go out of range.
    /// </summary>
    private int _downIndex = 1;
    private int _termIndex = 1;
    private bool _coSigner;
    /// <summary>
    /// Holds PayMethod's default value until the player clicks a method button.
    /// </summary>
    private PayMethod _method;

    /// <inheritdoc/>
    protected override UiArea Area => UiArea.Finance;

    /// <inheritdoc/>
    protected override void OnLoaded()
    {
        _kind = NextKind;
        _offer = _kind == PurchaseKind.Car ? BigPurchases.Cars[0] : BigPurchases.Tuition;
        // Players under 18 start with co-signing on; adults start with it off and can toggle it
        // later.
        _coSigner = GameState.Instance.Save.Finance.PlayerAge < 18;
    }

    /// <summary>
    /// Tuition is a single offer wrapped in a one-element array, so the same loop draws either
    /// list.
    /// </summary>
    private IEnumerable<PurchaseOffer> Offers =>
        _kind == PurchaseKind.Car ? (IEnumerable<PurchaseOffer>)BigPurchases.Cars : new[] { BigPurchases.Tuition };

    /// <inheritdoc/>
    public override void Update(GameTime gameTime)
    {
        var save = GameState.Instance.Save;
        var finance = save.Finance;

        BeginFrame();
        if (!Frame(_kind == PurchaseKind.Car ? "Car Dealership" : "College bursar",
                "Educational example: prices, rates and rules are typical, not advice."))
        {
            return;
        }

        var panel = PanelBounds;
        // Insets the content 30 px on each side, starts it 90 px below the panel top and leaves 56
        // px free at the bottom.
        var content = new Rectangle(panel.X + 30, panel.Y + 90, panel.Width - 60, panel.Height - 90 - 56);

        int oy = content.Y;
        foreach (var offer in Offers)
        {
            var card = new Rectangle(content.X, oy, 320, 74);
            // The card is a blank button with the offer's text drawn over it; selection is
            // compared by Id, and the Id also keeps each button's key distinct.
            if (Btn("o" + offer.Id, "", card, offer.Id == _offer.Id ? ButtonStyle.Primary : ButtonStyle.Secondary))
            {
                _offer = offer;
            }

            Text(offer.Name, card.X + 12, card.Y + 8, Theme.Text);
            // Ownership is matched by car name, not by offer Id.
            Text(Money.Format(offer.Price) + (finance.Cars.Any(c => c.Name == offer.Name) ? "   (owned)" : ""),
                card.X + 12, card.Y + 8 + Font.LineSpacing + 2, Theme.TextMuted);
            // Each card is 74 px tall, and 82 leaves an 8 px gap.
            oy += 82;
        }

        if (_kind == PurchaseKind.Car)
        {
            var blocker = BigPurchases.Blocker(save, _offer);
            if (blocker != null)
            {
                // The return value of Wrapped advances oy, so the owned list below starts after
                // the warning.
                oy += Wrapped(blocker + " Visit the DMV.", content.X, oy + 4, 330, Theme.Warning) + 10;
            }
        }

        if (_kind == PurchaseKind.Car && finance.Cars.Count > 0)
        {
            Text("You own: " + string.Join(", ", finance.Cars.Select(c => c.Name)), content.X, oy + 4, Theme.Success);
            Wrapped(InsuranceService.CanDrive(save) ? "Insured: you can drive." : "Not insured yet: see Loans and insurance.",
                content.X, oy + 4 + Font.LineSpacing + 2, 330, InsuranceService.CanDrive(save) ? Theme.Success : Theme.Warning);
        }

        // Right pane: the offer in detail.
        var pane = new Rectangle(content.X + 350, content.Y, content.Width - 350, content.Height);
        int y2 = pane.Y;
        Text(_offer.Name, pane.X, y2, Theme.Text);
        y2 += Font.LineSpacing + 6;
        y2 += Wrapped(_offer.Description, pane.X, y2, pane.Width, Theme.TextMuted) + 4;

        decimal total = BigPurchases.TotalPrice(_offer);
        // The car text spells out how TotalPrice is built: sticker price plus sales tax plus the
        // documentation fee.
        if (_offer.Kind == PurchaseKind.Car)
        {
            y2 += Wrapped($"Sticker price {Money.Format(_offer.Price)} + {Money.Percent(BigPurchases.SalesTaxRate)} sales tax + {Money.Format(BigPurchases.DocumentFee)} documentation fee = {Money.Format(total)}. A yearly registration fee ({Money.Format(BigPurchases.RegistrationFee)}) and insurance come after.",
                pane.X, y2, pane.Width, Theme.Text) + 6;
        }
        else
        {
            y2 += Wrapped($"Tuition {Money.Format(total)} for the semester.", pane.X, y2, pane.Width, Theme.Text) + 6;
        }

        Text("Pay in full with:", pane.X, y2 + 8, Theme.Text);
        int mx = pane.X + 170;
        foreach (var m in new[] { PayMethod.Cash, PayMethod.Debit, PayMethod.Credit })
        {
            // Cash is always enabled; debit needs a checking account with a debit card, and credit
            // needs a usable card; disabled methods are still drawn.
            bool ok = m == PayMethod.Cash || (m == PayMethod.Debit && finance.Checking != null && finance.Checking.HasDebitCard) ||
                      (m == PayMethod.Credit && CreditService.HasUsableCard(finance));
            if (Btn("m" + m, Payments.Name(m), new Rectangle(mx, y2, 130, 36), _method == m ? ButtonStyle.Primary : ButtonStyle.Secondary, ok))
            {
                _method = m;
            }
            mx += 136;
        }

        y2 += 44;
        // Tuition can always be paid; a car is disabled once a car with the same name is owned.
        if (Btn("payfull", "Pay " + Money.Format(total), new Rectangle(pane.X, y2, 260, 42), ButtonStyle.Primary,
                _offer.Kind != PurchaseKind.Car || finance.Cars.All(c => c.Name != _offer.Name)))
        {
            Say(BigPurchases.PayInFull(save, _offer, _method));
        }

        y2 += 50;
        Text("Or finance: down payment", pane.X, y2 + 6, Theme.TextMuted);
        int dx = pane.X + 230;
        // Each button shows the share as a percent and the resulting amount for this offer.
        for (int i = 0; i < BigPurchases.DownPaymentShares.Length; i++)
        {
            var d = BigPurchases.DownPaymentShares[i];
            if (Btn("dn" + i, Money.Percent(d) + " (" + Money.Format(BigPurchases.DownPayment(_offer, d)) + ")", new Rectangle(dx, y2, 150, 34), _downIndex == i ? ButtonStyle.Primary : ButtonStyle.Secondary))
            {
                _downIndex = i;
            }
            dx += 156;
        }

        y2 += 38;
        // Term buttons appear only for cars, because tuition uses a fixed term below.
        if (_offer.Kind == PurchaseKind.Car)
        {
            Text("Term:", pane.X, y2 + 6, Theme.TextMuted);
            int tx = pane.X + 170;
            for (int t = 0; t < BigPurchases.Terms.Length; t++)
            {
                if (Btn("tm" + t, BigPurchases.Terms[t] + " months", new Rectangle(tx, y2, 120, 34), _termIndex == t ? ButtonStyle.Primary : ButtonStyle.Secondary))
                {
                    _termIndex = t;
                }
                tx += 126;
            }
            y2 += 38;
        }

        // Under 18 the toggle is hidden and co-signing is forced, which matches the `|| PlayerAge
        // < 18` used in the quote and finance calls.
        if (finance.PlayerAge < 18)
        {
            Text("A parent has to co-sign (you are under 18).", pane.X, y2 + 4, Theme.Warning);
            y2 += Font.LineSpacing + 8;
        }
        else
        {
            if (Btn("cosign", _coSigner ? "Parent co-signs: yes" : "Parent co-signs: no", new Rectangle(pane.X, y2, 260, 34), ButtonStyle.Secondary))
            {
                _coSigner = !_coSigner;
            }
            y2 += 38;
        }

        // The quote, with what the real institution would tell you (no-ripoff lesson).
        int months = _offer.Kind == PurchaseKind.Car ? BigPurchases.Terms[_termIndex] : 120;
        // Evaluate runs every frame, so the quote follows each click at once.
        var (decision, quote, fee) = BigPurchases.Evaluate(save, _offer, BigPurchases.DownPaymentShares[_downIndex], months, _coSigner || finance.PlayerAge < 18);
        Text($"APR {Money.Percent(decision.Apr)}   {Money.Format(quote.Payment)} a month for {months} months", pane.X, y2, Theme.Text);
        y2 += Font.LineSpacing + 4;
        // Adds the fee returned by Evaluate to the loan's total cost.
        Text("Total interest " + Money.Format(quote.TotalInterest) + "   Total cost with interest " + Money.Format(quote.TotalCost + fee), pane.X, y2, Theme.TextMuted);
        y2 += Font.LineSpacing + 4;
        decimal income = LoanService.IncomeForLending(save);
        // The income > 0 check avoids dividing by zero; the ratio is shown only when the player
        // borrows alone. For example, a 300 payment on 1500 of income is 0.20, shown as 20%.
        if (income > 0 && !_coSigner && finance.PlayerAge >= 18)
        {
            // The label rounds to two places, while the colour test compares the unrounded ratio.
            Text($"Payment is {Money.Percent(decimal.Round(quote.Payment / income, 2))} of your monthly income (lenders want under {Money.Percent(LoanService.MaxPaymentShare)})",
                pane.X, y2, quote.Payment / income <= LoanService.MaxPaymentShare ? Theme.Success : Theme.Warning);
            y2 += Font.LineSpacing + 4;
        }
        if (_coSigner || finance.PlayerAge < 18)
        {
            y2 += Wrapped("With a co-signer the lender counts your parent's income and credit. If you stop paying, your parent has to.",
                pane.X, y2, pane.Width - 280, Theme.TextMuted);
        }

        if (!decision.Approved)
        {
            foreach (var r in decision.Reasons)
            {
                // Text is kept 280 px short of the pane's right edge so it can sit beside the
                // button once that button moves right.
                y2 += Wrapped("[ ] " + r, pane.X, y2, pane.Width - 280, Theme.Warning);
            }
        }
        else
        {
            Text("[x] A lender would approve this loan", pane.X, y2, Theme.Success);
            y2 += Font.LineSpacing + 4;
        }

        bool blocked = _offer.Kind == PurchaseKind.Car && finance.Cars.Any(c => c.Name == _offer.Name);
        // If the button would fall below content.Bottom - 46, it is clamped there and moved to the
        // pane's right edge. For example, with Bottom 700 and y2 680, 686 > 654, so it lands at y
        // 654, x pane.Right - 260.
        var financeBtn = new Rectangle(y2 + 6 > content.Bottom - 46 ? pane.Right - 260 : pane.X, Math.Min(y2 + 6, content.Bottom - 46), 260, 42);
        if (Btn("finance", "Apply and buy", financeBtn, ButtonStyle.Primary, !blocked))
        {
            // The financed purchase passes PayMethod.Cash, not the chosen _method.
            Say(BigPurchases.Finance(save, _offer, BigPurchases.DownPaymentShares[_downIndex], months, _coSigner || finance.PlayerAge < 18, PayMethod.Cash));
        }

        MessageLine();
    }
}
