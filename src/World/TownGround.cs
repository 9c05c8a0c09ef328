/*
 * Builds the whole town ground as one flat triangle list of VertexPositionColor. Every surface is
 * an axis-aligned rectangle at a fixed height, so later, higher layers cover earlier, lower ones:
 * lawn 0.01, sidewalk 0.02, asphalt 0.04, dashes 0.05 and zebra stripes 0.06. Positions come from
 * TownMap's ground bounds, blocks, street lines, pond and sports field. Build keeps no state
 * between calls and returns a new array each time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.State;

namespace WelneLia.Core.World;

/// <summary>The ground the whole town stands on, all of it in one vertex list:
/// grass, lawns, streets with their markings, the pond and the sports field,
/// each layer slightly above the one below.</summary>
public static class TownGround
{
    public static readonly Color Grass = new Color(116, 168, 90);
    public static readonly Color Lawn = new Color(138, 190, 106);
    public static readonly Color Sidewalk = new Color(206, 203, 194);
    public static readonly Color Asphalt = new Color(74, 77, 86);
    public static readonly Color Marking = new Color(236, 236, 228);
    public static readonly Color Water = new Color(78, 140, 208);
    public static readonly Color Field = new Color(92, 164, 82);

    public static VertexPositionColor[] Build()
    {
        var v = new List<VertexPositionColor>(4096);
        float half;

        // Emits one rectangle as two triangles that share the a–c diagonal, six vertices in all.
        // x0/x1 run along X and z0/z1 along Z, at height y.
        void Box(float x0, float z0, float x1, float z1, float y, Color color)
        {
            var a = new VertexPositionColor(new Vector3(x0, y, z0), color);
            var b = new VertexPositionColor(new Vector3(x1, y, z0), color);
            var c = new VertexPositionColor(new Vector3(x1, y, z1), color);
            var d = new VertexPositionColor(new Vector3(x0, y, z1), color);
            v.Add(a); v.Add(b); v.Add(c); v.Add(a); v.Add(c); v.Add(d);
        }
        // True when value lies within half + 0.5 of any street line. With half = 5 that distance
        // is 5.5, so next to a cross street at 0 a dash starting at 5 is dropped, while one
        // starting at 6 checks 6 and 7 and is drawn. This reads half, so it may only be called
        // after half is set below.
        bool extendsOntoRoad(float value, float[] lines)
        {
            foreach (float r in lines)
                if (Math.Abs(value - r) < half + 0.5f) return true;
            return false;
        }

        // Grass under everything.
        var whole = TownMap.GroundBounds;
        Box(whole.Left, whole.Top, whole.Right, whole.Bottom,
            0f, Grass);

        // A lawn under each block.
        for (int col = 0; col < 3; col++)
            for (int row = 0; row < 3; row++)
            {
                var block = TownMap.Block(col, row);
                Box(block.Item1, block.Item2, block.Item3, block.Item4, 0.01f, Lawn);
            }

        // Streets: a sidewalk strip under each, asphalt on top.
        var X = TownMap.StreetX;
        var Z = TownMap.StreetZ;
        // Sidewalk strips are 10 wide and asphalt is 6 wide, so 2 of sidewalk shows on each side
        // of the road. The asphalt also stops 2 short of each strip end, and left, right, near and
        // far reach half past the outermost streets.
        half = 5f;
        float asphaltHalf = 3f;
        float left = X[0] - half, right = X[X.Length - 1] + half,
            near = Z[0] - half, far = Z[Z.Length - 1] + half;
        foreach (float x in X)
            Box(x - half, near, x + half, far, 0.02f, Sidewalk);
        foreach (float z in Z)
            Box(left, z - half, right, z + half, 0.02f, Sidewalk);
        foreach (float x in X)
            Box(x - asphaltHalf, near + 2, x + asphaltHalf, far - 2, 0.04f, Asphalt);
        foreach (float z in Z)
            Box(left + 2, z - asphaltHalf, right - 2, z + asphaltHalf, 0.04f, Asphalt);

        // Dashed centre line, a 2 metre dash every 4 metres, skipping every
        // junction.
        void Dash(float x0, float z0, float x1, float z1)
            => Box(x0, z0, x1, z1, 0.05f, Marking);
        foreach (float x in X)
            for (float z = near + 3; z < far - 4; z += 4)
                if (!extendsOntoRoad(z + 1, Z) && !extendsOntoRoad(z, Z))
                    Dash(x - 0.1f, z, x + 0.1f, z + 2);
        foreach (float z in Z)
            for (float x = left + 3; x < right - 4; x += 4)
                if (!extendsOntoRoad(x + 1, X) && !extendsOntoRoad(x, X))
                    Dash(x, z - 0.1f, x + 2, z + 0.1f);
        // Zebra crossings on every side of every crossing.
        foreach (float x in X)
            foreach (float z in Z)
                for (int k = 0; k < 6; k++)
                {
                    // o runs from -2.75 to 2.25, so six 0.5-wide stripes with 0.5 gaps span ±2.75,
                    // inside the asphalt's half-width of 3. Each set lies 3.2 to 5.1 out from the
                    // crossing centre, just beyond the cross street's asphalt.
                    float o = -2.75f + k;
                    Box(x + o, z - 5.1f, x + o + 0.5f, z - 3.2f, 0.06f, Marking);
                    Box(x + o, z + 3.2f, x + o + 0.5f, z + 5.1f, 0.06f, Marking);
                    Box(x - 5.1f, z + o, x - 3.2f, z + o + 0.5f, 0.06f, Marking);
                    Box(x + 3.2f, z + o, x + 5.1f, z + o + 0.5f, 0.06f, Marking);
                }

        // The pond, and the school's field.
        var pond = TownMap.Pond;
        // This sidewalk box is 0.5 larger than the pond on each side and sits at 0.02, below the
        // 0.03 water, so it shows only as a rim around the pond.
        Box(pond.Item1 - 0.5f, pond.Item2 - 0.5f, pond.Item3 + 0.5f, pond.Item4 + 0.5f, 0.02f, Sidewalk);
        Box(pond.Item1, pond.Item2, pond.Item3, pond.Item4, 0.03f, Water);
        // The walks across it.
        Box(-12f, -0.8f, 12f, 0.8f, 0.02f, Sidewalk);
        Box(-0.8f, -10f, 0.8f, 10f, 0.02f, Sidewalk);
        Box(pond.Item1, pond.Item2, pond.Item3, pond.Item4, 0.03f, Water);
        var pitch = TownMap.SportsField;
        Box(pitch.Item1, pitch.Item2, pitch.Item3, pitch.Item4, 0.02f, Field);
        // Four 0.2-wide touchlines are inset 0.5 from the pitch edge, followed by a 0.2-wide
        // halfway line at the middle of the pitch in x.
        Box(pitch.Item1 + 0.5f, pitch.Item2 + 0.5f, pitch.Item3 - 0.5f, pitch.Item2 + 0.7f, 0.03f, Marking);
        Box(pitch.Item1 + 0.5f, pitch.Item4 - 0.7f, pitch.Item3 - 0.5f, pitch.Item4 - 0.5f, 0.03f, Marking);
        Box(pitch.Item1 + 0.5f, pitch.Item2 + 0.5f, pitch.Item1 + 0.7f, pitch.Item4 - 0.5f, 0.03f, Marking);
        Box(pitch.Item3 - 0.7f, pitch.Item2 + 0.5f, pitch.Item3 - 0.5f, pitch.Item4 - 0.5f, 0.03f, Marking);
        float halfwayX = (pitch.Item1 + pitch.Item3) / 2f;
        Box(halfwayX - 0.1f, pitch.Item2 + 0.5f, halfwayX + 0.1f, pitch.Item4 - 0.5f, 0.03f, Marking);

        return v.ToArray();
    }
}
