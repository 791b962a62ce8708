// TEMPORARY skeleton so the project compiles while the real class is written; deleted by its issue.
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Rules;
namespace Dratelin.Desktop.Runtime.Lease;
public sealed class StationLeaseManager : IDisposable
{
    public StationLeaseManager(string databaseFilePath, ReadOnlySpan<byte> sqlCipherKey, ReadOnlySpan<byte> leaseIntegrityHmacKey, TrustedTimeTracker timeTracker, string leaseSigningPublicKeyPem) => throw new NotImplementedException();
    public Task InitializeAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public LocalLeaseRecord? ActiveLease => throw new NotImplementedException();
    public LeaseOperationalStatus EvaluateStatus(DateTimeOffset trustedUtcNow) => throw new NotImplementedException();
    public bool TryConsumeCash(long amountMinor, DateTimeOffset trustedUtcNow, out string? errorMessageAr) => throw new NotImplementedException();
    public Task<bool> ApplyLeaseAsync(StationLeaseContract lease, CancellationToken ct) => throw new NotImplementedException();
    public Task<bool> RecordReprintAuditAsync(Guid voucherId, string voucherNumber, Guid requestedByUserId, string reason, DateTimeOffset trustedUtcNow, CancellationToken ct) => throw new NotImplementedException();
    public void Dispose() { }
}
