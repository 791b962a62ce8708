using System;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Duplicate-suggestion candidate for a customer duplicate search.
/// </summary>
public sealed record DuplicateCustomerCandidateContract(
    Guid CandidateCustomerId,
    Guid HomeBranchId,
    string CustomerCode,
    string DisplayName,
    string? DisplayPhone,
    string SimilarityReasonAr,
    string? SharedPhoneGuidanceAr,
    long Version);
