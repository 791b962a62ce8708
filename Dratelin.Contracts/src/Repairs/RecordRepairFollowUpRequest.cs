/*
 * Immutable repair follow-up request; unless set, it records a customer contact attempt and
 * schedules no next follow-up.
 */
namespace Dratelin.Contracts.Repairs;

public sealed record RecordRepairFollowUpRequest(
    long ExpectedVersion,
    string ChannelCode,
    string OutcomeCode,
    string SummaryAr,
    bool RecordCustomerContactAttempt = true,
    DateTimeOffset? NextFollowUpAtUtc = null);
