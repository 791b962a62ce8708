// TEMPORARY skeleton so the project compiles while the real class is written; deleted by its issue.
using Dratelin.Contracts.Desktop;
using Dratelin.Desktop.Runtime.Lease;
namespace Dratelin.Desktop.Runtime.Storage;
public sealed class LocalOperationStore : IDisposable
{
    public LocalOperationStore(string databaseFilePath, ReadOnlySpan<byte> sqlCipherKey) => throw new NotImplementedException();
    public Task InitializeAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<DesktopReceivePaymentResultContract> ExecuteRepairPaymentAsync(DesktopReceivePaymentRequestContract request, LocalLeaseRecord lease, Guid userId, DateTimeOffset trustedUtcNow, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<DesktopCreateSaleResultContract> ExecuteSaleAsync(DesktopCreateSaleRequestContract request, LocalLeaseRecord lease, Guid userId, DateTimeOffset trustedUtcNow, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<LocalSyncReceiptContract>> ListLocalReceiptsAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<DesktopLocalOperationContract>> ListLocalQueueAsync(Guid branchId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task SaveReceiptAndAcknowledgeQueueItemAsync(Guid operationId, string outcomeStatus, string? resultRef, string snapshotJson, string messageAr, Guid? conflictId = null, CancellationToken ct = default) => throw new NotImplementedException();
    public void Dispose() { }
}
