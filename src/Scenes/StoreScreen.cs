/*
 * Runs an immediate-mode store screen that is rebuilt on every Update call. Each frame it first
 * collects any finished background tasks: checkout or billing link, family code redemption, family
 * code list and account refresh. It then decides whether to start another account refresh, and
 * then lays out one view. The purchase confirmation, family plan, account deletion and main store
 * views are checked in that order, and the first that applies returns early. Buying goes through a
 * confirmation step that gathers age and guardian consent before StoreService opens a checkout
 * link in the browser; afterwards the screen polls the account until the XP balance rises or five
 * minutes pass.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using WelneLia.Core.Input;
using WelneLia.Core.Net;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// Subscriptions, one-off packs, the family plan, billing management and account deletion, paid through Stripe.
    /// </summary>
    public sealed class StoreScreen : ImmediateScreen
    {
        protected override UiArea Area => UiArea.Default;

        /// <summary>
        /// Pending checkout or billing-portal link. The same field serves both, and _manage tells
        /// them apart when it completes.
        /// </summary>
        private Task<CheckoutResult> _checkout;
        /// <summary>
        /// Pending account refresh. Null means none is in flight, which is the condition for
        /// starting the next poll or automatic refresh.
        /// </summary>
        private Task<bool> _refresh;
        /// <summary>
        /// Pending family code redemption. Its result is null on success and otherwise a message to
        /// show.
        /// </summary>
        private Task<string> _redeem;
        private Task<FamilyCode[]> _codesTask;
        /// <summary>
        /// _family switches Update to the family plan view. _familyCheckout marks a pending family
        /// checkout, so its completion schedules a code list reload instead of XP polling.
        /// </summary>
        private bool _family;
        private bool _familyCheckout;
        /// <summary>
        /// Earliest UTC time at which the family view may fetch the code list again.
        /// </summary>
        private DateTime _nextCodes;
        private bool _familyYearly;
        private FamilyCode[] _codes = Array.Empty<FamilyCode>();
        private TextInput _codeInput;
        /// <summary>
        /// Player count for the family plan, kept between 2 and 5 by the enable conditions on the
        /// minus and plus buttons.
        /// </summary>
        private int _familyKids = 2;
        /// <summary>
        /// Product awaiting confirmation. While it is set, Update shows only the confirmation view.
        /// </summary>
        private GameProduct _confirm;
        private bool _confirmDelete;
        private bool _manage;
        /// <summary>
        /// Together with _nextPoll and _pollUntil this drives post-checkout polling: a refresh
        /// every 4 seconds or on regaining focus, for up to 5 minutes.
        /// </summary>
        private bool _awaitingPayment;
        private bool _offlineDemo;
        private DateTime _nextPoll;
        private DateTime _pollUntil;
        /// <summary>
        /// Next time for the 8 second background refresh used when no payment is awaited.
        /// </summary>
        private DateTime _nextAuto;
        private TextInput _dobInput;
        private TextInput _parentEmailInput;
        /// <summary>
        /// Guardian consent checkbox state, cleared each time a product is picked for confirmation.
        /// </summary>
        private bool _adultOk;
        /// <summary>
        /// XP balance when the checkout link opened. A refresh showing a higher balance ends the
        /// wait.
        /// </summary>
        private int _xpBeforeCheckout;

        /// <summary>
        /// Disposes the three text inputs created in OnLoaded, so it relies on OnLoaded having run
        /// first.
        /// </summary>
        public override void UnloadContent()
        {
            _dobInput.Dispose();
            _parentEmailInput.Dispose();
            _codeInput.Dispose();
            base.UnloadContent();
        }

        protected override void OnLoaded()
        {
            _dobInput = new TextInput(Window, new Rectangle(0, 0, 260, 40), false) { Placeholder = "MM/DD/YYYY", MaxLength = 10 };
            _parentEmailInput = new TextInput(Window, new Rectangle(0, 0, 420, 40), false) { Placeholder = "parent@example.com", MaxLength = 120 };
            _codeInput = new TextInput(Window, new Rectangle(0, 0, 260, 40), false) { Placeholder = "Family code", MaxLength = 12 };
            // Starts an account refresh at once and schedules the first background refresh 8
            // seconds later.
            if (!_offlineDemo) _refresh = StoreService.RefreshAsync();
            _nextAuto = DateTime.UtcNow.AddSeconds(8);
        }

        /// <summary>
        /// Starts true so the first frame is not taken for the window coming back into focus.
        /// </summary>
        private bool _wasActive = true;

        public override void Update(GameTime gameTime)
        {
            BeginFrame();
            var panel = PanelBounds;
            // Content column inset 30 pixels from each side of the panel.
            int x = panel.X + 30, w = panel.Width - 60;
            var now = DateTime.UtcNow;

            // checkout or billing link ready
            if (_checkout is { IsCompleted: true })
            {
                // A faulted task becomes an error result, so both failure paths share the message
                // branch below.
                var result = _checkout.IsFaulted ? new CheckoutResult(null, "Something went wrong. Please try again.") : _checkout.Result;
                _checkout = null;
                if (result.Url != null)
                {
                    if (_manage) Say("The billing page opened in your browser.");
                    else if (_familyCheckout) { _familyCheckout = false; _nextCodes = now.AddSeconds(5); Say("Checkout opened in your browser. After you pay, your family codes appear on this page."); }
                    else
                    {
                        _awaitingPayment = true;
                        // Snapshot of the balance, so a later refresh can tell that the purchase
                        // has been credited.
                        _xpBeforeCheckout = XpMeter.Instance.DisplayBalance;
                        _pollUntil = now.AddMinutes(5);
                        _nextPoll = now.AddSeconds(4);
                        Say("Checkout opened in your browser. Come back here when you've paid: your XP appears in a few seconds.");
                    }
                    PlatformBridge.OpenUrl(result.Url);
                }
                else Say(result.Error ?? "Checkout isn't available right now.", false);
                // Cleared whatever the outcome, so the next completed checkout is not mistaken for
                // a billing link.
                _manage = false;
            }
            if (_redeem is { IsCompleted: true })
            {
                // A faulted redemption becomes an error message; otherwise the task's string is
                // null on success.
                var error = _redeem.IsFaulted ? "Couldn't use that code right now. Try again in a moment." : _redeem.Result;
                _redeem = null;
                // Success clears the entry box and refreshes the account so the new plan and XP
                // appear.
                if (error == null) { _codeInput.Text = ""; Say("You're in! Your family plan is active and your XP is on its way."); _refresh = StoreService.RefreshAsync(); }
                else Say(error, false);
            }
            if (_codesTask is { IsCompleted: true })
            {
                // On failure the previous code list stays on screen.
                if (!_codesTask.IsFaulted) _codes = _codesTask.Result;
                _codesTask = null;
            }
            if (_refresh is { IsCompleted: true })
            {
                bool ok = !_refresh.IsFaulted && _refresh.Result;
                _refresh = null;
                // While a payment is awaited a failed refresh stays silent, because polling
                // retries it.
                if (!ok && !_awaitingPayment) Say("Couldn't reach the Skylark servers. Showing the last known balance.", false);
                else if (ok && _awaitingPayment && XpMeter.Instance.DisplayBalance > _xpBeforeCheckout)
                {
                    _awaitingPayment = false;
                    // N0 uses the current culture, so 12345 shows as 12,345 in English. Cultures
                    // whose group separator is a no-break space have it swapped for a plain space.
                    Say($"Thank you! You now have {XpMeter.Instance.DisplayBalance:N0} XP.".Replace('\u00A0', ' '));
                }
            }

            // watch for payment in the browser: when the game window comes back to the front after a
            // checkout (or at a slow interval while waiting), refresh until the renewal or purchase lands
            bool active = WindowFocus.IsActive;
            if (_awaitingPayment && _refresh == null)
            {
                // A refresh starts on the inactive-to-active focus edge or when the 4 second timer
                // runs out. Either way the next poll moves 4 seconds ahead.
                if ((active && !_wasActive) || now >= _nextPoll) { _nextPoll = now.AddSeconds(4); _refresh = StoreService.RefreshAsync(); }
                // After five minutes polling stops, and the 8 second automatic refresh takes over
                // again.
                if (now > _pollUntil) _awaitingPayment = false;
            }
            else if (_refresh == null && !_offlineDemo && now >= _nextAuto)
            {
                _nextAuto = now.AddSeconds(8);
                _refresh = StoreService.RefreshAsync();
            }
            // Remembering this frame's focus lets the next frame detect the inactive-to-active
            // edge.
            _wasActive = active;

            var account = StoreService.Current;
            // Any pending checkout or billing link disables the pay and manage buttons.
            bool busy = _checkout != null;

            // confirmation before anything can be paid for
            if (_confirm != null)
            {
                Frame2("Confirm your purchase", "Payment is taken by Stripe on a secure page. The game never sees your card.");
                var box = new Rectangle(x + 100, panel.Y + 86, w - 200, 530);
                Card(box, true);
                Text(_confirm.Title, box.X + 24, box.Y + 20, Theme.Text);
                Text(_confirm.Kind == ProductKind.Family ? $"{_confirm.PriceText}   -   {_confirm.XpText}"
                    : $"{_confirm.PriceText}   -   {_confirm.XpText}   ({_confirm.TimeText} of play)", box.X + 24, box.Y + 20 + Font.LineSpacing + 6, Theme.Text);
                // Starts below the title and price lines: two line heights with their spacing,
                // plus 10 pixels.
                int yy = box.Y + 20 + 2 * (Font.LineSpacing + 6) + 10;
                string detail = _confirm.Kind == ProductKind.Family
                    ? $"After you pay you get {_confirm.Kids} codes, one for each player. Each player opens the Store on their own Skylark account, chooses Family plan, and enters a code. The plan renews automatically until you cancel it (use Manage subscription in this Store); each player gets 2,000 XP every month."
                    : _confirm.Kind == ProductKind.Subscription
                        ? "The subscription renews automatically until you cancel it (use Manage subscription in this Store). Each month adds XP to your balance; unused XP never expires."
                        : "A one-off payment. The XP is added to your balance and never expires.";
                yy += Wrapped(detail, box.X + 24, yy, box.Width - 48, Theme.TextMuted) + 6;
                // Age must be entered when there is no account yet or its age is unknown. Minor
                // status then comes from the typed date, and an unparsable date does not count as
                // a minor.
                bool needAge = account == null || !account.AgeKnown;
                bool minor = needAge
                    ? (AgeRules.TryParseBirthDate(_dobInput.Text, out var b) && AgeRules.Band(b, DateTime.Today) == AgeBand.Minor)
                    : account!.IsMinor;
                if (needAge)
                {
                    Text("Your date of birth (MM/DD/YYYY)", box.X + 24, yy, Theme.Text);
                    // Bounds are set every frame because the input's position depends on the
                    // wrapped text above it.
                    _dobInput.Bounds = new Rectangle(box.X + 24, yy + Font.LineSpacing + 6, 260, 40);
                    yy += Font.LineSpacing + 6 + 40 + 12;
                    _dobInput.Update();
                    AddDraw(sb => _dobInput.Draw(sb, Font));
                }

                if (minor)
                {
                    yy += Wrapped("You are under 18, so a parent or guardian needs to do this step: please hand them the device. Receipts and renewal notices go to their email.", box.X + 24, yy, box.Width - 48, Theme.Warning);
                    Text("Parent or guardian's email", box.X + 24, yy, Theme.Text);
                    _parentEmailInput.Bounds = new Rectangle(box.X + 24, yy + Font.LineSpacing + 6, 420, 40);
                    yy += Font.LineSpacing + 6 + 40 + 10;
                    _parentEmailInput.Update();
                    AddDraw(sb => _parentEmailInput.Draw(sb, Font));
                    // The checkbox is a button whose label shows [x] or [ ] and which flips
                    // _adultOk on each click.
                    if (Btn("adult", (_adultOk ? "[x] " : "[ ] ") + "I am this player's parent or guardian, I am 18 or over, and I agree to this purchase", new Rectangle(box.X + 24, yy, box.Width - 48, 40), ButtonStyle.Secondary))
                        _adultOk = !_adultOk;
                }

                Wrapped("By paying you agree to the Terms of use and the refund policy (buttons in the Store).", box.X + 24, box.Bottom - 118, box.Width - 48, Theme.TextMuted);
                // PurchaseBlocker returns a message while the purchase may not go ahead. The pay
                // button stays disabled until it returns null.
                string blocker = AgeRules.PurchaseBlocker(account, _dobInput.Text, _parentEmailInput.Text, _adultOk, DateTime.Today);
                if (blocker != null) Wrapped(blocker, box.X + 24, box.Bottom - 92, box.Width - 48, Theme.Warning);
                if (Btn("yes", "Pay " + _confirm.PriceText + " with Stripe", new Rectangle(box.X + 24, box.Bottom - 62, 300, 46), ButtonStyle.Primary, !busy && blocker == null))
                {
                    // The birth date is sent only when it was asked for here; otherwise null is
                    // passed.
                    DateTime? dob = needAge && AgeRules.TryParseBirthDate(_dobInput.Text, out var parsed) ? parsed : null;
                    _familyCheckout = _confirm.Kind == ProductKind.Family;
                    // Parent email and consent go only with a minor's purchase, so an adult
                    // checkout sends null and false.
                    _checkout = StoreService.StartCheckoutAsync(_confirm, dob, minor ? _parentEmailInput.Text : null, minor && _adultOk);
                    Say("Opening checkout...");
                    // Clearing _confirm leaves the confirmation view on the next frame while the
                    // checkout task runs.
                    _confirm = null;
                }
                if (Btn("no", "Cancel", new Rectangle(box.Right - 24 - 160, box.Bottom - 62, 160, 46), ButtonStyle.Secondary)) _confirm = null;
                MessageLine();
                // Returning here keeps the main store buttons from being laid out or clicked
                // behind the confirmation.
                return;
            }

            // Checked after confirmation, so a family plan chosen here still passes through the
            // confirmation view first.
            if (_family) { FamilyView(panel, x, w, busy); return; }

            if (_confirmDelete)
            {
                Frame2("Delete your account?", "This removes your Skylark account, XP, subscription record and cloud saves. It cannot be undone.");
                var box = new Rectangle(x + 120, panel.Y + 140, w - 240, 220);
                Card(box, false, true);
                Wrapped("Your save on this device is not touched, but you will not be able to sign in again. If you have a game subscription, cancel it first with Manage subscription.", box.X + 24, box.Y + 24, box.Width - 48, Theme.Text);
                // Deletion runs without being awaited. Its outcome arrives through Say or by
                // leaving for the login screen.
                if (Btn("del", "Delete my account", new Rectangle(box.X + 24, box.Bottom - 70, 260, 46), ButtonStyle.Danger)) { _confirmDelete = false; _ = DeleteAsync(); }
                if (Btn("keep", "Keep my account", new Rectangle(box.Right - 24 - 220, box.Bottom - 70, 220, 46), ButtonStyle.Secondary)) _confirmDelete = false;
                MessageLine();
                return;
            }

            // If Frame returns false, nothing else is laid out this frame.
            if (!Frame("Store", "Subscriptions and XP for more play time. 4 XP buys 1 minute of play.")) return;

            int balance = XpMeter.Instance.DisplayBalance;
            var summary = new Rectangle(x, panel.Y + 84, w, 84);
            Card(summary);
            // Invariant culture always groups with commas, so 2000 shows as 2,000.
            Text($"Your XP: {balance.ToString("N0", CultureInfo.InvariantCulture)}   ({GameCatalog.HoursText(balance)} of play)", summary.X + 16, summary.Y + 10);
            Wrapped(account?.PlanText ?? "Checking your account...", summary.X + 16, summary.Y + 10 + Font.LineSpacing + 6, summary.Width - 32, Theme.TextMuted);
            int yPos = summary.Bottom + 10;

            var offered = account?.Offered;
            int subCount = 0, packCount = 0;
            // Splits offered products into subscriptions and everything else. Both counts stay
            // zero while the account hasn't loaded, because offered is then null.
            if (offered != null) foreach (var p in offered) { if (p.Kind == ProductKind.Subscription) subCount++; else packCount++; }
            if (subCount > 0)
            {
                // Two columns with a 12 pixel gap: for w of 1000 each card is 494 wide. col
                // advances only for subscriptions, so their cards pack from the left.
                int cardW = (w - 12) / 2;
                int col = 0;
                foreach (var product in offered) { if (product.Kind != ProductKind.Subscription) continue; ProductCard(product, new Rectangle(x + col * (cardW + 12), yPos, cardW, 140), "Subscribe", busy); col++; }
                yPos += 150;
            }
            if (packCount > 0)
            {
                var packs = GameCatalog.Packs;
                // Four columns with three 12 pixel gaps: for w of 1000 each card is 241 wide, and
                // 4 x 241 + 3 x 12 = 1000. The offered count only decides whether the row shows;
                // the cards come from GameCatalog.Packs.
                int cardW = (w - 36) / 4;
                for (int i = 0; i < packs.Count; i++) ProductCard(packs[i], new Rectangle(x + i * (cardW + 12), yPos, cardW, 140), "Buy", busy);
                yPos += 148;
            }
            else if (account != null) yPos += Wrapped("XP packs are for subscribers and Skylark Platinum members. A subscription includes 2,000 XP every month.", x, yPos, w, Theme.TextMuted) + 8;

            yPos += Wrapped(account is { IsMinor: true }
                ? "Receipts and renewal notices go to your parent or guardian" + (string.IsNullOrEmpty(account.ParentEmail) ? "" : $" ({account.ParentEmail})") + "."
                : "Under 18? A parent or guardian must agree to any purchase.", x, yPos, w, Theme.TextMuted);
            Wrapped(_refresh != null ? "Updating your balance..." : "Your balance updates by itself, including after you pay in the browser.", x, yPos + 6, w, Theme.TextMuted);

            int ay = panel.Bottom - 104;
            int ax = x;
            // Opening the family view also fetches the buyer's code list at once, regardless of
            // _nextCodes.
            if (Btn("family", "Family plan", new Rectangle(ax, ay - 50, 250, 42), ButtonStyle.Primary, !_offlineDemo)) { _family = true; _codesTask = StoreService.GetFamilyCodesAsync(); }
            if (account is { CanManagePlan: true } && Btn("manage", "Manage subscription", new Rectangle(ax, ay, 250, 42), ButtonStyle.Secondary, !busy))
            { _manage = true; _checkout = StoreService.ManageSubscriptionAsync(); }
            // Right-hand buttons are placed leftward from the panel edge. Delete ends 30 pixels
            // in, and each step of 142 leaves a 12 pixel gap before the next 130 pixel button.
            int rx = panel.Right - 30;
            rx -= 170;
            if (Btn("delete", "Delete account", new Rectangle(rx, ay, 170, 42), ButtonStyle.Danger)) _confirmDelete = true;
            rx -= 110 + 32;
            if (Btn("privacy", "Privacy policy", new Rectangle(rx, ay, 130, 42), ButtonStyle.Secondary)) PlatformBridge.OpenUrl("https://skylark-game.example/privacy-policy.html");
            rx -= 128 + 14;
            if (Btn("refunds", "Refund policy", new Rectangle(rx, ay, 130, 42), ButtonStyle.Secondary)) PlatformBridge.OpenUrl("https://skylark-game.example/terms-of-use.html#game-refunds");
            rx -= 128 + 14;
            if (Btn("terms", "Terms of use", new Rectangle(rx, ay, 130, 42), ButtonStyle.Secondary)) PlatformBridge.OpenUrl("https://skylark-game.example/terms-of-use.html");
            MessageLine();
        }

        private void ProductCard(GameProduct product, Rectangle r, string verb, bool busy)
        {
            // Passes true to Card only for the catalog's BestValue and SubYear products.
            Card(r, product == GameCatalog.BestValue || product == GameCatalog.SubYear);
            Text(product.Title, r.X + 14, r.Y + 8);
            Text(product.PriceText, r.X + 14, r.Y + 8 + Font.LineSpacing + 2);
            Text(product.XpText, r.X + 14, r.Y + 8 + 2 * (Font.LineSpacing + 2), Theme.TextMuted);
            // The button id includes the product id, so each card's button stays distinct.
            if (Btn("buy_" + product.Id, verb, new Rectangle(r.X + 14, r.Bottom - 12 - 36, r.Width - 28, 36), ButtonStyle.Primary, !busy && !_offlineDemo))
            {
                _confirm = product;
                // Consent is reset so it has to be given again for each product.
                _adultOk = false;
                // prefill the parent email from last time
                if (string.IsNullOrEmpty(_parentEmailInput.Text))
                {
                    var saved = StoreService.Current?.ParentEmail;
                    if (!string.IsNullOrEmpty(saved)) _parentEmailInput.Text = saved;
                }
            }
        }

        /// <summary>Family plan: player count and billing switcher, code entry, and the buyer's codes.</summary>
        private void FamilyView(Rectangle p, int x, int w, bool busy)
        {
            // While this view is open and no fetch is pending, codes reload every 6 seconds. A
            // family checkout delays the next fetch until 5 seconds after its link opens.
            if (_codesTask == null && !_offlineDemo && DateTime.UtcNow >= _nextCodes) { _nextCodes = DateTime.UtcNow.AddSeconds(6); _codesTask = StoreService.GetFamilyCodesAsync(); }
            Frame2("Family plan", "2 to 5 players, one code each. Every player gets their own 2,000 XP every month.");
            var box = new Rectangle(x, p.Y + 86, w, 232);
            Card(box, true);
            int bx = box.X + 20, by = box.Y + 16;
            Text("Players", bx, by + 8);
            if (Btn("fk_minus", "-", new Rectangle(bx + 110, by, 44, 40), ButtonStyle.Secondary, _familyKids > 2)) _familyKids--;
            Text(_familyKids.ToString(CultureInfo.InvariantCulture), bx + 170, by + 8);
            if (Btn("fk_plus", "+", new Rectangle(bx + 200, by, 44, 40), ButtonStyle.Secondary, _familyKids < 5)) _familyKids++;
            // The discount percentage comes from the catalog for the current player count.
            Text($"{GameCatalog.FamilyDiscountPercent(_familyKids)}% off for {_familyKids} players", bx + 270, by + 8, Theme.Success);
            by += 54;
            Text("Billing", bx, by + 8);
            if (Btn("fb_month", "Monthly", new Rectangle(bx + 110, by, 150, 40), _familyYearly ? ButtonStyle.Secondary : ButtonStyle.Primary)) _familyYearly = false;
            if (Btn("fb_year", "Yearly", new Rectangle(bx + 270, by, 150, 40), _familyYearly ? ButtonStyle.Primary : ButtonStyle.Secondary)) _familyYearly = true;
            by += 54;
            var chosen = GameCatalog.Family(_familyKids, _familyYearly);
            // Monthly price per player: for 6000 cents, 3 players and yearly billing, 6000 / 3 /
            // 12 / 100 = 1.666..., shown as 1.67.
            double perMonthKid = chosen.Cents / (double)_familyKids / (_familyYearly ? 12 : 1) / 100.0;
            Text(chosen.PriceText + "   ($" + perMonthKid.ToString("0.00", CultureInfo.InvariantCulture) + " a month for each player)", bx, by);
            by += Font.LineSpacing + 8;
            Wrapped("After you pay you get one code for each player. Each player opens the Store on their own Skylark account, chooses Family plan and enters a code.", bx, by, box.Width - 40 - 230, Theme.TextMuted);
            if (Btn("fbuy", "Buy family plan", new Rectangle(box.Right - 20 - 210, box.Bottom - 16 - 44, 210, 44), ButtonStyle.Primary, !busy && !_offlineDemo))
            {
                // Uses the same confirmation and checkout path as any product; its Kind marks the
                // checkout as a family one.
                _confirm = chosen;
                _adultOk = false;
                if (string.IsNullOrEmpty(_parentEmailInput.Text))
                {
                    var saved = StoreService.Current?.ParentEmail;
                    if (!string.IsNullOrEmpty(saved)) _parentEmailInput.Text = saved;
                }
            }

            var redeemBox = new Rectangle(x, box.Bottom + 14, w, 132);
            Text("Have a code? Enter it here to join a family plan.", x, redeemBox.Y);
            _codeInput.Bounds = new Rectangle(x, redeemBox.Y + Font.LineSpacing + 8, 260, 40);
            _codeInput.Update();
            AddDraw(sb => _codeInput.Draw(sb, Font));
            // Enabled only with no redemption pending and a code that is not blank after trimming.
            // The untrimmed text is what gets sent.
            if (Btn("fredeem", "Use code", new Rectangle(x + 276, redeemBox.Y + Font.LineSpacing + 8, 150, 40), ButtonStyle.Primary, _redeem == null && _codeInput.Text.Trim().Length > 0 && !_offlineDemo))
            { _redeem = StoreService.RedeemFamilyCodeAsync(_codeInput.Text); Say("Checking your code..."); }

            int yy = redeemBox.Y + Font.LineSpacing + 8 + 40 + 14;
            if (_codes.Length > 0)
            {
                Text("Your family codes (give one to each player)", x, yy);
                yy += Font.LineSpacing + 6;
                foreach (var code in _codes)
                {
                    // Used and revoked codes are muted and unused ones stand out. In the status
                    // label, revoked takes priority over used.
                    Text(code.Code, x, yy, code.Revoked || code.Used ? Theme.TextMuted : Theme.Text);
                    Text(code.Revoked ? "no longer active" : code.Used ? "used" : "not used yet", x + 190, yy, code.Revoked || code.Used ? Theme.TextMuted : Theme.Success);
                    yy += Font.LineSpacing + 4;
                }
            }
            // Leaving only clears _family, so a fetch already in flight still lands in _codes.
            if (Btn("fback", "Back to the Store", new Rectangle(p.Right - 30 - 220, p.Bottom - 104, 220, 42), ButtonStyle.Secondary)) _family = false;
            MessageLine();
        }

        /// <summary>
        /// Draws a title and a muted subtitle at the panel's top left. Unlike Frame, it returns
        /// nothing for the caller to check.
        /// </summary>
        private void Frame2(string title, string subtitle)
        {
            var panel = PanelBounds;
            Text(title, panel.X + 30, panel.Y + 24);
            Text(subtitle, panel.X + 30, panel.Y + 24 + Font.LineSpacing + 4, Theme.TextMuted);
        }

        private async Task DeleteAsync()
        {
            Say("Deleting your account...");
            // On success the session is signed out before navigating to the login screen.
            if (await StoreService.DeleteAccountAsync()) { TelnelinSession.Instance.SignOut(); Screens.NavigateTo("Login"); }
            else Say("Couldn't delete the account right now. Try again later or contact Skylark support.", false);
        }
    }
}
