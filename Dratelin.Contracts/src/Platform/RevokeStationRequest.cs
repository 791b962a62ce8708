/*
 * Immutable single-field record whose value equality compares only the reason string.
 */
namespace Dratelin.Contracts.Platform;

public sealed record RevokeStationRequest(string ReasonAr);
