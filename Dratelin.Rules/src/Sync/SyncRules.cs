using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Rules.Sync;

/// <summary>
/// Core mathematical decision logic and data evaluation rules governing cross-station synchronization loops, hash validations, and query epoch advancements.
/// Internal framework traps and database error handlers are completely abstracted out of this domain.
/// </summary>
public static class SyncRules
{
    /// <summary>
    /// Computes a canonical hash representation for sync payload objects.
    /// </summary>
    public static string ComputeCanonicalPayloadHash(string payloadJson)
    {
        // Always returns the digest computed by PayloadHashCalculator, so
        // ValidateCanonicalPayloadHash compares against that digest's exact text form.
        return PayloadHashCalculator.ComputeCanonicalPayloadDigest(payloadJson);
    }

    /// <summary>
    /// Checks in constant time whether a payload matches the expected canonical payload hash.
    /// </summary>
    public static bool ValidateCanonicalPayloadHash(string payloadJson, string expectedHash)
    {
        // Blank payload or blank expected hash is treated as a mismatch and never reaches hashing.
        if (string.IsNullOrWhiteSpace(payloadJson) || string.IsNullOrWhiteSpace(expectedHash))
        {
            return false;
        }

        var computedBytes = Encoding.ASCII.GetBytes(ComputeCanonicalPayloadHash(payloadJson));
        // The stored hash is trimmed and upper-cased before comparison, so lower-case or padded
        // input still matches an upper-case computed digest.
        var expectedBytes = Encoding.ASCII.GetBytes(expectedHash.Trim().ToUpperInvariant());

        // FixedTimeEquals also returns false on unequal lengths, so the length check only skips
        // the call; timing still leaks length, not content.
        return computedBytes.Length == expectedBytes.Length
            && CryptographicOperations.FixedTimeEquals(computedBytes, expectedBytes);
    }

    /// <summary>
    /// Mutates temporary workspace status outcomes by processing cascades downwards along dependency graphs.
    /// If a foundational parent fails quality lock (NeedsReview / Rejected), child nodes with satisfied parents
    /// (DependencyPending) are recursively forced into a BlockedByParentReview state to prevent processing
    /// them in an orphaned state on the accepting station.
    /// </summary>
    /// <param name="outcomes">In-memory state dictionary mapping Entity IDs to SyncOutcome workspace outcomes.</param>
    /// <param name="dependencyGraph">Directed adjacency dictionary mapping Child IDs to their required Parent IDs.</param>
    public static void ApplyDependencyCascade(
        System.Collections.Generic.Dictionary<Guid, SyncOutcome> outcomes,
        System.Collections.Generic.IReadOnlyDictionary<Guid, System.Collections.Generic.IReadOnlyList<Guid>> dependencyGraph)
    {
        ArgumentNullException.ThrowIfNull(outcomes);
        ArgumentNullException.ThrowIfNull(dependencyGraph);

        // Already-blocked nodes seed the failing set as well, so a cascade from an earlier run
        // keeps blocking their descendants.
        var failingParentIds = outcomes
            .Where(kvp => kvp.Value == SyncOutcome.NeedsReview || kvp.Value == SyncOutcome.Rejected || kvp.Value == SyncOutcome.BlockedByParentReview)
            .Select(kvp => kvp.Key)
            .ToHashSet();

        bool hasChanges;
        // Repeats until a full pass changes nothing, because a child blocked late in one pass may
        // be the parent of a child already visited earlier in that pass. Each pass blocks at least
        // one node or ends, so a cycle cannot loop forever.
        do
        {
            hasChanges = false;
            foreach (var (childId, parents) in dependencyGraph)
            {
                // Children with no outcome entry are skipped and are never added to outcomes.
                if (!outcomes.TryGetValue(childId, out var childOutcome)) continue;
                // Only DependencyPending children are forced; Accepted or other outcomes are left
                // untouched even under a failing parent.
                if (childOutcome != SyncOutcome.DependencyPending) continue;

                if (parents.Any(parentId => failingParentIds.Contains(parentId)))
                {
                    outcomes[childId] = SyncOutcome.BlockedByParentReview;
                    // The newly blocked child becomes a failing parent, carrying the block further
                    // down the graph.
                    failingParentIds.Add(childId);
                    hasChanges = true;
                }
            }
        }
        while (hasChanges);
    }

    /// <summary>
    /// Backward compatibility alias supporting string outcomes (e.g., "DependencyPending", "NeedsReview", "Rejected", "BlockedByParentReview").
    /// </summary>
    public static void ApplyDependencyCascade(
        System.Collections.Generic.Dictionary<Guid, string> outcomes,
        System.Collections.Generic.IReadOnlyDictionary<Guid, System.Collections.Generic.IReadOnlyList<Guid>> dependencyGraph)
    {
        ArgumentNullException.ThrowIfNull(outcomes);
        ArgumentNullException.ThrowIfNull(dependencyGraph);

        // Matching ignores case, so "rejected" counts as failing, but blocked children are always
        // written back as "BlockedByParentReview".
        var failingParentIds = outcomes
            .Where(kvp => string.Equals(kvp.Value, "NeedsReview", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(kvp.Value, "Rejected", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(kvp.Value, "BlockedByParentReview", StringComparison.OrdinalIgnoreCase))
            .Select(kvp => kvp.Key)
            .ToHashSet();

        bool hasChanges;
        do
        {
            hasChanges = false;
            foreach (var (childId, parents) in dependencyGraph)
            {
                if (!outcomes.TryGetValue(childId, out var childOutcome)) continue;
                // Same rule as the enum overload: only a pending child can be blocked, whatever
                // its casing.
                if (!string.Equals(childOutcome, "DependencyPending", StringComparison.OrdinalIgnoreCase)) continue;

                if (parents.Any(parentId => failingParentIds.Contains(parentId)))
                {
                    outcomes[childId] = "BlockedByParentReview";
                    failingParentIds.Add(childId);
                    hasChanges = true;
                }
            }
        }
        while (hasChanges);
    }

    /// <summary>
    /// Advances the station epoch and generates the next epoch token.
    /// </summary>
    public static (int NextEpoch, string NextToken) AdvanceStationEpoch(int stationNumber, int currentEpoch)
    {
        // Station numbers below 1 are clamped to 1 in the token, and an epoch below 1 is treated
        // as 1, so the next epoch is never less than 2. For example station 0 at epoch -5 gives
        // (2, "S1E2"), and station 3 at epoch 7 gives (8, "S3E8").
        var safeStation = Math.Max(1, stationNumber);
        var nextEpoch = Math.Max(1, currentEpoch) + 1;
        return (nextEpoch, $"S{safeStation}E{nextEpoch}");
    }

    /// <summary>
    /// Tolerant framed WebP validation screening engine.
    /// Evaluates chunk tags via ASCII segments to prevent byte alignment overflow errors or false-negatives.
    /// Rejects metadata-containing bundles (EXIF, ICCP, XMP) while permitting minimal ALPH chunks.
    /// </summary>
    public static bool ValidateCleanWebpBytes(ReadOnlySpan<byte> bytes, out string? validationErrorAr)
    {
        // 1. حماية صارمة ضد تجاوز حدود المصفوفة (Protect against array overflow attacks)
        if (bytes.Length < 16)
        {
            validationErrorAr = "الملف المرفوع أصغر من الحد الأدنى للترويسة المعتمدة.";
            return false;
        }

        // 2. تحقق من الترويسة الرسمية RIFF........WEBP
        if (bytes[0] != 0x52 || bytes[1] != 0x49 || bytes[2] != 0x46 || bytes[3] != 0x46)
        {
            validationErrorAr = "تنسيق الملف غير صالح؛ الترويسة لا تطابق معيار RIFF المعتمد.";
            return false;
        }

        if (bytes[8] != 0x57 || bytes[9] != 0x45 || bytes[10] != 0x42 || bytes[11] != 0x50)
        {
            validationErrorAr = "تنسيق الملف غير صالح؛ الترويسة لا تطابق معيار WebP المعتمد.";
            return false;
        }

        // 3. المرور الترابطي الآمن للمقاطع البنيوية (Safe sequential chunk iteration adapting to unknown future tags)
        long offset = 12;
        // Walks RIFF chunks of 8-byte header plus body; a trailing fragment shorter than 8 bytes
        // is ignored rather than rejected.
        while (offset + 8 <= bytes.Length)
        {
            int intOffset = (int)offset;
            // قراءة الاسم الحرفي من البايتات الأربع لتجنب الاعتماد على محاذاة 4 بايتات (Read ASCII tag to avoid strict 4-byte alignment constraints)
            string chunkTag = Encoding.ASCII.GetString(bytes.Slice(intOffset, 4));
            
            // Reads the length in machine byte order, which is little-endian as RIFF requires only
            // on little-endian hosts.
            uint chunkLength = BitConverter.ToUInt32(bytes.Slice(intOffset + 4, 4));
            // RIFF pads odd-length chunk bodies to an even size; long prevents overflow when the
            // length is near uint.MaxValue.
            long paddedLength = chunkLength + (chunkLength % 2 != 0 ? 1 : 0);

            // التحقق من أن حجم المقطع الحالي لا يتجاوز الحدود الفعلية للملف
            if (8 + paddedLength > (bytes.Length - offset))
            {
                validationErrorAr = "تم رفض المرفق؛ بنية مقاطع ملف WebP غير سليمة أو تتجاوز حجم الملف.";
                return false;
            }

            // فحص البيانات الوصفية المحظورة (EXIF, ICCP, XMP)
            var normalizedTag = chunkTag.ToUpperInvariant();
            // Upper-casing means lower-case tags such as "exif" are rejected too; "XMP " keeps its
            // trailing space as a four-byte tag.
            if (normalizedTag == "EXIF" || normalizedTag == "ICCP" || normalizedTag == "XMP ")
            {
                validationErrorAr = $"تم رفض المرفق؛ يحتوي الملف على بيانات وصفية محظورة ({chunkTag.Trim()}) تنتهك سياسة الخصوصية والتطهير.";
                return false;
            }

            offset += 8 + paddedLength;
        }

        validationErrorAr = null;
        return true;
    }
}
