/*
 * A credit-management screen built in immediate-mode style: each Update clears a list of queued
 * draw actions, then lays out buttons and text for the current tab. During that pass it runs click
 * handling, which calls CreditService for payments, autopay, closing and applications. Draw then
 * replays the queued actions inside one sprite batch, on top of the panel. Buttons are cached by
 * string id across frames, so every id must be unique within a frame; per-card buttons get unique
 * ids by appending the card's Id. The cash-or-checking choice in _fromCash is shared by the Cards
 * and Apply tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Diagnostics;
using WelneLia.Core.Finance;
using WelneLia.Core.Quests;
using WelneLia.Core.UI;
using WelneLia.Core.Screens;
using WelneLia.Core.State;

namespace WelneLia.Core.Scenes;

/// <summary>
/// Your credit life: the cards you hold, your credit score and the report
/// behind it, and applying for a new card. Credit is how you borrow between
/// paychecks, and how lenders decide what to charge you if you do.
/// </summary>
public class CreditScreen : GameScreen
{
    /// <summary>Set before pushing to jump straight to a tab.</summary>
    public static int NextTab;

    /// <summary>
    /// The order matters: NextTab is clamped to the range Cards..Apply by casting through int.
    /// </summary>
    private enum Tab { Cards, Score, Apply }

    private SpriteFont? _font;
    /// <summary>
    /// Buttons keyed by id so a button keeps its own state between frames while its bounds, text
    /// and style are reset every frame.
    /// </summary>
    private readonly Dictionary<string, Button> _buttons = new();
    /// <summary>
    /// Draw actions queued during Update and replayed in order by Draw; cleared at the start of
    /// each Update.
    /// </summary>
    private readonly List<Action<SpriteBatch>> _draw = new();
    private Tab _tab;
    private string _message = "";
    private bool _messageGood = true;
    /// <summary>
    /// The default matches a product id looked up with CreditProducts.Get on the Apply tab.
    /// </summary>
    private string _selectedProduct = "card_secured";
    /// <summary>
    /// The default is one of the four deposit choices offered on the Apply tab, so one of them
    /// starts highlighted.
    /// </summary>
    private decimal _deposit = 200m;
    /// <summary>
    /// Ignored whenever there is no checking account, because every use ORs it with f.Checking ==
    /// null.
    /// </summary>
    private bool _fromCash;

    private static Rectangle PanelBounds => Layout.Panel(1040, 640, 40, 40);

    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        Theme.Area = UiArea.Finance;
        // Out-of-range requests are clamped: a NextTab of 5 opens Apply, and -1 opens Cards.
        _tab = (Tab)Math.Clamp(NextTab, 0, (int)Tab.Apply);
        // Reset so a later push without setting NextTab opens the first tab.
        NextTab = 0;
        // Credit state is refreshed once on open, before any tab reads it.
        CreditService.Refresh(GameState.Instance.Save);
        QuestService.Instance.Report("credit_opened", 1);
    }

    public override void UnloadContent()
    {
        // Restores the theme area that LoadContent switched to Finance.
        Theme.Area = UiArea.Default;
    }

    // -- helpers ----------------------------------------------------------

    private bool Btn(string id, string text, Rectangle r, ButtonStyle style = ButtonStyle.Primary, bool enabled = true)
    {
        // The first call for an id creates the button; later frames reuse it and only overwrite
        // its properties below.
        if (!_buttons.TryGetValue(id, out var b)) _buttons[id] = b = new Button(r, text);
        b.Bounds = r;
        b.Text = text;
        b.Style = style;
        b.Enabled = enabled;
        // The click check happens here in Update, before the button is drawn, so a click acts on
        // the frame that lays it out.
        var clicked = b.UpdateAndCheckClicked();
        // The closure keeps this button and draws it later, at its position in the queue, so later
        // queued text lands on top of it.
        _draw.Add(sb => b.Draw(sb, _font!));
        return clicked;
    }

    private void Text(string text, int x, int y, Color color)
    {
        // Both the draw and the LayoutAudit call run when Draw replays the queue, not during
        // Update.
        _draw.Add(sb => { sb.DrawString(_font!, text, new Vector2(x, y), color); LayoutAudit.Text(_font!, text, x, y); });
    }

    private void TextRight(string text, int right, int y, Color color)
    {
        // Right-aligns by measuring the string: text 60 px wide with right edge 500 starts at x
        // 440.
        var w = (int)_font!.MeasureString(text).X;
        Text(text, right - w, y, color);
    }

    private int Wrapped(string text, int x, int y, int width, Color color)
    {
        // The lines are counted now only to report height; TextWrap.Draw wraps again at draw time
        // with the same width and a spacing of 4.
        var lines = TextWrap.Lines(_font!, text, width);
        _draw.Add(sb => TextWrap.Draw(sb, _font!, text, x, y, width, color, 4));
        // Returns the vertical space used, so callers can stack blocks: 3 lines with LineSpacing
        // 18 give 3 × 22 = 66.
        return lines.Count * (_font!.LineSpacing + 4);
    }

    private void Card(Rectangle r, bool highlight = false, bool danger = false)
    {
        // Danger takes precedence over highlight when both are set.
        var tint = danger ? Theme.Multiply(Theme.Danger, 0.55f) : highlight ? Theme.Accent : Theme.SurfaceRaised;
        _draw.Add(sb =>
        {
            // Falls back to a flat tinted rectangle when the sliced skin cannot be drawn.
            if (!UiSkin.DrawSliced(sb, "btn_small", r, tint))
                sb.Draw(Pixel.Get(sb.GraphicsDevice), r, tint);
        });
    }

    private void Bar(Rectangle r, float fraction, Color fill)
    {
        // The fraction is clamped first, so values above 1 fill the bar and negative values leave
        // it empty.
        fraction = MathHelper.Clamp(fraction, 0f, 1f);
        _draw.Add(sb =>
        {
            var tex = Pixel.Get(sb.GraphicsDevice);
            sb.Draw(tex, r, Theme.Background);
            // A non-zero fraction always shows at least 2 px: 0.003 of 340 px truncates to 1 and
            // is raised to 2.
            if (fraction > 0) sb.Draw(tex, new Rectangle(r.X, r.Y, Math.Max(2, (int)(r.Width * fraction)), r.Height), fill);
        });
    }

    private void Say(BankResult r)
    {
        // The message persists across frames until a tab change or another action replaces it.
        _message = r.Message;
        _messageGood = r.Ok;
    }

    // -- update -----------------------------------------------------------

    public override void Update(GameTime gameTime)
    {
        var save = GameState.Instance.Save;
        var f = save.Finance;
        // Starts a fresh queue, so the frame shows only what this Update lays out.
        _draw.Clear();
        var p = PanelBounds;

        Text("Credit", p.X + 30, p.Y + 24, Theme.Text);
        Text("Educational example: rates and rules are typical, not advice.", p.X + 30, p.Y + 24 + _font!.LineSpacing + 4, Theme.TextMuted);

        if (Btn("back", "Back", new Rectangle(p.Right - 30 - 130, p.Y + 20, 130, 40), ButtonStyle.Secondary))
        {
            // Saves before leaving, then returns at once so no tab content is laid out for a
            // screen that is being popped.
            GameState.Instance.SaveToDisk();
            Screens.Pop();
            return;
        }

        var tabX = p.X + 30;
        foreach (Tab t in new[] { Tab.Cards, Tab.Score, Tab.Apply })
        {
            // Tab widths follow their labels: text width plus 36 px padding, with an 8 px gap
            // between tabs.
            var name = t == Tab.Cards ? "My cards" : t == Tab.Score ? "Credit score" : "Apply for a card";
            var w = (int)_font!.MeasureString(name).X + 36;
            // Switching tabs also clears any message left from the previous tab.
            if (Btn("tab" + t, name, new Rectangle(tabX, p.Y + 82, w, 38), t == _tab ? ButtonStyle.Primary : ButtonStyle.Secondary)) { _tab = t; _message = ""; }
            tabX += w + 8;
        }

        // The content area leaves 136 px at the top for the title and tabs and 56 px at the
        // bottom, where the message line is drawn at p.Bottom - 50.
        var content = new Rectangle(p.X + 30, p.Y + 136, p.Width - 60, p.Height - 136 - 56);
        switch (_tab)
        {
            case Tab.Cards: CardsTab(save, f, content); break;
            case Tab.Score: ScoreTab(save, f, content); break;
            case Tab.Apply: ApplyTab(save, f, content); break;
        }

        // Green for a successful result, warning colour for a refusal or failure.
        if (_message.Length > 0) Wrapped(_message, p.X + 30, p.Bottom - 50, p.Width - 60, _messageGood ? Theme.Success : Theme.Warning);
    }

    private void CardsTab(SaveModel save, FinanceState f, Rectangle a)
    {
        // Closed cards stay in f.Cards but are not listed.
        var cards = f.Cards.Where(c => !c.Closed).ToList();
        if (cards.Count == 0)
        {
            var h = Wrapped("You have no credit card. A credit card lets you borrow money for a short time. Pay the whole statement each month and it costs nothing; carry a balance and you pay interest. Used well, a card builds the credit history lenders look for.", a.X, a.Y, a.Width - 40, Theme.TextMuted);
            if (Btn("goapply", "Apply for a card", new Rectangle(a.X, a.Y + h + 14, 240, 44))) _tab = Tab.Apply;
            return;
        }

        var y = a.Y;
        Text("Pay from:", a.X, y + 6, Theme.TextMuted);
        // Disabled without a checking account; its label then reads Cash whatever _fromCash holds.
        if (Btn("src", _fromCash || f.Checking == null ? "Cash" : "Checking", new Rectangle(a.X + 100, y, 130, 36), ButtonStyle.Secondary, f.Checking != null)) _fromCash = !_fromCash;
        y += 46;

        foreach (var c in cards)
        {
            var row = new Rectangle(a.X, y, a.Width, 174);
            // A card counts as past due when PastDueDay is zero or more; a negative value means it
            // is not.
            var bad = c.InCollections || c.PastDueDay >= 0;
            Card(row, danger: bad);
            Text(c.Name + (c.Secured ? "  (secured)" : "") + (c.InCollections ? "  -  IN COLLECTIONS" : c.PastDueDay >= 0 ? "  -  PAST DUE" : ""),
                row.X + 16, row.Y + 10, bad ? Theme.Danger : Theme.Text);

            Text("Balance " + Money.Format(c.Balance) + "   Limit " + Money.Format(c.Limit), row.X + 16, row.Y + 10 + _font!.LineSpacing + 6, Theme.TextMuted);
            Text("Available to spend " + Money.Format(c.Available), row.X + 16, row.Y + 10 + 2 * _font.LineSpacing + 10, Theme.TextMuted);

            var bar = new Rectangle(row.X + 16, row.Y + 10 + 3 * _font.LineSpacing + 18, 340, 12);
            // Bar and label both switch to the warning colour above 30% utilisation.
            Bar(bar, (float)c.Utilisation, c.Utilisation > 0.30m ? Theme.Warning : Theme.Success);
            Text("Using " + Money.Percent(Math.Round(c.Utilisation, 2)) + " of your limit" + (c.Utilisation > 0.30m ? " (aim under 30%)" : "") + "   APR " + Money.Percent(c.Apr), row.X + 16, row.Y + 10 + 3 * _font.LineSpacing + 36, Theme.TextMuted);

            // Statement and payment.
            var sx = row.X + 390;
            // The statement block shows only while a due day is set and the statement balance is
            // positive.
            if (c.DueDay >= 0 && c.StatementBalance > 0)
            {
                // Minimum still owed on the statement: minimum 35 with 20 already paid leaves 15;
                // with 50 paid it floors at 0.
                var min = Math.Max(0m, c.MinimumDue - c.PaidSinceStatement);
                Text("Last statement", sx, row.Y + 10, Theme.Text);
                Text("Statement balance " + Money.Format(c.StatementBalance), sx, row.Y + 10 + _font.LineSpacing + 6, Theme.TextMuted);
                Text(min > 0 ? "Minimum due " + Money.Format(min) + " by " + GameCalendar.Label(c.DueDay) : "Minimum paid for this statement", sx, row.Y + 10 + 2 * _font.LineSpacing + 12, min > 0 ? Theme.Warning : Theme.Success);
                Text("Pay it all to avoid interest", sx, row.Y + 10 + 3 * _font.LineSpacing + 18, Theme.TextMuted);
            }
            else
            {
                Text("No statement due", sx, row.Y + 10, Theme.Text);
                Text("Next statement " + GameCalendar.Label(c.NextStatementDay), sx, row.Y + 10 + _font.LineSpacing + 6, Theme.TextMuted);
            }

            var bx = row.Right - 12 - 268 - 6;
            var by = row.Y + 10;
            var fromCash = _fromCash || f.Checking == null;
            // Also capped by the current balance: a balance of 10 against 25 still owed pays 10,
            // and the button is disabled at 0.
            var minDue = Math.Min(c.Balance, Math.Max(0m, c.MinimumDue - c.PaidSinceStatement));
            if (Btn("pm" + c.Id, "Pay minimum", new Rectangle(bx, by, 134, 36), ButtonStyle.Secondary, minDue > 0)) Say(CreditService.Pay(save, c, minDue, fromCash));
            // Pays only what is left of the statement: 400 statement with 150 paid sends 250.
            if (Btn("ps" + c.Id, "Pay statement", new Rectangle(bx + 140, by, 134, 36), ButtonStyle.Secondary, c.Balance > 0 && c.StatementBalance > c.PaidSinceStatement)) Say(CreditService.Pay(save, c, c.StatementBalance - c.PaidSinceStatement, fromCash));
            if (Btn("pa" + c.Id, "Pay all", new Rectangle(bx, by + 42, 134, 36), ButtonStyle.Primary, c.Balance > 0)) Say(CreditService.Pay(save, c, c.Balance, fromCash));
            if (Btn("pt" + c.Id, "Pay $20", new Rectangle(bx + 140, by + 42, 134, 36), ButtonStyle.Secondary, c.Balance > 0)) Say(CreditService.Pay(save, c, 20m, fromCash));

            // The label reflects the current mode; any mode other than Minimum or Full reads as
            // off.
            var auto = c.Autopay switch { AutopayMode.Minimum => "Autopay: minimum", AutopayMode.Full => "Autopay: full", _ => "Autopay: off" };
            if (Btn("au" + c.Id, auto, new Rectangle(bx, by + 84, 274, 36), c.Autopay == AutopayMode.Off ? ButtonStyle.Secondary : ButtonStyle.Primary, f.Checking != null))
            {
                // Each click steps the mode Off to Minimum to Full and back to Off; it is disabled
                // without a checking account.
                var next = c.Autopay switch { AutopayMode.Off => AutopayMode.Minimum, AutopayMode.Minimum => AutopayMode.Full, _ => AutopayMode.Off };
                CreditService.SetAutopay(c, next);
                _message = next == AutopayMode.Minimum ? "Autopay pays the minimum from checking the day before it is due. You avoid late fees but still pay interest on the rest." :
                    next == AutopayMode.Full ? "Autopay pays the whole statement from checking the day before it is due: no interest." : "Autopay is off. You must pay by the due date yourself.";
                _messageGood = true;
            }
            // Closing is offered only once the balance is zero or below.
            if (Btn("cl" + c.Id, "Close card", new Rectangle(bx, by + 126, 274, 34), ButtonStyle.Danger, c.Balance <= 0)) Say(CreditService.Close(save, c));

            // Each row is 174 px tall plus an 8 px gap.
            y += 182;
            // Stops listing once the next row would start within 120 px of the bottom; later cards
            // are not shown.
            if (y > a.Bottom - 120) break;
        }

        // Drawn below the last listed card, wherever the loop stopped.
        if (f.Credit.Pending.Count > 0) Wrapped("An application is waiting for a decision. It will arrive in your inbox.", a.X, y, a.Width, Theme.Warning);
    }

    private void ScoreTab(SaveModel save, FinanceState f, Rectangle a)
    {
        // The report is evaluated again on every frame while this tab is open.
        var report = CreditScoring.Evaluate(save);
        if (!report.HasScore)
        {
            var y = a.Y;
            Text("No credit score yet", a.X, y, Theme.Text);
            y += _font!.LineSpacing + 10;
            y += Wrapped("A credit score needs history. Bank accounts do not count: only credit accounts such as cards and loans are reported. The usual first step is a secured card: you put down a deposit, use the card lightly and pay it off every month.", a.X, y, a.Width - 40, Theme.TextMuted);
            if (Btn("goapply2", "Apply for a card", new Rectangle(a.X, y + 14, 240, 44))) _tab = Tab.Apply;
            return;
        }

        // Score on the left, explanation beside it.
        var left = new Rectangle(a.X, a.Y, 330, a.Height);
        Text("Your credit score", left.X, a.Y, Theme.TextMuted);
        var scoreText = report.Score.ToString();
        // Queued directly rather than through Text so it can be scaled 2.4 times; it therefore
        // skips the LayoutAudit call.
        _draw.Add(sb => sb.DrawString(_font!, scoreText, new Vector2(left.X, a.Y + _font!.LineSpacing + 6), Theme.Text, 0f, Vector2.Zero, 2.4f, SpriteEffects.None, 0f));

        // Colour bands: 740 and up success, 670 to 739 the Home accent, 580 to 669 warning, below
        // that danger.
        var band = report.Score >= 740 ? Theme.Success : report.Score >= 670 ? Theme.AccentFor(UiArea.Home) : report.Score >= 580 ? Theme.Warning : Theme.Danger;
        Text(report.Band, left.X + 150, a.Y + _font!.LineSpacing + 22, band);

        var gauge = new Rectangle(left.X, a.Y + 3 * _font.LineSpacing + 34, 300, 14);
        // Maps 300..850 onto the bar: a score of 575 gives 275 / 550 = 0.5; anything under 300
        // clamps to empty.
        Bar(gauge, (report.Score - 300) / 550f, band);
        Text("300", gauge.X, gauge.Bottom + 4, Theme.TextMuted);
        TextRight("850", gauge.Right, gauge.Bottom + 4, Theme.TextMuted);

        var meanY = gauge.Bottom + 4 + _font.LineSpacing + 14;
        // Adds the wrapped height plus 8 px, so the history list starts below the explanation.
        meanY += Wrapped(ScoreMeaning(report.Score), left.X, meanY, 310, Theme.TextMuted) + 8;

        if (f.Credit.History.Count > 0)
        {
            Text("Month by month", left.X, meanY, Theme.Text);
            meanY += _font.LineSpacing + 6;
            // Shows at most the four most recent monthly points.
            foreach (var point in f.Credit.History.TakeLast(4))
            {
                Text(GameCalendar.MonthName(point.MonthIndex), left.X + 8, meanY, Theme.TextMuted);
                TextRight(point.Score.ToString(), left.X + 300, meanY, Theme.Text);
                meanY += _font.LineSpacing + 4;
            }
        }

        // What is driving it.
        var mx = a.X + 360;
        var my = a.Y;
        Text("What makes up your score", mx, my, Theme.Text);
        my += _font.LineSpacing + 10;

        foreach (var fac in report.Factors)
        {
            Text(fac.Name + " (" + Money.Percent(fac.Weight) + ")", mx, my, Theme.Text);
            // A rating of 0.8 or more is good, 0.5 or more fair, below that needs work; the same
            // thresholds pick the label text.
            var color = fac.Rating >= 0.8m ? Theme.Success : fac.Rating >= 0.5m ? Theme.Warning : Theme.Danger;
            Bar(new Rectangle(mx + 290, my + 5, 150, 12), (float)fac.Rating, color);
            TextRight(fac.Rating >= 0.8m ? "Good" : fac.Rating >= 0.5m ? "Fair" : "Needs work", a.Right, my, color);
            my += _font.LineSpacing + 4;
            // The factor's detail and advice are joined into one wrapped paragraph indented 8 px,
            // and its height moves the next factor down.
            my += Wrapped(fac.Detail + ". " + fac.Advice, mx + 8, my, a.Right - mx - 8, Theme.TextMuted) + 6;
        }
    }

    /// <summary>
    /// Thresholds run from the top down, so the first match wins: 800 and up exceptional, then 740,
    /// 670 and 580.
    /// </summary>
    private static string ScoreMeaning(int score)
    {
        if (score >= 800) return "An exceptional score. You get the best rates lenders offer.";
        if (score >= 740) return "A very good score. You get better rates and approvals.";
        if (score >= 670) return "A good score. Most lenders approve you at fair rates.";
        if (score >= 580) return "A fair score. You can get some credit, at higher rates.";
        return "A poor score. Many lenders will say no, and those who say yes charge high rates.";
    }

    private void ApplyTab(SaveModel save, FinanceState f, Rectangle a)
    {
        // Product list on the left.
        var y = a.Y;
        foreach (var p in CreditProducts.All)
        {
            var r = new Rectangle(a.X, y, 340, 70);
            // An empty-text button serves as a selectable tile; its labels are queued after it so
            // they draw on top.
            if (Btn("sel" + p.Id, "", r, p.Id == _selectedProduct ? ButtonStyle.Primary : ButtonStyle.Secondary)) _selectedProduct = p.Id;
            Text(p.Name, r.X + 14, r.Y + 8, Theme.Text);
            Text(p.Secured ? "Deposit sets the limit" : "Limit " + Money.Format(p.Limit), r.X + 14, r.Y + 8 + _font!.LineSpacing + 4, Theme.TextMuted);
            // Tiles are 70 px tall with an 8 px gap.
            y += 78;
        }

        // The product comes from _selectedProduct on every frame, starting from the secured card.
        var product = CreditProducts.Get(_selectedProduct);
        var detail = new Rectangle(a.X + 370, a.Y, a.Width - 370, a.Height);
        var dy = detail.Y;
        Text(product.Name, detail.X, dy, Theme.Text);
        dy += _font!.LineSpacing + 8;
        dy += Wrapped(product.Blurb, detail.X, dy, detail.Width, Theme.TextMuted) + 4;
        // The late fee shown is this fixed figure, not read from the product.
        dy += Wrapped($"APR {Money.Percent(product.Apr)}. Late fee {Money.Format(30m)}. No annual fee.", detail.X, dy, detail.Width, Theme.Text) + 6;

        // Decision forecast.
        Text("Does the lender approve you?", detail.X, dy, Theme.Text);
        dy += _font.LineSpacing + 6;
        // An empty list of reasons means the player meets the requirements; each reason is drawn
        // as an unticked line.
        var refusal = CreditService.DeclineReasons(save, product);
        if (refusal.Count == 0)
        {
            Text("[x] You meet this card's requirements", detail.X + 8, dy, Theme.Success);
            dy += _font.LineSpacing + 6;
        }
        else foreach (var r in refusal) dy += Wrapped("[ ] " + r, detail.X + 8, dy, detail.Width - 8, Theme.Warning);
        dy += 8;

        if (product.Secured)
        {
            Text("Security deposit:", detail.X, dy + 8, Theme.Text);
            var dx = detail.X + 170;
            foreach (var amount in new[] { 100m, 200m, 300m, 500m })
            {
                // Picks one of four fixed deposit amounts; the highlighted one is what Apply
                // sends.
                if (Btn("dep" + amount, Money.Format(amount), new Rectangle(dx, dy, 96, 36), amount == _deposit ? ButtonStyle.Primary : ButtonStyle.Secondary)) _deposit = amount;
                dx += 102;
            }
            dy += 46;
            Text("Pay it from:", detail.X, dy + 6, Theme.Text);
            // The same toggle as on the Cards tab, so a change here also changes how cards are
            // paid.
            if (Btn("depsrc", _fromCash || f.Checking == null ? "Cash" : "Checking", new Rectangle(detail.X + 170, dy, 120, 36), ButtonStyle.Secondary, f.Checking != null)) _fromCash = !_fromCash;
            dy += 46;
        }

        // Only one application at a time: Apply is disabled while any application is pending.
        var pendingOk = f.Credit.Pending.Count == 0;
        // Unsecured products send a deposit of 0, and cash is used when the toggle says so or
        // there is no checking account.
        if (Btn("apply", "Apply", new Rectangle(detail.X, dy, 200, 44), ButtonStyle.Primary, pendingOk)) Say(CreditService.Apply(save, product, product.Secured ? _deposit : 0m, _fromCash || f.Checking == null));
        dy += 54;
        Wrapped("Applying leaves a hard inquiry on your credit report. Several applications close together lower your score, so apply only for what you need. A decision takes 2 days.", detail.X, dy, detail.Width, Theme.TextMuted);
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        // Draw reads no game state; it only replays what the last Update queued.
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();
        // The panel is drawn first, so every queued action renders on top of it.
        UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);
        // Replays in queue order, so anything queued later in Update is drawn over anything queued
        // earlier.
        foreach (var a in _draw) a(spriteBatch);
        spriteBatch.End();
    }
}
