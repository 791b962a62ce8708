/*
 * Declares immutable positional records that carry results of restore and environment checks; they
 * compute nothing, so whoever builds them sets every flag.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Rules;

/// <summary>
/// Compliance flags are stored beside the actual and target minutes, not computed from them.
/// </summary>
public sealed record RpoRtoEvaluationResult(
   double ActualRpoMinutes,
   double ActualRtoMinutes,
   double TargetRpoMinutes,
   double TargetRtoMinutes,
   bool IsRpoCompliant,
   bool IsRtoCompliant,
   string SummaryAr);

public sealed record PostSnapshotRevocationCheck(
   string EntityType,
   string EntityId,
   bool RevokedAfterSnapshot,
   bool IsActiveInRestoredState);

/// <summary>
/// Debit, credit and cash totals are long, so amounts are whole counts with no fraction.
/// </summary>
public sealed record TenantRestoreReconciliationResult(
   Guid TenantId,
   bool IsLedgerBalanced,
   long TotalDebitMinor,
   long TotalCreditMinor,
   bool IsCashMatched,
   long ReportedCashMinor,
   long RecordedShiftCashMinor,
   bool IsCustodyConsistent,
   int CustodyDevicesCount,
   int ActiveRepairOrdersCount,
   bool AllRevocationsPreserved,
   IReadOnlyList<string> RevocationWarnings,
   string Status,
   string SummaryAr);

/// <summary>
/// IsValid is passed in, not derived from the Errors list.
/// </summary>
public sealed record EnvironmentValidationResult(
   bool IsValid,
   IReadOnlyList<string> Errors,
   IReadOnlyList<string> Warnings,
   string MessageAr);
