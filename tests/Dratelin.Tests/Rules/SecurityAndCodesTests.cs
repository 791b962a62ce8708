/*
 * Checks the lease signing and key rules, the verification-code key rule, the Argon2id hasher and
 * its key-derivation driver, and the QR and Code 128 renderers and scanner. Each check round-trips
 * an output, so the checks do not depend on how the output is built. Signatures are also verified
 * directly with the .NET ECDsa API. Images are decoded back to luminance, or passed through the
 * ESC/POS GS v 0 encoder and decoder, and then compared cell by cell with the module grids. Other
 * test classes supply the sample lease payload and the QR scanner.
 */
using System.Security.Cryptography;
using System.Text;
using Dratelin.Rules;
using Dratelin.Rules.Security;
using Xunit;

namespace Dratelin.Tests.Rules;

/// <summary>
/// Tests of the pieces that were placeholders when these were written: the lease ECDSA signature,
/// the Argon2id driver, the grey PNG builder and the Code 128 encoder/scanner.
/// </summary>
public sealed class SecurityAndCodesTests
{
    [Fact]
    public void LeaseSignedWithTheServerKeyVerifiesAndAnyTamperingFails()
    {
        // The server key signs the payload, and the stranger key supplies an unrelated public key
        // for the wrong-key case.
        using var server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = LeaseTimeSyncTests.SampleLeasePayload();
        var publicPem = server.ExportSubjectPublicKeyInfoPem();

        // Signing takes the private key as PKCS#8 PEM, while verification takes only the
        // SubjectPublicKeyInfo PEM.
        var signature = LeaseAndQuotaRules.SignLeasePayload(payload, server.ExportPkcs8PrivateKeyPem());

        Assert.True(LeaseAndQuotaRules.VerifyLeaseSignature(payload, signature, publicPem));
        // An independent check: ECDSA P-256 with SHA-256 over the UTF-8 payload, in either signature encoding.
        var raw = Convert.FromBase64String(signature);
        var data = Encoding.UTF8.GetBytes(payload);
        // Both formats are tried, so this check passes whether the signer emits the 64-byte
        // fixed-field form or a DER sequence.
        Assert.True(server.VerifyData(data, raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            || server.VerifyData(data, raw, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        // Only the decoded copy is altered by flipping the lowest bit of its last byte, so the
        // original base64 signature stays valid for the other two negative cases.
        raw[^1] ^= 0x01;
        // This is a different payload under the unchanged signature, so the check covers tampering
        // with the signed content.
        Assert.False(LeaseAndQuotaRules.VerifyLeaseSignature(LeaseTimeSyncTests.SampleLeasePayload("ReadEligibleOnly"), signature, publicPem));
        Assert.False(LeaseAndQuotaRules.VerifyLeaseSignature(payload, Convert.ToBase64String(raw), publicPem));
        // A correct signature checked against another P-256 key must also be rejected.
        Assert.False(LeaseAndQuotaRules.VerifyLeaseSignature(payload, signature, stranger.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public void VerificationCodeNeedsTheCallersKeyAndTheLegacyKeyStillGivesItsCodes()
    {
        var (snapshotId, tenantId) = (Guid.Parse("11111111-2222-3333-4444-555555555555"), Guid.Parse("66666666-7777-8888-9999-aaaaaaaaaaaa"));

        // Calling without a key argument throws, so there is no silent default key.
        Assert.Throws<ArgumentException>(() => DocumentVerificationCodeRules.ComputeVerificationCode(snapshotId, tenantId, "INV-1", 12550));
        // Supplying the legacy key explicitly must still reproduce this pinned code, so any change
        // to that key or to the code derivation fails here.
        Assert.Equal("0VREBA16NMIIC6ML", DocumentVerificationCodeRules.ComputeVerificationCode(snapshotId, tenantId, "INV-1", 12550, DocumentVerificationCodeRules.GetLegacyDefaultDomainHmacKey()));
    }

    [Theory]
    [InlineData("public", true)]
    [InlineData("pkcs8-private", false)]
    [InlineData("p384-public", false)]
    [InlineData("garbage", false)]
    public void OnlyAnEcdsaP256PublicKeyPemIsAccepted(string kind, bool accepted)
    {
        using var p256 = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // The fallback is a well-formed PEM envelope around base64 that does not hold a key, which
        // tests parsing rather than framing.
        var pem = kind switch
        {
            "public" => p256.ExportSubjectPublicKeyInfoPem(),
            "pkcs8-private" => p256.ExportPkcs8PrivateKeyPem(),
            "p384-public" => p384.ExportSubjectPublicKeyInfoPem(),
            _ => "-----BEGIN PUBLIC KEY-----\nbm90IGEga2V5\n-----END PUBLIC KEY-----",
        };

        var error = Record.Exception(() => StationLeaseEcdsaCrypto.ValidatePublicKeyOnlyPem(pem));

        // Only the P-256 public PEM passes; a private-key PEM and a P-384 public key are both
        // rejected, like garbage.
        Assert.Equal(accepted, error is null);
    }

    [Fact]
    public void Argon2idHashesWithAFreshSaltAndVerifiesOnlyTheSameSecret()
    {
        // Tiny cost parameters keep the test fast.
        var stored = Argon2idCryptoEngine.HashSecret("كلمة-سر", memoryKiB: 64, iterations: 2, parallelism: 2);

        // The 16-byte salt encodes to 22 base64 characters plus "==", and the 32-byte tag encodes
        // to 43 characters plus "=".
        Assert.Matches(@"^v2\$argon2id\$m=64,t=2,p=2\$[A-Za-z0-9+/]{22}==\$[A-Za-z0-9+/]{43}=$", stored);
        // Each call draws a fresh salt, so hashing the same secret twice gives different strings.
        Assert.NotEqual(stored, Argon2idCryptoEngine.HashSecret("كلمة-سر", memoryKiB: 64, iterations: 2, parallelism: 2));
        Assert.True(Argon2idCryptoEngine.TryVerifyFormattedHash("كلمة-سر", stored, out var upgrade));
        // Verification flags this low-cost hash for rehashing; the m=65536, t=3, p=2 hash in a
        // later test is not flagged.
        Assert.True(upgrade);
        // A trailing space makes this a different secret, and a failed check leaves the upgrade
        // flag false.
        Assert.False(Argon2idCryptoEngine.TryVerifyFormattedHash("كلمة-سر ", stored, out upgrade));
        Assert.False(upgrade);
    }

    /// <summary>
    /// Tags computed with the reference libargon2 (argon2id_hash_raw, version 0x13), which the RFC 9106
    /// vector was also checked against; the engine exposes no secret or associated data, so the vector
    /// itself cannot be fed through its public calls.
    /// </summary>
    [Fact]
    public void Argon2idDriverMatchesTheRfc9106TestVector()
    {
        var tag = new byte[32];
        // The four inputs are filled with the byte values 1, 2, 3 and 4 in the lengths 32, 16, 8
        // and 12. The run uses 32 KiB spread over 4 lanes with 3 passes.
        Argon2idCryptoEngine.DeriveKey(
            Enumerable.Repeat((byte)1, 32).ToArray(), Enumerable.Repeat((byte)2, 16).ToArray(),
            Enumerable.Repeat((byte)3, 8).ToArray(), Enumerable.Repeat((byte)4, 12).ToArray(),
            memoryKiB: 32, iterations: 3, parallelism: 4, tag);
        // The tag is written into the caller's 32-byte buffer and compared as lowercase hex.
        Assert.Equal("0d640df58d78766c08c037a34a8b53c9d01ef0452d75b65eb52520e96b01e659", Convert.ToHexStringLower(tag));
    }

    [Fact]
    public void Argon2idMatchesTheReferenceImplementation()
    {
        // This stored string carries its own parameters and salt, so verification must read them
        // back out of the string.
        const string stored = "v2$argon2id$m=65536,t=3,p=2$paWlpaWlpaWlpaWlpaWlpQ==$SxE/0P3lx8LCAw9TnmeNu5c3PatLNj6EseRS0ALSeA4=";

        Assert.True(Argon2idCryptoEngine.TryVerifyFormattedHash("كلمة-سر-المحطة", stored, out var upgrade));
        Assert.False(upgrade);
    }

    [Fact]
    public void QrPngIsTheModuleGridScaledInGreyAndPrintsAsAScannableRaster()
    {
        const string payload = "DRT:V/ABC123"; // 12 bytes: version 1, 21 + 2 × 4 = 29 modules
        // The second argument matches the 4-module margin in the count above.
        var modules = QrCodeMatrixEncoder.EncodeByteModeLevelM(payload, 4);

        var png = QrCodeMatrixEncoder.RenderPng1BitSharp(payload, 3, 4);

        var (width, height, luminance) = MonochromeEscPosCodec.DecodePngLuminance(png);
        // 29 modules × 3 pixels per module = 87.
        Assert.Equal((87, 87), (width, height));
        // Every pixel is pure black or white, with no grey edges.
        Assert.All(luminance, l => Assert.True(l is 0 or 255));
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Each 3×3 pixel block must match its module, with dark (0) meaning set.
                Assert.Equal(modules[y / 3, x / 3], luminance[(y * width) + x] == 0);
            }
        }

        // On a 96-dot head the 87-dot symbol sits 4 dots in; sampling every third dot gives the modules back.
        var printed = MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(MonochromeEscPosCodec.EncodePngToEscPosGsV0(png, 96));
        var sampled = new bool[29, 29];
        for (var y = 0; y < 29; y++)
        {
            for (var x = 0; x < 29; x++)
            {
                // The +1 samples the centre dot of each 3-dot cell, and the 4 is the horizontal
                // offset from (96 − 87) / 2.
                sampled[y, x] = printed[(y * 3) + 1, 4 + (x * 3) + 1];
            }
        }

        // The scanner is told about the 4-module quiet zone.
        Assert.Equal(payload, AttachmentsPrintReadinessTests.ScanQr(sampled, 4));

        var dataUrl = ZeroCostOnboardingRules.RenderQrPngDataUrl(" " + payload + " ", pixelsPerModule: 6);
        Assert.StartsWith("data:image/png;base64,", dataUrl);
        // 29 modules × 6 pixels per module gives a width of 174.
        Assert.Equal(174, MonochromeEscPosCodec.DecodePngLuminance(Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..])).w);
    }

    [Fact]
    public void Code128BPatternIsStartDataChecksumStopWithinQuietZones()
    {
        // The second argument is the quiet-zone width in modules, seen as the ten zeros on each
        // side of the expected pattern.
        var bits = Code128BarcodeEncoder.EncodeCode128B("AB", 10);

        // Start B (104) 11010010000, 'A' (33) 10100011000, 'B' (34) 10001011000,
        // checksum (104 + 33 + 2 × 34) mod 103 = 102 → 11110101110, stop 1100011101011.
        var expected = new string('0', 10) + "11010010000" + "10100011000" + "10001011000" + "11110101110" + "1100011101011" + new string('0', 10);
        // Each bool is one module, with true meaning a bar.
        Assert.Equal(expected, string.Concat(bits.Select(b => b ? '1' : '0')));
    }

    [Fact]
    public void Code128PrintedOnAThermalRasterScansBack()
    {
        const string value = "Hello, World! ~{}";
        const int moduleWidth = 1;

        var modules = Code128BarcodeEncoder.EncodeCode128B(value, 10);
        // As the receipt printer does: two dots per module while that leaves 8 dots each side, else one.
        Assert.Equal(moduleWidth, modules.Length * 2 <= 384 - 16 ? 2 : 1);
        var surface = new bool[80, 384];
        for (var x = 0; x < 384; x += 4)
        {
            // These staggered dots on rows 4 and 5 are clutter that the scanner must ignore.
            surface[4, x] = surface[5, x + 1] = true; // a line of caption-like dots above the band
        }

        // (384 − 242) / 2 = 71 centres the band.
        var left = (384 - (modules.Length * moduleWidth)) / 2;
        for (var y = 12; y < 68; y++)
        {
            for (var x = 0; x < modules.Length * moduleWidth; x++)
            {
                surface[y, left + x] = modules[x / moduleWidth];
            }
        }

        // The surface goes through the real printer encoding and back before it is scanned.
        var printed = MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(MonochromeEscPosCodec.EncodeBooleanGridToEscPosGsV0(surface, 384));

        Assert.True(Code128BarcodeEncoder.TryScanGridForCode128(printed, out var scanned));
        Assert.Equal(value, scanned);
        // Row 40 lies inside the band (rows 12 to 67) and is decoded separately with ZXing as an
        // independent check.
        var row = new ZXing.Common.BitArray(384);
        for (var x = 0; x < 384; x++)
        {
            row[x] = printed[40, x];
        }

        Assert.Equal(value, new ZXing.OneD.Code128Reader().decodeRow(40, row, null).Text);
    }

    [Fact]
    public void Code128PngScansBackAndABlankGridHasNoBarcode()
    {
        var png = Code128BarcodeEncoder.RenderPng1BitSharp("INV-2026-0042", 64, 2, 10, 6);

        var (width, height, luminance) = MonochromeEscPosCodec.DecodePngLuminance(png);
        var grid = new bool[height, width];
        for (var i = 0; i < luminance.Length; i++)
        {
            // Pixels darker than mid-grey count as bars.
            grid[i / width, i % width] = luminance[i] < 128;
        }

        Assert.True(Code128BarcodeEncoder.TryScanGridForCode128(grid, out var scanned));
        Assert.Equal("INV-2026-0042", scanned);
        // A blank grid yields false and a null result.
        Assert.False(Code128BarcodeEncoder.TryScanGridForCode128(new bool[40, 200], out var nothing));
        Assert.Null(nothing);
    }
}
