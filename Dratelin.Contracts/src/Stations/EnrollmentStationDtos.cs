/*
 * Immutable records carry station enrollment data. A pairing code is issued with its expiry and
 * its tenant and branch, and the enrollment request sends that code back. Enrollment returns a
 * station token, and a station view reports status and heartbeat.
 */
using System;

namespace Dratelin.Contracts.Stations;

public sealed record GeneratePairingCodeResponse(
    string PairingCode,
    DateTimeOffset ExpiresAtUtc,
    Guid TenantId,
    Guid BranchId);

/// <summary>
/// Only the pairing code is required; the machine details default to null when omitted.
/// </summary>
public sealed record EnrollByPairingCodeRequest(
    string PairingCode,
    string? MachineName = null,
    string? OsVersion = null,
    string? AppVersion = null,
    string? StationName = null);

public sealed record EnrollStationResponse(
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
    string StationCode,
    string StationEpoch,
    string StationToken,
    DateTimeOffset EnrolledAtUtc);

/// <summary>
/// The revocation fields are nullable alongside the heartbeat field.
/// </summary>
public sealed record StationDto(
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
    string StationCode,
    string? MachineName,
    string? OsVersion,
    string? AppVersion,
    string Status,
    int StationNumber,
    int CurrentEpoch,
    string StationEpoch,
    DateTimeOffset EnrolledAtUtc,
    DateTimeOffset? LastHeartbeatAtUtc,
    DateTimeOffset? RevokedAtUtc,
    string? RevocationReason);
