/*
 * Keeps a hash-linked, HMAC-signed record of the station's last known trustworthy time and uses it
 * to judge each new clock reading. CreateGenesis produces the first state, with sequence 1 and the
 * marker "GENESIS" as its previous hash. AdvanceAndEvaluate first verifies the state it is given.
 * It then compares the device clock with a verified server time when one is supplied, or otherwise
 * with the previously stored time and the monotonic counter. It returns Trusted with a new signed
 * state, or a rollback or tamper status with no next state. Each new state stores its
 * predecessor's EntryHash as PreviousEntryHash. BuildCanonicalPayload defines the exact text that
 * is hashed, so changing its layout invalidates every stored state.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Rules;

/// <summary>
/// Pure static evaluator for station trusted time chain integrity and rollback detection.
/// Performs cryptographic validation and offset drift analysis without dependency on DateTime.UtcNow.
/// </summary>
public static class TrustedTimeEvaluator
{
    /// <summary>
    /// Genesis state identifier used when establishing the initial time chain.
    /// </summary>
    public const string GenesisPreviousHash = "GENESIS";

    /// <summary>
    /// Default allowed clock skew tolerance of 2 minutes.
    /// </summary>
    public static readonly TimeSpan DefaultAllowedClockSkew = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Creates a initial trusted time state anchored to the provided UTC timestamps.
    /// </summary>
    /// <param name="hmacKey">HMAC key for signature (must be at least 32 bytes).</param>
    /// <param name="bootSessionId">Unique boot session identifier.</param>
    /// <param name="trustedServerUtc">Trusted server UTC timestamp.</param>
    /// <param name="observedSystemUtc">Observed system UTC timestamp.</param>
    /// <param name="monotonicElapsedTicks">Monotonic elapsed ticks at boot.</param>
    /// <param name="displayTimeZoneId">Display timezone ID.</param>
    /// <returns>Signed genesis trusted time state.</returns>
    public static TrustedTimeState CreateGenesis(
        ReadOnlySpan<byte> hmacKey,
        Guid bootSessionId,
        DateTimeOffset trustedServerUtc,
        DateTimeOffset observedSystemUtc,
        long monotonicElapsedTicks,
        string displayTimeZoneId = "Africa/Cairo")
    {
        // A key shorter than 32 bytes throws here, before any state is built.
        ValidateHmacKey(hmacKey);
        ArgumentOutOfRangeException.ThrowIfNegative(monotonicElapsedTicks);

        var normalizedServerUtc = trustedServerUtc.ToUniversalTime();
        var normalizedObservedUtc = observedSystemUtc.ToUniversalTime();
        // The stored observed time is never earlier than the server time. For example, server
        // 10:00 with device 09:58 stores 10:00.
        var effectiveObserved = normalizedObservedUtc > normalizedServerUtc ? normalizedObservedUtc : normalizedServerUtc;
        // A blank time zone ID is replaced by the default rather than rejected.
        var normalizedTimeZone = string.IsNullOrWhiteSpace(displayTimeZoneId)
            ? "Africa/Cairo"
            : displayTimeZoneId.Trim();

        return BuildSignedState(
            hmacKey,
            sequenceNumber: 1,
            bootSessionId: bootSessionId,
            lastTrustedServerUtc: normalizedServerUtc,
            lastObservedSystemUtc: effectiveObserved,
            lastMonotonicElapsedTicks: monotonicElapsedTicks,
            displayTimeZoneId: normalizedTimeZone,
            previousEntryHash: GenesisPreviousHash);
    }

    /// <summary>
    /// Verifies cryptographic integrity of persisted trusted time state.
    /// </summary>
    /// <param name="state">State to verify.</param>
    /// <param name="hmacKey">HMAC key used for signing.</param>
    /// <param name="expectedPreviousHash">Optional expected previous hash for chain link verification.</param>
    /// <returns>True if valid; otherwise false.</returns>
    public static bool VerifyIntegrity(
        TrustedTimeState state,
        ReadOnlySpan<byte> hmacKey,
        string? expectedPreviousHash = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ValidateHmacKey(hmacKey);

        // These structural checks reject a state before any hashing is done.
        if (state.SequenceNumber <= 0 || state.LastMonotonicElapsedTicks < 0)
        {
            return false;
        }

        // The chain link is compared only when the caller supplies an expected hash; otherwise any
        // PreviousEntryHash is accepted as long as the hashes match.
        if (expectedPreviousHash is not null &&
            !string.Equals(state.PreviousEntryHash, expectedPreviousHash, StringComparison.Ordinal))
        {
            return false;
        }

        // The hash is recomputed from the state's own fields, so altering any field, including the
        // time zone or previous hash, changes the expected EntryHash.
        var canonical = BuildCanonicalPayload(
            state.SequenceNumber,
            state.BootSessionId,
            state.LastTrustedServerUtc.ToUniversalTime(),
            state.LastObservedSystemUtc.ToUniversalTime(),
            state.LastMonotonicElapsedTicks,
            state.DisplayTimeZoneId,
            state.PreviousEntryHash);

        // Convert.ToHexString emits uppercase hex, and the stored value is uppercased before
        // comparison, so a lowercase stored hash still matches. FixedTimeEquals returns false when
        // the lengths differ.
        var expectedEntryHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));

        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expectedEntryHash),
                Encoding.ASCII.GetBytes(state.EntryHash.ToUpperInvariant())))
        {
            return false;
        }

        // The HMAC is taken over the hex text of the entry hash, not its raw 32 bytes, and it must
        // be reproduced the same way by BuildSignedState.
        var expectedSignature = Convert.ToHexString(
            HMACSHA256.HashData(hmacKey, Encoding.UTF8.GetBytes(expectedEntryHash)));

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expectedSignature),
            Encoding.ASCII.GetBytes(state.HmacSignature.ToUpperInvariant()));
    }

    /// <summary>
    /// Advances the trusted time chain with a new observation and determines if rollback or tampering occurred.
    /// </summary>
    /// <param name="currentState">Current persisted trusted time state.</param>
    /// <param name="observation">New observation from device and optionally server.</param>
    /// <param name="hmacKey">HMAC key for integrity verification.</param>
    /// <param name="allowedClockSkew">Maximum clock skew tolerance before rollback detection.</param>
    /// <returns>Evaluation result indicating trusted time, rollback, or tampering.</returns>
    public static TrustedTimeEvaluationResult AdvanceAndEvaluate(
        TrustedTimeState currentState,
        TrustedTimeObservation observation,
        ReadOnlySpan<byte> hmacKey,
        TimeSpan? allowedClockSkew = null)
    {
        ArgumentNullException.ThrowIfNull(currentState);
        ArgumentNullException.ThrowIfNull(observation);
        ValidateHmacKey(hmacKey);

        // When no skew is given, 2 minutes is used. A zero skew is allowed and makes every
        // comparison exact.
        var skew = allowedClockSkew ?? DefaultAllowedClockSkew;
        if (skew < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(allowedClockSkew),
                "Allowed clock skew cannot be negative.");
        }

        // A state that fails verification yields TamperedChainDetected, with its stored observed
        // time as the effective time and no next state. The calculator turns this into a write
        // lock.
        if (!VerifyIntegrity(currentState, hmacKey))
        {
            return new TrustedTimeEvaluationResult(
                TrustedTimeStatus.TamperedChainDetected,
                currentState.LastObservedSystemUtc.ToUniversalTime(),
                NextState: null,
                DiagnosticReasonAr: "تعذر التحقق من سلامة سجل التوقيت المحلي للمحطة؛ يلزم الاتصال بالخادم " +
                                   "لإعادة المعايرة قبل تسجيل عمليات جديدة.");
        }

        var previousObservedUtc = currentState.LastObservedSystemUtc.ToUniversalTime();
        var previousTrustedUtc = currentState.LastTrustedServerUtc.ToUniversalTime();
        var observedNowUtc = observation.ObservedSystemUtc.ToUniversalTime();
        var timeZone = string.IsNullOrWhiteSpace(observation.DisplayTimeZoneId)
            ? currentState.DisplayTimeZoneId
            : observation.DisplayTimeZoneId.Trim();

        // When a verified server time is present, it alone decides the outcome; the
        // previous-observed and monotonic checks below are skipped.
        if (observation.VerifiedServerUtc is not null)
        {
            var serverUtc = observation.VerifiedServerUtc.Value.ToUniversalTime();

            // For example, with a device clock of 10:00, a skew of 2 min and server time 10:05,
            // 10:02 is earlier than 10:05, so rollback is reported. A server time of 10:01 would
            // pass.
            if (observedNowUtc + skew < serverUtc)
            {
                return new TrustedTimeEvaluationResult(
                    TrustedTimeStatus.ClockRollbackDetected,
                    serverUtc,
                    NextState: null,
                    DiagnosticReasonAr: "ساعة جهاز المحطة متأخرة عن التوقيت المعتمد للخادم؛ يرجى ضبط ساعة النظام للمتابعة.");
            }

            var newEffectiveUtc = observedNowUtc > serverUtc ? observedNowUtc : serverUtc;
            // checked makes a sequence at long.MaxValue throw OverflowException instead of
            // wrapping to a negative value, which VerifyIntegrity would reject.
            var newSequence = checked(currentState.SequenceNumber + 1);

            // The stored server time keeps the later of the new and previous values, so it never
            // moves backward. The boot session and counter are taken from the observation, and a
            // negative counter is stored as 0.
            var refreshedState = BuildSignedState(
                hmacKey,
                newSequence,
                observation.CurrentBootSessionId,
                serverUtc > previousTrustedUtc ? serverUtc : previousTrustedUtc,
                newEffectiveUtc,
                Math.Max(0, observation.CurrentMonotonicElapsedTicks),
                timeZone,
                currentState.EntryHash);

            return new TrustedTimeEvaluationResult(TrustedTimeStatus.Trusted, newEffectiveUtc, refreshedState);
        }

        // Without server time, the device clock may trail the last stored observation only by the
        // skew. For example, previous 10:00 with skew 2 min rejects 09:57 and accepts 09:59.
        if (observedNowUtc + skew < previousObservedUtc)
        {
            return new TrustedTimeEvaluationResult(
                TrustedTimeStatus.ClockRollbackDetected,
                previousObservedUtc,
                NextState: null,
                DiagnosticReasonAr: "تم رصد تراجع في ساعة النظام مقارنة بآخر توقيت مسجل على المحطة؛ " +
                                   "تم إيقاف الكتابة مؤقتاً لحين التحقق عبر الإنترنت مع الاحتفاظ بالطابور المحلي كاملاً.");
        }

        // The effective time never goes below the previously stored observation, even when the
        // device reads slightly earlier within the skew.
        var effectiveUtc = observedNowUtc > previousObservedUtc
            ? observedNowUtc
            : previousObservedUtc;

        // The monotonic counter is compared only within the same boot session and when it has not
        // decreased. After a reboot, or when the counter is lower, this check is skipped.
        if (observation.CurrentBootSessionId == currentState.BootSessionId &&
            observation.CurrentMonotonicElapsedTicks >= currentState.LastMonotonicElapsedTicks)
        {
            // The counter difference is treated as TimeSpan ticks of 100 ns each.
            var elapsedSinceBoot = TimeSpan.FromTicks(
                observation.CurrentMonotonicElapsedTicks - currentState.LastMonotonicElapsedTicks);

            var monotonicDerivedUtc = previousObservedUtc + elapsedSinceBoot;

            // For example, previous 10:00 with 30 min elapsed on the counter derives 10:30. A
            // device reading of 10:20 plus 2 min is 10:22, which is still earlier, so rollback is
            // reported at 10:30.
            if (observedNowUtc + skew < monotonicDerivedUtc)
            {
                return new TrustedTimeEvaluationResult(
                    TrustedTimeStatus.ClockRollbackDetected,
                    monotonicDerivedUtc,
                    NextState: null,
                    DiagnosticReasonAr: "تم رصد تعارض بين العداد الزمني للمحطة وساعة النظام؛ يلزم " +
                                       "الاتصال بالخادم للتحقق من التوقيت دون فقد أي عمليات محفوظة.");
            }

            if (monotonicDerivedUtc > effectiveUtc)
            {
                effectiveUtc = monotonicDerivedUtc;
            }
        }

        // The last server time acts as a floor, so without a server reading the effective time
        // cannot fall below it.
        if (previousTrustedUtc > effectiveUtc)
        {
            effectiveUtc = previousTrustedUtc;
        }

        var nextSequence = checked(currentState.SequenceNumber + 1);
        // With no new server reading, the previous trusted server time is carried forward
        // unchanged.
        var nextState = BuildSignedState(
            hmacKey,
            nextSequence,
            observation.CurrentBootSessionId,
            previousTrustedUtc,
            effectiveUtc,
            Math.Max(0, observation.CurrentMonotonicElapsedTicks),
            timeZone,
            currentState.EntryHash);

        return new TrustedTimeEvaluationResult(TrustedTimeStatus.Trusted, effectiveUtc, nextState);
    }

    /// <summary>
    /// Formats a UTC instant for display in a specific timezone.
    /// </summary>
    /// <param name="utcInstant">UTC instant to format.</param>
    /// <param name="timeZoneId">Timezone ID (e.g., "Africa/Cairo").</param>
    /// <returns>Formatted display timestamp string.</returns>
    public static string FormatForDisplayTimeZone(DateTimeOffset utcInstant, string timeZoneId)
    {
        var normalized = utcInstant.ToUniversalTime();
        if (!string.IsNullOrWhiteSpace(timeZoneId))
        {
            try
            {
                // The ID is trimmed before lookup. The result uses invariant formatting with the
                // numeric offset, for example "+02:00".
                var localTz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
                var localInstant = TimeZoneInfo.ConvertTime(normalized, localTz);
                return localInstant.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
            }
            catch (TimeZoneNotFoundException)
            {
                // Fallback to UTC rendering
            }
        }

        // An unknown or blank zone is rendered in UTC with a literal "UTC" suffix instead of an
        // offset.
        return normalized.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The state is built by hashing the canonical payload with SHA-256 and then signing the hex
    /// hash with HMAC-SHA256. VerifyIntegrity repeats the same two steps to check a stored state.
    /// </summary>
    private static TrustedTimeState BuildSignedState(
        ReadOnlySpan<byte> hmacKey,
        long sequenceNumber,
        Guid bootSessionId,
        DateTimeOffset lastTrustedServerUtc,
        DateTimeOffset lastObservedSystemUtc,
        long lastMonotonicElapsedTicks,
        string displayTimeZoneId,
        string previousEntryHash)
    {
        var canonical = BuildCanonicalPayload(
            sequenceNumber,
            bootSessionId,
            lastTrustedServerUtc,
            lastObservedSystemUtc,
            lastMonotonicElapsedTicks,
            displayTimeZoneId,
            previousEntryHash);

        var entryHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));

        var hmacSignature = Convert.ToHexString(
            HMACSHA256.HashData(hmacKey, Encoding.UTF8.GetBytes(entryHash)));

        return new TrustedTimeState(
            SequenceNumber: sequenceNumber,
            BootSessionId: bootSessionId,
            LastTrustedServerUtc: lastTrustedServerUtc,
            LastObservedSystemUtc: lastObservedSystemUtc,
            LastMonotonicElapsedTicks: lastMonotonicElapsedTicks,
            DisplayTimeZoneId: displayTimeZoneId,
            PreviousEntryHash: previousEntryHash,
            EntryHash: entryHash,
            HmacSignature: hmacSignature);
    }

    /// <summary>
    /// Times are written as UtcTicks, so two offsets for the same instant hash the same. Fields are
    /// joined by "|" after a "v1" prefix, and field order is part of the hash.
    /// </summary>
    private static string BuildCanonicalPayload(
        long sequenceNumber,
        Guid bootSessionId,
        DateTimeOffset lastTrustedServerUtc,
        DateTimeOffset lastObservedSystemUtc,
        long lastMonotonicElapsedTicks,
        string displayTimeZoneId,
        string previousEntryHash)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"v1|{sequenceNumber}|{bootSessionId:D}|{lastTrustedServerUtc.UtcTicks}|{lastObservedSystemUtc.UtcTicks}|{lastMonotonicElapsedTicks}|{displayTimeZoneId}|{previousEntryHash}");
    }

    /// <summary>
    /// Only the length is checked; the key's contents are not examined.
    /// </summary>
    private static void ValidateHmacKey(ReadOnlySpan<byte> hmacKey)
    {
        if (hmacKey.Length < 32)
        {
            throw new ArgumentException(
                "HMAC key for TrustedTimeState must be at least 32 bytes.",
                nameof(hmacKey));
        }
    }
}
