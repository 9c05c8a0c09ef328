using Microsoft.Xna.Framework;

namespace WelneLia.Core.World;

/// <summary>
/// The light at one hour of the day: the sun's direction, its colour, the ambient light, the sky
/// colour and how far into night it is (0 day .. 1 night).
/// </summary>
public readonly record struct DayNightState(Vector3 LightDirection, Vector3 LightColor, Vector3 Ambient, Color Sky, float Night);
