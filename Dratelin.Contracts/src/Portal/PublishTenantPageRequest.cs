/*
 * Immutable request carrying only a slug for publishing a tenant page.
 */
namespace Dratelin.Contracts.Portal;

public sealed record PublishTenantPageRequest(string Slug);
