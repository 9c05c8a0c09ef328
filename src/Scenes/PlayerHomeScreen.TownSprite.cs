/*
 * Declares private nested types of the home screen: a partial Renderable record, an immutable
 * sprite record, and small enums for the interaction kind and phase, the wall display mode and
 * what a build-mode drag holds.
 */
using WelneLia.Core.Jobs;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using MonoGame.Framework.Utilities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

public partial class PlayerHomeScreen : GameScreen
{
    private partial record Renderable;

    private sealed record TownSprite(string Name, int U, int V, int W, int H, float Ax, float Ay);

    private enum InteractionKind { Sleep, Eat, Bathe, Use }

    private enum InteractionPhase { WalkingTo, Acting }

    private enum WallDisplayMode { Up, Cutaway, None }

    private enum BuildGrab { None, Camera, Ghost, Selected }
}
