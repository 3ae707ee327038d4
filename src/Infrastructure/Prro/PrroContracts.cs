/*
 * Collects the contracts a native PRRO pipeline is built from: a clock, fiscal and service
 * document factories, XML schema validation and emitters, KEP signers and verifiers, payment and
 * tax mapping, and DPS transports plus test-only executors. Many contracts expose IsConfigured,
 * often with a ConfigurationMessage, so a caller can check readiness before use. Types link the
 * steps: both factories return PrroPreparedFiscalDocument, the test executor's PrepareAsync
 * returns the type its SendAsync accepts, and the transport's status, info and last-check calls
 * take the fiscal number already signed, as bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure.Prro
{
    public interface IPrroClock
    {
        /// <summary>
        /// Now is a DateTimeOffset, so times from this source carry their UTC offset.
        /// </summary>
        DateTimeOffset Now { get; }
    }

    public interface IPrroDpsDateTimeWireProvider
    {
        bool IsConfigured { get; }
        string ProviderId { get; }
        string ConfigurationMessage { get; }

        /// <summary>
        /// Takes a local DateTime, which has no offset, and returns the encoded value as a long.
        /// </summary>
        long EncodeReviewedWireValue(DateTime documentLocalTime);
    }

    public interface IPrroDpsTestEndpointBoundRuntime
    {
        bool IsTestOnlyBoundaryVerified { get; }
        string EndpointDisplay { get; }
    }

    public interface IPrroDpsTestExecutionRuntime
    {
        bool IsConfigured { get; }
        string ConfigurationMessage { get; }
        string SignerPublicKeyId { get; }

        /// <summary>
        /// Every query takes both a fiscal profile id and a fiscal number.
        /// </summary>
        Task<PrroDpsStatusResponse> GetStatusAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
        Task<PrroDpsRroInfoResponse> GetInfoAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
        Task<PrroDpsCheckResponse> GetLastCheckAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
        Task<PrroPingResult> PingAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
        Task<PrroShiftActionResult> OpenShiftAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
    }

    public interface IPrroDpsTestSendAdapter
    {
        bool IsConfigured { get; }
        bool IsTransportEnabled { get; }
        string AdapterId { get; }
        string EndpointDisplay { get; }

        Task<PrroDpsTestSendResult> SendOnceAsync(PrroDpsTestSendRequest request, CancellationToken cancellationToken);
    }

    public interface IPrroDpsTransport : IDisposable
    {
        PrroDpsSettings Settings { get; }

        Task<PrroDpsCheckResponse> SendCheckV2Async(PrroDpsCheckEnvelope request, CancellationToken cancellationToken);
        /// <summary>
        /// Ping takes the same PrroDpsCheckEnvelope and returns the same response type as
        /// SendCheckV2Async, so at this boundary a ping has the shape of a check request.
        /// </summary>
        Task<PrroDpsCheckResponse> PingAsync(PrroDpsCheckEnvelope request, CancellationToken cancellationToken);
        Task<PrroDpsCheckResponse> LastCheckAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken);
        Task<PrroDpsStatusResponse> StatusRroAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken);
        Task<PrroDpsRroInfoResponse> InfoRroAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken);
    }

    public interface IPrroFiscalDocumentFactory
    {
        bool IsConfigured { get; }

        Task<PrroPreparedFiscalDocument> BuildAsync(PrroProviderRequest request, PrroDpsProfileRuntimeState runtimeState, CancellationToken cancellationToken);
    }

    public interface IPrroFiscalDocumentKepSigner
    {
        bool IsConfigured { get; }
        string SignerId { get; }

        /// <summary>
        /// Takes the exact XML bytes together with the SHA-256 string expected for them, scoped by
        /// fiscal profile id.
        /// </summary>
        Task<PrroFiscalDocumentSignedBlob> SignVerifiedDocumentAsync(long fiscalProfileId, byte[] exactXmlBytes, string expectedXmlSha256, CancellationToken cancellationToken);
    }

    public interface IPrroFiscalNumberResolver
    {
        string ResolveOperationalNativeFiscalNumber(long fiscalProfileId);
    }

    public interface IPrroFiscalXmlSchemaValidator
    {
        PrroFiscalXmlSchemaValidationResult Validate(byte[] xmlBytes);
    }

    /// <summary>
    /// This is a synchronous native boundary. Arming the private key interactively returns the
    /// certificate identity, IsPrivateKeyRead reports the key's state and ResetPrivateKey is its
    /// counterpart, while signing and verification work on byte arrays.
    /// </summary>
    public interface IPrroIitEusignNative
    {
        PrroIitEusignNativeProbe ProbeBoundary();
        bool IsPrivateKeyRead { get; }
        PrroIitEusignCertificateIdentity ArmInteractivePrivateKey();
        void ResetPrivateKey();
        byte[] SignInternal(byte[] data);
        PrroIitEusignVerifiedPayload VerifyInternal(byte[] signedData);
    }

    /// <summary>
    /// Signs the RRO fiscal number for a profile and verifies a signed container into a verified
    /// blob. IsLocalOnlySelfTestReady is a flag separate from IsConfigured.
    /// </summary>
    public interface IPrroKepQueryBackend
    {
        bool IsConfigured { get; }
        bool IsLocalOnlySelfTestReady { get; }
        string BackendId { get; }
        string ConfigurationMessage { get; }

        Task<PrroKepSignedBlob> SignRroFiscalNumberAsync(long fiscalProfileId, CancellationToken cancellationToken);
        Task<PrroKepVerifiedBlob> VerifyAndExtractAsync(long fiscalProfileId, byte[] signedContainer, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Signs either fiscal document XML bytes, with a flag that requires a timestamp, or a fiscal
    /// number string, and both return PrroKepSignatureResult.
    /// </summary>
    public interface IPrroKepSigner
    {
        bool IsConfigured { get; }
        string PublicKeyId { get; }
        string CertificateSerial { get; }

        Task<PrroKepSignatureResult> SignFiscalDocumentAsync(byte[] xmlBytes, bool requireTimeStamp, CancellationToken cancellationToken);
        Task<PrroKepSignatureResult> SignFiscalNumberAsync(string fiscalNumber, CancellationToken cancellationToken);
    }

    public interface IPrroLastChkXmlEvidenceInspector
    {
        PrroLastChkXmlEvidence InspectVerifiedXml(byte[] xmlBytes, string expectedPreviousXmlSha256);
    }

    public interface IPrroNativeHeaderProfileProvider
    {
        bool IsConfigured { get; }
        string ProviderId { get; }
        string ConfigurationMessage { get; }

        PrroNativeHeaderProfileSource Resolve(long fiscalProfileId);
    }

    public interface IPrroNativePaymentMapper
    {
        /// <summary>
        /// Maps one OutPOSt payment type string and its amount to a receipt payment row for the
        /// given profile and row number.
        /// </summary>
        PrroFiscalReceiptPayment Map(long fiscalProfileId, int rowNumber, string outpostPaymentType, decimal amount);
    }

    public interface IPrroNativeProductFiscalMetadataResolver
    {
        PrroNativeProductFiscalMetadata Resolve(long productId);
    }

    public interface IPrroNativeReviewedTaxStrategy
    {
        bool IsConfigured { get; }
        string StrategyId { get; }

        PrroFiscalReceiptTax Calculate(PrroNativeTaxDefinition definition, decimal turnover, int rowNumber);
    }

    /// <summary>
    /// Extends the fiscal number resolver, so an implementation must supply both
    /// ResolveOperationalNativeFiscalNumber and ResolveOperationalNativeProfile.
    /// </summary>
    public interface IPrroOperationalProfileIdentityResolver : IPrroFiscalNumberResolver
    {
        PrroOperationalNativeProfileIdentity ResolveOperationalNativeProfile(long fiscalProfileId);
    }

    /// <summary>
    /// Adds an overload that also takes a fiscal profile id, so implementers must provide both the
    /// inherited two-argument method and this three-argument one.
    /// </summary>
    public interface IPrroProfileAwareLastChkXmlEvidenceInspector : IPrroLastChkXmlEvidenceInspector
    {
        PrroLastChkXmlEvidence InspectVerifiedXml(long fiscalProfileId, byte[] xmlBytes, string expectedPreviousXmlSha256);
    }

    public interface IPrroRegularLocalNumberRule
    {
        bool IsVerified { get; }
        string ProtocolRevision { get; }
        string RuleId { get; }
        string VerificationMessage { get; }
    }

    /// <summary>
    /// BuildXml is synchronous and returns raw bytes built from a payload snapshot, with IsVerified
    /// and ProtocolRevision beside it.
    /// </summary>
    public interface IPrroSaleReturnXmlEmitter
    {
        bool IsVerified { get; }
        string ProtocolRevision { get; }

        byte[] BuildXml(PrroFiscalPayloadSnapshot snapshot);
    }

    public interface IPrroServiceDocumentFactory
    {
        bool IsConfigured { get; }

        /// <summary>
        /// Only the open-shift builder takes a signer public key id; the ping builder needs just
        /// the fiscal number and the runtime state.
        /// </summary>
        Task<PrroPreparedFiscalDocument> BuildOpenShiftAsync(string fiscalNumber, PrroDpsProfileRuntimeState runtimeState, string signerPublicKeyId, CancellationToken cancellationToken);
        Task<PrroPreparedFiscalDocument> BuildPingAsync(string fiscalNumber, PrroDpsProfileRuntimeState runtimeState, CancellationToken cancellationToken);
    }

    public interface IPrroSignedContainerReader
    {
        bool IsConfigured { get; }

        Task<byte[]> ExtractPayloadAsync(byte[] signedContainer, CancellationToken cancellationToken);
    }

    public interface IPrroTestQueryCryptoProvider
    {
        bool IsConfigured { get; }
        string ProviderId { get; }
        string ConfigurationMessage { get; }

        Task<PrroTestCheckRequestMaterial> CreateCheckRequestMaterialAsync(long fiscalProfileId, CancellationToken cancellationToken);
        /// <summary>
        /// Takes the raw signed bytes of a last check along with the SHA-256 string expected for
        /// the previous XML, the same hash parameter the last-check XML inspectors take.
        /// </summary>
        Task<PrroTestLastChkInspection> VerifyAndInspectLastChkAsync(long fiscalProfileId, byte[] dataSign, string expectedPreviousXmlSha256, CancellationToken cancellationToken);
    }

    public interface IPrroTestReconciliationProbe
    {
        bool IsConfigured { get; }
        /// <summary>
        /// The probe, the executor and the test runtime each expose IsTestOnlyBoundaryVerified
        /// alongside endpoint display text.
        /// </summary>
        bool IsTestOnlyBoundaryVerified { get; }
        string AdapterId { get; }
        string EndpointDisplay { get; }
        string ConfigurationMessage { get; }

        Task<PrroTestReconciliationProbeResult> ProbeAsync(PrroTestReconciliationProbeRequest request, CancellationToken cancellationToken);
    }

    public interface IPrroTestTransportExecutor
    {
        bool IsConfigured { get; }
        bool IsTestOnlyBoundaryVerified { get; }
        string ExecutorId { get; }
        string EndpointDisplay { get; }
        string ConfigurationMessage { get; }

        Task<PrroTestPreparedTransportRequest> PrepareAsync(PrroTestTransportExecutionContext context, CancellationToken cancellationToken);
        Task<PrroTestTransportResult> SendAsync(PrroTestPreparedTransportRequest request, CancellationToken cancellationToken);
    }
}
