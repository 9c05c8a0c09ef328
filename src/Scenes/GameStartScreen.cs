using System.Threading.Tasks;
using WelneLia.Core.Audio;
using WelneLia.Core.Net;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// The "Syncing your save..." screen. The game waits here until the save is loaded,
    /// so the very first screen the player sees is right.
    ///
    /// Where the save comes from depends on who they are:
    ///
    ///   - A signed-in player gets the best save chosen by the save service.
    ///   - A guest loads the save from disk.
    ///
    /// A failure draws a friendly message and retries instead of hanging. With no save,
    /// the player goes to character creation; otherwise to Player Home (or back into town).
    /// </summary>
    public class GameStartScreen : GameScreen
    {
        private SpriteFont _font;
        private Task<SaveSource> _loading;
        private string _failure = "";
        private string _userId, _tier = "";
        private int _xp;
        private double _retryIn;

        public override void LoadContent()
        {
            _font = Content.Load<SpriteFont>("Fonts/DebugFont");

            // Keep whoever logged in across the replacement; loading replaces the save model.
            SaveModel before = GameState.Instance.Save;
            _userId = before.UserId;
            _tier = before.SubscriptionTier;
            _xp = before.UsersXp;

            StartLoading();
        }

        private void StartLoading()
        {
            // Only the signed-in path runs on a worker thread; the guest path reads the disk at
            // once on this thread and hands back an already finished task.
            _loading = TelnelinSession.Instance.IsSignedIn
                ? Task.Run(SaveService.LoadBestAsync)
                : Task.FromResult(GameState.Instance.LoadFromDisk()
                      ? SaveSource.LocalMoreRecent : SaveSource.None);
        }

        public override void Update(GameTime gameTime)
        {
            AudioService.SetLocation("menu", 0f);
            if (_loading == null)
            {
                // A null _loading means a failure is waiting out its delay; StartLoading is called
                // again once _retryIn reaches zero.
                _retryIn -= gameTime.ElapsedGameTime.TotalSeconds;
                if (_retryIn <= 0) StartLoading();
                return;
            }

            if (!_loading.IsCompleted) return;

            // A thrown exception and a Failed result are both treated as failure; Result is read
            // only when the task did not fault.
            SaveSource source = _loading.IsFaulted ? SaveSource.Failed : _loading.Result;
            if (source == SaveSource.Failed)
            {
                // LastError is shown only for a reported failure; an exception gets the generic
                // text instead.
                _failure = _loading.IsFaulted
                    ? "Couldn't load your saved game."
                    : SaveService.LastError;
                _loading = null;

                // One network hiccup shouldn't lock the player on a loading screen.
                _retryIn = 4.0;
                return;
            }
            _loading = null;

            SaveModel restored = GameState.Instance.Save;
            restored.UserId = _userId;
            restored.SubscriptionTier = _tier;
            restored.UsersXp = _xp;

            // Resume town at the saved area and position.
            if (source != SaveSource.None
                && restored.LastPlace == "Town2D"
                && restored.TownArea.Length > 0)
            {
                Town2DScreen.NextArea = restored.TownArea;
                Town2DScreen.NextResume = new Vector2(restored.TownX, restored.TownY);
                Screens.NavigateTo("Town2D");
                return;
            }

            // No save yet: character creation; otherwise Player Home.
            Screens.NavigateTo(source == SaveSource.None ? "CharactorRoom" : "PlayerHome");
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin();

            // Once a failure has happened its text stays on screen through every later retry,
            // until navigation away.
            string message = _failure.Length > 0 ? (_failure + " Trying again...") : "Syncing your save...";
            Vector2 size = _font.MeasureString(message);
            spriteBatch.DrawString(_font, message,
                new Vector2((GraphicsDevice.Viewport.Width - size.X) / 2f,
                            (GraphicsDevice.Viewport.Height - size.Y) / 2f),
                Color.White);

            spriteBatch.End();
        }
    }
}
