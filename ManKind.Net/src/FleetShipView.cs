/*
 * Holds one fleet ship's value-equal record: hull, kind, environment, state byte, revision and
 * optional station id.
 */
using System;
using LiteNetLib.Utils;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Net;

public sealed record FleetShipView(int Hull, HullKind Kind, string Environment, byte State, long Revision, string StationId = "");
