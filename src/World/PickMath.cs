using Microsoft.Xna.Framework;

namespace WelneLia.Core.World;

/// <summary>
/// Ray-vs-axis-aligned-box intersection (the classic "slab" method).
/// </summary>
public static class PickMath
{
    /// <summary>Returns true if the ray (origin + t·direction) hits the box.</summary>
    public static bool RayHitsBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float t)
    {
        // Stands in for ±infinity. Hits farther than 1e6 along the ray are not reported.
        var entryT = -1.0e6f;
        var exitT = 1.0e6f;
        for (var axis = 0; axis < 3; axis++)
        {
            var originComponent = axis switch { 0 => origin.X, 1 => origin.Y, _ => origin.Z };
            var directionComponent = axis switch { 0 => direction.X, 1 => direction.Y, _ => direction.Z };
            var minComponent = axis switch { 0 => min.X, 1 => min.Y, _ => min.Z };
            var maxComponent = axis switch { 0 => max.X, 1 => max.Y, _ => max.Z };
            if (MathF.Abs(directionComponent) < 1.0e-6f)
            {
                // Ray parallel to this axis's slab pair — miss unless origin is already inside it.
                if (originComponent < minComponent || originComponent > maxComponent)
                {
                    t = 0f;
                    return false;
                }

                continue;
            }

            var t1 = (minComponent - originComponent) / directionComponent;
            var t2 = (maxComponent - originComponent) / directionComponent;
            // Swapping keeps t1 as the near plane, so a negative direction component still gives
            // the correct entry and exit order.
            if (t1 > t2)
            {
                (t1, t2) = (t2, t1);
            }

            entryT = MathF.Max(entryT, t1);
            exitT = MathF.Min(exitT, t2);
            if (entryT > exitT)
            {
                t = 0f;
                return false;
            }
        }

        // A box that lies entirely behind the ray origin is a miss.
        if (exitT < 0f)
        {
            t = 0f;
            return false;
        }

        // The entry distance can be negative when the origin is inside the box. The function
        // still returns true in that case.
        t = entryT;
        return true;
    }
}
