/*
 * Request record for a branch; leaving out StationName makes it null.
 */
namespace Dratelin.Contracts.Stations;

public sealed record GeneratePairingCodeRequest(
    Guid BranchId,
    string? StationName = null);
