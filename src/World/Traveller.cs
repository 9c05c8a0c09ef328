using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.World;

/// <summary>
/// Movement state of one car or other road user on an edge from From to To; Next is -1 until the
/// next node is chosen.
/// </summary>
public sealed class Traveller
{
    public int From,
        To,
        Next = -1;
    public float Distance;
    public float Speed,
        MaxSpeed;
    public float Offset,
        Length;
    public Vector2 Direction = Vector2.UnitX;
    public bool IsCar;
    public bool Waiting;
    public float StopTimer;
    public Vector2 Position;
    public float HeadingDegrees;
    public object Tag;

    public Queue<int> Route;
    public float StopDistance;
    public float Dwell;
    public bool HoldAtStop;
    public bool AtStop;

    public bool Finished;

    /// <summary>The car the player is driving, with
    /// <see cref="TargetSpeed"/> carrying the pedal.</summary>
    public bool Player;
    public float TargetSpeed;

    public bool Collided;

    /// <summary>Held at a give-way for the movement
    /// <see cref="StopFrom"/>/<see cref="StopTo"/> to clear.</summary>
    public bool WaitingForTurn;

    public int TurnRequest;

    /// <summary>
    /// -1 means no node or movement is set.
    /// </summary>
    public int ClearedNode = -1,
        StopFrom = -1,
        StopTo = -1;
    /// <summary>
    /// Deceleration used when braking, 4 unless set otherwise.
    /// </summary>
    public float BrakeRate = 4f;
}
