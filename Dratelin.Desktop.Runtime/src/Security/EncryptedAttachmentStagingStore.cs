/*
 * Encrypts sanitized WebP attachments into files under one staging directory, one file per
 * attachment id, using AES-GCM with a 32-byte key. Each file is an envelope of magic, version
 * byte, nonce, tag and ciphertext. The attachment and order ids are bound in as associated data,
 * so reading with a different order id fails authentication. Staging and reading both require a
 * RIFF WebP whose chunks exactly fill the buffer and include no metadata chunks. The constructor
 * copies the key and Dispose zeroes that copy. After Dispose, staging and reading throw, but path
 * lookup and wiping still work.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Desktop.Runtime.Security;

public sealed record StagedEncryptedAttachmentMetadata(
    Guid AttachmentId,
    Guid OrderId,
    string EncryptedFilePath,
    int PlaintextByteLength,
    int EncryptedFileByteLength,
    string PlaintextSha256Hex,
    DateTimeOffset StagedAtUtc);

/// <summary>
/// AES-256-GCM staging for sanitized WebP attachments (blocking IO + key wipe).
/// </summary>
public sealed class EncryptedAttachmentStagingStore : IDisposable
{
    private const byte EnvelopeVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int HeaderSize = 4 + 1 + NonceSize + TagSize; // magic(4) + ver(1) + nonce + tag
    public const int MaxAttachmentBytes = 8 * 1024 * 1024;

    private static readonly byte[] EnvelopeMagic = "RCSA"u8.ToArray();

    private readonly string _stagingDirectory;
    private readonly byte[] _aes256Key;
    private bool _disposed;

    /// <param name="aes256Key">Exactly 32 bytes (AES-256). Owned copy is zeroed on <see cref="Dispose"/>.</param>
    public EncryptedAttachmentStagingStore(string stagingDirectory, ReadOnlySpan<byte> aes256Key)
    {
        if (string.IsNullOrWhiteSpace(stagingDirectory))
        {
            throw new ArgumentException("Staging directory is required.", nameof(stagingDirectory));
        }

        // Any length other than 32 is rejected before the key is copied or the directory is
        // created.
        if (aes256Key.Length != 32)
        {
            throw new ArgumentException("AES-256-GCM key must be exactly 32 bytes.", nameof(aes256Key));
        }

        _stagingDirectory = Path.GetFullPath(stagingDirectory);
        // Owning a copy keeps the key independent of the caller's buffer and lets Dispose wipe it.
        _aes256Key = aes256Key.ToArray();
        Directory.CreateDirectory(_stagingDirectory);
    }

    public StagedEncryptedAttachmentMetadata StageWebpAttachment(Guid attachmentId, Guid orderId, ReadOnlySpan<byte> webpPlaintextBytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (attachmentId == Guid.Empty)
        {
            throw new ArgumentException("AttachmentId must be non-empty.", nameof(attachmentId));
        }

        if (orderId == Guid.Empty)
        {
            throw new ArgumentException("OrderId must be non-empty.", nameof(orderId));
        }

        ValidateCleanRiffWebp(webpPlaintextBytes);

        var encryptedPath = GetEncryptedFilePath(attachmentId);
        // Existing files are never replaced. The Move below also passes overwrite: false, so a
        // file created after this check still makes staging throw.
        if (File.Exists(encryptedPath))
        {
            throw new IOException($"Staged attachment '{attachmentId:D}' already exists and cannot be overwritten.");
        }

        Span<byte> nonce = stackalloc byte[NonceSize];
        // A fresh random nonce is generated for each staging call because every file is encrypted
        // under the same key.
        RandomNumberGenerator.Fill(nonce);

        var cipherText = new byte[webpPlaintextBytes.Length];
        Span<byte> tag = stackalloc byte[TagSize];
        var associatedData = BuildAssociatedData(attachmentId, orderId);

        using (var aesGcm = new AesGcm(_aes256Key, TagSize))
        {
            aesGcm.Encrypt(nonce, webpPlaintextBytes, cipherText, tag, associatedData);
        }

        // The header is 33 bytes, so a 1000-byte plaintext yields a 1033-byte envelope.
        var envelope = new byte[HeaderSize + cipherText.Length];
        EnvelopeMagic.CopyTo(envelope.AsSpan(0, 4));
        envelope[4] = EnvelopeVersion;
        nonce.CopyTo(envelope.AsSpan(5, NonceSize));
        tag.CopyTo(envelope.AsSpan(5 + NonceSize, TagSize));
        cipherText.CopyTo(envelope.AsSpan(HeaderSize));

        // The full envelope is written to a temporary name first, so a file under the final .enc
        // name is never partly written.
        var tempPath = encryptedPath + ".tmp";
        File.WriteAllBytes(tempPath, envelope);
        File.Move(tempPath, encryptedPath, overwrite: false);

        // The hash covers the plaintext, not the envelope, so callers can compare it with what a
        // later read returns.
        var hashHex = Convert.ToHexString(SHA256.HashData(webpPlaintextBytes));
        return new StagedEncryptedAttachmentMetadata(
            attachmentId,
            orderId,
            encryptedPath,
            webpPlaintextBytes.Length,
            envelope.Length,
            hashHex,
            DateTimeOffset.UtcNow);
    }

    public byte[] ReadAndDecryptWebpAttachment(Guid attachmentId, Guid orderId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var encryptedPath = GetEncryptedFilePath(attachmentId);
        if (!File.Exists(encryptedPath))
        {
            throw new FileNotFoundException("Staged encrypted attachment was not found.", encryptedPath);
        }

        var envelope = File.ReadAllBytes(encryptedPath);
        // Requiring more than the header length also rejects an envelope with empty ciphertext.
        if (envelope.Length <= HeaderSize ||
            !envelope.AsSpan(0, 4).SequenceEqual(EnvelopeMagic) ||
            envelope[4] != EnvelopeVersion)
        {
            throw new CryptographicException("Invalid encrypted attachment envelope header.");
        }

        var nonce = envelope.AsSpan(5, NonceSize);
        var tag = envelope.AsSpan(5 + NonceSize, TagSize);
        var cipherText = envelope.AsSpan(HeaderSize);
        var plainText = new byte[cipherText.Length];
        var associatedData = BuildAssociatedData(attachmentId, orderId);

        using (var aesGcm = new AesGcm(_aes256Key, TagSize))
        {
            // Decrypt throws a CryptographicException when the tag, the ciphertext or either id
            // does not match, so no plaintext is returned in that case.
            aesGcm.Decrypt(nonce, cipherText, tag, plainText, associatedData);
        }

        // Decrypted bytes are checked again against the same WebP rules used when staging.
        ValidateCleanRiffWebp(plainText);
        return plainText;
    }

    public void WipeAllStagedAttachments()
    {
        if (!Directory.Exists(_stagingDirectory))
        {
            return;
        }

        // Only top-level files ending in .enc are deleted; subdirectories and other files stay.
        foreach (var file in Directory.GetFiles(_stagingDirectory, "*.enc", SearchOption.TopDirectoryOnly))
        {
            File.Delete(file);
        }
    }

    public string GetEncryptedFilePath(Guid attachmentId)
    {
        // The "N" format gives 32 hex digits with no hyphens, so the file name contains no
        // separators.
        var fileName = $"{attachmentId:N}.webp.enc";
        var combined = Path.GetFullPath(Path.Combine(_stagingDirectory, fileName));
        // Appending a separator keeps a sibling such as C:\stage2 from passing the prefix test for
        // root C:\stage.
        var root = _stagingDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? _stagingDirectory
            : _stagingDirectory + Path.DirectorySeparatorChar;

        if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Resolved attachment path escapes staging root.");
        }

        return combined;
    }

    private static byte[] BuildAssociatedData(Guid attachmentId, Guid orderId)
        => Encoding.UTF8.GetBytes($"dratelin-att-v1|{attachmentId:D}|{orderId:D}");

    /// <summary>
    /// Walks every chunk from offset 12 and rejects metadata chunks, truncated chunks and sizes
    /// outside 16 bytes to MaxAttachmentBytes.
    /// </summary>
    private static void ValidateCleanRiffWebp(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 16 || bytes.Length > MaxAttachmentBytes)
        {
            throw new InvalidDataException("Attachment bytes must be a valid WebP image within allowed size limits.");
        }

        if (!bytes.Slice(0, 4).SequenceEqual("RIFF"u8) || !bytes.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            throw new InvalidDataException("Only RIFF WEBP images are permitted in local attachment staging.");
        }

        var offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            var chunkId = bytes.Slice(offset, 4);
            if (chunkId.SequenceEqual("EXIF"u8) ||
                chunkId.SequenceEqual("ICCP"u8) ||
                chunkId.SequenceEqual("XMP "u8) ||
                chunkId.SequenceEqual("XMP\0"u8) ||
                chunkId.SequenceEqual("exif"u8) ||
                chunkId.SequenceEqual("iccp"u8) ||
                chunkId.SequenceEqual("xmp "u8) ||
                chunkId.SequenceEqual("xmp\0"u8))
            {
                throw new InvalidDataException("WebP attachment contains forbidden metadata chunks (EXIF/ICCP/XMP).");
            }

            var chunkSize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset + 4, 4));
            // The size includes the 8-byte chunk header and even padding, so a declared size of 7
            // advances 16 bytes.
            var paddedSize = 8L + chunkSize + (chunkSize % 2u);
            if (paddedSize <= 8 && chunkSize > 0)
            {
                throw new InvalidDataException("WebP container contains an invalid chunk length.");
            }

            if (offset + paddedSize > bytes.Length)
            {
                throw new InvalidDataException("WebP container contains a truncated RIFF chunk.");
            }

            // The cast cannot overflow because offset plus paddedSize has just been bounded by a
            // length of at most 8 MiB.
            offset += (int)paddedSize;
        }

        // One to seven leftover bytes, too few for a chunk header, end the loop and are rejected
        // here.
        if (offset != bytes.Length)
        {
            throw new InvalidDataException("WebP container contains trailing unparsed bytes.");
        }
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing, and the key is zeroed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CryptographicOperations.ZeroMemory(_aes256Key);
    }
}
