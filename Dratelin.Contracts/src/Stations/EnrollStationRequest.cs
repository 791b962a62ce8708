/*
 * Immutable request record carrying a branch id, a station code and machine and app version
 * details.
 */
namespace Dratelin.Contracts.Stations;

public sealed record EnrollStationRequest(
    Guid BranchId,
    string StationCode,
    string MachineName,
    string OsVersion,
    string AppVersion);
