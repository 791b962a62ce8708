using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Dratelin.Rules.Security;

public static partial class Argon2idCryptoEngine
{
    /// <summary>
    /// Argon2id version 0x13 (RFC 9106): fills <paramref name="output"/> with the tag for the given
    /// inputs. The tag length is part of H0, so the same inputs derived to another length give
    /// unrelated bytes, not a prefix of the longer tag.
    /// </summary>
    internal static void DeriveKey(
        ReadOnlySpan<byte> password,
        ReadOnlySpan<byte> salt,
        ReadOnlySpan<byte> secret,
        ReadOnlySpan<byte> associatedData,
        int memoryKiB,
        int iterations,
        int parallelism,
        Span<byte> output)
    {
        // The lower bounds are the RFC 9106 minimums; below them the lane layout (four segments of
        // at least two blocks) would not exist.
        if (output.Length < 4)
        {
            throw new ArgumentException("Argon2id tags must be at least 4 bytes long.", nameof(output));
        }

        if (salt.Length < 8)
        {
            throw new ArgumentException("Argon2id salts must be at least 8 bytes long.", nameof(salt));
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(iterations, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(parallelism, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(parallelism, 0xFFFFFF);
        if (memoryKiB < 8 * parallelism)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryKiB), "Argon2id needs at least 8 KiB of memory per lane.");
        }

        // Memory is rounded down to a multiple of 4 * lanes blocks so every lane splits into four
        // equal segments; H0 still records the requested size, the addressing blocks the rounded one.
        var laneBlocks = memoryKiB / (SyncPoints * parallelism) * SyncPoints;
        var segmentLength = laneBlocks / SyncPoints;
        var totalBlocks = laneBlocks * parallelism;
        if ((long)totalBlocks * BlockUlongCount > Array.MaxLength)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryKiB), "Argon2id memory exceeds the largest array this runtime can allocate.");
        }

        Span<byte> h0 = stackalloc byte[64];
        var memory = new ulong[totalBlocks * BlockUlongCount];
        try
        {
            ComputeInitialHashH0(password, salt, secret, associatedData, memoryKiB, iterations, parallelism, output.Length, h0);
            InitializeFirstTwoBlocksPerLane(h0, parallelism, laneBlocks, memory);

            for (var pass = 0; pass < iterations; pass++)
            {
                for (var slice = 0; slice < SyncPoints; slice++)
                {
                    // Within one slice a lane only references finished segments of other lanes, so
                    // the lanes can be filled concurrently; the slices themselves are barriers.
                    if (parallelism == 1)
                    {
                        FillSegment(memory, pass, 0, slice, parallelism, laneBlocks, segmentLength, totalBlocks, iterations);
                    }
                    else
                    {
                        var currentPass = pass;
                        var currentSlice = slice;
                        Parallel.For(0, parallelism, lane =>
                            FillSegment(memory, currentPass, lane, currentSlice, parallelism, laneBlocks, segmentLength, totalBlocks, iterations));
                    }
                }
            }

            // The final block is the XOR of every lane's last block, stretched to the tag length
            // by H'.
            var finalBlock = new ulong[BlockUlongCount];
            var finalBlockBytes = MemoryMarshal.AsBytes(finalBlock.AsSpan());
            try
            {
                for (var lane = 0; lane < parallelism; lane++)
                {
                    var lastBlockOffset = (lane * laneBlocks + laneBlocks - 1) * BlockUlongCount;
                    for (var i = 0; i < BlockUlongCount; i++)
                    {
                        finalBlock[i] ^= memory[lastBlockOffset + i];
                    }
                }

                if (!BitConverter.IsLittleEndian)
                {
                    for (var i = 0; i < BlockUlongCount; i++)
                    {
                        finalBlock[i] = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(finalBlock[i]);
                    }
                }

                Blake2bHasher.ComputeVariableLengthHash(finalBlockBytes, output);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(finalBlockBytes);
            }
        }
        finally
        {
            // The filled memory is password-derived; it is wiped before the array goes back to the
            // garbage collector.
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(memory.AsSpan()));
            CryptographicOperations.ZeroMemory(h0);
        }
    }
}
