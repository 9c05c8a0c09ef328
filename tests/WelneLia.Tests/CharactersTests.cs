/*
 * Drives the character studio through the shared fixture's screen manager, using scripted pointer
 * presses, and checks that Done writes the choices into the save and its file while Cancel leaves
 * both unchanged. Other tests render each content effect into a 16×16 target and read its centre
 * pixel, check that the walk and idle clips animate bones the body model has, and check how the
 * click-to-move walker picks its facing. Code that needs the graphics device runs inside the
 * fixture's Run.
 */
using Liru3D.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Input;
using WelneLia.Core.Movement;
using WelneLia.Core.Rendering;
using WelneLia.Core.Scenes;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// Every class in this collection shares one GameFixture, and with it one screen manager and one
/// graphics device.
/// </summary>
[Collection(GameFixture.Collection)]
public class CharactersTests
{
    readonly GameFixture _game;
    /// <summary>
    /// A single 1/60 s frame, fed to every screen update the tests drive.
    /// </summary>
    static readonly GameTime Frame = new(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

    public CharactersTests(GameFixture game) => _game = game;

    /// <summary>
    /// The studio leaves for this empty screen, so its type shows that Done or Cancel navigated
    /// away.
    /// </summary>
    sealed class Home : GameScreen
    {
        public override void Update(GameTime gameTime) { }
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    /// <summary>Opens the studio as the host registers it, on a fresh game with no save file.</summary>
    void OpenStudio()
    {
        GameState.Instance.ResetToNewGame();
        // The save file is deleted so that the file checks below see only what the studio wrote.
        File.Delete(GameState.GetSaveFilePath());
        // The name is registered exactly as the host spells it, since the test navigates to it by
        // that name.
        _game.Screens.Register("CharactorRoom", () => new CharacterStudioScreen());
        _game.Screens.Register("PlayerHome", () => new Home());
        _game.Screens.NavigateTo("CharactorRoom");
    }

    /// <summary>
    /// A click is a frame with the button down followed by a frame with it up, each run through a
    /// full screen update.
    /// </summary>
    void Click(int x, int y)
    {
        PointerInput.SetStateForTests(x, y, leftDown: true);
        _game.Screens.Update(Frame);
        PointerInput.SetStateForTests(x, y, leftDown: false);
        _game.Screens.Update(Frame);
    }

    // Layout of the studio's left panel: tabs 3 x 2 from (20,20) 106x32 each, grids from (20,94)
    // in 56 px cells 6 apart, the colour wheel centred on (84,500); Done and Cancel at the
    // viewport's bottom right.
    static Point Done => new(Layout.Width - 20 - 220 + 50, Layout.Height - 20 - 46 + 18);
    /// <summary>
    /// Cancel sits 110 px left of Done; the +50 and +18 offsets land inside each button.
    /// </summary>
    static Point Cancel => new(Layout.Width - 20 - 110 + 50, Layout.Height - 20 - 46 + 18);

    [Fact]
    public void StudioChoicesGoIntoTheSaveOnDone() => _game.Run(() =>
    {
        OpenStudio();
        Assert.IsType<CharacterStudioScreen>(_game.Screens.Current);
        // Kept so the test can prove that the wheel click changed the skin tone.
        string skinBefore = GameState.Instance.Save.Appearance.SkinToneHex;

        Click(110, 122);  // Body tab: the second body, TypeB
        Click(134, 500);  // the wheel, right of centre: a new skin tone
        Click(285, 36);   // Hair tab
        Click(110, 122);  // the second hairstyle
        _game.Screens.Draw(Frame, new SpriteBatch(_game.GraphicsDevice));
        Click(Done.X, Done.Y);

        var saved = GameState.Instance.Save.Appearance;
        Assert.Equal("TypeB", saved.BodyType);
        // The second hairstyle cell maps to the catalog's second key, in the catalog's own order.
        Assert.Equal(CharacterCatalog.Hairstyles.Keys.ElementAt(1), saved.HairStyle);
        Assert.NotEqual(skinBefore, saved.SkinToneHex);
        // Done also writes the new tone to the save file on disk.
        Assert.Contains(saved.SkinToneHex, File.ReadAllText(GameState.GetSaveFilePath()));
        Assert.IsType<Home>(_game.Screens.Current);
    });

    [Fact]
    public void StudioCancelLeavesTheSaveAsItWas() => _game.Run(() =>
    {
        OpenStudio();
        // The whole save is compared as serialized text, so a change to any field fails the test.
        string before = GameState.Instance.SerializeSave();

        Click(110, 122);
        Click(134, 500);
        Click(Cancel.X, Cancel.Y);

        Assert.Equal(before, GameState.Instance.SerializeSave());
        // OpenStudio deleted the file, so Cancel must not have written one.
        Assert.False(File.Exists(GameState.GetSaveFilePath()));
        Assert.IsType<Home>(_game.Screens.Current);
    });

    static Color CentrePixel(RenderTarget2D target)
    {
        var pixels = new Color[target.Width * target.Height];
        target.GetData(pixels);
        // Row Height/2, column Width/2: for 16×16 that is index 8 × 16 + 8 = 136.
        return pixels[target.Height / 2 * target.Width + target.Width / 2];
    }

    [Fact]
    public void EachEffectLoadsTakesTheParametersTheCodeSetsAndDraws() => _game.Run(() =>
    {
        var device = _game.GraphicsDevice;
        var white = new Texture2D(device, 1, 1);
        white.SetData(new[] { Color.White });
        var flatNormal = new Texture2D(device, 1, 1);
        flatNormal.SetData(new[] { new Color(128, 128, 255) });
        var black = new Texture2D(device, 1, 1);
        black.SetData(new[] { Color.Black });
        using var target = new RenderTarget2D(device, 16, 16);

        // DoubleSidedLit as the home and town screens set it: a red-tinted quad facing the light.
        var lit = _game.Content.Load<Effect>("Effects/DoubleSidedLit");
        lit.Parameters["LightDirection"].SetValue(new Vector3(0f, 0f, -1f));
        lit.Parameters["AmbientColor"].SetValue(new Vector3(0.5f));
        lit.Parameters["DiffuseLightColor"].SetValue(new Vector3(0.5f));
        // With identity world, view and projection the quad's corners at ±1 cover the whole
        // target.
        lit.Parameters["World"].SetValue(Matrix.Identity);
        lit.Parameters["View"].SetValue(Matrix.Identity);
        lit.Parameters["Projection"].SetValue(Matrix.Identity);
        lit.Parameters["Alpha"].SetValue(1f);
        lit.Parameters["Texture"].SetValue(white);
        // The test expects full red, so 0.5 ambient plus 0.5 diffuse on a white texture sums to a
        // factor of one.
        lit.Parameters["TintColor"].SetValue(new Vector3(1f, 0f, 0f));
        var quad = new[] { new Vector3(-1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0) }
            .Select(p => new VertexPositionNormalTexture(p, Vector3.UnitZ, Vector2.Zero)).ToArray();
        device.SetRenderTarget(target);
        device.Clear(Color.Black);
        // Culling is turned off so the quad's winding cannot drop it.
        device.RasterizerState = RasterizerState.CullNone;
        lit.CurrentTechnique.Passes[0].Apply();
        device.DrawUserPrimitives(PrimitiveType.TriangleStrip, quad, 0, 2);
        device.SetRenderTarget(null);
        Assert.Equal(new Color(255, 0, 0), CentrePixel(target));

        // LitSprite as Town2D sets it, relighting by the very light the art was baked with.
        var sprite = _game.Content.Load<Effect>("Effects/LitSprite");
        sprite.Parameters["NormalMap"].SetValue(flatNormal);
        sprite.Parameters["EmissiveMap"].SetValue(black);
        // The live light and the "Ref" light get the same values, so with a flat normal and a
        // black emissive map the sprite must come back as its own tint.
        foreach (string prefix in new[] { "", "Ref" })
        {
            sprite.Parameters[prefix + "SunDirection"].SetValue(Vector3.UnitZ);
            sprite.Parameters[prefix + "SunColor"].SetValue(new Vector3(0.5f));
            sprite.Parameters[prefix + "AmbientColor"].SetValue(new Vector3(0.5f));
        }
        sprite.Parameters["Night"].SetValue(0f);
        sprite.Parameters["EmissiveStrength"].SetValue(0.8f);
        sprite.Parameters["DebugView"].SetValue(0f);
        var batch = new SpriteBatch(device);
        device.SetRenderTarget(target);
        device.Clear(Color.Black);
        batch.Begin(effect: sprite);
        batch.Draw(white, new Rectangle(0, 0, 16, 16), Color.Lime);
        batch.End();
        device.SetRenderTarget(null);
        Assert.Equal(Color.Lime, CentrePixel(target));

        // PartRecolorLit through the character renderer's own icon pass, which sets all of its
        // parameters: a red-tinted part over the icon's backdrop.
        var renderer = new CharacterRenderer(_game.Content, _game.Content.Load<Effect>("Effects/PartRecolorLit"));
        var hair = CharacterCatalog.Hairstyles["Short1"];
        using var icon = renderer.RenderPartIcon(device, hair.ModelPath, hair.RgbMapTexturePath, Color.Red, Color.Red, Color.Red);
        // The icon comes back as a RenderTarget2D. The check allows for lighting below full
        // strength but no green or blue.
        Color part = CentrePixel((RenderTarget2D)icon);
        Assert.True(part.R > 100 && part.G == 0 && part.B == 0, part.ToString());
    });

    [Fact]
    public void TheAnimationClipsMoveBonesTheCharacterHas() => _game.Run(() =>
    {
        var body = _game.Content.Load<SkinnedModel>("Models/" + CharacterCatalog.BodyTypes["TypeA"].ModelPath);
        var names = body.Bones.Select(b => b.Name).ToHashSet();
        foreach (string file in new[] { "Idle_Loop", "Walk_Loop" })
        {
            var clip = AnimationClip.Load($"Content/Animations/{file}.json");
            // Every bone the clip animates must exist on the TypeA body.
            Assert.Subset(names, clip.Bones.ToHashSet());
            var start = new Dictionary<string, Matrix>();
            var later = new Dictionary<string, Matrix>();
            clip.Sample(0f, start);
            clip.Sample(clip.DurationSeconds / 4, later);
            Assert.Equal(clip.Bones.Order(), start.Keys.Order());
            // Sampling at 0 and at a quarter of the clip's duration must fill one entry per clip
            // bone, and at least one bone must differ between the two samples.
            Assert.Contains(clip.Bones, b => start[b] != later[b]);
        }
    });

    [Fact]
    public void WalkerFacesItsHeadingAndKeepsItOnArrival()
    {
        var walker = new ClickToMoveActor { Position = Vector2.Zero };
        // Going toward (-100, 100) from the origin gives SouthWest, so positive y points south.
        walker.MoveTo(new Vector2(-100f, 100f));
        walker.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.1)));
        Assert.Equal(FacingDirection.SouthWest, walker.Facing);

        // A one-unit step upward ends within the 0.1 s update. The walker stops there and keeps
        // SouthWest instead of turning north.
        walker.MoveTo(walker.Position + new Vector2(0f, -1f));
        walker.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.1)));
        Assert.False(walker.IsMoving);
        Assert.Equal(FacingDirection.SouthWest, walker.Facing);
    }
}
