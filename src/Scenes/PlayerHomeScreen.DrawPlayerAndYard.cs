/*
 * Draws the outdoor and player parts of the home scene: the 3D player model with its sleep and
 * bath poses, a grey pixel overlay over a bathing player, the tiled grass, the street and hedge
 * geometry, neighbour and tree sprites from a town sprite sheet, and the yard decor. Every draw
 * reads the shared _view and _projection matrices, so these must be current before any of these
 * methods run. _billboardEffect is reused for single billboards, the street mesh and the ground,
 * and its matrices and texture are re-set before each use. The street vertex list is built once on
 * first draw. The sprite sheet is loaded once on first need. DrawBathePixelationOverlay draws
 * through a SpriteBatch that the caller must already have begun.
 */
using WelneLia.Core.Movement;
using WelneLia.Core.Rendering;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

public partial class PlayerHomeScreen : GameScreen
{
	private void DrawBillboard(Texture2D texture, Vector3 baseWorld, Color tint, float alpha, float? heightOverride = null)
	{
		// Width follows the texture's aspect ratio, so a 64×32 texture at the default height of 1
		// becomes a quad 2 units wide.
		float aspect = (float)texture.Width / texture.Height;
		float height = heightOverride ?? 1f;
		float width = height * aspect;
		// Right is the camera's own screen-right; up is world up.
		var camRight = new Vector3(_view.M11, _view.M21, _view.M31);
		// A near-zero right vector falls back to world right so that Normalize never divides by
		// zero.
		if (camRight.LengthSquared() < 0.0001f) camRight = Vector3.Right;
		camRight.Normalize();
		var worldUp = Vector3.Up;
		// baseWorld is the bottom centre of the quad, so the sprite stands on that point and
		// spreads half its width to each side.
		var bl = baseWorld - camRight * (width / 2f);
		var br = baseWorld + camRight * (width / 2f);
		var tl = bl + worldUp * height;
		var tr = br + worldUp * height;
		// The tint keeps its colour; only its alpha is scaled.
		Color dimmed = new(tint.R, tint.G, tint.B, (byte)(tint.A * alpha));
		// The order top-left, bottom-left, top-right, bottom-right forms two triangles as a strip,
		// and the UVs put the texture's top row at the top of the quad.
		_billboardVerts[0] = new VertexPositionColorTexture(tl, dimmed, new Vector2(0, 0));
		_billboardVerts[1] = new VertexPositionColorTexture(bl, dimmed, new Vector2(0, 1));
		_billboardVerts[2] = new VertexPositionColorTexture(tr, dimmed, new Vector2(1, 0));
		_billboardVerts[3] = new VertexPositionColorTexture(br, dimmed, new Vector2(1, 1));

		_billboardEffect.World = Matrix.Identity;
		_billboardEffect.View = _view;
		_billboardEffect.Projection = _projection;
		_billboardEffect.Texture = texture;

		GraphicsDevice.BlendState = BlendState.AlphaBlend;
		GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		GraphicsDevice.RasterizerState = RasterizerState.CullNone;
		// Point sampling leaves texels unfiltered, and clamping stops the edges from wrapping onto
		// the opposite side.
		GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
		foreach (EffectPass pass in _billboardEffect.CurrentTechnique.Passes)
		{
			pass.Apply();
			GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, _billboardVerts, 0, 2);
		}
	}

	private void DrawPlayer3D()
	{
		Matrix world = BuildPlayerWorldMatrix();
		GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		GraphicsDevice.BlendState = BlendState.Opaque;
		GraphicsDevice.RasterizerState = RasterizerState.CullNone;
		var gridPosition = WorldToGrid(_player.Position);
		// The player's position is rounded to the nearest grid cell; a lit room gives _litAmbient,
		// otherwise the day–night ambient applies.
		_characterRenderer.AmbientColor = IsRoomLit((int)MathF.Round(gridPosition.X), (int)MathF.Round(gridPosition.Y))
			? _litAmbient : _dayNight.Ambient;
		_characterRenderer.Draw(world, _view, _projection);
	}

	// While bathing, the player eases toward the tub's footprint centre.
	private Vector2 EffectivePlayerFlatPosition()
	{
		if (_interactionKind == InteractionKind.Bathe && _bathePixelateAmount > 0f)
		{
			// The blend factor is the pixelate amount, so 0.5 places the player halfway to the tub
			// centre and 1 places them on it.
			return Vector2.Lerp(_player.Position, InteractionFootprintWorldCenter(), _bathePixelateAmount);
		}
		return _player.Position;
	}

	private Vector2 InteractionFootprintWorldCenter()
	{
		// Computes where the interaction's footprint center sits (in world coordinates), to determine offsets.
		Vector2 renderOffset = ComputeFootprintRenderOffset(_interactionKey!, _interactionRotationTurns);
		// The render offset can be fractional, so the grid position passed in may fall between
		// cells.
		return GridToWorld(_interactionCell.X + renderOffset.X, _interactionCell.Y + renderOffset.Y);
	}

	private Matrix BuildPlayerWorldMatrix()
	{
		// Turn the model to the character's facing.
		Matrix upright = Matrix.CreateRotationY(MathHelper.ToRadians(90f - _characterFacingYawDegrees));
		// With no lie amount, only the yaw and the standing position are used.
		if (_sleepLieAmount <= 0f)
		{
			return Matrix.CreateScale(1.0f) * upright * Matrix.CreateTranslation(ToWorld3D(EffectivePlayerFlatPosition()));
		}

		// Tilt the body back off its feet as the lie amount grows.
		Matrix tilt = Matrix.CreateRotationX(-MathF.PI / 2f * _sleepLieAmount);

		// Carry the base from where the player stood toward the bed, and lift it
		// onto the mattress.
		Vector2 toHead = RotateLocalOffset(new Vector2(0f, -1f), _interactionRotationTurns);
		// The base point is moved 0.835 units away from the head direction, toward the foot end of
		// the bed's footprint.
		Vector2 bedCenter = InteractionFootprintWorldCenter() - toHead * 0.835f;
		// All three parts scale with the lie amount; at 0.5 the body is tilted 45°, sits halfway
		// to the bed and is lifted 0.56 units.
		Vector2 flat = Vector2.Lerp(_player.Position, bedCenter, _sleepLieAmount);
		Vector3 lift = Vector3.Up * (1.12f * _sleepLieAmount);
		// The tilt comes before the yaw, so the body falls back relative to its own facing and not
		// about the world X axis.
		return Matrix.CreateScale(1.0f) * tilt * upright * Matrix.CreateTranslation(ToWorld3D(flat) + lift);
	}

	// A screen-space grid of grey squares over the player while bathing.
	private void DrawBathePixelationOverlay(SpriteBatch spriteBatch)
	{
		// Nothing is drawn while the bath effect is inactive.
		if (_bathePixelateAmount <= 0f) return;
		Vector3 headSpot = ToWorld3D(EffectivePlayerFlatPosition()) + Vector3.Up * 0.9f;
		Vector3 projected = GraphicsDevice.Viewport.Project(headSpot, _projection, _view, Matrix.Identity);
		// A depth outside 0 to 1 means the point is behind the camera or past the far plane, so no
		// overlay is drawn.
		if (projected.Z < 0f || projected.Z > 1f) return;
		const float pixelSide = 25f;
		int cellsWide = 6;
		// Six 25-pixel cells give a 150-pixel square centred horizontally on the projected point.
		// Starting 150 pixels above it puts the grid's bottom edge level with that point.
		float startX = projected.X - pixelSide * cellsWide / 2f;
		float startY = projected.Y - 150f;
		Texture2D white = Pixel.Get(GraphicsDevice);
		// The fixed seed gives the same pattern of greys every frame, so the squares keep their
		// shades and do not flicker.
		var random = new Random(1234);
		for (int row = 0; row < cellsWide; row++)
		for (int column = 0; column < cellsWide; column++)
		{
			// Next(0, 110) returns 0 to 109, so the shades run from 110 to 219.
			int shade = 110 + random.Next(0, 110); // greys, never a hue
			// Multiplying the colour scales every channel, alpha included, so the grid fades in
			// and out with the bath amount.
			var colour = new Color(shade, shade, shade) * _bathePixelateAmount;
			// Each square is 26 pixels wide, one more than the step, so squares overlap and
			// truncation to whole pixels leaves no gaps.
			var rectangle = new Rectangle(
				(int)(startX + column * pixelSide), (int)(startY + row * pixelSide),
				(int)MathF.Ceiling(pixelSide) + 1, (int)MathF.Ceiling(pixelSide) + 1);
			spriteBatch.Draw(white, rectangle, colour);
		}
	}

	// Loaded once, and only if the sprite sheet and its index exist.
	private void EnsureTownSprites()
	{
		// The flag is set before the attempt, so a missing or broken sheet is tried only once and
		// not on every frame.
		if (_townSheetTried) return;
		_townSheetTried = true;
		try
		{
			string data = Town2DScreen.FindDataDirectory();
			// If either file is missing, _townSheet and _spriteEffect stay null, and
			// DrawTownSprite then draws nothing.
			if (!TownFiles.Exists(data, "home_sprites.png") ||
				!TownFiles.Exists(data, "home_sprites.json")) return;
			using (var png = TownFiles.Open(data, "home_sprites.png"))
			{
				var (width, height, pixels) = WelneLia.Core.Rendering.PngDecoder.Decode(png);
				_townSheet = WelneLia.Core.Rendering.TexturePool.Rent(GraphicsDevice, width, height);
				_townSheet.SetData(pixels);
			}
			using var doc = System.Text.Json.JsonDocument.Parse(TownFiles.ReadAllText(data, "home_sprites.json"));
			// This scale later divides house sizes in DrawTownSprite.
			_townSheetScale = (float)doc.RootElement.GetProperty("scale").GetDouble();
			foreach (string group in new[] { "houses", "props" })
			{
				foreach (var entry in doc.RootElement.GetProperty(group).EnumerateArray())
				{
					var sprite = new TownSprite(
						entry.GetProperty("name").GetString()!,
						entry.GetProperty("u").GetInt32(), entry.GetProperty("v").GetInt32(),
						entry.GetProperty("w").GetInt32(), entry.GetProperty("h").GetInt32(),
						(float)entry.GetProperty("ax").GetDouble(), (float)entry.GetProperty("ay").GetDouble());
					// A later entry with the same name replaces an earlier one.
					_townSprites[sprite.Name] = sprite;
				}
			}
			// Cutout alpha test; vertex colour carries the surface tint.
			_spriteEffect = new AlphaTestEffect(GraphicsDevice)
			{
				ReferenceAlpha = 110,
				VertexColorEnabled = true,
			};
		}
		catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
			or InvalidOperationException or KeyNotFoundException)
		{
			// Clearing the sheet turns every later sprite draw into a no-op, even if some sprites
			// were indexed before the failure.
			_townSheet = null;
		}
	}

	// A camera-facing quad cut from the town sheet, anchored at its ground point.
	private void DrawTownSprite(string name, Vector3 ground, float size, bool flip, bool isHouse)
	{
		if (_townSheet == null || _spriteEffect == null || !_townSprites.TryGetValue(name, out var sprite)) return;
		var right = new Vector3(_view.M11, _view.M21, _view.M31);
		var up = new Vector3(_view.M12, _view.M22, _view.M32);
		right.Normalize();
		up.Normalize();
		// For a 45° camera with right = (0.707, 0, -0.707), this gives 0.707 / 32 ≈ 0.022 world
		// units per sheet pixel.
		float unitsPerPixel = 0.5f * (MathF.Abs(right.X) + MathF.Abs(right.Z)) / 32f;
		// Only houses are divided by the sheet's scale; props keep the plain size factor.
		float scale = unitsPerPixel * size / (isHouse ? _townSheetScale : 1f);
		// The quad is offset 5 units from its ground point along CameraDirection.
		Vector3 centre = ground + CameraDirection * 5f;
		// Flipping mirrors the anchor; for example, a sprite 100 pixels wide with Ax 30 is
		// anchored at 70.
		float anchorX = flip ? sprite.W - sprite.Ax : sprite.Ax;
		// Sheet y grows downward, so the anchor row Ay sits at the ground point and pixels above
		// it rise along the camera's up.
		Vector3 At(float px, float py) => centre + right * ((px - anchorX) * scale) + up * ((sprite.Ay - py) * scale);
		// A flipped sprite reads its columns from right to left, so its texture is mirrored to
		// match the mirrored anchor.
		float U(float px) => (sprite.U + (flip ? sprite.W - px : px)) / _townSheet!.Width;
		float V(float py) => (sprite.V + py) / _townSheet!.Height;
		var colour = new Color(_baseSurfaceTint.X, _baseSurfaceTint.Y, _baseSurfaceTint.Z, 1f);
		var verts = new[]
		{
			new VertexPositionColorTexture(At(0f, 0f), colour, new Vector2(U(0f), V(0f))),
			new VertexPositionColorTexture(At(sprite.W, 0f), colour, new Vector2(U(sprite.W), V(0f))),
			new VertexPositionColorTexture(At(0f, sprite.H), colour, new Vector2(U(0f), V(sprite.H))),
			new VertexPositionColorTexture(At(sprite.W, sprite.H), colour, new Vector2(U(sprite.W), V(sprite.H))),
		};
		_spriteEffect.World = Matrix.Identity;
		_spriteEffect.View = _view;
		_spriteEffect.Projection = _projection;
		_spriteEffect.Texture = _townSheet;
		// Opaque blending is enough because the alpha test already removes the transparent texels.
		GraphicsDevice.BlendState = BlendState.Opaque;
		GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		GraphicsDevice.RasterizerState = RasterizerState.CullNone;
		GraphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
		foreach (EffectPass pass in _spriteEffect.CurrentTechnique.Passes)
		{
			pass.Apply();
			GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, verts, 0, 2);
		}
	}

	// A flat quad at height y, facing up.
	private void AddFlat(float x0, float z0, float x1, float z1, float y, Color colour)
	{
		// Six vertices make two triangles for a triangle list; their winding does not matter
		// because culling is off when drawn.
		var texcoord = Vector2.Zero;
		_streetVerts.Add(new VertexPositionColorTexture(new Vector3(x0, y, z0), colour, texcoord));
		_streetVerts.Add(new VertexPositionColorTexture(new Vector3(x1, y, z0), colour, texcoord));
		_streetVerts.Add(new VertexPositionColorTexture(new Vector3(x1, y, z1), colour, texcoord));
		_streetVerts.Add(new VertexPositionColorTexture(new Vector3(x0, y, z0), colour, texcoord));
		_streetVerts.Add(new VertexPositionColorTexture(new Vector3(x1, y, z1), colour, texcoord));
		_streetVerts.Add(new VertexPositionColorTexture(new Vector3(x0, y, z1), colour, texcoord));
	}

	// A box as four walls plus a top; each wall darkens by a fixed factor.
	private void AddBlock(float x0, float z0, float x1, float z1, float height, Color colour, float baseY = 0f)
	{
		// Only the colour channels are darkened; alpha is kept.
		Color Dim(float factor) => new((int)(colour.R * factor), (int)(colour.G * factor), (int)(colour.B * factor), (int)colour.A);
		void Wall(Vector3 a, Vector3 b, Color wall)
		{
			// Each wall rises from baseY to the top.
			a.Y = baseY; b.Y = baseY;
			var texcoord = Vector2.Zero;
			// Walls rise height − baseY from baseY, so the top always ends at height. For example,
			// a lamp head with baseY 3.25 and height 3.55 gets 0.3-unit walls.
			Vector3 top = a + Vector3.Up * (height - baseY), topB = b + Vector3.Up * (height - baseY);
			_streetVerts.Add(new VertexPositionColorTexture(a, wall, texcoord));
			_streetVerts.Add(new VertexPositionColorTexture(b, wall, texcoord));
			_streetVerts.Add(new VertexPositionColorTexture(topB, wall, texcoord));
			_streetVerts.Add(new VertexPositionColorTexture(a, wall, texcoord));
			_streetVerts.Add(new VertexPositionColorTexture(topB, wall, texcoord));
			_streetVerts.Add(new VertexPositionColorTexture(top, wall, texcoord));
		}
		// The top face sits at the full height in the block's original colour; only the walls are
		// dimmed.
		AddFlat(x0, z0, x1, z1, height, colour);
		Wall(new Vector3(x0, 0, z1), new Vector3(x1, 0, z1), Dim(0.8f));  // S
		Wall(new Vector3(x1, 0, z1), new Vector3(x1, 0, z0), Dim(0.7f));  // E
		Wall(new Vector3(x0, 0, z0), new Vector3(x1, 0, z0), Dim(0.9f));  // N
		Wall(new Vector3(x0, 0, z0), new Vector3(x0, 0, z1), Dim(0.9f));  // W
	}

	// The street geometry: pavement, road, centre dashes, crossings, the lot's
	// hedges, the front path, a post and the street lamps.
	private void BuildStreet()
	{
		// Clearing first keeps a rebuild from doubling the geometry.
		_streetVerts.Clear();
		var pavement = new Color(214, 210, 200);
		var road = new Color(84, 88, 98);
		var stripe = new Color(240, 238, 228);
		var hedge = new Color(60, 128, 70);
		// The street is inset one unit from each edge of the grass area.
		float fL = GrassArea.Left + 1f, fR = GrassArea.Right - 1f;
		float fT = GrassArea.Top + 1f, fB = GrassArea.Bottom - 1f;
		// Pavement, road and stripes sit at 0.020, 0.030 and 0.040, so each layer lies slightly
		// above the one below and the flat quads do not fight for depth.
		AddFlat(fL, 16.5f, fR, 27.5f, 0.020f, pavement);
		AddFlat(16.5f, fT, 27.5f, fB, 0.020f, pavement);
		AddFlat(fL, 19f, fR, 25f, 0.030f, road);
		AddFlat(19f, fT, 25f, fB, 0.030f, road);
		// Centre dashes, left out where the two roads cross.
		for (float x = fL + 1; x < fR; x += 4f)
			if (x is <= 17f or >= 27f)
				AddFlat(x, 21.920f, x + 1.8f, 22.080f, 0.040f, stripe);
		for (float z = fT + 1; z < fB; z += 4f)
			if (z is <= 17f or >= 27f)
				AddFlat(21.920f, z, 22.080f, z + 1.8f, 0.040f, stripe);
		// Crossings.
		for (int m = 0; m < 6; m++)
			AddFlat(14f, 19.3f + m * 1f, 16.2f, 19.8f + m * 1f, 0.040f, stripe);
		for (int n = 0; n < 6; n++)
			AddFlat(19.3f + n * 1f, 12.5f, 19.8f + n * 1f, 14.7f, 0.040f, stripe);
		// Hedges around the lot, with a gap in the front one.
		var lot = LotWorld;
		// Hedges are 0.45 units thick and 0.75 units tall.
		AddBlock(lot.X, lot.Y, lot.Right, lot.Y + 0.45f, 0.75f, hedge, 0f);
		AddBlock(lot.X, lot.Y, lot.X + 0.45f, lot.Bottom, 0.75f, hedge, 0f);
		AddBlock(lot.Right - 0.45f, lot.Y, lot.Right, lot.Bottom, 0.75f, hedge, 0f);
		// The front hedge is split in two, which leaves an opening between x 0.5 and 9.5.
		AddBlock(lot.X, lot.Bottom - 0.45f, 0.5f, lot.Bottom, 0.75f, hedge, 0f);
		AddBlock(9.5f, lot.Bottom - 0.45f, lot.Right, lot.Bottom, 0.75f, hedge, 0f);
		AddFlat(3.8f, 15.5f, 6.2f, 16.6f, 0.030f, pavement);
		AddBlock(9.9f, 16.8f, 10.4f, 17.3f, 1f, new Color(60, 90, 160), 0f);
		// Street lamps: a pole and a lit head.
		foreach (var (px, pz) in new[] { (-9f, 26.9f), (6f, 26.9f), (27f, 26.9f), (27f, 6f), (27f, -9f), (27f, -24f), (-24f, 26.9f) })
		{
			// The pole is 0.14 units square and 3.3 tall; the head is 0.44 units square, from 3.25
			// to 3.55.
			AddBlock(px - 0.07f, pz - 0.07f, px + 0.07f, pz + 0.07f, 3.3f, new Color(58, 62, 72), 0f);
			AddBlock(px - 0.22f, pz - 0.22f, px + 0.22f, pz + 0.22f, 3.55f, new Color(255, 232, 160), 3.25f);
		}
	}

	private void DrawNeighbourhood()
	{
		// The street is built on the first draw, and again only if the list is ever empty.
		if (_streetVerts.Count == 0) BuildStreet();
		GraphicsDevice.BlendState = BlendState.Opaque;
		GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		GraphicsDevice.RasterizerState = RasterizerState.CullNone;
		_billboardEffect.World = Matrix.Identity;
		_billboardEffect.View = _view;
		_billboardEffect.Projection = _projection;
		// A single white pixel serves as the texture, so the vertex colours set each surface's
		// colour.
		_billboardEffect.Texture = Pixel.Get(GraphicsDevice);
		var arr = _streetVerts.ToArray();
		foreach (var pass in _billboardEffect.CurrentTechnique.Passes)
		{
			pass.Apply();
			// The list holds whole triangles, so its length divided by 3 is the triangle count.
			GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, arr, 0, arr.Length / 3);
		}

		// The surrounding houses and street props, from the town sheet.
		EnsureTownSprites();
		foreach (var (n, px, pz, flip) in Neighbours)
			DrawTownSprite($"house{n}", new Vector3(px, 0f, pz), 1.2f, flip, isHouse: true);
		foreach (var (name, px, pz) in StreetTrees)
			DrawTownSprite(name, new Vector3(px, 0f, pz), 0.9f, false, false);
	}

	private void DrawGround()
	{
		// Tiled 2 world units per texture repeat.
		VertexPositionColorTexture V(float x, float z) =>
			new(new Vector3(x, 0f, z), Color.White, new Vector2(x / 2f, z / 2f));
		Rectangle out_ = GrassArea;
		var verts = new[]
		{
			V(out_.Left, out_.Top), V(out_.Left, out_.Bottom), V(out_.Right, out_.Top), V(out_.Right, out_.Bottom),
		};
		_billboardEffect.World = Matrix.Identity;
		_billboardEffect.View = _view;
		_billboardEffect.Projection = _projection;
		_billboardEffect.Texture = _grass;
		GraphicsDevice.BlendState = BlendState.Opaque;
		GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		GraphicsDevice.RasterizerState = RasterizerState.CullNone;
		// Wrap addressing is what lets UVs above 1 repeat the grass instead of stretching its
		// edge.
		GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
		foreach (EffectPass pass in _billboardEffect.CurrentTechnique.Passes)
		{
			pass.Apply();
			GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, verts, 0, 2);
		}
	}

	// Resolves a "tree:n", "bush:n" or "rock:n" key to a catalogue variant.
	private static bool TryYardVariant(string key, out TownModelCatalog.Entry? entry)
	{
		entry = null;
		string[] parts = key.Split(':');
		// A key must have exactly one colon and an integer after it.
		if (parts.Length != 2 || !int.TryParse(parts[1], out _)) return false;
		IReadOnlyList<TownModelCatalog.Entry>? list = parts[0] switch
		{
			"tree" => TownModelCatalog.TreeVariants,
			"bush" => TownModelCatalog.BushVariants,
			"rock" => TownModelCatalog.RockVariants,
			_ => null,
		};
		if (list is null) return false;
		// The number wraps around the variant list; for example, "tree:7" with 3 variants picks
		// index 1.
		entry = list[int.Parse(parts[1]) % list.Count];
		return true;
	}

	private void DrawYardModel(TownModelCatalog.Entry entry, ExteriorDecorInstance decor, Vector3 position)
	{
		// Models are cached by model path, so each file is loaded once.
		if (!_yardModels.TryGetValue(entry.ModelPath!, out var model))
		{
			model = Content.Load<Model>("Models/" + entry.ModelPath);
			_yardModels[entry.ModelPath!] = model;
		}
		// The texture is loaded from the first entry drawn and then reused for every yard model.
		_yardTexture ??= Content.Load<Texture2D>("Textures/" + entry.TexturePath);
		// A fixed yaw per position, so the models don't all face the same way.
		float yaw = MathHelper.ToRadians((decor.WorldX * 73f + decor.WorldY * 151f) % 360f);
		// Entries whose model path contains "Tree" use YardScale; all others use 0.8.
		float scale = entry.Scale * (entry.ModelPath!.Contains("Tree") ? YardScale : 0.8f);
		// The model is first raised by its Y offset, then scaled, turned and moved into place.
		var world = Matrix.CreateTranslation(0, entry.YOffset, 0)
			* Matrix.CreateScale(scale) * Matrix.CreateRotationY(yaw)
			* Matrix.CreateTranslation(position);
		DrawModel(model, world, Color.White, 1f, _yardTexture);
	}

	private void DrawExteriorDecor3D()
	{
		foreach (var decor in PlayerHomeLayout.ExteriorDecor)
		{
			var position = new Vector3(decor.WorldX, 0, decor.WorldY);
			if (decor.Key.StartsWith("tree:", StringComparison.Ordinal) || decor.Key.StartsWith("bush:", StringComparison.Ordinal))
			{
				EnsureTownSprites();
				// The number after the colon picks the variant, and a key that does not parse
				// falls back to 0.
				int index = int.TryParse(decor.Key.AsSpan(decor.Key.IndexOf(':') + 1), out int value) ? value : 0;
				bool isTree = decor.Key[0] == 't';
				// Trees and bushes are drawn as town sprites; odd variants are mirrored.
				DrawTownSprite(isTree ? TownTreeNames[index % TownTreeNames.Length] : "bush" + (1 + index % 2), position,
					isTree ? 0.8f : 1f, index % 2 == 1, false);
				continue;
			}
			// Rock keys are skipped and draw nothing here.
			if (decor.Key.StartsWith("rock:", StringComparison.Ordinal)) continue;
			if (TryYardVariant(decor.Key, out var yard))
			{
				DrawYardModel(yard!, decor, position);
				continue;
			}
			// A catalogue entry is drawn only if its model is already in _decorModels; otherwise a
			// decor texture, if any, is drawn as a billboard, and a key with neither draws
			// nothing.
			if (ModelCatalog.TryGet(decor.Key, out var entry) && entry.ModelPath != null
				&& _decorModels.TryGetValue(entry.ModelPath, out var model))
			{
				var world = entry.BaseMatrix * Matrix.CreateTranslation(position);
				var texture = ResolveTextureOverride(decor.Key, entry);
				DrawModel(model, world, entry.Tint, 1f, texture);
			}
			else if (_decorTextures.TryGetValue(decor.Key, out var texture2))
			{
				DrawBillboard(texture2, position, Color.White, 1f);
			}
		}
	}
}
