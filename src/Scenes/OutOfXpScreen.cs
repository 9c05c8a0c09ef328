/*
 * Blocks play with a card that explains why play cannot go on and offers the matching way forward,
 * and closes itself once the shared XP meter says play is allowed. Loading asks the meter for an
 * early sync; each Update then checks the meter before laying out anything. While play is blocked,
 * one of three states picks the heading, text and buttons: reconnecting, needing a subscription,
 * or out of XP. Widgets are placed and their clicks read in the same pass, with y moving down the
 * card.
 */
using Console = System.Console;
using System;
using WelneLia.Core.UI;
using WelneLia.Core.Net;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

/// <summary>Gates gameplay once play time can't continue. Pushed on top of the
/// world; the ways forward are buying XP, subscribing, or reconnecting so the
/// account is settled and play is allowed again.</summary>
public sealed class OutOfXpScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.Default;

    protected override void OnLoaded() => XpMeter.Instance.SyncSoon();

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        var meter = XpMeter.Instance;
        if (meter.IsPlayable)
        {
            // The meter's balance is copied into the save before the screen pops.
            GameState.Instance.Save.UsersXp = meter.DisplayBalance;
            Screens.Pop();
            return;
        }
        // Reconnecting is shown only when the connection is the sole problem; an XP or
        // subscription problem takes precedence.
        bool reconnecting = meter.NeedsConnection && !meter.OutOfXp && !meter.NeedsSubscription;
        bool needsSubscription = meter.NeedsSubscription;

        var card = Layout.CenterH(560, 440, 90);
        int x = card.X + 30;
        int w = card.Width - 60;
        Card(card, false, !reconnecting);
        Text(reconnecting ? "Reconnect to keep playing"
            : needsSubscription ? "Subscribe to keep playing" : "You're out of XP", x, card.Y + 22, Theme.Text);
        int y = card.Y + 22 + Font.LineSpacing + 10;
        y += Wrapped(reconnecting
            ? "The game couldn't settle your play time with the TELNELIN servers. Check your connection: it carries on by itself when you are back online."
            : needsSubscription
            ? "Your free hour of play is used up. A game subscription includes 2,000 XP every month (about 8 hours of play). Your save is safe."
            : "XP pays for your time in the game (4 XP is 1 minute of play). Your save is safe. Pick a way to get more XP:",
            x, y, w, Theme.TextMuted) + 12;

        if (needsSubscription)
        {
            if (Btn("buy", "See subscriptions", new Rectangle(x, y, w, 46), ButtonStyle.Primary))
                Screens.Push("Store");
            // Each 46px button moves y by 56, leaving a 10px gap.
            y += 56;
        }
        else if (!reconnecting)
        {
            if (Btn("buy", "Buy more XP", new Rectangle(x, y, w, 46), ButtonStyle.Primary))
                Screens.Push("Store");
            y += 56;
            if (Btn("app", "Earn XP in the TELNELIN app", new Rectangle(x, y, w, 46), ButtonStyle.Secondary))
                PlatformBridge.OpenUrl("https://game-maker.example/download");
            y += 56;
            if (Btn("maths", "Earn XP playing the TELNELIN maths game", new Rectangle(x, y, w, 46), ButtonStyle.Secondary))
                PlatformBridge.OpenUrl("https://game-maker.example/maths-game-download");
            y += 56;
        }
        // Reconnecting needs no buttons: the meter re-syncs by itself and this
        // screen closes on its own the moment play is allowed again.
        y += Wrapped("Checking your account automatically: this closes by itself as soon as you can play.",
            x, y, w, Theme.TextMuted) + 10;
        if (Btn("out", "Log out", new Rectangle(x, y, w, 38), ButtonStyle.Secondary))
        {
            // The save is written to disk before the session is signed out and the screen goes to
            // Login.
            GameState.Instance.SaveToDisk();
            TelnelinSession.Instance.SignOut();
            Screens.NavigateTo("Login");
        }
    }
}
