using System;
using System.Linq;
using System.Collections.Generic;
using WelneLia.Core;
using WelneLia.Core.Audio;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.Input;
using WelneLia.Core.Quests;
using WelneLia.Core.Screens;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.World;

namespace WelneLia.Core.Scenes
{
    public partial class PlayerHomeScreen : GameScreen
    {

        #region ----Placement rules-------


        // Returns null if (category, key, col, row, rotationTurns) would be a valid placement;
        // otherwise a short user-facing reason. Covers:
        //   1. Out of bounds — must be inside the lot (LotCells for solid/floor categories, an
        //      extended LotCells+1 range for walls/attachments).
        //   2. Tabletop items must sit on a table/desk/cabinet surface with nothing on it yet.
        //   3. Ceiling lights go in the centre of an enclosed room that has no ceiling light yet.
        //   4. Furniture footprint, wall-attachment and garden rules.
        //   5. Same-cell wall/attachment overlap.
        private string ValidatePlacement(
            BuildCategory category,
            string key,
            int col,
            int row,
            int rotationTurns)
        {
            bool isWallRotation = rotationTurns % 2 == 1;

            // Rule 1 — out of bounds.
            // Walls and wall attachments are allowed one row/column beyond the lot's cell range.
            // All other categories stay inside LotCells only.
            bool extendedBorder = category == BuildCategory.Walls || category == BuildCategory.WallAttachments;
            Rectangle bounds = extendedBorder
                ? new Rectangle(LotCells.X, LotCells.Y, LotCells.Width + 1, LotCells.Height + 1)
                : LotCells;
            // Rectangle.Contains excludes the right and bottom edges, so the extra width and
            // height admit exactly one more column and row past the lot.
            if (!bounds.Contains(col, row))
                return "That's outside your lot!";

            // Floors skip every later rule, so overlap and footprint checks never apply to them.
            if (category == BuildCategory.Floors)
                return null;

            if (ModelCatalog.IsTabletop(key))
            {
                float surface = SurfaceHeightAt(col, row);
                // A surface height of zero or less means no supporting piece at that cell.
                if (surface <= 0f)
                    return "Put it on a table, desk or cabinet!";
                return TabletopAt(col, row) != null ? "There's already something on it!" : null;
            }

            if (ModelCatalog.IsCeiling(key))
            {
                // A ceiling light goes in the centre of an enclosed room.
                var roomCells = RoomCellsAt(new Point(col, row));
                if (roomCells.Count == 0)
                    return "Needs a room with a floor and walls.";
                // Comparing with the room's centre cell allows exactly one legal cell per room.
                if (RoomFinder.Centre(roomCells) != new Point(col, row))
                    return "Ceiling lights hang in the middle of a room.";
                return CeilingLightIn(roomCells) != null ? "This room already has a ceiling light." : null;
            }

            // Furniture and bathroom pieces: the whole footprint is checked against the lot, the
            // floor, and any wall or wall attachment between its cells.
            if (category == BuildCategory.Furniture || category == BuildCategory.Bathroom)
            {
                string err = PlacementRules.CheckFurniture(
                    GetOccupiedCells(key, col, row, rotationTurns).ToList(),
                    cell => LotCells.Contains(cell),
                    cell => HasFloorAt(cell),
                    (a, b) =>
                    {
                        var (eCol, eRow, isWall) = PlacementRules.EdgeBetween(a, b);
                        return HasWallAt(eCol, eRow, isWall) || HasAttachmentAt(eCol, eRow, isWall);
                    });
                if (err != null)
                    return err;
            }

            // Wall attachments only go on walls; garden plants only outside.
            if (category == BuildCategory.WallAttachments && !HasWallAt(col, row, isWallRotation))
                return "Must be placed on a wall!";
            if (category == BuildCategory.Garden && HasFloorAt(new Point(col, row)))
                return "Garden plants go outside.";

            // Footprint check for solid categories (furniture, bathroom, garden).
            if (IsSolidCategory(category))
            {
                string footprintError = ValidateFootprint(key, col, row, rotationTurns);
                if (footprintError != null)
                    return footprintError;
            }

            // Walls must sit on the wall grid along their free axis.
            if (category == BuildCategory.Walls)
            {
                // A rotated wall runs along one axis and is free to move along the other; only
                // that free coordinate is snapped.
                int free = isWallRotation ? row : col;
                if (free != SnapToWallGrid(free))
                    return "Walls must align to the wall grid!";
            }

            // Same-cell overlap checks. Gated on what actually exists in that layer at this exact
            // cell: a wall or wall attachment placed anywhere else in the lot is untouched by these
            // checks.
            foreach (var fixedItem in ActiveFixedDecor)
            {
                if (fixedItem.Col != col || fixedItem.Row != row)
                    continue;
                // Only a wall with the same orientation counts as a clash, so one horizontal and
                // one vertical wall can share a cell.
                if (category == BuildCategory.Walls && fixedItem.Layer == DecorLayer.Wall && (fixedItem.RotationTurns % 2 == 1) == isWallRotation)
                    return "Space occupied!";
                if (category == BuildCategory.WallAttachments && fixedItem.Layer == DecorLayer.WallAttachment)
                    return "Space occupied!";
            }

            foreach (var placed in GameState.Instance.Save.PlacedFurniture)
            {
                // The item being carried is skipped so that moving it back onto its own cell is
                // not reported as occupied.
                if (placed == _carriedItem || placed.Col != col || placed.Row != row)
                    continue;
                BuildCategory placedCategory = BuildCatalog.Get(placed.Kind).Category;
                if (category == BuildCategory.Walls && placedCategory == BuildCategory.Walls && (placed.RotationTurns % 2 == 1) == isWallRotation)
                    return "Space occupied!";
                if (category == BuildCategory.WallAttachments && placedCategory == BuildCategory.WallAttachments)
                    return "Space occupied!";
            }

            return null;
        }

        private static bool IsSolidCategory(BuildCategory category) =>
            category == BuildCategory.Furniture || category == BuildCategory.Bathroom || category == BuildCategory.Garden;

        // Higher number wins when several placed items cover the same cell; decides which
        // item a delete at that cell targets.
        private static int LayerPriority(BuildCategory category) => category switch
        {
            BuildCategory.Furniture or BuildCategory.Bathroom or BuildCategory.Garden => 3,
            BuildCategory.WallAttachments => 2,
            BuildCategory.Walls => 1,
            _ => 0
        };

        // The highest-layer placed item whose footprint covers `cell`, or null. Tabletop items
        // rank above everything else, ceiling lights alongside wall attachments.
        private static PlacedItem TopmostPlacedItemAt(Point cell)
        {
            // Starting below the lowest priority of 0 lets any covering item win on the first
            // match.
            PlacedItem best = null; int bestPriority = -1;
            foreach (var item in GameState.Instance.Save.PlacedFurniture)
            {
                bool covers = false;
                foreach (var c in GetOccupiedCells(item.Kind, item.Col, item.Row, item.RotationTurns))
                { if (c == cell) { covers = true; break; } }
                if (!covers) continue;
                // Tabletop items get 4 to beat furniture's 3, and ceiling lights get 2; on a tie
                // the earlier item in the save list wins because the comparison is strict.
                int priority = ModelCatalog.IsTabletop(item.Kind) ? 4 : ModelCatalog.IsCeiling(item.Kind) ? 2 : LayerPriority(BuildCatalog.Get(item.Kind).Category);
                if (priority > bestPriority) { best = item; bestPriority = priority; }
            }
            return best;
        }

        #endregion




        #region ------Delete mode and homework-----------

        // --- Delete mode: tap an existing placed item to select it, then confirm to sell it back
        // or cancel. Multi-cell footprints count for any cell they cover; the highest layer wins
        // when items overlap.
        private void UpdateDeleteMode()
        {
            var mouse = PointerInput.GetState();
            bool triggered = PressedInGame(mouse, _buildPreviousMouse);
            _buildPreviousMouse = mouse;

            if (_pendingDelete == null)
            {
                if (triggered)
                {
                    // Same cell targeting drag-pick uses (footprint coverage), so what gets
                    // selected to sell is exactly what visibly occupies the clicked cell.
                    Vector2 grid = WorldToGrid(ScreenToWorld(mouse.Position));
                    // The grid position is rounded to the nearest cell, so a click up to half a
                    // cell away from a cell's centre picks that cell.
                    Point clickedCell = new Point((int)MathF.Round(grid.X), (int)MathF.Round(grid.Y));
                    // This may be null when nothing covers the cell, which leaves selection mode
                    // active.
                    _pendingDelete = TopmostPlacedItemAt(clickedCell);
                }
                // The first click only selects an item; confirm and cancel are handled on later
                // frames.
                return;
            }

            if (_confirmDeleteButton.UpdateAndCheckClicked())
            {
                var save = GameState.Instance.Save;
                var item = BuildCatalog.Get(_pendingDelete.Kind);
                int refund = BuildCatalog.SellRefund(item.Price);
                // The index is captured before removal so that undo can put the item back at the
                // same position in the draw and save order.
                int indexInOrder = save.PlacedFurniture.IndexOf(_pendingDelete);
                save.PlacedFurniture.Remove(_pendingDelete);
                save.Wallet += refund;
                // The recorded refund lets undo take back exactly what was paid out.
                _history.Record(new RemoveItemCommand(_pendingDelete, refund, indexInOrder));
                ShowFeedback($"Sold {item.Key} (+${refund})");
                WelneLia.Core.Audio.AudioService.PlaySfx("cash");
                _pendingDelete = null;
                _deleteMode = false;
            }
            else if (_cancelDeleteButton.UpdateAndCheckClicked())
            {
                _pendingDelete = null;
                _deleteMode = false;
            }
        }



        // Initializes the homework week/day tracking once, for a save that has none yet
        // (sentinel -1).
        private void EnsureHomeworkWeekInitialized()
        {
            var save = GameState.Instance.Save;
            // 604800 is the number of seconds in a week, so day 0 to 6 of play is week 0 and
            // second 604800 starts week 1.
            int currentWeek = (int)Math.Floor(GameState.Instance.Clock.GameTimeSeconds / 604800d);
            if (save.LastHomeworkWeek == -1)
                save.LastHomeworkWeek = currentWeek;
            if (save.PreviousDayIndex == -1)
                save.PreviousDayIndex = GameState.Instance.Clock.DayIndex % 7;
        }

        // Resets the weekday flags on a new week, docks the grade for a skipped day at each day
        // rollover, and decides whether the homework button shows. Enrolled students see their
        // pending coursework count instead; otherwise the button appears from 18:00 on a weekday
        // whose homework isn't done yet.
        private void UpdateHomeworkSchedule()
        {
            var save = GameState.Instance.Save;
            GameClock clock = GameState.Instance.Clock;
            int currentWeek = (int)Math.Floor(clock.GameTimeSeconds / 604800d);
            // The LastHomeworkWeek >= 0 guard skips the reset while the save still holds the -1
            // sentinel, so an uninitialized save never wipes the weekday flags here.
            if (currentWeek > save.LastHomeworkWeek && save.LastHomeworkWeek >= 0)
            {
                save.MondayDone = false;
                save.TuesdayDone = false;
                save.WednesdayDone = false;
                save.ThursdayDone = false;
                save.FridayDone = false;
                save.LastHomeworkWeek = currentWeek;
            }

            // Adding 7 and taking the remainder again keeps the index in 0..6 even if DayIndex is
            // negative; for example -1 gives 6 where a plain % 7 would give -1.
            int dayIndex = (clock.DayIndex % 7 + 7) % 7;
            if (dayIndex != save.PreviousDayIndex)
            {
                // The skipped-day dock applies only to students who are not enrolled; enrolled
                // students are tracked through coursework instead.
                if (!save.School.Enrolled)
                    DockGradeIfSkipped(save.PreviousDayIndex);
                // The new day is stored after the dock, so each rollover checks the day just ended
                // once and never checks the same day twice.
                save.PreviousDayIndex = dayIndex;
            }

            if (save.School.Enrolled)
            {
                int pending = Coursework.Pending(save).Count;
                _homeworkButton.Text = pending > 0 ? $"Homework ({pending})" : "";
                _homeworkButtonVisible = pending > 0 && !_quizActive;
                return;
            }

            _homeworkButton.Text = "Homework!";
            _homeworkButtonVisible = !_quizActive && clock.Weekday switch
            {
                "Mon" => clock.Hour >= 18 && !save.MondayDone,
                "Tues" => clock.Hour >= 18 && !save.TuesdayDone,
                "Wed" => clock.Hour >= 18 && !save.WednesdayDone,
                "Thurs" => clock.Hour >= 18 && !save.ThursdayDone,
                "Fri" => clock.Hour >= 18 && !save.FridayDone,
                _ => false
            };
        }

        // A weekday whose homework was left undone docks the homework grade, detected lazily
        // at the next day rollover.
        private static void DockGradeIfSkipped(int previousDayIndex)
        {
            var save = GameState.Instance.Save;
            // The previous index counts 1 for Monday through 5 for Friday; any other index, such
            // as a weekend or the -1 sentinel, counts as done and never docks.
            bool done = previousDayIndex switch
            {
                1 => save.MondayDone,
                2 => save.TuesdayDone,
                3 => save.WednesdayDone,
                4 => save.ThursdayDone,
                5 => save.FridayDone,
                _ => true
            };
            if (!done)
                save.HomeworkGrade = HomeworkQuizBank.DockGradeOnSkip(save.HomeworkGrade);
        }

        // --- Weekday homework quiz -------------------------------------------------------------
        // Three questions per session; each answer shows its feedback for two seconds before the
        // next question. Correct answers count toward today's score.

        private void StartQuiz()
        {
            _quizActive = true;
            _scoreToday = 0;
            _currentQuestion = 1;
            _feedbackTimer = 0;
            _quizFeedback = "";
            RollQuestion();
        }

        /// <summary>
        /// This index counts Monday as 0, one lower than the day index DockGradeIfSkipped uses; any
        /// non-weekday falls back to the Monday bank.
        /// </summary>
        private static int WeekdayIndexFor(string weekday) => weekday switch
        {
            "Mon" => 0, "Tues" => 1, "Wed" => 2, "Thurs" => 3, "Fri" => 4, _ => 0
        };

        private void RollQuestion()
        {
            // Random.Next has an exclusive upper bound, so the template is 1 to 3 and the set
            // below is 1 to 4.
            _qTemplate = _random.Next(1, 4);
            _qSet = _random.Next(1, 5);
            int weekdayIdx = WeekdayIndexFor(GameState.Instance.Clock.Weekday);
            _quiz = HomeworkQuizBank.Get(weekdayIdx, _qTemplate, _qSet);
            _quizFeedback = "";
        }

        private void UpdateQuiz(double elapsedSeconds)
        {
            // While no feedback is showing, the screen waits for an answer button; at most one
            // answer is taken per frame.
            if (_feedbackTimer <= 0)
            {
                if (_quizBtnA.UpdateAndCheckClicked()) { AnswerQuiz("A"); return; }
                if (_quizBtnB.UpdateAndCheckClicked()) { AnswerQuiz("B"); return; }
                if (_quizBtnC.UpdateAndCheckClicked()) { AnswerQuiz("C"); return; }
                if (_quizBtnD.UpdateAndCheckClicked()) { AnswerQuiz("D"); return; }
                return;
            }
            _feedbackTimer -= elapsedSeconds;
            // The next question is rolled only when the two-second feedback timer runs out, so the
            // player always sees the result of the last answer.
            if (_feedbackTimer <= 0)
            {
                // The last question is number 3, so each session holds exactly three questions
                // before FinishQuiz.
                if (_currentQuestion < 3)
                {
                    _currentQuestion++;
                    RollQuestion();
                }
                else
                {
                    FinishQuiz();
                }
            }
        }

        private void AnswerQuiz(string chosen)
        {
            // With no question loaded the click is ignored and the timer stays at zero, so the
            // quiz cannot move on.
            if (_quiz == null) return;
            _feedbackTimer = 2.0;
            if (chosen == _quiz.Correct)
            {
                _scoreToday++;
                _quizFeedback = "Correct! +1 point";
            }
            else
            {
                _quizFeedback = $"Wrong! The answer was {_quiz.Correct}";
            }
        }

        private void FinishQuiz()
        {
            var save = GameState.Instance.Save;
            _quizActive = false;
            // Finishing advances the grade whatever the score, and sets the done flag for today
            // only when today is a weekday.
            save.HomeworkGrade = HomeworkQuizBank.AdvanceGradeOnCompletion(save.HomeworkGrade);
            switch (GameState.Instance.Clock.Weekday)
            {
                case "Mon": save.MondayDone = true; break;
                case "Tues": save.TuesdayDone = true; break;
                case "Wed": save.WednesdayDone = true; break;
                case "Thurs": save.ThursdayDone = true; break;
                case "Fri": save.FridayDone = true; break;
            }
            QuestService.Instance.Report("homework_done", 1);
        }



        // Additive pools of warm light around floor lamps, table lamps, ceiling lights and
        // window lamps at night, drawn in screen space over the 3D world.
        private void DrawNightGlows(SpriteBatch spriteBatch)
        {
            float night = _dayNight.Night;
            // Below this night level glows would be almost invisible, so the extra sprite pass is
            // skipped.
            if (night < 0.04f) return;

            var viewport = GraphicsDevice.Viewport;
            // Pixels per world cell: about 14 cells fill the viewport height at zoom 1. The zoom
            // is clamped from below so the divisor never reaches zero.
            float scale = viewport.Height / (14f / MathF.Max(_cameraZoom, 0.01f));
            Texture2D glow = SoftShapes.Glow(GraphicsDevice);
            Vector2 origin = new Vector2(glow.Width / 2f, glow.Height / 2f);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            foreach (var item in GameState.Instance.Save.PlacedFurniture)
            {
                if (item == _carriedItem) continue;
                Vector3 center;
                Color color;
                float radiusCells;
                switch (item.Kind)
                {
                    case "lamp_floor":
                        center = ToWorld3D(GridToWorld(item.Col, item.Row)) + new Vector3(0, 1.15f, 0);
                        color = new Color(255, 186, 104) * (0.85f * night);
                        radiusCells = 2.4f;
                        break;
                    case "lamp_table":
                        // A table lamp sits on whatever surface is under it, so its glow rises
                        // with the table height.
                        center = ToWorld3D(GridToWorld(item.Col, item.Row)) + new Vector3(0, SurfaceHeightAt(item.Col, item.Row) + 0.38f, 0);
                        color = new Color(255, 186, 104) * (0.7f * night);
                        radiusCells = 1.7f;
                        break;
                    case "ceiling_light":
                        center = ToWorld3D(GridToWorld(item.Col, item.Row)) + new Vector3(0, 1.8f, 0);
                        color = new Color(255, 214, 150) * (0.32f * night);
                        radiusCells = 3.6f;
                        break;
                    case "Window":
                        // The window sits on the cell's edge, half a cell back along its wall axis.
                        Vector2 edge = item.RotationTurns % 2 != 0
                            ? new Vector2(item.Col - 0.5f, item.Row)
                            : new Vector2(item.Col, item.Row - 0.5f);
                        center = ToWorld3D(GridToWorld(edge.X, edge.Y)) + new Vector3(0, 1.3f, 0);
                        color = new Color(255, 205, 140) * (0.32f * night);
                        radiusCells = 1.1f;
                        break;
                    default:
                        continue;
                }

                var anchor = WorldToScreen3D(center);
                // The scale turns the glow texture's width into a diameter of twice radiusCells in
                // screen pixels.
                float pixels = radiusCells * 2f * scale / glow.Width;
                spriteBatch.Draw(glow, anchor, null, color, 0f, origin, pixels, SpriteEffects.None, 0f);
            }
            spriteBatch.End();
        }

        // A small sun badge (or a crescent moon late at night) for the time-of-day card; the sun
        // warms toward orange as night approaches.
        private void DrawTimeOfDayIcon(SpriteBatch spriteBatch, Vector2 center, Color cardColor)
        {
            Texture2D disc = SoftShapes.Disc(GraphicsDevice);
            Vector2 origin = new Vector2(disc.Width / 2f, disc.Height / 2f);
            float night = _dayNight.Night;
            float scale = 18f / disc.Width;

            // From a night level of 0.65 the moon replaces the sun.
            if (night >= 0.65f)
            {
                spriteBatch.Draw(disc, center, null, new Color(206, 220, 255), 0f, origin, scale, SpriteEffects.None, 0f);
                // A card-coloured disc offset over the moon leaves a crescent.
                spriteBatch.Draw(disc, center + new Vector2(5f, -3f), null, cardColor, 0f, origin, scale * 0.85f, SpriteEffects.None, 0f);
                return;
            }

            // Night times 1.6 reaches full orange at a night level of 0.625, just before the
            // switch to the moon.
            Color sun = Color.Lerp(new Color(255, 214, 92), new Color(255, 150, 64), MathHelper.Clamp(night * 1.6f, 0f, 1f));
            spriteBatch.Draw(disc, center, null, sun, 0f, origin, scale, SpriteEffects.None, 0f);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * MathHelper.PiOver4;
                Vector2 ray = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 13f;
                spriteBatch.Draw(Pixel.Get(GraphicsDevice), new Rectangle((int)ray.X - 1, (int)ray.Y - 1, 3, 3), sun * 0.9f);
            }
        }
        #endregion


        #region ------Lighting at home-----------

        // Evaluates the day/night cycle for the current game time and pushes its light onto the
        // lit effect, the character renderer and billboards. Also prepares the warmer lamp-lit
        // ambient and surface tint used for lit cells at night.
        private DayNightState ApplyDayNightLighting()
        {
            _dayNight = DayNightCycle.Evaluate(DayNightCycle.HourOfDay(GameState.Instance.Clock.GameTimeSeconds));
            _litEffect.Parameters["LightDirection"].SetValue(_dayNight.LightDirection);
            _litEffect.Parameters["AmbientColor"].SetValue(_dayNight.Ambient);
            _litEffect.Parameters["DiffuseLightColor"].SetValue(_dayNight.LightColor);
            _characterRenderer.LightDirection = _dayNight.LightDirection;
            _characterRenderer.AmbientColor = _dayNight.Ambient;
            _characterRenderer.DiffuseLightColor = _dayNight.LightColor;
            _baseSurfaceTint = DayNightCycle.SurfaceTint(_dayNight);
            _billboardEffect.DiffuseColor = _baseSurfaceTint;

            // The lamp tints scale with night; at full night they move 90% of the way toward the
            // warm colours.
            float lampWarmth = _dayNight.Night * 0.9f;
            _litAmbient = Vector3.Lerp(_dayNight.Ambient, new Vector3(0.66f, 0.58f, 0.46f), lampWarmth);
            _litSurfaceTint = Vector3.Lerp(_baseSurfaceTint, new Vector3(0.95f, 0.88f, 0.72f), lampWarmth);
            // Clearing the applied state forces the room lighting to be worked out again for this
            // frame's values.
            _roomLightApplied = null;
            RefreshLitCells();
            return _dayNight;
        }

        #endregion
        #region -------------------- Drawing -------------------

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Lighting is evaluated before anything is drawn, because the sky clear colour and the
            // night glows both read the new state.
            DayNightState dayNight = ApplyDayNightLighting();
            _ghostReason = null;
            GraphicsDevice.Clear(dayNight.Sky);
            DrawWorld3D();
            // Glows are drawn after the 3D world and before the HUD batch, so they brighten the
            // scene but never the UI.
            DrawNightGlows(spriteBatch);

            spriteBatch.Begin();
            if (!_buildModeOpen)
            {
                DrawHud(spriteBatch);
                _townButton.Draw(spriteBatch, _font);
                _journalButton.Draw(spriteBatch, _font);
                _hudInfo.Draw(spriteBatch, _font);
                _reminder.Draw(spriteBatch, _font);
                _promo.Draw(spriteBatch, _font);
                var clock = GameState.Instance.Clock;
                _phone.Draw(spriteBatch, _font, clock.Hour.ToString("00") + ":" + clock.Minute.ToString("00"));
                if (_toast != null)
                    DrawToast(spriteBatch, _toast);
                _buildModeButton.Draw(spriteBatch, _font);
                _settingsButton.Draw(spriteBatch, _font);
                DrawTimeDock(spriteBatch);
            }

            _zoomInButton.Draw(spriteBatch, _font);
            _zoomOutButton.Draw(spriteBatch, _font);
            _wallDisplayButton.Draw(spriteBatch, _font);
            if (_buildModeOpen)
            {
                _viewButton.Draw(spriteBatch, _font);
                _layoutsButton.Draw(spriteBatch, _font);
            }

            if (_interactionKind == InteractionKind.Use && _interactionPhase == InteractionPhase.Acting
                && HomeActions.TryGet(_interactionKey, out UseAction useAction))
                DrawUseProgress(spriteBatch, useAction);

            if (_buildModeOpen)
                DrawBuildModeUi(spriteBatch);

            if (_homeworkButtonVisible && !_quizActive && !_buildModeOpen)
            {
                // The homework button bobs gently up and down.
                float bobY = 340f + MathF.Sin((float)GameState.Instance.Clock.GameTimeSeconds * 0.052f) * 10f;
                _homeworkButton.Bounds = new Rectangle(_homeworkButton.Bounds.X, (int)bobY, _homeworkButton.Bounds.Width, _homeworkButton.Bounds.Height);
                _homeworkButton.Draw(spriteBatch, _font);
            }

            if (_quizActive)
                DrawQuiz(spriteBatch);

            if (_feedbackSecondsRemaining > 0)
            {
                Vector2 size = _font.MeasureString(_feedbackMessage);
                spriteBatch.DrawString(_font, _feedbackMessage, new Vector2(GraphicsDevice.Viewport.Width / 2f - size.X / 2f, 600f), Color.Yellow);
            }

            if (_insufficientFundsSecondsRemaining > 0)
            {
                Vector2 size = _font.MeasureString(_insufficientFundsMessage);
                spriteBatch.DrawString(_font, _insufficientFundsMessage, new Vector2(GraphicsDevice.Viewport.Width / 2f - size.X / 2f, 300f), Color.OrangeRed);
            }

            _tour.Draw(spriteBatch, GraphicsDevice, _font);
            if (_buildModeOpen)
                _buildTour.Draw(spriteBatch, GraphicsDevice, _font);

            // The overlay and fade come last inside the batch so they cover every element drawn
            // before them.
            DrawBathePixelationOverlay(spriteBatch);
            if (_screenFadeAlpha > 0f)
            {
                spriteBatch.Draw(Pixel.Get(GraphicsDevice), new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Color.Black * _screenFadeAlpha);
            }
            spriteBatch.End();
        }

        // Distance of `world` in front of the camera, measured along the view direction.
        private float DepthAlongView(Vector3 world) =>
            Vector3.Dot(world - _cameraPosition, -CameraDirection);

        // Draws the 3D scene. Items that fade when occluding are hidden entirely when walls are
        // off, cut away in front of the camera centre in cutaway mode, and drawn translucent after
        // the player when they stand in front of the player and close to them.
        private void DrawWorld3D()
        {
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            DrawGround();
            DrawNeighbourhood();
            DrawExteriorDecor3D();
            DrawFloors3D();

            List<Renderable> renderables = CollectRenderables();
            Vector2 playerPosition = _player.Position;
            Vector3 playerChest = ToWorld3D(playerPosition) + Vector3.Up * 0.9f;
            float playerDepth = DepthAlongView(playerChest);
            float centerDepth = DepthAlongView(ToWorld3D(_cameraCenter));
            // A reused scratch list avoids allocating a new list every frame; it must be cleared
            // before use.
            List<Renderable> occluding = _occludingScratch;
            occluding.Clear();

            foreach (var renderable in renderables)
            {
                if (EffectiveWallMode == WallDisplayMode.None && renderable.FadesWhenOccluding)
                    continue;
                Vector2 world = GridToWorld(renderable.Col, renderable.Row);
                Vector3 middle = ToWorld3D(world) + Vector3.Up * 0.5f;
                if (EffectiveWallMode == WallDisplayMode.Cutaway && renderable.FadesWhenOccluding && DepthAlongView(middle) < centerDepth)
                    continue;
                // 3.2399998 is 1.8 squared, so only fading items within 1.8 world units of the
                // player are deferred.
                if (renderable.FadesWhenOccluding && DepthAlongView(middle) < playerDepth
                    && Vector2.DistanceSquared(world, playerPosition) < 3.2399998f)
                    occluding.Add(renderable);
                else
                    DrawItem3D(renderable.Key, renderable.Col, renderable.Row, renderable.RotationYTurns, 1f, null);
            }

            // The player is drawn before the deferred occluders so the translucent pieces blend
            // over the player.
            DrawPlayer3D();

            if (_buildModeOpen && _carriedItem != null)
            {
                DrawCarriedItemGhost3D();
            }
            else if (_buildModeOpen && _selectedObject != null)
            {
                if (_buildCategory == BuildCategory.Walls && _wallDragStartCell.HasValue)
                    DrawWallDragGhost3D();
                else if (_buildCategory == BuildCategory.Floors && _floorDragStartCell.HasValue)
                    DrawFloorDragGhost3D();
                else
                    DrawGhostPreview3D();
            }

            // Translucent occluders are drawn after all opaque geometry and the ghost previews so
            // those show through them.
            foreach (var renderable in occluding)
                DrawItem3D(renderable.Key, renderable.Col, renderable.Row, renderable.RotationYTurns, OccludedWallAlpha, null);

            if (_batheWaterLevel > 0f)
                DrawBatheWater();
        }

        #endregion

#nullable disable
    }
}
