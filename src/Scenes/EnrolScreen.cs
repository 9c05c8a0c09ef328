/*
 * Draws and handles the class enrolment form, laying it out again on every Update. It lists the
 * core classes, then shows one card per elective with a Pick/Picked toggle, and finally an Enrol
 * button. The chosen elective ids live in _picked and persist across frames. Enrol becomes active
 * only when exactly two electives are picked, then hands the set to SchoolService.Enroll and shows
 * the returned message. A save that is already enrolled gets a notice instead of the form.
 */
using WelneLia.Core.Jobs;
using WelneLia.Core.School;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes;

public sealed class EnrolScreen : ImmediateScreen
{
    /// <summary>
    /// Both the per-elective button enable rule and the Enrol button's enable rule compare against
    /// this count.
    /// </summary>
    private const int ElectivesNeeded = 2;

    /// <summary>
    /// Holds elective ids across frames, because the form itself is rebuilt every Update.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);

    protected override UiArea Area => UiArea.School;

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        var save = GameState.Instance.Save;
        var panel = PanelBounds;
        if (!Frame("Enrol for classes", "You take six core classes. Pick two electives to go with them."))
            return;

        var x = panel.X + 30;
        var w = panel.Width - 60;
        var y = panel.Y + 100;

        if (save.School.Enrolled)
        {
            Wrapped("You are already enrolled. Your classes are on your report card.", x, y, w);
            return;
        }

        Text("Core classes", x, y);
        y += Font.LineSpacing + 4;
        y += Wrapped(string.Join(", ", System.Linq.Enumerable.Select(ClassCatalog.Core, c => c.Name)) + ".", x, y, w) + 8;

        Text("Electives (pick " + ElectivesNeeded + ")", x, y);
        y += Font.LineSpacing + 8;
        foreach (var c in ClassCatalog.Electives)
        {
            var on = _picked.Contains(c.Id);
            var r = new Microsoft.Xna.Framework.Rectangle(x, y, w, 70);
            Card(r, on, false);
            Text(c.Name, r.X + 16, r.Y + 10);
            Wrapped(c.Blurb, r.X + 16, r.Y + 12 + Font.LineSpacing + 4, r.Width - 220, Theme.TextMuted);
            // Enabled when this card is picked, so it can be unpicked, or when fewer than two are
            // picked. With two picked, every other card's button is disabled.
            if (Btn("el" + c.Id, on ? "Picked" : "Pick",
                new Microsoft.Xna.Framework.Rectangle(r.Right - 170, r.Y + 13, 150, 44),
                on ? ButtonStyle.Primary : ButtonStyle.Secondary, on || _picked.Count < ElectivesNeeded))
            {
                // Remove returns false when the id was absent, so a single click toggles the pick
                // either way.
                if (!_picked.Remove(c.Id)) _picked.Add(c.Id);
            }
            // 70 px card height plus an 8 px gap.
            y += 78;
        }

        if (Btn("enrol", "Enrol", new Microsoft.Xna.Framework.Rectangle(panel.Right - 30 - 240, panel.Bottom - 110, 240, 48),
            ButtonStyle.Primary, _picked.Count == ElectivesNeeded))
        {
            // Passes the live set, which is not cleared after the call.
            var r = SchoolService.Enroll(save, _picked);
            Say(r.Message, r.Ok);
        }
        MessageLine();
    }
}
