using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace Dratelin.Rules.Security;

/// <summary>
/// Unkeyed BLAKE2b (RFC 7693) and the Argon2 variable-length hash H' (RFC 9106, section 3.3).
/// .NET ships no BLAKE2b, and Argon2id needs exactly these two functions, so they are kept here
/// rather than pulling a package in for them.
/// </summary>
public static class Blake2bHasher
{
    private const int BlockBytes = 128;
    private const int MaxDigestBytes = 64;
    private const int Rounds = 12;

    private static readonly ulong[] InitializationVector =
    [
        0x6A09E667F3BCC908UL, 0xBB67AE8584CAA73BUL, 0x3C6EF372FE94F82BUL, 0xA54FF53A5F1D36F1UL,
        0x510E527FADE682D1UL, 0x9B05688C2B3E6C1FUL, 0x1F83D9ABFB41BD6BUL, 0x5BE0CD19137E2179UL,
    ];

    // Message word order for each round; rounds 10 and 11 reuse the rows of rounds 0 and 1.
    private static readonly byte[] Sigma =
    [
        0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15,
        14, 10, 4, 8, 9, 15, 13, 6, 1, 12, 0, 2, 11, 7, 5, 3,
        11, 8, 12, 0, 5, 2, 15, 13, 10, 14, 3, 6, 7, 1, 9, 4,
        7, 9, 3, 1, 13, 12, 11, 14, 2, 6, 5, 10, 4, 0, 15, 8,
        9, 0, 5, 7, 2, 4, 10, 15, 14, 1, 11, 12, 6, 8, 3, 13,
        2, 12, 6, 10, 0, 11, 8, 3, 4, 13, 7, 5, 15, 14, 1, 9,
        12, 5, 1, 15, 14, 13, 4, 10, 0, 7, 6, 3, 9, 2, 8, 11,
        13, 11, 7, 14, 12, 1, 3, 9, 5, 0, 15, 4, 8, 6, 2, 10,
        6, 15, 14, 9, 11, 3, 0, 8, 12, 2, 13, 7, 1, 4, 10, 5,
        10, 2, 8, 4, 7, 6, 1, 5, 15, 11, 9, 14, 3, 12, 13, 0,
    ];

    /// <summary>
    /// Hashes <paramref name="input"/> with a digest as long as <paramref name="output"/> (1 to 64
    /// bytes). The digest length is part of the parameter block, so a 32-byte digest is not the
    /// first half of the 64-byte one.
    /// </summary>
    public static void ComputeHash(ReadOnlySpan<byte> input, Span<byte> output)
    {
        HashWithOptionalPrefix(ReadOnlySpan<byte>.Empty, input, output);
    }

    /// <summary>
    /// Argon2's H': fills all of <paramref name="output"/> (any length from 1 byte). Up to 64
    /// bytes it is one BLAKE2b call over LE32(length) || input; longer outputs chain 64-byte
    /// hashes and keep the first 32 bytes of each, as RFC 9106 prescribes for the 1 KiB blocks.
    /// </summary>
    public static void ComputeVariableLengthHash(ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (output.IsEmpty)
        {
            throw new ArgumentException("H' output must be at least one byte long.", nameof(output));
        }

        Span<byte> lengthPrefix = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(lengthPrefix, (uint)output.Length);

        if (output.Length <= MaxDigestBytes)
        {
            HashWithOptionalPrefix(lengthPrefix, input, output);
            return;
        }

        Span<byte> chained = stackalloc byte[MaxDigestBytes];
        Span<byte> next = stackalloc byte[MaxDigestBytes];
        try
        {
            HashWithOptionalPrefix(lengthPrefix, input, chained);
            chained.Slice(0, MaxDigestBytes / 2).CopyTo(output);
            var written = MaxDigestBytes / 2;

            // Each link contributes its first half; the last link is hashed to exactly the bytes
            // still missing (at most 64), so no output byte is truncated from a longer digest.
            while (output.Length - written > MaxDigestBytes)
            {
                ComputeHash(chained, next);
                next.CopyTo(chained);
                chained.Slice(0, MaxDigestBytes / 2).CopyTo(output.Slice(written));
                written += MaxDigestBytes / 2;
            }

            ComputeHash(chained, output.Slice(written));
        }
        finally
        {
            // The chain values are derived from the password, so they are wiped like the inputs.
            CryptographicOperations.ZeroMemory(chained);
            CryptographicOperations.ZeroMemory(next);
        }
    }

    /// <summary>
    /// Hashes prefix || input without copying both into one buffer, so H' can prepend its length
    /// word to password-derived data without leaving another copy of it on the heap.
    /// </summary>
    private static void HashWithOptionalPrefix(ReadOnlySpan<byte> prefix, ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (output.Length is < 1 or > MaxDigestBytes)
        {
            throw new ArgumentException("BLAKE2b digest length must be between 1 and 64 bytes.", nameof(output));
        }

        Span<ulong> state = stackalloc ulong[8];
        Span<byte> block = stackalloc byte[BlockBytes];
        try
        {
            InitializationVector.CopyTo(state);
            // Parameter block word 0: digest length, key length 0, fanout 1, depth 1.
            state[0] ^= 0x01010000UL ^ (ulong)output.Length;

            UInt128 bytesCompressed = 0;
            var blockLength = 0;
            Absorb(prefix, state, block, ref blockLength, ref bytesCompressed);
            Absorb(input, state, block, ref blockLength, ref bytesCompressed);

            // The last (possibly empty) block is zero-padded; the counter holds only real bytes.
            bytesCompressed += (ulong)blockLength;
            block.Slice(blockLength).Clear();
            Compress(state, block, bytesCompressed, isLastBlock: true);

            Span<byte> digest = stackalloc byte[MaxDigestBytes];
            for (var i = 0; i < 8; i++)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(digest.Slice(i * 8, 8), state[i]);
            }

            digest.Slice(0, output.Length).CopyTo(output);
            CryptographicOperations.ZeroMemory(digest);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(state));
            CryptographicOperations.ZeroMemory(block);
        }
    }

    private static void Absorb(ReadOnlySpan<byte> data, Span<ulong> state, Span<byte> block, ref int blockLength, ref UInt128 bytesCompressed)
    {
        while (!data.IsEmpty)
        {
            // A full block is compressed only once more data follows, because the last block must
            // be compressed with the final flag set.
            if (blockLength == BlockBytes)
            {
                bytesCompressed += BlockBytes;
                Compress(state, block, bytesCompressed, isLastBlock: false);
                blockLength = 0;
            }

            var take = Math.Min(BlockBytes - blockLength, data.Length);
            data.Slice(0, take).CopyTo(block.Slice(blockLength));
            blockLength += take;
            data = data.Slice(take);
        }
    }

    private static void Compress(Span<ulong> state, ReadOnlySpan<byte> block, UInt128 bytesCompressed, bool isLastBlock)
    {
        Span<ulong> m = stackalloc ulong[16];
        Span<ulong> v = stackalloc ulong[16];

        for (var i = 0; i < 16; i++)
        {
            m[i] = BinaryPrimitives.ReadUInt64LittleEndian(block.Slice(i * 8, 8));
        }

        state.CopyTo(v);
        InitializationVector.CopyTo(v.Slice(8));
        v[12] ^= (ulong)bytesCompressed;
        v[13] ^= (ulong)(bytesCompressed >> 64);
        if (isLastBlock)
        {
            v[14] = ~v[14];
        }

        for (var round = 0; round < Rounds; round++)
        {
            var s = Sigma.AsSpan((round % 10) * 16, 16);
            Mix(v, 0, 4, 8, 12, m[s[0]], m[s[1]]);
            Mix(v, 1, 5, 9, 13, m[s[2]], m[s[3]]);
            Mix(v, 2, 6, 10, 14, m[s[4]], m[s[5]]);
            Mix(v, 3, 7, 11, 15, m[s[6]], m[s[7]]);
            Mix(v, 0, 5, 10, 15, m[s[8]], m[s[9]]);
            Mix(v, 1, 6, 11, 12, m[s[10]], m[s[11]]);
            Mix(v, 2, 7, 8, 13, m[s[12]], m[s[13]]);
            Mix(v, 3, 4, 9, 14, m[s[14]], m[s[15]]);
        }

        for (var i = 0; i < 8; i++)
        {
            state[i] ^= v[i] ^ v[i + 8];
        }

        CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(m));
        CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(v));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Mix(Span<ulong> v, int a, int b, int c, int d, ulong x, ulong y)
    {
        v[a] = v[a] + v[b] + x;
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 32);
        v[c] = v[c] + v[d];
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 24);
        v[a] = v[a] + v[b] + y;
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 16);
        v[c] = v[c] + v[d];
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 63);
    }
}
