/*
 * Shows the shared game clock and save figures as lines of text, and can advance time quickly.
 * LoadContent takes the clock from GameState and subscribes to three clock events, and each event
 * overwrites a single "last event" string. Update advances the clock once per frame, or 200 times
 * while Space is held. Draw reads the clock and the current save every frame to build its lines.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// Shows the in-game clock and lets you fast-forward time.
    ///
    /// A GameScreen (see Core.Screens): the ScreenManager supplies the batch, device and content.
    /// </summary>
    public class DebugClockScreen : GameScreen
    {
        private SpriteFont _font;
        private GameClock _clock;
        private string _lastEvent = "";

        public override void LoadContent()
        {
            _font = Content.Load<SpriteFont>("Fonts/DebugFont");

            _clock = GameState.Instance.Clock;
            // Only the most recent event is kept, because each handler replaces the text left by
            // the one before.
            _clock.OnEnterSchoolWindow += () => _lastEvent = "-> Entered SCHOOL window";
            _clock.OnEnterWorkWindow += () => _lastEvent = "-> Entered WORK window";
            _clock.OnNewDay += () => _lastEvent = "-> New day";
        }

        public override void Update(GameTime gameTime)
        {
            // Hold Space to fast-forward time.
            int ticks = Keyboard.GetState().IsKeyDown(Keys.Space) ? 200 : 1;
            // Holding Space runs 200 clock updates in one frame, all passed the same gameTime, so
            // time moves about 200 times faster.
            for (int i = 0; i < ticks; i++)
            {
                _clock.Update(gameTime, true);
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);
            // Draw can run before LoadContent has set the font and clock, so only the clear
            // happens then.
            if (_font == null || _clock == null) return;

            SaveModel save = GameState.Instance.Save;

            string[] lines =
            {
                "TELNELIN Game - Phase 0 smoke test",
                $"Weekday: {_clock.Weekday}   Hour: {_clock.Hour:00}   Day #: {save.Days}",
                $"School window: {_clock.IsSchoolWindow}   Work window: {_clock.IsWorkWindow}   Night: {_clock.IsNight}",
                $"Wallet: ${save.Wallet:0}   PaidThisWeek: {save.PaidThisWeek}   NetIncome: {save.NetIncome}",
                "Last event: " + _lastEvent,
                "Hold SPACE to fast-forward time",
            };

            spriteBatch.Begin();
            for (int i = 0; i < lines.Length; i++)
            {
                // Lines are 26 pixels apart starting at y = 20, so the third line (i = 2) is drawn
                // at y = 72.
                spriteBatch.DrawString(_font, lines[i], new Vector2(20, 20 + i * 26), Color.White);
            }
            spriteBatch.End();
        }
    }
}
