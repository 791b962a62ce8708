// TEMPORARY skeleton so the project compiles while the real class is written; deleted by its issue.
using Dratelin.Rules;
namespace Dratelin.Desktop.Runtime.Time;
public sealed class TrustedTimeTracker : IDisposable
{
    public TrustedTimeTracker(string databaseFilePath, ReadOnlySpan<byte> sqlCipherKey, ReadOnlySpan<byte> hmacKey) => throw new NotImplementedException();
    public Task InitializeAsync(DateTimeOffset observedUtcNow, CancellationToken ct = default) => throw new NotImplementedException();
    public DateTimeOffset? GetTrustedUtcNow() => throw new NotImplementedException();
    public TrustedTimeRecord? LatestRecord => throw new NotImplementedException();
    public bool IsTimeTrusted => throw new NotImplementedException();
    public bool RollbackDetected => throw new NotImplementedException();
    public string? FailureReason => throw new NotImplementedException();
    public void Dispose() { }
}
