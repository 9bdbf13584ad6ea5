/*
 * Holds one hostile's id, kind, raid owner, position, velocity and hit points.
 */
namespace ManKind.Net;

using ManKind.Sim.Combat;
using ManKind.Sim.Numerics;

public readonly record struct HostileRecord(int Id, bool First, HostileKind Kind, int RaidOwner, Vec3d Position,
    Vec3d Velocity, byte Hp);
