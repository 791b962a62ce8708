/*
 * Immutable record pairing an action string with a reason; neither value is checked here.
 */
namespace Dratelin.Contracts.Platform;

public sealed record CenterLifecycleActionRequest(string Action, string ReasonAr);
