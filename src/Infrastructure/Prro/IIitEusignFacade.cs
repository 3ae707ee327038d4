/*
 * Puts a signing library behind async calls that sign data, optionally requiring a timestamp, and
 * verify a signed container to extract its data. Readiness and signer identity are exposed as
 * properties.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace OutPOSt.Infrastructure.Prro
{
    public interface IIitEusignFacade
    {
        bool IsReady { get; }
        string PublicKeyId { get; }
        string CertificateSerial { get; }

        Task<IitEusignSignResult> SignInternalAsync(
            byte[] data,
            bool requireTimeStamp,
            CancellationToken cancellationToken);

        Task<byte[]> VerifyInternalAndExtractAsync(
            byte[] signedContainer,
            CancellationToken cancellationToken);
    }
}
