/*
 * Immutable record carrying one verification run's outcome: runtime and component versions,
 * loaded-document and workspace checks, sample output byte counts, and an overall success flag
 * with failure text.
 */
namespace Dratelin.Contracts.Desktop;

/// <summary>
/// Positional record syntax gives value equality and init-only properties, so every field must be
/// passed to the constructor.
/// </summary>
public sealed record DesktopSpikeVerificationReportContract(
    bool Succeeded,
    string OperatingSystemVersion,
    string DotNetVersion,
    string WebView2RuntimeVersion,
    string SqlCipherJournalMode,
    string LoadedDocumentOrigin,
    string DocumentLang,
    string DocumentDir,
    bool WorkspaceMounted,
    bool FontAwesomeLoaded,
    bool SkipLinkPresent,
    string NormalizedArabicBarcodeSample,
    string SavedVoucherNumber,
    int PendingQueueCountAfterReopen,
    int SamplePdfA4Bytes,
    int SamplePdfA5Bytes,
    int SampleEscPos58Bytes,
    int SampleEscPos80Bytes,
    bool UntrustedBridgeRejected,
    string FailureDetail);
