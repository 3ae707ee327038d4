/*
 * Holds the process-wide set of pluggable Native PRRO components in static fields behind one lock,
 * lets the host install them through Register, and turns the current set into a
 * PrroProtocolContractSnapshot. GetContract copies the runtime, XML emitter, local-number rule and
 * transport executor under the lock. It derives readiness flags from each component's own
 * properties and hashes a fixed-order text of those facts into a fingerprint. Because the fields
 * are static, every caller in the process shares one registration, and a later Register call
 * changes what all following contracts report.
 */
using System;
using System.Globalization;
using System.Text;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure.Prro
{
    /// <summary>
    /// The outside-host components of Native PRRO that an installation may register: the DPS
    /// TEST runtime, the verified sale/return XML emitter and local-number rule, the TEST
    /// transport executor and the reconciliation probe. None is registered by default, so every
    /// stage that would talk to the tax service reports itself blocked.
    /// </summary>
    public static class PrroNativeRuntimeRegistry
    {
        /// <summary>
        /// Guards the five component fields so that Register and the readers never interleave on
        /// them; it is private, so no outside code can take it.
        /// </summary>
        private static readonly object Gate = new object();
        private static IPrroDpsTestExecutionRuntime _runtime;
        private static IPrroSaleReturnXmlEmitter _xmlEmitter;
        private static IPrroRegularLocalNumberRule _localNumberRule;
        private static IPrroTestTransportExecutor _transportExecutor;
        private static IPrroTestReconciliationProbe _reconciliationProbe;

        /// <summary>
        /// Production (non-TEST) execution is not part of this build and cannot be switched on.
        /// </summary>
        public const bool ProductionExecutionEnabled = false;

        /// <summary>
        /// Each getter takes Gate on its own, so reading several of these properties one after
        /// another can mix components from before and after a concurrent Register; GetContract
        /// avoids this by copying them under a single lock.
        /// </summary>
        public static IPrroDpsTestExecutionRuntime Runtime { get { lock (Gate) return _runtime; } }
        public static IPrroSaleReturnXmlEmitter XmlEmitter { get { lock (Gate) return _xmlEmitter; } }
        public static IPrroRegularLocalNumberRule LocalNumberRule { get { lock (Gate) return _localNumberRule; } }
        public static IPrroTestTransportExecutor TransportExecutor { get { lock (Gate) return _transportExecutor; } }
        public static IPrroTestReconciliationProbe ReconciliationProbe { get { lock (Gate) return _reconciliationProbe; } }

        /// <summary>
        /// Replaces only the slots whose argument is non-null, and a null argument keeps the
        /// component already stored, so this method can add or swap components but never clears
        /// one. Registering just an executor, for example, leaves a previously registered runtime
        /// in place.
        /// </summary>
        public static void Register(IPrroDpsTestExecutionRuntime runtime = null, IPrroSaleReturnXmlEmitter xmlEmitter = null,
            IPrroRegularLocalNumberRule localNumberRule = null, IPrroTestTransportExecutor transportExecutor = null,
            IPrroTestReconciliationProbe reconciliationProbe = null)
        {
            lock (Gate)
            {
                if (runtime != null) _runtime = runtime;
                if (xmlEmitter != null) _xmlEmitter = xmlEmitter;
                if (localNumberRule != null) _localNumberRule = localNumberRule;
                if (transportExecutor != null) _transportExecutor = transportExecutor;
                if (reconciliationProbe != null) _reconciliationProbe = reconciliationProbe;
            }
        }

        /// <summary>
        /// The current contract: which components are there and verified, with a fingerprint
        /// that changes whenever any of them does. Plans, evidence and sessions bind to it.
        /// </summary>
        public static PrroProtocolContractSnapshot GetContract()
        {
            IPrroDpsTestExecutionRuntime runtime;
            IPrroSaleReturnXmlEmitter emitter;
            IPrroRegularLocalNumberRule rule;
            IPrroTestTransportExecutor executor;
            // The four references are copied under one lock so the whole contract describes a
            // single registration. The reconciliation probe is not read, so it affects neither the
            // flags nor the fingerprint.
            lock (Gate)
            {
                runtime = _runtime;
                emitter = _xmlEmitter;
                rule = _localNumberRule;
                executor = _transportExecutor;
            }
            // Only a runtime that also implements IPrroDpsTestEndpointBoundRuntime can report a
            // verified TEST-only boundary and an endpoint; any other runtime leaves those as false
            // and null.
            var bound = runtime as IPrroDpsTestEndpointBoundRuntime;
            var contract = new PrroProtocolContractSnapshot
            {
                RequiredProtocolRevision = PrroProtocolContract.RequiredProtocolRevision,
                RuntimeConfigured = runtime != null && runtime.IsConfigured,
                RuntimeTypeId = runtime?.GetType().FullName,
                RuntimeMessage = runtime == null ? "DPS TEST runtime не зареєстровано." : runtime.ConfigurationMessage,
                TestOnlyBoundaryVerified = bound != null && bound.IsTestOnlyBoundaryVerified,
                EndpointDisplay = bound?.EndpointDisplay,
                SignerConfigured = runtime != null && runtime.IsConfigured && !string.IsNullOrWhiteSpace(runtime.SignerPublicKeyId),
                SignerPublicKeyId = runtime?.SignerPublicKeyId,
                XmlEmitterVerified = emitter != null && emitter.IsVerified,
                XmlEmitterId = emitter?.GetType().FullName,
                XmlEmitterProtocolRevision = emitter?.ProtocolRevision,
                XmlEmitterMessage = emitter == null ? "XML-емітер чеків продажу/повернення не зареєстровано." : (emitter.IsVerified ? "verified" : "unverified"),
                RegularLocalNumberRuleVerified = rule != null && rule.IsVerified,
                LocalNumberProtocolRevision = rule?.ProtocolRevision,
                LocalNumberRuleId = rule?.RuleId,
                LocalNumberRuleMessage = rule == null ? "Правило local_number не зареєстровано." : rule.VerificationMessage,
                TransportExecutorConfigured = executor != null && executor.IsConfigured,
                TransportExecutorTestOnlyVerified = executor != null && executor.IsTestOnlyBoundaryVerified,
                TransportExecutorId = executor?.ExecutorId,
                TransportExecutorEndpoint = executor?.EndpointDisplay,
                TransportExecutorMessage = executor == null ? "TEST transport executor не зареєстровано." : executor.ConfigurationMessage,
                ProductionExecutionEnabled = ProductionExecutionEnabled
            };
            // Remote sale/return execution counts as wired only when the executor is configured
            // and TEST-only verified and both the XML emitter and the local-number rule are
            // verified; the runtime's own flags take no part in this check.
            contract.RemoteSaleReturnExecutionWired = contract.TransportExecutorConfigured && contract.TransportExecutorTestOnlyVerified
                && contract.XmlEmitterVerified && contract.RegularLocalNumberRuleVerified;
            // The fingerprint text has one key=value line per component in a fixed order, with
            // pipe-separated fields and flags written as 1 or 0. A null id appends nothing, so
            // with nothing registered the runtime line reads "runtime=|0|0|". Message texts are
            // left out, so changing only a message leaves the fingerprint as it was.
            var b = new StringBuilder();
            b.Append("protocol=").Append(contract.RequiredProtocolRevision).Append('\n')
             .Append("runtime=").Append(contract.RuntimeTypeId).Append('|').Append(contract.RuntimeConfigured ? "1" : "0").Append('|').Append(contract.TestOnlyBoundaryVerified ? "1" : "0").Append('|').Append(contract.EndpointDisplay).Append('\n')
             .Append("signer=").Append(contract.SignerPublicKeyId).Append('\n')
             .Append("xml=").Append(contract.XmlEmitterId).Append('|').Append(contract.XmlEmitterVerified ? "1" : "0").Append('|').Append(contract.XmlEmitterProtocolRevision).Append('\n')
             .Append("local_number=").Append(contract.LocalNumberRuleId).Append('|').Append(contract.RegularLocalNumberRuleVerified ? "1" : "0").Append('|').Append(contract.LocalNumberProtocolRevision).Append('\n')
             .Append("executor=").Append(contract.TransportExecutorId).Append('|').Append(contract.TransportExecutorConfigured ? "1" : "0").Append('|').Append(contract.TransportExecutorTestOnlyVerified ? "1" : "0").Append('|').Append(contract.TransportExecutorEndpoint).Append('\n')
             .Append("production=").Append(contract.ProductionExecutionEnabled ? "1" : "0").Append('\n');
            // Any change to a type name, flag, revision, signer key id or endpoint in that text
            // gives a different hex digest.
            contract.ContractFingerprint = PrroDb.Sha256Hex(b.ToString());
            return contract;
        }
    }
}
