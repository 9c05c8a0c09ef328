using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.Jobs;

/// <summary>
/// Minigame art, loaded by key and cached. A missing texture falls back to
/// the health art, and to null when neither exists, so an empty Content
/// folder still runs.
/// </summary>
public static class JobSprites
{
    /// <summary>
    /// Textures belong to this manager, so a different manager means the cache must be dropped.
    /// </summary>
    private static ContentManager _content;
    private static readonly Dictionary<string, Texture2D> Cache = new();

    public static void Initialize(ContentManager content)
    {
        // Only a change of manager clears the cache. Calling again with the same one keeps
        // textures already loaded.
        if (!ReferenceEquals(_content, content))
        {
            Cache.Clear();
        }
        _content = content;
    }

    public static Texture2D Get(string key)
    {
        // Before Initialize there is nothing to load from. Callers get null and draw their
        // fallback.
        if (_content == null)
        {
            return null;
        }
        if (Cache.TryGetValue(key, out Texture2D hit))
        {
            return hit;
        }
        try
        {
            hit = _content.Load<Texture2D>("Textures/Jobs/" + key);
        }
        catch
        {
            // Keys missing from the job art get a second try in the health art folder.
            try
            {
                hit = _content.Load<Texture2D>("Textures/Health/" + key);
            }
            catch
            {
                hit = null;
            }
        }
        // A miss is cached as null too, so a missing key is not reloaded, and its exception not
        // thrown again, every frame.
        Cache[key] = hit;
        return hit;
    }
}
