/*
 * Validates an outbound HTTPS base URL and builds the HTTP handler used to reach it.
 * ValidatePublicHttpsBaseUrlAsync rejects non-HTTPS schemes, embedded credentials and local host
 * names. It then requires that a literal IP, or every address DNS returns, pass
 * IsForbiddenIpAddress, which is the shared classifier for private, loopback, link-local,
 * multicast and reserved ranges. On success it returns a rebuilt base URI with no query, fragment
 * or trailing slash. CreateHardenedSocketsHttpHandler is independent of validation: it disables
 * redirects, limits TLS versions, and accepts only certificates that pass normal chain checks and,
 * when given, a SHA-256 pin.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Dratelin.Desktop.Runtime.Security;

public sealed record ValidatedHttpsEndpointResult(bool IsAllowed, Uri? CleanBaseUri, string? ErrorMessageAr);

public static class OutboundHttpsUrlGuard
{
    /// <summary>
    /// يتحقق من صحة عنوان الخادم السحابي لمنع ثغرات Server-Side Request Forgery (SSRF) قبل إرفاق الحزم الجسرية الموقعة.
    /// </summary>
    public static async Task<ValidatedHttpsEndpointResult> ValidatePublicHttpsBaseUrlAsync(
        string rawUrl,
        bool allowLoopbackForTesting = false,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return new ValidatedHttpsEndpointResult(false, null, "عنوان الخادم السحابي فارغ.");
        }

        if (!Uri.TryCreate(rawUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var uri))
        {
            return new ValidatedHttpsEndpointResult(false, null, "صيغة عنوان الخادم السحابي غير صالحة.");
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return new ValidatedHttpsEndpointResult(false, null, "يجب أن يستخدم الاتصال السحابي بروتوكول HTTPS الآمن فقط.");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return new ValidatedHttpsEndpointResult(false, null, "عنوان الخادم السحابي غير مسموح به.");
        }

        // منع استخدام أسماء النطاق المحلية العامة كجسر إقران
        var hostName = uri.DnsSafeHost;
        // With allowLoopbackForTesting set, these name checks are skipped. Because of the else-if
        // below, DNS lookup is skipped too, so only literal IPs are still classified.
        if (!allowLoopbackForTesting)
        {
            if (string.Equals(hostName, "localhost", StringComparison.OrdinalIgnoreCase) ||
                hostName.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
                hostName.EndsWith(".internal", StringComparison.OrdinalIgnoreCase))
            {
                return new ValidatedHttpsEndpointResult(false, null, "محظور الاتصال بنطاق محلي أو داخلي عبر جسر الإقران.");
            }
        }

        if (IPAddress.TryParse(hostName, out var staticIp))
        {
            if (IsForbiddenIpAddress(staticIp, allowLoopbackForTesting))
            {
                return new ValidatedHttpsEndpointResult(false, null, "محظور الاتصال بعناوين الشبكات الداخلية أو عناوين Metadata.");
            }
        }
        else if (!allowLoopbackForTesting)
        {
            IPAddress[] addresses;
            try
            {
                // Any failure, including cancellation through ct, is turned into a rejected result
                // rather than an exception.
                addresses = await Dns.GetHostAddressesAsync(hostName, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new ValidatedHttpsEndpointResult(false, null, "تعذر حل اسم نطاق الخادم السحابي (DNS).");
            }

            if (addresses.Length == 0)
            {
                return new ValidatedHttpsEndpointResult(false, null, "لم يُعد الخادم السحابي أي عنوان شبكة صالح.");
            }

            // One forbidden address among the results rejects the whole host, even if the other
            // addresses are public.
            foreach (var ip in addresses)
            {
                if (IsForbiddenIpAddress(ip, allowLoopbackForTesting))
                {
                    return new ValidatedHttpsEndpointResult(false, null, "النطاق يشير إلى عنوان شبكة داخلية أو محظورة (SSRF Guard).");
                }
            }
        }

        // The URI is rebuilt from scheme, host, port and path alone, which drops the query, the
        // fragment and any user info.
        var builder = new UriBuilder(
            uri.Scheme,
            uri.Host,
            uri.Port,
            uri.AbsolutePath.TrimEnd('/'));

        return new ValidatedHttpsEndpointResult(true, builder.Uri, null);
    }

    public static bool IsForbiddenIpAddress(IPAddress ip, bool allowLoopbackForTesting = false)
    {
        // تحويل عناوين IPv4-mapped IPv6
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        // 1. الحظر الصارم لعناوين الحلقة المُغلقة (Loopback: 127.0.0.0/8 و ::1) تحت الإنتاج
        if (IPAddress.IsLoopback(ip))
        {
            return !allowLoopbackForTesting;
        }

        if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.Broadcast))
        {
            return true;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            // 0.0.0.0/8
            if (bytes[0] == 0) return true;
            // 10.0.0.0/8
            if (bytes[0] == 10) return true;
            // 100.64.0.0/10 (Carrier-grade NAT / Shared Address Space)
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) return true;
            // 127.0.0.0/8 (Loopback - أُوصد أعلاه عند الإنتاج)
            if (bytes[0] == 127) return !allowLoopbackForTesting;
            // 169.254.0.0/16 (Link-local / Cloud Metadata)
            if (bytes[0] == 169 && bytes[1] == 254) return true;
            // 172.16.0.0/12
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
            // 192.168.0.0/16
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            // 224.0.0.0/4 (Multicast) و 240.0.0.0/4 (Reserved/Future)
            if (bytes[0] >= 224) return true;

            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // IPv6 Link-local (fe80::/10)
            if (ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal)
            {
                return true;
            }
            // IPv6 Unique Local Addresses (fc00::/7)
            if ((ip.GetAddressBytes()[0] & 0xFE) == 0xFC)
            {
                return true;
            }

            return false;
        }

        // Address families other than IPv4 and IPv6 are always treated as forbidden.
        return true;
    }

    public static SocketsHttpHandler CreateHardenedSocketsHttpHandler(
        Action<string>? onValidatedFingerprint = null,
        string? requiredPinnedSha256Fingerprint = null)
    {
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // منع إعادة توجيه HTTP المؤدية إلى تسريب إشارات الجسر
            MaxConnectionsPerServer = 8,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            SslOptions =
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (_, certificate, _, sslPolicyErrors) =>
                {
                    // Any chain or name error rejects the certificate before the pin is
                    // considered, so a matching pin cannot override a failed chain.
                    if (sslPolicyErrors != SslPolicyErrors.None || certificate is null)
                    {
                        return false;
                    }

                    using var cert2 = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
                    var computedFingerprintHex = cert2.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).ToLowerInvariant();
                    var computedFingerprint = $"sha256:{computedFingerprintHex}";
                    
                    // The observer sees the fingerprint before the pin comparison, so it is called
                    // even when the pin later rejects the connection.
                    onValidatedFingerprint?.Invoke(computedFingerprint);

                    if (!string.IsNullOrWhiteSpace(requiredPinnedSha256Fingerprint))
                    {
                        // The pin is normalised to lowercase contiguous hex with a "sha256:"
                        // prefix, so "AB12…" becomes "sha256:ab12…". Colon-separated hex would not
                        // match.
                        var pinned = requiredPinnedSha256Fingerprint.Trim().ToLowerInvariant();
                        if (!pinned.StartsWith("sha256:", StringComparison.Ordinal))
                        {
                            pinned = "sha256:" + pinned;
                        }

                        // The comparison takes constant time over equal lengths and returns false
                        // when the lengths differ.
                        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                            System.Text.Encoding.ASCII.GetBytes(computedFingerprint),
                            System.Text.Encoding.ASCII.GetBytes(pinned));
                    }

                    // Without a pin, any certificate that passes the platform's chain validation
                    // is accepted.
                    return true;
                },
            },
        };
    }
}
