/*
 * Names four states the local game files can be in.
 */
namespace ManKind.Net.Update;

/// <summary>
/// Values are implicit and run from UpToDate 0 to Downgrade 3.
/// </summary>
public enum GameFilesState {
    UpToDate,
    UpdateRequired,
    RepairNeeded,
    Downgrade,
}
