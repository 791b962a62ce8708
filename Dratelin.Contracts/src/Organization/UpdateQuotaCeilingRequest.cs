/*
 * Holds a new quota ceiling for one resource kind, together with a source plan code.
 */
namespace Dratelin.Contracts.Organization;

public sealed record UpdateQuotaCeilingRequest(
    string ResourceKind,
    long NewMaxAllowed,
    string SourcePlanCode);
