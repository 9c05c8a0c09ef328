using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Rendering;

/// <summary>
/// One looping clip as deserialized from JSON; each frame maps a bone name to seven floats,
/// rotation quaternion x,y,z,w then translation x,y,z.
/// </summary>
public class AnimationClip
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("frameCount")] public int FrameCount { get; set; }
    [JsonPropertyName("secondsPerFrame")] public float SecondsPerFrame { get; set; }
    [JsonPropertyName("bones")] public List<string> Bones { get; set; } = new();
    [JsonPropertyName("frames")] public List<Dictionary<string, float[]>> Frames { get; set; } = new();

    /// <summary>
    /// Counts FrameCount steps, so the wrap from the last frame back to frame 0 takes a full frame,
    /// e.g. 10 frames at 0.1 s last 1.0 s.
    /// </summary>
    [JsonIgnore] public float DurationSeconds => FrameCount * SecondsPerFrame;

    public static AnimationClip Load(string contentRelativePath)
    {
        using var stream = TitleContainer.OpenStream(contentRelativePath);
        // Deserialize returns null for a JSON literal null; that is turned into an exception so
        // callers never receive a null clip.
        return JsonSerializer.Deserialize<AnimationClip>(stream)
            ?? throw new System.InvalidOperationException($"could not parse animation clip: {contentRelativePath}");
    }

    /// <summary>
    /// Fill <paramref name="into"/> with the local-space bone transform for
    /// <paramref name="timeSeconds"/> seconds into the clip. Looping: time is
    /// taken modulo the clip duration and the final frame interpolates back
    /// onto frame 0. The caller owns the dictionary and reuses it every frame
    /// (no per-frame allocation).
    /// </summary>
    public void Sample(float timeSeconds, Dictionary<string, Matrix> into)
    {
        into.Clear();
        if (FrameCount == 0) return;

        // A single-frame clip skips the division, so its SecondsPerFrame may be zero; e.g. 2.35 s
        // at 0.1 s over 10 frames gives 23.5 % 10 = 3.5.
        float frameTime = FrameCount == 1 ? 0f : (timeSeconds / SecondsPerFrame) % FrameCount;
        if (frameTime < 0f) frameTime += FrameCount;
        int i0 = (int)frameTime;
        float t = frameTime - i0;

        // The modulo keeps a negative time index from reaching past the end; i0 + 1 wraps the last
        // frame onto frame 0.
        var f0 = Frames[i0 % FrameCount];
        var f1 = Frames[(i0 + 1) % FrameCount];

        foreach (var (bone, p0) in f0)
        {
            var rot = ToQuaternion(p0);
            var pos = ToTranslation(p0);
            // A bone absent from the next frame holds its pose; bones only in the next frame are
            // left out.
            if (f1.TryGetValue(bone, out var p1))
            {
                rot = Quaternion.Slerp(rot, ToQuaternion(p1), t);
                pos = Vector3.Lerp(pos, ToTranslation(p1), t);
            }
            var m = Matrix.CreateFromQuaternion(rot);
            m.Translation = pos;
            into[bone] = m;
        }
    }

    private static Quaternion ToQuaternion(float[] v) => new(v[0], v[1], v[2], v[3]);

    private static Vector3 ToTranslation(float[] v) => new(v[4], v[5], v[6]);
}
