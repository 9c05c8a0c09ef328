/*
 * Sells ingredients through a grid built each frame from Cooking.Ingredients, with a basket of
 * ingredient id to pack count kept in a field between frames. SpriteDraw.Fit draws the icons
 * through JobSprites, which returns null until OnLoaded has passed it the Content manager, so
 * icons appear only after loading. Adding a pack or hovering a card rewrites a status line with
 * that ingredient's facts. Checkout passes the basket to Cooking.BuyBasket; a result starting with
 * "You bought" counts as success, which clears the basket and saves, while any other result is
 * shown as a warning and the basket is kept.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.Input;
using WelneLia.Core.State;
using WelneLia.Core.UI;

namespace WelneLia.Core.Scenes.Health;

/// <summary>Draws a scene sprite letter-boxed into a box (nothing when the
/// texture is missing).</summary>
internal static class SpriteDraw
{
    /// <summary>
    /// The scale is the smaller of the width and height ratios; a 200x100 texture in a 100x100 box
    /// gets 0.5, is drawn 100x50, and is offset 25 pixels down to centre it.
    /// </summary>
    public static void Fit(SpriteBatch sb, string key, Rectangle box,
        Color? tint = null)
    {
        var tex = WelneLia.Core.Scenes.Jobs.JobSprites.Get(key);
        if (tex == null)
        {
            return;
        }
        float s = System.Math.Min((float)box.Width / tex.Width,
            (float)box.Height / tex.Height);
        int w = (int)(tex.Width * s), h = (int)(tex.Height * s);
        sb.Draw(tex,
            new Rectangle(box.X + ((box.Width - w) / 2),
                box.Y + ((box.Height - h) / 2), w, h),
            tint ?? Color.White);
    }
}

/// <summary>
/// Grocery store: a grid of ingredients added to a basket, then checked out
/// with sales tax added to the total.
/// </summary>
public sealed class GroceryScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.Health;

    protected override void OnLoaded()
    {
        // Initialize clears the sprite cache only when the content manager changes.
        WelneLia.Core.Scenes.Jobs.JobSprites.Initialize(Content);
    }

    private string _fact = "Fill your basket, then check out. Fresh food goes off: buy what you will cook.";
    /// <summary>
    /// Picks the notice colour: success after a good checkout, warning after a failed one.
    /// </summary>
    private bool _factGood = true;
    private readonly Dictionary<string, int> _basket = new();
    /// <summary>
    /// True only after a checkout; while set, hovering cannot overwrite the result, and adding a
    /// pack clears it.
    /// </summary>
    private bool _factIsNotice;

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        SaveModel save = GameState.Instance.Save;
        var p = PanelBounds;
        int x = p.X + 30, w = p.Width - 60;
        if (!Frame($"Grocery store   Cash {Money.FormatDouble(save.Wallet)}", ""))
        {
            return;
        }

        Text(_fact, x, p.Y + 24 + Font.LineSpacing + 4,
            _factIsNotice && !_factGood ? Theme.Warning
            : _factIsNotice ? Theme.Success
            : Theme.TextMuted);

        IReadOnlyList<IngredientDef> items = Cooking.Ingredients;
        // At least two columns; an 800-wide area gives 800 / 190 = 4 columns, each (800 - 24) / 4
        // = 194 wide.
        int cols = System.Math.Max(2, w / 190);
        const int gap = 8;
        int cardW = (w - (gap * (cols - 1))) / cols;
        // Ceiling division: 10 items in 4 columns need 3 rows.
        int rows = (items.Count + cols - 1) / cols;
        int top = p.Y + 84;
        int availH = (p.Bottom - 70) - top;
        // Cards share the height left above the checkout bar, capped at 130.
        int cardH = System.Math.Min(130, (availH - (gap * (rows - 1))) / rows);
        Point mouse = PointerInput.GetState().Position;

        for (int i = 0; i < items.Count; i++)
        {
            IngredientDef it = items[i];
            var card = new Rectangle(x + ((i % cols) * (cardW + gap)), top + ((i / cols) * (cardH + gap)), cardW, cardH);
            Card(card);
            // The icon is a square of side cardH - 40 starting 8 in, so its right edge sits at
            // cardH - 32 and the text at cardH - 28 leaves a 4-pixel gap.
            var icon = new Rectangle(card.X + 8, card.Y + 6, cardH - 40, cardH - 40);
            string key = it.Sprite;
            // key and icon are declared inside the loop, so each lambda keeps its own card's
            // values.
            AddDraw(sb => SpriteDraw.Fit(sb, key, icon));
            Text(it.Name, card.X + cardH - 28, card.Y + 5, Theme.Text);
            Text(Money.FormatDouble(it.Price), card.X + cardH - 28, card.Y + 5 + Font.LineSpacing, Theme.Success);
            int onHand = Cooking.Count(save, it.Id);
            Text(onHand > 0 ? it.Amount(onHand) : (it.Fridge ? "Fridge" : "Pantry"),
                card.X + cardH - 28, card.Y + 5 + (Font.LineSpacing * 2), onHand > 0 ? Theme.Warning : Theme.TextMuted);

            // An id missing from the basket leaves inBasket at 0.
            _basket.TryGetValue(it.Id, out int inBasket);
            int btnY = card.Bottom - 34;
            // The - button only shows once something is in the basket.
            int minusW = inBasket > 0 ? 40 : 0;
            if (inBasket > 0 && Btn("less" + it.Id, "-",
                new Rectangle(card.X + 8, btnY, minusW, 28),
                ButtonStyle.Secondary))
            {
                // Removing the entry at one pack, rather than storing zero, keeps every basket
                // value positive.
                if (inBasket <= 1)
                {
                    _basket.Remove(it.Id);
                }
                else
                {
                    _basket[it.Id] = inBasket - 1;
                }
            }
            // When the minus button shows, the add button starts 4 pixels past it.
            int addX = card.X + 8 + (minusW > 0 ? minusW + 4 : 0);
            if (Btn("add" + it.Id, inBasket > 0 ? $"Add {it.PackLabel} (x{inBasket})" : "Add " + it.PackLabel,
                new Rectangle(addX, btnY, card.Right - 8 - addX, 28), inBasket > 0 ? ButtonStyle.Primary : ButtonStyle.Secondary))
            {
                _basket[it.Id] = inBasket + 1;
                _factIsNotice = false;
                _fact = $"{it.Name} ({it.PackText}): {it.Fact} Lasts about {it.ShelfDays} days.";
            }
            // Hover only updates the text for a mouse pointer, not in touch mode.
            if (card.Contains(mouse) && !PointerInput.IsTouchMode && !_factIsNotice)
            {
                _fact = $"{it.Name} ({it.PackText}): {it.Fact} Lasts about {it.ShelfDays} days.";
            }
        }

        // Sales tax is added on the total; shelf prices exclude it.
        int units = _basket.Values.Sum();
        decimal sub = Cooking.Subtotal(_basket);
        decimal tax = SalesTax.On(sub);
        int checkY = p.Bottom - 56;
        const int clearW = 110;
        const int checkW = 190;
        // Check out sits 30 pixels in from the panel's right edge, with Clear 8 pixels to its
        // left.
        int checkX = (p.Right - 30) - checkW;
        int clearX = checkX - 8 - clearW;
        string line = units == 0
            ? "Your basket is empty. Shelf prices do not include sales tax."
            : $"{units} item{(units == 1 ? "" : "s")}   Subtotal {Money.Format(sub)}   Sales tax ({Money.Percent(SalesTax.Rate)}) {Money.Format(tax)}   Total {Money.Format(sub + tax)}";
        Text(line, x, checkY + 8, units == 0 ? Theme.TextMuted : Theme.Text);
        // Both buttons receive units > 0 as their final argument.
        if (Btn("clear", "Clear", new Rectangle(clearX, checkY, clearW, 40), ButtonStyle.Secondary, units > 0))
        {
            _basket.Clear();
        }
        if (Btn("checkout", "Check out", new Rectangle(checkX, checkY, checkW, 40), ButtonStyle.Primary, units > 0))
        {
            string result = Cooking.BuyBasket(save, _basket);
            // Success is read from the result text's prefix.
            _factGood = result.StartsWith("You bought");
            _factIsNotice = true;
            _fact = result;
            if (_factGood)
            {
                _basket.Clear();
                GameState.Instance.SaveToDisk();
            }
        }
    }
}
