/*
 * Describes whether a worker is logged in, with nullable identity fields and a permission list.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopWorkerSessionContract(
    bool IsLoggedIn,
    Guid? UserId,
    string? DisplayName,
    string? Username,
    string? RoleCode,
    IReadOnlyList<string> Permissions);
