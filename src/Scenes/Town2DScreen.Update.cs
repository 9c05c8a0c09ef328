/*
 * Runs the town screen's per-frame update. Each tick it advances the game clock and reads keyboard
 * and pointer input for camera pan, zoom and time controls. HUD buttons and overlays get the first
 * claim on clicks, and the world only sees the pointer when none of them cover it. After that it
 * steps the player, pickups, traffic, driving and walkers with a time scaled by the chosen speed,
 * while the camera and UI keep real time. Several branches navigate, start a drive or run a fade
 * action and then return at once, which skips the rest of that frame. The shared fields _fade,
 * _fadeAction, _leavingThrough and _gatePrompt decide which of these steps may run. The helpers
 * below handle gate prompts, the zoom slider, camera clamping, light direction and switching
 * sprite batches between region texture pages.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Diagnostics;
using WelneLia.Core.Driving;
using WelneLia.Core.Input;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using WelneLia.Core.UI.Tour;
using WelneLia.Core.World;

namespace WelneLia.Core.Scenes
{
    public partial class Town2DScreen : GameScreen
    {
        public override void Update(GameTime gameTime)
        {
            // Real elapsed seconds, used for UI, camera smoothing, fades and toasts, which must
            // not speed up or stop with the time scale.
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            GameState.Instance.Clock.Update(gameTime, true);

            // A queued drive request is taken only while no drive, ride or journey is under way;
            // otherwise it stays queued for a later frame.
            DriveRequest request = StartDriveNow;
            if (request != null && !_driving && !_riding && !TownTravel.Journey.Active)
            {
                // Cleared before StartDrive so the same request can never start twice.
                StartDriveNow = null;
                StartDrive(request, VehicleMesh);
            }

            RememberPlace();
            _autoSave.Update(gameTime);
            TimeControl.OnBusTrip = TownTravel.Journey.Active && TownTravel.Journey.Mode == TravelMode.Bus;

            // Simulation time follows the chosen speed; the camera and UI keep real time.
            var simTime = new GameTime(gameTime.TotalGameTime,
                TimeSpan.FromTicks((long)(gameTime.ElapsedGameTime.Ticks * TimeControl.Scale)));
            // Scaled seconds for the simulation, e.g. at Scale 2 a 16 ms frame becomes 32 ms; when
            // Scale is 0 this is 0.
            float simSeconds = (float)simTime.ElapsedGameTime.TotalSeconds;

            KeyboardState keys = Keyboard.GetState();
            // Edge detection against last frame's keys, so a held key fires once; this depends on
            // _previousKeys being stored further down.
            bool JustPressed(Keys key) => keys.IsKeyDown(key) && _previousKeys.IsKeyUp(key);

            // Escape is ignored while the map is open; otherwise it ends an active drive first,
            // and only when not driving leaves for home.
            if (JustPressed(Keys.Escape) && (_map == null || !_map.IsOpen))
            {
                if (_driving)
                {
                    FinishDrive();
                    return;
                }
                GoHome();
                return;
            }
            if (JustPressed(Keys.C))
                _follow = true;
            if (!_driving && JustPressed(Keys.Right))
                _debugHour = (CurrentHour() + (keys.IsKeyDown(Keys.LeftShift) ? 0.25 : 1d)) % 24d;
            if (!_driving && JustPressed(Keys.Left))
                _debugHour = (CurrentHour() + 24d - (keys.IsKeyDown(Keys.LeftShift) ? 0.25 : 1d)) % 24d;
            if (!_driving && JustPressed(Keys.Space))
                TimeControl.TogglePause();

            Vector2 pan = Vector2.Zero;
            if (keys.IsKeyDown(Keys.A)) pan.X--;
            if (keys.IsKeyDown(Keys.D)) pan.X++;
            if (keys.IsKeyDown(Keys.W)) pan.Y--;
            if (keys.IsKeyDown(Keys.S)) pan.Y++;
            // Keyboard panning is disabled while driving and stops camera follow. The speed is
            // divided by zoom so the on-screen speed stays steady: at zoom 2 it moves 450 art
            // units a second.
            if (pan != Vector2.Zero && !_driving)
            {
                _follow = false;
                _cameraArt += pan * 900f * seconds / _zoom;
            }

            int zoomIn = keys.IsKeyDown(Keys.OemPlus) || keys.IsKeyDown(Keys.Add) ? 1 : 0;
            int zoomOut = keys.IsKeyDown(Keys.OemMinus) || keys.IsKeyDown(Keys.Subtract) ? 1 : 0;
            // Holding both zoom keys cancels out to 0.
            int zoomDirection = zoomIn - zoomOut;
            if (zoomDirection != 0)
                _zoom = MathHelper.Clamp(_zoom * (1f + zoomDirection * seconds), MinZoom, MaxZoom);
            _previousKeys = keys;

            MouseState mouse = PointerInput.GetState();
            // ScrollWheelValue is cumulative, so the change since last frame is the real scroll.
            int wheel = mouse.ScrollWheelValue - _previousWheel;
            _previousWheel = mouse.ScrollWheelValue;
            if (wheel != 0)
            {
                // Zoom around the pointer: the art point under it stays put.
                Vector2 anchor = ScreenToArt(mouse.Position.ToVector2());
                // Exponential zoom per wheel unit: a delta of 120 multiplies zoom by about 1.197.
                _zoom = MathHelper.Clamp(_zoom * MathF.Pow(1.0015f, wheel), MinZoom, MaxZoom);
                // Shifting the camera by how far the anchor moved keeps the art point under the
                // pointer fixed.
                _cameraArt += anchor - ScreenToArt(mouse.Position.ToVector2());
                _follow = false;
            }

            // Needs advance by real seconds times the time scale, the same amount as simSeconds.
            _needs.Tick(GameState.Instance.Save, seconds * TimeControl.Scale);
            _waterTime += simSeconds;
            // Button bounds are laid out before any click or hover check below uses them this
            // frame.
            PositionDock();

            // One-shot request to open the map when the screen is entered; it is cleared as soon
            // as it is used.
            if (OpenMapOnEntry && _map != null)
            {
                OpenMapOnEntry = false;
                _map.Open(Area.Id);
            }

            bool mapOpen = _map != null && _map.IsOpen;
            // Reported on every frame the map is open, not only on the frame it opens.
            if (mapOpen)
                _tourEngine.Report("mapOpened");
            if (TourEngine.RestartRequested)
            {
                TourEngine.RestartRequested = false;
                GoHome();
                return;
            }
            // The tour part is allowed only when due and when no map, drive, ride, gate prompt or
            // reminder competes for the screen.
            _tour.Update(gameTime, _font,
                TourEngine.TownPartDue(GameState.Instance.Save) && !mapOpen && !_driving && !_riding
                && _gatePrompt == null && !_reminder.IsOpen);

            if (!mapOpen)
                _reminder.Update(GameState.Instance.Save, gameTime.ElapsedGameTime.TotalSeconds, GoToReminder, _ => { });
            // The last argument is true while the map, the reminder or the tour is showing.
            _promo.Update(GameState.Instance.Save, gameTime.ElapsedGameTime.TotalSeconds,
                mapOpen || _reminder.IsOpen || _tour.IsShowing);

            Point pointer = mouse.Position;
            // Set when the pointer lies over any map, tour, HUD, dock, phone or button region.
            // Later it suppresses lot hover and hands the pointer to the world only when false.
            bool overUi = mapOpen || _tour.BlocksWorld(pointer) || _zoomDrag
                || (IsMobile && (ZoomColumn.Contains(pointer) || FollowButtonBounds.Contains(pointer)))
                || _reminder.Covered.Contains(pointer)
                || _promo.Covered.Contains(pointer)
                || _phone.Covered.Contains(pointer)
                || HudCardBounds.Contains(pointer)
                || TimeDockBounds.Contains(pointer)
                || _backButton.Bounds.Contains(pointer)
                || _settingsButton.Bounds.Contains(pointer)
                || _closeButton.Bounds.Contains(pointer)
                || _storeButton.Bounds.Contains(pointer)
                || (_hudInfo.IsOpen && _hudInfo.Covered(_font).Contains(pointer))
                || (_driveHud?.Covers(pointer) ?? false)
                || (DriveAvailable && _driveButton.Bounds.Contains(pointer))
                || (TownTravel.Journey.Active && _cancelTripButton.Bounds.Contains(pointer));

            if (_pauseButton.UpdateAndCheckClicked())
                TimeControl.Set(TimeSpeed.Paused);
            if (_playButton.UpdateAndCheckClicked())
                TimeControl.Set(TimeSpeed.Normal);
            if (_fastButton.UpdateAndCheckClicked())
                TimeControl.Set(TimeSpeed.Fast);

            // The back button behaves like Escape: it ends a drive if one is active, otherwise
            // goes home.
            if (_backButton.UpdateAndCheckClicked())
            {
                if (_driving)
                {
                    FinishDrive();
                    return;
                }
                GoHome();
                return;
            }

            if (DriveAvailable && _driveButton.UpdateAndCheckClicked())
            {
                // Without fuel or a licence the car only does a timed practice run.
                bool tripAllowed = FuelService.TripBlocker(GameState.Instance.Save) == null;
                // A trip is requested when nothing blocks it, otherwise a practice run whose
                // request carries 60 in place of the trip's 0.
                StartDrive(tripAllowed
                    ? new DriveRequest(DriveMode.Trip, 0d, "", null, 0f)
                    : new DriveRequest(DriveMode.Practice, 60d, "", null, 0f), VehicleMesh);
                return;
            }

            // The zoom slider and follow button exist only on mobile, and only while the map is
            // closed.
            if (IsMobile && !mapOpen)
            {
                UpdateZoomSlider(mouse);
                // Bounds are reassigned every frame from FollowButtonBounds before the click
                // check.
                _followButton.Bounds = FollowButtonBounds;
                if (_followButton.UpdateAndCheckClicked())
                    _follow = true;
            }

            // The phone is hidden under the map, and its unread badge is refreshed each frame.
            _phone.Visible = !mapOpen;
            _phone.Unread = NotificationCenter.UnreadCount(GameState.Instance.Save);
            _phone.Update();

            if (!mapOpen && _settingsButton.UpdateAndCheckClicked())
            {
                Screens.Push("Settings");
                return;
            }
            if (!mapOpen && _closeButton.UpdateAndCheckClicked())
            {
                PlatformBridge.CloseGame();
                return;
            }

            _hudInfo.Update(_font);
            // The store button opens the XP info card to the right of the HUD card, and the card's
            // action pushes the Store screen. It is ignored while the card is already open.
            if (!mapOpen && !_hudInfo.IsOpen && _storeButton.UpdateAndCheckClicked())
            {
                _hudInfo.Show("XP", PlayerHomeScreen.XpInfo(), new Point(HudCardBounds.Right + 12, 12),
                    "Open the Store", () => Screens.Push("Store"));
            }

            if (mapOpen)
            {
                // The map returns an optional pair of destination and travel mode, and a trip
                // starts only when one was chosen.
                var choice = _map.Update(_player.Position, GameState.Instance.Save.Wallet, Area.Id);
                if (choice.HasValue)
                    StartTrip(choice.Value.Item1, choice.Value.Item2);
            }

            // The label reads "Skip ride" while riding or on a bus journey, otherwise "Cancel".
            _cancelTripButton.Text = _riding || TownTravel.Journey.Mode == TravelMode.Bus ? "Skip ride" : "Cancel";
            if (TownTravel.Journey.Active && _cancelTripButton.UpdateAndCheckClicked())
            {
                // Skipping applies only in the riding phase; in any other state the click cancels
                // the journey.
                if (_riding && _busPhase == BusPhase.Riding)
                    SkipRide();
                else
                    CancelJourney("Trip cancelled");
            }

            UpdateBus(seconds);

            // A pending building is entered only after the fade has nearly cleared and no fade
            // action or gate exit is pending, so entry never cuts into a transition.
            if (_pendingEnter != null && _fade <= 0.01f && _fadeAction == null && _leavingThrough == null)
            {
                string building = _pendingEnter;
                _pendingEnter = null;
                EnterBuilding(building);
            }

            using (PerfCounters.Scope("u.pick"))
            {
                // Hover is cleared when the pointer is over UI or the player is riding, driving or
                // dragging; otherwise the lot is picked through screen, then art, then world
                // coordinates.
                _hoverLot = overUi || _riding || _driving || _dragging
                    ? null
                    : PickLot(UnprojectArt(ScreenToArt(mouse.Position.ToVector2())));
            }

            UpdateJourney();

            if (_toastTime > 0f)
                _toastTime -= seconds;
            if (!_driving)
                UpdateGates(seconds);
            if (_gatePrompt != null)
                UpdatePrompt();

            // With nothing pending, the fade clears from 1 to 0 over 0.45 seconds.
            if (_fade > 0f && _leavingThrough == null && _fadeAction == null)
                _fade = MathF.Max(0f, _fade - seconds / 0.45f);

            // A fade action fades in over 0.35 seconds and runs once at full black. The fade then
            // drops to 0.7 to clear again, or stays at 1 if the action began a gate exit. The
            // return skips the rest of the frame.
            if (_fadeAction != null)
            {
                _fade = MathF.Min(1f, _fade + seconds / 0.35f);
                if (_fade >= 1f)
                {
                    Action action = _fadeAction;
                    _fadeAction = null;
                    action();
                    _fade = _leavingThrough == null ? 0.7f : 1f;
                    return;
                }
            }

            // Leaving through a gate fades to black, stores the target area and arrival road and
            // segment, then navigates to the town screen again to load that area.
            if (_leavingThrough != null)
            {
                _fade = MathF.Min(1f, _fade + seconds / 0.35f);
                if (_fade >= 1f)
                {
                    Gate gate = _leavingThrough;
                    NextArea = _areas[gate.OtherArea].Id;
                    NextArrival = (gate.Road, gate.Segment);
                    Screens.NavigateTo("Town2D");
                    return;
                }
            }

            // World clicks run only when nothing else holds the pointer; otherwise any drag is
            // dropped, so a press that began over UI never ends as a walk.
            if (!overUi && !_riding && !_driving && _gatePrompt == null && _leavingThrough == null && _fadeAction == null)
                HandlePointer(mouse);
            else
                _dragging = false;
            // Stored after HandlePointer and UpdateZoomSlider, which both compare against the
            // previous frame's mouse.
            _previousMouse = mouse;

            // Drive HUD inputs are fed to the drive with scaled seconds until it has finished.
            if (_drive != null && _driveHud != null && !_drive.Finished)
            {
                Driving.DriveInputs inputs = _driveHud.Update(_drive, seconds);
                _drive.Control(simSeconds, inputs.Gas, inputs.Brake, inputs.Handbrake);
            }

            using (PerfCounters.Scope("u.player"))
            {
                _player.Update(simTime);
            }

            foreach (Pickup pickup in _pickups)
            {
                // Students already aboard are not updated on their own.
                if (!pickup.Boarded)
                    pickup.Student.Update(simTime);
            }

            using (PerfCounters.Scope("u.traffic"))
            {
                // Traffic uses CurrentHour, so the debug hour also changes traffic.
                _traffic.Update(simSeconds, CurrentHour());
            }

            if (_drive != null)
                UpdateDrive(simSeconds);

            using (PerfCounters.Scope("u.audio"))
            {
                UpdateTownAudio(seconds, _player.IsMoving);
            }

            UpdateGatherers(simSeconds, simTime);

            // Walkers off screen only move; animating them would be wasted work.
            using (PerfCounters.Scope("u.walkers"))
            {
                foreach (Traveller walker in _traffic.Walkers)
                {
                    var actor = (SceneActor)walker.Tag;
                    if (OnScreen(walker.Position))
                        actor.Drive(walker.Position, simTime, simSeconds > 0f && walker.Speed > 0.05f);
                    else
                        actor.MoveOnly(walker.Position);
                }
            }

            // Riding or driving always forces the camera to follow.
            if (_riding || _driving)
                _follow = true;
            if (_follow)
            {
                Vector2 target = ProjectArt(_riding && _bus != null ? _bus.Position : _player.Position, 0f);
                // Frame-rate independent smoothing: each frame covers 1 - e^(-5·dt) of the gap,
                // about 8% at 60 fps.
                _cameraArt = Vector2.Lerp(_cameraArt, target, 1f - MathF.Exp(-5f * seconds));
            }
            // Clamping runs last, after pan, zoom and follow have all moved the camera.
            ClampCamera();
        }

        private void UpdateZoomSlider(MouseState mouse)
        {
            bool down = mouse.LeftButton == ButtonState.Pressed;
            // A fresh press compares against the mouse stored at the end of the previous frame.
            bool justPressed = down && _previousMouse.LeftButton != ButtonState.Pressed;
            Rectangle column = ZoomColumn;

            if (justPressed)
            {
                // The grab area runs from the top of the column to 20 pixels below the track, so
                // the "-" label is grabbable too.
                var grabArea = new Rectangle(column.X, column.Y, column.Width, ZoomTrack.Bottom + 20 - column.Y);
                if (grabArea.Contains(mouse.Position))
                    _zoomDrag = true;
            }
            // The drag continues while the button is held, even if the pointer leaves the column.
            if (!down)
                _zoomDrag = false;
            if (!_zoomDrag)
                return;

            Rectangle track = ZoomTrack;
            // Pointer height maps to a level, with the track top at 1 and the bottom at 0, clamped
            // outside the track.
            float level = 1f - MathHelper.Clamp((float)(mouse.Y - track.Y) / track.Height, 0f, 1f);
            // Zoom is interpolated geometrically: with MinZoom 0.5 and MaxZoom 2, level 0.5 gives
            // 0.5 × 4^0.5 = 1.
            _zoom = MinZoom * MathF.Pow(MaxZoom / MinZoom, level);
        }

        private void DrawZoomControls(SpriteBatch spriteBatch)
        {
            Rectangle column = ZoomColumn;
            UiSkin.DrawSliced(spriteBatch, "panel_soft", column, Theme.WithAlpha(Theme.Surface, 0.85f));

            Rectangle track = ZoomTrack;
            spriteBatch.Draw(_white, track, Theme.WithAlpha(Theme.Background, 0.9f));

            // The logarithm inverts the slider mapping, so the knob sits where a drag would have
            // put it.
            float level = MathHelper.Clamp(MathF.Log(_zoom / MinZoom) / MathF.Log(MaxZoom / MinZoom), 0f, 1f);
            int knobY = track.Bottom - (int)(level * track.Height);
            // The track is filled from the knob down to the bottom to show the current level.
            spriteBatch.Draw(_white, new Rectangle(track.X, knobY, track.Width, track.Bottom - knobY),
                Theme.WithAlpha(Theme.Accent, 0.55f));

            var knob = new Rectangle(column.X + 10, knobY - 15, column.Width - 20, 30);
            // Falls back to a plain rectangle when the sliced skin draw returns false.
            if (!UiSkin.DrawSliced(spriteBatch, "btn_small", knob, Theme.Accent))
                spriteBatch.Draw(_white, knob, Theme.Accent);

            spriteBatch.DrawString(_font, "+",
                new Vector2(column.Center.X - _font.MeasureString("+").X / 2f, column.Y + 4), Theme.Text);
            spriteBatch.DrawString(_font, "-",
                new Vector2(column.Center.X - _font.MeasureString("-").X / 2f, track.Bottom + 6), Theme.Text);

            // The follow button is highlighted while the camera is following.
            _followButton.Style = _follow ? ButtonStyle.Primary : ButtonStyle.Secondary;
            _followButton.Draw(spriteBatch, _font);
        }

        private void DrawPlayerMarker(GameTime gameTime)
        {
            // The marker is anchored 2.5 units above the player's position, projected to the
            // screen.
            Vector2 head = ArtToScreenPoint(ProjectArt(_player.Position, 2.5f));
            // The marker bobs at 5 radians a second with an amplitude of 6 pixels.
            float bob = MathF.Sin((float)gameTime.TotalGameTime.TotalSeconds * 5f) * 6f;
            var tip = new Vector2(head.X, head.Y - 8f + bob);

            // A larger white triangle drawn first shows as an outline around the blue one. The
            // point sits at the bottom and the base above it.
            FillScreenPolygon(new[]
            {
                tip + new Vector2(0f, 3f), tip + new Vector2(-15f, -26f), tip + new Vector2(15f, -26f)
            }, Color.White);
            FillScreenPolygon(new[]
            {
                tip, tip + new Vector2(-11f, -22f), tip + new Vector2(11f, -22f)
            }, new Color(50, 130, 255));
        }

        private void ClampCamera()
        {
            // Visible width is measured in world units, so the margins grow as the view widens.
            float visibleUnits = GraphicsDevice.Viewport.Width / ArtToScreen / ArtPerUnitX;
            // For example, 40 visible units give margins of 18 across and 12.8 down.
            float marginX = 6f + 0.3f * visibleUnits;
            float marginY = 4f + 0.22f * visibleUnits;
            Vector2 center = UnprojectArt(_cameraArt);

            float minX = _areaBounds.X0 + marginX;
            float maxX = _areaBounds.X1 - marginX;
            float minY = _areaBounds.Y0 + marginY;
            float maxY = _areaBounds.Y1 - marginY;

            // When the area is narrower than both margins together, the camera centres on that
            // axis instead of clamping.
            var clamped = new Vector2(
                minX < maxX ? MathHelper.Clamp(center.X, minX, maxX) : (_areaBounds.X0 + _areaBounds.X1) / 2f,
                minY < maxY ? MathHelper.Clamp(center.Y, minY, maxY) : (_areaBounds.Y0 + _areaBounds.Y1) / 2f);
            // Reprojected at height 0 only when clamping changed something, so an in-bounds camera
            // is left exactly as it was.
            if (clamped != center)
                _cameraArt = ProjectArt(clamped, 0f);
        }

        private void UpdateGates(float seconds)
        {
            // The declined gate becomes eligible again once the player is more than 8 units away.
            // The gap from 3.4 to 8 stops it from prompting again at once.
            if (_gateCooldown != null && Vector2.Distance(_player.Position, _gateCooldown.Point) > 8f)
                _gateCooldown = null;
            if (_gatePrompt != null || _leavingThrough != null || TownTravel.Journey.Active)
                return;

            foreach (Gate gate in _gates)
            {
                // Only gates that lead to another area (OtherArea ≥ 0) prompt, within 3.4 units,
                // and the first match wins.
                if (gate.OtherArea >= 0 && !ReferenceEquals(gate, _gateCooldown)
                    && Vector2.Distance(_player.Position, gate.Point) <= 3.4f)
                {
                    _gatePrompt = gate;
                    // The player is stopped so walking does not continue under the prompt.
                    _player.Stop();
                    return;
                }
            }
        }

        private Rectangle PromptBounds => new Rectangle(Layout.CenterX - 230, 250, 460, 190);

        private void UpdatePrompt()
        {
            Rectangle prompt = PromptBounds;
            _goButton.Bounds = new Rectangle(prompt.X + 40, prompt.Bottom - 70, 160, 44);
            _stayButton.Bounds = new Rectangle(prompt.Right - 200, prompt.Bottom - 70, 160, 44);

            // Go hands the gate to _leavingThrough, and Update then fades out and navigates. The
            // same happens when the environment variable is set to "1".
            if (_goButton.UpdateAndCheckClicked() || Environment.GetEnvironmentVariable("TELNELIN_AUTOGO") == "1")
            {
                _leavingThrough = _gatePrompt;
                _gatePrompt = null;
                return;
            }
            if (_stayButton.UpdateAndCheckClicked())
            {
                // Stay puts the gate on cooldown so it does not prompt again until the player
                // walks away.
                _gateCooldown = _gatePrompt;
                _gatePrompt = null;
            }
        }

        private void LoadAreaImages()
        {
            for (int regionIndex = 0; regionIndex < _regions.Count; regionIndex++)
            {
                Region region = _regions[regionIndex];
                // Regions outside the current area are skipped and keep whatever textures they
                // had.
                if (!region.InArea)
                    continue;
                for (int page = 0; page < region.PageCount; page++)
                {
                    // File names use the region's list index and page, so the order of _regions
                    // must match the image files.
                    region.Albedo[page] = LoadTexture($"objects_{regionIndex}_{page}_albedo.png");
                    region.Normal[page] = LoadTexture($"objects_{regionIndex}_{page}_normal.png");
                    region.Emissive[page] = LoadTexture($"objects_{regionIndex}_{page}_emissive.png");
                }
                // Ready is set only after every page of the region is loaded.
                region.Ready = true;
            }
        }

        private void LaunchPhoneApp(PhoneApp app)
        {
            switch (app)
            {
                case PhoneApp.Inbox:
                    Screens.Push("Inbox");
                    return;
                case PhoneApp.Banking:
                    // Some apps set a static field on the target screen before it is pushed, so
                    // that screen reads it when it opens.
                    BankingScreen.NextMode = BankingMode.Online;
                    Screens.Push("Banking");
                    return;
                case PhoneApp.Map:
                    // The map opens as an overlay in this screen rather than as a pushed screen.
                    _map?.Open(Area.Id);
                    return;
                case PhoneApp.Drive:
                    Driving.DriveAppScreen.InTown = !_driving && !_riding;
                    Screens.Push("DriveApp");
                    return;
                case PhoneApp.Jobs:
                    JobsScreen.NextTab = 0;
                    Screens.Push("Jobs");
                    return;
                case PhoneApp.School:
                    Screens.Push("SchoolHub");
                    return;
                case PhoneApp.Health:
                    Screens.Push("Health");
                    return;
                // Any app not listed opens the Budget screen.
                default:
                    Screens.Push("Budget");
                    return;
            }
        }

        private void PositionDock()
        {
            Rectangle dock = TimeDockBounds;
            // The four dock buttons sit in a row at a stride of 60 pixels, each 52 by 38.
            _pauseButton.Bounds = new Rectangle(dock.X + 10, dock.Y + 10, 52, 38);
            _playButton.Bounds = new Rectangle(dock.X + 10 + 60, dock.Y + 10, 52, 38);
            _fastButton.Bounds = new Rectangle(dock.X + 10 + 120, dock.Y + 10, 52, 38);
            _closeButton.Bounds = new Rectangle(dock.X + 10 + 180, dock.Y + 10, 52, 38);

            _backButton.Bounds = new Rectangle(HudCardBounds.X, HudCardBounds.Bottom + 8, 120, 38);
            _settingsButton.Bounds = new Rectangle(HudCardBounds.X + 130, HudCardBounds.Bottom + 8, 120, 38);
            _storeButton.Bounds = new Rectangle(HudCardBounds.X + 14, HudCardBounds.Y + 62, HudCardBounds.Width - 28, 32);
            // The drive button sits one row below the back button.
            _driveButton.Bounds = new Rectangle(HudCardBounds.X, HudCardBounds.Bottom + 8 + 38 + 8, 120, 38);
            _cancelTripButton.Bounds = new Rectangle(Layout.CenterX + 96, 62, 110, 34);
        }

        // A short press walks there (or enters a lot), a longer drag pans the camera.
        private void HandlePointer(MouseState mouse)
        {
            bool down = mouse.LeftButton == ButtonState.Pressed;
            bool wasDown = _previousMouse.LeftButton == ButtonState.Pressed;

            // A fresh press only starts a drag candidate; nothing happens until the pointer moves
            // or is released.
            if (down && !wasDown)
            {
                _dragging = true;
                _dragLast = mouse.Position;
                _dragDistance = 0f;
                return;
            }

            if (down && _dragging)
            {
                Point delta = mouse.Position - _dragLast;
                _dragLast = mouse.Position;
                _dragDistance += delta.ToVector2().Length();
                // Pans only after more than 8 pixels of total movement, so small jitter on a tap
                // does not move the camera.
                if (_dragDistance > 8f)
                {
                    _cameraArt -= delta.ToVector2() / ArtToScreen;
                    _follow = false;
                }
            }
            else if (!down && wasDown && _dragging)
            {
                _dragging = false;
                // A release that ended a real drag is not treated as a click.
                if (_dragDistance > 8f)
                    return;

                // Bus journeys ignore world clicks; any other journey is cancelled quietly before
                // the new walk.
                if (TownTravel.Journey.Active)
                {
                    if (TownTravel.Journey.Mode == TravelMode.Bus)
                        return;
                    CancelJourney("");
                }

                Vector2 target = UnprojectArt(ScreenToArt(mouse.Position.ToVector2()));
                TownMapOverlay.MapLot lot = PickLot(target);
                // Lots that can be entered by clicking start a walking trip to them; any other
                // point is a plain walk avoiding obstacles.
                if (lot != null && LocationCatalog.ClickToEnter(lot.Name))
                {
                    _tourEngine.Report("walked");
                    StartTrip(lot, TravelMode.Walk);
                    return;
                }

                _tourEngine.Report("walked");
                _player.WalkTo(target, _obstacles, _searchBounds);
                _follow = true;
            }
        }

        private double CurrentHour()
        {
            // A negative _debugHour means no override, and the game clock's hour is used.
            return _debugHour >= 0d
                ? _debugHour
                : DayNightCycle.HourOfDay(GameState.Instance.Clock.GameTimeSeconds);
        }

        // The sun sweeps east to west over the day; at night the light eases toward a fixed moon direction.
        private static Vector3 LightDirection(double hour, float night)
        {
            // Hours 6 to 18 map onto 0 to π, so 12 gives π/2. Hours outside that range hold the
            // sun at the horizon.
            double angle = Math.Clamp((hour - 6d) / 12d, 0d, 1d) * Math.PI;
            var sun = new Vector3(
                (float)Math.Cos(angle),
                (float)(0.45 * Math.Sin(angle) + 0.15),
                (float)(0.9 * Math.Sin(angle) + 0.12));
            var moon = new Vector3(-0.35f, 0.45f, 0.82f);
            // night is scaled by 1.15, so the light reaches the moon direction fully once night is
            // about 0.87.
            return Vector3.Normalize(Vector3.Lerp(Vector3.Normalize(sun), Vector3.Normalize(moon),
                MathHelper.Clamp(night * 1.15f, 0f, 1f)));
        }

        private static Vector2 ShadowOnGround(Vector3 point, Vector3 toLight)
        {
            // The height is floored at 0.22 so shadows stay bounded when the light is low: a Z of
            // 0.1 is treated as 0.22.
            float height = Math.Max(toLight.Z, 0.22f);
            // Moves the point along the light direction down to the ground plane, offsetting it by
            // toLight.xy / height times the point's height.
            return new Vector2(point.X - toLight.X / height * point.Z, point.Y - toLight.Y / height * point.Z);
        }

        private void EndBatch()
        {
            // End is called only when a batch is tracked as open.
            if (_batch != BatchKind.None)
                _sb.End();
            _batch = BatchKind.None;
            // -1 matches no key built from a non-negative region and page, so the next EnsureBatch
            // always begins a new batch.
            _batchPage = -1;
        }

        private void EnsureBatch(BatchKind kind, int region, int page)
        {
            // The key combines region and page, e.g. region 2 page 3 gives 2003; it is unique only
            // while page stays below 1000.
            int batchPage = region * 1000 + page;
            // Consecutive draws with the same kind and page share one batch; any change ends it
            // and starts another.
            if (_batch == kind && _batchPage == batchPage)
                return;

            EndBatch();
            // Structures use their region page's normal and emissive maps. Other kinds use the
            // screen's shared sprite normal and emissive textures.
            if (kind == BatchKind.Structures)
            {
                _litSprite.Parameters["NormalMap"].SetValue(_regions[region].Normal[page]);
                _litSprite.Parameters["EmissiveMap"].SetValue(_regions[region].Emissive[page]);
            }
            else
            {
                _litSprite.Parameters["NormalMap"].SetValue(_spriteNormal);
                _litSprite.Parameters["EmissiveMap"].SetValue(_blackEmissive);
            }

            // Depth is turned off before the lit sprite effect batch begins.
            GraphicsDevice.DepthStencilState = DepthStencilState.None;
            _sb.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp,
                null, null, _litSprite);
            _batch = kind;
            _batchPage = batchPage;
        }

        private static bool Skip(string pass)
        {
            return false;
        }
    }
}
