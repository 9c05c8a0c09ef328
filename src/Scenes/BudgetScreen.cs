/*
 * Runs the monthly budget screen as an immediate-mode UI. Each Update call clears the _draw list,
 * lays out the header and tabs, and then builds the active tab. Every Text, Card, Bar and Btn call
 * queues a closure. Draw later replays those closures in the same order inside one SpriteBatch
 * pass, so what is drawn always matches the last Update. Buttons are cached by string id, so each
 * Button object survives from frame to frame. The screen's state (tab, wizard step, draft plan,
 * bill page, message) lives in fields that persist between frames, while the budget, bills, cards
 * and goals themselves are read from and written to GameState.Instance.Save through the finance
 * services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Quests;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// The monthly budget: a wizard that helps a player make one (voluntary), a place to
    /// see how the plan is going, and separate tabs for bills and savings goals.
    /// </summary>
    public class BudgetScreen : GameScreen
    {
        /// <summary>
        /// Assigned in LoadContent; every text helper measures and draws with it, so nothing can be
        /// queued before content is loaded.
        /// </summary>
        private SpriteFont _font;
        /// <summary>
        /// Keyed by the id passed to Btn. Reusing the same Button each frame lets it keep whatever
        /// click state it tracks, so ids must be unique within a frame and stable across frames.
        /// </summary>
        private readonly Dictionary<string, Button> _buttons = new Dictionary<string, Button>();
        /// <summary>
        /// One status line shown at the bottom of the panel. An empty string hides it; switching
        /// tabs or wizard steps clears it.
        /// </summary>
        private string _message = "";
        /// <summary>
        /// Picks the colour of _message: true gives the success colour, false gives the warning
        /// colour.
        /// </summary>
        private bool _messageGood = true;

        /// <summary>
        /// The order here is also the order of the tab buttons, since Update lists the four values
        /// in the same sequence.
        /// </summary>
        private enum Tab { Overview, Plan, Bills, Goals }
        private Tab _tab = Tab.Overview;

        /// <summary>
        /// The plan being edited in the wizard. It is replaced by StartWizard or the "suggested
        /// amounts" button, and reaches the save only through BudgetPlanner.Save on the last step.
        /// </summary>
        private BudgetPlan _draft = new BudgetPlan();
        /// <summary>
        /// When true, goal contributions are paid from cash instead of checking. Without a checking
        /// account, cash is used no matter what this flag says.
        /// </summary>
        private bool _goalFromCash;
        /// <summary>
        /// True while the step-by-step editor is open on the Plan tab; it takes priority over the
        /// intro card and the budget summary.
        /// </summary>
        private bool _wizard;
        private int _step;                       // 0 intro, 1 income, 2 fixed bills, 3 needs, 4 wants, 5 savings, 6 review
        /// <summary>
        /// The highest value _step can take. The Next button stops here and is replaced by the Save
        /// button.
        /// </summary>
        private const int LastStep = 6;

        /// <summary>
        /// Zero-based page of the Bills tab. It is clamped every frame, because the row list can
        /// shrink after a cancel or a closed card.
        /// </summary>
        private int _billPage;
        private const int BillsPerPage = 6;

        /// <summary>
        /// Draw commands for the current frame, rebuilt from scratch by each Update and replayed by
        /// Draw.
        /// </summary>
        private readonly List<Action<SpriteBatch>> _draw = new List<Action<SpriteBatch>>();

        /// <summary>Plain words for each spending category.</summary>
        private static readonly Dictionary<string, string> Hints = new Dictionary<string, string>
        {
            ["Food"] = "Groceries and meals out. Cooking at home costs less.",
            ["Transport"] = "Bus fares and later fuel and car costs.",
            ["Health"] = "Check-ups, medicine, the gym.",
            ["School"] = "Supplies and fees.",
            ["Entertainment"] = "Movies, games, hanging out.",
            ["Shopping"] = "Clothes and things you like but do not need.",
            ["Home"] = "Furniture and decorating.",
        };

        /// <summary>
        /// Computed on each access. Update and Draw both read it, so the panel skin and the content
        /// laid out inside it use the same rectangle.
        /// </summary>
        private static Rectangle PanelBounds => Layout.Panel(1040, 640, 40, 40);

        // ------------------------------------------------------------------ loading

        public override void LoadContent()
        {
            // Loaded once per screen load; all measurements in the layout depend on this font's
            // LineSpacing and MeasureString.
            _font = Content.Load<SpriteFont>("Fonts/DebugFont");
            // Switches the theme area for as long as the screen is loaded; UnloadContent sets it
            // back to the default area.
            Theme.Area = UiArea.Finance;

            // Runs before any tab reads f.Bills, so the bill list and the Bills badge see whatever
            // entries EnsureDefaults sets up.
            BillService.EnsureDefaults(GameState.Instance.Save);

            // First visit with nothing set up: start on the intro instead of an empty screen.
            if (!GameState.Instance.Save.Finance.Plan.Created)
                _tab = Tab.Plan;

            // Reported on every load of the screen, with a count of 1 each time.
            QuestService.Instance.Report("budget_opened", 1);
        }

        public override void UnloadContent()
        {
            Theme.Area = UiArea.Default;
        }

        // ------------------------------------------------------------------ drawing helpers

        private bool Btn(string id, string text, Rectangle r, ButtonStyle style = ButtonStyle.Primary, bool enabled = true)
        {
            // Creates the Button only the first time an id is seen; after that the cached instance
            // is reused and updated in place.
            if (!_buttons.TryGetValue(id, out var b)) _buttons[id] = b = new Button(r, text);
            // Bounds, text, style and enabled state are reapplied on every call, so a control can
            // move or relabel from frame to frame without being recreated.
            b.Bounds = r;
            b.Text = text;
            b.Style = style;
            b.Enabled = enabled;
            // The click is checked now, during Update, but the button is only queued for drawing.
            // A caller can therefore react to the click in the same frame it is laid out.
            bool clicked = b.UpdateAndCheckClicked();
            // The closure captures b, so Draw uses the same Button instance whose state was just
            // updated.
            _draw.Add(sb => b.Draw(sb, _font));
            return clicked;
        }

        private void Text(string text, int x, int y, Color color)
        {
            _draw.Add(sb =>
            {
                // Text, position and colour are captured at queue time, so later changes to a
                // caller's y variable do not move text that was already queued.
                sb.DrawString(_font, text, new Vector2(x, y), color);
                // The same text and position are also passed to Diagnostics.LayoutAudit.Text while
                // drawing.
                Diagnostics.LayoutAudit.Text(_font, text, x, y);
            });
        }

        private void TextRight(string text, int right, int y, Color color)
        {
            // Right-aligns by measuring the text first. For example, right edge 500 and a measured
            // width of 120 put the text at x = 380.
            int w = (int)_font.MeasureString(text).X;
            Text(text, right - w, y, color);
        }

        private int Wrapped(string text, int x, int y, int width, Color color)
        {
            // Lines are computed now only to report the height; the drawing itself happens later
            // inside TextWrap.Draw.
            var lines = TextWrap.Lines(_font, text, width);
            _draw.Add(sb => TextWrap.Draw(sb, _font, text, x, y, width, color, 4));
            // Returns the height used, so callers can advance their y by it. For example, 3 lines
            // with a LineSpacing of 20 give 3 × (20 + 4) = 72. The +4 matches the line gap of 4
            // passed to TextWrap.Draw.
            return lines.Count * (_font.LineSpacing + 4);
        }

        private void Card(Rectangle r, bool highlight = false, bool danger = false)
        {
            // Danger wins over highlight; with neither flag set, the card uses the raised surface
            // colour.
            var tint = danger ? Theme.Multiply(Theme.Danger, 0.55f)
                     : highlight ? Theme.Accent : Theme.SurfaceRaised;
            _draw.Add(sb =>
            {
                // Falls back to a flat rectangle when the sliced skin cannot be drawn, which is
                // the case whenever DrawSliced returns false.
                if (!UiSkin.DrawSliced(sb, "btn_small", r, tint))
                    sb.Draw(Pixel.Get(sb.GraphicsDevice), r, tint);
            });
        }

        private void Bar(Rectangle r, float fraction, Color fill)
        {
            // Clamped before the closure captures it. Overspent categories (above 1) draw a full
            // bar, and negative values draw an empty one.
            fraction = MathHelper.Clamp(fraction, 0f, 1f);
            _draw.Add(sb =>
            {
                var px = Pixel.Get(sb.GraphicsDevice);
                // The full track is drawn first in the background colour, so an empty bar still
                // shows its size.
                sb.Draw(px, r, Theme.Background);
                // Any fraction above zero shows at least 2 px of fill. For example, width 300 and
                // fraction 0.004 give (int)1.2 = 1, which is raised to 2.
                if (fraction > 0f)
                    sb.Draw(px, new Rectangle(r.X, r.Y, Math.Max(2, (int)(r.Width * fraction)), r.Height), fill);
            });
        }

        private void Say(string message, bool good) { _message = message; _messageGood = good; }
        /// <summary>
        /// Turns a bank or service result into the status line, using its Ok flag to choose the
        /// colour.
        /// </summary>
        private void Say(BankResult r) => Say(r.Message, r.Ok);

        // ------------------------------------------------------------------ main layout

        public override void Update(GameTime gameTime)
        {
            var save = GameState.Instance.Save;
            var f = save.Finance;
            // Without this clear, every frame would append another copy of the whole screen to the
            // draw list.
            _draw.Clear();

            var panel = PanelBounds;
            Text("Budget", panel.X + 30, panel.Y + 24, Theme.Text);
            // Second header line: month name, day of month and days per month, all taken from
            // save.Days through GameCalendar.
            Text($"{GameCalendar.MonthName(GameCalendar.MonthOfYear(save.Days))}, day {GameCalendar.DayOfMonth(save.Days)} of {GameCalendar.DaysPerMonth}"
                + "   -   educational example", panel.X + 30, panel.Y + 24 + _font.LineSpacing + 4,
                Theme.TextMuted);

            // Placed 30 px in from the panel's right edge, on the header row.
            if (Btn("back", "Back", new Rectangle(panel.Right - 30 - 130, panel.Y + 20, 130, 40), ButtonStyle.Secondary))
            {
                // Persists the save before leaving, so changes made on this screen reach disk even
                // if no other save happens.
                GameState.Instance.SaveToDisk();
                Screens.Pop();
                // Returns right away so no controls are built for a screen that has already been
                // popped.
                return;
            }

            // Tabs. The labels are measured separately, so "Bills (3)" and others never
            // squeeze the text onto its neighbour.
            int tabX = panel.X + 30;
            // Each tab is as wide as its measured label plus 36 px of padding, with 8 px between
            // tabs, so a longer label pushes the later tabs to the right.
            foreach (var tab in new[] { Tab.Overview, Tab.Plan, Tab.Bills, Tab.Goals })
            {
                // Bills carries a live count of payments needing attention. Plan reads "Make a
                // budget" until a plan exists.
                string label = tab == Tab.Bills ? BillsLabel(save)
                             : tab == Tab.Plan ? (f.Plan.Created ? "My budget" : "Make a budget")
                             : tab.ToString();
                int w = (int)_font.MeasureString(label).X + 36;
                if (Btn("tab" + tab, label, new Rectangle(tabX, panel.Y + 82, w, 38),
                        tab == _tab ? ButtonStyle.Primary : ButtonStyle.Secondary))
                {
                    // The new tab takes effect in this same frame, because the switch below reads
                    // _tab after the loop.
                    _tab = tab;
                    _message = "";
                }
                tabX += w + 8;
            }

            // The area below the tabs. It leaves 136 px at the top for the header and tabs, and 56
            // px at the bottom for the status message.
            var workspace = new Rectangle(panel.X + 30, panel.Y + 136, panel.Width - 60, panel.Height - 136 - 56);

            switch (_tab)
            {
                case Tab.Overview: Overview(save, f, workspace); break;
                case Tab.Plan: PlanTab(save, f, workspace); break;
                case Tab.Bills: Bills(save, f, workspace); break;
                default: Goals(save, f, workspace); break;
            }

            // The message sits below the workspace, so a tab does not have to reserve room for it.
            if (_message.Length > 0)
                Wrapped(_message, panel.X + 30, panel.Bottom - 50, panel.Width - 60,
                    _messageGood ? Theme.Success : Theme.Warning);
        }

        // ------------------------------------------------------------------ overview tab

        /// <summary>The badge counts bills with money owed and cards whose minimum is still unpaid.</summary>
        private static string BillsLabel(SaveModel save)
        {
            // Counts two kinds of items and adds them together.
            var f = save.Finance;
            // A bill counts only if it is active, due or overdue, and still has a positive amount
            // owed. A due bill that has already been paid does not count.
            int due = f.Bills.Count(b =>
                {
                    if (!b.Active)
                        return false;
                    var st = BillService.StatusOf(b, save.Days);
                    return (st == BillStatus.Due || st == BillStatus.Overdue) && b.Owed > 0m;
                })
                + f.Cards.Count(c => !c.Closed && c.StatementBalance > 0m && c.PaidSinceStatement < c.MinimumDue);
            return due > 0 ? $"Bills ({due})" : "Bills";
        }

        private void Overview(SaveModel save, FinanceState f, Rectangle area)
        {
            // The left column takes half the area plus 40 px; the right column gets the rest, less
            // a 20 px gap.
            var left = new Rectangle(area.X, area.Y, area.Width / 2 + 40, area.Height);
            int y = area.Y;

            Text("This month so far", left.X, y, Theme.Text);
            y += _font.LineSpacing + 10;

            Text("Money in", left.X, y, Theme.TextMuted);
            TextRight(Money.Format(f.MonthIncome), left.Right - 20, y, Theme.Success);
            y += _font.LineSpacing + 8;

            // The largest single category spend, used to scale bars for categories without a
            // limit. DefaultIfEmpty handles an empty dictionary, and the floor of 1 avoids
            // dividing by zero when nothing has been spent.
            decimal biggest = Math.Max(1m, f.MonthSpend.Values.DefaultIfEmpty(0m).Max());

            foreach (string cat in SpendCategory.All)
            {
                // A category with no entry yet leaves spent at 0.
                f.MonthSpend.TryGetValue(cat, out decimal spent);
                // Without a saved plan, every limit is treated as zero.
                decimal limit = f.Plan.Created ? f.Plan.LimitOf(cat) : 0m;
                // A category counts as planned only when a plan exists and the category is one of
                // the planner's need or want categories.
                bool planned = f.Plan.Created && (Array.Exists(BudgetPlanner.NeedCategories, c => c == cat)
                                                  || Array.Exists(BudgetPlanner.WantCategories, c => c == cat));
                // Rows are skipped when the category is unplanned and has no spending. Food, Bills
                // and Entertainment are shown even at zero, so the list is never empty.
                if (!planned && spent <= 0m && cat != "Food" && cat != "Bills"
                    && cat != "Entertainment")
                    continue;

                bool over = planned && spent > limit;
                Text(cat, left.X, y, Theme.Text);
                // The bar fills the gap between the 130 px label column and the 170 px
                // right-aligned value.
                var barRect = new Rectangle(left.X + 130, y + 4, left.Width - 130 - 170, _font.LineSpacing - 8);

                // Planned rows measure spending against the limit; for example, 30 against 40
                // gives 0.75. A zero limit shows a full bar once anything is spent. Unplanned rows
                // are scaled to the biggest category; for example, 15 against 60 gives 0.25.
                float fraction = planned
                    ? (limit > 0m ? (float)(spent / limit) : (spent > 0m ? 1f : 0f))
                    : (float)(spent / biggest);

                // Over limit shows the danger colour. Otherwise need categories use the home
                // accent and all others use the warning colour.
                Bar(barRect, fraction,
                    over ? Theme.Danger : (SpendCategory.IsNeed(cat) ? Theme.AccentFor(UiArea.Home) : Theme.Warning));

                // Planned rows show "spent / limit"; unplanned rows show only the amount spent.
                string value = planned ? Money.Format(spent) + " / " + Money.Format(limit) : Money.Format(spent);
                TextRight(value, left.Right - 20, y, over ? Theme.Danger : Theme.Text);
                y += _font.LineSpacing + 8;
            }

            y += 6;
            decimal spend = Budgeting.TotalSpend(f);
            Text("Money out", left.X, y, Theme.TextMuted);
            TextRight(Money.Format(spend), left.Right - 20, y, Theme.Text);
            y += _font.LineSpacing + 8;

            decimal net = Budgeting.LeftSoFar(f);
            Text("Left over so far", left.X, y, Theme.Text);
            // Zero counts as a success; only a negative balance turns red.
            TextRight(Money.Format(net), left.Right - 20, y, net >= 0 ? Theme.Success : Theme.Danger);
            y += _font.LineSpacing + 8;

            Text("Set aside for goals", left.X, y, Theme.TextMuted);
            TextRight(Money.Format(f.MonthSaved), left.Right - 20, y, Theme.Text);

            var right = new Rectangle(left.Right + 20, area.Y, area.Right - left.Right - 20, area.Height);
            int yr = right.Y;

            Text("Needs and wants", right.X, yr, Theme.Text);
            yr += _font.LineSpacing + 10;

            yr += Wrapped("Needs (food, transport, bills, health, school): " + Money.Format(Budgeting.Needs(f)),
                right.X, yr, right.Width, Theme.TextMuted) + 2;

            yr += Wrapped("Wants (fun, shopping, home): " + Money.Format(Budgeting.Wants(f)),
                right.X, yr, right.Width, Theme.TextMuted) + 2;

            // Shown only when this month's fees are above zero.
            if (Budgeting.Fees(f) > 0m)
                yr += Wrapped("Fees: " + Money.Format(Budgeting.Fees(f)) + ". Money you did not have to spend.",
                    right.X, yr, right.Width, Theme.Warning) + 2;

            yr += 8;
            yr += Wrapped("A common guide: about 50% of income on needs, 30% on wants and 20% saved. "
                + "Leave a month with money left over and your budget is balanced.",
                right.X, yr, right.Width, Theme.TextMuted);
            yr += 10;

            // The newest entry in the summaries list; null until the first month has been
            // summarised.
            var lastMonth = f.Summaries.LastOrDefault();
            if (lastMonth != null)
            {
                Text("Last month: " + GameCalendar.MonthName(lastMonth.MonthIndex), right.X, yr, Theme.Text);
                yr += _font.LineSpacing + 8;
                Wrapped($"In {Money.Format(lastMonth.Income)}, out {Money.Format(lastMonth.TotalSpend)}, "
                    + (lastMonth.Balanced ? "balanced." : "not balanced."),
                    right.X, yr, right.Width, lastMonth.Balanced ? Theme.Success : Theme.Warning);
            }
            else
            {
                Wrapped("Your first monthly summary arrives on the last day of the month.",
                    right.X, yr, right.Width, Theme.TextMuted);
            }
        }

        // ------------------------------------------------------------------ plan tab

        private void PlanTab(SaveModel save, FinanceState f, Rectangle area)
        {
            // An open wizard takes priority; otherwise the screen shows the intro card without a
            // plan and the budget summary with one.
            if (!_wizard)
            {
                if (!f.Plan.Created) { IntroCard(save, f, area); return; }
                MyBudget(save, f, area);
                return;
            }

            Wizard(save, f, area);
        }

        private void StartWizard(SaveModel save, FinanceState f, bool fromScratch)
        {
            // Starting over, or having no plan yet, begins from the planner's suggestion.
            // Adjusting begins from Copy of the saved plan. In both cases the wizard edits only
            // _draft.
            _draft = fromScratch || !f.Plan.Created ? BudgetPlanner.Suggest(save) : f.Plan.Copy();
            // Every start or restart of the wizard begins at the introduction step.
            _step = 0;
            _wizard = true;
            _message = "";
        }

        private void IntroCard(SaveModel save, FinanceState f, Rectangle area)
        {
            int y = area.Y;
            Text("You have no budget yet", area.X, y, Theme.Text);
            y += _font.LineSpacing + 10;

            y += Wrapped("A budget is a plan for your money. Before the month starts you decide what "
                + "you expect to earn, what you must pay, how much to spend on needs and wants, and how "
                + "much to save first. Then you check yourself against it. People who budget stop running "
                + "out of money before payday.",
                area.X, y, area.Width - 40, Theme.TextMuted) + 12;

            Text("We will go through it in six short steps:", area.X, y, Theme.Text);
            y += _font.LineSpacing + 8;

            foreach (string line in new[]
            {
                "1. Work out what you earn each month",
                "2. List the bills you have to pay",
                "3. Plan your needs: food, transport, health, school",
                "4. Plan your wants: fun, shopping, the home",
                "5. Pay yourself first: choose what to save",
                "6. Check that every dollar has a job",
            })
            {
                Text(line, area.X + 12, y, Theme.TextMuted);
                y += _font.LineSpacing + 4;
            }

            // The intro button always starts from the suggested amounts.
            if (Btn("startwiz", "Make my budget", new Rectangle(area.X, y + 14, 230, 46)))
                StartWizard(save, f, true);
        }

        private void MyBudget(SaveModel save, FinanceState f, Rectangle area)
        {
            var plan = f.Plan;
            int y = area.Y;

            // A local helper that closes over y and advances it after each row, so rows stack
            // without the caller tracking y.
            void row(string label, string value, Color? colour = null)
            {
                Text(label, area.X, y, Theme.TextMuted);
                TextRight(value, area.X + 460, y, colour ?? Theme.Text);
                y += _font.LineSpacing + 6;
            }

            // MadeMonth is the month stored in the plan; this tab shows it by name only.
            Text("Your budget - made in " + GameCalendar.MonthName(plan.MadeMonth), area.X, y, Theme.Text);
            y += _font.LineSpacing + 10;

            row("Expected income", Money.Format(plan.Income), Theme.Success);
            row("Bills (fixed)", Money.Format(BudgetPlanner.FixedBills(f)));
            // Lists the need categories first, then the want categories, each as "spent of limit"
            // for the current month.
            foreach (string cat in BudgetPlanner.NeedCategories.Concat(BudgetPlanner.WantCategories))
            {
                f.MonthSpend.TryGetValue(cat, out decimal spent);
                string limit = Money.Format(spent) + " of " + Money.Format(plan.LimitOf(cat));
                // The "(over)" tag and the red colour appear only when spending is strictly above
                // the limit; spending exactly equal to the limit is not flagged.
                row(cat + (spent > plan.LimitOf(cat) ? "  (over)" : ""), limit, spent > plan.LimitOf(cat) ? Theme.Danger : null);
            }
            row("Savings", Money.Format(plan.Savings), Theme.Success);
            // Whatever BudgetPlanner.Unassigned reports for the saved plan against the current
            // finances.
            row("Unassigned", Money.Format(BudgetPlanner.Unassigned(plan, f)));

            // The second column starts 500 px in, just right of the 460 px value column used by
            // row.
            int x2 = area.X + 500, y2 = area.Y;
            Text("How you are doing", x2, y2, Theme.Text);
            y2 += _font.LineSpacing + 10;
            // An empty result means every category is within its limit; otherwise the names are
            // joined into one sentence.
            var over = BudgetPlanner.OverLimit(f);
            y2 += Wrapped(over.Count == 0 ? "You are within every limit so far this month."
                : "Over your plan so far: " + string.Join(", ", over) + ".",
                x2, y2, area.Right - x2, over.Count == 0 ? Theme.Success : Theme.Warning) + 10;
            y2 += Wrapped("Bills changed, or your income did? A budget is not set in stone: look at it "
                + "each month and adjust.", x2, y2, area.Right - x2, Theme.TextMuted) + 10;

            // Adjusting edits a copy of the current plan, while Start over begins again from the
            // planner's suggestion.
            if (Btn("editplan", "Adjust my budget", new Rectangle(x2, y2, 230, 44), ButtonStyle.Secondary))
                StartWizard(save, f, false);
            if (Btn("redoplan", "Start over", new Rectangle(x2 + 240, y2, 140, 44), ButtonStyle.Secondary))
                StartWizard(save, f, true);
        }

        private void Wizard(SaveModel save, FinanceState f, Rectangle area)
        {
            // The summary card on the right is a fixed 360 px wide, less a 24 px gap; the step
            // content gets the rest of the width.
            int cut = area.Width - 360;
            // Both columns stop 60 px short of the bottom to leave room for the navigation buttons
            // at area.Bottom - 48.
            var content = new Rectangle(area.X, area.Y, cut, area.Height - 60);
            var summary = new Rectangle(content.Right + 24, area.Y, area.Right - content.Right - 24, area.Height - 60);

            // Queued before the step content, so the running totals are shown on every step.
            SummaryCard(f, summary);

            int y = content.Y;
            // Step 0 is not counted, so the label runs "Step 1 of 6" through "Step 6 of 6".
            Text(_step == 0 ? "Introduction" : $"Step {_step} of {LastStep}", content.X, y, Theme.TextMuted);
            y += _font.LineSpacing + 6;

            switch (_step)
            {
                case 0:
                    Text("What is a budget?", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 10;
                    y += Wrapped("A budget gives every dollar a job. You will pick a number for each part of your life, and the numbers have to add up to no more than you earn.",
                        content.X, y, content.Width, Theme.TextMuted) + 10;
                    y += Wrapped("The amounts we suggest follow a popular guide: 50% needs, 30% wants, 20% savings. They are only a start. Change them to fit you.",
                        content.X, y, content.Width, Theme.TextMuted) + 10;
                    if (Btn("startover", "Use the suggested amounts again", new Rectangle(content.X, y + 6, 330, 40), ButtonStyle.Secondary))
                    {
                        // Replaces the whole draft, including any limits or savings the player
                        // already changed.
                        _draft = BudgetPlanner.Suggest(save);
                        Say("Suggested amounts restored.", true);
                    }
                    break;

                case 1:
                {
                    Text("What do you earn in a month?", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 10;
                    // Income is recomputed from the save on every frame this step is shown, so it
                    // cannot be edited and always reflects the current earnings.
                    _draft.Income = BudgetPlanner.ExpectedIncome(save);
                    // The weekly allowance shown here comes from the literal 50 in this line, not
                    // from the save.
                    y += Wrapped("Your income is worked out for you from the money you actually receive: your allowance ("
                        + Money.Format(50) + " a week) plus your pay from work after tax, or last month's real income once you have a full month behind you. Get a job and it goes up by itself.",
                        content.X, y, content.Width, Theme.TextMuted) + 14;
                    Text("Expected income a month", content.X, y, Theme.Text);
                    var v = Money.Format(_draft.Income);
                    // Right-aligned against the content edge by subtracting the measured width.
                    Text(v, content.Right - (int)_font.MeasureString(v).X, y, Theme.Success);
                    break;
                }

                case 2:
                    Text("Your bills come first", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 10;
                    y += Wrapped("Bills are fixed: they are due whatever you plan. They go in the budget before anything else.",
                        content.X, y, content.Width, Theme.TextMuted) + 8;

                    // Lists only active bills; the total shown below comes from
                    // BudgetPlanner.FixedBills.
                    foreach (var bill in f.Bills.Where(b => b.Active))
                    {
                        Text(bill.Name, content.X + 12, y, Theme.Text);
                        TextRight(Money.Format(bill.Amount), content.Right - 20, y, Theme.Text);
                        y += _font.LineSpacing + 6;
                    }
                    y += 4;
                    Text("Total bills", content.X + 12, y, Theme.Text);
                    TextRight(Money.Format(BudgetPlanner.FixedBills(f)), content.Right - 20, y, Theme.Warning);
                    y += _font.LineSpacing + 12;

                    Wrapped("Tip: a streaming plan you do not use is a bill you can cancel in the Bills tab. That frees up money for what matters.",
                        content.X, y, content.Width, Theme.TextMuted);
                    break;

                case 3:
                    Text("Plan your needs", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 10;
                    y += Wrapped("Needs are what you must pay to live and get to school and work. Pick a limit for the month.",
                        content.X, y, content.Width, Theme.TextMuted) + 8;
                    // The "n" prefix keeps these button ids apart from the want steppers, whose
                    // ids start with "w".
                    foreach (string cat in BudgetPlanner.NeedCategories)
                    {
                        // The setter writes into _draft.Limits under the category name, adding the
                        // key if it is not there yet.
                        Stepper("n" + cat, cat, Hints[cat], _draft.LimitOf(cat),
                            value => _draft.Limits[cat] = value, content.X, y, content.Width, BudgetPlanner.Step);
                        // Fixed 60 px per stepper: one line for the label, one for the hint, with
                        // the 44 px buttons beside them.
                        y += 60;
                    }
                    break;

                case 4:
                    Text("Plan your wants", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 10;
                    y += Wrapped("Wants make life fun, but they are the first thing to trim when money is tight.",
                        content.X, y, content.Width, Theme.TextMuted) + 8;
                    foreach (string cat in BudgetPlanner.WantCategories)
                    {
                        Stepper("w" + cat, cat, Hints[cat], _draft.LimitOf(cat),
                            value => _draft.Limits[cat] = value, content.X, y, content.Width, BudgetPlanner.Step);
                        y += 60;
                    }
                    break;

                case 5:
                    Text("Pay yourself first", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 10;
                    y += Wrapped("Decide what you will save before you spend, not with whatever is left. A guide is 20% of income, and at least 10%.",
                        content.X, y, content.Width, Theme.TextMuted) + 10;
                    // The label shows savings as a share of income, rounded to two places. For
                    // example, 40 of 200 gives 0.20. With no income it reads "0%", which avoids
                    // dividing by zero.
                    Stepper("sav", "Savings each month", (_draft.Income > 0m ? Money.Percent(Math.Round(_draft.Savings / _draft.Income, 2)) : "0%") + " of your income",
                        _draft.Savings, value => _draft.Savings = value, content.X, y, content.Width, BudgetPlanner.Step);
                    // 70 px rather than 60, leaving extra space above the quick-set buttons.
                    y += 70;
                    if (Btn("sav10", "Save 10%", new Rectangle(content.X, y, 130, 38), ButtonStyle.Secondary))
                        _draft.Savings = Math.Round(_draft.Income * 0.10m / BudgetPlanner.Step) * BudgetPlanner.Step;
                    if (Btn("sav20", "Save 20%", new Rectangle(content.X + 140, y, 130, 38), ButtonStyle.Secondary))
                        _draft.Savings = Math.Round(_draft.Income * 0.20m / BudgetPlanner.Step) * BudgetPlanner.Step;
                    break;

                default:
                    Text("Check your budget", content.X, y, Theme.Text);
                    y += _font.LineSpacing + 10;
                    decimal fixedBills = BudgetPlanner.FixedBills(f);
                    // Sums the limits of the need categories; bills are shown separately on the
                    // "Bills" row.
                    decimal needTotal = BudgetPlanner.NeedCategories.Sum(_draft.LimitOf);
                    decimal wantTotal = BudgetPlanner.WantsTotal(_draft);
                    // Advances the review step's y by LineSpacing + 5 for each row.
                    void row(string label, decimal value, Color? colour = null)
                    {
                        Text(label, content.X + 8, y, Theme.TextMuted);
                        TextRight(Money.Format(value), content.Right - 20, y, colour ?? Theme.Text);
                        y += _font.LineSpacing + 5;
                    }
                    row("Income", _draft.Income, Theme.Success);
                    row("Bills", fixedBills);
                    row("Other needs", needTotal);
                    row("Wants", wantTotal);
                    row("Savings", _draft.Savings);
                    decimal left = BudgetPlanner.Unassigned(_draft, f);
                    // Negative means overspent and is red. Zero is fully assigned and green. Money
                    // left unassigned shows the warning colour.
                    row("Left unassigned", left, left < 0 ? Theme.Danger : (left == 0 ? Theme.Success : Theme.Warning));
                    y += 8;
                    // Each feedback line is wrapped, and y advances by its height plus 4.
                    foreach (string line in BudgetPlanner.Feedback(_draft, f))
                        y += Wrapped(line, content.X, y, content.Width, Theme.TextMuted) + 4;
                    break;
            }

            int navY = area.Bottom - 48;
            if (Btn("wizback", _step == 0 ? "Close" : "Back", new Rectangle(content.X, navY, 130, 44), ButtonStyle.Secondary))
            {
                // Back on the introduction closes the wizard but keeps _draft. Every other step
                // goes back one and clears the message.
                if (_step == 0) _wizard = false; else { _step--; _message = ""; }
            }

            // Next stops at the review step; there the right-hand button becomes Save.
            if (_step < LastStep)
            {
                if (Btn("wiznext", "Next", new Rectangle(content.Right - 130, navY, 130, 44)))
                {
                    _step++;
                    _message = "";
                }
            }
            else
            {
                // Save is shown on the review step but stays disabled until
                // BudgetPlanner.IsBalanced accepts the draft.
                bool balanced = BudgetPlanner.IsBalanced(_draft, f);
                if (Btn("wizsave", "Save my budget", new Rectangle(content.Right - 220, navY, 220, 44),
                        ButtonStyle.Primary, balanced))
                {
                    var result = BudgetPlanner.Save(save, _draft);
                    Say(result);
                    // On failure, the wizard stays open on the review step with the service's
                    // message shown; on success, it closes and the save is written to disk.
                    if (result.Ok)
                    {
                        _wizard = false;
                        GameState.Instance.SaveToDisk();
                    }
                }
            }
        }

        private void SummaryCard(FinanceState f, Rectangle r)
        {
            // The card is queued before its rows, so the text draws on top of it.
            Card(r);
            int x = r.X + 16, y = r.Y + 12;
            Text("Your plan so far", x, y, Theme.Text);
            y += _font.LineSpacing + 10;

            void row(string label, decimal value, Color? colour = null)
            {
                Text(label, x, y, Theme.TextMuted);
                TextRight(Money.Format(value), r.Right - 16, y, colour ?? Theme.Text);
                y += _font.LineSpacing + 6;
            }

            row("Income", _draft.Income, Theme.Success);
            row("Bills", BudgetPlanner.FixedBills(f));
            row("Needs", BudgetPlanner.NeedCategories.Sum(_draft.LimitOf));
            row("Wants", BudgetPlanner.WantsTotal(_draft));
            row("Savings", _draft.Savings);
            y += 4;
            decimal left = BudgetPlanner.Unassigned(_draft, f);
            // A negative remainder is shown as a positive "Over by" amount in red instead of a
            // minus sign.
            row(left < 0 ? "Over by" : "Unassigned", Math.Abs(left),
                left < 0 ? Theme.Danger : (left == 0 ? Theme.Success : Theme.Warning));

            // Skipped with zero income, because decimal division by zero throws.
            if (_draft.Income > 0m)
            {
                y += 6;
                Bar(new Rectangle(x, y, r.Width - 32, 14),
                    (float)(BudgetPlanner.Total(_draft, f) / _draft.Income),
                    left < 0 ? Theme.Danger : Theme.AccentFor(UiArea.Home));
            }
        }

        /// <summary>One adjustable row: a category, what it is for, and its amount with minus and plus buttons.</summary>
        private void Stepper(string id, string label, string hint, decimal value, Action<decimal> set,
            int x, int y, int width, decimal step)
        {
            Text(label, x + 8, y + 2, Theme.Text);
            if (hint.Length > 0)
            {
                // Keep the hint on one line so it cannot collide with the buttons beside it.
                int maxWidth = width - 300;
                string shown = hint;
                // Each pass removes four characters and adds "...", so the string shrinks by one
                // character. On later passes the old dots are cut and new ones added. The loop
                // stops at 6 characters even if the hint is still too wide.
                while (shown.Length > 6 && _font.MeasureString(shown).X > maxWidth)
                    shown = shown[..(shown.Length - 4)] + "...";
                Text(shown, x + 8, y + 2 + _font.LineSpacing, Theme.TextMuted);
            }

            // Minus never goes below zero; plus has no cap.
            const int btnW = 52, btnH = 44, gap = 6;
            // Laid out right to left: plus at the far right, a 124 px value box 130 px to its
            // left, then minus with a 6 px gap.
            var plus = new Rectangle(x + width - btnW - 4, y, btnW, btnH);
            var shown2 = new Rectangle(plus.X - 130, y, 124, btnH);
            var minus = new Rectangle(shown2.X - (btnW + gap), y, btnW, btnH);

            if (Btn(id + "m", "-", minus, ButtonStyle.Secondary))
                set(Math.Max(0m, value - step));

            TextRight(Money.Format(value), shown2.Right - 8, y + 10, Theme.Text);

            // Each press adds exactly one step.
            if (Btn(id + "p", "+", plus, ButtonStyle.Secondary)) set(value + step);
        }

        // ------------------------------------------------------------------ bills tab

        private void Bills(SaveModel save, FinanceState f, Rectangle area)
        {
            // Card payment is offered when debit is the preferred method or the checking account
            // has a debit card.
            bool hasCard = (Payments.PreferredMethod(save) == PayMethod.Debit)
                || (f.Checking != null && f.Checking.HasDebitCard);

            // Cards sit in the same list as recurring bills, and the tab pages.
            var rows = new List<object>();
            // Optional bills are kept even when inactive, so cancelled optional bills still
            // appear, without buttons. Open cards follow the bills.
            rows.AddRange(f.Bills.Where(b => b.Active || b.Optional));
            rows.AddRange(f.Cards.Where(c => !c.Closed));

            // Ceiling division with at least one page. For example, 13 rows give (13 + 5) / 6 = 3
            // pages, and 0 rows give 1.
            int pages = Math.Max(1, (rows.Count + BillsPerPage - 1) / BillsPerPage);
            // Keeps the page in range after the list shrinks. For example, with page 2 and only 6
            // rows left, it falls back to page 0.
            _billPage = Math.Clamp(_billPage, 0, pages - 1);

            int y = area.Y;
            foreach (var row in rows.Skip(_billPage * BillsPerPage).Take(BillsPerPage))
            {
                var rect = new Rectangle(area.X, y, area.Width, 58);
                // Anything that is not a bill was added from f.Cards, so the cast holds for every
                // row built above.
                if (row is RecurringBill bill) BillRow(save, f, rect, bill, hasCard);
                else CardRow(save, f, rect, (CreditCard)row);
                y += 64;
            }

            // Reserves room for two wrapped lines of the note at the bottom of the workspace.
            int note = area.Bottom - 8 - 2 * (_font.LineSpacing + 4);

            if (pages > 1)
            {
                // The paging controls sit 48 px above the workspace, in the tab row at the right.
                // Previous is disabled on the first page and Next on the last.
                if (Btn("bprev", "Previous", new Rectangle(area.Right - 240 - 8, area.Y - 48, 120, 34), ButtonStyle.Secondary, _billPage > 0))
                    _billPage--;
                if (Btn("bnext", "Next", new Rectangle(area.Right - 120, area.Y - 48, 120, 34), ButtonStyle.Secondary, _billPage < pages - 1))
                    _billPage++;
                TextRight($"Page {_billPage + 1} of {pages}", area.Right - 240 - 20, area.Y - 42, Theme.TextMuted);
            }

            Wrapped("Bills fall due once a month. Pay up to a week early. Miss the date by 3 days and a "
                + "late fee is added, and your mood drops. Autopay needs money in checking.",
                area.X, note, area.Width, Theme.TextMuted);
        }

        /// <summary>The due date alone, without the amount: the row already shows that.</summary>
        private static string ShortDue(RecurringBill bill, int day)
        {
            // Keeps only the text before the first " (", if it is found after the start. For
            // example, "Due in 3 days (40)" becomes "Due in 3 days"; text without it is returned
            // whole.
            string full = BillService.DueText(bill, day);
            int cut = full.IndexOf(" (", StringComparison.Ordinal);
            return cut > 0 ? full[..cut] : full;
        }

        /// <summary>
        /// Two lines: the name, then the amount and due date, with the payment buttons
        /// on the right.
        /// </summary>
        private void BillRow(SaveModel save, FinanceState f, Rectangle row, RecurringBill bill, bool hasCard)
        {
            var status = BillService.StatusOf(bill, save.Days);
            // Only an overdue bill gets the danger card.
            Card(row, false, status == BillStatus.Overdue);

            Text(bill.Name, row.X + 16, row.Y + 6, bill.Active ? Theme.Text : Theme.TextMuted);

            // An active bill shows what BillService.AmountToPay reports, and an inactive one its
            // regular amount.
            decimal dueNow = bill.Active ? BillService.AmountToPay(bill) : bill.Amount;
            // A yearly interval wins over the one-time flag; anything else is described as
            // monthly.
            string cadence = bill.IntervalDays >= GameCalendar.DaysPerYear ? "a year" : bill.OneTime ? "once" : "a month";
            // "You owe" is used only when the amount owed is above the regular amount; otherwise
            // the amount is shown with its cadence.
            string owed = bill.Active && bill.Owed > bill.Amount ? "You owe " + Money.Format(dueNow)
                                                                : Money.Format(dueNow) + " " + cadence;

            Text(owed + "  -  " + ShortDue(bill, save.Days), row.X + 16, row.Y + 6 + _font.LineSpacing + 2,
                status == BillStatus.Overdue ? Theme.Danger : Theme.TextMuted);

            // Inactive bills, which here are cancelled optional ones, show their text but no
            // controls.
            if (!bill.Active)
                return;

            int rightEdge = row.Right - 10;

            // Only optional bills can be cancelled; their Cancel button takes the rightmost 90 px.
            if (bill.Optional)
            {
                rightEdge -= 90;
                if (Btn("cx" + bill.Id, "Cancel", new Rectangle(rightEdge, row.Y + 7, 90, 44), ButtonStyle.Danger))
                    Say(BillService.Cancel(save, bill));
                rightEdge -= 6;
            }

            // One complete line of payment controls, right-aligned, touching nothing else.
            const int btnW = 134;
            // The buttons are placed right to left by subtracting each width and gap from
            // rightEdge, so the controls never overlap.
            rightEdge -= btnW;
            if (Btn("ap" + bill.Id, bill.Autopay ? "Autopay: on" : "Autopay: off",
                    new Rectangle(rightEdge, row.Y + 7, btnW, 44),
                    bill.Autopay ? ButtonStyle.Primary : ButtonStyle.Secondary, f.Checking != null))
            {
                BillService.SetAutopay(bill, !bill.Autopay);
                // Reads bill.Autopay after the toggle, so the message describes the new setting.
                Say(bill.Autopay ? "Autopay on: the bill is paid from checking on its due date, if the money is there."
                                 : "Autopay off: pay it yourself before the due date.", true);
            }

            // Both pay buttons share this check, which uses the current day from the save.
            bool payable = BillService.CanPay(bill, save.Days);
            rightEdge -= 126;
            if (Btn("pc" + bill.Id, "Pay cash", new Rectangle(rightEdge, row.Y + 7, 120, 44),
                    ButtonStyle.Secondary, payable))
                Say(BillService.Pay(save, bill, PayMethod.Cash));

            rightEdge -= 132;
            // Without a card, Btn is never called, so the button is neither drawn nor clickable.
            // Its space is still subtracted from rightEdge.
            if (hasCard && Btn("pd" + bill.Id, "Pay by card", new Rectangle(rightEdge, row.Y + 7, 126, 44),
                               ButtonStyle.Primary, payable))
                Say(BillService.Pay(save, bill, PayMethod.Debit));
        }

        /// <summary>
        /// A credit card sits in the same list as a bill, so it can be paid from there:
        /// either the minimum or what is left of the statement.
        /// </summary>
        private void CardRow(SaveModel save, FinanceState f, Rectangle row, CreditCard card)
        {
            // What is left to pay, floored at zero. For example, a minimum of 25 with 10 paid
            // leaves 15, and a statement of 200 with 10 paid leaves 190.
            decimal minDue = Math.Max(0m, card.MinimumDue - card.PaidSinceStatement);
            decimal stmtDue = Math.Max(0m, card.StatementBalance - card.PaidSinceStatement);
            // A card with a past-due day or in collections gets the danger card and red status
            // text.
            bool bad = card.PastDueDay >= 0 || card.InCollections;

            Card(row, false, bad);
            Text(card.Name + " (credit card)", row.X + 16, row.Y + 6, Theme.Text);

            string status;
            // No due day or no statement balance means nothing is due; the row shows only the
            // total balance owed.
            if (card.DueDay < 0 || card.StatementBalance <= 0m)
                status = "No payment due  -  you owe " + Money.Format(card.Balance);
            else if (minDue > 0m)
                status = "Minimum " + Money.Format(minDue) + " due " + GameCalendar.Label(card.DueDay);
            else
                status = "Minimum paid  -  " + Money.Format(stmtDue) + " of the statement left";

            Text(status, row.X + 16, row.Y + 6 + _font.LineSpacing + 2,
                bad ? Theme.Danger : (minDue > 0m ? Theme.Warning : Theme.TextMuted));

            bool hasChecking = f.Checking != null;
            const int btnW = 132, gap = 6;
            int rightEdge = row.Right - 10;

            // Two fixed-width buttons on one line.
            int statementX = rightEdge - btnW;
            int minimumX = statementX - btnW - gap;

            if (Btn("cm" + card.Id, "Pay minimum", new Rectangle(minimumX, row.Y + 7, btnW, 44), ButtonStyle.Secondary,
                    minDue > 0m && card.Balance > 0m))
                Say(CreditService.Pay(save, card, Math.Min(card.Balance, minDue), !hasChecking));

            if (Btn("cs" + card.Id, "Pay statement", new Rectangle(statementX, row.Y + 7, btnW, 44), ButtonStyle.Primary,
                    stmtDue > 0m && card.Balance > 0m))
                Say(CreditService.Pay(save, card, Math.Min(card.Balance, stmtDue), !hasChecking));
        }

        // ------------------------------------------------------------------ goals tab

        private void Goals(SaveModel save, FinanceState f, Rectangle area)
        {
            int y = area.Y;
            // Without a savings account, only the explanation is shown.
            if (f.Savings == null)
            {
                Wrapped("Goals are kept inside your savings account. Open one at the bank, then come back "
                    + "to set aside money for an emergency fund, a car or college.", area.X, y, area.Width, Theme.TextMuted);
                return;
            }

            Text("Free to spend in savings: " + Money.Format(GoalService.Free(f)) + "      Source for contributions:",
                area.X, y, Theme.TextMuted);
            // Measures the same label text again to place the source button right after it.
            int x = area.X + (int)_font.MeasureString("Free to spend in savings: " + Money.Format(GoalService.Free(f)) + "      Source for contributions:").X + 12;
            // Shows "Cash" when cash was chosen or no checking account exists; the button is
            // disabled without checking.
            if (Btn("src", _goalFromCash || f.Checking == null ? "Cash" : "Checking",
                    new Rectangle(x, y - 6, 120, 36), ButtonStyle.Secondary, f.Checking != null))
                _goalFromCash = !_goalFromCash;
            y += 40;

            foreach (var goal in f.Goals)
            {
                var rect = new Rectangle(area.X, y, area.Width, 84);
                // A reached goal gets the highlighted card.
                Card(rect, goal.Reached);
                Text(goal.Name + (goal.Reached ? "  -  reached!" : ""), rect.X + 16, rect.Y + 8, Theme.Text);
                TextRight(Money.Format(goal.Saved) + " of " + Money.Format(goal.Target), rect.X + 380, rect.Y + 8, Theme.TextMuted);

                // Guards a zero target, which would otherwise divide by zero; Bar clamps anything
                // above 1.
                Bar(new Rectangle(rect.X + 16, rect.Y + 8 + _font.LineSpacing + 8, 364, 12),
                    goal.Target > 0m ? (float)(goal.Saved / goal.Target) : 0f,
                    goal.Reached ? Theme.Success : Theme.AccentFor(UiArea.Home));

                Text(goal.AutoPerPayday > 0 ? "Auto-save " + Money.Format(goal.AutoPerPayday) + " every payday" : "No auto-save",
                    rect.X + 16, rect.Y + 8 + 2 * _font.LineSpacing + 14, Theme.TextMuted);

                int bx = rect.X + 410;
                // Goals that are already reached get no contribution or auto-save buttons, only
                // the close button.
                if (!goal.Reached)
                {
                    foreach (int add in new[] { 10, 25, 50 })
                    {
                        if (Btn("g" + add + goal.Id, "+$" + add, new Rectangle(bx, rect.Y + 8, 70, 36)))
                            Say(GoalService.Contribute(save, goal, add, _goalFromCash || f.Checking == null));
                        bx += 76;
                    }
                    if (Btn("au" + goal.Id, "Auto", new Rectangle(bx + 6, rect.Y + 8, 80, 36), ButtonStyle.Secondary))
                    {
                        // Cycles 0 → 5 → 10 → 20 → 0. Any other stored amount goes back to 0.
                        decimal next = goal.AutoPerPayday == 0 ? 5 : goal.AutoPerPayday == 5 ? 10 : goal.AutoPerPayday == 10 ? 20 : 0;
                        GoalService.SetAuto(goal, next);
                        Say(next > 0 ? "Auto-save: " + Money.Format(next) + " moves from checking to savings every payday." : "Auto-save is off.", true);
                    }
                }

                // The same GoalService.Close call is used for both labels.
                if (Btn("cl" + goal.Id, goal.Reached ? "Use the money" : "Close",
                        new Rectangle(rect.Right - 150, rect.Y + 44, 138, 34), ButtonStyle.Danger))
                    Say(GoalService.Close(save, goal));

                // Each goal takes 84 px plus an 8 px gap.
                y += 92;
            }

            // Presets whose id is already used by an existing goal are left out.
            var available = GoalService.Presets.Where(pr => f.Goals.All(g => g.Id != pr.Id)).ToList();
            if (available.Count > 0)
            {
                Text("Start a goal:", area.X, y + 6, Theme.Text);
                int px = area.X + 130;
                // Buttons are laid left to right at their measured width plus 32 px, with 8 px
                // between them, without wrapping.
                foreach (var pr in available)
                {
                    string label = pr.Name + " (" + Money.Format(pr.Target) + ")";
                    int width = (int)_font.MeasureString(label).X + 32;
                    if (Btn("add" + pr.Id, label, new Rectangle(px, y, width, 40), ButtonStyle.Secondary))
                        Say(GoalService.Add(save, pr));
                    px += width + 8;
                }
            }
        }

        // ------------------------------------------------------------------ render

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Clears to the theme background, then draws the panel, then replays everything the
            // last Update queued, all in one Begin/End pair.
            GraphicsDevice.Clear(Theme.Background);
            spriteBatch.Begin();
            UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);
            // Replays the closures in queue order, so later commands draw over earlier ones.
            foreach (var d in _draw) d(spriteBatch);
            spriteBatch.End();
        }
    }
}
