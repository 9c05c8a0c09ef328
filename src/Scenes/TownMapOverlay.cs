using System.Text.Json;
using WelneLia.Core.Input;
using WelneLia.Core.Rendering;
using WelneLia.Core.World;
using WelneLia.Core.UI;
using WelneLia.Core.State;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

/// <summary>
/// A top-down map of the town. It opens on the area you are in, can switch to the
/// whole town or a district, and lets you pick a lot and a way to travel there.
/// </summary>
public sealed class TownMapOverlay
{
    /// <summary>Where a part of the town sits in picture pixels, and where it is in the world.</summary>
    public sealed record MapLot(string Name, string Label, string Title,
                                string Category, string Area,
                                Rectangle Rect, Vector4 World);

    private sealed class MapInfo
    {
        public string File = "", Title = "";
        public float Ppu;
        public Vector2 Origin;
        public Point Size;
        public List<MapLot> Lots = new();
        // The districts of the whole-town view: id, name and the picture rectangle they span.
        public List<(string Id, string Name, Rectangle Rect)> Areas = new();
    }

    private readonly GraphicsDevice _device;
    private readonly SpriteFont _font;
    private readonly string _dir;
    private readonly Dictionary<string, MapInfo> _maps;
    private readonly Texture2D _white;          // for panels and frames
    private readonly List<string> _areaIds = new();
    private readonly List<string> _areaNames = new();

    private Texture2D? _texture;                // the picture being shown, from the pool
    private string _view = "town";              // "town" or an area id
    private MapLot? _selected;                  // a lot whose travel panel is open

    private readonly Button _closeButton;
    private readonly List<Button> _tabs;        // "Whole town" then one per district
    private readonly Button[] _modeButtons = new Button[4];
    private readonly Button _cancelButton;
    // A press counts only where the button went down, so dragging the town or an
    // open panel can't select a different lot or close the map on release.
    private bool _wasDown;
    private bool _downOnUi;
    private Point _downAt;
    private bool _escapeReleased;
    private string _playerAreaId = "";

    public bool IsOpen { get; private set; }

    /// <summary>The lots of the whole-town map that lie in one area.</summary>
    public IEnumerable<MapLot> LotsOf(string areaId) =>
        _maps["town"].Lots.Where(l => l.Area == areaId);

    /// <summary>
    /// The lot called <paramref name="name"/> on the whole-town map, or null.
    /// </summary>
    public MapLot? FindLot(string name) =>
        _maps["town"].Lots.FirstOrDefault(l => l.Name == name);

    /// <summary>
    /// The areas are <c>(Id, Name)</c> in tab order, after the whole-town tab.
    /// </summary>
    public TownMapOverlay(GraphicsDevice device, SpriteFont font, string dir,
                          IReadOnlyList<(string Id, string Name)> areas)
    {
        _device = device;
        _font = font;
        _dir = dir;
        _white = new Texture2D(device, 1, 1);
        _white.SetData(new[] { Microsoft.Xna.Framework.Color.White });
        _maps = new Dictionary<string, MapInfo>();

        // Every map in the file must carry file, title, ppu, origin, size and lots; a missing one
        // throws and the overlay is not built. "areas" is the only optional entry.
        using (var doc = JsonDocument.Parse(TownFiles.ReadAllText(dir, "maps.json")))
        {
            foreach (var map in doc.RootElement.EnumerateObject())
            {
                var info = new MapInfo
                {
                    File = map.Value.GetProperty("file").GetString()!,
                    Title = map.Value.GetProperty("title").GetString()!,
                    Ppu = (float)map.Value.GetProperty("ppu").GetDouble(),
                    Origin = new Vector2((float)map.Value.GetProperty("origin")[0].GetDouble(),
                                         (float)map.Value.GetProperty("origin")[1].GetDouble()),
                    Size = new Point(map.Value.GetProperty("size")[0].GetInt32(),
                                     map.Value.GetProperty("size")[1].GetInt32()),
                };
                foreach (var lot in map.Value.GetProperty("lots").EnumerateArray())
                {
                    var rr = lot.GetProperty("rect");            // image pixels
                    var wr = lot.GetProperty("world");           // world metres
                    info.Lots.Add(new MapLot(
                        lot.GetProperty("name").GetString()!,
                        lot.GetProperty("label").GetString()!,
                        lot.GetProperty("title").GetString()!,
                        lot.GetProperty("category").GetString()!,
                        lot.GetProperty("area").GetString()!,
                        new Rectangle(rr[0].GetInt32(), rr[1].GetInt32(),
                                      rr[2].GetInt32() - rr[0].GetInt32(),
                                      rr[3].GetInt32() - rr[1].GetInt32()),
                        new Vector4((float)wr[0].GetDouble(), (float)wr[1].GetDouble(),
                                    (float)wr[2].GetDouble(), (float)wr[3].GetDouble())));
                }
                if (map.Value.TryGetProperty("areas", out var ar))
                    foreach (var a in ar.EnumerateArray())
                    {
                        var rr = a.GetProperty("rect");          // whole-town image pixels
                        info.Areas.Add((a.GetProperty("id").GetString()!,
                                        a.GetProperty("name").GetString()!,
                                        new Rectangle(rr[0].GetInt32(), rr[1].GetInt32(),
                                                      rr[2].GetInt32() - rr[0].GetInt32(),
                                                      rr[3].GetInt32() - rr[1].GetInt32())));
                    }
                // A map that appears twice under the same key in the file replaces the earlier
                // one. "town" must be present, since LotsOf, FindLot and the whole-town tab index
                // it directly.
                _maps[map.Name] = info;
            }
        }

        foreach (var (Id, Name) in areas)
        {
            _areaIds.Add(Id);
            _areaNames.Add(Name);
        }

        _closeButton = new Button(new Rectangle(0, 0, 110, 38), "Close", ButtonStyle.Danger);
        _tabs = new List<Button>
        { new Button(new Rectangle(0, 0, 130, 38), "Whole town", ButtonStyle.Secondary) };
        // Tab i+1 maps to _areaIds[i] in Update, so the tabs must be built in the same order as
        // the ids.
        foreach (var name in _areaNames)
            _tabs.Add(new Button(new Rectangle(0, 0, 150, 38),
                                    name.Replace(" District", ""), ButtonStyle.Secondary));
        string[] modeNames = { "Walk", "Bus", "Cycle", "Drive" };
        for (int i = 0; i < 4; i++)
            _modeButtons[i] = new Button(new Rectangle(0, 0, 100, 40), modeNames[i],
                                                ButtonStyle.Primary);
        _cancelButton = new Button(new Rectangle(0, 0, 100, 38), "Back", ButtonStyle.Secondary);
    }

    public void Open(string currentAreaId)
    {
        IsOpen = true;
        _selected = null;
        // An area with no map of its own falls back to the whole-town view.
        ShowView(_maps.ContainsKey(currentAreaId) ? currentAreaId : "town");
    }

    /// <summary>Show <paramref name="lotName"/> on whichever map it is on and open its panel.</summary>
    /// <remarks>
    /// Switches to the lot's area first when the whole town is shown or the current
    /// map does not hold the lot.
    /// </remarks>
    public void Select(string lotName)
    {
        var lot = FindLot(lotName);
        if (lot is null) return;
        // Lots are looked up on the whole-town map first; the district map is then searched again
        // by name, so _selected is the district's own copy with that map's rectangle, or null if
        // the district map lacks it.
        if (_view == "town"
            || _maps[_view].Lots.All(l => l.Name != lotName))
            ShowView(lot.Area);
        _selected = _maps[_view].Lots.FirstOrDefault(l => l.Name == lotName);
    }

    public void Close()
    {
        IsOpen = false;
        _selected = null;
        TexturePool.Return(_texture);
        _texture = null;
    }

    private void ShowView(string key)
    {
        // An area with no map of its own falls back to the whole-town view.
        _view = _maps.ContainsKey(key) ? key : "town";
        _selected = null;
        // Return the old picture before renting the new one. If the file or decode throws,
        // _texture still refers to the returned texture.
        TexturePool.Return(_texture);
        using (var stream = TownFiles.Open(_dir, _maps[_view].File))
        {
            var (width, height, pixels) = PngDecoder.Decode(stream);
            _texture = TexturePool.Rent(_device, width, height);
            _texture.SetData(pixels);
        }
    }

    private Rectangle PanelBounds => new(Layout.Width - 24 - 310, 70, 310, 626);
    private Rectangle MapBounds
    {
        get
        {
            // When a panel is open the map area shrinks by 326: the 310-wide panel plus a 16-pixel
            // gap.
            var area = new Rectangle(24, 70,
                Layout.Width - 48 - (_selected is not null ? 326 : 0), 626);
            var map = _maps[_view];
            // Fits the picture inside the area without stretching: a 2000x1000 map in a 1232x626
            // area scales by min(0.616, 0.626) = 0.616, giving 1232x616, centred with 5 pixels
            // above and below.
            float scale = MathF.Min(area.Width / (float)map.Size.X, area.Height / (float)map.Size.Y);
            int w = (int)(map.Size.X * scale), h = (int)(map.Size.Y * scale);
            return new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }
    }

    /// <summary>Scale a rectangle in picture pixels into the fitted picture's own pixels.</summary>
    private Rectangle ToScreen(Rectangle mapRect, Rectangle dest)
    {
        // One scale serves both axes because MapBounds keeps the aspect ratio.
        float k = dest.Width / (float)_maps[_view].Size.X;
        return new Rectangle(dest.X + (int)(mapRect.X * k), dest.Y + (int)(mapRect.Y * k),
                             Math.Max(2, (int)(mapRect.Width * k)), Math.Max(2, (int)(mapRect.Height * k)));
    }

    /// <summary>A lot's middle as a 2D offset from the player.</summary>
    private static Vector2 Distance(Vector2 a, Vector4 lotWorld)
        => new((lotWorld.X + lotWorld.Z) / 2f - a.X, (lotWorld.Y + lotWorld.W) / 2f - a.Y);

    /// <summary>Returns the lot and travel mode chosen, or null. Closes the map once a mode is chosen.</summary>
    public (MapLot Lot, TravelMode Mode)? Update(Vector2 playerWorld, double wallet, string playerAreaId)
    {
        // Stored before the open check so AvailabilityFor uses the latest area even when the map
        // was closed.
        _playerAreaId = playerAreaId;
        if (!IsOpen) return null;
        var mouse = PointerInput.GetState();
        bool down = mouse.LeftButton == ButtonState.Pressed;
        var map = _maps[_view];
        var dest = MapBounds;

        _closeButton.Bounds = new Rectangle(Layout.Width - 24 - 110, 16, 110, 38);
        int tx = 24;
        for (int i = 0; i < _tabs.Count; i++)
        {
            _tabs[i].Bounds = new Rectangle(tx, 16, _tabs[i].Bounds.Width, 38);
            tx += _tabs[i].Bounds.Width + 8;
            string target = i == 0 ? "town" : _areaIds[i - 1];
            _tabs[i].Style = _view == target ? ButtonStyle.Primary : ButtonStyle.Secondary;
            // Stop this frame after a tab switch, since map and dest were taken from the old view.
            if (_tabs[i].UpdateAndCheckClicked()) { ShowView(target); return null; }
        }
        if (_closeButton.UpdateAndCheckClicked()
            || (Keyboard.GetState().IsKeyDown(Keys.Escape) && _escapeReleased))
        {
            _escapeReleased = false;
            Close();
            return null;
        }
        // Once set, _escapeReleased stays true until Escape closes the map.
        _escapeReleased = !Keyboard.GetState().IsKeyDown(Keys.Escape) || _escapeReleased;

        if (_selected is not null)
        {
            var p = PanelBounds;
            var d = Distance(playerWorld, _selected.World);
            TownTravel.Distance(d.X, d.Y);
            int y = p.Y + 132;
            var modes = new[] { TravelMode.Walk, TravelMode.Bus, TravelMode.Cycle, TravelMode.Drive };
            for (int i = 0; i < 4; i++)
            {
                // The order of modes must match modeNames in the constructor: Walk, Bus, Cycle,
                // Drive.
                var (ok, _) = AvailabilityFor(modes[i], _selected);
                _modeButtons[i].Bounds = new Rectangle(p.X + 16, y, p.Width - 32, 40);
                _modeButtons[i].Enabled = ok;
                _modeButtons[i].Style = ok ? ButtonStyle.Primary : ButtonStyle.Secondary;
                if (_modeButtons[i].UpdateAndCheckClicked())
                {
                    // The lot is taken before Close clears _selected.
                    var result = (_selected, modes[i]);
                    Close();
                    return result;
                }
                y += 84;
            }
            _cancelButton.Bounds = new Rectangle(p.X + 16, p.Bottom - 54, p.Width - 32, 38);
            if (_cancelButton.UpdateAndCheckClicked()) _selected = null;
        }

        // The panel only counts as UI while it is open, because its bounds overlap the map area.
        bool overUi = _tabs.Any(t => t.Bounds.Contains(mouse.Position))
                   || _closeButton.Bounds.Contains(mouse.Position)
                   || (_selected is not null && PanelBounds.Contains(mouse.Position));
        // Remember where and on what the press began, on the first frame the button is down.
        if (down && !_wasDown) { _downOnUi = overUi; _downAt = mouse.Position; }
        // A click is a release within 12 pixels of the press, that started off the UI and ends on
        // the map; longer drags are ignored.
        if (!down && _wasDown && !_downOnUi
            && Vector2.Distance(_downAt.ToVector2(), mouse.Position.ToVector2()) < 12
            && dest.Contains(mouse.Position))
        {
            // Last match wins, the lot drawn on top, matching the hover frame in Draw.
            var lot = map.Lots.LastOrDefault(l => ToScreen(l.Rect, dest).Contains(mouse.Position));
            // A click on a lot opens its panel; in the whole-town view a click elsewhere
            // inside a district takes you into that area.
            if (lot is not null) _selected = lot;
            else if (_view == "town")
            {
                var area = map.Areas.FirstOrDefault(a =>
                    ToScreen(a.Rect, dest).Contains(mouse.Position));
                // A default tuple has a null Id, meaning no district was hit.
                if (area.Id is not null) ShowView(area.Id);
            }
            else _selected = null;
        }

        // Updated on every path that reaches here; early returns above skip it, so the next frame
        // may see a new press.
        _wasDown = down;
        return null;
    }

    public void Draw(SpriteBatch spriteBatch, Vector2 playerWorld, string playerAreaId, double wallet)
    {
        _playerAreaId = playerAreaId;
        if (!IsOpen || _texture is null) return;
        var map = _maps[_view];
        var mouse = PointerInput.GetState();
        var dest = MapBounds;

        // Dims the whole screen behind the map; 720 is the fixed screen height used here.
        spriteBatch.Draw(_white, new Rectangle(0, 0, Layout.Width, 720), new Microsoft.Xna.Framework.Color(10, 14, 22, 235));
        spriteBatch.Draw(_white, new Rectangle(dest.X - 6, dest.Y - 6, dest.Width + 12, dest.Height + 12), new Microsoft.Xna.Framework.Color(40, 36, 32));
        spriteBatch.Draw(_texture, dest, Microsoft.Xna.Framework.Color.White);

        // Only the last lot under the pointer, so overlapping lots are not both
        // highlighted on hover.
        var hover = map.Lots.LastOrDefault(l => ToScreen(l.Rect, dest).Contains(mouse.Position));
        foreach (var lot in map.Lots)
        {
            var r = ToScreen(lot.Rect, dest);
            // The selected lot gets a thicker gold frame and no hover frame.
            if (lot == _selected) DrawFrame(spriteBatch, r, new Microsoft.Xna.Framework.Color(255, 196, 40), 4);
            else if (lot == hover && !PanelBounds.Contains(mouse.Position))
                DrawFrame(spriteBatch, r, Microsoft.Xna.Framework.Color.White, 3);
        }
        // In the whole-town view the district under the pointer is framed when no
        // lot is hovered.
        if (_view == "town")
            foreach (var (_, _, areaRect) in map.Areas)
            {
                var r = ToScreen(areaRect, dest);
                if (hover is null && r.Contains(mouse.Position))
                    DrawFrame(spriteBatch, r, new Microsoft.Xna.Framework.Color(255, 255, 255, 120), 2);
            }

        // Where you are. A red dot with a white ring, and a small "you are here"
        // label so it reads at a glance which spot on a crowded map is yours.
        if (_view == "town" || _view == playerAreaId)
        {
            // World metres to picture pixels via origin and pixels per unit, then scaled like the
            // picture. For example Origin (100, 50), Ppu 2, player (150, 70) gives picture (100,
            // 40); with k = 0.5 that is 50, 20 from the map's corner.
            float wx = (playerWorld.X - map.Origin.X) * map.Ppu;
            float wy = (playerWorld.Y - map.Origin.Y) * map.Ppu;
            float k = dest.Width / (float)map.Size.X;
            var p = new Vector2(dest.X + wx * k, dest.Y + wy * k);
            // Radius swings between 0.82 and 1.18 times its size, about 0.64 cycles a second.
            float pulse = 1f + 0.18f * MathF.Sin((float)DateTime.Now.TimeOfDay.TotalSeconds * 4f);
            DrawDot(spriteBatch, p, 13f * pulse, Microsoft.Xna.Framework.Color.White);
            DrawDot(spriteBatch, p, 10f * pulse, new Microsoft.Xna.Framework.Color(226, 62, 62));
            var sz = _font.MeasureString("You are here");
            spriteBatch.Draw(_white, new Rectangle((int)(p.X - sz.X / 2 - 8), (int)(p.Y - 40), (int)sz.X + 16, 26),
                             new Microsoft.Xna.Framework.Color(40, 30, 30, 220));
            spriteBatch.DrawString(_font, "You are here", new Vector2(p.X - sz.X / 2, p.Y - 39), Microsoft.Xna.Framework.Color.White);
        }

        UiSkin.DrawSliced(spriteBatch, "panel_soft", new Rectangle(8, 8, Layout.Width - 16, 54), Theme.WithAlpha(Theme.Surface, 0.9f));

        foreach (var t in _tabs) t.Draw(spriteBatch, _font);
        _closeButton.Draw(spriteBatch, _font);

        // With no panel open, hovering a lot shows its title.
        if (hover is not null && _selected is null)
        {
            string label = hover.Title;
            var size = _font.MeasureString(label);
            var at = mouse.Position + new Point(16, 18);
            spriteBatch.Draw(_white, new Rectangle(at.X - 6, at.Y - 3, (int)size.X + 12, (int)size.Y + 6),
                             new Microsoft.Xna.Framework.Color(20, 24, 36, 230));
            spriteBatch.DrawString(_font, label, at.ToVector2(), Microsoft.Xna.Framework.Color.White);
        }

        if (_selected is not null) DrawTravelPanel(spriteBatch, playerWorld, wallet);
    }

    private (bool Available, string Note) AvailabilityFor(TravelMode mode, MapLot lot)
    {
        // An unknown area counts as index 0 for fares and zones.
        int from = Math.Max(0, _areaIds.IndexOf(_playerAreaId));
        int to = Math.Max(0, _areaIds.IndexOf(lot.Area));
        double fare = TownTravel.FareTo(lot.Name, from, to);
        // Driving depends on fuel and the save, not on the fare.
        if (mode == TravelMode.Drive)
            return Core.Driving.FuelService.TripAvailability(GameState.Instance.Save);
        return TownTravel.Availability(mode,
            Finance.Payments.CanAfford(GameState.Instance.Save, fare), fare,
            TownTravel.FareZone(from, to));
    }

    private void DrawTravelPanel(SpriteBatch spriteBatch, Vector2 playerWorld, double wallet)
    {
        var p = PanelBounds;
        UiSkin.DrawSliced(spriteBatch, "panel_soft", p, Theme.WithAlpha(Theme.Surface, 0.97f));
        var lot = _selected!;
        spriteBatch.DrawString(_font, lot.Title, new Vector2(p.X + 18, p.Y + 18), Theme.Text);
        // An unknown area falls back to the first area's name; this throws if no areas were given.
        string area = _areaNames[Math.Max(0, _areaIds.IndexOf(lot.Area))];
        spriteBatch.DrawString(_font, area, new Vector2(p.X + 18, p.Y + 46), Theme.TextMuted);
        spriteBatch.DrawString(_font, "How do you want to get there?", new Vector2(p.X + 18, p.Y + 86), Theme.Text);
        var d = Distance(playerWorld, lot.World);
        double km = TownTravel.Distance(d.X, d.Y);

        var modes = new[] { TravelMode.Walk, TravelMode.Bus, TravelMode.Cycle, TravelMode.Drive };
        for (int i = 0; i < 4; i++)
        {
            _modeButtons[i].Draw(spriteBatch, _font);
            var (ok, note) = AvailabilityFor(modes[i], lot);
            var b = _modeButtons[i].Bounds;
            // The note follows the time when the mode is available; otherwise only the note is
            // shown, greyed.
            string minutes = ok ? $"{TownTravel.Minutes(modes[i], km):0} min   {note}" : note;
            spriteBatch.DrawString(_font, minutes, new Vector2(b.X + 6, b.Bottom + 6),
                                   ok ? Theme.TextMuted : Theme.Disabled);
        }

        _cancelButton.Draw(spriteBatch, _font);
    }

    private void DrawFrame(SpriteBatch spriteBatch, Rectangle r, Microsoft.Xna.Framework.Color c, int t)
    {
        spriteBatch.Draw(_white, new Rectangle(r.X - t, r.Y - t, r.Width + 2 * t, t), c);
        // The frame sits outside r: top and bottom span the corners, and the sides span only r's
        // height.
        spriteBatch.Draw(_white, new Rectangle(r.X - t, r.Bottom, r.Width + 2 * t, t), c);
        spriteBatch.Draw(_white, new Rectangle(r.X - t, r.Y, t, r.Height), c);
        spriteBatch.Draw(_white, new Rectangle(r.Right, r.Y, t, r.Height), c);
    }

    /// <remarks>Drawn as one-pixel scanlines from the white texture.</remarks>
    private void DrawDot(SpriteBatch spriteBatch, Vector2 at, float radius, Microsoft.Xna.Framework.Color c)
    {
        // Each row's half-width comes from the circle equation at the row centre; radius 10 gives
        // 20 rows, and the middle rows are about 20 pixels wide.
        int rows = (int)(radius * 2);
        for (int i = 0; i < rows; i++)
        {
            float dy = -radius + i + 0.5f;
            float half = MathF.Sqrt(Math.Max(0, radius * radius - dy * dy));
            spriteBatch.Draw(_white, new Rectangle((int)(at.X - half), (int)(at.Y + dy), (int)(half * 2), 1), c);
        }
    }

    /// <summary>Closes the map, giving its picture back, and frees the white texture.</summary>
    public void Dispose()
    {
        // The pooled picture is returned through Close before the white texture is freed.
        Close();
        _white.Dispose();
    }
}
