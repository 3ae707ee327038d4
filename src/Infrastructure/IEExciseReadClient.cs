/*
 * Describes a disposable client whose members are all queries. There is a version query and a list
 * of economic operators, and eleven more queries are scoped by an economic operator id string:
 * permissions, details, objects, foundation directories, counterparties, a single mark or UGI
 * lookup, document lists, one document, document history and document validation. Every method is
 * asynchronous and takes a CancellationToken.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public interface IEExciseReadClient : IDisposable
    {
        /// <summary>
        /// ContractSha256 is a plain string, and this contract sets no format for it.
        /// </summary>
        string ContractSha256 { get; }

        Task<string> GetVersionAsync(CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseEconomicOperator>> GetEconomicOperatorsAsync(CancellationToken cancellationToken);
        Task<IReadOnlyList<string>> GetPermissionsAsync(string economicOperatorId, CancellationToken cancellationToken);
        Task<EExciseEconomicOperatorDetails> GetEconomicOperatorDetailsAsync(string economicOperatorId, CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseObject>> GetObjectsAsync(string economicOperatorId, CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseDirectoryItem>> GetFoundationDirectoriesAsync(string economicOperatorId, CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseCounterparty>> GetCounterpartiesAsync(string economicOperatorId, CancellationToken cancellationToken);
        /// <summary>
        /// Lookups by a single mark identifier or UGI code return one lookup object, not a list
        /// like the collection queries around them.
        /// </summary>
        Task<EExciseMarkLookup> GetMarkAsync(string economicOperatorId, string uniqueIdentifier, CancellationToken cancellationToken);
        Task<EExciseUgiLookup> GetUgiAsync(string economicOperatorId, string ugiCode, CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseDocumentSummary>> GetDocumentsAsync(string economicOperatorId, EExciseDocumentFilter filter, CancellationToken cancellationToken);
        Task<EExciseDocumentDetails> GetDocumentAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken);
        Task<IReadOnlyList<EExciseDocumentStatusChange>> GetDocumentHistoryAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken);
        Task<EExciseDocumentValidation> GetDocumentValidationAsync(string economicOperatorId, string documentId, string expectedNumber, CancellationToken cancellationToken);
    }
}
