using System.Collections.Generic;

namespace WelneLia.Core.World;

/// <summary>
/// One approach to a junction: the node traffic comes <em>from</em>,
/// the direction it travels, its signal group, and whether it must stop.
/// </summary>
public sealed class Approach
{
    /// <summary>
    /// Group chooses which part of the signal cycle applies; MustStop marks an approach that has to
    /// halt even when free.
    /// </summary>
    public int    FromNode;
    public Microsoft.Xna.Framework.Vector2 Direction;
    public int    Group;
    public bool   MustStop;
}

/// <summary>
/// A junction node with its position, approaches and control.
/// </summary>
public sealed class Junction
{
    public int    Node;
    public Microsoft.Xna.Framework.Vector2 Position;
    public List<Approach> Approaches = new();
    public JunctionControl Control;

    /// <summary>Where in the signal cycle this junction reads the clock.</summary>
    public float  PhaseOffset;

    /// <summary>The traffic whose clock the signals read.</summary>
    public TownTraffic Traffic;

    /// <summary>
    /// The junctions a town keeps are signalled or have a stop line; a stop line is the one
    /// without signal heads.
    /// </summary>
    public const JunctionControl Unsignalised = JunctionControl.Stop;

    /// <summary>The light <paramref name="approach"/> shows now.</summary>
    public LightState ArrowState(Approach approach) => Traffic.LightFor(this, approach);
}
