/*
 * Carries one voucher reprint audit entry: who reprinted it, when, why, and client hash-chain
 * data.
 */
using System;

namespace Dratelin.Contracts.Stations;

public sealed record RecordStationReprintAuditRequestContract(
    Guid VoucherId,
    string VoucherNumber,
    Guid ReprintedByUserId,
    DateTimeOffset ReprintedAtUtc,
    string Reason,
    long ClientHashChainIndex,
    string ClientHash);
