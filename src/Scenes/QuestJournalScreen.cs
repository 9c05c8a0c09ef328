/*
 * Runs a three-column quest journal. Update polls the back button, taps on the line and task rows,
 * and the hint button, while Draw renders rows and the detail pane from QuestService. Selection is
 * kept as ids. Picking a different line jumps to that line's first task and clears the hint, and
 * picking a different task also clears the hint. Column rectangles are recomputed from PanelBounds
 * on every access, so Update reassigns button bounds each frame. LoadContent must run before
 * Update or Draw, because it loads the font and creates both buttons.
 */
using WelneLia.Core.Quests;
using WelneLia.Core.Screens;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

/// <summary>
/// In-game journal of the narrative quest lines. Two columns - the lines, then the tasks of the
/// selected line - and the full task goes to the right: what to do, its step checklist and a
/// short real-world line on why it matters. Read from <see cref="QuestService"/>.
/// </summary>
public class QuestJournalScreen : GameScreen
{
    // Pixel sizes, but laid out as fractions of the panel (plus a floor), so the columns stay
    // inside the panel at any width; the floors just stop a column collapsing to nothing.
    private static Rectangle PanelBounds => Layout.Panel(1160, 640);
    /// <summary>
    /// 24 px margin on each side, so a 1160 px panel gives 1112.
    /// </summary>
    private static int InnerWidth => PanelBounds.Width - 48;

    /// <summary>
    /// 21% of the inner width with a 180 px floor: 1112 * 21 / 100 = 233 in integer maths. The Y
    /// position is a fixed 110, not tied to the panel's Y.
    /// </summary>
    private static Rectangle LinesColumn => new(PanelBounds.X + 24, 110,
        Math.Max(180, InnerWidth * 21 / 100), 540);
    /// <summary>
    /// 33% with a 240 px floor: 1112 * 33 / 100 = 366, starting 16 px after the lines column.
    /// </summary>
    private static Rectangle TasksColumn => new(LinesColumn.Right + 16, 110,
        Math.Max(240, InnerWidth * 33 / 100), 540);
    /// <summary>
    /// Takes whatever width remains up to 24 px from the panel's right edge. For a 1160 px panel
    /// that is 1160 - 24 - 655 = 481.
    /// </summary>
    private static Rectangle DetailColumn => new(TasksColumn.Right + 16, 110,
        PanelBounds.Right - 24 - (TasksColumn.Right + 16), 540);
    /// <summary>
    /// Rows are 54 px tall, but LineRow and TaskRow step by 60, leaving a 6 px gap.
    /// </summary>
    private const int RowHeight = 54;

    private SpriteFont _font = null!;
    private Button _backButton = null!;
    private Button _hintButton = null!;
    /// <summary>
    /// Updated once at the start of Update, before any WasTapped query.
    /// </summary>
    private readonly PointerTap _tap = new();
    /// <summary>
    /// Null when there are no lines, or when the selected line has no tasks.
    /// </summary>
    private string? _selectedLine;
    private string? _selectedTask;
    /// <summary>
    /// An empty string means no hint is shown; DrawDetail checks the length.
    /// </summary>
    private string _hintText = "";

    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        // Placeholder bounds; Update overwrites them every frame from PanelBounds.
        _backButton = new Button(new Rectangle(1080, 52, 120, 40), "Back", ButtonStyle.Secondary);
        _hintButton = new Button(new Rectangle(DetailColumn.X, DetailColumn.Bottom - 44, 160, 40), "Hint");

        // With no lines this yields null, and SelectFirstTaskOfLine then leaves the task null too.
        var first = QuestService.Instance.Lines.FirstOrDefault();
        _selectedLine = first?.Id;
        SelectFirstTaskOfLine();
    }

    private void SelectFirstTaskOfLine()
    {
        // Clears the hint, because it belongs to the previously selected task.
        _hintText = "";
        _selectedTask = _selectedLine == null
            ? null
            : QuestService.Instance.TasksInLine(_selectedLine).FirstOrDefault()?.Id;
    }

    public override void Update(GameTime gameTime)
    {
        _tap.Update();
        var quests = QuestService.Instance;
        // Recomputed each frame so both buttons follow PanelBounds.
        _backButton.Bounds = new Rectangle(PanelBounds.Right - 140, PanelBounds.Y + 12, 120, 40);
        _hintButton.Bounds = new Rectangle(DetailColumn.X, DetailColumn.Bottom - 44, 160, 40);

        if (_backButton.UpdateAndCheckClicked())
        {
            // Returns right away so no further input is handled after the screen is popped.
            Screens.Pop();
            return;
        }

        for (var i = 0; i < quests.Lines.Count; i++)
        {
            if (!_tap.WasTapped(LineRow(i))) continue;
            // Re-tapping the current line keeps the current task and its hint.
            if (quests.Lines[i].Id == _selectedLine) continue;
            _selectedLine = quests.Lines[i].Id;
            SelectFirstTaskOfLine();
        }

        if (_selectedLine is not null)
        {
            // Uses _selectedLine as possibly just changed this frame, so the new line's rows are
            // the ones tested.
            var tasks = quests.TasksInLine(_selectedLine).ToList();
            for (var i = 0; i < tasks.Count; i++)
            {
                if (!_tap.WasTapped(TaskRow(i))) continue;
                if (tasks[i].Id == _selectedTask) continue;
                _selectedTask = tasks[i].Id;
                _hintText = "";
            }
        }

        if (_selectedTask is not null)
        {
            var status = quests.GetStatus(_selectedTask);
            // Hints are enabled only for Active, Processing and Cooldown tasks. Enabled is set
            // before the click check.
            _hintButton.Enabled = status == QuestStatus.Active
                || status == QuestStatus.Processing
                || status == QuestStatus.Cooldown;
            // The returned hint stays shown until the task or line selection changes.
            if (_hintButton.UpdateAndCheckClicked()) _hintText = quests.UseHint(_selectedTask);
        }
    }

    /// <summary>
    /// Row i sits at Y 110 + 60i, so row 3 is at 290.
    /// </summary>
    private static Rectangle LineRow(int i) => new(LinesColumn.X, LinesColumn.Y + i * 60, LinesColumn.Width, RowHeight);
    private static Rectangle TaskRow(int i) => new(TasksColumn.X, TasksColumn.Y + i * 60, TasksColumn.Width, RowHeight);

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        var quests = QuestService.Instance;
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();
        UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);
        spriteBatch.DrawString(_font, "Quest Journal",
            new Vector2(PanelBounds.X + 28, PanelBounds.Y + 24), Theme.Text);
        _backButton.Draw(spriteBatch, _font);

        for (var i = 0; i < quests.Lines.Count; i++)
        {
            var line = quests.Lines[i];
            // A line counts as done only when total > 0, so an empty line showing 0/0 is not
            // marked done.
            var (done, total) = quests.LineProgress(line.Id);
            DrawRow(spriteBatch, LineRow(i), line.Title, $"{done}/{total} done",
                line.Id == _selectedLine, done == total && total > 0);
        }

        if (_selectedLine is not null)
        {
            var tasks = quests.TasksInLine(_selectedLine).ToList();
            for (var i = 0; i < tasks.Count; i++)
            {
                var status = quests.GetStatus(tasks[i].Id);
                // Locked tasks are drawn dimmed, and completed ones get the success subtitle
                // colour.
                DrawRow(spriteBatch, TaskRow(i), tasks[i].Title, StatusLabel(tasks[i], status),
                    tasks[i].Id == _selectedTask, status == QuestStatus.Completed,
                    dimmed: status == QuestStatus.Locked);
            }
        }

        DrawDetail(spriteBatch, quests);
        spriteBatch.End();
    }

    private void DrawDetail(SpriteBatch sb, QuestService quests)
    {
        // Covers both no selection and an id that GetTask cannot resolve.
        var task = _selectedTask is null ? null : quests.GetTask(_selectedTask);
        UiSkin.DrawPanel(sb, DetailColumn, "panel_soft", Theme.SurfaceRaised);

        if (task is null)
        {
            sb.DrawString(_font, "Pick a task to see the details.",
                new Vector2(DetailColumn.X + 20, DetailColumn.Y + 20), Theme.TextMuted);
            return;
        }

        var x = DetailColumn.X + 24;
        var width = DetailColumn.Width - 48;
        var y = DetailColumn.Y + 20;
        var status = quests.GetStatus(task.Id);

        // TextWrap.Draw returns the next Y, which serves as a running cursor down the pane.
        y = TextWrap.Draw(sb, _font, task.Title, x, y, width, Theme.Text, lineSpacing: 4) + 6;
        sb.DrawString(_font, StatusLabel(task, status), new Vector2(x, y), StatusColor(status));
        y += _font.LineSpacing + 14;

        sb.DrawString(_font, "Goal", new Vector2(x, y), Theme.Accent);
        y = TextWrap.Draw(sb, _font, task.Goal, x, y + _font.LineSpacing + 2, width,
            Theme.Text, lineSpacing: 4) + 10;

        // Locked tasks hide their steps and explanation and list the unfinished prerequisites
        // instead.
        if (status != QuestStatus.Locked)
        {
            if (task.Steps.Count > 0)
            {
                sb.DrawString(_font, "Steps", new Vector2(x, y), Theme.Accent);
                y += _font.LineSpacing + 2;
                for (var i = 0; i < task.Steps.Count; i++)
                {
                    var stepText = $"{i + 1}. {task.Steps[i]}";
                    y = TextWrap.Draw(sb, _font, stepText, x, y, width, Theme.Text, lineSpacing: 2);
                }
                y += 10;
            }

            if (!string.IsNullOrEmpty(task.Why))
            {
                sb.DrawString(_font, "Why it matters in real life", new Vector2(x, y), Theme.Accent);
                y = TextWrap.Draw(sb, _font, task.Why, x, y + _font.LineSpacing + 2, width,
                    Theme.TextMuted, lineSpacing: 4) + 10;
            }
        }
        else
        {
            // Falls back to the raw id when GetTask returns null for a prerequisite.
            var blockers = task.Requires.Where(r => !quests.IsCompleted(r)).Select(r => quests.GetTask(r)?.Title ?? r);
            TextWrap.Draw(sb, _font, "Finish first: " + string.Join(", ", blockers), x, y, width,
                Theme.TextMuted, lineSpacing: 4);
        }

        // Drawn at a fixed 120 px above the column bottom, just above the hint button, whatever
        // the cursor has reached.
        if (_hintText.Length > 0)
            TextWrap.Draw(sb, _font, "Hint: " + _hintText, x,
                DetailColumn.Bottom - 120, width, Theme.Warning, lineSpacing: 4);
        _hintButton.Draw(sb, _font);
    }

    private void DrawRow(SpriteBatch sb, Rectangle bounds, string title, string subtitle,
        bool selected, bool done, bool dimmed = false)
    {
        var fill = selected ? Theme.Accent : Theme.SurfaceRaised;
        // When DrawSliced returns false, the fallback fills the plain pixel with the undimmed
        // colour.
        if (!UiSkin.DrawSliced(sb, "btn_small", bounds, dimmed ? Theme.Multiply(fill, 0.6f) : fill))
            sb.Draw(Pixel.Get(sb.GraphicsDevice), bounds, fill);

        var titleColor = dimmed ? Theme.TextMuted : Theme.Text;
        sb.DrawString(_font, title, new Vector2(bounds.X + 14, bounds.Y + 8), titleColor);
        sb.DrawString(_font, subtitle, new Vector2(bounds.X + 14, bounds.Y + 8 + _font.LineSpacing),
            done ? Theme.Success : Theme.TextMuted);
    }

    /// <summary>
    /// The default arm covers Locked and any other status.
    /// </summary>
    private static string StatusLabel(QuestTaskDef task, QuestStatus status) => status switch
    {
        QuestStatus.Completed => "Completed",
        QuestStatus.Active => "In progress",
        QuestStatus.Processing => $"Processing - {QuestService.Instance.ProcessingDaysLeft(task.Id)} day(s) left",
        QuestStatus.Cooldown => "Try again later",
        _ => "Locked",
    };

    /// <summary>
    /// Active and Processing fall through to Warning.
    /// </summary>
    private static Color StatusColor(QuestStatus status) => status switch
    {
        QuestStatus.Completed => Theme.Success,
        QuestStatus.Cooldown => Theme.Danger,
        QuestStatus.Locked => Theme.TextMuted,
        _ => Theme.Warning,
    };
}
