using System;
using System.Collections.Generic;
using WelneLia.Core.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace WelneLia.Core.UI;

/// <summary>
/// A click-to-select grid of preset swatches, one row per `columns` entries. Callers build
/// an `Item[]` of key/label pairs (optionally with an icon) and persist the returned key
/// themselves.
/// </summary>
public class SwatchGrid
{
    public string? SelectedKey { get; private set; }

    private readonly List<(Item Item, Rectangle Cell)> _cells = new List<(Item, Rectangle)>();
    private bool _previousMousePressed;

    public SwatchGrid(Rectangle bounds, IReadOnlyList<Item> items, string? selectedKey, int columns, int cellSize, int spacing, int? cellHeight = null)
    {
        // The selected key is kept even if no item carries it; then no cell draws as selected
        // until a click.
        SelectedKey = selectedKey;
        // Cell height defaults to cellSize, giving square cells unless cellHeight is given.
        int height = cellHeight ?? cellSize;
        for (int i = 0; i < items.Count; i++)
        {
            // Cells fill left to right then wrap; with 4 columns, item 5 lands in column 1 of row
            // 1.
            int col = i % columns;
            int row = i / columns;
            Rectangle cell = new Rectangle(
                bounds.X + col * (cellSize + spacing),
                bounds.Y + row * (height + spacing),
                cellSize, height);
            _cells.Add((items[i], cell));
        }
    }

    /// <summary>Returns the just-selected key on the frame a click is released over a cell,
    /// otherwise null - callers persist the result. Release-edge, so a press already consumed
    /// by the screen this grid was opened from can't fire a swatch.</summary>
    public string? UpdateAndCheckClicked()
    {
        MouseState mouse = PointerInput.GetState();
        // The pressed state is recorded before the early return so a release is detected exactly
        // once per press.
        bool released = mouse.LeftButton == ButtonState.Released && _previousMousePressed;
        _previousMousePressed = mouse.LeftButton == ButtonState.Pressed;

        if (!released)
        {
            return null;
        }

        // The first matching cell wins; with spacing of zero or more, cells do not overlap.
        foreach ((Item item, Rectangle cell) in _cells)
        {
            // A release outside every cell selects nothing and leaves the previous key selected.
            if (cell.Contains(mouse.Position))
            {
                SelectedKey = item.Key;
                return item.Key;
            }
        }

        return null;
    }

    public void Draw(SpriteBatch spriteBatch, SpriteFont font)
    {
        foreach ((Item item, Rectangle cell) in _cells)
        {
            bool selected = item.Key == SelectedKey;
            // Swatch colours are fixed here rather than taken from Theme, so they ignore the area
            // accent.
            Color fill = selected ? new Color(90, 150, 220) : new Color(45, 50, 65);
            spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), cell, fill);
            if (selected)
            {
                const int strokeWidth = 2;
                Color strokeColor = Color.White;
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), new Rectangle(cell.X, cell.Y, cell.Width, strokeWidth), strokeColor);
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), new Rectangle(cell.X, cell.Bottom - strokeWidth, cell.Width, strokeWidth), strokeColor);
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), new Rectangle(cell.X, cell.Y, strokeWidth, cell.Height), strokeColor);
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), new Rectangle(cell.Right - strokeWidth, cell.Y, strokeWidth, cell.Height), strokeColor);
            }

            if (item.Icon != null)
            {
                // Must stay in step with the 16px strip described on Item; the icon takes the cell
                // height minus this strip and a 2px margin on each side.
                int labelHeight = 16;
                int gap = 2;
                Rectangle iconBounds = new Rectangle(cell.X + gap, cell.Y + gap,
                    cell.Width - 2 * gap, cell.Height - labelHeight - 2 * gap);
                spriteBatch.Draw(item.Icon, iconBounds, Color.White);

                // Translucent dark strip along the cell's bottom edge so the label stays
                // readable over the icon.
                Rectangle labelStrip = new Rectangle(cell.X, cell.Bottom - labelHeight,
                    cell.Width, labelHeight);
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), labelStrip, new Color(0, 0, 0, 140));
                // The label is fitted into the strip less 4px width and 2px height, at a smaller
                // scale range than plain-text cells.
                float labelScale = TextFit.ScaleToFit(font, item.Label,
                    labelStrip.Width - 4, labelStrip.Height - 2,
                    0.2f, 0.45f);
                Vector2 labelSize = font.MeasureString(item.Label) * labelScale;
                Vector2 labelPos = new Vector2(
                    labelStrip.X + (labelStrip.Width - labelSize.X) / 2f,
                    labelStrip.Y + (labelStrip.Height - labelSize.Y) / 2f);
                spriteBatch.DrawString(font, item.Label, labelPos, Color.White, 0f, Vector2.Zero, labelScale, SpriteEffects.None, 0f);
            }
            else
            {
                float labelScale = TextFit.ScaleToFit(font, item.Label,
                    cell.Width - 6, cell.Height - 6,
                    0.3f, 0.6f);
                Vector2 labelSize = font.MeasureString(item.Label) * labelScale;
                Vector2 labelPos = new Vector2(
                    cell.X + (cell.Width - labelSize.X) / 2f,
                    cell.Y + (cell.Height - labelSize.Y) / 2f);
                spriteBatch.DrawString(font, item.Label, labelPos, Color.White, 0f, Vector2.Zero, labelScale, SpriteEffects.None, 0f);
            }
        }
    }

    /// <param name="Icon">Optional - when null the cell draws its Label in a single, centered
    /// ScaleToFit line. When non-null, a 16px label strip is reserved along the cell's bottom
    /// edge and Icon draws above it.</param>
    public readonly record struct Item(string Key, string Label, Texture2D? Icon = null);
}
