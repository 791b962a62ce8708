/*
 * Immutable read-side record joining ticket fields with the center display name, status and
 * creator name.
 */
namespace Dratelin.Contracts.Platform;

/// <summary>
/// Status and RequestedScope are plain strings, so record equality compares them ordinally, case
/// included.
/// </summary>
public sealed record SupportTicketSummaryDto(
    Guid Id,
    Guid TenantId,
    string CenterDisplayName,
    Guid? BranchId,
    string TicketNumber,
    string TitleAr,
    string DescriptionAr,
    string RequestedScope,
    string Status,
    string CreatedByName,
    DateTimeOffset CreatedAtUtc);
