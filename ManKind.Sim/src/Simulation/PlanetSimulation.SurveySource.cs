/*
 * Holds one survey source's data: its owner, center and range, a captured center, an optional
 * completed center, and spherical survey work.
 */
namespace ManKind.Sim.Simulation;

using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;

public sealed partial class PlanetSimulation
{
  private sealed class SurveySource
  {
    /// <summary>
    /// The required members must be set when an instance is created.
    /// </summary>
    public required int Owner;
    public required Vec3d Center;
    public required double Range;
    public Vec3d CapturedCenter;
    public Vec3d? CompletedCenter;
    public SphericalSurvey Work;
  }
}
