using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.World;

namespace WelneLia.Core.Audio;

/// <summary>
/// The game's sound: one looping music cue per location (day or night), ambience beds looped
/// under it, one-shot effects and looping voices that a scene steers. Each cue is a wav file under
/// Content/Sounds, loaded once by name; a name with no file stays silent. Without an audio device
/// every call is a no-op.
/// </summary>
public static class AudioService
{
    /// <summary>The player's volume levels, 0..1, kept across runs.</summary>
    public sealed class AudioSettings
    {
        public float Master { get; set; } = 1f;
        public float Music { get; set; } = 0.6f;
        public float Sfx { get; set; } = 0.8f;
    }

    public static AudioSettings Settings { get; private set; } = new();

    static string _root = "Content";
    static bool _enabled;
    static readonly Dictionary<string, SoundEffect?> Loaded = new();
    static readonly Random Rng = new();

    static string? _location;
    static string? _musicName;

    /// <summary>The music cue playing now (null for none).</summary>
    public static string? CurrentMusic => _musicName;
    static float _musicVolume = 1f;
    static SoundEffectInstance? _music;
    static float _musicScale = 1f;
    static float _ambienceScale = 1f;
    static readonly Dictionary<string, (SoundEffectInstance Instance, float Volume)> Beds = new();

    static string SettingsPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelneLia", "audio.json");

    public static void Initialize(ContentManager content)
    {
        _root = content.RootDirectory;
        try
        {
            if (File.Exists(SettingsPath()))
                Settings = JsonSerializer.Deserialize<AudioSettings>(File.ReadAllText(SettingsPath())) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        try
        {
            // The first sound made opens the audio device; a machine without one says so here.
            new SoundEffect(new byte[2], 22050, AudioChannels.Mono).Dispose();
            _enabled = true;
        }
        catch (NoAudioHardwareException)
        {
            _enabled = false;
        }
        ApplySettings(false);
    }

    /// <summary>Pushes the current levels to what is playing; saves them when they changed.</summary>
    public static void ApplySettings(bool changed)
    {
        if (_enabled) SoundEffect.MasterVolume = Math.Clamp(Settings.Master, 0f, 1f);
        ApplyLevels();
        if (!changed) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath())!);
            File.WriteAllText(SettingsPath(), JsonSerializer.Serialize(Settings));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static void Update(GameTime gameTime) => ApplyLevels();

    /// <summary>
    /// Enters a location: its music (menu, or the location's day or night cue) starts, and the
    /// beds and level scales of the last one are dropped. Calling again for the same location only
    /// follows day turning to night.
    /// </summary>
    public static void SetLocation(string location, float night = 0f)
    {
        string music = location == "menu" ? "menu" : location + (night >= 0.5f ? "_night" : "_day");
        if (_location != location)
        {
            _location = location;
            _musicScale = _ambienceScale = 1f;
            SetBeds(new Dictionary<string, float>());
        }
        PlayMusic(music, 1f);
    }

    /// <summary><see cref="SetLocation"/> with day or night read off the game clock.</summary>
    public static void SetLocationFromClock(string location)
    {
        GameClock clock = GameState.Instance.Clock;
        SetLocation(location, DayNightCycle.Evaluate(clock.Hour + clock.Minute / 60.0).Night);
    }

    /// <summary>
    /// Enters a venue: its own music cue ("@town" takes the town's day or night cue, none when it
    /// has no music) and its ambience beds.
    /// </summary>
    public static void SetScene(Soundscape scape, float night)
    {
        _location = "scene:" + scape.Style;
        _musicScale = _ambienceScale = 1f;
        string? music = scape.Music == "@town" ? "town" + (night >= 0.5f ? "_night" : "_day") : scape.Music;
        PlayMusic(music, scape.MusicVolume);
        SetBeds(scape.Beds.ToDictionary(b => b.Name, b => b.Volume));
    }

    public static void SetMusicScale(float scale) { _musicScale = scale; ApplyLevels(); }

    public static void SetAmbienceScale(float scale) { _ambienceScale = scale; ApplyLevels(); }

    static void PlayMusic(string? name, float volume)
    {
        _musicVolume = volume;
        if (name == _musicName) { ApplyLevels(); return; }
        _musicName = name;
        _music?.Stop();
        _music?.Dispose();
        _music = name == null ? null : Get(name)?.CreateInstance();
        if (_music == null) return;
        _music.IsLooped = true;
        ApplyLevels();
        _music.Play();
    }

    /// <summary>The ambience beds by name and volume; beds not named stop.</summary>
    public static void SetBeds(Dictionary<string, float> beds)
    {
        foreach (string name in Beds.Keys.Where(n => !beds.ContainsKey(n)).ToList())
        {
            Beds[name].Instance.Dispose();
            Beds.Remove(name);
        }
        foreach (var (name, volume) in beds)
        {
            if (Beds.TryGetValue(name, out var bed))
            {
                Beds[name] = (bed.Instance, volume);
                continue;
            }
            SoundEffectInstance? instance = Get(name)?.CreateInstance();
            if (instance == null) continue;
            instance.IsLooped = true;
            Beds[name] = (instance, volume);
            instance.Volume = BedLevel(volume);
            instance.Play();
        }
        ApplyLevels();
    }

    static float BedLevel(float volume) => Math.Clamp(volume * Settings.Sfx * _ambienceScale, 0f, 1f);

    static void ApplyLevels()
    {
        if (_music != null) _music.Volume = Math.Clamp(_musicVolume * Settings.Music * _musicScale, 0f, 1f);
        foreach (var (instance, volume) in Beds.Values) instance.Volume = BedLevel(volume);
    }

    /// <summary>One effect, with the pitch varied by up to ±<paramref name="pitchJitter"/> and
    /// panned -1 (left) to 1 (right).</summary>
    public static void PlaySfx(string name, float volume = 1f, float pitchJitter = 0f, float pan = 0f)
    {
        float pitch = pitchJitter * (float)(Rng.NextDouble() * 2 - 1);
        Get(name)?.Play(Math.Clamp(volume * Settings.Sfx, 0f, 1f), Math.Clamp(pitch, -1f, 1f), Math.Clamp(pan, -1f, 1f));
    }

    /// <summary>A looping sound a scene keeps and steers (an engine, a neighbour's radio); null
    /// when it can't be played.</summary>
    public static LoopVoice? OpenVoice(string name)
    {
        SoundEffectInstance? instance = Get(name)?.CreateInstance();
        if (instance == null) return null;
        instance.IsLooped = true;
        instance.Volume = 0f;
        instance.Play();
        return new LoopVoice(instance);
    }

    public sealed class LoopVoice : IDisposable
    {
        readonly SoundEffectInstance _instance;

        internal LoopVoice(SoundEffectInstance instance) => _instance = instance;

        /// <summary>Volume 0..1 (before the effects level), pitch -1..1 and pan -1..1.</summary>
        public void Set(float volume, float pitch, float pan)
        {
            if (_instance.IsDisposed) return;
            _instance.Volume = Math.Clamp(volume * Settings.Sfx, 0f, 1f);
            _instance.Pitch = Math.Clamp(pitch, -1f, 1f);
            _instance.Pan = Math.Clamp(pan, -1f, 1f);
        }

        public void Dispose() => _instance.Dispose();
    }

    static SoundEffect? Get(string name)
    {
        if (!_enabled) return null;
        if (Loaded.TryGetValue(name, out SoundEffect? effect)) return effect;
        try
        {
            using Stream stream = TitleContainer.OpenStream(Path.Combine(_root, "Sounds", name + ".wav"));
            effect = SoundEffect.FromStream(stream);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            effect = null;
        }
        Loaded[name] = effect;
        return effect;
    }
}
