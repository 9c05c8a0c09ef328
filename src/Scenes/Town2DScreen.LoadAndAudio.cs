/*
 * Reads the town description (town.json plus the sprite atlas index) into the screen's fields,
 * then builds the sound sources and updates them every frame. LoadTown fills the areas, regions,
 * structures, sprites, roads, water shapes and walk mask. It chooses the current area part-way
 * through, because the region flags, area bounds, search bounds and tile culling that follow all
 * depend on it. BuildTownAudio then places emitters from the water shapes, the map's lots and
 * emitters.json, keeping only those inside Area. UpdateTownAudio feeds the listener position,
 * cars, nearby trees and stereo pan to TownAudio, and plays footsteps and the bus chime itself.
 */
using WelneLia.Core.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Input;
using WelneLia.Core.Audio;
using WelneLia.Core.State;
using WelneLia.Core.World;

namespace WelneLia.Core.Scenes;

public partial class Town2DScreen : GameScreen
{
    /// <summary>
    /// Any missing required property makes GetProperty throw, so town.json must carry every key
    /// read here except the optional files checked with TownFiles.Exists.
    /// </summary>
    private void LoadTown()
    {
        using var doc = System.Text.Json.JsonDocument.Parse(TownFiles.ReadAllText(_dir, "town.json"));
        var root = doc.RootElement;
        // The bake scale divides both the tile size (tileArt below) and the camera zoom, so all
        // art-space sizes are measured in baked pixels over this value.
        _bakeScale = (float)root.GetProperty("scale").GetDouble();
        _tileSize = root.GetProperty("tile").GetInt32();
        _cols = root.GetProperty("cols").GetInt32();
        _rows = root.GetProperty("rows").GetInt32();
        var bounds = root.GetProperty("bounds");
        _tileOrigin = new Vector2((float)bounds[0].GetDouble(), (float)bounds[1].GetDouble());
        // One slot per tile in row-major order (index r * _cols + c, as _tileUsed uses below);
        // nothing is loaded into it here.
        _tiles = new Texture2D[_cols * _rows];
        var size = root.GetProperty("size");
        _townSize = new Vector2((float)size[0].GetDouble(), (float)size[1].GetDouble());
        // the districts, each with its surroundings - ChooseArea() keeps the one we're in
        foreach (var a in root.GetProperty("areas").EnumerateArray())
        {
            // The id is read twice, once for Id and once as the first argument to Suburbs.NameOf
            // along with the raw name.
            var def = new AreaDef { Id = a.GetProperty("id").GetString()!, Name = Suburbs.NameOf(a.GetProperty("id").GetString()!, a.GetProperty("name").GetString()!) };
            foreach (var d in a.GetProperty("districts").EnumerateArray())
                def.Districts.Add(d.GetString()!);
            foreach (var c in a.GetProperty("clips").EnumerateArray())
                def.Clips.Add(new RectangleF((float)c[0].GetDouble(), (float)c[1].GetDouble(), (float)c[2].GetDouble(), (float)c[3].GetDouble()));
            foreach (var m in a.GetProperty("masks").EnumerateArray())
                def.Masks.Add(new RectangleF((float)m[0].GetDouble(), (float)m[1].GetDouble(), (float)m[2].GetDouble(), (float)m[3].GetDouble()));
            var st = a.GetProperty("start");
            def.Start = new Vector2((float)st[0].GetDouble(), (float)st[1].GetDouble());
            _areas.Add(def);
        }
        // This must come after every area is added and before the region loop, whose InArea test
        // reads Area's districts.
        _areaIndex = ChooseArea();
        // the painted regions, each split into pages with an albedo, a normal and an emissive map
        foreach (var rg in root.GetProperty("regions").EnumerateArray())
        {
            var rc = rg.GetProperty("rect");
            var pages = rg.GetProperty("pages").GetInt32();
            var region = new Region { Name = rg.GetProperty("name").GetString() ?? "",
                Rect = new RectangleF((float)rc[0].GetDouble(), (float)rc[1].GetDouble(), (float)rc[2].GetDouble(), (float)rc[3].GetDouble()),
                PageCount = pages, Albedo = new Texture2D[pages], Normal = new Texture2D[pages], Emissive = new Texture2D[pages] };
            // Membership is an exact match of the region name against the district list; a null
            // name becomes "" and matches only an empty district entry.
            region.InArea = Area.Districts.Contains(rg.GetProperty("name").GetString() ?? "");
            _regions.Add(region);
        }
        // the bounds of the regions in this area, with a margin all round
        var inArea = _regions.Where(box => box.InArea).ToList();
        // The corners are the smallest X0/Y0 and largest X1/Y1 of the in-area regions, moved out
        // by 8. For example, regions spanning x 10 to 50 give X0 2 and X1 58. If no region is in
        // the area, Min throws on the empty list.
        _areaBounds = new RectangleF(inArea.Min(box => box.Rect.X0) - 8f, inArea.Min(box => box.Rect.Y0) - 8f,
                                     inArea.Max(box => box.Rect.X1) + 8f, inArea.Max(box => box.Rect.Y1) + 8f);
        // the structures standing in the world
        foreach (var o in root.GetProperty("objects").EnumerateArray())
        {
            var o2 = o.GetProperty("rect");
            _structures.Add(new Structure { Region = o.GetProperty("region").GetInt32(), Page = o.GetProperty("page").GetInt32(),
                Source = TownFiles.ScaleSource(new Rectangle(o.GetProperty("u").GetInt32(), o.GetProperty("v").GetInt32(), o.GetProperty("w").GetInt32(), o.GetProperty("h").GetInt32())),
                ArtTopLeft = new Vector2((float)o.GetProperty("ax").GetDouble(), (float)o.GetProperty("ay").GetDouble()),
                Rect = new RectangleF((float)o2[0].GetDouble(), (float)o2[1].GetDouble(), (float)o2[2].GetDouble(), (float)o2[3].GetDouble()),
                Height = (float)o.GetProperty("height").GetDouble() });
        }
        // all the sprites share one atlas - load it along with its name -> source rect index
        using var atlasDoc = System.Text.Json.JsonDocument.Parse(TownFiles.ReadAllText(_dir, "sprite_atlas.json"));
        var atlasRoot = atlasDoc.RootElement;
        var atlasIndex = atlasRoot.GetProperty("sprites");
        _spriteAtlas = LoadTexture("sprite_atlas.png");
        _spriteNormal = TownFiles.Exists(_dir, "sprite_atlas_normal.png") ? LoadTexture("sprite_atlas_normal.png") : _flatNormal;
        // Indexer assignment means a repeated sprite name keeps its last entry.
        foreach (var a in atlasIndex.EnumerateObject())
            _atlasLookup[a.Name] = (TownFiles.ScaleSource(new Rectangle(a.Value.GetProperty("u").GetInt32(), a.Value.GetProperty("v").GetInt32(),
                a.Value.GetProperty("w").GetInt32(), a.Value.GetProperty("h").GetInt32())),
                new Vector2((float)a.Value.GetProperty("ax").GetDouble(), (float)a.Value.GetProperty("ay").GetDouble()));
        foreach (var o in root.GetProperty("sprites").EnumerateArray())      // the trees, the bushes, and the rest are painted into the atlas too
        {
            var key = o.GetProperty("key").GetString()!;
            // A sprite whose key has no atlas entry is skipped without error.
            if (!atlasIndex.TryGetProperty(key, out var o2)) continue;
            var o3 = o.GetProperty("rect");
            _sprites.Add(new SpriteInstance { Source = TownFiles.ScaleSource(new Rectangle(o2.GetProperty("u").GetInt32(), o2.GetProperty("v").GetInt32(), o2.GetProperty("w").GetInt32(), o2.GetProperty("h").GetInt32())),
                Anchor = new Vector2((float)o2.GetProperty("ax").GetDouble(), (float)o2.GetProperty("ay").GetDouble()),
                World = new Vector2((float)o.GetProperty("x").GetDouble(), (float)o.GetProperty("y").GetDouble()), Size = (float)o.GetProperty("size").GetDouble(),
                Rect = new RectangleF((float)o3[0].GetDouble(), (float)o3[1].GetDouble(), (float)o3[2].GetDouble(), (float)o3[3].GetDouble()),
                Height = (float)o.GetProperty("height").GetDouble(), IsTree = key.StartsWith("tree") || key.StartsWith("pine"),
                Region = o.GetProperty("region").GetInt32() });
        }
        _order = root.GetProperty("order").EnumerateArray().Select(e => e.GetInt32()).ToArray();
        foreach (var r in root.GetProperty("roads").EnumerateArray())
            _allRoads.Add(r.EnumerateArray().Select(p => new Vector2((float)p[0].GetDouble(), (float)p[1].GetDouble())).ToList());
        // the trees near the footpaths are left out
        foreach (var t in _sprites.Where(t => t.IsTree))
            t.Hidden = DistanceToRoads(t.World) < 4.6f;
        ClipRoadsToArea();
        foreach (var w in root.GetProperty("water").EnumerateArray())
            _waterShapes.Add(w.EnumerateArray().Select(p => new Vector2((float)p[0].GetDouble(), (float)p[1].GetDouble())).ToList());
        if (root.TryGetProperty("size", out var sz)) { _worldW = (float)sz[0].GetDouble(); _worldH = (float)sz[1].GetDouble(); }
        // the tiling water and grass textures are optional, so an older build of the town still loads without them
        if (TownFiles.Exists(_dir, "water.png")) _waterTexture = LoadTexture("water.png");
        if (TownFiles.Exists(_dir, "grass_tile.png")) _grassTexture = LoadTexture("grass_tile.png");
        var walk = root.GetProperty("walk");
        _walkCell = (float)walk.GetProperty("cell").GetDouble();
        _walkOffset = (float)walk.GetProperty("offset").GetDouble();
        // Both the stream and the temporary texture are disposed once the red channel is copied
        // out.
        using (var s = TownFiles.Open(_dir, walk.GetProperty("file").GetString()!)) using (var wm = Texture2D.FromStream(GraphicsDevice, s))
        {
            _walkW = wm.Width; _walkH = wm.Height;
            var wp = new Color[wm.Width * wm.Height]; wm.GetData(wp);
            _walk = new byte[wp.Length];
            // Only the red byte of each pixel is kept, row-major, _walkW wide.
            for (int i = 0; i < wp.Length; i++) _walk[i] = wp[i].R;
        }
        // how far the camera is pulled back - further on a phone's narrower screen, unless overridden
        _zoom = MathHelper.Clamp(_zoomOverride.HasValue ? _zoomOverride.Value * 0.5f / _bakeScale : (IsMobile ? 1.1f : 0.55f) / _bakeScale, MinZoom, MaxZoom);
        // which cells are solid, for the people walking around
        _obstacles = new FootprintObstacleMap(IsCellBlocked, null);
        // The area bounds as an integer rectangle grown by 4 on every side. With X0 2 and X1 58, X
        // is -2 and the width is 56 + 8 = 64.
        _searchBounds = new Rectangle((int)_areaBounds.X0 - 4, (int)_areaBounds.Y0 - 4, (int)(_areaBounds.X1 - _areaBounds.X0) + 8, (int)(_areaBounds.Y1 - _areaBounds.Y0) + 8);
        // Both builders run after _areaBounds is set.
        BuildTreeBelt();
        BuildOuterGround();
        // which tiles lie near enough the area to be drawn at all
        _tileUsed = new bool[_cols * _rows];
        // This is a tile's edge in art units; 512-pixel tiles at bake scale 2 span 256.
        float tileArt = _tileSize / _bakeScale;
        for (int r = 0; r < _rows; r++) for (int c = 0; c < _cols; c++)
        {
            // All four corners are unprojected because the art-to-world mapping need not keep a
            // square axis-aligned. The min and max over the corners give the tile's world box.
            var corners = new[] { new Vector2(0, 0), new Vector2(tileArt, 0), new Vector2(0, tileArt), new Vector2(tileArt, tileArt) }.Select(o =>
                UnprojectArt(_tileOrigin + new Vector2(c, r) * tileArt + o)).ToList();
            float minX = corners.Min(q => q.X), maxX = corners.Max(q => q.X), minY = corners.Min(q => q.Y), maxY = corners.Max(q => q.Y);
            // A tile is kept when its world box overlaps the area bounds grown by 25 on each side.
            _tileUsed[r * _cols + c] = maxX > _areaBounds.X0 - 25 && minX < _areaBounds.X1 + 25 && maxY > _areaBounds.Y0 - 25 && minY < _areaBounds.Y1 + 25;
        }
    }
    private void EnterBuilding(string lotName)
    {
        // A lot missing from the map, or not in LocationCatalog, only shows a 4-second arrival
        // toast using its title or, failing that, the raw name.
        var lot = _map?.FindLot(lotName);
        if (lot == null || !LocationCatalog.Has(lotName)) { _toast = $"You have arrived at {lot?.Title ?? lotName}"; _toastTime = 4f; return; }
        _player.Stop();
        // home opens the player's own home; anything else opens that place's menu
        _fadeAction = () =>
        {
            // Only the exact name "Home" goes to the player's home.
            if (lot.Name == "Home") Screens.NavigateTo("PlayerHome");
            else { LocationMenuScreen.Open(lot.Name, lot.Title, Area.Id); Screens.NavigateTo("Location"); }
        };
    }
    private void BuildTownAudio()
    {
        // the water, the parks, the crowds and the houses of this area each make their own sound
        var emitters = new List<Emitter>();
        foreach (var poly in _waterShapes)
        {
            if (poly.Count == 0) continue;
            // The centre is the plain mean of the vertices, and the reach is the farthest vertex
            // from it. The square (0,0), (10,0), (10,10), (0,10) gives centre (5,5) and reach
            // about 7.07, so the emitter radius is about 23.07.
            var centre = new Vector2(poly.Average(p => p.X), poly.Average(p => p.Y));
            float reach = poly.Max(p => Vector2.Distance(p, centre));
            if (Area.Contains(centre)) emitters.Add(new Emitter(centre, reach + 16f, EmitterKind.Water));
        }
        if (_map != null)
            foreach (var lot in _map.LotsOf(Area.Id))
            {
                // World holds the lot's min corner in X/Y and its max corner in Z/W. A lot from 0
                // to 40 by 0 to 20 gives centre (20,10) and reach 40.
                var c = new Vector2((lot.World.X + lot.World.Z) / 2f, (lot.World.Y + lot.World.W) / 2f);
                float reach = System.Math.Max(lot.World.Z - lot.World.X, lot.World.W - lot.World.Y);
                switch (lot.Name)
                {
                    // For that 40-unit park, the sound radius is 0.7 * 40 + 16 = 44 and the gather
                    // radius is 12.8. The centre is also recorded as a park spot.
                    case "Park": emitters.Add(new Emitter(c, reach * 0.7f + 16f, EmitterKind.Playground));
                                 _parkSpots.Add(c); _gatherSpots.Add((c, reach * 0.32f, 6)); break;
                    case "Mall": case "Plaza": case "Stadium": case "Zoo": case "Commercial Plaza":
                                 emitters.Add(new Emitter(c, reach * 0.5f + 16f, EmitterKind.Crowd)); _gatherSpots.Add((c, reach * 0.3f, 3)); break;
                    case "Cafe": case "Cafe / Hangout":
                                 // Cafes use a fixed 14 radius and 7 gather radius whatever the
                                 // lot size. Lot names not listed add nothing.
                                 emitters.Add(new Emitter(c, 14f, EmitterKind.Crowd)); _gatherSpots.Add((c, 7f, 3)); break;
                }
            }
        // the houses' own sounds, a mower among them
        if (TownFiles.Exists(_dir, "emitters.json"))
        {
            using var doc = System.Text.Json.JsonDocument.Parse(TownFiles.ReadAllText(_dir, "emitters.json"));
            int hi = 0;
            foreach (var h in doc.RootElement.GetProperty("houses").EnumerateArray())
            {
                var c = new Vector2((float)h[0].GetDouble(), (float)h[1].GetDouble());
                // hi counts every house in the file, including those outside the area, so each
                // house's kind depends on its position in the whole list. A null kind adds no
                // emitter.
                var kind = TownSoundMix.HouseKindFor(hi++);
                // The mower carries further (20) than the other house sounds (15).
                if (kind is { } k && Area.Contains(c)) emitters.Add(new Emitter(c, k == EmitterKind.HouseMower ? 20f : 15f, k));
            }
        }
        _townAudio = new TownAudio(emitters, Area.Id);
    }
    private void UpdateTownAudio(float seconds, bool moving)
    {
        double hour = CurrentHour();
        var day = DayNightCycle.Evaluate(hour);
        float nightness = day.Night;
        // The location and volume scales are set before the null check, so they apply even when no
        // town audio exists.
        AudioService.SetLocation("town", nightness);
        AudioService.SetMusicScale(0.5f); AudioService.SetAmbienceScale(0.5f);
        if (_townAudio == null) return;
        // The listener is the world point under the camera.
        var place = UnprojectArt(_cameraArt);
        // the cars: the bus and the other vehicles driving past
        _carSounds.Clear();
        for (int i = 0; i < _traffic.ActiveCars; i++)
        {
            var car = _traffic.Cars[i];
            // A car counts as the bus when its Tag equals _busModel.
            _carSounds.Add(new CarSound(car.Position, car.Speed, car.Tag == _busModel));
        }
        // the trees near the camera, for the birdsong
        int birds = 0;
        foreach (var t in _sprites)
            if (t.IsTree && System.Math.Abs(t.World.X - place.X) < 16 && System.Math.Abs(t.World.Y - place.Y) < 16) birds++;
        // This is the distance to the nearest side of the area bounds, and it is negative outside
        // them. At x 10 with X0 2, that side gives 8.
        float edge = System.Math.Min(System.Math.Min(place.X - _areaBounds.X0, _areaBounds.X1 - place.X), System.Math.Min(place.Y - _areaBounds.Y0, _areaBounds.Y1 - place.Y));
        // The floor of 1 keeps the pan division defined for a zero-width viewport.
        float half = System.Math.Max(1f, GraphicsDevice.Viewport.Width / 2f);
        // The pan is the screen-x offset from the centre over half the width, clamped to -1..1. On
        // a 1280-wide view, a point at x 960 with the centre at 640 gives 0.5.
        _townAudio.Update(seconds, place, p => System.Math.Clamp((ArtToScreenPoint(ProjectArt(p)).X - ScreenCentre.X) / half, -1, 1),
                          _carSounds, birds, edge, hour, nightness);
        // the player's own footsteps (there's no 3D character in this view) - and the bus arriving at a stop
        if (moving && !_riding)
        {
            _stepTimer -= seconds;
            // Resetting to 0 when still makes the first step sound on the next moving update;
            // after that, one plays every 0.42 s.
            if (_stepTimer <= 0) { _stepTimer = 0.42f; AudioService.PlaySfx("footstep", 0.2f, 0.15f); }
        }
        else _stepTimer = 0;
        bool busAtStop = _bus is { AtStop: true };
        // The sounds play only on the update where the bus changes to AtStop, and only when it is
        // on screen. A null bus counts as not at a stop.
        if (busAtStop && !_busWasAtStop && _bus != null && OnScreen(_bus.Position)) { AudioService.PlaySfx("bus_brake_1", 0.4f); AudioService.PlaySfx("bus_chime_1", 0.25f); }
        _busWasAtStop = busAtStop;
    }
}
