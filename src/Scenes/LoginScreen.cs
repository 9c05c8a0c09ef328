/*
 * Runs the sign-in flow for the game. LoadContent starts a restore of any saved session, and each
 * Update polls the shared `_pending` task until it completes. ApplyFlowResult then turns the
 * outcome into a mode: enter the game, show the out-of-XP page, or show the sign-in form with a
 * message. `_mode` chooses which controls Update reads and Draw paints. Relayout moves every
 * control to the current centre at the start of each Update, so hit tests and drawing use the same
 * positions.
 */
using System.Threading.Tasks;
using WelneLia.Core.Audio;
using WelneLia.Core.Net;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes
{
    // The welcome + account screen: sign in, create an account, or an XP
    // store for accounts that have run out. All HTTP happens off the game
    // thread; the page just waits on a task and then draws the answer.
    public class LoginScreen : GameScreen
    {
        private SpriteFont _font;
        private KenBurnsBackground _background;
        private TextInput _emailInput, _passwordInput;
        private TextInput _regNameInput, _regEmailInput, _regPasswordInput, _regAgentInput;
        private Button _signInButton, _toRegisterButton, _createButton, _toSignInButton;
        private Button _privacyButton;
        private Button _buyXpButton, _earnAppButton, _earnMathsButton, _backButton;

        /// <summary>
        /// Starts as Restoring, which no Update case handles, so nothing takes input and Draw's
        /// default branch shows `_statusMessage` while the restore task runs.
        /// </summary>
        private Mode _mode = Mode.Restoring;
        /// <summary>
        /// Restoring and Working draw this in the middle of the panel; the forms draw it below
        /// their controls through DrawStatus, and nothing is drawn when it is empty.
        /// </summary>
        private string _statusMessage = "";
        /// <summary>
        /// Non-null while a flow is in flight. Update blocks all input until it completes, and
        /// ApplyFlowResult sets it back to null.
        /// </summary>
        private Task<FlowResult> _pending;

        /// <summary>
        /// Working plays the same role as Restoring: no input, status text only.
        /// </summary>
        private enum Mode { Restoring, SignIn, Register, Working, Blocked }
        private enum Next { Play, Blocked, Message }
        /// <summary>
        /// Message is used only when Next is Message, and a null Message means the form is shown
        /// with no error text.
        /// </summary>
        private sealed record FlowResult(Next Next, string Message = null);

        public override void LoadContent()
        {
            _font = Content.Load<SpriteFont>("Fonts/DebugFont");
            _background = new KenBurnsBackground(Content.Load<Texture2D>("Textures/TownView/TownDay"));

            // These positions come from the viewport width. Relayout replaces them with
            // `Layout.CenterX` values at the start of every Update.
            int groupX = GraphicsDevice.Viewport.Width / 2 - 150;
            _emailInput = new TextInput(Window, new Rectangle(groupX, 224, 300, 36));
            _passwordInput = new TextInput(Window, new Rectangle(groupX, 304, 300, 36), isPassword: true);
            _signInButton = new Button(new Rectangle(groupX, 364, 300, 40), "Log In");
            _toRegisterButton = new Button(new Rectangle(groupX, 414, 300, 36), "New here? Create an account");

            _regNameInput = new TextInput(Window, new Rectangle(groupX, 200, 300, 36));
            _regEmailInput = new TextInput(Window, new Rectangle(groupX, 268, 300, 36));
            _regPasswordInput = new TextInput(Window, new Rectangle(groupX, 336, 300, 36), isPassword: true);
            _regAgentInput = new TextInput(Window, new Rectangle(groupX, 374, 300, 36));
            _createButton = new Button(new Rectangle(groupX, 432, 300, 40), "Create Account");
            _toSignInButton = new Button(new Rectangle(groupX, 480, 300, 30), "Back to log in");
            _privacyButton = new Button(new Rectangle(groupX, 470, 300, 30), "Privacy policy");

            _buyXpButton = new Button(new Rectangle(groupX, 250, 300, 40), "Buy XP");
            _earnAppButton = new Button(new Rectangle(groupX, 300, 300, 40), "Earn XP in the TELNELIN app");
            _earnMathsButton = new Button(new Rectangle(groupX, 350, 300, 40), "Earn XP in the maths game");
            _backButton = new Button(new Rectangle(groupX, 410, 300, 36), "Log out");

            _statusMessage = "Checking your account...";
            // `_mode` is still Restoring here, so the "Checking your account..." text is what the
            // user sees until this task completes.
            _pending = RestoreFlowAsync();
        }

        public override void UnloadContent()
        {
            _emailInput.Dispose();
            _passwordInput.Dispose();
            _regNameInput.Dispose();
            _regEmailInput.Dispose();
            _regPasswordInput.Dispose();
            _regAgentInput.Dispose();
        }

        // ----- off-thread work --------------------------------------

        private static async Task<FlowResult> RestoreFlowAsync()
        {
            // With no restorable session this returns Message with a null text, which
            // ApplyFlowResult shows as an empty sign-in form.
            if (!await TelnelinSession.Instance.TryRestoreAsync())
                return new FlowResult(Next.Message);   // no saved login: just show the form
            return await AfterSignInAsync();
        }

        private static async Task<FlowResult> SignInFlowAsync(string email, string password)
        {
            AuthResult result = await TelnelinSession.Instance.SignInAsync(email, password);
            // A failed result with a null Error still shows a usable line instead of nothing.
            if (!result.Success)
                return new FlowResult(Next.Message, result.Error ?? "Login failed.");
            return await AfterSignInAsync();
        }

        private static async Task<FlowResult> RegisterFlowAsync(string name, string email, string password, string agentCode)
        {
            AuthResult result = await TelnelinSession.Instance.RegisterAsync(name, email, password, agentCode);
            // Only the "invalid_agent_code" error string is rewritten into user-facing text; any
            // other error is shown as the service returned it, or the fallback when null.
            if (!result.Success)
                return new FlowResult(Next.Message, result.Error == "invalid_agent_code"
                    ? "That agent code was not found. Check it, or leave it blank."
                    : result.Error ?? "Registration failed.");
            return await AfterSignInAsync();
        }

        /// <summary>
        /// Shared tail of the restore, sign-in and register flows. It links the agent code, then
        /// loads the account while claiming the monthly allowance. Next it seeds the store, copies
        /// the account into the save, and resets the XP meter. That last step must come before the
        /// `IsPlayable` check that decides the result.
        /// </summary>
        private static async Task<FlowResult> AfterSignInAsync()
        {
            // A new account that came in on an agent code gets linked to
            // that code.
            await AccountService.LinkAgentAsync();

            Entitlement entitlement = await AccountService.LoadAccountAsync(claimMonthly: true);
            // A null entitlement ends the flow at the form with a connection message; the save and
            // the meter are not touched in that case.
            if (entitlement == null)
                return new FlowResult(Next.Message, "Couldn't load your account. Check your connection and try again.");

            StoreService.Seed(entitlement);

            SaveModel save = GameState.Instance.Save;
            save.UserId = TelnelinSession.Instance.UserId;
            save.UsersXp = entitlement.Xp;
            // An account flagged as subscribed but reporting the Free tier is stored as Paid. Any
            // other case stores its tier unchanged, so Free without a subscription stays Free.
            save.SubscriptionTier = (entitlement.HasSubscription && entitlement.Tier == MemberTier.Free
                ? MemberTier.Paid : entitlement.Tier).ToString();
            XpMeter.Instance.Reset(entitlement);

            // Play sends ApplyFlowResult straight to GameStart. Blocked opens the out-of-XP page.
            return new FlowResult(XpMeter.Instance.IsPlayable ? Next.Play : Next.Blocked);
        }

        // ----- update / draw ----------------------------------------

        private void Relayout()
        {
            // Subtracting half of the 300-pixel control width centres the column. With `CenterX`
            // 640, every control starts at x 490.
            int groupX = Layout.CenterX - 150;   // inputs/buttons are 300 wide
            _emailInput.Bounds = new Rectangle(groupX, 224, 300, 36);
            _passwordInput.Bounds = new Rectangle(groupX, 304, 300, 36);
            _signInButton.Bounds = new Rectangle(groupX, 364, 300, 40);
            _toRegisterButton.Bounds = new Rectangle(groupX, 414, 300, 36);

            _regNameInput.Bounds = new Rectangle(groupX, 188, 300, 36);
            _regEmailInput.Bounds = new Rectangle(groupX, 250, 300, 36);
            _regPasswordInput.Bounds = new Rectangle(groupX, 312, 300, 36);
            _regAgentInput.Bounds = new Rectangle(groupX, 374, 300, 36);
            _createButton.Bounds = new Rectangle(groupX, 478, 300, 40);
            _toSignInButton.Bounds = new Rectangle(groupX, 524, 300, 30);
            // In Register the privacy link sits at 560, below the back button that ends at 554. On
            // the sign-in form it sits at 462, under the create-account link.
            _privacyButton.Bounds = new Rectangle(groupX, _mode == Mode.Register ? 560 : 462, 300, 30);

            _buyXpButton.Bounds = new Rectangle(groupX, 250, 300, 40);
            _earnAppButton.Bounds = new Rectangle(groupX, 300, 300, 40);
            _earnMathsButton.Bounds = new Rectangle(groupX, 350, 300, 40);
            // When a subscription is needed, the two earn buttons are hidden, so Log out moves up
            // into the slot the first of them would use.
            _backButton.Bounds = new Rectangle(groupX, XpMeter.Instance.NeedsSubscription ? 300 : 410, 300, 36);
        }

        public override void Update(GameTime gameTime)
        {
            // This runs before any input check, so a click is tested against the same bounds Draw
            // uses this frame.
            Relayout();
            AudioService.SetLocation("menu");
            _background.Update(gameTime);

            if (_pending != null)
            {
                // A faulted or cancelled task is mapped to a generic message rather than reading
                // Result, since Result on such a task rethrows the exception on the game thread.
                if (_pending.IsCompleted)
                    ApplyFlowResult(_pending.IsFaulted || _pending.IsCanceled
                        ? new FlowResult(Next.Message, "Something went wrong. Please try again.")
                        : _pending.Result);
                return;     // no input while HTTP is in flight
            }

            // Restoring and Working have no case here, so they take no input even when `_pending`
            // is null.
            switch (_mode)
            {
                case Mode.SignIn:
                    _emailInput.Update(); _passwordInput.Update();
                    // The else-if chain handles at most one button per frame; buttons after a
                    // clicked one are not updated that frame.
                    if (_privacyButton.UpdateAndCheckClicked())
                        PlatformBridge.OpenUrl("https://game-studio.example/privacy-policy.html");
                    else if (_signInButton.UpdateAndCheckClicked())
                        Begin(SignInFlowAsync(_emailInput.Text.Trim(), _passwordInput.Text), "Logging in...");
                    else if (_toRegisterButton.UpdateAndCheckClicked())
                        SwitchMode(Mode.Register);
                    break;

                case Mode.Register:
                    _regNameInput.Update(); _regEmailInput.Update(); _regPasswordInput.Update(); _regAgentInput.Update();
                    if (_privacyButton.UpdateAndCheckClicked())
                        PlatformBridge.OpenUrl("https://game-studio.example/privacy-policy.html");
                    else if (_createButton.UpdateAndCheckClicked())
                        TryRegister();
                    else if (_toSignInButton.UpdateAndCheckClicked())
                        SwitchMode(Mode.SignIn);
                    break;

                case Mode.Blocked:
                    // Checked every frame, so XP gained through the Store screen pushed below lets
                    // the user in without a new sign-in.
                    if (XpMeter.Instance.IsPlayable)
                    {
                        // A store purchase earlier in this session refreshed
                        // XP (and maybe upgraded membership): this screen
                        // lets the user in by itself from then on.
                        Screens.NavigateTo("GameStart");
                        break;
                    }
                    // The earn buttons are tested only when no subscription is needed, matching
                    // Draw, which hides them in that case.
                    bool needsSubscription = XpMeter.Instance.NeedsSubscription;
                    if (_buyXpButton.UpdateAndCheckClicked())
                        Screens.Push("Store");
                    else if (!needsSubscription && _earnAppButton.UpdateAndCheckClicked())
                        PlatformBridge.OpenUrl("https://game-studio.example/download");
                    else if (!needsSubscription && _earnMathsButton.UpdateAndCheckClicked())
                        PlatformBridge.OpenUrl("https://game-studio.example/maths-game-download");
                    else if (_backButton.UpdateAndCheckClicked())
                    {
                        // Signing out and returning to SignIn also clears the status text, so the
                        // form opens empty of messages.
                        TelnelinSession.Instance.SignOut();
                        SwitchMode(Mode.SignIn);
                    }
                    break;
            }
        }

        /// <summary>
        /// Checks the registration fields locally and starts the register flow only when they pass;
        /// a failure keeps Register mode and shows the hint under the form.
        /// </summary>
        private void TryRegister()
        {
            string name = _regNameInput.Text.Trim();
            string email = _regEmailInput.Text.Trim();
            string password = _regPasswordInput.Text;
            string agentCode = _regAgentInput.Text.Trim();

            // The email test only looks for an '@', and the password is measured untrimmed. For
            // example, "abc1234" (7 characters) is rejected and "abc12345" passes.
            if (name.Length == 0 || !email.Contains('@') || password.Length < 8)
            {
                _statusMessage = "Enter a name, a valid email, and a password of at least 8 characters.";
                return;
            }
            // An agent field left blank, or holding only spaces, becomes null rather than an empty
            // string.
            Begin(RegisterFlowAsync(name, email, password, agentCode.Length == 0 ? null : agentCode), "Creating your account...");
        }

        /// <summary>
        /// Setting Working before storing the task keeps the forms from being updated or drawn
        /// while the request is in flight; Draw shows `message` instead.
        /// </summary>
        private void Begin(Task<FlowResult> task, string message)
        {
            _mode = Mode.Working;
            _statusMessage = message;
            _pending = task;
        }

        private void SwitchMode(Mode mode)
        {
            _mode = mode;
            _statusMessage = "";
        }

        /// <summary>
        /// `_pending` is cleared first so the next Update goes back to normal input handling.
        /// </summary>
        private void ApplyFlowResult(FlowResult result)
        {
            _pending = null;
            switch (result.Next)
            {
                case Next.Play:
                    Screens.NavigateTo("GameStart");
                    break;
                case Next.Blocked:
                    // Starts a sync of the XP meter before the blocked page shows, so the
                    // per-frame `IsPlayable` check can later let the user in.
                    XpMeter.Instance.SyncSoon();
                    SwitchMode(Mode.Blocked);
                    break;
                // Every message result returns to the sign-in form, including a failed
                // registration. The register fields keep their text if the user switches back.
                default:
                    _mode = Mode.SignIn;
                    _statusMessage = result.Message ?? "";
                    break;
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.LinearClamp
            );

            _background.Draw(spriteBatch, GraphicsDevice.Viewport);

            int width = GraphicsDevice.Viewport.Width;
            int panelWidth = 460;
            // The panel is 590 tall in Register, to fit the status line at 592, and 560 otherwise.
            Rectangle panel = new Rectangle(width / 2 - panelWidth / 2, 70, panelWidth, _mode == Mode.Register ? 590 : 560);
            spriteBatch.Draw(Pixel.Get(GraphicsDevice), panel, new Color(15, 18, 28, 200));

            // Restoring and Working fall to the log-in heading.
            string heading = _mode switch
            {
                Mode.Register => "TELNELIN Game - Create Account",
                Mode.Blocked => XpMeter.Instance.NeedsSubscription ? "Subscribe to keep playing" : "You're out of XP",
                _ => "TELNELIN Game - Log In"
            };
            spriteBatch.DrawString(_font, heading,
                new Vector2(width / 2f - _font.MeasureString(heading).X / 2f, 100), Color.White);

            switch (_mode)
            {
                case Mode.SignIn:
                    Label(spriteBatch, "Email", _emailInput);
                    _emailInput.Draw(spriteBatch, _font);
                    Label(spriteBatch, "Password", _passwordInput);
                    _passwordInput.Draw(spriteBatch, _font);
                    _signInButton.Draw(spriteBatch, _font);
                    _toRegisterButton.Draw(spriteBatch, _font);
                    _privacyButton.Draw(spriteBatch, _font);
                    DrawWrapped(spriteBatch, "Create an account and play free for 1 hour. TELNELIN Platinum members play free too: just log in with your TELNELIN app account (no game subscription needed).",
                        width / 2 - 200, 500, 400, new Color(190, 205, 230));
                    DrawStatus(spriteBatch, 574, Color.OrangeRed);
                    break;

                case Mode.Register:
                    Label(spriteBatch, "Name", _regNameInput);
                    _regNameInput.Draw(spriteBatch, _font);
                    Label(spriteBatch, "Email", _regEmailInput);
                    _regEmailInput.Draw(spriteBatch, _font);
                    Label(spriteBatch, "Password (8+ characters)", _regPasswordInput);
                    _regPasswordInput.Draw(spriteBatch, _font);
                    Label(spriteBatch, "Agent code (optional - blank if none)", _regAgentInput);
                    _regAgentInput.Draw(spriteBatch, _font);
                    DrawWrapped(spriteBatch, "Anyone can play. Under 18? A parent or guardian takes care of any payment.",
                        width / 2 - 200, 418, 400);
                    _createButton.Draw(spriteBatch, _font);
                    _toSignInButton.Draw(spriteBatch, _font);
                    _privacyButton.Draw(spriteBatch, _font);
                    DrawStatus(spriteBatch, 592, Color.OrangeRed);
                    break;

                case Mode.Blocked:
                    bool needsSubscription = XpMeter.Instance.NeedsSubscription;
                    // The label is chosen at draw time, so it follows `NeedsSubscription` as it
                    // changes.
                    _buyXpButton.Text = needsSubscription ? "See subscriptions" : "Buy XP";
                    DrawWrapped(spriteBatch,
                        needsSubscription
                            ? "Your free hour of play is used up. A game subscription includes 2,000 XP every month. This page lets you in by itself as soon as your account can play."
                            : "You've used all your XP. Pick a way to get more: this page lets you in by itself as soon as your balance allows it.",
                        width / 2 - 200, 150, 400);
                    _buyXpButton.Draw(spriteBatch, _font);
                    if (!needsSubscription)
                    {
                        _earnAppButton.Draw(spriteBatch, _font);
                        _earnMathsButton.Draw(spriteBatch, _font);
                    }
                    _backButton.Draw(spriteBatch, _font);
                    break;

                // Restoring and Working draw only the status text, with no controls.
                default:
                    DrawWrapped(spriteBatch, _statusMessage, width / 2 - 200, 240, 400);
                    break;
            }

            spriteBatch.End();
        }

        private void Label(SpriteBatch spriteBatch, string text, TextInput input)
        {
            // Labels sit 24 pixels above their input's current bounds, so they follow Relayout.
            spriteBatch.DrawString(_font, text, new Vector2(input.Bounds.X, input.Bounds.Y - 24), Color.White);
        }

        private void DrawStatus(SpriteBatch spriteBatch, int y, Color color)
        {
            if (string.IsNullOrEmpty(_statusMessage)) return;
            DrawWrapped(spriteBatch, _statusMessage, GraphicsDevice.Viewport.Width / 2 - 200, y, 400, color);
        }

        /// <summary>
        /// Greedy word wrap: each word is added to the line until the measured width would exceed
        /// `maxWidth`, then the line is drawn and the next one starts 4 pixels below the font's
        /// line spacing. A single word wider than `maxWidth` still goes on a line of its own,
        /// because a line is only broken when it already holds text. Text is split on single
        /// spaces, so a double space makes an empty word.
        /// </summary>
        private void DrawWrapped(SpriteBatch spriteBatch, string text, int x, int y, int maxWidth, Color? color = null)
        {
            Color c = color ?? Color.White;
            string line = "";
            foreach (string word in text.Split(' '))
            {
                string test = line.Length == 0 ? word : line + " " + word;
                if (_font.MeasureString(test).X > maxWidth && line.Length > 0)
                {
                    spriteBatch.DrawString(_font, line, new Vector2(x, y), c);
                    y += _font.LineSpacing + 4;
                    line = word;
                }
                else line = test;
            }
            // Draws the last partial line, which the loop never emits.
            if (line.Length > 0) spriteBatch.DrawString(_font, line, new Vector2(x, y), c);
        }
    }
}
