/*
 * Turns pointer taps in the home scene into player movement and timed fixture interactions, and
 * also draws the toast and progress panels and lays out the screen's buttons. A tap is matched to
 * furniture either by casting a ray against footprint boxes or by grid cell lookup; UseFixture
 * then chooses a reaction. StartInteraction records the target in shared interaction fields and
 * routes the player with the grid pathfinder into _pendingPath. Each frame, UpdatePlayerFacing
 * advances that route, and UpdateInteraction switches from walking to acting once the route is
 * cleared and the player has stopped. Per-kind timelines then animate and apply their effect once,
 * guarded by _interactionEffectApplied, before EndInteraction clears the kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Audio;
using WelneLia.Core.Movement;
using WelneLia.Core.State;
using WelneLia.Core.Quests;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using WelneLia.Core.Screens;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes
{
    public partial class PlayerHomeScreen : GameScreen
    {
        /// <summary>
        /// Casts a ray through the screen point and returns the nearest furniture hit among fixed
        /// decor on the Furniture layer and placed furniture other than the carried item. Each
        /// occupied cell is tested as its own box, so multi-cell pieces are hit anywhere on their
        /// footprint. On a miss it returns false with an empty key, default anchor and zero turns.
        /// </summary>
        private bool TryPickFixture(Point screen, out string key, out Point anchor, out int rotationTurns)
        {
            var vp = GraphicsDevice.Viewport;
            // Unprojecting at depths 0 and 1 gives points on the near and far planes; their
            // normalized difference is the pick ray, so hit distances from different boxes are
            // comparable and the closest wins regardless of list order.
            Vector3 near = vp.Unproject(new Vector3(screen.X, screen.Y, 0f), _projection, _view, Matrix.Identity);
            Vector3 far = vp.Unproject(new Vector3(screen.X, screen.Y, 1f), _projection, _view, Matrix.Identity);
            Vector3 direction = Vector3.Normalize(far - near);

            string bestKey = "";
            Point bestAnchor = default;
            int bestTurns = 0;
            float bestT = float.MaxValue;

            void Consider(string k, int col, int row, int turns)
            {
                // Keys without an entry in PickHeights cannot be picked at all.
                if (!PickHeights.TryGetValue(k, out float topY)) return; // no model for this key
                foreach (var cell in GetOccupiedCells(k, col, row, turns))
                {
                    Vector3 world = ToWorld3D(GridToWorld(cell.X, cell.Y));
                    // One grid unit square around the cell's world center, rising from the floor
                    // (y = 0) to the model's pick height.
                    var min = new Vector3(world.X - 0.5f, 0f, world.Z - 0.5f);
                    var max = new Vector3(world.X + 0.5f, topY, world.Z + 0.5f);
                    // The strict comparison means that on an exact tie the first candidate stays,
                    // and fixed decor is considered before placed furniture.
                    if (PickMath.RayHitsBox(near, direction, min, max, out float t) && t < bestT)
                    {
                        bestT = t;
                        bestKey = k;
                        bestAnchor = new Point(col, row);
                        bestTurns = turns;
                    }
                }
            }

            foreach (var f in ActiveFixedDecor)
                if (f.Layer == DecorLayer.Furniture) Consider(f.Key, f.Col, f.Row, f.RotationTurns);
            // The carried piece is skipped so it does not register as a hit.
            foreach (var p in GameState.Instance.Save.PlacedFurniture)
                if (!ReferenceEquals(p, _carriedItem)) Consider(p.Kind, p.Col, p.Row, p.RotationTurns);

            key = bestKey;
            anchor = bestAnchor;
            rotationTurns = bestTurns;
            return bestT < float.MaxValue;
        }

        /// <summary>
        /// Clamps the target into the playable rectangle first, so a tap outside it walks to the
        /// nearest edge point. The camera is reattached and the tour is told "walked" even when no
        /// route is found.
        /// </summary>
        private void WalkToClickedPoint(Vector2 worldPoint)
        {
            var clamped = new Vector2(
                MathHelper.Clamp(worldPoint.X, _playableBounds.Left, _playableBounds.Right),
                MathHelper.Clamp(worldPoint.Y, _playableBounds.Top, _playableBounds.Bottom));
            TryWalkTo(clamped);
            _cameraDetached = false;
            _tourEngine.Report("walked");
        }

        /// <summary>
        /// Rounds both positions to the nearest grid cell, for example a grid position of (3.4,
        /// 5.6) becomes cell (3, 6), and plans a cell route between them.
        /// </summary>
        private void TryWalkTo(Vector2 worldTarget)
        {
            Vector2 playerGrid = WorldToGrid(_player.Position);
            Point start = new Point((int)MathF.Round(playerGrid.X), (int)MathF.Round(playerGrid.Y));
            Vector2 targetGrid = WorldToGrid(worldTarget);
            Point goal = new Point((int)MathF.Round(targetGrid.X), (int)MathF.Round(targetGrid.Y));
            // The previous route is dropped before searching, so a failed search leaves no queued
            // waypoints.
            _pendingPath = null;
            if (start == goal)
            {
                // Already inside the tapped cell -> don't invent a corner route; walk straight there.
                _player.MoveTo(worldTarget);
                return;
            }

            // The search area is the playable rectangle grown by one cell on every side; a
            // playable area starting at 0 with width 10 becomes one starting at -1 with width 12.
            var bounds = new Rectangle(_playableBounds.Left - 1, _playableBounds.Top - 1, _playableBounds.Width + 2, _playableBounds.Height + 2);
            List<Point> cells = WelneLia.Core.Movement.GridPathfinder.FindPath(
                start, goal, bounds, IsCellBlockedByFurniture, CanWalkBetween);
            // If the pathfinder returns null or an empty list, nothing is queued.
            if (cells == null || cells.Count == 0) return; // unreachable tap -> ignore it

            // Only the cells where the direction changes are kept, so the player walks straight
            // segments instead of stopping at every cell.
            cells = WelneLia.Core.Movement.GridPathfinder.RemoveCollinearWaypoints(cells);
            var waypoints = new List<Vector2>(cells.Count);
            foreach (var cell in cells) waypoints.Add(GridToWorld(cell.X, cell.Y));

            // Keep the exact tapped point on the last waypoint.
            if (cells[cells.Count - 1] == goal) waypoints[waypoints.Count - 1] = worldTarget;

            _pendingPath = waypoints;
            _pathWaypointIndex = 0;
            // Movement starts toward waypoint 0; UpdatePlayerPathFollowing moves on to later ones.
            _player.MoveTo(waypoints[0]);
        }
        /// <summary>
        /// Runs every frame right after the player update. Each time the player has stopped, it
        /// steps to the next waypoint. After the last one it sets _pendingPath to null, which
        /// UpdateInteraction treats as arrival.
        /// </summary>
        private void UpdatePlayerPathFollowing()
        {
            if (_pendingPath == null || _player.IsMoving) return;
            _pathWaypointIndex++;
            if (_pathWaypointIndex >= _pendingPath.Count)
            {
                _pendingPath = null; // arrived
                return;
            }
            _player.MoveTo(_pendingPath[_pathWaypointIndex]);
        }

        /// <summary>
        /// Returns true when the point lies on any UI element visible in the current mode, so the
        /// tap is not treated as a world tap. Build-mode and normal-mode controls are checked
        /// separately, because the same screen area holds different buttons in each mode.
        /// </summary>
        private bool IsPointerOverUi(Point screenPoint)
        {
            if (_buildModeOpen && IsBuildChrome(screenPoint)) return true;
            if (_tour.BlocksWorld(screenPoint)) return true;
            if (_hudInfo.IsOpen && _hudInfo.Covered(_font).Contains(screenPoint)) return true;
            if (!_buildModeOpen && (HudCardBounds.Contains(screenPoint) || TimeDockBounds.Contains(screenPoint) ||
                _pauseButton.Bounds.Contains(screenPoint) || _playButton.Bounds.Contains(screenPoint) ||
                _fastButton.Bounds.Contains(screenPoint) || _townButton.Bounds.Contains(screenPoint) ||
                _journalButton.Bounds.Contains(screenPoint))) return true;
            if (!_buildModeOpen && (_phone.Covered.Contains(screenPoint) || _reminder.Covered.Contains(screenPoint) ||
                _promo.Covered.Contains(screenPoint))) return true;
            if (!_buildModeOpen && (_settingsButton.Bounds.Contains(screenPoint) || _closeButton.Bounds.Contains(screenPoint))) return true;
            if (!_buildModeOpen && _toast != null && ToastBounds.Contains(screenPoint)) return true;
            if (!_buildModeOpen && _buildModeButton.Bounds.Contains(screenPoint)) return true;
            if (_buildModeOpen && (_closeBuildButton.Bounds.Contains(screenPoint) || _layoutsButton.Bounds.Contains(screenPoint))) return true;
            // These four buttons are checked in both modes; outside build mode the view button has
            // empty bounds, so it never matches.
            if (_zoomInButton.Bounds.Contains(screenPoint) || _zoomOutButton.Bounds.Contains(screenPoint)
                || _wallDisplayButton.Bounds.Contains(screenPoint) || _viewButton.Bounds.Contains(screenPoint)) return true;
            if (!_buildModeOpen && _homeworkButtonVisible && _homeworkButton.Bounds.Contains(screenPoint)) return true;
            // While a quiz is active, the quiz panel counts as UI; this line is reached only when
            // no earlier element matched, so taps outside the panel return false.
            if (_quizActive) return QuizPanelBounds.Contains(screenPoint);
            return false;
        }

        /// <summary>
        /// Finds the first instance of the given kind whose rotated footprint covers the cell,
        /// searching fixed decor before placed furniture. Unlike TryPickFixture, it ignores decor
        /// layers and does not skip the carried item.
        /// </summary>
        private bool TryFindFixtureAnchor(Point cell, string kind, out Point anchor, out int rotationTurns)
        {
            foreach (var a in ActiveFixedDecor)
            {
                if (a.Key != kind) continue;
                if (GetOccupiedCells(kind, a.Col, a.Row, a.RotationTurns).Contains(cell))
                {
                    anchor = new Point(a.Col, a.Row);
                    rotationTurns = a.RotationTurns;
                    return true;
                }
            }
            foreach (var item in GameState.Instance.Save.PlacedFurniture)
            {
                if (item.Kind != kind) continue;
                if (GetOccupiedCells(item.Kind, item.Col, item.Row, item.RotationTurns).Contains(cell))
                {
                    anchor = new Point(item.Col, item.Row);
                    rotationTurns = item.RotationTurns;
                    return true;
                }
            }
            anchor = default;
            rotationTurns = 0;
            return false;
        }
        /// <summary>
        /// The player is updated first so IsMoving reflects this frame; then path following may
        /// start the next segment, and only then is facing smoothed.
        /// </summary>
        private void UpdatePlayerFacing(GameTime gameTime)
        {
            _player.Update(gameTime);
            UpdatePlayerPathFollowing();
            if (!_player.IsMoving) return;
            // Only turn while actually walking: while standing still the
            // direction indicator would wobble back and forth.
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Frame-rate-independent exponential smoothing: at 60 fps (dt ≈ 0.0167) the factor is
            // about 0.15 of the remaining angle per frame, and at 30 fps about 0.28, so the turn
            // takes about the same real time.
            float turnSpeed = 1f - MathF.Exp(-10f * dt);
            _characterFacingYawDegrees = LerpAngleDegrees(_characterFacingYawDegrees, _player.FacingAngleDegrees, turnSpeed);
        }

        /// Angle lerp the short way around (degrees), used for facing smoothing.
        private static float LerpAngleDegrees(float from, float to, float t)
        {
            // Wraps the difference so the shorter way is taken: from 350 to 10 gives (10 - 350 +
            // 540) % 360 - 180 = 20, a +20 degree turn through 0 rather than -340. The result is
            // not wrapped back into 0 to 360.
            float delta = ((to - from + 540f) % 360f) - 180f;
            return from + delta * t;
        }
        /// <summary>
        /// Chooses the reaction for a tapped fixture in a fixed priority order: screen navigation
        /// for the mirror and dresser, typed interactions from Interactables, then price-list
        /// actions from HomeActions. Returns false only when the key matches none of these.
        /// </summary>
        private bool UseFixture(string key, Point anchor, int rotation)
        {
            // Found through the bedroom mirror — the charactor room is another room.
            if (key == "Mirror" || key == "dresser_pine") { this.Screens.NavigateTo("CharactorRoom"); return true; }

            // Each of these appliances is a deliberate place: tapping opens something.
            foreach (var (interactableKey, kind) in Interactables)
                if (interactableKey == key) { StartInteraction(kind, key, anchor, rotation); return true; }

            // Needs-service props use price-list actions.
            if (!HomeActions.ByKey.TryGetValue(key, out var action)) return false;
            // The big stove doesn't charge: it opens the cooking screen.
            if (key == "oven_old") { this.Screens.Push("Kitchen"); return true; }            string? blocked = action.Blocker(GameState.Instance.Save);
            // A blocked action shows its reason and still returns true, so the tap is reported as
            // handled.
            if (blocked != null) { ShowFeedback(blocked); return true; }
            StartInteraction(InteractionKind.Use, key, anchor, rotation);
            return true;
        }

        /// <summary>
        /// Tries every Interactables key before any HomeActions key. The first kind whose fixture
        /// covers the cell decides the result, even if UseFixture then returns false.
        /// </summary>
        private bool TryStartFixtureInteraction(Point cell)
        {

            foreach (var (key, kind) in Interactables)
            {
                if (!TryFindFixtureAnchor(cell, key, out var anchor, out int rot)) continue;
                return UseFixture(key, anchor, rot);
            }
            foreach (var key in HomeActions.ByKey.Keys)
            {
                if (!TryFindFixtureAnchor(cell, key, out var anchor, out int rot)) continue;
                return UseFixture(key, anchor, rot);
            }
            return false;
        }

        /// Start using the tapped appliance: remember it, walk next to it, then act.
        private void StartInteraction(InteractionKind kind, string key, Point anchor, int rotationTurns)
        {
            _interactionKind = kind;
            _interactionKey = key;
            _interactionCell = anchor;
            _interactionRotationTurns = rotationTurns;
            // Resetting the phase, timer, effect flag and fade values keeps a new interaction from
            // inheriting state left by the previous one.
            _interactionPhase = InteractionPhase.WalkingTo;
            _interactionTimer = 0;
            _interactionEffectApplied = false;
            _sleepLieAmount = 0f;
            _screenFadeAlpha = 0f;
            _cameraDetached = false;

            // Without an approach cell it targets the anchor itself. If that route fails, no path
            // is queued, and the next UpdateInteraction starts acting wherever the player stands.
            var approach = FindApproachCell(key, anchor.X, anchor.Y, rotationTurns) ?? anchor;
            TryWalkTo(GridToWorld(approach.X, approach.Y));
        }

        /// Best walkable cell next to a fixture: a free neighbor that is reachable and
        /// lines up with the fixture's front, otherwise just the closest reachable one.
        private Point? FindApproachCell(string key, int col, int row, int rotationTurns)
        {
            var occupied = new HashSet<Point>(GetOccupiedCells(key, col, row, rotationTurns));
            Point[] orth = { new Point(1, 0), new Point(-1, 0), new Point(0, 1), new Point(0, -1) };
            // The fixture's front is local +Y rotated by its turns and rounded to a unit grid
            // step, so it can be compared with the four neighbor directions.
            Vector2 frontOffset = RotateLocalOffset(new Vector2(0f, 1f), rotationTurns);
            var front = new Point((int)MathF.Round(frontOffset.X), (int)MathF.Round(frontOffset.Y));
            Vector2 playerGrid = WorldToGrid(_player.Position);
            var playerCell = new Point((int)MathF.Round(playerGrid.X), (int)MathF.Round(playerGrid.Y));
            var bounds = new Rectangle(_playableBounds.Left - 1, _playableBounds.Top - 1,
                _playableBounds.Width + 2, _playableBounds.Height + 2);

            Point? best = null;
            float bestCost = float.MaxValue;
            // Every footprint cell is tried with all four neighbors. A candidate must lie outside
            // the footprint, be free of furniture, and be reachable from that footprint cell
            // without crossing a wall.
            foreach (var cell in occupied)
            {
                foreach (var dir in orth)
                {
                    var candidate = new Point(cell.X + dir.X, cell.Y + dir.Y);
                    if (occupied.Contains(candidate)) continue;
                    if (IsCellBlockedByFurniture(candidate)) continue; // never stand inside another object
                    if (!CanWalkBetween(cell, candidate)) continue;   // never step through a wall
                    float cost;
                    if (candidate == playerCell) cost = 0f; // already standing next to it
                    else
                    {
                        var path = WelneLia.Core.Movement.GridPathfinder.FindPath(
                            playerCell, candidate, bounds, IsCellBlockedByFurniture, CanWalkBetween);
                        if (path == null || path.Count == 0 || path[path.Count - 1] != candidate) continue; // unreachable
                        // Cost is the route length in cells. The front bonus of 2.5 lets the front
                        // cell win unless another side is at least 3 cells shorter: a 6-cell front
                        // route scores 3.5 and beats a 4-cell side route, but loses to a 3-cell
                        // one.
                        cost = path.Count;
                    }
                    if (dir == front) cost -= 2.5f; // prefer the fixture's front
                    // The strict comparison keeps the first candidate found when costs are equal.
                    if (cost < bestCost) { bestCost = cost; best = candidate; }
                }
            }
            return best;
        }

        /// <summary>
        /// Snaps the yaw to point from the player at the anchor cell center, converting radians to
        /// degrees. It is skipped when the player is within 0.01 units, where the angle is
        /// undefined. The snapped yaw holds while acting because UpdatePlayerFacing only smooths
        /// during movement.
        /// </summary>
        private void FaceInteractionFixture()
        {
            Vector2 toFixture = GridToWorld(_interactionCell.X, _interactionCell.Y) - _player.Position;
            if (toFixture.LengthSquared() <= 0.0001f) return;
            _characterFacingYawDegrees = MathF.Atan2(toFixture.Y, toFixture.X) * 57.29578f;
        }

        /// Lie head-first on the pillow side of the bed footprint (the pillow sits at
        /// the local "back" of the bed model, rotated with the bed).
        private void FaceBedForLyingDown()
        {
            // The yaw is the angle of the negated, rotated local (0, -1) offset, so it turns with
            // the bed's rotation.
            var back = -RotateLocalOffset(new Vector2(0f, -1f), _interactionRotationTurns);
            _characterFacingYawDegrees = MathF.Atan2(back.Y, back.X) * 57.29578f;
        }

        /// <summary>
        /// Clearing the kind stops UpdateInteraction; the key, cell and phase are left as they are
        /// and are overwritten by the next StartInteraction.
        /// </summary>
        private void EndInteraction()
        {
            _interactionKind = null;
            _sleepLieAmount = 0f;
            _screenFadeAlpha = 0f;
        }

        /// <summary>
        /// In the walking phase it waits until the route is cleared and the player has stopped. On
        /// arrival it switches to acting and faces the bed or fixture, then returns, so acting time
        /// starts counting on the next frame. While acting, it adds the frame time and runs the
        /// timeline for the current kind.
        /// </summary>
        private void UpdateInteraction(double elapsedSeconds)
        {
            if (_interactionKind is not { } kind) return;

            if (_interactionPhase == InteractionPhase.WalkingTo)
            {
                if (_pendingPath != null || _player.IsMoving) return;
                _interactionPhase = InteractionPhase.Acting; // arrived -> start the interaction
                _interactionTimer = 0;
                _interactionEffectApplied = false;
                if (kind == InteractionKind.Sleep) FaceBedForLyingDown(); else FaceInteractionFixture();
                return;
            }

            _interactionTimer += elapsedSeconds;
            switch (kind)
            {
                case InteractionKind.Sleep:
                    UpdateSleepInteraction();
                    break;
                case InteractionKind.Eat:
                    UpdateEatInteraction();
                    break;
                case InteractionKind.Bathe:
                    UpdateBatheInteraction();
                    break;
                case InteractionKind.Use:
                    UpdateUseInteraction();
                    break;
            }
        }


        /// <summary>
        /// Waits until the timer reaches the action's Seconds, then applies the action, reports its
        /// quest event, gives feedback and sound, and ends in the same call, so it runs only once
        /// and needs no applied flag. If the action key is not found, the interaction just ends.
        /// </summary>
        private void UpdateUseInteraction()
        {
            if (!HomeActions.TryGet(_interactionKey, out var action)) { EndInteraction(); return; }
            if (_interactionTimer < action.Seconds) return;
            HomeActions.Apply(GameState.Instance.Save, _interactionKey, action);
            if (action.QuestEvent is { } qe) QuestService.Instance.Report(qe, 1);
            ShowFeedback(action.Done);
            AudioService.PlaySfx(_interactionKey == "oven_old" ? "cook" : _interactionKey == "Tv_wood" ? "tv" : "success");
            EndInteraction();
        }

        /// <summary>
        /// Draws the kind label, title, the first body line and a fixed hint. The body line loses
        /// characters from its end until it fits, with "...", within the toast width minus 44 (22
        /// px padding on each side), but never below 4 characters. Because the width is measured
        /// with the ellipsis, a line that fits only without "..." is still shortened.
        /// </summary>
        private void DrawToast(SpriteBatch spriteBatch, GameNotification n)
        {
            UiSkin.DrawSliced(spriteBatch, "panel_soft", ToastBounds, Theme.WithAlpha(Theme.Surface, 0.96f));
            spriteBatch.DrawString(_font, NotificationInboxScreen.KindLabel(n.Kind), new Vector2(ToastBounds.X + 22, ToastBounds.Y + 12), NotificationInboxScreen.KindColor(n.Kind));
            spriteBatch.DrawString(_font, n.Title, new Vector2(ToastBounds.X + 22, ToastBounds.Y + 12 + _font.LineSpacing), Theme.Text);
            var line2 = n.Body.Split('\n')[0]; var originalLength = line2.Length;
            while (line2.Length > 4 && _font.MeasureString(line2 + "...").X > ToastBounds.Width - 44) line2 = line2[..^1];
            if (line2.Length < originalLength) line2 += "...";
            spriteBatch.DrawString(_font, line2, new Vector2(ToastBounds.X + 22, ToastBounds.Y + 12 + _font.LineSpacing * 2 + 4), Theme.TextMuted);
            spriteBatch.DrawString(_font, "Tap to dismiss. Read it in your Inbox.", new Vector2(ToastBounds.X + 22, ToastBounds.Bottom - _font.LineSpacing - 10), Theme.Accent);
        }
        private void DrawUseProgress(SpriteBatch spriteBatch, UseAction action)
        {
            // For example, 1.5 s into a 3 s action gives 0.5, shown as 50 on the bar's 0 to 100
            // scale; the clamp keeps overshooting frames at 100.
            float progress = (float)Math.Clamp(_interactionTimer / action.Seconds, 0.0, 1.0);
            var r = Layout.CenterH(400, 64, 590);
            UiSkin.DrawSliced(spriteBatch, "panel_soft", r, Theme.WithAlpha(Theme.Surface, 0.94f));
            var ts = _font.MeasureString(action.Label);
            spriteBatch.DrawString(_font, action.Label, new Vector2(r.Center.X - ts.X / 2f, r.Y + 12), Theme.Text);
            // The bar is inset 24 px on each side and placed below the label.
            _useBar.Bounds = new Rectangle(r.X + 24, r.Y + 40, r.Width - 48, 14);
            _useBar.Value = progress * 100f;
            _useBar.FillColor = Theme.Accent;
            _useBar.Draw(spriteBatch);
        }

        /// <summary>
        /// The stage boundaries fall at 0.5, 1.1, 1.7, 2.3 and 2.8 seconds. _sleepLieAmount blends
        /// the lying pose and _screenFadeAlpha the black overlay; the sleep effect is applied on
        /// the first frame that is fully black, and the flag keeps it from repeating on later
        /// frames.
        /// </summary>
        private void UpdateSleepInteraction()
        {
            double t = _interactionTimer;
            // Timeline: settle down (0.5s) -> fade to black (0.6s) -> apply -> hold black
            // (0.6s) -> fade in (0.6s) -> stand up (0.5s).
            double fadeOutEnd = 0.5 + 0.6;
            double blackStart = fadeOutEnd;
            double blackEnd = blackStart + 0.6;
            double fadeInEnd = blackEnd + 0.6;
            double totalEnd = fadeInEnd + 0.5;

            if (t < 0.5)
            {
                _sleepLieAmount = (float)(t / 0.5);
                _screenFadeAlpha = 0f;
            }
            else if (t < fadeOutEnd)
            {
                _sleepLieAmount = 1f;
                _screenFadeAlpha = (float)((t - 0.5) / 0.6);
            }
            else if (t < blackEnd)
            {
                _sleepLieAmount = 1f;
                _screenFadeAlpha = 1f;
                if (!_interactionEffectApplied)
                {
                    _interactionEffectApplied = true;
                    Sleep(_interactionKey);
                }
            }
            else if (t < fadeInEnd)
            {
                _sleepLieAmount = 1f;
                _screenFadeAlpha = (float)(1.0 - ((t - blackEnd) / 0.6));
            }
            else if (t < totalEnd)
            {
                _sleepLieAmount = 1f - (float)((t - fadeInEnd) / 0.5);
                _screenFadeAlpha = 0f;
            }
            else EndInteraction();
        }

        private void UpdateEatInteraction()
        {
            double t = _interactionTimer;
            // The door swings open over one swing duration, stays at 90 degrees (π/2) while held,
            // and closes over the same duration.
            double openEnd = FridgeDoorSwingDuration;
            double holdEnd = openEnd + FridgeEatHoldDuration;
            double closeEnd = holdEnd + FridgeDoorSwingDuration;

            if (t < openEnd)
            {
                SetFridgeDoorAngle(_interactionCell, (MathF.PI * 0.5f) * (float)(t / openEnd));
            }
            else if (t < holdEnd)
            {
                SetFridgeDoorAngle(_interactionCell, MathF.PI * 0.5f);
                if (!_interactionEffectApplied)
                {
                    _interactionEffectApplied = true;
                    // Opening the fridge runs once, at the start of the hold, while the door is
                    // fully open.
                    OpenFridge();
                }
            }
            else if (t < closeEnd)
            {
                SetFridgeDoorAngle(_interactionCell, (MathF.PI * 0.5f) * (float)(1.0 - ((t - holdEnd) / FridgeDoorSwingDuration)));
            }
            else
            {
                // The door is set to exactly closed before ending, so a frame that overshoots does
                // not leave it slightly ajar.
                SetFridgeDoorAngle(_interactionCell, 0f);
                EndInteraction();
            }
        }


        /// <summary>
        /// Pixelation ramps up over 0.3 s; during the hold the water level rises from 0 to 1 and
        /// the bath effect is applied once at its start; pixelation then fades over 0.3 s with the
        /// water full, and both values return to 0 at the end.
        /// </summary>
        private void UpdateBatheInteraction()
        {
            double t = _interactionTimer;
            double pixelEnd = 0.3;
            double waterEnd = pixelEnd + BathePixelatedHoldDuration;
            double unpixelEnd = waterEnd + 0.3;

            if (t < pixelEnd)
            {
                _bathePixelateAmount = (float)(t / pixelEnd);
            }
            else if (t < waterEnd)
            {
                _bathePixelateAmount = 1f;
                _batheWaterLevel = MathHelper.Clamp((float)((t - pixelEnd) / (waterEnd - pixelEnd)), 0f, 1f);
                if (!_interactionEffectApplied)
                {
                    _interactionEffectApplied = true;
                    Bathe();
                }
            }
            else if (t < unpixelEnd)
            {
                _bathePixelateAmount = 1f - (float)((t - waterEnd) / 0.3);
                _batheWaterLevel = 1f;
            }
            else
            {
                _bathePixelateAmount = 0f;
                _batheWaterLevel = 0f;
                EndInteraction();
            }
        }


        private void Sleep(string bedKey)
        {
            SaveModel save = GameState.Instance.Save;
            ItemEffect? effect = BuildCatalog.Get(bedKey).Effect;
            // Beds without an effect restore to 100. Math.Max means sleeping never lowers the
            // stat: Sleep 70 with a restore target of 60 stays 70.
            double restoreTo = effect?.SleepRestoreTo ?? 100.0;
            save.Sleep = Math.Max(save.Sleep, restoreTo);
            // The clock jumps straight to the next wake time. Math.Round rounds halves to the even
            // number, so 27000 s (7.5 h) reports 8 hours and 30600 s (8.5 h) also reports 8.
            double secondsSlept = GameClock.SecondsUntilWake(save.GameTimeSeconds);
            save.GameTimeSeconds += secondsSlept;
            int hoursSlept = (int)Math.Round(secondsSlept / 3600.0);
            ShowFeedback(restoreTo >= 100 ? $"Zzz... slept {hoursSlept} hours and woke up at 6:00 fully rested" : $"Zzz... slept {hoursSlept} hours, woke up at 6:00 ({restoreTo:0}% rested)");
            // Mood rises by the bed's MoodBoost, or by 10 without an effect.
            NeedsSystem.AdjustMood(save, effect?.MoodBoost ?? 10);
            AudioService.PlaySfx("sleep");
            QuestService.Instance.Report("slept", 1);
        }

        private void Collapse()
        {
            SaveModel save = GameState.Instance.Save;
            // ApplyCollapse returns hours, and the clock moves on by that many hours in seconds.
            double hours = _needs.ApplyCollapse(save);
            save.GameTimeSeconds += hours * 3600.0;
            ShowFeedback("You collapsed from exhaustion and slept badly...");
            QuestService.Instance.Report("collapsed", 1);
        }

        private void OpenFridge()
        {
            _tourEngine.Report("ate");
            this.Screens.Push("Kitchen"); // the stove and shopping live on their own screen now
        }

        private void Eat()
        {
            SaveModel save = GameState.Instance.Save;
            // Affordability is checked before anything changes, so a failed purchase leaves hunger
            // and health as they were.
            if (!Payments.CanAfford(save, 5))
            {
                ShowFeedback(Payments.PreferredMethod(save) == PayMethod.Cash ? "Not enough cash for a snack" : "Your card was declined");
                return;
            }
            HealthService.Eat(save, 8);
            // Hunger gains 40, capped at 100: 75 becomes 100, not 115.
            save.Hunger = Math.Min(100, save.Hunger + 40);
            Payments.Charge(save, 5, "Snack at home", "Food");
            BudgetCalculator.RecordFoodSpend(save, 5);
            ShowFeedback("Ate a snack (-$5)");
            AudioService.PlaySfx("eat");
            NeedsSystem.AdjustMood(save, 2);
            QuestService.Instance.Report("ate_meal", 1);
            _tourEngine.Report("ate");
        }

        private void Bathe()
        {
            // Hygiene is set to 100 outright, not raised by a fixed amount.
            GameState.Instance.Save.Hygiene = 100;
            ShowFeedback("Feeling fresh!");
            AudioService.PlaySfx("shower");
            NeedsSystem.AdjustMood(GameState.Instance.Save, 8);
            QuestService.Instance.Report("showered", 1);
        }


        /// <summary>
        /// Only one message is kept: a new call replaces the current text and restarts the 1.5 s
        /// timer.
        /// </summary>
        private void ShowFeedback(string message)
        {
            _feedbackMessage = message;
            _feedbackSecondsRemaining = 1.5;
        }


        /// <summary>
        /// Sets every button's bounds for the current mode and layout size. It returns early until
        /// both _quizBtnD and _homeworkButton exist.
        /// </summary>
        private void ApplyButtonLayout()
        {
            if (_quizBtnD == null || _homeworkButton == null) return; // screen not built yet
            var d = TimeDockBounds;
            // The time-dock buttons are 52 px wide on a 60 px pitch, leaving 8 px gaps.
            _pauseButton.Bounds = new Rectangle(d.X + 10, d.Y + 10, 52, 38);
            _playButton.Bounds = new Rectangle(d.X + 10 + 60, d.Y + 10, 52, 38);
            _fastButton.Bounds = new Rectangle(d.X + 10 + 120, d.Y + 10, 52, 38);
            _closeButton.Bounds = new Rectangle(d.X + 10 + 180, d.Y + 10, 52, 38);
            // The right column starts 200 px from the right edge and is 180 wide, leaving a 20 px
            // margin. bx2 places the narrower zoom-out button after the 86 px zoom-in button and a
            // 12 px gap, so the pair also ends at bx + 180.
            int bx = Layout.Width - 200; int bx2 = bx + 98; // build view buttons, shared by both modes
            if (_buildModeOpen)
            {
                _closeBuildButton.Bounds = new Rectangle(bx, 20, 180, 40);
                _zoomInButton.Bounds = new Rectangle(bx, 68, 86, 36);
                _zoomOutButton.Bounds = new Rectangle(bx2, 68, 82, 36);
                _wallDisplayButton.Bounds = new Rectangle(bx, 112, 180, 36);
                _viewButton.Bounds = new Rectangle(bx, 156, 180, 36);
                _editModeButton.Bounds = new Rectangle(bx, 200, 180, 44);
                _layoutsButton.Bounds = new Rectangle(20, 20, 180, 44);
                _rotateButton.Bounds = new Rectangle(20, 72, 180, 44);
                _undoButton.Bounds = new Rectangle(20, 124, 86, 44);
                _redoButton.Bounds = new Rectangle(20 + 86 + 12, 124, 82, 44);
                _buildHelpButton.Bounds = new Rectangle(20, 176, 180, 44);
            }
            else
            {
                _townButton.Bounds = new Rectangle(bx, 20, 180, 40);
                _buildModeButton.Bounds = new Rectangle(bx, 68, 180, 36);
                _zoomInButton.Bounds = new Rectangle(bx, 112, 86, 36);
                _zoomOutButton.Bounds = new Rectangle(bx2, 112, 82, 36);
                _wallDisplayButton.Bounds = new Rectangle(bx, 156, 180, 36);
                // Empty bounds contain no point, so the hidden view button never blocks world taps
                // in IsPointerOverUi.
                _viewButton.Bounds = Rectangle.Empty; // only relevant in build mode
            }
            _confirmDeleteButton.Bounds = new Rectangle(Layout.CenterX - 115, 480, 110, 40);
            _cancelDeleteButton.Bounds = new Rectangle(Layout.CenterX + 5, 480, 110, 40);
            // The homework button keeps its current Y and is only moved horizontally.
            _homeworkButton.Bounds = new Rectangle(Layout.Width - 160, _homeworkButton.Bounds.Y, 140, 60);
            int qx = Layout.CenterX - 200;
            // The four quiz answers are 400 px wide, centered, and stacked on a 42 px pitch.
            _quizBtnA.Bounds = new Rectangle(qx, 380, 400, 36);
            _quizBtnB.Bounds = new Rectangle(qx, 422, 400, 36);
            _quizBtnC.Bounds = new Rectangle(qx, 464, 400, 36);
            _quizBtnD.Bounds = new Rectangle(qx, 506, 400, 36);
        }

    }
}
