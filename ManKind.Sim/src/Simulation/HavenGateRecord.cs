/*
 * Carries one player's haven gate as a flat, mutable property bag with no logic of its own: open
 * and expiry times, a graduation flag, generator and planet identity, stored documents and hashes,
 * founding and room placement, timing values, standby data and a set of Transfer integers. Every
 * string property starts as an empty string rather than null, so a new or partly filled record can
 * be read without null checks on its text fields. Nothing in the class validates the values or
 * ties any of them to another.
 */
using ManKind.Sim;
using ManKind.Sim.Generation;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Simulation;

public sealed class HavenGateRecord
{
    public int PlayerId { get; set; }
    /// <summary>
    /// Opening and expiry are both long counts of seconds, so they can be compared directly.
    /// </summary>
    public long OpenedSeconds { get; set; }
    public long ExpiresSeconds { get; set; }
    public bool Graduated { get; set; }
    public CellId FrameCell { get; set; }
    public string GeneratorId { get; set; } = "";
    /// <summary>
    /// Documents, ids and hashes are stored as plain strings, with no parsing or length check at
    /// this point.
    /// </summary>
    public string GeneratorDocument { get; set; } = "";
    public string RandomnessId { get; set; } = "";
    public int GeneratorVersion { get; set; }
    public string PlanetId { get; set; } = "";
    public string SolarSystemId { get; set; } = "";
    public string StarId { get; set; } = "";
    public WorldCoordinate GalaxyCoordinate { get; set; }
    public int PlanetIndex { get; set; }
    public HavenGateHarmonic Harmonic { get; set; }
    public int Shape { get; set; }
    public string PlanetDocument { get; set; } = "";
    public string CourseId { get; set; } = "";
    public string MorphologyId { get; set; } = "";
    public string SurfaceDocument { get; set; } = "";
    public string GrammarDocument { get; set; } = "";
    public int FaceMask { get; set; }
    public CellId FoundingCell { get; set; }
    public CellId AssignedZero { get; set; }
    public int RoomIndex { get; set; }
    public int RoomCount { get; set; }
    public string GateSchemaId { get; set; } = "";
    public string GateSchemaDocument { get; set; } = "";
    public string GateSchemaHash { get; set; } = "";
    public int ApproachSeconds { get; set; }
    public int VisitSeconds { get; set; }
    public int GraduationSeconds { get; set; }
    public int PendingGraduationSeconds { get; set; }
    public string PendingGraduationFile { get; set; } = "";
    public string PendingGraduationHash { get; set; } = "";
    /// <summary>
    /// Each Transfer value is an independent int with no range check, so any of them can be set
    /// without changing the others.
    /// </summary>
    public int TransferPrepared { get; set; }
    public int TransferAccepted { get; set; }
    public int TransferOpening { get; set; }
    public int TransferLeaving { get; set; }
    public int TransferReentry { get; set; }
    public int TransferActive { get; set; }
    public int TransferPendingActivation { get; set; }
    public int TransferDraining { get; set; }
    public int TransferCompleted { get; set; }
    public int TransferFaulted { get; set; }
    public int TransferRevisions { get; set; }
    public long StandbyCreditsPaid { get; set; }
    public bool StandbyReturning { get; set; }
}
