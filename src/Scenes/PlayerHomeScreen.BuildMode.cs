using System;
using System.Collections.Generic;
using WelneLia.Core.Audio;
using WelneLia.Core.Input;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.UI.Tour;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

/// <summary>The player's home scene. Build Mode lets the player place walls, floors, furniture, wall attachments,
/// garden and bathroom pieces from the build catalog.</summary>
public partial class PlayerHomeScreen : GameScreen
{
    private void OpenBuildMode()
    {
        _buildModeOpen = true;
        ApplyButtonLayout();
        _selectedObject = null;
        _buildCategory = BuildCategory.Walls;
        _rotationTurns = 0;
        _deleteMode = false;
        _pendingDelete = null;
        _carriedItem = null;
        _pendingPlacementCell = null;
        _wallDragStartCell = null;
        _floorDragStartCell = null;
        _selectedPlaced = null;
        _dragCarry = false;
        _grab = BuildGrab.None;
        // The tour restarts only when the save says it is due. History is cleared after this, so
        // no undo can reach changes made before Build Mode opened.
        if (TourEngine.BuildTourDue(GameState.Instance.Save)) _buildTourEngine.GoTo(0);
        _history.Clear();
        _searchInput.Text = "";
        _searchInput.IsFocused = false;
        // The previous keyboard and mouse state are seeded on entry, so a key or button already
        // held when Build Mode opens does not register as a fresh press.
        _previousKeys = Keyboard.GetState();
        _buildPreviousMouse = PointerInput.GetState();
    }

    private void CloseBuildMode()
    {
        _buildModeOpen = false;
        ApplyButtonLayout();
        // A carried furniture item gets its original rotation back on exit.
        if (_carriedItem is not null) _carriedItem.RotationTurns = _carriedOrigin.RotationTurns;
        _history.Clear();
        _searchInput.Text = "";
        _searchInput.IsFocused = false;
        _selectedObject = null;
        _rotationTurns = 0;
        _deleteMode = false;
        _pendingDelete = null;
        _carriedItem = null;
        _pendingPlacementCell = null;
        _wallDragStartCell = null;
        _floorDragStartCell = null;
        _selectedPlaced = null;
        _dragCarry = false;
        _grab = BuildGrab.None;
        _topDownView = false;
        _viewButton.Text = "View: Normal";
        _floatingBuildUi.Clear();
        // The non-build mouse state is reseeded so the closing click does not act in the home
        // scene.
        _previousMouse = PointerInput.GetState();
    }

    private void ReportBuildTour(string key)
    {
        if (_buildTourEngine.IsActive) _buildTourEngine.Report(key);
    }

    private void UpdateBuildMode()
    {
        _buildTour.Update(_lastGameTime, _font, true);
        var step = _buildTourEngine.Current;
        // A manual tour step blocks all build input. The previous mouse state is still refreshed,
        // so a press held through the step is not seen as new afterwards.
        if (step is { Advance: TourAdvance.Manual })
        {
            _buildPreviousMouse = PointerInput.GetState();
            return;
        }
        if (_buildHelpButton.UpdateAndCheckClicked()) { _buildTourEngine.GoTo(0); return; }

        if (_closeBuildButton.UpdateAndCheckClicked()) { CloseBuildMode(); return; }
        UpdateUndoRedo();

        // Layouts only outside delete and carry modes — so it never fights an active drag.
        if (!_deleteMode && _carriedItem is null && _layoutsButton.UpdateAndCheckClicked())
        {
            Screens.Push("Layouts");
            return;
        }

        if (_deleteMode) { UpdateDeleteMode(); return; }

        // Catalog search box (between the tab row and the item list).
        string searchBefore = _searchInput.Text;
        _searchInput.Update();
        // The catalog scroll resets only when the search text actually changes, so the filtered
        // list starts at the top.
        if (_searchInput.Text != searchBefore) _catalogScroll = 0f;

        if (_tabWallsButton.UpdateAndCheckClicked())
        {
            _searchInput.Text = ""; _catalogScroll = 0f;
            _buildCategory = BuildCategory.Walls; _pendingPlacementCell = null; _wallDragStartCell = null; _floorDragStartCell = null;
        }
        if (_tabFloorsButton.UpdateAndCheckClicked())
        {
            _searchInput.Text = ""; _catalogScroll = 0f;
            _buildCategory = BuildCategory.Floors; _pendingPlacementCell = null; _wallDragStartCell = null; _floorDragStartCell = null;
        }
        if (_tabFurnitureButton.UpdateAndCheckClicked())
        {
            _searchInput.Text = ""; _catalogScroll = 0f;
            _buildCategory = BuildCategory.Furniture; _pendingPlacementCell = null; _wallDragStartCell = null; _floorDragStartCell = null;
        }
        if (_tabDoorsButton.UpdateAndCheckClicked())
        {
            _searchInput.Text = ""; _catalogScroll = 0f;
            _buildCategory = BuildCategory.WallAttachments; _pendingPlacementCell = null; _wallDragStartCell = null; _floorDragStartCell = null;
        }
        if (_tabGardenButton.UpdateAndCheckClicked())
        {
            _searchInput.Text = ""; _catalogScroll = 0f;
            // The Garden tab clears the whole draw tool, including _drawEnd, while the other tabs
            // clear only the two start cells.
            _buildCategory = BuildCategory.Garden; _pendingPlacementCell = null; ClearDrawTool();
        }
        if (_tabBathroomButton.UpdateAndCheckClicked())
        {
            _searchInput.Text = ""; _catalogScroll = 0f;
            _buildCategory = BuildCategory.Bathroom; _pendingPlacementCell = null; _wallDragStartCell = null; _floorDragStartCell = null;
        }
        if (_rotateButton.UpdateAndCheckClicked()) RotateCurrent();

        var mouse = PointerInput.GetState();
        UpdateCatalogRowClicks(mouse);
        // Any multi-touch (a second finger) cancels & releases this gesture — camera-only, nothing changes.
        if (_multiTouch) CancelGesture();
        var gestureTap = UpdateBuildGesture(mouse);

        if (DrawingTool) UpdateDrawButtons();
        else { UpdateGhostPlacementClicks(mouse); UpdateSelectedPlaced(); }

        // A tap never immediately commits a placement — it only moves the pending ghost or selects an item.
        if (gestureTap is Point tap) HandleBuildTap(tap);

        // Exit edit mode (leave editing a single catalog-placed piece) back to Build Mode.
        if (_selectedObject is not null && _editModeButton.UpdateAndCheckClicked()) LeavePlacing();

        _buildPreviousMouse = mouse;
    }

    /// <summary>Snap <paramref name="screen"/> (lifted by <paramref name="liftPx"/>) to the nearest unoccupied wall
    /// edge within about one tile. Returns false when no wall is near — caller falls back to ground snap.</summary>
    private bool TrySnapToWall(Point screen, int liftPx, out Point cell, out int turns)
    {
        Point bestCell = default;
        int bestTurns = 0;
        // The pick ray is intersected at height 1, around wall-attachment height, rather than at
        // the ground plane.
        var grid = WorldToGrid(ScreenToWorldAtHeight(new Point(screen.X, screen.Y - liftPx), 1f));
        float best = float.MaxValue;
        void Consider(int col, int row, int rotation)
        {
            // Odd rotations (1 and 3) count as east-facing edges. The edge midpoint sits half a
            // cell back on the matching axis: col - 0.5 for east, row - 0.5 otherwise.
            bool east = rotation % 2 == 1;
            if (HasAttachmentAt(col, row, east)) return;
            var edge = east ? new Vector2(col - 0.5f, row) : new Vector2(col, row - 0.5f);
            float d = Vector2.Distance(grid, edge);
            // Only edges within 1.1 cells are kept. A strictly smaller distance is required, so on
            // a tie the first edge found wins, and fixed decor is scanned before placed walls.
            if (d >= best || d > 1.1f) return;
            best = d;
            bestCell = new Point(col, row);
            bestTurns = east ? 1 : 0;
        }
        foreach (var w in ActiveFixedDecor)
        {
            if (w.Layer != DecorLayer.Wall) continue;
            Consider(w.Col, w.Row, w.RotationTurns);
        }
        foreach (var item in GameState.Instance.Save.PlacedFurniture)
        {
            // The item being carried is skipped, so a carried piece is never offered as its own
            // snap target.
            if (ReferenceEquals(item, _carriedItem)) continue;
            if (BuildCatalog.Get(item.Kind).Category != BuildCategory.Walls) continue;
            Consider(item.Col, item.Row, item.RotationTurns);
        }
        cell = bestCell;
        turns = bestTurns;
        // best stays at float.MaxValue only when no edge qualified, which is the ground-snap
        // fallback case.
        return best < float.MaxValue;
    }

    private Point PendingCellAt(string key, Point screen, int liftPx = 0)
    {
        // Only wall attachments try the wall snap. Everything else, and an attachment with no wall
        // nearby, uses the cell-based snap.
        if (BuildCatalog.Get(key).Category == BuildCategory.WallAttachments && TrySnapToWall(screen, liftPx, out var wallCell, out int turns))
        {
            // A wall snap overrides the player's chosen ghost rotation with the edge's
            // orientation.
            _rotationTurns = turns;
            return wallCell;
        }
        return SnapCell(key, CellUnder(screen, liftPx));
    }

    /// <summary>Drop any selected placement and cancel in-progress wall/floor drawing.</summary>
    private void LeavePlacing()
    {
        _selectedObject = null;
        _pendingPlacementCell = null;
        ClearDrawTool();
    }

    /// <summary>Rotate 90°: the selected map item when one is selected (through the validator/undo path),
    /// otherwise the catalog ghost while placing. A rotation that collides is rejected with the reason shown.</summary>
    private void RotateCurrent()
    {
        if (_selectedPlaced is PlacedItem item && _carriedItem is null)
        {
            var category = BuildCatalog.Get(item.Kind).Category;
            // Turns wrap in the range 0..3, so rotation 3 plus one becomes 0.
            int rotation = (item.RotationTurns + 1) % 4;
            var origin = (item.Col, item.Row, item.RotationTurns);
            // The item is marked as carried only for the validation call, then cleared before the
            // error check. No early return can leave it set.
            _carriedItem = item;
            var error = ValidatePlacement(category, item.Kind, item.Col, item.Row, rotation);
            _carriedItem = null;
            if (error is not null)
            {
                _insufficientFundsMessage = error;
                _insufficientFundsSecondsRemaining = 2.0;
                return;
            }
            item.RotationTurns = rotation;
            // One command records both the old and new position and rotation, so undo restores the
            // exact prior state.
            _history.Record(new MoveItemCommand(item, origin, (item.Col, item.Row, rotation)));
            return;
        }
        _rotationTurns = (_rotationTurns + 1) % 4;
    }

    /// <summary>True when a screen point is inside the game window (i.e. the mouse is over our viewport, not the
    /// window frame / title bar). Lets Build Mode ignore stray clicks on the window border.</summary>
    private bool IsPointerInGame(Point p) => WindowFocus.IsPointerInGame(p, GraphicsDevice.Viewport);

    /// <summary>The home tile under a fingertip, optionally LIFTED <paramref name="liftPx"/> above the finger first,
    /// so the touched build cell is never hidden beneath it.</summary>
    private Point CellUnder(Point screen, int liftPx = 0)
    {
        var grid = WorldToGrid(ScreenToWorld(new Point(screen.X, screen.Y - liftPx)));
        // Grid coordinates are rounded to the nearest cell, so a point is attributed to a cell
        // within half a cell of its centre.
        return new Point((int)MathF.Round(grid.X), (int)MathF.Round(grid.Y));
    }

    /// <summary>Classify the build pointer's press, drag and release into a ghost drag, a carry of the selected
    /// item, or a camera pan. Returns the press point of a release that never moved (and wasn't a ghost grab);
    /// everything else returns null.</summary>
    private Point? UpdateBuildGesture(MouseState mouse)
    {
        bool pressed = mouse.LeftButton == ButtonState.Pressed, wasPressed = _buildPreviousMouse.LeftButton == ButtonState.Pressed;
        // On touch the finger covers the home tile it's building on, so build previews target a tile LIFTED
        // above the fingertip. Desktop is unchanged.
        int lift = PointerInput.IsTouchMode ? TouchLiftPx : 0;

        // Multi-finger = camera gesture only; cancels/releases this item gesture. Nothing is placed/moved/deleted/collected.
        if (_multiTouch) { CancelGesture(); return null; }

        // === Press begins an interaction. Chrome/window borders are never item or pan grabs. ===
        if (pressed && !wasPressed)
        {
            _grab = BuildGrab.None;
            if (IsBuildChrome(mouse.Position) || !IsPointerInGame(mouse.Position)) return null;
            _gesturePress = mouse.Position; _gestureMoved = false; _gesturePanAnchor = null;

            // Pressing near the pending ghost / draw end grabs it. Otherwise: the selected already-placed item = carry,
            // anything else = camera pan.
            Point? ghostCenter = !DrawingTool ? (_selectedObject is null ? null : _pendingPlacementCell) : DrawStart is null ? null : _drawEnd;
            // The ghost is grabbed when the press lands within GhostGrabRadiusPx of the ghost
            // cell's projected screen position.
            if (ghostCenter is Point gp && Vector2.Distance(WorldToScreen3D(ToWorld3D(GridToWorld(gp.X, gp.Y))), mouse.Position.ToVector2()) <= GhostGrabRadiusPx)
                _grab = BuildGrab.Ghost;
            else if (_selectedObject is null && _selectedPlaced is not null && ReferenceEquals(PickPlacedAt(mouse.Position), _selectedPlaced))
                _grab = BuildGrab.Selected;
            else
                _grab = BuildGrab.Camera;
            return null;
        }

        // === Continued motion: camera pan, ghost moved to the cell under the pointer, or carried item hover ===
        if (pressed && _grab != BuildGrab.None)
        {
            // Movement has to exceed 14 pixels from the press point before the gesture counts as a
            // drag. Anything less still ends as a tap or no-op.
            if (!_gestureMoved && Vector2.Distance(mouse.Position.ToVector2(), _gesturePress.ToVector2()) > 14f)
            {
                _gestureMoved = true;
                // First real camera movement is reported to the build tour.
                if (_grab == BuildGrab.Camera) { _gesturePanAnchor = ScreenToWorld(mouse.Position); ReportBuildTour("buildPanned"); }
                else if (_grab == BuildGrab.Selected && _selectedPlaced is { } dragging)
                {
                    // Carry mode enters: a rejected release restores the rotation, a valid release records ONE MoveItemCommand.
                    _carriedItem = dragging; _carriedOrigin = (dragging.Col, dragging.Row, dragging.RotationTurns); _dragCarry = true;
                }
            }
            if (!_gestureMoved) return null;
            switch (_grab)
            {
                case BuildGrab.Camera when _gesturePanAnchor is Vector2 anchor:
                    // Subtracting the pointer's world displacement from the anchor keeps the
                    // grabbed world point under the finger. The result is clamped to the grass
                    // area.
                    _cameraCenter = ClampToGrassArea(_cameraCenter - (ScreenToWorld(mouse.Position) - anchor));
                    break;
                case BuildGrab.Ghost when DrawingTool:
                    _drawEnd = DrawCell(CellUnder(mouse.Position, lift));
                    break;
                case BuildGrab.Ghost when _selectedObject is not null:
                    _pendingPlacementCell = PendingCellAt(_selectedObject, mouse.Position, lift);
                    break;
                case BuildGrab.Selected when _carriedItem is { } moving:
                    // Wall-attached carry snaps to an unoccupied wall edge and adopts its rotation;
                    // everything else keeps the current rotation and snaps to a cell.
                    if (BuildCatalog.Get(moving.Kind).Category == BuildCategory.WallAttachments
                        && TrySnapToWall(mouse.Position, lift, out var snapped, out var snappedTurns))
                    {
                        _carryHoverCell = snapped;
                        // The carried item's rotation changes live during hover, which is why
                        // every exit path restores it from _carriedOrigin.
                        moving.RotationTurns = snappedTurns;
                    }
                    else _carryHoverCell = SnapCell(moving.Kind, CellUnder(mouse.Position, lift));
                    break;
            }
            return null;
        }

        // === Release: end the gesture (commit a carry); a release that never moved is a tap, not a placement ===
        if (!pressed && wasPressed && _grab != BuildGrab.None)
        {
            // The grab is cleared before committing, so a later press starts from a clean state
            // even if the commit returns early.
            var released = _grab; _grab = BuildGrab.None;
            if (released == BuildGrab.Selected && _dragCarry && _carriedItem is { } moving) { FinishCarryDrag(moving); return null; }
            // A ghost grab that never moved returns null rather than a tap, so pressing on the
            // ghost never repositions it.
            if (!_gestureMoved && released != BuildGrab.Ghost) return _gesturePress;
        }
        return null;
    }

    /// <summary>Abort the active gesture: an in-progress carry restores its rotation; camera/ghost are neutral.</summary>
    private void CancelGesture()
    {
        _grab = BuildGrab.None; _gesturePanAnchor = null;
        // The rotation is restored before _carriedItem is cleared on the next line, since
        // afterwards there is nothing left to restore.
        if (_dragCarry && _carriedItem is { } moving) moving.RotationTurns = _carriedOrigin.RotationTurns;
        if (_dragCarry) { _carriedItem = null; _dragCarry = false; }
    }

    /// <summary>End a direct drag by dropping the carried item: an unchanged/invalid drop restores origin (with the
    /// reason where invalid); a valid drop records ONE MoveItemCommand and charges no TELNELINBucks.</summary>
    private void FinishCarryDrag(PlacedItem carried)
    {
        var category = BuildCatalog.Get(carried.Kind).Category;
        var target = _carryHoverCell;
        var error = ValidatePlacement(category, carried.Kind, target.X, target.Y, carried.RotationTurns);
        _carriedItem = null; _dragCarry = false;
        // A rejected drop puts back the rotation that the wall snap may have changed. The position
        // was never modified during the hover.
        if (error is not null) { carried.RotationTurns = _carriedOrigin.RotationTurns; _insufficientFundsMessage = error; _insufficientFundsSecondsRemaining = 2.0; return; }
        if (target.X == _carriedOrigin.Col && target.Y == _carriedOrigin.Row) return;   // dropped where it started
        // The item's position changes only here, after validation, so the hover cell stays
        // preview-only until release.
        carried.Col = target.X; carried.Row = target.Y;
        _history.Record(new MoveItemCommand(carried, _carriedOrigin, (carried.Col, carried.Row, carried.RotationTurns)));
        AudioService.PlaySfx("cash");
    }

    /// <summary>The validated tap path: updates the pending ghost / selected placed item only — it NEVER places,
    /// commits, charges, or picks on its own. Explicit selection/placement is owned by the selected-item buttons.</summary>
    private void HandleBuildTap(Point tap)
    {
        if (DrawingTool)
        {
            var cell = DrawCell(CellUnder(tap));
            // The first tap sets both the start and the end. Later taps move only the end.
            if (DrawStart is null) SetDrawStart(cell); else _drawEnd = cell;
            ReportBuildTour("buildGhost");
        }
        else if (_selectedObject is not null)
        {
            // Tabletop, ceiling and wall-attachment pieces always reposition the pending ghost.
            if (!ModelCatalog.IsTabletop(_selectedObject) && !ModelCatalog.IsCeiling(_selectedObject)
                && BuildCatalog.Get(_selectedObject).Category != BuildCategory.WallAttachments)
            {
                // Tapping a solid placed item switches selection to it; otherwise the tap repositions the pending ghost.
                if (PickPlacedAt(tap) is PlacedItem other && IsSolidCategory(BuildCatalog.Get(other.Kind).Category))
                {
                    LeavePlacing();
                    _selectedPlaced = other;
                    ReportBuildTour("buildSelected");
                    return;
                }
            }
            _selectedPlaced = null;
            _pendingPlacementCell = PendingCellAt(_selectedObject, tap, 0);
            ReportBuildTour("buildGhost");
        }
        else
        {
            // Empty catalog selection: prepare selected-item actions only.
            _selectedPlaced = PickPlacedAt(tap);
            if (_selectedPlaced is not null) ReportBuildTour("buildSelected");
        }
    }

    /// <summary>Resolves a screen tap to the placed item with the highest pick priority across three plane heights:
    /// tabletop pieces rank 4, ceiling pieces rank 2, everything else ranks by its category's layer.</summary>
    private PlacedItem? PickPlacedAt(Point screen)
    {
        PlacedItem? best = null;
        int bestPriority = -1;
        // Sampling three heights lets a tap hit tall or raised pieces whose screen image lies
        // above their floor cell.
        foreach (float height in new[] { 0f, 0.5f, 1f })
        {
            var grid = WorldToGrid(ScreenToWorldAtHeight(screen, height));
            if (TopmostPlacedItemAt(new Point((int)MathF.Round(grid.X), (int)MathF.Round(grid.Y))) is not PlacedItem item) continue;
            // Ranking is tabletop 4, ceiling 2, otherwise the category layer. A strictly greater
            // test means that on a tie the lower plane's item is kept.
            int priority = ModelCatalog.IsTabletop(item.Kind) ? 4 : ModelCatalog.IsCeiling(item.Kind) ? 2 : LayerPriority(BuildCatalog.Get(item.Kind).Category);
            if (priority > bestPriority) { best = item; bestPriority = priority; }
        }
        return best;
    }

    /// <summary>Handles the selected placed item's action buttons: rotate, sell, duplicate and done.</summary>
    private void UpdateSelectedPlaced()
    {
        // Selected-item buttons run only with no carry and no catalog selection. A catalog
        // selection also drops any placed-item selection.
        if (_selectedPlaced is not PlacedItem item || _carriedItem is not null || _selectedObject is not null)
        {
            if (_selectedObject is not null) _selectedPlaced = null;
            return;
        }
        // The selection can outlive the item, for example after undo or a sale, so membership is
        // checked before any button acts on it.
        if (!GameState.Instance.Save.PlacedFurniture.Contains(item)) // removed elsewhere: drop stale reference
        {
            _selectedPlaced = null;
            return;
        }

        if (_floatRotateButton.UpdateAndCheckClicked()) { RotateCurrent(); return; }
        // Sell reuses the delete flow.
        if (_floatSellButton.UpdateAndCheckClicked()) { _deleteMode = true; _pendingDelete = item; _selectedPlaced = null; return; }
        if (_floatDuplicateButton.UpdateAndCheckClicked())
        {
            // Re-enter placement mode with this piece's kind and rotation, one cell to the right.
            var def = BuildCatalog.Get(item.Kind);
            _selectedObject = item.Kind; _buildCategory = def.Category; _rotationTurns = item.RotationTurns;
            _selectedPlaced = null;
            // The duplicate ghost starts one column to the right of the source, passed through
            // SnapCell, and is not yet placed or charged.
            _pendingPlacementCell = SnapCell(item.Kind, new Point(item.Col + 1, item.Row));
            ReportBuildTour("buildGhost");
            return;
        }
        if (_floatDoneButton.UpdateAndCheckClicked()) _selectedPlaced = null;
    }

    /// <summary>Confirm/cancel/rotate the pending ghost placement whenever a ghost is selected. Confirm
    /// commits through the validated placement path before returning to normal Build Mode;
    /// cancel drops the pending placement without spending or changing anything.</summary>
    private void UpdateGhostPlacementClicks(MouseState mouse)
    {
        if (_selectedObject is null) return;
        if (_pendingPlacementCell is not Point pending) return;
        // While the ghost is being dragged, its buttons are ignored, so releasing over Confirm
        // cannot place it mid-drag.
        if (_grab == BuildGrab.Ghost) return;

        if (_confirmPlaceButton.UpdateAndCheckClicked())
        {
            // The placement path re-validates area/collision/cost. Placed -> back to normal Build Mode.
            int before = GameState.Instance.Save.PlacedFurniture.Count;
            TryPlaceSelected(pending.X, pending.Y);
            _pendingPlacementCell = null;
            // Success is detected by the furniture count growing. If placement is rejected, the
            // catalog selection stays so the player can retry.
            if (GameState.Instance.Save.PlacedFurniture.Count > before) _selectedObject = null;
            return;
        }

        if (_cancelPlaceButton.UpdateAndCheckClicked())
        {
            _pendingPlacementCell = null;
            _selectedObject = null;
            return;
        }

        if (_floatRotateButton.UpdateAndCheckClicked()) _rotationTurns = (_rotationTurns + 1) % 4;
        // The ghost moves only by a direct drag on the ghost itself; Rotate/Confirm/Cancel never move it.
    }

    /// <summary>True when a screen point is on build CHROME — never a world tap/drag target or a camera pan grab:
    /// the bottom catalog toolbar, the top-right category tabs, the top-left panel, or any floating
    /// build panel in the transient _floatingBuildUi list.</summary>
    private bool IsBuildChrome(Point screenPoint)
    {
        var vp = GraphicsDevice.Viewport;
        // These rectangles are fixed pixel areas. A press inside any of them is ignored by the
        // world gesture code.
        var toolbar = new Rectangle(0, 556, vp.Width, 164);
        var top = new Rectangle(WelneLia.Core.UI.Layout.Width - 200, 20, 200, 260);
        var back = new Rectangle(0, 0, 220, 240);
        if (toolbar.Contains(screenPoint) || top.Contains(screenPoint) || back.Contains(screenPoint)) return true;
        foreach (var rect in _floatingBuildUi) if (rect.Contains(screenPoint)) return true;
        return false;
    }

    /// <summary>Intersects the pointer ray with the world plane `world.Y == y` and returns the hit's X/Z.</summary>
    private Vector2 ScreenToWorldAtHeight(Point screenPoint, float y)
    {
        var vp = GraphicsDevice.Viewport;
        var near = vp.Unproject(new Vector3(screenPoint.X, screenPoint.Y, 0), _projection, _view, Matrix.Identity);
        var far = vp.Unproject(new Vector3(screenPoint.X, screenPoint.Y, 1), _projection, _view, Matrix.Identity);
        var dir = far - near;
        // t is the ray parameter where the ray's Y reaches the target height. t = 0 is the near
        // plane and t = 1 is the far plane.
        float t = (y - near.Y) / dir.Y;
        var p = near + dir * t;
        return new Vector2(p.X, p.Z);
    }

    // --- Floor/wall placement: draw a rectangle or a straight line, then confirm to place every tile.
    // Drawing is PREVIEW only — nothing is placed or charged while dragging.

    /// <summary>True when the pending build is a rectangle/line tool (wall or floor) rather than a single-cell piece.</summary>
    private bool DrawingTool => _selectedObject is not null && _buildCategory is BuildCategory.Walls or BuildCategory.Floors;

    /// <summary>First drag corner of the active wall/floor run, or null when no run has been started.</summary>
    private Point? DrawStart => _buildCategory == BuildCategory.Walls ? _wallDragStartCell : _floorDragStartCell;

    /// <summary>Wall runs snap to the wall grid; other tools use the cell as is.</summary>
    private Point DrawCell(Point cell) => _buildCategory != BuildCategory.Walls ? cell : new Point(SnapToWallGrid(cell.X), SnapToWallGrid(cell.Y));

    /// <summary>Rounds a cell coordinate to the wall grid.</summary>
    private static int SnapToWallGrid(int cell) => (int)MathF.Round(cell / 1f);

    private void ClearDrawTool()
    {
        _wallDragStartCell = null;
        _floorDragStartCell = null;
        _drawEnd = null;
    }

    private void SetDrawStart(Point cell)
    {
        if (_buildCategory == BuildCategory.Walls) _wallDragStartCell = cell;
        else _floorDragStartCell = cell;
        _drawEnd = cell;
    }

    /// <summary>Mode / Confirm / Cancel while a wall/floor run is active. Wall mode toggles between Room and Line
    /// drag semantics; confirm places through CommitWallDrag / CommitFloorDrag, cancel aborts.</summary>
    private void UpdateDrawButtons()
    {
        // Mode, Confirm and Cancel act only once a run has both a start and an end.
        if (DrawStart is null || _drawEnd is null) return;
        if (_buildCategory == BuildCategory.Walls && _drawModeButton.UpdateAndCheckClicked())
        {
            // Toggling the mode keeps the current start and end, so the preview simply switches
            // between line and room.
            _wallRoomMode = !_wallRoomMode;
            return;
        }
        if (_confirmPlaceButton.UpdateAndCheckClicked())
        {
            if (_buildCategory == BuildCategory.Walls) CommitWallDrag();
            else CommitFloorDrag();
            // The run is cleared whether or not the commit placed anything.
            ClearDrawTool();
        }
        else if (_cancelPlaceButton.UpdateAndCheckClicked()) ClearDrawTool();
    }

    /// <summary>Per-TILE cells and rotations of the wall run: Line = a straight run (axis follows the larger
    /// drag axis); Room = a rectangle outline.</summary>
    private List<(Point Cell, int Rotation)> ComputeWallRun()
    {
        // Callers must have a wall run started, since the start cell is read with ! and has no
        // fallback. Without a drag end, the run is a single tile at the start.
        var start = _wallDragStartCell!.Value;
        var end = _drawEnd ?? start;
        var result = new List<(Point, int)>();
        if (_wallRoomMode)
        {
            int minCol = Math.Min(start.X, end.X), maxCol = Math.Max(start.X, end.X);
            int minRow = Math.Min(start.Y, end.Y), maxRow = Math.Max(start.Y, end.Y);
            for (int c = minCol; c <= maxCol; c++)
            {
                // In Room mode the far edges sit at maxRow + 1 and maxCol + 1, so the outline
                // wraps around the whole dragged rectangle rather than cutting through its last
                // row and column. For example, start (2,3) and end (4,5) give rotation-0 tiles at
                // columns 2..4 on rows 3 and 6, plus rotation-1 tiles at rows 3..5 on columns 2
                // and 5, for 12 tiles in all.
                result.Add((new Point(c, minRow), 0)); result.Add((new Point(c, maxRow + 1), 0));
            }
            for (int r = minRow; r <= maxRow; r++)
            {
                result.Add((new Point(minCol, r), 1)); result.Add((new Point(maxCol + 1, r), 1));
            }
            return result;
        }
        int dgx = end.X - start.X, dgy = end.Y - start.Y;
        // A tie between the two axes goes to the horizontal run. For example, start (1,1) and end
        // (4,2) give dgx 3 and dgy 1, so the run is columns 1..4 on row 1, all with rotation 0,
        // and the row offset is dropped.
        if (Math.Abs(dgx) >= Math.Abs(dgy))
        {
            int step = dgx >= 0 ? 1 : -1;
            // The loop adds the tile before it tests the end, so both ends are included and a
            // zero-length drag still yields one tile.
            for (int col = start.X; ; col += step)
            {
                result.Add((new Point(col, start.Y), 0));
                if (col == start.X + dgx) break;
            }
        }
        else
        {
            int step = dgy >= 0 ? 1 : -1;
            for (int row = start.Y; ; row += step)
            {
                result.Add((new Point(start.X, row), 1));
                if (row == start.Y + dgy) break;
            }
        }
        return result;
    }
}
