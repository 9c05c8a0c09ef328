/*
 * Builds the clinic panel from scratch on every Update, laying it out from PanelBounds with a
 * running y cursor that stacks the doctor card, one row per pharmacy item, the counsellor button
 * and an insurance summary. The doctor price comes from MedicalService.Quote, and the wording
 * switches on whether the player is ill and whether the quote names a plan. Each button hands its
 * action's result string to Say and then writes the save to disk, so every purchase or visit
 * persists immediately.
 */
using Microsoft.Xna.Framework;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.State;
using WelneLia.Core.UI;

namespace WelneLia.Core.Scenes.Health;

/// <summary>
/// Clinic and pharmacy: a doctor visit priced through the player's health
/// plan, pharmacy items, a free counsellor talk, and a summary of the active
/// health insurance.
/// </summary>
public sealed class ClinicScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.Health;

    protected override void OnLoaded()
    {
    }

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        SaveModel save = GameState.Instance.Save;
        var p = PanelBounds;
        int x = p.X + 30, w = p.Width - 60;
        // When Frame returns false nothing else is laid out or drawn this frame.
        if (!Frame("Clinic and pharmacy", "Doctor visits, medicine and insurance."))
        {
            return;
        }
        int y = p.Y + 84;

        // An empty PlanName means no health insurance, and the copy text then quotes only
        // FullPrice.
        VisitQuote quote = MedicalService.Quote(save);
        IllnessDef ill = HealthService.Current(save);
        // The text column stops 280 pixels short so wrapped lines stay clear of the 230-wide visit
        // button placed 250 pixels in from the card's right edge.
        int textW = w - 280;
        string head = (ill == null
            ? "A check-up costs a little now and can spot problems early."
            : $"You have {ill.Name.ToLowerInvariant()}. A doctor gets you well sooner.")
            + (quote.PlanName.Length > 0
                ? $" Your {quote.PlanName} plan: you pay a {Money.FormatDouble(quote.YouPay)} copay instead of {Money.FormatDouble(quote.FullPrice)}."
                : $" You have no health insurance, so you pay the full {Money.FormatDouble(quote.FullPrice)}.");
        // Card height is the title line plus the wrapped description; with a LineSpacing of 20 and
        // three wrapped lines it is 20 + 22 + 3 * 24 = 114, and it never drops below 80.
        int cardH = Font.LineSpacing + 22 + (TextWrap.Lines(Font, head, textW).Count * (Font.LineSpacing + 4));
        var card = new Rectangle(x, y, w, System.Math.Max(cardH, 80));
        Card(card);
        Text("See the doctor", card.X + 16, card.Y + 10, Theme.Text);
        Wrapped(head, card.X + 16, card.Y + 10 + Font.LineSpacing + 6, textW, Theme.TextMuted);
        // The 48-high button is centred vertically by offsetting half the card height minus 24.
        if (Btn("doctor", "Visit  " + Money.FormatDouble(quote.YouPay),
            new Rectangle(card.Right - 250, card.Y + (card.Height / 2) - 24, 230, 48), ButtonStyle.Primary))
        {
            Say(MedicalService.SeeDoctor(save), true);
            // Saving right after the action keeps the charged price and its effect on disk
            // together.
            GameState.Instance.SaveToDisk();
        }
        y = card.Bottom + 12;

        Text("Pharmacy", x, y, Theme.Text);
        y += Font.LineSpacing + 8;
        foreach (PharmacyItem item in MedicalService.Pharmacy)
        {
            int textBox = w - 220;
            // Each row grows with its wrapped blurb but is at least 64 high, so the 44-high buy
            // button always fits.
            int h = System.Math.Max(Font.LineSpacing + 16 + (TextWrap.Lines(Font, item.Blurb, textBox).Count * (Font.LineSpacing + 4)), 64);
            var row = new Rectangle(x, y, w, h);
            Card(row);
            Text(item.Name, row.X + 16, row.Y + 8, Theme.Text);
            Wrapped(item.Blurb, row.X + 16, row.Y + 8 + Font.LineSpacing + 2, textBox, Theme.TextMuted);
            // Button ids include item.Id so each row's button is distinct.
            if (Btn("buy" + item.Id, "Buy  " + Money.FormatDouble(item.Price),
                new Rectangle(row.Right - 190, row.Y + (row.Height / 2) - 22, 170, 44), ButtonStyle.Secondary))
            {
                Say(MedicalService.Buy(save, item.Id), true);
                GameState.Instance.SaveToDisk();
            }
            y += row.Height + 6;
        }

        y += 2;
        Rectangle talk = new(x, y, 360, 44);
        if (Btn("talk", "Talk to the counsellor (free)", talk, ButtonStyle.Secondary))
        {
            Say(ExerciseService.TalkToSomeone(save), true);
            GameState.Instance.SaveToDisk();
        }
        y += 54;

        // A null plan selects the pointer to the Budget app; otherwise Coinsurance is shown as a
        // whole percentage, so 0.2 reads as twenty percent.
        InsurancePlan plan = InsuranceService.ActivePlan(save.Finance, InsuranceKind.Health);
        y += 6;
        Wrapped(plan == null
            ? "No health insurance yet. Plans are in the Budget app: a monthly premium buys a low copay and covers most of a big bill."
            : $"Health plan: {plan.Name}. Copay {Money.Format(plan.Copay)}, deductible {Money.Format(plan.Deductible)}, you share {plan.Coinsurance:P0} of large bills.",
            x, y, w, Theme.TextMuted);

        MessageLine();
    }
}
