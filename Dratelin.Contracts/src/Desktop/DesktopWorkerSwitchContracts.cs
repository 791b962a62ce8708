/*
 * Defines a worker switch request by target username and its result, which includes the resulting
 * active session.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopWorkerSwitchRequestContract(string TargetUsername);

public sealed record DesktopWorkerSwitchResultContract(
    bool Succeeded,
    string MessageAr,
    DesktopWorkerSessionContract ActiveSession,
    int PreservedQueueCount);
