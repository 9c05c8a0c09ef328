using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Input;
namespace WelneLia.Core.UI;

/// <summary>
/// Single-line text input - click-to-focus, type into Text via GameWindow.TextInput
/// (which delivers proper unicode char events on every MonoGame platform), or via
/// PlatformBridge.CharacterInput where a soft keyboard is used, Backspace to delete.
/// Dispose unsubscribes from whichever source was hooked.
///
/// Deliberately minimal over a general text editor - no cursor movement, characters are
/// only ever appended at the end of the text.
/// </summary>
public class TextInput : IDisposable
{
    public TextInput(GameWindow window, Rectangle bounds, bool isPassword = false)
    {
        _window = window;
        Bounds = bounds;
        IsPassword = isPassword;
        // The input source is chosen once at construction; Dispose relies on UsesSoftKeyboard
        // giving the same answer then.
        if (PlatformBridge.UsesSoftKeyboard)
        {
            PlatformBridge.CharacterInput += OnCharacter;
        }
        else
        {
            _window.TextInput += OnTextInput;
        }
    }

    public string Text = "";
    public int MaxLength = 200;
    public bool IsFocused;
    public bool IsPassword;
    public string Placeholder = "";
    public Rectangle Bounds;

    private readonly GameWindow _window;
    private MouseState _previousMouse;
    /// <summary>
    /// Shared across all fields, so tapping from one field to another counts from the latest
    /// keyboard summons.
    /// </summary>
    private static long _lastFocusGainedMs;

    private void OnCharacter(char c) => Handle(c);
    private void OnTextInput(object? sender, TextInputEventArgs e) => Handle(e.Character);

    private void Handle(char c)
    {
        if (!IsFocused)
        {
            return;
        }

        // Backspace is checked before the control-character filter, which would otherwise drop it.
        if (c == '\b')
        {
            if (Text.Length > 0)
            {
                Text = Text.Substring(0, Text.Length - 1);
            }
        }
        else if (!char.IsControl(c) && Text.Length < MaxLength)
        {
            switch (c)
            {
                case '\t':
                case '\n':
                case '\r':
                    break;
                default:
                    Text += c;
                    break;
            }
        }
    }

    public void Update()
    {
        MouseState mouse = PointerInput.GetState();
        // Focus changes only on the press edge; holding the button does not refocus each tick.
        bool clicked = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;
        _previousMouse = mouse;

        if (clicked)
        {
            bool wasFocused = IsFocused;
            // Any click outside the bounds drops focus, even a click on another field's area.
            IsFocused = Bounds.Contains(mouse.Position);
            if (IsFocused)
            {
                // A tap inside the field is the only place its on-screen keyboard gets summoned from.
                Action? showKeyboard = PlatformBridge.ShowKeyboard;
                if (showKeyboard != null)
                {
                    _lastFocusGainedMs = Environment.TickCount64;
                    showKeyboard();
                }
            }
            else if (wasFocused)
            {
                Action? hideKeyboard = PlatformBridge.HideKeyboard;
                // A click outside within 150ms of any field summoning the keyboard loses focus but
                // leaves the keyboard up.
                if (hideKeyboard != null && Environment.TickCount64 - _lastFocusGainedMs > 150)
                {
                    // Debounced so a keyboard summoned a moment ago is not dismissed right away.
                    hideKeyboard();
                }
            }
        }
    }

    public void Draw(SpriteBatch spriteBatch, SpriteFont font)
    {
        Texture2D pixel = Pixel.Get(spriteBatch.GraphicsDevice);
        Color bg = IsFocused ? Theme.Multiply(Theme.SurfaceRaised, 1.25f) : Theme.SurfaceRaised;
        if (!UiSkin.DrawSliced(spriteBatch, "btn_small", Bounds, bg))
        {
            spriteBatch.Draw(pixel, Bounds, bg);
        }
        if (IsFocused)
        {
            DrawBorder(spriteBatch, Theme.Accent, 2);
        }

        // A password field renders its own length in asterisks rather than the actual text.
        string display = IsPassword ? new string('*', Text.Length) : Text;
        // Text is vertically centred by line spacing, with a 10px inset on each side giving the
        // 20px width loss below.
        Vector2 textPos = new Vector2(Bounds.X + 10, Bounds.Y + (Bounds.Height - font.LineSpacing) / 2f);
        // Drop characters from the front until the tail of what's typed fits the visible box width,
        // since MonoGame's SpriteFont has no clipping of its own.
        int maxWidth = Bounds.Width - 20;
        // Placeholder shows only while unfocused and empty, so focusing an empty field shows
        // nothing.
        if (display.Length == 0)
        {
            if (!IsFocused && Placeholder.Length > 0)
            {
                spriteBatch.DrawString(font, Placeholder, textPos, Theme.TextMuted);
            }
            return;
        }
        // At least one character always remains, so a single glyph wider than the box still draws
        // and overflows.
        while (display.Length > 1 && font.MeasureString(display).X > maxWidth)
        {
            display = display.Substring(1);
        }
        spriteBatch.DrawString(font, display, textPos, Theme.Text);
    }

    private void DrawBorder(SpriteBatch spriteBatch, Color color, int thickness)
    {
        Texture2D pixel = Pixel.Get(spriteBatch.GraphicsDevice);
        spriteBatch.Draw(pixel, new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(Bounds.X, Bounds.Bottom - thickness, Bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(Bounds.X, Bounds.Y, thickness, Bounds.Height), color);
        spriteBatch.Draw(pixel, new Rectangle(Bounds.Right - thickness, Bounds.Y, thickness, Bounds.Height), color);
    }

    /// <summary>
    /// Must be called when the field is dropped; the event source holds a handle to this field
    /// until then.
    /// </summary>
    public void Dispose()
    {
        if (PlatformBridge.UsesSoftKeyboard)
        {
            PlatformBridge.CharacterInput -= OnCharacter;
        }
        else
        {
            _window.TextInput -= OnTextInput;
        }
    }
}
