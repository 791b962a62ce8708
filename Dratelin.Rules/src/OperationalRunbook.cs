/*
 * Immutable record pairing an alert code with severity, lead role, containment and resolution step
 * lists, and escalation text.
 */
namespace Dratelin.Rules;

public sealed record OperationalRunbook(string AlertCode, string TitleAr, string Severity, string LeadRoleAr, IReadOnlyList<string> ContainmentSteps, IReadOnlyList<string> ResolutionSteps, string EscalationPathAr);
