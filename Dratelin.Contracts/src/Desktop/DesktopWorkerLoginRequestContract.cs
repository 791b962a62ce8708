/*
 * Carries only the username for a desktop worker login request.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopWorkerLoginRequestContract(string Username);
