/*
 * Hashes and checks secrets with Argon2id, storing the salt, cost settings and tag together in a
 * single dollar-separated string. HashSecret draws a random salt, derives a tag through DeriveKey
 * and formats the result, while TryVerifyFormattedHash parses that string back, checks the
 * settings against fixed limits, derives a tag of the stored length and compares the two in
 * constant time. The private helpers make up the Argon2 core: the 64-byte H0 digest of all inputs,
 * the first two blocks of each lane, the segment filling that picks reference blocks, and the
 * BlaMka-based compression of 1024-byte blocks held as 128 ulongs in one flat array per lane row.
 * Password bytes, derived tags and intermediate buffers are zeroed once they are no longer needed.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Rules.Security;

public static partial class Argon2idCryptoEngine
{
    /// <summary>
    /// Marks the only accepted format, e.g. "v2$argon2id$m=65536,t=3,p=2$&lt;salt
    /// base64&gt;$&lt;tag base64&gt;"; split on '$' it yields exactly the five parts checked on
    /// verification.
    /// </summary>
    public const string CurrentFormatPrefix = "v2$argon2id$";
    /// <summary>
    /// 65536 KiB is 64 MiB; stored hashes with less memory, fewer iterations or a different
    /// parallelism are flagged for upgrade after a successful match.
    /// </summary>
    public const int DefaultMemoryKiB = 65536;
    public const int DefaultIterations = 3;
    public const int DefaultParallelism = 2;
    public const int DefaultSaltBytes = 16;
    public const int DefaultTagBytes = 32;
    
    /// <summary>
    /// Each pass over a lane is cut into this many slices (segments), and lanes only see each
    /// other's blocks at slice boundaries.
    /// </summary>
    private const int SyncPoints = 4;
    /// <summary>
    /// An Argon2 block is 1024 bytes, handled as 128 little-endian ulongs.
    /// </summary>
    private const int BlockUlongCount = 128;
    private const int BlockByteCount = BlockUlongCount * 8;
    private const uint Argon2Version13 = 0x13;
    private const uint Argon2idType = 2;

    public static string HashSecret(string rawSecret, int memoryKiB = DefaultMemoryKiB, int iterations = DefaultIterations, int parallelism = DefaultParallelism)
    {
        ArgumentNullException.ThrowIfNull(rawSecret);
        
        // The salt lives on the stack and is filled from the cryptographic random generator, so
        // each call yields a different string even for the same secret.
        Span<byte> salt = stackalloc byte[DefaultSaltBytes];
        RandomNumberGenerator.Fill(salt);

        Span<byte> hashKey = stackalloc byte[DefaultTagBytes];
        var passwordBytes = Encoding.UTF8.GetBytes(rawSecret);
        try
        {
            // No secret key or associated data is used, and hashKey is passed as the output span,
            // so the tag is DefaultTagBytes long.
            DeriveKey(passwordBytes, salt, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, memoryKiB, iterations, parallelism, hashKey);
            
            var saltB64 = Convert.ToBase64String(salt);
            var hashB64 = Convert.ToBase64String(hashKey);
            
            return string.Create(CultureInfo.InvariantCulture, $"{CurrentFormatPrefix}m={memoryKiB},t={iterations},p={parallelism}${saltB64}${hashB64}");
        }
        finally
        {
            // The byte copies are wiped, but the returned Base64 text still holds the tag.
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(hashKey);
        }
    }

    public static bool TryVerifyFormattedHash(string rawSecret, string formattedHash, out bool parametersNeedUpgrade)
    {
        parametersNeedUpgrade = false;
        // An empty secret, a blank hash or a hash with another prefix fails before any parsing or
        // derivation.
        if (string.IsNullOrEmpty(rawSecret) || string.IsNullOrWhiteSpace(formattedHash) || !formattedHash.StartsWith(CurrentFormatPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var parts = formattedHash.Split('$');
        if (parts.Length != 5 || !string.Equals(parts[0], "v2", StringComparison.Ordinal) || !string.Equals(parts[1], "argon2id", StringComparison.Ordinal))
        {
            return false;
        }

        if (!TryParseParameters(parts[2], out var memoryKiB, out var iterations, out var parallelism))
        {
            return false;
        }

        byte[] salt;
        byte[] expectedHash;
        try
        {
            salt = Convert.FromBase64String(parts[3]);
            expectedHash = Convert.FromBase64String(parts[4]);
        }
        catch (FormatException)
        {
            return false;
        }

        // The salt must be at least 8 bytes and the tag between 16 and 128 bytes; the tag length
        // is not fixed, because computedHash below is sized to match whatever was stored.
        if (salt.Length < 8 || expectedHash.Length < DefaultSaltBytes || expectedHash.Length > 128)
        {
            return false;
        }

        var passwordBytes = Encoding.UTF8.GetBytes(rawSecret);
        var computedHash = new byte[expectedHash.Length];
        try
        {
            DeriveKey(passwordBytes, salt, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, memoryKiB, iterations, parallelism, computedHash);
            
            // Both arrays have the same length by construction, so FixedTimeEquals compares every
            // byte without leaking where a mismatch starts.
            var matches = CryptographicOperations.FixedTimeEquals(computedHash, expectedHash);
            if (matches)
            {
                // Checked only on a match, e.g. a stored m=32768 or p=4 gives true, so callers can
                // rehash with the current defaults.
                parametersNeedUpgrade = memoryKiB < DefaultMemoryKiB || iterations < DefaultIterations || parallelism != DefaultParallelism;
            }
            return matches;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(computedHash);
        }
    }

    private static bool TryParseParameters(string rawParams, out int m, out int t, out int p)
    {
        m = 0;
        t = 0;
        p = 0;
        // Keys may appear in any order, and empty pieces such as in "m=8,,t=1" are skipped; a
        // repeated key keeps its last value, and a missing key stays 0 and fails the range check.
        var components = rawParams.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var component in components)
        {
            var kv = component.Split('=');
            // NumberStyles.None accepts digits only, so signs, spaces and decimal points make the
            // parse fail.
            if (kv.Length != 2 || !int.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out var val))
            {
                return false;
            }

            switch (kv[0])
            {
                case "m": m = val; break;
                case "t": t = val; break;
                case "p": p = val; break;
                default: return false;
            }
        }
        // Accepted ranges: m from 8 to 524288 KiB, t from 1 to 32, p from 1 to 16, and at least 8
        // KiB per lane, e.g. m=8 with p=2 fails because 8 < 16.
        return m >= 8 && m <= 524288 && t >= 1 && t <= DefaultTagBytes && p >= 1 && p <= DefaultSaltBytes && m >= 8 * p;
    }

    private static void ComputeInitialHashH0(
        ReadOnlySpan<byte> password,
        ReadOnlySpan<byte> salt,
        ReadOnlySpan<byte> secret,
        ReadOnlySpan<byte> associatedData,
        int memoryKiB,
        int iterations,
        int parallelism,
        int tagLength,
        Span<byte> h0Out)
    {
        // Size is six 4-byte parameters, four 4-byte length prefixes and the raw inputs; an 8-byte
        // password with a 16-byte salt and empty secret and data needs 24 + 16 + 24 = 64 bytes.
        byte[] buffer = new byte[6 * sizeof(uint) + 4 * sizeof(uint) + password.Length + salt.Length + secret.Length + associatedData.Length];
        try
        {
            var span = buffer.AsSpan();
            var offset = 0;
            // Field order and little-endian encoding are part of the H0 input, so any change
            // alters every derived tag.
            WriteUInt32(span, ref offset, (uint)parallelism);
            WriteUInt32(span, ref offset, (uint)tagLength);
            WriteUInt32(span, ref offset, (uint)memoryKiB);
            WriteUInt32(span, ref offset, (uint)iterations);
            WriteUInt32(span, ref offset, Argon2Version13);
            WriteUInt32(span, ref offset, Argon2idType);
            WriteLengthPrefixed(span, ref offset, password);
            WriteLengthPrefixed(span, ref offset, salt);
            WriteLengthPrefixed(span, ref offset, secret);
            WriteLengthPrefixed(span, ref offset, associatedData);
            Blake2bHasher.ComputeHash(span, h0Out);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    private static void InitializeFirstTwoBlocksPerLane(ReadOnlySpan<byte> h0, int parallelism, int laneBlocks, ulong[] memory)
    {
        // Seed is H0 in bytes 0 to 63 followed by the block index and lane number as two
        // little-endian uint32 values.
        Span<byte> seedInput = stackalloc byte[72];
        Span<byte> initialBlockBytes = stackalloc byte[BlockByteCount];

        h0.CopyTo(seedInput.Slice(0, 64));

        for (var lane = 0; lane < parallelism; lane++)
        {
            for (uint block = 0; block < 2; block++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(seedInput.Slice(64, 4), block);
                BinaryPrimitives.WriteUInt32LittleEndian(seedInput.Slice(68, 4), (uint)lane);
                Blake2bHasher.ComputeVariableLengthHash(seedInput, initialBlockBytes);

                // Blocks 0 and 1 of each lane sit at the start of that lane's row in the flat
                // array, with laneBlocks blocks per row.
                var offset = (lane * laneBlocks + (int)block) * BlockUlongCount;
                for (var i = 0; i < BlockUlongCount; i++)
                {
                    memory[offset + i] = BinaryPrimitives.ReadUInt64LittleEndian(initialBlockBytes.Slice(i * 8, 8));
                }
            }
        }
        CryptographicOperations.ZeroMemory(seedInput);
        CryptographicOperations.ZeroMemory(initialBlockBytes);
    }

    private static void FillSegment(ulong[] memory, int pass, int lane, int slice, int parallelism, int laneBlocks, int segmentLength, int totalBlocks, int iterations)
    {
        // Argon2id switches addressing mode: the first two slices of pass 0 take reference
        // positions from a counter-driven address stream, and all later slices use the first word
        // of the previous block.
        var isDataIndependent = pass == 0 && slice < 2;
        
        Span<ulong> zeroBlock = stackalloc ulong[BlockUlongCount];
        Span<ulong> addressInputBlock = stackalloc ulong[BlockUlongCount];
        Span<ulong> intermediateAddressingBlock = stackalloc ulong[BlockUlongCount];
        Span<ulong> pseudoRandomBlock = stackalloc ulong[BlockUlongCount];

        zeroBlock.Clear();
        addressInputBlock.Clear();

        if (isDataIndependent)
        {
            // Address input block words 0 to 5 hold pass, lane, slice, total blocks, iterations
            // and type; word 6 holds the counter set in the loop below.
            addressInputBlock[0] = (ulong)pass;
            addressInputBlock[1] = (ulong)lane;
            addressInputBlock[2] = (ulong)slice;
            addressInputBlock[3] = (ulong)totalBlocks;
            addressInputBlock[4] = (ulong)iterations;
            addressInputBlock[5] = Argon2idType;
        }

        // Blocks 0 and 1 already exist in the first segment of pass 0, so filling starts at index
        // 2 there.
        int startingIndex = (pass == 0 && slice == 0) ? 2 : 0;
        int currentOffset = slice * segmentLength + startingIndex;
        // On later passes, slice 0 starts at offset 0, so its previous block wraps to the lane's
        // last block.
        int prevOffset = currentOffset == 0 ? laneBlocks - 1 : currentOffset - 1;

        ulong inputBlocksCounter = 0;
        for (var index = startingIndex; index < segmentLength; index++)
        {
            ulong pseudoRandom;
            if (isDataIndependent)
            {
                // One address block yields 128 pseudo-random words; the counter moves to 1 for
                // indexes 0 to 127, to 2 for 128 to 255, and the block is regenerated only when it
                // changes.
                var counterBlock = (ulong)(index / BlockUlongCount) + 1;
                if (counterBlock != inputBlocksCounter)
                {
                    inputBlocksCounter = counterBlock;
                    addressInputBlock[6] = inputBlocksCounter;
                    CompressBlock(zeroBlock, addressInputBlock, intermediateAddressingBlock, false);
                    CompressBlock(zeroBlock, intermediateAddressingBlock, pseudoRandomBlock, false);
                }
                pseudoRandom = pseudoRandomBlock[index % BlockUlongCount];
            }
            else
            {
                var pseudoRandomOffset = (lane * laneBlocks + prevOffset) * BlockUlongCount;
                pseudoRandom = memory[pseudoRandomOffset];
            }

            var indexBits = (uint)pseudoRandom;
            var laneBits = (uint)(pseudoRandom >> 32);
            int chosenLane;
            // During the first slice of pass 0 no other lane has a finished segment, so references
            // stay in the current lane.
            if (pass == 0 && slice == 0)
            {
                chosenLane = lane;
            }
            else
            {
                chosenLane = (int)(laneBits % (uint)parallelism);
            }

            int referenceAreaSize;
            if (pass == 0)
            {
                // Same-lane references may reach any block filled so far except the previous one,
                // while other lanes only offer finished segments, with one block fewer when index
                // is 0.
                if (slice == 0 || chosenLane == lane)
                {
                    referenceAreaSize = slice * segmentLength + index - 1;
                }
                else
                {
                    referenceAreaSize = slice * segmentLength - ((index == 0) ? 1 : 0);
                }
            }
            else
            {
                if (chosenLane == lane)
                {
                    referenceAreaSize = laneBlocks - segmentLength + index - 1;
                }
                else
                {
                    referenceAreaSize = laneBlocks - segmentLength - ((index == 0) ? 1 : 0);
                }
            }

            // Squaring biases picks toward recent blocks: with indexBits 2^31, x becomes 2^30, and
            // with an area of 100 the result is 99 - 25 = 74.
            ulong x = indexBits;
            x = (x * x) >> 32;
            x = (ulong)referenceAreaSize - 1 - (((ulong)referenceAreaSize * x) >> 32);
            // After pass 0 the window starts at the segment following the current one and wraps
            // around the lane through the modulo below.
            var lanePos = ((pass == 0) ? 0 : (slice + 1) % SyncPoints * segmentLength) + (int)x;
            var absoluteLanePos = lanePos % laneBlocks;

            var previousBlock = memory.AsSpan((lane * laneBlocks + prevOffset) * BlockUlongCount, BlockUlongCount);
            var referenceBlock = memory.AsSpan((chosenLane * laneBlocks + absoluteLanePos) * BlockUlongCount, BlockUlongCount);
            var destinationBlock = memory.AsSpan((lane * laneBlocks + currentOffset) * BlockUlongCount, BlockUlongCount);

            // Pass 0 writes new blocks, while later passes XOR the result into the existing block
            // content.
            CompressBlock(previousBlock, referenceBlock, destinationBlock, pass > 0);

            prevOffset = currentOffset;
            currentOffset++;
            if (currentOffset == laneBlocks)
            {
                currentOffset = 0;
            }
        }
    }

    /// <summary>
    /// x and y are read in full before destination is written, so destination may be the same block
    /// as either input.
    /// </summary>
    private static void CompressBlock(ReadOnlySpan<ulong> x, ReadOnlySpan<ulong> y, Span<ulong> destination, bool xorDestination)
    {
        Span<ulong> combined = stackalloc ulong[BlockUlongCount];
        Span<ulong> permutedBlock = stackalloc ulong[BlockUlongCount];

        for (var i = 0; i < BlockUlongCount; i++)
        {
            var val = x[i] ^ y[i];
            combined[i] = val;
            permutedBlock[i] = val;
        }

        // First permutes each of the 8 rows of 16 consecutive words, then each of the 8 columns
        // built from word pairs spaced 16 apart.
        for (var i = 0; i < 8; i++)
        {
            var offset = i * 16;
            Permute16(ref permutedBlock[offset], ref permutedBlock[offset + 1], ref permutedBlock[offset + 2], ref permutedBlock[offset + 3],
                      ref permutedBlock[offset + 4], ref permutedBlock[offset + 5], ref permutedBlock[offset + 6], ref permutedBlock[offset + 7],
                      ref permutedBlock[offset + 8], ref permutedBlock[offset + 9], ref permutedBlock[offset + 10], ref permutedBlock[offset + 11],
                      ref permutedBlock[offset + 12], ref permutedBlock[offset + 13], ref permutedBlock[offset + 14], ref permutedBlock[offset + 15]);
        }

        for (var i = 0; i < 8; i++)
        {
            var offset = i * 2;
            Permute16(ref permutedBlock[offset], ref permutedBlock[offset + 1], ref permutedBlock[offset + 16], ref permutedBlock[offset + 17],
                      ref permutedBlock[offset + 32], ref permutedBlock[offset + 33], ref permutedBlock[offset + 48], ref permutedBlock[offset + 49],
                      ref permutedBlock[offset + 64], ref permutedBlock[offset + 65], ref permutedBlock[offset + 80], ref permutedBlock[offset + 81],
                      ref permutedBlock[offset + 96], ref permutedBlock[offset + 97], ref permutedBlock[offset + 112], ref permutedBlock[offset + 113]);
        }

        if (xorDestination)
        {
            for (var i = 0; i < BlockUlongCount; i++)
            {
                // The output is the permuted block XORed with the unpermuted x^y, added onto
                // destination when xorDestination is set.
                destination[i] ^= (permutedBlock[i] ^ combined[i]);
            }
        }
        else
        {
            for (var i = 0; i < BlockUlongCount; i++)
            {
                destination[i] = permutedBlock[i] ^ combined[i];
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Permute16(
        ref ulong v0, ref ulong v1, ref ulong v2, ref ulong v3, ref ulong v4, ref ulong v5, ref ulong v6, ref ulong v7,
        ref ulong v8, ref ulong v9, ref ulong v10, ref ulong v11, ref ulong v12, ref ulong v13, ref ulong v14, ref ulong v15)
    {
        // Four column mixes followed by four diagonal mixes over a 4x4 grid of words, the same
        // round layout as Blake2b.
        Gb(ref v0, ref v4, ref v8, ref v12);
        Gb(ref v1, ref v5, ref v9, ref v13);
        Gb(ref v2, ref v6, ref v10, ref v14);
        Gb(ref v3, ref v7, ref v11, ref v15);
        Gb(ref v0, ref v5, ref v10, ref v15);
        Gb(ref v1, ref v6, ref v11, ref v12);
        Gb(ref v2, ref v7, ref v8, ref v13);
        Gb(ref v3, ref v4, ref v9, ref v14);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Gb(ref ulong a, ref ulong b, ref ulong c, ref ulong d)
    {
        // Multiplies the low 32-bit halves and doubles the product, so the 64-bit addition wraps
        // as ulong arithmetic; rotations of 32, 24, 16 and 63 follow.
        a = a + b + 2UL * (uint)a * (uint)b;
        d = System.Numerics.BitOperations.RotateRight(d ^ a, 32);
        c = c + d + 2UL * (uint)c * (uint)d;
        b = System.Numerics.BitOperations.RotateRight(b ^ c, 24);

        a = a + b + 2UL * (uint)a * (uint)b;
        d = System.Numerics.BitOperations.RotateRight(d ^ a, 16);
        c = c + d + 2UL * (uint)c * (uint)d;
        b = System.Numerics.BitOperations.RotateRight(b ^ c, 63);
    }

    private static void WriteUInt32(Span<byte> destination, ref int offset, uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), value);
        offset += 4;
    }

    private static void WriteLengthPrefixed(Span<byte> destination, ref int offset, ReadOnlySpan<byte> value)
    {
        // Every field carries a 4-byte length, so an empty value writes only a zero length and
        // keeps the fields unambiguous.
        WriteUInt32(destination, ref offset, (uint)value.Length);
        if (value.Length > 0)
        {
            value.CopyTo(destination.Slice(offset, value.Length));
            offset += value.Length;
        }
    }
}
