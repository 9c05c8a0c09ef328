/*
 * Draws the review-mode activities and quizzes one frame at a time in immediate mode, and each
 * public frame method returns whether its activity has ended so the caller can move on. Every
 * method reads its state from a run or game object, lays out controls from the top of the given
 * area down to a button row at its bottom, and calls that object's methods (Place, Pick, Check,
 * Choose, Lock, Submit, Flip, Answer, Next) on the frame a button fires. Three pieces of state
 * outlive a frame: the shared text input and the session it was last loaded from, the estimate
 * slider and the question index it belongs to, and the memory game's mismatch countdown.
 * BattleFrame draws its questions through QuizFrame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelneLia.Core.School;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.School;

/// <summary>
/// Practical-activity and quiz rendering for the review learning mode: the card sort,
/// build-it, memory game, scenario challenge, estimation and boss battle. Builds on the same
/// immediate-mode UI as the lesson screens; the screen reports an activity finished when its
/// run says so.
/// </summary>
public abstract class QuizScreenBase : ImmediateScreen
{
    // Shared free-form text input, used by the short-answer / number questions.
    private TextInput? _input;
    /// <summary>
    /// The session whose text was last loaded into the shared input; Input compares it by
    /// reference, so a new question reloads the text and the same question keeps what was typed.
    /// </summary>
    private QuestionSession? _inputFor;

    // Fraction slider for the number-line estimate.
    private WelneLia.Core.UI.Slider? _estimateSlider;
    /// <summary>
    /// Starts at -1 so that, together with the null check, the first estimate question builds a
    /// slider.
    /// </summary>
    private int _estimateIndex = -1;

    // How long a wrong memory pair stays visible before flipping back.
    private double _mismatchTimer;

    /// <summary>Draws an activity. Returns true once the activity is finished.</summary>
    protected bool PracticalFrame(ActivityRun run, Rectangle area)
    {
        // A finished run draws nothing and reports true straight away.
        if (run.Finished) return true;
        int x = area.X, w = area.Width, y = area.Y;

        Text(run.Title, x, y, Theme.Accent);
        // Index is zero-based: Index 2 with Count 5 shows "3 of 5".
        TextRight($"{run.Index + 1} of {run.Count}", area.Right, y, Theme.TextMuted);
        y += Font.LineSpacing + 6;
        // Wrapped returns the height it used, so y moves below a prompt of any line count.
        y += Wrapped(run.Prompt, x, y, w, Theme.TextMuted) + 10;

        // The body is the space left under the header, and each activity anchors its bottom row to
        // body.Bottom.
        var body = new Rectangle(x, y, w, area.Bottom - y);
        // A run type with no case here gets only the header drawn.
        switch (run)
        {
            case SortRun sort: SortUi(sort, body); break;
            case BuildRun build: BuildUi(build, body); break;
            case ScenarioRun scenario: ScenarioUi(scenario, body); break;
            case EstimateRun estimate: EstimateUi(estimate, body); break;
        }
        // Read again after the activity UI, so a Next call on the last item this frame is reported
        // in the same frame.
        return run.Finished;
    }

    /// <summary>
    /// The label reads "Finish" on the last item; the caller advances the run only on the frame
    /// this returns true.
    /// </summary>
    private bool NextButton(ActivityRun run, Rectangle body) =>
        Btn("pnext", run.Index == run.Count - 1 ? "Finish" : "Next",
            new Rectangle(body.Right - 180, body.Bottom - 48, 180, 48), ButtonStyle.Primary);

    private void SortUi(SortRun run, Rectangle body)
    {
        int x = body.X, y = body.Y;
        SortItemDef item = run.Current;

        Text("Where does this go?", x, y, Theme.TextMuted);
        y += Font.LineSpacing + 6;
        int cardW = Math.Min(body.Width, 820);
        var card = new Rectangle(x, y, cardW, 54);
        Card(card, run.Resolved);
        Text(item.Text, card.X + 16, card.Y + (card.Height - Font.LineSpacing) / 2, Theme.Text);
        y += 66;

        // Group targets side by side, each showing what has been placed into it.
        int groups = run.Def.Groups.Count;
        int gap = 12;
        // The width is split evenly after the gaps: a 800 px body with 3 groups gives (800 - 24) /
        // 3 = 258 px per group.
        int gw = (body.Width - (groups - 1) * gap) / groups;
        for (int i = 0; i < groups; i++)
        {
            int gx = x + i * (gw + gap);
            // Group buttons are disabled once the item is resolved, so no further placements reach
            // Place.
            if (Btn("pg" + i, run.Def.Groups[i], new Rectangle(gx, y, gw, 46),
                    run.Resolved ? ButtonStyle.Secondary : ButtonStyle.Primary, !run.Resolved))
                run.Place(i);

            int py = y + 54;
            // The list of placed items runs from under the button to 60 px above the body bottom,
            // leaving room for feedback and Next, and is clamped at zero.
            int ph = Math.Max(0, body.Bottom - 60 - py);
            // The box is drawn only when it can hold at least one line plus padding.
            if (ph >= Font.LineSpacing + 12)
            {
                Card(new Rectangle(gx, py, gw, ph), false);
                int ty = py + 8;
                foreach (string placed in run.PlacedIn(i))
                {
                    // Items that would cross 4 px from the box bottom are not drawn, so long lists
                    // are cut off.
                    if (ty + Font.LineSpacing > py + ph - 4) break;
                    Text(placed, gx + 10, ty, Theme.Text);
                    ty += Font.LineSpacing + 2;
                }
            }
        }

        // The wrong-answer message takes precedence over the success message.
        if (run.LastWrong) Text("Not quite. Try another group.", x, body.Bottom - 40, Theme.Warning);
        else if (run.Resolved) Text("Yes!", x, body.Bottom - 40, Theme.Success);
        if (run.Resolved && NextButton(run, body)) run.Next();
    }

    /// <summary>Lays out token tiles wrapped to the available width.</summary>
    private List<Rectangle> LayoutTiles(IReadOnlyList<string> texts, int x, int y, int w, int h, int gap,
        out int bottom)
    {
        var rects = new List<Rectangle>();
        int cx = x, cy = y;
        foreach (string t in texts)
        {
            // Each tile is its text width plus 32 px of padding, and at least 64 px wide.
            int tw = Math.Max(64, (int)Font.MeasureString(t).X + 32);
            // A tile wraps to a new row only when it would overflow and is not already at the row
            // start, so a tile wider than w sits alone on its row instead of wrapping forever.
            if (cx + tw > x + w && cx > x) { cx = x; cy += h + gap; }
            rects.Add(new Rectangle(cx, cy, tw, h));
            cx += tw + gap;
        }
        // The bottom edge of the last row; with no texts it is y + h.
        bottom = cy + h;
        return rects;
    }

    private void BuildUi(BuildRun run, Rectangle body)
    {
        int x = body.X, y = body.Y;
        BuildRoundDef round = run.Current;

        if (round.Prompt.Length > 0)
            y += Wrapped(round.Prompt, x, y, body.Width, Theme.Text) + 8;

        // "Your answer" row with the chosen tokens laid out across it.
        Text("Your answer:", x, y, Theme.TextMuted);
        y += Font.LineSpacing + 4;
        // Selected holds pool indices in pick order, so the answer row shows the pieces in the
        // order they were chosen.
        var picked = run.Selected.Select(i => run.Pool[i]).ToList();
        List<Rectangle> answerRects = LayoutTiles(picked, x + 10, y + 8, body.Width - 20, 44, 8, out int answerBottom);
        // At least 60 px high, so an empty answer still shows a box; one row of tiles gives 8 + 44
        // + 8 = 60.
        var answerBox = new Rectangle(x, y, body.Width, Math.Max(60, answerBottom - y + 8));
        Card(answerBox, run.Resolved && !run.GaveUp);
        for (int i = 0; i < answerRects.Count; i++)
            if (Btn("pa" + i, picked[i], answerRects[i], ButtonStyle.Primary, !run.Resolved)) run.Unpick(i);

        y = answerBox.Bottom + 12;
        Text("Pieces:", x, y, Theme.TextMuted);
        y += Font.LineSpacing + 4;
        // The whole pool is laid out, picked pieces included, so unpicked tiles keep their places
        // and picked ones leave gaps.
        List<Rectangle> poolRects = LayoutTiles(run.Pool, x, y, body.Width, 44, 8, out _);
        for (int i = 0; i < poolRects.Count; i++)
        {
            if (run.Selected.Contains(i)) continue;
            if (Btn("pp" + i, run.Pool[i], poolRects[i], ButtonStyle.Secondary, !run.Resolved)) run.Pick(i);
        }

        int row = body.Bottom - 48;
        if (!run.Resolved)
        {
            // Check and Clear are enabled only while at least one piece is picked.
            if (Btn("pcheck", "Check", new Rectangle(body.X, row, 170, 48), ButtonStyle.Primary,
                    run.Selected.Count > 0)) run.Check();
            if (Btn("pclear", "Clear", new Rectangle(body.X + 182, row, 140, 48), ButtonStyle.Secondary,
                    run.Selected.Count > 0)) run.Clear();
            if (run.LastWrong)
                Text($"Not quite. {BuildRun.MaxAttempts - run.Attempts} {(BuildRun.MaxAttempts - run.Attempts == 1 ? "try" : "tries")} left.",
                    body.X + 340, row + 12, Theme.Warning);
        }
        else
        {
            // Resolved: explain the outcome where the controls were.
            string outcome = run.GaveUp ? "The answer: " + run.Answer
                : run.Attempts == 1 ? "Correct, first try!" : "Correct!";
            // The width is reduced by 200 px to keep the text clear of the Next button on the
            // right.
            Wrapped(outcome, body.X, row - 4, body.Width - 200, run.GaveUp ? Theme.Warning : Theme.Success);
            if (NextButton(run, body)) run.Next();
        }
    }

    private void ScenarioUi(ScenarioRun run, Rectangle body)
    {
        int x = body.X, y = body.Y;
        ScenarioStepDef step = run.Current;

        y += Wrapped(step.Text, x, y, body.Width, Theme.Text) + 10;
        // Any option scoring the highest points counts as a best answer, so tied options are all
        // treated as right.
        int best = step.Options.Max(o => o.Points);

        int cardW = Math.Min(body.Width, 820);
        for (int i = 0; i < step.Options.Count; i++)
        {
            ScenarioOptionDef opt = step.Options[i];
            // After a choice, only the chosen option is coloured: Primary when it scored best,
            // Danger otherwise; the best option is not revealed.
            ButtonStyle style = run.Resolved
                ? (i == run.Chosen ? (opt.Points >= best ? ButtonStyle.Primary : ButtonStyle.Danger) : ButtonStyle.Secondary)
                : ButtonStyle.Secondary;
            if (Btn("ps" + i, opt.Text, new Rectangle(x, y + i * 54, cardW, 46), style, !run.Resolved))
                run.Choose(i);
        }
        y += step.Options.Count * 54 + 6;

        if (run.Resolved)
        {
            ScenarioOptionDef chosen = step.Options[run.Chosen];
            Wrapped(chosen.Feedback, x, y, body.Width - 200,
                chosen.Points >= best ? Theme.Success : Theme.Warning);
            if (NextButton(run, body)) run.Next();
        }

        // The running score is shown whether or not the step is resolved.
        TextRight($"Score {run.Points} of {run.BestPoints}", body.Right, body.Bottom - 40, Theme.TextMuted);
    }

    private void EstimateUi(EstimateRun run, Rectangle body)
    {
        int x = body.X, y = body.Y;
        EstimateDef q = run.Current;

        // A fresh slider for each new question.
        if (_estimateSlider == null || _estimateIndex != run.Index)
        {
            _estimateSlider = new WelneLia.Core.UI.Slider(Rectangle.Empty, (float)run.Fraction);
            _estimateIndex = run.Index;
        }

        y += Wrapped(q.Prompt, x, y, body.Width, Theme.Text) + 14;

        int w = Math.Min(body.Width - 40, 760);
        var slider = _estimateSlider!;
        // Bounds are set each frame because the slider's y depends on the height of the wrapped
        // prompt.
        slider.Bounds = new Rectangle(x + 20, y + 44, w, 26);
        if (!run.Resolved)
        {
            // The slider takes input only until the estimate is locked, and its value is copied
            // into the run before the estimate label is drawn.
            slider.Update(out _);
            run.Fraction = slider.Value;
        }

        Text("Your estimate: " + WithUnit(run.Value, q.Unit), x, y, Theme.Accent);
        // The slider is drawn through AddDraw.
        AddDraw(sb => slider.Draw(sb));
        Text(WithUnit(q.Min, q.Unit), x + 20, y + 78, Theme.TextMuted);
        TextRight(WithUnit(q.Max, q.Unit), x + 20 + w, y + 78, Theme.TextMuted);
        y += 116;

        int row = body.Bottom - 48;
        if (!run.Resolved)
        {
            if (Btn("plock", "Lock in my estimate", new Rectangle(x, row, 280, 48), ButtonStyle.Primary))
            { run.Lock(); return; }
        }
        else
        {
            double score = run.LastScore;
            // Score bands: 0.75 gives "Very close." in the success colour, 0.5 gives "Not far
            // off." in the warning colour; the colour switches at the same 0.7 as the wording.
            string verdict = score >= 1 ? "Spot on!" : score >= 0.7 ? "Very close." : score >= 0.4 ? "Not far off." : "A long way off.";
            string msg = $"{verdict} The answer is about {WithUnit(q.Answer, q.Unit)}. {q.Explain}";
            Wrapped(msg, x, y, body.Width - 200, score >= 0.7 ? Theme.Success : Theme.Warning);
            if (NextButton(run, body)) run.Next();
        }
    }

    /// <summary>Formats a value with its unit.</summary>
    private static string WithUnit(double v, string unit)
    {
        string num = FormatNumber(v);
        // "$" goes before the number and "%" right after it; any other unit follows a space, so 12
        // with "kg" gives "12 kg" and 5 with "$" gives "$5".
        return unit switch { "" => num, "$" => "$" + num, "%" => num + "%", _ => num + " " + unit };
    }

    /// <summary>
    /// Values within 1e-9 of a whole number print without decimals, so 3.0000000001 gives "3";
    /// others get at most one decimal with a dot in any locale, so 2.46 gives "2.5".
    /// </summary>
    private static string FormatNumber(double v) =>
        Math.Abs(v - Math.Round(v)) < 1e-9
            ? ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
            : v.ToString("0.#", CultureInfo.InvariantCulture);

    public override void UnloadContent()
    {
        // The shared input is disposed and cleared, so the next Input call builds a new one.
        _input?.Dispose();
        _input = null;
        base.UnloadContent();
    }

    /// <summary>
    /// Draws the current question and returns the finished flag. showCount shows the
    /// "Question x of y" line; guided drills turn it off.
    /// </summary>
    protected bool QuizFrame(QuizRun run, Rectangle area, string? finishLabel = null,
        bool showCount = true)
    {
        QuestionSession? s = run.Current;
        // A null current question means the quiz is over.
        if (s == null) return true;          // finished (caller stopped redrawing)
        SchoolQuestion q = s.Q;
        int x = area.X, w = area.Width, y = area.Y;

        if (showCount)
        {
            Text($"Question {run.Index + 1} of {run.Questions.Count}", x, y, Theme.TextMuted);
            y += Font.LineSpacing + 6;
        }
        y += Wrapped(q.Prompt, x, y, w, Theme.Text) + 8;

        // The y of the bottom button row; order and match lists size themselves to stop above it.
        int feedbackReserve = area.Bottom - 54;   // bottom row for the submit/next button

        // A question type with no case here shows only its prompt and the bottom button.
        switch (q.Type)
        {
            case "choice":
                ChoiceUi(s, x, y, w); break;
            case "number":
                TextUi(s, x, y, w, keypad: true); break;
            case "short":
                TextUi(s, x, y, w, keypad: false); break;
            case "order":
                OrderUi(s, x, y, w, feedbackReserve); break;
            case "match":
                MatchUi(s, x, y, w, feedbackReserve); break;
        }

        if (s.Submitted)
        {
            int streak = run.Streak;   // already includes this answer
            // The streak is mentioned only from 3 in a row upward.
            string line = (s.Correct
                    ? (streak >= 3 ? $"Correct! Streak of {streak}! " : "Correct! ")
                    : "Not quite. The answer: " + s.AnswerText() + ". ")
                + q.Explain;
            // The feedback is raised by one line height per extra wrapped line, so its last line
            // sits just above the button row; it is measured and drawn at the same width.
            Wrapped(line, x, feedbackReserve - 4 - (TextWrap.Lines(Font, line, w - 200).Count - 1) * (Font.LineSpacing + 4),
                w - 200, s.Correct ? Theme.Success : Theme.Warning);
            bool last = run.Index == run.Questions.Count - 1;
            // finishLabel replaces "Finish" only on the last question.
            if (Btn("qnext", last ? (finishLabel ?? "Finish") : "Next",
                    new Rectangle(area.Right - 180, feedbackReserve, 180, 48), ButtonStyle.Primary))
            { run.Next(); return run.Finished; }
        }
        else if (Btn("qsubmit", "Check answer",
                     new Rectangle(area.Right - 220, feedbackReserve, 220, 48), ButtonStyle.Primary, s.CanSubmit))
        {
            s.Submit();
        }
        return false;
    }

    private void ChoiceUi(QuestionSession s, int x, int y, int w)
    {
        for (int i = 0; i < s.Options.Count; i++)
        {
            bool picked = s.Choice == i;
            // Before submitting, the picked option is highlighted; afterwards the correct option
            // is Primary, a wrong pick is Danger and the rest are Secondary.
            var style = !s.Submitted
                ? (picked ? ButtonStyle.Primary : ButtonStyle.Secondary)
                : i == s.CorrectIndex ? ButtonStyle.Primary
                : picked ? ButtonStyle.Danger
                : ButtonStyle.Secondary;
            if (Btn("opt" + i, s.Options[i], new Rectangle(x, y + i * 54, Math.Min(w, 760), 46), style, !s.Submitted))
                s.Choice = i;
        }
    }

    private TextInput Input(QuestionSession s)
    {
        // A single input is created lazily and serves every text question.
        _input ??= new TextInput(Window, Rectangle.Empty);
        if (!ReferenceEquals(_inputFor, s))
        {
            _inputFor = s;
            _input.Text = s.Text;
        }
        return _input;
    }

    private void TextUi(QuestionSession s, int x, int y, int w, bool keypad)
    {
        var input = Input(s);
        // Number questions get a narrower box because the keypad starts 460 px to the right.
        input.Bounds = new Rectangle(x, y, Math.Min(w, keypad ? 420 : 760), 48);
        input.Placeholder = keypad ? "Type your answer" : "Type your answer here";
        input.MaxLength = keypad ? 12 : 60;
        if (s.Submitted)
        {
            // A submitted answer loses focus so no more typing reaches it.
            input.IsFocused = false;
        }
        else
        {
            // The input updates before its text is copied, so this frame's keystrokes reach the
            // session.
            input.Update();
            input.IsFocused = true;
            s.Text = input.Text;
        }
        AddDraw(sb => input.Draw(sb, Font));

        // The keypad appears only for number questions that have not been submitted.
        if (!keypad || s.Submitted) return;

        // Calculator keypad for the maths questions.
        string[] keys = ["7", "8", "9", "4", "5", "6", "1", "2", "3", "-", "0", "."];
        int kx = x + 460, ky = y;
        for (int i = 0; i < keys.Length; i++)
        {
            // Three columns 76 px apart and four rows 56 px apart: key 10 ("0") lands in column 1
            // of row 3.
            var rect = new Rectangle(kx + (i % 3) * 76, ky + (i / 3) * 56, 68, 48);
            if (Btn("key" + i, keys[i], rect, ButtonStyle.Secondary))
            {
                // Keypad presses respect the same length limit as typing.
                if (input.Text.Length < input.MaxLength) input.Text += keys[i];
                s.Text = input.Text;
            }
        }
        if (Btn("keyback", "Delete", new Rectangle(kx + 3 * 76 + 8, ky, 120, 48), ButtonStyle.Secondary)
            && input.Text.Length > 0)
        {
            // Removes the last character.
            input.Text = input.Text[..^1];
            s.Text = input.Text;
        }
        if (Btn("keyclear", "Clear", new Rectangle(kx + 3 * 76 + 8, ky + 56, 120, 48), ButtonStyle.Secondary))
        {
            input.Text = "";
            s.Text = "";
        }
    }

    private void OrderUi(QuestionSession s, int x, int y, int w, int bottom)
    {
        Text("Use Up and Down to put them in the right order.", x, y, Theme.TextMuted);
        y += Font.LineSpacing + 8;
        int rowW = Math.Min(w, 900);
        // The free height is shared among the items and clamped to 36..54 px per row: 300 px for
        // 10 items gives 30, raised to 36.
        int rowH = Math.Min(54, Math.Max(36, (bottom - 4 - y) / Math.Max(1, s.Order.Count)));
        int cardH = rowH - 8;
        for (int i = 0; i < s.Order.Count; i++)
        {
            var card = new Rectangle(x, y + i * rowH, rowW, cardH);
            // After submitting, a card is marked correct when its item equals the item at the same
            // position in the question's Items.
            bool placed = s.Submitted && s.Order[i] == s.Q.Items[i];
            Card(card, placed);
            Text($"{i + 1}.  {s.Order[i]}", card.X + 12, card.Y + (cardH - Font.LineSpacing) / 2, Theme.Text);
            if (!s.Submitted)
            {
                // Up is disabled on the first row and Down on the last.
                if (Btn("up" + i, "Up", new Rectangle(card.Right - 170, card.Y + 2, 78, cardH - 4),
                        ButtonStyle.Secondary, i > 0)) s.Move(i, -1);
                if (Btn("dn" + i, "Down", new Rectangle(card.Right - 86, card.Y + 2, 80, cardH - 4),
                        ButtonStyle.Secondary, i < s.Order.Count - 1)) s.Move(i, 1);
            }
        }
    }

    private void MatchUi(QuestionSession s, int x, int y, int w, int bottom)
    {
        Text("Tap the answer button next to each one until it shows the right match.", x, y, Theme.TextMuted);
        y += Font.LineSpacing + 4;
        // All targets are listed so the player can see every possible match.
        y += Wrapped("Answers: " + string.Join("   |   ", s.Targets), x, y, w, Theme.Accent) + 6;

        int rowW = Math.Min(w, 900);
        for (int i = 0; i < s.Q.Pairs.Count; i++)
        {
            var card = new Rectangle(x, y + i * 54, rowW, 46);
            // A negative Assign entry means unassigned; otherwise it indexes Targets, and the row
            // is right when that target equals the pair's second text.
            bool right = s.Submitted && s.Assign[i] >= 0 && s.Targets[s.Assign[i]] == s.Q.Pairs[i][1];
            Card(card, right, s.Submitted && !right);
            Text(s.Q.Pairs[i][0], card.X + 14, card.Y + 10, Theme.Text);
            string label = s.Assign[i] >= 0 ? s.Targets[s.Assign[i]] : "Tap to choose";
            if (Btn("mt" + i, label, new Rectangle(card.Right - 330, card.Y + 3, 320, 40),
                    s.Assign[i] >= 0 ? ButtonStyle.Primary : ButtonStyle.Secondary, !s.Submitted))
                s.CycleMatch(i);
        }
    }

    /// <summary>Draws the memory game; returns true once every pair has been found.</summary>
    protected bool MemoryFrame(MemoryGame game, Rectangle area, double dt)
    {
        if (game.Mismatch)
        {
            // The countdown runs only while a mismatch is showing, and the cards are cleared once
            // it reaches zero.
            _mismatchTimer -= dt;
            if (_mismatchTimer <= 0) game.ClearMismatch();
        }

        int x = area.X, y = area.Y;
        // Matched holds one flag per card, so two flags make one pair.
        int found = game.Matched.Count(m => m) / 2;
        Text($"Turns: {game.Turns}     Pairs found: {found} of {game.Pairs}", x, y, Theme.TextMuted);
        y += Font.LineSpacing + 6;
        y += Wrapped("Turn over two cards at a time to match each term with its meaning.", x, y, area.Width, Theme.TextMuted) + 6;

        // Four columns with three 12 px gaps (36 px in all), each card at most 230 px wide.
        int cardW = Math.Min(230, (area.Width - 36) / 4);
        // Rows round up: 10 cards need 3 rows.
        int rows = (game.Cards.Count + 3) / 4;
        // Card height fits every row above a 64 px footer, capped at 86 px.
        int cardH = Math.Min(86, (area.Bottom - 64 - y - 12 * (rows - 1)) / rows);
        int gridW = 4 * cardW + 36;
        int gx0 = x + (area.Width - gridW) / 2;
        for (int i = 0; i < game.Cards.Count; i++)
        {
            int cx = gx0 + (i % 4) * (cardW + 12), cy = y + (i / 4) * (cardH + 12);
            var rect = new Rectangle(cx, cy, cardW, cardH);
            if (game.IsFaceUp(i))
            {
                bool matched = game.Matched[i];
                // The two cards of a mismatched turn are marked as wrong while they stay face up.
                Card(rect, matched, game.Mismatch && (i == game.First || i == game.Second));
                int lines = TextWrap.Lines(Font, game.Cards[i].Text, cardW - 16).Count;
                // Text is centred vertically from its wrapped line count, with at least 4 px above
                // it.
                Wrapped(game.Cards[i].Text, rect.X + 8, rect.Y + Math.Max(4, (cardH - lines * (Font.LineSpacing + 4)) / 2),
                    cardW - 16, Theme.Text);
            }
            else if (Btn("mem" + i, "?", rect, ButtonStyle.Secondary, !game.Mismatch))
            {
                // Face-down cards are disabled during a mismatch; when a flip leaves the game in a
                // mismatch, the pair stays visible for one second.
                if (game.Flip(i) && game.Mismatch) _mismatchTimer = 1.0;
            }
        }

        // The Finish button appears only after every pair is found, and it alone ends the game.
        if (!game.Done) return false;
        Wrapped($"All pairs found in {game.Turns} turns.", x, area.Bottom - 40, area.Width - 220, Theme.Success);
        return Btn("mem_done", "Finish", new Rectangle(area.Right - 180, area.Bottom - 54, 180, 48), ButtonStyle.Primary);
    }

    /// <summary>Draws the rapid fire run, one claim at a time, true or false, with its verdict;
    /// returns true once every claim is answered.</summary>
    protected bool RapidFireFrame(RapidFireRun run, Rectangle area, double dt)
    {
        RapidFireRun.Item? item = run.Current;
        if (item == null) return true;
        int x = area.X, y = area.Y;
        Text($"Claim {run.Index + 1} of {run.Items.Count}     Right: {run.CorrectCount}", x, y, Theme.TextMuted);
        y += Font.LineSpacing + 6;
        y += Wrapped(item.Text, x, y, area.Width, Theme.Text) + 12;
        // An unanswered claim has no LastCorrect; once it has one, right holds the verdict.
        if (run.LastCorrect is not { } right)
        {
            if (Btn("rf_true", "True", new Rectangle(x, y, 200, 48), ButtonStyle.Primary)) run.Answer(true);
            if (Btn("rf_false", "False", new Rectangle(x + 212, y, 200, 48), ButtonStyle.Secondary)) run.Answer(false);
            return false;
        }
        Wrapped((right ? "Correct! " : "Not quite. ") + "The answer: " + item.Explain, x, y, area.Width - 200,
            right ? Theme.Success : Theme.Warning);
        if (Btn("rf_next", run.Index == run.Items.Count - 1 ? "Finish" : "Next",
                new Rectangle(area.Right - 180, area.Bottom - 54, 180, 48), ButtonStyle.Primary))
            run.Next();
        // Finished is read after Next, so the last claim ends the run in the same frame.
        return run.Finished;
    }

    /// <summary>Draws the readiness boss battle; returns true once it is over.</summary>
    protected bool BattleFrame(BattleRun battle, Rectangle area)
    {
        // Settle runs each frame before any battle state is read.
        battle.Settle();
        int x = area.X, y = area.Y;

        Text("Review boss", x, y, Theme.Danger);
        // The bar fill is Hp divided by 5, so Hp 3 fills 0.6.
        Bar(new Rectangle(x + 150, y + 4, 360, 18), battle.Hp / 5f, Theme.Danger);
        // Remaining lives show as stars and lost ones as dashes: with 3 lives and 1 left it reads
        // "*--"; a negative count shows as zero.
        TextRight("Lives: " + new string('*', Math.Max(0, battle.LivesLeft))
            + new string('-', BattleRun.Lives - Math.Max(0, battle.LivesLeft)), area.Right, y, Theme.Success);
        var quiz = new Rectangle(area.X, area.Y + 44, area.Width, area.Height - 44);
        QuestionSession? current = battle.Quiz.Current;

        if (battle.Over)
        {
            // After the battle ends, an unsubmitted question is still drawn through QuizFrame
            // below; the result shows once it is answered or none is left.
            if (current == null || current.Submitted)
            {
                int ry = quiz.Y;
                if (current != null && current.Submitted)
                    ry += Wrapped((current.Correct ? "Correct! " : "Not quite. The answer: " + current.AnswerText() + ". ")
                        + current.Q.Explain, x, ry, area.Width,
                        current.Correct ? Theme.Success : Theme.Warning) + 12;
                ry += Wrapped(battle.Won ? "You beat the boss! That was great revision for the unit test."
                    : "The boss wins this round, but every answer was practice for the unit test.",
                    x, ry, area.Width, battle.Won ? Theme.Success : Theme.Warning) + 12;
                return Btn("battle_done", "Continue", new Rectangle(x, ry, 220, 48), ButtonStyle.Primary);
            }
        }
        // QuizFrame's result is ignored because only battle.Over ends the battle.
        QuizFrame(battle.Quiz, quiz, "Continue", showCount: true);
        return false;
    }
}
