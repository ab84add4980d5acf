/*
 * Categories of secure connection failure; Unknown is zero, so a default-initialised value names
 * no known cause.
 */
namespace QualeVia.Core.Policy;

/// <summary>
/// Categories of secure connection failures.
/// </summary>
public enum SecureConnectionFault
{
    Unknown = 0,
    ConnectionRefused,
    ConnectionReset,
    Timeout,
    ServerUnreachable,
    InvalidServerResponse,
    ProtocolUnsupported,
    CertificateInvalid,
    Canceled
}
