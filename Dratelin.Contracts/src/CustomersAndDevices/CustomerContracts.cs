/*
 * Defines record shapes for customer data: one summary for reading a customer and two requests for
 * creating or updating one, each request tagged with an operation id.
 */
using System;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// The phone here is nullable, with a separate redaction flag, while both requests require a
/// non-null Phone.
/// </summary>
public sealed record CustomerSummaryContract(
    Guid CustomerId,
    Guid HomeBranchId,
    string CustomerCode,
    string DisplayName,
    string? DisplayPhone,
    string? AlternativeContactNote,
    bool IsContactRedacted,
    string? GeneralNotes,
    string Status,
    Guid? MergedIntoCustomerId,
    int DeviceCountInScope,
    long Version,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record CreateCustomerRequest(
    Guid OperationId,
    Guid HomeBranchId,
    string DisplayName,
    string Phone,
    string? AlternativeContactNote = null,
    string? GeneralNotes = null);

/// <summary>
/// Unlike creation, an update also carries ExpectedVersion; omitted notes default to null.
/// </summary>
public sealed record UpdateCustomerRequest(
    Guid OperationId,
    long ExpectedVersion,
    string DisplayName,
    string Phone,
    string? AlternativeContactNote = null,
    string? GeneralNotes = null);
