/*
 * Immutable record of a tenant, a branch that may be null, title, description and requested scope.
 */
namespace Dratelin.Contracts.Platform;

public sealed record CreateSupportTicketRequest(
    Guid TenantId,
    Guid? BranchId,
    string TitleAr,
    string DescriptionAr,
    string RequestedScope);
