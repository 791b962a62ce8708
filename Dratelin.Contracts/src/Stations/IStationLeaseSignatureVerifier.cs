/*
 * A trusted key id, its PEM public key, and a lease check.
 */
namespace Dratelin.Contracts.Stations;

public interface IStationLeaseSignatureVerifier
{
    string TrustedKeyId { get; }
    string TrustedPublicKeyPem { get; }

    bool VerifyLeaseContract(StationLeaseContract contract);
}
