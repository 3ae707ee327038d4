using System;
using System.Collections.Generic;

namespace OutPOSt.Infrastructure.Prro
{
    /// <summary>
    /// Signature produced by the IIT EUSign library for one byte array.
    /// </summary>
    public sealed class IitEusignSignResult
    {
        public byte[] SignedData { get; set; }
        public string PublicKeyId { get; set; }
        public string CertificateSerial { get; set; }
        public bool TimeStampApplied { get; set; }
    }

    /// <summary>
    /// Identity of the certificate whose private key was read by the signing library.
    /// </summary>
    public sealed class PrroIitEusignCertificateIdentity
    {
        public string Subject { get; set; }
        public string IssuerCN { get; set; }
        public string Serial { get; set; }
        /// <summary>
        /// DRFO (individual) or EDRPOU (legal entity) code taken from the certificate.
        /// </summary>
        public string TaxId { get; set; }
        public string PublicKeyId { get; set; }
        public DateTime? ValidFromUtc { get; set; }
        public DateTime? ValidToUtc { get; set; }
    }

    /// <summary>
    /// Result of loading the native signing library: which file was loaded, its version and hash,
    /// and whether it may be used.
    /// </summary>
    public sealed class PrroIitEusignNativeProbe
    {
        public bool IsUsableBoundary { get; set; }
        /// <summary>
        /// True when a copy of the library next to the program was found and refused; only the
        /// installed library is trusted.
        /// </summary>
        public bool AppLocalLibraryRejected { get; set; }
        public string LoadedLibraryPath { get; set; }
        public string FileVersion { get; set; }
        public string FileSha256 { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Payload extracted from a verified internal signature, with the signer's identity.
    /// </summary>
    public sealed class PrroIitEusignVerifiedPayload
    {
        public byte[] Payload { get; set; }
        public string SignerSubject { get; set; }
        public string SignerSerial { get; set; }
        public string SignerTaxId { get; set; }
        public DateTime? SignedAtUtc { get; set; }
    }

    public sealed class PrroKepSignedBlob
    {
        public long FiscalProfileId { get; set; }
        public byte[] SignedBytes { get; set; }
        public string SignedSha256 { get; set; }
        public string SignerPublicKeyId { get; set; }
        public string CertificateSerial { get; set; }
    }

    public sealed class PrroKepVerifiedBlob
    {
        public long FiscalProfileId { get; set; }
        public byte[] Payload { get; set; }
        public string PayloadSha256 { get; set; }
        public bool SignatureVerified { get; set; }
        public string SignerSerial { get; set; }
        public string SignerTaxId { get; set; }
    }

    /// <summary>
    /// A fiscal document signed over exactly the XML bytes whose hash is ExpectedXmlSha256.
    /// </summary>
    public sealed class PrroFiscalDocumentSignedBlob
    {
        public long FiscalProfileId { get; set; }
        public string XmlSha256 { get; set; }
        public byte[] SignedBytes { get; set; }
        public string SignedSha256 { get; set; }
        public string SignerId { get; set; }
        public string SignerPublicKeyId { get; set; }
        public string CertificateSerial { get; set; }
        public bool TimeStampApplied { get; set; }
    }

    public sealed class PrroFiscalReceiptPayment
    {
        public int RowNumber { get; set; }
        /// <summary>
        /// PAYFORMCD of the fiscal XML.
        /// </summary>
        public int PaymentFormCode { get; set; }
        /// <summary>
        /// PAYFORMNM of the fiscal XML.
        /// </summary>
        public string PaymentFormName { get; set; }
        public decimal Sum { get; set; }
    }

    public sealed class PrroNativeTaxDefinition
    {
        public string Code { get; set; }
        public int TaxType { get; set; }
        public string Name { get; set; }
        public string Letter { get; set; }
        public decimal Percent { get; set; }
        /// <summary>
        /// True when the tax is already inside the line price (VAT), false when it is added on top.
        /// </summary>
        public bool IncludedInPrice { get; set; } = true;
    }

    public sealed class PrroFiscalReceiptTax
    {
        public int RowNumber { get; set; }
        public int TaxType { get; set; }
        public string Name { get; set; }
        public string Letter { get; set; }
        public decimal Percent { get; set; }
        public decimal Turnover { get; set; }
        public decimal Sum { get; set; }
    }

    public sealed class PrroFiscalXmlSchemaValidationResult
    {
        public bool IsValid { get; set; }
        public PrroFiscalXmlDocumentShape DocumentShape { get; set; }
        public string SchemaId { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// What a validated lastChk XML says about the last document the tax service holds.
    /// </summary>
    public sealed class PrroLastChkXmlEvidence
    {
        public bool IsParsed { get; set; }
        public string FiscalNumber { get; set; }
        public int? LocalNumber { get; set; }
        public string DocumentType { get; set; }
        public string FiscalDocumentNumber { get; set; }
        public string PreviousXmlSha256 { get; set; }
        public string XmlSha256 { get; set; }
        /// <summary>
        /// True only when the document's previous hash equals the expected one.
        /// </summary>
        public bool ChainMatches { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Taxpayer and trade-point data that go into the header of every fiscal document.
    /// </summary>
    public sealed class PrroNativeHeaderProfileSource
    {
        public long FiscalProfileId { get; set; }
        public string FiscalNumber { get; set; }
        public string LocalCashRegisterNumber { get; set; }
        public string TaxpayerTaxId { get; set; }
        public bool IsVatPayer { get; set; }
        public string VatNumber { get; set; }
        public string OrganizationName { get; set; }
        public string PointName { get; set; }
        public string PointAddress { get; set; }
        public string CashierName { get; set; }
    }

    /// <summary>
    /// The one row of fiscal metadata per product that the XML needs; nothing here is synthesized.
    /// </summary>
    public sealed class PrroNativeProductFiscalMetadata
    {
        public long ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string Uktzed { get; set; }
        public string UnitName { get; set; }
        public string TaxGroupCode { get; set; }
        public string ProtocolTaxLetter { get; set; }
        public bool RequiresExciseMark { get; set; }
    }

    public sealed class PrroOperationalNativeProfileIdentity
    {
        public long FiscalProfileId { get; set; }
        public long StoreId { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string TaxId { get; set; }
        public string FiscalNumber { get; set; }
        public string ProviderType { get; set; }
    }

    /// <summary>
    /// Signed fiscal-number material for one test query.
    /// </summary>
    public sealed class PrroTestCheckRequestMaterial
    {
        public long FiscalProfileId { get; set; }
        public string FiscalNumber { get; set; }
        public byte[] SignedFiscalNumber { get; set; }
        public string RequestSha256 { get; set; }
    }

    public sealed class PrroTestLastChkInspection
    {
        public bool DataSignPresent { get; set; }
        public bool SignatureVerified { get; set; }
        public PrroLastChkXmlEvidence Evidence { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroDpsTestSendRequest
    {
        public long HandoffId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalNumber { get; set; }
        public string OperationName { get; set; }
        public int LocalNumber { get; set; }
        public byte[] SignedRequestBytes { get; set; }
        public string RequestSha256 { get; set; }
    }

    public sealed class PrroDpsTestSendResult
    {
        public bool CallCompleted { get; set; }
        public int? DpsStatusCode { get; set; }
        public string DpsId { get; set; }
        public byte[] ResponseBytes { get; set; }
        public string ResponseSha256 { get; set; }
        public string ErrorMessage { get; set; }
    }
}
