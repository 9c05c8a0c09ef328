using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Audio;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

public partial class PlayerHomeScreen
{
    // Commits a wall drag: every grid cell in the drag line gets one wall of
    // the selected type, provided funds last. A cell that fails placement is skipped.
    private void CommitWallDrag()
    {
        BuildItem item = WelneLia.Core.State.BuildCatalog.Get(_selectedObject!);
        SaveModel save = GameState.Instance.Save;
        int placed = 0;
        int skipped = 0;
        var created = new List<PlacedItem>();
        foreach ((Point cell, int direction) in ComputeWallRun())
        {
            // Funds are checked per cell, so a run that outlasts the balance places the leading
            // cells and stops at the first one it cannot pay for.
            if (!Payments.CanAfford(save, item.Price))
            {
                break;
            }
            // A cell that fails validation costs nothing and does not stop the run.
            if (ValidatePlacement(item.Category, item.Key, cell.X, cell.Y, direction) is not null)
            {
                skipped++;
                continue;
            }
            var piece = new PlacedItem
            {
                Kind = item.Key,
                Col = cell.X,
                Row = cell.Y,
                RotationTurns = direction,
            };
            save.PlacedFurniture.Add(piece);
            Payments.Charge(save, item.Price, "Furniture", "Home");
            created.Add(piece);
            placed++;
        }
        if (created.Count > 0)
        {
            // The whole drag becomes a single undo step refunding count times price. An empty drag
            // records nothing.
            _history.Record(new PlaceItemsCommand(created, created.Count * item.Price));
        }
        if (placed == 0)
        {
            // When nothing was placed, any skipped cell reports occupancy; only a run with no
            // skips reports funds.
            _insufficientFundsMessage = skipped > 0 ? "Space occupied!" : "Insufficient funds!";
            _insufficientFundsSecondsRemaining = 2.0;
        }
        else
        {
            ShowFeedback(skipped > 0
                ? $"Placed {placed} {item.Key} (-${placed * item.Price}), {skipped} skipped"
                : $"Placed {placed} {item.Key} (-${placed * item.Price})");
        }
    }

    // The grid cells the current floor drag-rectangle covers.
    private List<Point> ComputeFloorDragRect()
    {
        Point start = _floorDragStartCell!.Value;
        Point end = _drawEnd ?? start;
        int left = Math.Min(start.X, end.X);
        int right = Math.Max(start.X, end.X);
        int top = Math.Min(start.Y, end.Y);
        int bottom = Math.Max(start.Y, end.Y);
        var cells = new List<Point>();
        for (int col = left; col <= right; col++)
        {
            for (int row = top; row <= bottom; row++)
            {
                cells.Add(new Point(col, row));
            }
        }
        return cells;
    }

    // Commits a floor drag-rectangle: one floor tile per cell it covers.
    private void CommitFloorDrag()
    {
        BuildItem item = WelneLia.Core.State.BuildCatalog.Get(_selectedObject!);
        List<Point> cells = ComputeFloorDragRect();
        SaveModel save = GameState.Instance.Save;
        int placed = 0;
        int skipped = 0;
        var created = new List<PlacedItem>();
        foreach (Point cell in cells)
        {
            if (!Payments.CanAfford(save, item.Price))
            {
                break;
            }
            // A cell outside the lot, or one that already has this floor, costs nothing and does
            // not stop the rectangle.
            if (ValidatePlacement(item.Category, item.Key, cell.X, cell.Y, 0) is not null
                || save.PlacedFurniture.Any(p => p.Kind == item.Key && p.Col == cell.X && p.Row == cell.Y))
            {
                skipped++;
                continue;
            }
            var piece = new PlacedItem { Kind = item.Key, Col = cell.X, Row = cell.Y, RotationTurns = 0 };
            save.PlacedFurniture.Add(piece);
            Payments.Charge(save, item.Price, "Furniture", "Home");
            created.Add(piece);
            placed++;
        }
        if (created.Count > 0)
        {
            _history.Record(new PlaceItemsCommand(created, created.Count * item.Price));
        }
        if (placed == 0)
        {
            _insufficientFundsMessage = skipped > 0 ? "Space occupied!" : "Insufficient funds!";
            _insufficientFundsSecondsRemaining = 2.0;
        }
        else
        {
            ShowFeedback($"Placed {placed} {item.Key} (-${placed * item.Price})");
        }
    }

    private IReadOnlyList<BuildItem> VisibleCatalogItems()
    {
        string search = _searchInput.Text.Trim();
        string key = search.Length > 0 ? "s:" + search : "c:" + _buildCategory;
        // The prefixes keep a search for a word apart from a category with the same name. The list
        // is rebuilt only when the key changes, not every frame.
        if (_visibleCatalogKey != key || _visibleCatalog is null)
        {
            _visibleCatalog = search.Length > 0
                ? BuildCatalog.Search(_searchInput.Text)
                : BuildCatalog.InCategory(_buildCategory).ToList();
            _visibleCatalogKey = key;
        }
        return _visibleCatalog;
    }

    // A tray tile's thumbnail: the model's own render, or the floor texture
    // for floor variants (which have no model).
    private Texture2D CatalogIcon(string key) =>
        _modelIconTextures.TryGetValue(key, out Texture2D? modelIcon)
            ? modelIcon
            : ResolveFloorTexture(key) ?? _decorTextures[key];

    // Tray row geometry - a fixed grid pitch and capacity, shared by the
    // layout and the scroll/hit-testing in UpdateCatalogRowClicks.
    private static int CatalogRowWidth => Layout.Width - 40;
    private static int TilePitch(int count) => 94;
    /// <summary>
    /// Whole tiles that fit in the row; for example a 940 px row holds 940 / 94 = 10 tiles.
    /// </summary>
    private static int TileCapacity(int count) => CatalogRowWidth / TilePitch(count);
    private Rectangle BuildTileRect(int i, int count)
    {
        int pitch = TilePitch(count);
        // Tiles sit 94 px apart but are drawn 88 px wide, leaving a 6 px gap. For example tile 3
        // at scroll 1.5 starts at x = 20 + 1.5 * 94 = 161.
        return new Rectangle(20 + (int)((i - _catalogScroll) * pitch), 602, pitch - 6, 104);
    }

    // True when tile i is at least partly on screen and so worth hit-testing
    // or pressing - a tile fully scrolled out shouldn't swallow clicks.
    private bool IsTileVisible(int i, int count)
    {
        // One extra slot covers the partial tile that shows at the right edge when scroll is
        // fractional.
        float visibleSlots = TileCapacity(count) + 1;
        // Tile i spans scroll positions i to i+1, so it is partly visible while its right edge is
        // past the scroll. With scroll 2.5, tile 2 still counts.
        return i + 1 > _catalogScroll && i < _catalogScroll + visibleSlots;
    }

    /// <summary>
    /// With 15 items and room for 10, scrolling stops at 5 so the last tile ends flush with the
    /// row. With fewer items than capacity it stays at 0.
    /// </summary>
    private float MaxCatalogScroll(int count) => Math.Max(0, count - TileCapacity(count));

    // Mouse wheel scrolls the tray horizontally - so you see what is hidden
    // without first selecting it.
    private void UpdateCatalogScroll(int count)
    {
        MouseState mouse = PointerInput.GetState();
        int delta = mouse.ScrollWheelValue - _previousWheel;
        _previousWheel = mouse.ScrollWheelValue;
        // The wheel only scrolls when the pointer is low on the screen over the tray, so wheel use
        // elsewhere is left alone.
        if (delta != 0 && mouse.Position.Y >= 556)
        {
            // Each notch moves two tiles. Wheel up scrolls back toward the start.
            _catalogScroll += delta > 0 ? -2 : 2;
        }
        // Clamping runs every frame, so a catalogue that shrinks, for example after a new search,
        // pulls the scroll back into range.
        _catalogScroll = Math.Clamp(_catalogScroll, 0f, MaxCatalogScroll(count));
    }

    // The tray is press-and-release: a quick click-release on a tile still
    // places/selects it. But holding the press and
    // dragging the strip pans it - so on a touch screen, where a drag is the
    // only way to get a hidden tile into reach, you can still reach it. A
    // press that moves more than a small dead zone before releasing is a
    // drag, not a click, so a deliberate pan no longer picks a tile.
    private void UpdateCatalogRowClicks(MouseState mouse)
    {
        IReadOnlyList<BuildItem> items = VisibleCatalogItems();
        UpdateCatalogScroll(items.Count);
        float dt = (float)_lastGameTime.ElapsedGameTime.TotalSeconds;
        float pitch = TilePitch(items.Count);

        bool pressed = mouse.LeftButton == ButtonState.Pressed;
        bool wasPressed = _buildPreviousMouse.LeftButton == ButtonState.Pressed;
        var trayRect = new Rectangle(0, 598, GraphicsDevice.Viewport.Width, 122);
        // A press only starts tray tracking when it begins inside the tray band. A press that
        // starts on the grid and slides onto the tray never pans it.
        if (pressed && !wasPressed && trayRect.Contains(mouse.Position) && IsPointerInGame(mouse.Position))
        {
            _trayPress = mouse.Position;
            _trayDragged = false;
            _trayScrollAtPress = _catalogScroll;
            _trayVelocity = 0;
            _trayLastX = mouse.Position.X;
        }
        else if (pressed && _trayPress is Point press)
        {
            // Held: pan the strip with the finger, and keep a little flick
            // velocity so a brisk swipe carries on for a moment after release.
            if (!_trayDragged && Math.Abs(mouse.Position.X - press.X) > 10)
            {
                _trayDragged = true;
            }
            if (_trayDragged)
            {
                // Scroll is measured in tiles: dragging one pitch (94 px) leftwards advances the
                // strip by exactly one tile. It is clamped so a pan cannot overshoot either end.
                float target = Math.Clamp(
                    _trayScrollAtPress - (mouse.Position.X - press.X) / pitch, 0f, MaxCatalogScroll(items.Count));
                if (dt > 0)
                {
                    // Velocity is in tiles per second, smoothed half-and-half with the previous
                    // sample. One jerky frame therefore cannot fling the strip.
                    _trayVelocity = ((target - _catalogScroll) / dt) * 0.5f + _trayVelocity * 0.5f;
                }
                _catalogScroll = target;
            }
            _trayLastX = mouse.Position.X;
        }
        else if (!pressed && wasPressed && _trayPress is Point release)
        {
            // Released: either it was a click (no drag) - select the tile - or
            // a drag, which just leaves the strip where it finished panning.
            _trayPress = null;
            // A drag keeps its velocity and returns here, so the following frames coast on from
            // the release.
            if (_trayDragged)
            {
                return;
            }
            // A click cancels any leftover coast before selecting, so the strip holds still under
            // the chosen tile.
            _trayVelocity = 0;
            ChooseTileAt(release, items);
        }
        else if (!pressed && Math.Abs(_trayVelocity) > 0.05f)
        {
            // Coasts to a stop unassisted, then stays put - no snap-back to a
            // tile or to the row's start; the player chooses everything.
            _catalogScroll = Math.Clamp(_catalogScroll + _trayVelocity * dt, 0f, MaxCatalogScroll(items.Count));
            // Exponential decay independent of frame rate: after one second the velocity is 4% of
            // its start. At 60 fps each frame multiplies it by about 0.948.
            _trayVelocity *= MathF.Pow(0.04f, dt);
        }
    }

    // Select or deselect the tile under a click (or a release) at 'point',
    // looked up against the tray's current geometry and scroll.
    private void ChooseTileAt(Point point, IReadOnlyList<BuildItem> items)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (!IsTileVisible(i, items.Count) || !BuildTileRect(i, items.Count).Contains(point))
            {
                continue;
            }
            if (_selectedObject == items[i].Key)
            {
                // Clicking the already selected tile deselects it and drops any half-made drag, so
                // no later release commits with a null selection.
                _selectedObject = null;
                _pendingPlacementCell = null;
                _wallDragStartCell = null;
                _floorDragStartCell = null;
                return;
            }
            _selectedObject = items[i].Key;
            // The category follows the chosen item, so picking from search results leaves the
            // catalogue on that item's category.
            _buildCategory = items[i].Category;
            _selectedPlaced = null;
            _pendingPlacementCell = null;
            _wallDragStartCell = null;
            _floorDragStartCell = null;
            return;
        }
    }

    // Places the currently selected item at (col, row), deducting its cost and
    // validating it fits.
    private void TryPlaceSelected(int col, int row)
    {
        BuildItem item = WelneLia.Core.State.BuildCatalog.Get(_selectedObject!);
        SaveModel save = GameState.Instance.Save;
        if (!Payments.CanAfford(save, item.Price))
        {
            _insufficientFundsMessage = "Insufficient funds!";
            _insufficientFundsSecondsRemaining = 2.0;
            return;
        }

        string? failure = ValidatePlacement(item.Category, item.Key, col, row, _rotationTurns);
        if (failure is not null)
        {
            _insufficientFundsMessage = failure;
            _insufficientFundsSecondsRemaining = 2.0;
            return;
        }

        var placed = new PlacedItem { Kind = item.Key, Col = col, Row = row, RotationTurns = _rotationTurns };
        save.PlacedFurniture.Add(placed);
        Payments.Charge(save, item.Price, "Furniture", "Home");
        _history.Record(new PlaceItemsCommand(new[] { placed }, item.Price));
        AudioService.PlaySfx("place", 1f, 0f, 0f);
        ShowFeedback($"Placed {item.Key} (-${item.Price})");
    }

    // The height of whatever furniture occupies a cell (fixed archive decor and
    // placed pieces that declare one), or 0 for plain floor. The carried piece
    // is skipped.
    private float SurfaceHeightAt(int col, int row)
    {
        var cell = new Point(col, row);
        foreach (DecorInstance decor in ActiveFixedDecor)
        {
            // Fixed decor is searched before placed pieces, so its height wins where both claim
            // the cell.
            if (decor.Layer != DecorLayer.Furniture || !ModelCatalog.SurfaceHeights.TryGetValue(decor.Key, out float height)
                || !GetOccupiedCells(decor.Key, decor.Col, decor.Row, decor.RotationTurns).Contains(cell))
            {
                continue;
            }
            return height;
        }
        foreach (PlacedItem piece in GameState.Instance.Save.PlacedFurniture)
        {
            // The carried piece is skipped so it cannot act as its own support while being moved.
            if (ReferenceEquals(piece, _carriedItem)
                || !ModelCatalog.SurfaceHeights.TryGetValue(piece.Kind, out float height)
                || !GetOccupiedCells(piece.Kind, piece.Col, piece.Row, piece.RotationTurns).Contains(cell))
            {
                continue;
            }
            return height;
        }
        return 0f;
    }

    // A tabletop item standing on the cell, other than the carried piece, or null.
    private PlacedItem? TabletopAt(int col, int row) =>
        GameState.Instance.Save.PlacedFurniture.FirstOrDefault(p =>
            !ReferenceEquals(p, _carriedItem) && p.Col == col && p.Row == row && ModelCatalog.IsTabletop(p.Kind));

    // The cells of the room containing this cell, or null when the room is not
    // enclosed - the flood is contained by walls and wall attachments.
    private IReadOnlyList<Point>? RoomCellsAt(Point cell) =>
        RoomFinder.FindRoom(
            cell,
            HasFloorAt,
            (a, b) =>
            {
                (int col, int row, bool flipX) = PlacementRules.EdgeBetween(a, b);
                // Two cells belong to the same room unless a wall or wall attachment stands on the
                // edge between them. A door therefore closes a room just as a wall does.
                return HasWallAt(col, row, flipX) || HasAttachmentAt(col, row, flipX);
            });

    // The ceiling light placed anywhere inside the given room, or null.
    private PlacedItem? CeilingLightIn(IReadOnlyList<Point> room) =>
        GameState.Instance.Save.PlacedFurniture.FirstOrDefault(p =>
            !ReferenceEquals(p, _carriedItem)
            && ModelCatalog.IsCeiling(p.Kind)
            && room.Contains(new Point(p.Col, p.Row)));

    // A ceiling light snaps to the centre of the enclosed room it lands in;
    // anything else keeps its cell.
    private Point SnapCell(string key, Point cell)
    {
        if (ModelCatalog.IsCeiling(key))
        {
            IReadOnlyList<Point>? room = RoomCellsAt(cell);
            // An empty or open room leaves a ceiling light on the cell it was dropped on.
            if (room is not null && room.Count > 0)
            {
                return RoomFinder.Centre(room);
            }
        }
        return cell;
    }

    // Rebuilds the lit-floor set only when the placed furniture or the carried
    // state changes - once, not once per lit cell per frame. Each ceiling light
    // lights the enclosed room it stands in.
    private void RefreshLitCells()
    {
        List<PlacedItem> placed = GameState.Instance.Save.PlacedFurniture;
        int signature = placed.Count;
        foreach (PlacedItem piece in placed)
        {
            // Order-dependent rolling hash over every placed piece. It wraps silently on overflow
            // in the default unchecked context, which is harmless because only equality with the
            // last value matters. It is seeded with the count, so adding or removing a piece
            // almost always changes it.
            signature = signature * 31 + HashCode.Combine(piece.Kind, piece.Col, piece.Row, piece.RotationTurns);
        }
        if (_carriedItem is not null)
        {
            // Picking a piece up changes no field in the list, so the carried state is folded in
            // separately. Otherwise lifting a ceiling light would not re-flood its room.
            signature = signature * 31 + 1;
        }
        // A hash collision would leave stale lit cells until the next change; the rebuild is
        // skipped only on an exact match.
        if (signature == _litSignature)
        {
            return;
        }
        _litSignature = signature;
        _litCells.Clear();
        foreach (PlacedItem piece in placed)
        {
            if (ReferenceEquals(piece, _carriedItem) || !ModelCatalog.IsCeiling(piece.Kind))
            {
                continue;
            }
            // An unenclosed room yields null and lights nothing. A light outside any room
            // therefore contributes no cells.
            foreach (Point cell in RoomCellsAt(new Point(piece.Col, piece.Row)) ?? (IReadOnlyList<Point>)Array.Empty<Point>())
            {
                _litCells.Add(cell);
            }
        }
    }

    // Sets the night tint to the lit or unlit ambient - nothing changes while
    // the draw loop keeps asking the same question.
    private void SetRoomLight(bool lit)
    {
        if (_roomLightApplied == lit)
        {
            return;
        }
        _roomLightApplied = lit;
        _litEffect.Parameters["AmbientColor"].SetValue(lit ? _litAmbient : _dayNight.Ambient);
    }

    // At night, a cell is lit when a ceiling light's room covers it.
    private bool IsRoomLit(int col, int row) => _dayNight.Night > 0.04f && _litCells.Contains(new Point(col, row));

    private bool HasFloorAt(Point cell)
    {
        bool hasFixedFloor = ActiveFixedDecor.Any(d => d.Layer == DecorLayer.Floor && d.Col == cell.X && d.Row == cell.Y);
        bool hasPlacedFloor = GameState.Instance.Save.PlacedFurniture.Any(p =>
            !ReferenceEquals(p, _carriedItem)
            && p.Col == cell.X
            && p.Row == cell.Y
            && BuildCatalog.Get(p.Kind).Category == BuildCategory.Floors);

        return hasFixedFloor || hasPlacedFloor;
    }

    // A wall on the given grid line - fixed archive decor or a placed Wall.
    private bool HasWallAt(int col, int row, bool flipX) =>
        ActiveFixedDecor.Any(d =>
            d.Col == col && d.Row == row && d.Layer == DecorLayer.Wall && (d.RotationTurns % 2 == 1) == flipX)
        || GameState.Instance.Save.PlacedFurniture.Any(p =>
            !ReferenceEquals(p, _carriedItem)
            && p.Col == col
            && p.Row == row
            && (p.RotationTurns % 2 == 1) == flipX
            && BuildCatalog.Get(p.Kind).Category == BuildCategory.Walls);

    // A wall-mounted attachment on the given grid line - fixed archive decor
    // or a placed one.
    private bool HasAttachmentAt(int col, int row, bool flipX) =>
        ActiveFixedDecor.Any(d =>
            d.Col == col && d.Row == row && d.Layer == DecorLayer.WallAttachment && (d.RotationTurns % 2 == 1) == flipX)
        || GameState.Instance.Save.PlacedFurniture.Any(p =>
            !ReferenceEquals(p, _carriedItem)
            && p.Col == col
            && p.Row == row
            && (p.RotationTurns % 2 == 1) == flipX
            && BuildCatalog.Get(p.Kind).Category == BuildCategory.WallAttachments);

    // Archive decor keys that walk and animate exactly like a placed door.
    private static bool IsDoorKey(string key) => key == "InternalDoor" || key == "FrontDoor";

    // Remembers how open a fridge door is; a closed door is forgotten.
    private void SetFridgeDoorAngle(Point cell, float angleRadians)
    {
        if (angleRadians <= 0f)
        {
            // Only doors at an angle above zero are stored, so the map holds just the open ones.
            _fridgeDoorOpenAngleRadians.Remove(cell);
        }
        else
        {
            _fridgeDoorOpenAngleRadians[cell] = angleRadians;
        }
    }

    // True when the player is within 1 unit of a door cell's center.
    private bool IsPlayerNearDoor(int col, int row)
    {
        Vector2 doorCenter = GridToWorld(col, row);
        // Squared distance under 1 is the same test as distance under 1 unit, without the square
        // root.
        return Vector2.DistanceSquared(_player.Position, doorCenter) < 1.0f;
    }

    private static float MoveToward(float current, float target, float maxDelta) =>
        MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;

    // Animates each door's open angle toward open (a quarter turn, when the
    // player is within reach) or closed (0). Runs every tick, so a door you
    // walk off also swings shut.
    private void UpdateDoorAnimations(double elapsedSeconds)
    {
        var openCells = new HashSet<Point>();
        void CheckDoor(string key, int col, int row)
        {
            if (IsDoorKey(key) && IsPlayerNearDoor(col, row))
            {
                openCells.Add(new Point(col, row));
            }
        }
        foreach (DecorInstance decor in ActiveFixedDecor)
        {
            if (decor.Layer == DecorLayer.WallAttachment)
            {
                CheckDoor(decor.Key, decor.Col, decor.Row);
            }
        }
        foreach (PlacedItem piece in GameState.Instance.Save.PlacedFurniture)
        {
            if (BuildCatalog.Get(piece.Kind).Category == BuildCategory.WallAttachments)
            {
                CheckDoor(piece.Kind, piece.Col, piece.Row);
            }
        }

        // A door that starts opening plays the door sound once.
        var doors = new List<Point>(_doorOpenAngleRadians.Keys);
        foreach (Point cell in openCells)
        {
            // A door with no stored angle is fully closed, so the sound plays once per opening and
            // not every frame while it swings.
            if (!_doorOpenAngleRadians.ContainsKey(cell))
            {
                doors.Add(cell);
                AudioService.PlaySfx("door", 0.6f, 0.1f, 0f);
            }
        }

        // Angle step per tick is based on elapsed time, so swing speed does not depend on frame
        // rate.
        float maxDelta = DoorSwingRadiansPerSecond * (float)elapsedSeconds;
        foreach (Point cell in doors)
        {
            float target = openCells.Contains(cell) ? MathHelper.PiOver2 : 0f;
            float current = _doorOpenAngleRadians.GetValueOrDefault(cell);
            float next = MoveToward(current, target, maxDelta);
            // Removing fully closed doors keeps the "no entry means closed" rule that the sound
            // check above relies on.
            if (next == 0f)
            {
                _doorOpenAngleRadians.Remove(cell);
            }
            else
            {
                _doorOpenAngleRadians[cell] = next;
            }
        }
    }

    private bool HasDoorAt(int col, int row, bool flipX) =>
        ActiveFixedDecor.Any(d =>
            d.Col == col && d.Row == row && d.Layer == DecorLayer.WallAttachment && (d.RotationTurns % 2 == 1) == flipX && IsDoorKey(d.Key))
        || GameState.Instance.Save.PlacedFurniture.Any(p =>
            !ReferenceEquals(p, _carriedItem)
            && p.Col == col
            && p.Row == row
            && (p.RotationTurns % 2 == 1) == flipX
            && IsDoorKey(p.Kind));

    // Walking between two orthogonally adjacent cells: a wall on the boundary
    // between them blocks the step unless a door stands on that same boundary.
    private bool CanWalkBetween(Point a, Point b)
    {
        int deltaCol = b.X - a.X;
        int deltaRow = b.Y - a.Y;
        if (deltaCol != 0 && deltaRow != 0)
        {
            // Diagonal: both orthogonal steps out of the start cell and both into the end cell
            // must pass, so a wall can never be stepped through diagonally.
            var viaCol = new Point(b.X, a.Y);
            var viaRow = new Point(a.X, b.Y);
            // A diagonal step must pass both orthogonal neighbours, from the start cell and into
            // the end cell. A wall on any of the four edges therefore blocks cutting its corner.
            return CanWalkBetween(a, viaCol) && CanWalkBetween(a, viaRow)
                && CanWalkBetween(viaCol, b) && CanWalkBetween(viaRow, b);
        }
        int doorCol;
        int doorRow;
        bool flipX;
        // The boundary between a cell and its east neighbour is stored on the eastern cell with
        // flipX set; a westward step uses the start cell. Both directions resolve to the same
        // edge, so walking is symmetric.
        if (deltaCol == 1)
        {
            doorCol = b.X;
            doorRow = b.Y;
            flipX = true;
        }
        else if (deltaCol == -1)
        {
            doorCol = a.X;
            doorRow = a.Y;
            flipX = true;
        }
        else if (deltaRow == 1)
        {
            doorCol = b.X;
            doorRow = b.Y;
            flipX = false;
        }
        else
        {
            doorCol = a.X;
            doorRow = a.Y;
            flipX = false;
        }

        bool wallAtEither = HasWallAt(doorCol, doorRow, flipX);
        // A door on the same edge and orientation as a wall makes that edge passable.
        return !wallAtEither || HasDoorAt(doorCol, doorRow, flipX);
    }

    private bool IsCellBlockedByFurniture(Point cell)
    {
        // Blocked exterior cells always block walking.
        if (ExteriorBlockedCells.Contains(cell))
        {
            return true;
        }

        foreach (DecorInstance decor in ActiveFixedDecor)
        {
            if (decor.Layer != DecorLayer.Furniture || ModelCatalog.IsOverlay(decor.Key))
            {
                continue;
            }
            foreach (Point occupied in GetOccupiedCells(decor.Key, decor.Col, decor.Row, decor.RotationTurns))
            {
                if (occupied == cell)
                {
                    return true;
                }
            }
        }

        foreach (PlacedItem piece in GameState.Instance.Save.PlacedFurniture)
        {
            // Overlays and non-solid categories are never obstacles; the carried piece is ignored
            // so it cannot block its own path.
            if (ReferenceEquals(piece, _carriedItem)
                || ModelCatalog.IsOverlay(piece.Kind)
                || !IsSolidCategory(BuildCatalog.Get(piece.Kind).Category))
            {
                continue;
            }
            foreach (Point occupied in GetOccupiedCells(piece.Kind, piece.Col, piece.Row, piece.RotationTurns))
            {
                if (occupied == cell)
                {
                    return true;
                }
            }
        }

        return false;
    }

    // Delegated so the rule lives in one place (FootprintObstacleMap).
    private static Vector2 RotateLocalOffset(Vector2 local, int rotationTurns) =>
        FootprintObstacleMap.RotateLocalOffset(local, rotationTurns);

    private static (int MinX, int MaxX, int MinZ, int MaxZ) RotatedFootprintBounds(ModelCatalog.CellFootprint footprint, int rotationTurns) =>
        FootprintObstacleMap.RotatedFootprintBounds(footprint.Width, footprint.Depth, rotationTurns);

    private static IEnumerable<Point> GetOccupiedCells(string key, int col, int row, int rotationTurns)
    {
        // A key with no footprint occupies only its anchor cell.
        if (!ModelCatalog.Footprints.TryGetValue(key, out ModelCatalog.CellFootprint footprint))
        {
            yield return new Point(col, row);
            yield break;
        }

        (int minX, int maxX, int minZ, int maxZ) = RotatedFootprintBounds(footprint, rotationTurns);
        for (int dc = minX; dc <= maxX; dc++)
        {
            for (int dr = minZ; dr <= maxZ; dr++)
            {
                yield return new Point(col + dc, row + dr);
            }
        }
    }

    // The translation to apply on top of CellCenter so a multi-cell model
    // centres on its occupied cell block rather than sitting entirely on its
    // single anchor cell. The pivot-local offset is rotated the same way the
    // model itself is, so a rotated piece stays centred too.
    private static Vector2 ComputeFootprintRenderOffset(string key, int rotationTurns)
    {
        if (!ModelCatalog.Footprints.TryGetValue(key, out ModelCatalog.CellFootprint footprint))
        {
            return Vector2.Zero;
        }

        (int minX, int maxX, int minZ, int maxZ) = RotatedFootprintBounds(footprint, rotationTurns);
        // For example rotated bounds of 0..1 by 0..0 give a centre of (0.5, 0). The model then
        // shifts half a cell so it spans both cells.
        var gridCenter = new Vector2((minX + maxX) / 2f, (minZ + maxZ) / 2f);
        Vector2 rotatedPivot = RotateLocalOffset(new Vector2(footprint.LocalPivotOffsetX, footprint.LocalPivotOffsetZ), rotationTurns);
        return gridCenter - rotatedPivot;
    }

    private static string NameOf(string key) =>
        BuildCatalog.Items.FirstOrDefault(i => i.Key == key)?.DisplayName ?? key;

    // Whether a multi-cell footprint at (col, row)/rotation can be placed: every
    // cell must be free of fixed-archive and player-placed solid furniture, and
    // any two side-by-side cells must not straddle a wall.
    //
    // Returns a human-readable reason for the first thing that blocks the
    // placement (occupied space, or a wall crossing a multi-cell footprint), or
    // null when it fits.
    private string? ValidateFootprint(string key, int col, int row, int rotationTurns)
    {
        List<Point> cells = GetOccupiedCells(key, col, row, rotationTurns).ToList();
        foreach (Point cell in cells)
        {
            foreach (DecorInstance decor in ActiveFixedDecor)
            {
                if (decor.Layer == DecorLayer.Furniture && GetOccupiedCells(decor.Key, decor.Col, decor.Row, decor.RotationTurns).Contains(cell)
                    && !ModelCatalog.IsOverlay(decor.Key))
                {
                    return "Space taken by the " + NameOf(decor.Key) + ".";
                }
            }
            foreach (PlacedItem piece in GameState.Instance.Save.PlacedFurniture)
            {
                if (ReferenceEquals(piece, _carriedItem)
                    || !GetOccupiedCells(piece.Kind, piece.Col, piece.Row, piece.RotationTurns).Contains(cell)
                    || ModelCatalog.IsOverlay(piece.Kind)
                    || !IsSolidCategory(BuildCatalog.Get(piece.Kind).Category))
                {
                    continue;
                }

                return "Space taken by the " + NameOf(piece.Kind) + ".";
            }
        }

        // A single cell has no internal boundary, so only the occupancy checks apply.
        if (cells.Count <= 1)
        {
            return null;
        }

        List<int> distinctCols = cells.Select(c => c.X).Distinct().OrderBy(c => c).ToList();
        List<int> distinctRows = cells.Select(c => c.Y).Distinct().OrderBy(r => r).ToList();

        for (int i = 0; i < distinctCols.Count - 1; i++)
        {
            foreach (int rowIdx in distinctRows)
            {
                // A wall between columns c and c+1 is stored on column c+1 with flipX set,
                // matching the walking rule. Every row of the footprint is checked at each
                // internal column line.
                if (HasWallAt(distinctCols[i + 1], rowIdx, flipX: true))
                {
                    return "Can't fit through a wall!";
                }
            }
        }

        for (int j = 0; j < distinctRows.Count - 1; j++)
        {
            foreach (int colIdx in distinctCols)
            {
                // The same check for rows: a wall between rows r and r+1 is stored on row r+1 with
                // flipX clear.
                if (HasWallAt(colIdx, distinctRows[j + 1], flipX: false))
                {
                    return "Can't fit through a wall!";
                }
            }
        }

        return null;
    }
}
