/*
 * Runs a tax-filing screen in immediate-mode style. Each frame, Update rebuilds a list of draw
 * closures, and Draw replays that list inside one sprite batch. A menu lists W-2s that have no
 * return yet, a practice option and past returns. Starting a return switches into a wizard that
 * walks steps 0 to LastStep, with stored state deciding which step is shown. Figures come from a
 * W-2 or from year-to-date pay. The final step files through TaxService and saves the game to
 * disk.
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

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// Filing taxes, taught through the real return form.
    /// </summary>
    public class TaxScreen : GameScreen
    {
        /// <summary>
        /// Index of the final wizard step, the one with the file button; steps before it show Next
        /// instead.
        /// </summary>
        private const int LastStep = 6;

        private SpriteFont _font;
        /// <summary>
        /// Buttons are kept by string id so that each one keeps its own object across frames while
        /// its bounds, text, style and enabled flag are reset every frame.
        /// </summary>
        private readonly Dictionary<string, Button> _buttons = new Dictionary<string, Button>();
        /// <summary>
        /// Draw work queued during Update, replayed in order by Draw; it is cleared at the top of
        /// each Update, so it holds exactly one frame.
        /// </summary>
        private readonly List<Action<SpriteBatch>> _draw = new List<Action<SpriteBatch>>();
        private TextInput _wagesInput;
        private TextInput _federalInput;
        /// <summary>
        /// True while the wizard is shown, false for the menu.
        /// </summary>
        private bool _wizard;
        private bool _practice;
        /// <summary>
        /// Start sets this back to true, so each new return begins with the dependent answer
        /// selected.
        /// </summary>
        private bool _dependent = true;
        /// <summary>
        /// Year of the W-2 being filed; labels show it plus one as the year the return belongs to.
        /// </summary>
        private int _year;
        private int _step;
        /// <summary>
        /// Status text shown under the panel; it stays across frames until a step change, Cancel or
        /// a new Start empties it.
        /// </summary>
        private string _message = "";
        private bool _messageGood = true;
        /// <summary>
        /// Set only by wizard step 2 during a frame; it gates whether the two text inputs get
        /// Update calls at the end of Update.
        /// </summary>
        private bool _showInputs;

        /// <summary>
        /// Recomputed on every access; Update and Draw both read it, so the queued content and the
        /// panel background use the same rectangle.
        /// </summary>
        private static Rectangle PanelBounds => Layout.Panel(1040, 640, 40, 40);

        public override void LoadContent()
        {
            _font = Content.Load<SpriteFont>("Fonts/DebugFont");
            // Switches the theme to the finance area while this screen is loaded; UnloadContent
            // sets it back to the default.
            Theme.Area = UiArea.Finance;
            // Both inputs start with a zero-size rectangle because wizard step 2 sets their real
            // bounds each frame before they are shown.
            _wagesInput = new TextInput(Window, new Rectangle(0, 0, 200, 40), false)
            {
                Placeholder = "Box 1 wages",
                MaxLength = 10
            };
            _federalInput = new TextInput(Window, new Rectangle(0, 0, 200, 40), false)
            {
                Placeholder = "Box 2 tax withheld",
                MaxLength = 10
            };
        }

        public override void UnloadContent()
        {
            // The inputs are created with the window in LoadContent and are released here along
            // with the theme change.
            _wagesInput.Dispose();
            _federalInput.Dispose();
            Theme.Area = UiArea.Default;
        }

        /// <summary>
        /// Finds or creates the button for an id, applies this frame's settings, checks for a
        /// click, then queues the button's drawing. It returns whether it was clicked, so callers
        /// can act in the same Update pass.
        /// </summary>
        private bool Btn(string id, string text, Rectangle r,
            ButtonStyle style = ButtonStyle.Primary, bool enabled = true)
        {
            // A new button is created only the first time an id is seen; later frames reuse it so
            // its click state carries over between frames.
            if (!_buttons.TryGetValue(id, out var b)) b = _buttons[id] = new Button(r, text);
            b.Bounds = r;
            b.Text = text;
            b.Style = style;
            b.Enabled = enabled;
            bool clicked = b.UpdateAndCheckClicked();
            _draw.Add(sb => b.Draw(sb, _font));
            return clicked;
        }

        /// <summary>
        /// Queues a string at a fixed position; the closure captures text, x, y and color now, so
        /// later changes to the caller's y do not move it.
        /// </summary>
        private void Text(string text, int x, int y, Color color)
        {
            _draw.Add(sb =>
            {
                sb.DrawString(_font, text, new Vector2(x, y), color);
                Diagnostics.LayoutAudit.Text(_font, text, x, y);
            });
        }

        private void TextRight(string text, int right, int y, Color color)
        {
            // Right-aligns by subtracting the measured width from the right edge; for example, a
            // string 90 pixels wide with right at 600 is drawn at x 510.
            Text(text, right - (int)_font.MeasureString(text).X, y, color);
        }

        /// <summary>
        /// Queues wrapped text and returns the height it takes, so callers can add it to y. For
        /// example, 3 lines with a line spacing of 20 return 3 × 24 = 72.
        /// </summary>
        private int Wrapped(string text, int x, int y, int width, Color color)
        {
            var lines = TextWrap.Lines(_font, text, width);
            _draw.Add(sb => TextWrap.Draw(sb, _font, text, x, y, width, color, 4));
            return lines.Count * (_font.LineSpacing + 4);
        }

        /// <summary>
        /// Queues a raised card background, using the sliced skin if DrawSliced reports success and
        /// a flat pixel fill in the surface color otherwise.
        /// </summary>
        private void Card(Rectangle r)
        {
            _draw.Add(sb =>
            {
                if (!UiSkin.DrawSliced(sb, "btn_small", r, Theme.SurfaceRaised))
                    sb.Draw(Pixel.Get(sb.GraphicsDevice), r, Theme.SurfaceRaised);
            });
        }
        private void Say(BankResult r) { _message = r.Message; _messageGood = r.Ok; }

        /// <summary>
        /// Accepts money typed with spaces, a leading dollar sign or thousands commas; for example,
        /// " $1,234.50" parses to 1234.50. An empty string returns false.
        /// </summary>
        private static bool TryAmount(string text, out decimal value)
        {
            return decimal.TryParse(text.Trim().TrimStart('$').Replace(",", ""),
                NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Resets all wizard state for a new return, then opens the wizard at step 0.
        /// </summary>
        private void Start(SaveModel save, bool practice, int year)
        {
            _practice = practice;
            _year = year;
            _step = 0;
            _dependent = true;
            _wizard = true;
            _message = "";
            _wagesInput.Text = "";
            _federalInput.Text = "";
            // For practice, the inputs are prefilled with year-to-date figures in the same form as
            // the source values, so step 2 matches without typing.
            if (practice)
            {
                _wagesInput.Text = save.Finance.YtdGross.ToString("0.00", CultureInfo.InvariantCulture);
                _federalInput.Text = save.Finance.YtdFederal.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gives the five W-2 box values the wizard works from: year-to-date totals for practice,
        /// or the stored W-2 for _year otherwise. If no W-2 is found for that year, all five values
        /// are zero.
        /// </summary>
        private (decimal wages, decimal federal, decimal ss, decimal medicare, decimal state) Source(FinanceState f)
        {
            if (_practice) return (f.YtdGross, f.YtdFederal, f.YtdSocialSecurity, f.YtdMedicare, f.YtdState);
            var w2 = TaxService.W2For(f, _year);
            return w2 == null ? (0, 0, 0, 0, 0) : (w2.Wages, w2.Federal, w2.SocialSecurity, w2.Medicare, w2.State);
        }

        public override void Update(GameTime gameTime)
        {
            var save = GameState.Instance.Save;
            var f = save.Finance;
            // The draw list and the input flag are reset before anything is queued, so stale
            // buttons or inputs from the previous frame never show.
            _draw.Clear();
            _showInputs = false;

            var panel = PanelBounds;
            Text("Taxes", panel.X + 30, panel.Y + 24, Theme.Text);
            Text("Educational example: a simple federal return for a single filer.", panel.X + 30, panel.Y + 24 + _font.LineSpacing + 4, Theme.TextMuted);

            // In the wizard this button cancels back to the menu; in the menu it saves to disk and
            // pops the screen.
            if (Btn("back", _wizard ? "Cancel" : "Back",
                new Rectangle(panel.Right - 30 - 130, panel.Y + 20, 130, 40), ButtonStyle.Secondary))
            {
                if (_wizard) { _wizard = false; _message = ""; }
                else { GameState.Instance.SaveToDisk(); Screens.Pop(); return; }
            }

            // The content area leaves 56 pixels at the bottom of the panel, where the message is
            // drawn at panel.Bottom - 50.
            var content = new Rectangle(panel.X + 30, panel.Y + 90, panel.Width - 60, panel.Height - 90 - 56);
            if (_wizard) Wizard(save, f, content); else Menu(save, f, content);

            if (_message.Length > 0)
                Wrapped(_message, panel.X + 30, panel.Bottom - 50, panel.Width - 60,
                    _messageGood ? Theme.Success : Theme.Warning);

            // Inputs are updated last, and only in frames where wizard step 2 laid them out and
            // set _showInputs.
            if (_showInputs) { _wagesInput.Update(); _federalInput.Update(); }
        }

        /// <summary>
        /// Lays out the menu from top to bottom, with a running y that each row advances.
        /// </summary>
        private void Menu(SaveModel save, FinanceState f, Rectangle a)
        {
            int y = a.Y;
            Text("This year so far", a.X, y, Theme.Text);
            y += _font.LineSpacing + 8;
            Text("Wages earned: " + Money.Format(f.YtdGross) +
                 "      Federal tax withheld: " + Money.Format(f.YtdFederal) +
                 "      Social Security and Medicare: " + Money.Format(f.YtdSocialSecurity + f.YtdMedicare),
                a.X + 8, y, Theme.TextMuted);
            y += _font.LineSpacing + 6;
            y += Wrapped("Every paycheck has tax taken out before you see it (your W-4 decides how much). " +
                         "After the year ends your employer sends a W-2 and you file a return: you work out the " +
                         "tax you really owe and compare it with what was withheld. Too much withheld means a refund.",
                a.X + 8, y, a.Width - 16, Theme.TextMuted) + 12;

            // A W-2 counts as due while TaxService has no return recorded for its year.
            var due = f.W2s.Where(w => TaxService.ReturnFor(f, w.Year) == null).ToList();
            foreach (var w2 in due)
            {
                var season = TaxService.SeasonOf(save, w2.Year);
                Card(new Rectangle(a.X, y, a.Width, 62));
                Text("Your year " + (w2.Year + 1) + " return is ready to file", a.X + 16, y + 8,
                    season == TaxSeason.Overdue ? Theme.Danger : Theme.Text);
                Text("W-2 wages " + Money.Format(w2.Wages) + "  -  due " +
                     GameCalendar.Label(TaxService.Deadline(w2.Year)) +
                     (season == TaxSeason.Overdue ? "  (overdue)" : ""), a.X + 16, y + 8 + _font.LineSpacing + 4,
                    Theme.TextMuted);
                // The id includes the year, so each due W-2 has its own button and click state.
                if (Btn("file" + w2.Year, "File it", new Rectangle(a.Right - 160, y + 10, 140, 42)))
                    Start(save, false, w2.Year);
                y += 70;
            }
            if (due.Count == 0)
            {
                Text("No W-2 waiting. Your W-2 arrives on the first day of the new year if you earned wages.",
                    a.X + 8, y, Theme.TextMuted);
                y += _font.LineSpacing + 14;
            }

            Card(new Rectangle(a.X, y, a.Width, 62));
            Text("Practice return (this year so far)", a.X + 16, y + 8, Theme.Text);
            Text("Learn the steps with your pay so far. Nothing is paid or refunded.", a.X + 16, y + 8 + _font.LineSpacing + 4,
                Theme.TextMuted);
            if (Btn("practice", "Practice", new Rectangle(a.Right - 160, y + 10, 140, 42), ButtonStyle.Secondary,
                f.YtdGross > 0))
                Start(save, true, f.TaxYear);
            y += 78;

            // Practice returns are left out of this list; the newest filed returns come first, and
            // at most three are shown.
            var returns = f.Returns.Where(r => !r.Practice).OrderByDescending(r => r.Year).ToList();
            if (returns.Count > 0)
            {
                Text("Returns you filed", a.X, y, Theme.Text);
                y += _font.LineSpacing + 6;
                foreach (var r in returns.Take(3))
                {
                    Text("Year " + (r.Year + 1) + ": wages " + Money.Format(r.Wages) + ", tax " + Money.Format(r.Tax) +
                         ", withheld " + Money.Format(r.Withheld), a.X + 8, y, Theme.TextMuted);
                    // A positive refund is shown first; otherwise an amount owed is shown as paid,
                    // and if neither applies the line reads "Even".
                    TextRight(r.Refund > 0 ? "Refund " + Money.Format(r.Refund) :
                              r.Owed > 0 ? "Paid " + Money.Format(r.Owed) : "Even", a.Right, y,
                        r.Refund > 0 ? Theme.Success : Theme.Text);
                    y += _font.LineSpacing + 4;
                }
            }
        }

        /// <summary>
        /// Draws the current wizard step, then the Back and Next or file buttons along the bottom
        /// of the area. The deduction, taxable income and tax are recomputed every frame from
        /// Source, so changing the dependent answer updates later steps at once.
        /// </summary>
        private void Wizard(SaveModel save, FinanceState f, Rectangle a)
        {
            var (wages, fed, ss, med, state) = Source(f);
            // The bottom 60 pixels are kept for the navigation row at a.Bottom - 48.
            var content = new Rectangle(a.X, a.Y, a.Width, a.Height - 60);
            int y = content.Y;

            Text((_practice ? "Practice return" : "Year " + (_year + 1) + " return") +
                 (_step == 0 ? "" : "   -   step " + _step + " of " + LastStep), content.X, y, Theme.TextMuted);
            y += _font.LineSpacing + 8;

            decimal deduction = TaxService.DeductionFor(wages, _dependent);
            // Taxable income is clamped at zero; for example, wages of 10000 with a deduction of
            // 12000 give 0, not -2000.
            decimal taxable = Math.Max(0, wages - deduction);
            decimal tax = Money.Round(Payroll.FederalTaxOnTaxable(taxable));

            switch (_step)
            {
                case 0:
                    Text("Before you start", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 8;
                    y += Wrapped("To file you need your W-2 from your employer (it shows what you earned and what was " +
                                 "withheld) and your Social Security number. You will fill in your wages, say whether " +
                                 "someone can claim you as a dependent, work out your deduction and your tax, and " +
                                 "compare it with what was withheld.", content.X, y, content.Width, Theme.TextMuted) + 8;
                    Wrapped("Filing is free. You file even if you owe nothing: it is the only way to get a refund.",
                        content.X, y, content.Width, Theme.TextMuted);
                    break;
                case 1:
                    Text(_practice ? "Your pay so far this year" : "Your W-2", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 8;
                    // A local helper that captures and advances the step's y, so each W-2 box
                    // takes the next row.
                    void Line(string label, decimal value)
                    {
                        Text(label, content.X + 8, y, Theme.TextMuted);
                        TextRight(Money.Format(value), content.X + 520, y, Theme.Text);
                        y += _font.LineSpacing + 6;
                    }
                    Line("Box 1: wages, tips and other pay", wages);
                    Line("Box 2: federal income tax withheld", fed);
                    Line("Box 4: Social Security tax withheld", ss);
                    Line("Box 6: Medicare tax withheld", med);
                    Line("Box 17: state income tax withheld", state);
                    y += 6;
                    Wrapped("Box 1 is what you report as income. Box 2 is tax you have already paid in advance. " +
                            "Social Security and Medicare are separate payroll taxes: they are not refunded.",
                        content.X, y, content.Width, Theme.TextMuted);
                    break;
                case 2:
                    Text("Copy the numbers from your " + (_practice ? "pay stubs" : "W-2"), content.X, y, Theme.Text);
                    y += _font.LineSpacing + 8;
                    y += Wrapped("Type box 1 and box 2 exactly as they appear. The tax agency checks them against what " +
                                 "your employer reported, so a mistake is caught.", content.X, y, content.Width,
                        Theme.TextMuted) + 10;
                    Text("Box 1: wages", content.X, y + 8, Theme.Text);
                    // The input bounds are set here every frame, because their position depends on
                    // how tall the wrapped text above is.
                    _wagesInput.Bounds = new Rectangle(content.X + 260, y, 200, 40);
                    y += 54;
                    Text("Box 2: federal tax withheld", content.X, y + 8, Theme.Text);
                    _federalInput.Bounds = new Rectangle(content.X + 260, y, 200, 40);
                    // This makes Update call the inputs' Update after the wizard returns; the
                    // inputs' drawing is queued after the labels.
                    _showInputs = true;
                    _draw.Add(sb =>
                    {
                        _wagesInput.Draw(sb, _font);
                        _federalInput.Draw(sb, _font);
                    });
                    break;
                case 3:
                    Text("Can someone claim you as a dependent?", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 8;
                    y += Wrapped("A parent can usually claim you if you live with them and they pay for more than half " +
                                 "of your support. You still file your own return. If you are claimed, your standard " +
                                 "deduction is smaller.", content.X, y, content.Width, Theme.TextMuted) + 12;
                    // The pair works as a radio choice: the selected side gets a "[x]" prefix and
                    // the primary style.
                    if (Btn("depyes", _dependent ? "[x] Yes, a parent can claim me" : "Yes, a parent can claim me",
                        new Rectangle(content.X, y, 340, 44), _dependent ? ButtonStyle.Primary : ButtonStyle.Secondary))
                        _dependent = true;
                    if (Btn("depno", !_dependent ? "[x] No, I support myself" : "No, I support myself",
                        new Rectangle(content.X + 350, y, 340, 44), !_dependent ? ButtonStyle.Primary : ButtonStyle.Secondary))
                        _dependent = false;
                    break;
                case 4:
                    Text("Your deduction and taxable income", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 8;
                    y += Wrapped(_dependent
                        ? "As a dependent your standard deduction is the larger of " + Money.Format(TaxService.DependentMinimum) +
                          " or your wages plus " + Money.Format(TaxService.DependentEarnedExtra) + ", up to " + Money.Format(TaxService.StandardDeductionSingle) + "."
                        : "Your standard deduction is " + Money.Format(TaxService.StandardDeductionSingle) + ".",
                        content.X, y, content.Width, Theme.TextMuted) + 10;
                    // The same advancing-row helper as in step 1, but its total flag changes the
                    // label and value colors for the final row.
                    void Row(string label, string value, bool total = false)
                    {
                        Text(label, content.X + 8, y, total ? Theme.Text : Theme.TextMuted);
                        TextRight(value, content.X + 520, y, total ? Theme.Success : Theme.Text);
                        y += _font.LineSpacing + 6;
                    }
                    Row("Wages", Money.Format(wages));
                    Row("Standard deduction", "-" + Money.Format(deduction));
                    Row("Taxable income", Money.Format(taxable), true);
                    y += 4;
                    Wrapped("You only pay tax on income above your deduction.", content.X, y, content.Width,
                        Theme.TextMuted);
                    break;
                case 5:
                    Text("Your tax", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 8;
                    y += Wrapped("Tax rates rise in steps, called brackets. Each rate applies only to the slice of " +
                                 "income inside its bracket.", content.X, y, content.Width, Theme.TextMuted) + 8;
                    // One row per bracket that BracketLines returns for the taxable amount, each
                    // showing the rate, the income slice and that slice's rounded tax.
                    foreach (var (rate, slice, sliceTax) in Payroll.BracketLines(taxable))
                    {
                        Text(Money.Percent(rate) + " on " + Money.Format(slice),
                            content.X + 8, y, Theme.TextMuted);
                        TextRight(Money.Format(Money.Round(sliceTax)), content.X + 520, y, Theme.Text);
                        y += _font.LineSpacing + 4;
                    }
                    // The zero case gets its own explanation, with a total of zero shown below it.
                    if (taxable <= 0)
                    {
                        Text("Nothing is taxable, so there is no federal income tax.", content.X + 8, y, Theme.Success);
                        y += _font.LineSpacing + 4;
                    }
                    y += 6;
                    Text("Total tax", content.X + 8, y, Theme.Text);
                    TextRight(Money.Format(tax), content.X + 520, y, Theme.Text);
                    break;
                default:
                    // The last step only previews the result with Compute; nothing is recorded
                    // until the file button is clicked.
                    var result = TaxService.Compute(_year, wages, fed, _dependent, _practice);
                    Text("Refund or amount owed", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 8;
                    Text("Tax you owe", content.X + 8, y, Theme.TextMuted);
                    TextRight(Money.Format(result.Tax), content.X + 520, y, Theme.Text);
                    y += _font.LineSpacing + 6;
                    Text("Tax already withheld", content.X + 8, y, Theme.TextMuted);
                    TextRight(Money.Format(result.Withheld), content.X + 520, y, Theme.Text);
                    y += _font.LineSpacing + 10;
                    // A refund is checked before an amount owed, and "owe nothing" covers the case
                    // where neither is positive.
                    if (result.Refund > 0)
                    {
                        Text("You get a refund of", content.X + 8, y, Theme.Text);
                        TextRight(Money.Format(result.Refund), content.X + 520, y, Theme.Success);
                    }
                    else if (result.Owed > 0)
                    {
                        Text("You owe", content.X + 8, y, Theme.Text);
                        TextRight(Money.Format(result.Owed), content.X + 520, y, Theme.Danger);
                    }
                    else Text("You owe nothing and are owed nothing.", content.X + 8, y, Theme.Text);
                    y += _font.LineSpacing + 12;
                    Wrapped(result.Refund > 0
                        ? "Your employer took more than you needed to pay. The refund is your own money coming back. " +
                          "Changing your W-4 would take less out of each paycheck."
                        : result.Owed > 0
                            ? "You had not paid enough in advance. Asking your employer to withhold more on your W-4 " +
                              "would avoid a bill next year."
                            : "Withholding matched your tax exactly.", content.X, y, content.Width, Theme.TextMuted);
                    break;
            }

            int buttonY = a.Bottom - 48;
            // Back is disabled on step 0, so _step never goes below zero.
            if (Btn("wback", "Back", new Rectangle(content.X, buttonY, 130, 44), ButtonStyle.Secondary, _step > 0))
            {
                _step--;
                _message = "";
            }
            if (_step < LastStep)
            {
                // Every step except 2 may advance freely. On step 2, both inputs must parse and
                // equal the source values exactly; decimal equality ignores trailing zeros, so
                // 1234.5 matches 1234.50.
                bool mayNext = _step != 2 || (TryAmount(_wagesInput.Text, out var w) &&
                                              TryAmount(_federalInput.Text, out var fe) && w == wages && fe == fed);
                if (Btn("wnext", "Next", new Rectangle(content.Right - 130, buttonY, 130, 44), ButtonStyle.Primary, mayNext))
                {
                    _step++;
                    _message = "";
                }
                // The mismatch warning appears only once something has been typed, so empty inputs
                // show no warning.
                if (_step == 2 && !mayNext && (_wagesInput.Text.Length > 0 || _federalInput.Text.Length > 0))
                    Text("Those numbers do not match your " + (_practice ? "pay stubs." : "W-2."),
                        content.X + 150, buttonY + 10, Theme.Warning);
            }
            else if (Btn("wfile", _practice ? "Finish practice" : "Sign and file",
                new Rectangle(content.Right - 230, buttonY, 230, 44), ButtonStyle.Primary))
            {
                // Practice and real returns go through different TaxService calls; only a real
                // return passes the year and the confirmed wages and withholding.
                var result = _practice
                    ? TaxService.FilePractice(save, _dependent)
                    : TaxService.File(save, _year, wages, fed, _dependent);
                Say(result);
                // On success the wizard closes to the menu, where the success message stays
                // visible, and the game is saved. On failure the wizard stays on the last step
                // with a warning.
                if (result.Ok) { _wizard = false; GameState.Instance.SaveToDisk(); }
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // The panel is drawn first, then the queued actions in the order Update added them, so
            // later items draw over earlier ones.
            GraphicsDevice.Clear(Theme.Background);
            spriteBatch.Begin();
            UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);
            foreach (var action in _draw) action(spriteBatch);
            spriteBatch.End();
        }
    }
}
