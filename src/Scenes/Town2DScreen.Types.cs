/*
 * Nested helper types for Town2DScreen: a half-open rectangle test, area definitions, road gates
 * into another area, car models, texture regions, gatherer actors and queued actor draws. Most are
 * plain field holders, and the few computed members derive only from their own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.World;
using WelneLia.Core.Rendering;
using WelneLia.Core.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes
{
    public partial class Town2DScreen : GameScreen
    {
        private readonly partial record struct RectangleF
        {
            /// <summary>
            /// Bounds are half-open, so a point on X1 or Y1 is outside: with X0 = 0 and X1 = 10, x
            /// = 10 fails, and rectangles sharing an edge never both claim it.
            /// </summary>
            public bool Contains(Vector2 p) => p.X >= X0 && p.X < X1 && p.Y >= Y0 && p.Y < Y1;
        }

        private sealed class AreaDef
        {
            public string Id = "", Name = "";
            public Vector2 Start;
            public List<string> Districts = [];
            public List<RectangleF> Clips = [];
            public List<RectangleF> Masks = [];
            /// <summary>
            /// An area contains a point if any clip rectangle does, so an area with no Clips
            /// contains nothing; Masks play no part in this test.
            /// </summary>
            public bool Contains(Vector2 p) => Clips.Any(c => c.Contains(p));
        }

        private sealed class Gate
        {
            public int Road, Segment;
            public Vector2 Point;
            public Vector2 Inward;
            public int OtherArea;
        }

        private sealed class CarModel
        {
            public StaticMesh Mesh;
            /// <summary>
            /// YawOffset is in degrees, since Turns converts it with ToRadians: 90 gives about
            /// 1.571.
            /// </summary>
            public float YawOffset, Length = 4.2f;
            /// <summary>The mesh's own yaw correction, in radians.</summary>
            public float Turns => MathHelper.ToRadians(YawOffset);
            /// <summary>The paint: a tint over the mesh's texture, white leaving it as it is.</summary>
            public Vector3 Body = Vector3.One;
        }

        private enum BatchKind { None, Structures, Sprites }

        private enum BusPhase { None, ToStop, Riding, Leaving }

        private enum Leg { None, ToGate, ToDoor }

        private sealed class Region
        {
            public string Name = "";
            public RectangleF Rect;
            public int PageCount;
            public bool Wanted, Ready, InArea;
            public Texture2D[] Albedo = [];
            public Texture2D[] Normal = [];
            public Texture2D[] Emissive = [];
            /// <summary>
            /// Counts the non-null slots across all three arrays: two albedo pages, one normal and
            /// no emissive give 3.
            /// </summary>
            public int LoadedTextures => Albedo.Count(t => t != null)
                                       + Normal.Count(t => t != null)
                                       + Emissive.Count(t => t != null);
        }

        private sealed class Gatherer
        {
            public SceneActor Actor;
            public Vector2 Centre;
            public float Radius, Wait;
        }

        private sealed class ActorDraw
        {
            public int Insert;
            public Action<Matrix> Draw;
            public Vector2 Position;
            public bool Flat;
            public Action Pre, Post;
            public float Reach = 6f;
        }
    }
}
