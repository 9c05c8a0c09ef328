/*
 * Draws the bank screen, both the branch and the online version, as an immediate-mode UI and
 * reports what the bank returns for each action. On every Update it clears a list of draw
 * closures, lays out the header, link buttons, tab strip and the active tab, and tests each
 * control for a click as it is placed. Draw then replays those closures in the same order, so
 * Update must run before Draw for a frame to show anything. The bank, payments, payroll and credit
 * services do the actual work on the save, and this screen only calls them and passes their
 * message to Say. Game time is spent and the save is written only after a branch action succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

/// <summary>Where the bank screen was opened: online from home or at the branch in town.</summary>
public enum BankingMode
{
    Online,
    Branch,
}

/// <summary>
/// Banking screen. The same screen serves the bank branch in town (cash, paper cheques, opening accounts)
/// and online banking at home. The rules live in WelneLia.Core.Finance.Bank, so the screen only has to
/// draw the choices and report what the bank answers.
/// </summary>
public class BankingScreen : GameScreen
{
    /// <summary>
    /// Created in LoadContent and disposed in UnloadContent. It is shared by every tab that asks
    /// for an amount, so text typed on one tab is still there on another.
    /// </summary>
    TextInput _amount = null!;

    public BankingScreen()
    {
    }

    SpriteFont _font = null!;
    /// <summary>
    /// Its Update is called once at the start of each frame, before any WasTapped check on row
    /// cards.
    /// </summary>
    readonly PointerTap _tap = new();
    /// <summary>
    /// Buttons are kept by string id across frames, so a button keeps its own state while its
    /// bounds, text and style are set again on every frame.
    /// </summary>
    readonly Dictionary<string, Button> _buttons = new();
    /// <summary>
    /// Filled during Update and replayed by Draw. Entries run in the order they were added, so
    /// anything added later is drawn on top.
    /// </summary>
    readonly List<Action<SpriteBatch>> _draw = new();

    BankingMode _mode;
    Tab _tab;
    /// <summary>
    /// An account id rather than a reference. If it is null or names no account, Selected falls
    /// back to the first account.
    /// </summary>
    string? _selectedAccount;
    /// <summary>
    /// Product id highlighted on the Open tab. OpenTab replaces it with the first offered product
    /// when it names a product that is no longer offered.
    /// </summary>
    string _selectedProduct = "chk_student";
    /// <summary>
    /// Kept only on this screen. It decides whether the parent requirement is ticked and is passed
    /// to Bank.Open.
    /// </summary>
    bool _cosigner;
    /// <summary>
    /// Compared by reference with the statements listed on each frame.
    /// </summary>
    MonthlyStatement? _selectedStatement;
    /// <summary>
    /// The W-4 choices here and in _w4Status are only a draft. The save changes only when File W-4
    /// is pressed.
    /// </summary>
    decimal _extraWithholding;
    FilingStatus _w4Status;
    /// <summary>
    /// Reset to false at the start of each Update and set by AmountField, so the text box is
    /// updated and drawn only on frames where the active tab placed it.
    /// </summary>
    bool _amountVisible;
    /// <summary>
    /// An empty message hides the message line at the bottom of the panel.
    /// </summary>
    string _message = "";
    bool _messageGood = true;

    /// <summary>The menu sets this before pushing the screen so it knows where it opened from.</summary>
    public static BankingMode NextMode = BankingMode.Online;

    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        // The mode is copied here so the screen keeps its mode even if NextMode changes later.
        _mode = NextMode;
        // The box is placed at 0,0 for now. AmountField moves it to its real position on each
        // frame it is shown.
        _amount = new TextInput(Window, new Rectangle(0, 0, 160, 40), false) { Placeholder = "Amount", MaxLength = 9 };
        Theme.Area = UiArea.Finance;
        var f = GameState.Instance.Save.Finance;
        // Starts on the first account, or null when the player has none.
        _selectedAccount = f.Accounts.FirstOrDefault()?.Id;
        // At the branch, a player with no accounts starts on the Open tab. In every other case the
        // screen starts on Accounts.
        _tab = _mode == BankingMode.Branch && f.Accounts.Count == 0 ? Tab.Open : Tab.Accounts;
        // Picks the starting product: the student checking product while the player has no
        // checking account, otherwise the high-yield savings product.
        _selectedProduct = f.Checking == null ? "chk_student" : "sav_high";
        _w4Status = f.W4.Status;
        _extraWithholding = f.W4.ExtraWithholdingPerPay;
    }

    public override void UnloadContent()
    {
        _amount.Dispose();
        // Puts the theme area back to the default that LoadContent replaced with Finance.
        Theme.Area = UiArea.Default;
    }

    // ---------------- drawing helpers ----------------

    static Rectangle PanelBounds => Layout.Panel(1120, 640, 40, 40);

    /// <summary>
    /// The Open tab is listed only at the branch. Online the strip has four tabs and at the branch
    /// it has five.
    /// </summary>
    IEnumerable<Tab> Tabs => _mode != BankingMode.Branch
        ? new[] { Tab.Accounts, Tab.Move, Tab.Statements, Tab.Settings }
        : new[] { Tab.Accounts, Tab.Open, Tab.Move, Tab.Statements, Tab.Settings };

    static string TabName(Tab t) => t switch
    {
        Tab.Accounts => "Accounts", Tab.Open => "Open an account", Tab.Move => "Move money", Tab.Statements => "Statements",
        _ => "Settings",
    };

    /// <summary>
    /// Move is the only tab whose hint depends on the mode, because only the branch offers cash
    /// deposits and withdrawals. Settings has an empty hint, which makes Update skip the hint
    /// block.
    /// </summary>
    string TabHint(Tab t) => t switch
    {
        Tab.Accounts => "These are your bank accounts. Tap an account to see its recent activity. Checking is for spending money. Savings is for money you keep and want to grow.",
        Tab.Open => "Tap the kind of account you want, bring the papers on the list, put in some starting money, then press Open account.",
        Tab.Move => _mode == BankingMode.Branch
            ? "First tap the account to use. Then type an amount (or tap a number), and press Deposit, Withdraw or Transfer."
            : "First tap the account to take money from. Then type an amount (or tap a number) and press Transfer to send it to your other account.",
        Tab.Statements => "A statement is a monthly summary of one account: what came in, what went out and what is left. Tap one to read it.",
        _ => "",
    };

    /// <summary>
    /// Returns whether the button was clicked during this Update, and queues it to be drawn. Clicks
    /// are handled in the same frame the button is laid out, before Draw runs.
    /// </summary>
    bool Btn(string id, string text, Rectangle r, ButtonStyle style = ButtonStyle.Primary, bool enabled = true)
    {
        // The first call with a new id creates the Button. Later calls with that id reuse it, so
        // ids must be unique within a frame.
        if (!_buttons.TryGetValue(id, out var b)) _buttons[id] = b = new Button(r, text);
        b.Bounds = r;
        b.Text = text;
        b.Style = style;
        b.Enabled = enabled;
        var clicked = b.UpdateAndCheckClicked();
        // The closure keeps the button object, so it draws with the last bounds, text and style
        // set on it.
        _draw.Add(spriteBatch => b.Draw(spriteBatch, _font));
        return clicked;
    }

    void Text(string text, int x, int y, Color color)
    {
        // Both drawing and the layout audit wait until Draw replays the list.
        _draw.Add(spriteBatch =>
        {
            spriteBatch.DrawString(_font, text, new Vector2(x, y), color);
            Diagnostics.LayoutAudit.Text(_font, text, x, y);
        });
    }

    /// <summary>Wraps long text into one column and returns the height it takes.</summary>
    int Wrapped(string text, int x, int y, int width, Color color)
    {
        // The lines are measured now so the height can be returned at once. The callers need that
        // height to place the next element, before anything is drawn.
        var lines = TextWrap.Lines(_font, text, width);
        _draw.Add(spriteBatch => TextWrap.Draw(spriteBatch, _font, text, x, y, width, color, 4));
        // Each line takes LineSpacing plus 4 pixels. For example, three lines at a LineSpacing of
        // 20 return 72.
        return lines.Count * (_font.LineSpacing + 4);
    }

    /// <summary>A selectable row card; a selected one is tinted with the accent colour.</summary>
    void Card(Rectangle r, bool selected)
    {
        var tint = selected ? Theme.Accent : Theme.SurfaceRaised;
        _draw.Add(spriteBatch =>
        {
            // DrawSliced returns false when the skin cannot draw the rectangle. The card is then
            // filled as a plain rectangle in the same tint.
            if (!UiSkin.DrawSliced(spriteBatch, "btn_small", r, tint))
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), r, tint);
        });
    }

    void Say(string message, bool good = true)
    {
        _message = message;
        _messageGood = good;
    }

    /// <summary>
    /// Shows the bank's own message, green when it succeeded and in the warning colour when it
    /// failed.
    /// </summary>
    void Say(BankResult r) => Say(r.Message, r.Ok);

    decimal ParseAmount()
    {
        // A leading dollar sign and any outer spaces are removed before parsing with the invariant
        // culture, so "$1,250.5" reads as 1250.5. Text that cannot be parsed gives 0, which the
        // bank calls receive as the amount.
        if (!decimal.TryParse(_amount.Text.Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return 0m;
        // Every parsed amount goes through Money.Round before use.
        return Money.Round(d);
    }

    /// <summary>Quick amount chips.</summary>
    void Chips(int x, int y, params int[] values)
    {
        foreach (var v in values)
        {
            // The id includes y so that chip rows at different heights do not share buttons.
            // Tapping a chip replaces the text in the amount box with its value.
            if (Btn("chip" + v + "_" + y, "$" + v, new Rectangle(x, y, 62, 34), ButtonStyle.Secondary))
                _amount.Text = v.ToString(CultureInfo.InvariantCulture);
            // Each chip is 62 wide with a 6-pixel gap, so chips step 68 pixels to the right.
            x += 68;
        }
    }

    void AmountField(int x, int y)
    {
        // The fixed width of 150 replaces the 160 set in LoadContent.
        _amount.Bounds = new Rectangle(x, y, 150, 40);
        _amountVisible = true;
    }

    /// <summary>
    /// Returns null only when the player has no accounts.
    /// </summary>
    BankAccount? Selected(FinanceState f) => f.Find(_selectedAccount) ?? f.Accounts.FirstOrDefault();

    /// <summary>Only a visit to the branch takes game time.</summary>
    void SpendTime(int minutes)
    {
        // Online actions take no time, so the same call works in both modes.
        if (_mode == BankingMode.Branch) GameState.Instance.Clock.AdvanceGameMinutes(minutes);
    }

    // ---------------- update ----------------

    public override void Update(GameTime gameTime)
    {
        var save = GameState.Instance.Save;
        var f = save.Finance;
        _tap.Update();
        // Clearing the list here means Draw always replays what this Update built. When a link
        // button returns early, the list holds only what was added before it.
        _draw.Clear();
        _amountVisible = false;

        var p = PanelBounds;
        Text(_mode == BankingMode.Branch ? "Willow Creek Community Bank" : "Online banking",
            p.X + 30, p.Y + 24, Theme.Text);
        // The disclaimer shares its row with the link buttons, so it falls back to a shorter line when the
        // full one does not fit in the width they leave free.
        int freeWidth = p.Right - 30 - 130 - 12 - 100 - 12 - 100 - 12 - 150 - 12 - (p.X + 30);
        string disclaimer = "Educational example: fees and rates are typical figures, not advice.";
        if (_font.MeasureString(disclaimer).X > freeWidth) disclaimer = "Educational example, not advice.";
        Text(disclaimer, p.X + 30, p.Y + 24 + _font.LineSpacing + 4, Theme.TextMuted);
        string cash = "Cash on hand: " + Money.FormatDouble(save.Wallet);
        int cashWidth = (int)_font.MeasureString(cash).X;
        // Right-aligned: it starts at its own measured width to the left of the inner right
        // margin.
        Text(cash, p.Right - 30 - cashWidth, p.Y + 62, Theme.Text);

        if (Btn("back", "Back", new Rectangle(p.Right - 30 - 130, p.Y + 20, 130, 40), ButtonStyle.Secondary))
        {
            // Leaving the screen writes the save before it is popped. The early return keeps this
            // frame from laying out anything else.
            GameState.Instance.SaveToDisk();
            Screens.Pop();
            return;
        }
        // The return stops laying out the rest of this frame after a new screen is pushed on top.
        if (Btn("loanlink", "Loans", new Rectangle(p.Right - 30 - 130 - 12 - 100, p.Y + 20, 100, 40), ButtonStyle.Secondary))
        {
            Screens.Push("Loans");
            return;
        }
        if (Btn("taxlink", "Taxes", new Rectangle(p.Right - 30 - 130 - 12 - 100 - 12 - 100, p.Y + 20, 100, 40), ButtonStyle.Secondary))
        {
            Screens.Push("Tax");
            return;
        }
        if (Btn("creditlink", "Credit cards", new Rectangle(p.Right - 30 - 130 - 12 - 100 - 12 - 100 - 12 - 150, p.Y + 20, 150, 40), ButtonStyle.Secondary))
        {
            Screens.Push("Credit");
            return;
        }

        int x = p.X + 30;
        foreach (var t in Tabs)
        {
            // Each tab is as wide as its label plus 36 pixels of padding, and the next tab starts
            // 8 pixels further on.
            int w = (int)_font.MeasureString(TabName(t)).X + 36;
            if (Btn("tab" + t, TabName(t), new Rectangle(x, p.Y + 82, w, 38), t == _tab ? ButtonStyle.Primary : ButtonStyle.Secondary))
            {
                _tab = t;
                // Changing tab clears the last bank message so it is not shown under the wrong
                // tab.
                _message = "";
            }
            x += w + 8;
        }
        string hint = TabHint(_tab);
        int hintHeight = hint.Length > 0 ? Wrapped(hint, p.X + 30, p.Y + 128, p.Width - 60, Theme.TextMuted) : 0;
        // The body starts 6 pixels below the wrapped hint, or at a fixed offset when there is no
        // hint.
        int content = hint.Length > 0 ? p.Y + 128 + hintHeight + 6 : p.Y + 136;
        // The body stops 60 pixels above the panel bottom, which leaves room for the message drawn
        // at Bottom - 54.
        var body = new Rectangle(p.X + 30, content, p.Width - 60, p.Bottom - 60 - content);

        switch (_tab)
        {
            case Tab.Accounts: AccountsTab(save, f, body); break;
            case Tab.Open: OpenTab(save, f, body); break;
            case Tab.Move: MoveTab(save, f, body); break;
            case Tab.Statements: StatementsTab(f, body); break;
            case Tab.Settings: SettingsTab(save, f, body); break;
        }

        if (_message.Length > 0)
        {
            var c = _messageGood ? Theme.Success : Theme.Warning;
            Wrapped(_message, p.X + 30, p.Bottom - 54, p.Width - 60, c);
        }

        // This is called after the tabs have placed the field, so it uses this frame's bounds. The
        // tabs read its text before this call, which means they see the text as it was at the end
        // of the previous frame.
        if (_amountVisible) _amount.Update();
    }

    void AccountsTab(SaveModel save, FinanceState f, Rectangle area)
    {
        if (f.Accounts.Count == 0)
        {
            // Without accounts the text differs by mode: the branch points to the Open tab, and
            // online points to a branch visit and lists the papers needed.
            int h = Wrapped(_mode == BankingMode.Branch
                    ? "You have no accounts yet. Open one under \"Open an account\": the teller will tell you what to bring."
                    : "You have no accounts yet. Visit the bank in town to open one: you need ID, a Social Security card, proof of address and, under 18, a parent to co-sign.",
                area.X, area.Y + 10, area.Width, Theme.TextMuted);
            if (f.Cheques.Count > 0)
            {
                // This warning is placed below the first text using the height that text returned,
                // plus 10 pixels.
                Wrapped($"You are holding {f.Cheques.Count} paper cheque(s). A bank account lets you deposit them for free; cashing one without an account costs a fee.", area.X, area.Y + 10 + h + 10, area.Width, Theme.Warning);
            }
            return;
        }
        var selected = Selected(f);
        int y = area.Y;
        foreach (var a in f.Accounts)
        {
            var card = new Rectangle(area.X, y, 400, 96);
            // A tap updates the selection for the next frame. This frame's card tint was already
            // chosen from the old selection.
            Card(card, a == selected);
            if (_tap.WasTapped(card)) _selectedAccount = a.Id;
            var product = AccountProducts.Get(a.ProductId);
            Text(Bank.Label(a), card.X + 16, card.Y + 10, Theme.Text);
            Text(Money.Format(a.Balance), card.X + 16, card.Y + 10 + _font.LineSpacing + 4,
                a.Balance < 0 ? Theme.Danger : Theme.Text);
            // Savings shows the product's APY, or 0 when the product is not found. Checking shows
            // the debit card note or nothing.
            string note = a.Type == AccountType.Savings
                ? "Earns " + Money.Percent(product?.Apy ?? 0m) + " APY"
                : a.HasDebitCard ? "Debit card active" : "";
            // The separator is added only when there is already a note, so direct deposit alone
            // shows without a leading dash.
            if (f.DirectDepositAccountId == a.Id) note += (note.Length > 0 ? "  -  " : "") + "Direct deposit";
            Text(note, card.X + 16, card.Y + 10 + 2 * (_font.LineSpacing + 4), Theme.TextMuted);
            // Each card is 96 tall with a 10-pixel gap.
            y += 106;
        }
        if (f.Cheques.Count > 0)
            Wrapped($"Cheques in hand: {f.Cheques.Count}. Deposit them at the bank branch.", area.X, y + 4, 400, Theme.Warning);

        // Selected account: recent activity
        var detail = new Rectangle(area.X + 430, area.Y, area.Width - 430, area.Height);
        // Non-null here because the method returned earlier when there were no accounts.
        Text("Recent activity - " + Bank.Label(selected!), detail.X, detail.Y, Theme.Text);
        int ty = detail.Y + _font.LineSpacing + 14;
        // Newest first. The row count fits the detail height, with at least 3: a height of 400
        // gives (400 - 40) / 34 = 10 rows.
        var recent = selected!.Transactions.AsEnumerable().Reverse().Take(Math.Max(3, (detail.Height - 40) / 34)).ToList();
        if (recent.Count == 0) Text("Nothing yet.", detail.X, ty, Theme.TextMuted);
        foreach (var tx in recent)
        {
            string date = GameCalendar.Label(tx.Day);
            string amount = (tx.Amount >= 0 ? "+" : "") + Money.Format(tx.Amount);
            string bal = Money.Format(tx.Balance);
            var rowTx = tx;
            // ty is copied because it moves down after each row, and the closure must keep the y
            // of its own row.
            int rowY = ty;
            _draw.Add(spriteBatch =>
            {
                spriteBatch.DrawString(_font, date, new Vector2(detail.X, rowY), Theme.TextMuted);
                // The memo column starts 170 pixels in and is cut to the width left after the
                // date, amount and balance columns.
                spriteBatch.DrawString(_font, Trim(rowTx.Memo, detail.Width - 380), new Vector2(detail.X + 170, rowY), Theme.Text);
                float aw = _font.MeasureString(amount).X;
                // The amount and the balance are right-aligned to two fixed edges, 120 pixels
                // apart.
                spriteBatch.DrawString(_font, amount, new Vector2(detail.Right - 120 - aw, rowY),
                    rowTx.Amount < 0 ? Theme.Danger : Theme.Success);
                float bw = _font.MeasureString(bal).X;
                spriteBatch.DrawString(_font, bal, new Vector2(detail.Right - bw, rowY), Theme.TextMuted);
            });
            ty += 32;
        }
    }

    string Trim(string text, int width)
    {
        // Text that already fits is returned unchanged. Otherwise characters are removed from the
        // end until the text plus "..." fits, or until only four characters remain.
        if (_font.MeasureString(text).X <= width) return text;
        while (text.Length > 4 && _font.MeasureString(text + "...").X > width) text = text[..^1];
        return text + "...";
    }

    void OpenTab(SaveModel save, FinanceState f, Rectangle area)
    {
        // Only products whose account type the player does not already have are offered. A player
        // with a checking account is offered savings products only.
        var products = AccountProducts.All.Where(pr => f.Accounts.All(a => a.Type != pr.Type)).ToList();
        if (products.Count == 0)
        {
            Wrapped("You already have a checking and a savings account. Nothing more to open today.", area.X, area.Y + 10, area.Width, Theme.TextMuted);
            return;
        }
        // Keeps the highlight on a product that is actually listed.
        if (products.All(pr => pr.Id != _selectedProduct)) _selectedProduct = products[0].Id;

        int y = area.Y;
        foreach (var pr in products)
        {
            var card = new Rectangle(area.X, y, 400, 72);
            Card(card, pr.Id == _selectedProduct);
            if (_tap.WasTapped(card)) _selectedProduct = pr.Id;
            Text(pr.Name, card.X + 16, card.Y + 8, Theme.Text);
            Text(pr.Type + (pr.MonthlyFee > 0 ? "  -  " + Money.Format(pr.MonthlyFee) + "/month" : "  -  no monthly fee"),
                card.X + 16, card.Y + 8 + _font.LineSpacing + 4, Theme.TextMuted);
            y += 80;
        }

        var info = new Rectangle(area.X + 430, area.Y, area.Width - 430, area.Height);
        var product = AccountProducts.Get(_selectedProduct);
        Text(product.Name, info.X, info.Y, Theme.Text);
        int iy = info.Y + _font.LineSpacing + 10;
        iy += Wrapped(product.Blurb, info.X, iy, info.Width, Theme.TextMuted) + 4;
        int blurbBottom = iy;
        // The deposit and interest line is placed directly below the blurb, and iy then moves
        // below it as well.
        iy = blurbBottom +
             Wrapped($"Opening deposit: at least {Money.Format(product.MinOpeningDeposit)}.   Interest: {(product.Apy > 0 ? Money.Percent(product.Apy) + " APY" : "none")}.",
                info.X, iy, info.Width, Theme.Text);
        if (product.Type == AccountType.Checking)
            iy += Wrapped("Overdraft fee: " + Money.Format(product.OverdraftFee) + " each time a purchase takes you below zero (only if you opt in to overdraft coverage; otherwise the card is declined).",
                info.X, iy, info.Width, Theme.TextMuted);
        iy += 8;
        Text("What the teller asks you to bring:", info.X, iy, Theme.Text);
        iy += _font.LineSpacing + 6;
        // Documents that start with "A parent" are ticked only after the co-signer toggle is on.
        // Every other document is always shown ticked.
        foreach (var need in Bank.RequiredDocuments(f))
        {
            bool ok = !need.StartsWith("A parent", StringComparison.Ordinal) || _cosigner;
            Text((ok ? "[x] " : "[ ] ") + need, info.X + 8, iy, ok ? Theme.Success : Theme.Warning);
            iy += _font.LineSpacing + 4;
        }
        // The co-signer toggle appears only for players under 18.
        if (f.PlayerAge < 18)
        {
            if (Btn("cosign", _cosigner ? "Parent is here" : "Ask a parent to come", new Rectangle(info.X, iy + 4, 240, 38),
                _cosigner ? ButtonStyle.Secondary : ButtonStyle.Primary))
            {
                _cosigner = !_cosigner;
                // Turning the toggle off clears the message, because an empty message is not
                // drawn.
                Say(_cosigner ? "Your parent arrives and agrees to co-sign. They are responsible too if the account is overdrawn." : "", true);
            }
            iy += 50;
        }

        // Opening uses real cash on hand from the wallet.
        Text("Opening deposit (cash from your wallet):", info.X, iy + 6, Theme.Text);
        iy += _font.LineSpacing + 14;
        AmountField(info.X, iy);
        Chips(info.X + 162, iy + 3, 25, 50, 100, 200);
        iy += 54;
        if (Btn("openacct", "Open account", new Rectangle(info.X, iy, 220, 42)))
        {
            decimal amt = ParseAmount();
            // When the amount is empty, zero or cannot be read, the product's minimum opening
            // deposit is sent instead. The cash itself is taken by Bank.Open, not by this screen.
            var result = Bank.Open(save, product.Id, amt > 0 ? amt : product.MinOpeningDeposit, _cosigner);
            Say(result);
            if (result.Ok)
            {
                SpendTime(30);
                // Selects the last account in the list and clears the amount, then saves, all only
                // after a successful open.
                _selectedAccount = f.Accounts.Last().Id;
                _amount.Text = "";
                GameState.Instance.SaveToDisk();
            }
        }
    }

    void MoveTab(SaveModel save, FinanceState f, Rectangle area)
    {
        if (f.Accounts.Count == 0)
        {
            Wrapped("Open an account first.", area.X, area.Y + 10, area.Width, Theme.TextMuted);
            return;
        }
        // Non-null because the method returned earlier when there were no accounts.
        var selected = Selected(f)!;

        // Account picker
        int bx = area.X;
        foreach (var a in f.Accounts)
        {
            string label = Bank.Label(a) + "  " + Money.Format(a.Balance);
            int w = (int)_font.MeasureString(label).X + 36;
            // A click changes _selectedAccount, but this frame's buttons below still act on the
            // account read above.
            if (Btn("mv" + a.Id, label, new Rectangle(bx, area.Y, w, 40), a == selected ? ButtonStyle.Primary : ButtonStyle.Secondary)) _selectedAccount = a.Id;
            bx += w + 8;
        }

        // Amount entry
        int y = area.Y + 60;
        Text("Amount", area.X, y + 8, Theme.Text);
        AmountField(area.X + 90, y);
        Chips(area.X + 90 + 162, y + 3, 10, 20, 50, 100);
        y += 58;

        // The amount is read once and shared by every action button on this tab.
        decimal amount = ParseAmount();
        // The other account, if there is one.
        var other = f.Accounts.FirstOrDefault(acct => acct != selected);

        int x = area.X;
        if (_mode == BankingMode.Branch)
        {
            if (Btn("depcash", "Deposit cash", new Rectangle(x, y, 190, 42)))
            {
                // Each branch action costs 10 game minutes, and only when the bank reports
                // success. A failed action changes neither the time nor the save file.
                var r = Bank.DepositCash(save, selected, amount);
                Say(r);
                if (r.Ok) { SpendTime(10); GameState.Instance.SaveToDisk(); }
            }
            x += 200;
            if (Btn("wdcash", "Withdraw cash", new Rectangle(x, y, 190, 42)))
            {
                var r = Bank.WithdrawCash(save, selected, amount);
                Say(r);
                if (r.Ok) { SpendTime(10); GameState.Instance.SaveToDisk(); }
            }
            x += 200;
        }
        string transferLabel = other == null
            ? "Transfer (needs two accounts)"
            : "Transfer to " + AccountProducts.Get(other.ProductId)?.Name;
        // The last argument disables the button when there is no second account, so other cannot
        // be null when it is clicked.
        if (Btn("xfer", transferLabel, new Rectangle(x, y, 330, 42), ButtonStyle.Primary, other != null))
        {
            var r = Bank.Transfer(save, selected, other!, amount);
            Say(r);
            // Transfers cost 5 minutes at the branch and none online.
            if (r.Ok) { SpendTime(5); GameState.Instance.SaveToDisk(); }
        }
        y += 62;

        if (_mode == BankingMode.Branch)
        {
            Text("Paper cheques in your hand", area.X, y, Theme.Text);
            y += _font.LineSpacing + 10;
            if (f.Cheques.Count == 0) Text("None. Paychecks arrive as cheques until you set up direct deposit.", area.X, y, Theme.TextMuted);
            // The loop runs over a copy of the cheque list, so a bank call that changes f.Cheques
            // does not break the loop.
            foreach (var c in f.Cheques.ToList())
            {
                Card(new Rectangle(area.X, y, 560, 46), false);
                Text($"{c.From}  {Money.Format(c.Amount)}  ({GameCalendar.Label(c.Day)})", area.X + 14, y + 10, Theme.Text);
                if (Btn("dc" + c.Id, "Deposit", new Rectangle(area.X + 580, y + 3, 120, 40)))
                {
                    // The cheque goes into the account currently selected in the picker above.
                    var r = Bank.DepositCheque(save, c, selected);
                    Say(r);
                    if (r.Ok) { SpendTime(10); GameState.Instance.SaveToDisk(); }
                }
                if (Btn("cc" + c.Id, "Cash it", new Rectangle(area.X + 710, y + 3, 120, 40), ButtonStyle.Secondary))
                {
                    // Cashing takes no account. The account tab warns that this costs a fee
                    // without an account.
                    var r = Bank.CashCheque(save, c);
                    Say(r);
                    if (r.Ok) { SpendTime(10); GameState.Instance.SaveToDisk(); }
                }
                y += 54;
            }
        }
        else
        {
            Wrapped("Online banking moves money between your accounts. To put in or take out cash, or to deposit a cheque, visit the bank in town.", area.X, y, area.Width, Theme.TextMuted);
        }
    }

    void StatementsTab(FinanceState f, Rectangle area)
    {
        // Statements from all accounts are gathered into one list, newest month first.
        var statements = f.Accounts
            .SelectMany(acct => acct.Statements.Select(s => (acct, s)))
            .OrderByDescending(t => t.s.MonthIndex).ToList();
        if (statements.Count == 0)
        {
            Wrapped("No statements yet. The bank sends one for each account on the last day of every month. A month is four weeks.", area.X, area.Y + 10, area.Width, Theme.TextMuted);
            return;
        }
        // With nothing chosen yet, the newest statement is shown.
        if (_selectedStatement == null) _selectedStatement = statements[0].s;

        int y = area.Y;
        // Only as many cards as fit at 62 pixels each are shown, with at least 3. A statement
        // chosen earlier stays in the detail pane even if its card is no longer listed.
        foreach (var (acct, s) in statements.Take(Math.Max(3, area.Height / 62)))
        {
            var card = new Rectangle(area.X, y, 400, 54);
            Card(card, s == _selectedStatement);
            if (_tap.WasTapped(card))
            {
                _selectedStatement = s;
                // Marks the statement as read, which removes its "(new)" tag, and raises the event
                // on every tap, including repeat taps.
                s.Viewed = true;
                FinanceEvents.Raise("statement_viewed");
            }
            Text(GameCalendar.MonthName(s.MonthIndex) + " - " + AccountProducts.Get(acct.ProductId)?.Name, card.X + 14, card.Y + 6, Theme.Text);
            Text("Closing " + Money.Format(s.Closing) + (s.Viewed ? "" : "   (new)"), card.X + 14, card.Y + 6 + _font.LineSpacing + 2, Theme.TextMuted);
            y += 62;
        }
        // When no statement matches, FirstOrDefault returns a default tuple whose s is null, and
        // the detail pane is skipped.
        var detail = statements.FirstOrDefault(t => t.s == _selectedStatement);
        if (detail.s != null)
            Wrapped(FinanceEngine.StatementText(detail.acct, detail.s), area.X + 430, area.Y, area.Width - 430, Theme.Text);
    }

    void SettingsTab(SaveModel save, FinanceState f, Rectangle area)
    {
        int y = area.Y;
        Text("Direct deposit", area.X, y, Theme.Text);
        y += _font.LineSpacing + 6;
        y += Wrapped("Direct deposit sends your pay straight into a bank account. Tap one of your accounts below to choose where it goes. Tap Paper cheques instead to be handed a paper cheque that you take to the bank.", area.X, y, area.Width, Theme.TextMuted) + 4;
        int x = area.X;
        foreach (var a in f.Accounts)
        {
            bool on = f.DirectDepositAccountId == a.Id;
            string label = (on ? "[on] " : "") + Bank.Label(a);
            int w = (int)_font.MeasureString(label).X + 36;
            if (Btn("dd" + a.Id, label, new Rectangle(x, y, w, 38), on ? ButtonStyle.Primary : ButtonStyle.Secondary))
                Say(Bank.SetDirectDeposit(save, on ? null : a));
            x += w + 8;
        }
        if (f.Accounts.Count == 0) Text("Open an account first.", area.X, y + 6, Theme.TextMuted);
        // This button is placed after the account buttons, or at the left edge when there are
        // none.
        if (Btn("dd_off", f.DirectDepositAccountId == null ? "[on] Paper cheques" : "Paper cheques", new Rectangle(x, y, 200, 38),
            f.DirectDepositAccountId == null ? ButtonStyle.Primary : ButtonStyle.Secondary))
            Say(Bank.SetDirectDeposit(save, null));
        y += 52;

        // Debit card and overdraft.
        var checking = f.Checking;
        Text("Debit card and overdraft", area.X, y, Theme.Text);
        y += _font.LineSpacing + 6;
        y += Wrapped("Paying with decides how you pay in shops: cash, a debit card (takes money from checking) or a credit card. Overdraft coverage lets a purchase go below zero for a fee. If it is off, the purchase is simply declined.", area.X, y, area.Width, Theme.TextMuted) + 4;
        if (checking == null)
        {
            Text("You need a checking account first.", area.X, y, Theme.TextMuted);
            y += 40;
        }
        else
        {
            var method = Payments.PreferredMethod(save);
            if (Btn("paydebit", "Paying with: " + Payments.Name(method), new Rectangle(area.X, y, 280, 38),
                ButtonStyle.Primary))
            {
                // Each press moves to the next usable method: from cash to debit if checking has a
                // debit card, else to credit if a card is usable, else it stays on cash. From
                // debit it goes to credit or back to cash. Any other method goes back to cash.
                var next = method switch
                {
                    PayMethod.Cash => checking.HasDebitCard ? PayMethod.Debit
                        : CreditService.HasUsableCard(f) ? PayMethod.Credit : PayMethod.Cash,
                    PayMethod.Debit => CreditService.HasUsableCard(f) ? PayMethod.Credit : PayMethod.Cash,
                    _ => PayMethod.Cash,
                };
                Payments.SetPreferred(save, next);
                Say(next switch
                {
                    PayMethod.Debit => "Purchases now come out of checking. A card is declined if the money is not there.",
                    PayMethod.Credit => "Purchases now go on your credit card. You pay the card back from its statement: pay it in full to avoid interest.",
                    _ => "Purchases now come out of your cash.",
                }, true);
            }
            if (Btn("odcov", checking.OverdraftCoverage ? "Overdraft coverage: on" : "Overdraft coverage: off", new Rectangle(area.X + 290, y, 290, 38),
                ButtonStyle.Secondary))
            {
                // Flips coverage and passes the savings setting as it was. The message is then
                // chosen from the flag as read after the call.
                Bank.SetOverdraft(checking, !checking.OverdraftCoverage, checking.OverdraftFromSavings);
                Say(checking.OverdraftCoverage ? "On: the bank approves purchases past zero but charges an overdraft fee each time." : "Off: the card is declined instead (no fee).");
            }
            // Disabled when the player has no savings account.
            if (Btn("odsav", checking.OverdraftFromSavings ? "Cover from savings: on" : "Cover from savings: off", new Rectangle(area.X + 590, y, 290, 38),
                ButtonStyle.Secondary, f.Savings != null))
            {
                // Flips only the savings backup and keeps coverage as it was.
                Bank.SetOverdraft(checking, checking.OverdraftCoverage, !checking.OverdraftFromSavings);
                Say(checking.OverdraftFromSavings ? "On: a short balance is topped up from savings for a small transfer fee." : "Off.");
            }
            y += 52;
        }

        // Federal W-4: withholding choices land in the player's next paychecks.
        Text("Tax form (W-4)", area.X, y, Theme.Text);
        y += _font.LineSpacing + 6;
        y += Wrapped("A W-4 tells your boss how much tax to take out of each paycheck. Choose Single if you are not married (most players). Exempt means none is taken, which is only for people who owe no tax. The +$ buttons take out a little extra each time. Press File W-4 to save.", area.X, y, area.Width, Theme.TextMuted) + 4;
        var w4 = f.W4;
        // Shows what is saved on file, not the draft choices below it.
        Text(w4.Filed ? $"On file: {w4.Status}, extra withholding {Money.Format(w4.ExtraWithholdingPerPay)} per paycheck."
            : "None on file: an employer withholds as Single with nothing extra.", area.X, y, Theme.TextMuted);
        y += _font.LineSpacing + 8;
        if (Btn("w4single", _w4Status == FilingStatus.Single ? "[x] Single" : "Single", new Rectangle(area.X, y, 150, 38), _w4Status == FilingStatus.Single ? ButtonStyle.Primary : ButtonStyle.Secondary))
            _w4Status = FilingStatus.Single;
        if (Btn("w4exempt", _w4Status == FilingStatus.Exempt ? "[x] Exempt" : "Exempt", new Rectangle(area.X + 160, y, 150, 38), _w4Status == FilingStatus.Exempt ? ButtonStyle.Primary : ButtonStyle.Secondary))
            _w4Status = FilingStatus.Exempt;
        // Each extra-withholding chip is 70 wide, and the pitch adds an 8-pixel gap.
        const int extraPitch = 78;
        const int extraWidth = 70;
        int ex = area.X + 330;
        // The chips start 330 pixels in, so after four of them ex is area.X + 642 and File W-4
        // starts 10 pixels further on.
        foreach (var v in new[] { 0, 2, 5, 10 })
        {
            if (Btn("w4x" + v, "+$" + v, new Rectangle(ex, y, extraWidth, 38), _extraWithholding == v ? ButtonStyle.Primary : ButtonStyle.Secondary))
                _extraWithholding = v;
            ex += extraPitch;
        }
        if (Btn("w4file", "File W-4", new Rectangle(ex + 10, y, 150, 38)))
        {
            // The only place where the draft status and extra amount are written to the save.
            Payroll.FileW4(save, _w4Status, _extraWithholding);
            Say(_w4Status == FilingStatus.Exempt
                ? "Filed. Exempt means no federal income tax is withheld, which is only allowed if you owe none for the year. Social Security and Medicare still come out."
                : "Filed. Your employer will withhold federal income tax from each paycheck.");
        }
    }

    // ---------------- draw ----------------

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();
        // The panel is drawn first so that every queued closure appears on top of it.
        UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);
        foreach (var a in _draw) a(spriteBatch);
        // The text box is drawn after all queued items, so it appears on top of them.
        if (_amountVisible) _amount.Draw(spriteBatch, _font);
        spriteBatch.End();
    }

    /// <summary>
    /// Open is reachable only at the branch because Tabs lists it only in that mode.
    /// </summary>
    enum Tab { Accounts, Open, Move, Statements, Settings }
}
