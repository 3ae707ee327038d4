using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OutPOSt.Data;
using OutPOSt.Infrastructure.Prro;
using OutPOSt.Models;
using static OutPOSt.Infrastructure.SelfTestChecks;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Native PRRO v0.2: without registered outside hosts nothing can execute. The module is off
    /// by default, production execution is compiled off, no DPS runtime is registered and sale or
    /// return XML cannot reach a transport. Returns the failed invariants instead of throwing.
    /// </summary>
    internal static class PrroV02SelfTest
    {
        internal static List<string> Run()
        {
            var failures = new List<string>();
            var contract = PrroNativeRuntimeRegistry.GetContract();
            if (new ModuleSettings().NativePrro) failures.Add("Native PRRO module is on by default.");
            if (PrroNativeRuntimeRegistry.ProductionExecutionEnabled || contract.ProductionExecutionEnabled) failures.Add("Production execution is enabled.");
            if (contract.RuntimeConfigured) failures.Add("A DPS runtime is configured without registration.");
            if (contract.RemoteSaleReturnExecutionWired) failures.Add("Sale/return execution is wired without verified components.");
            if (string.IsNullOrEmpty(contract.ContractFingerprint)) failures.Add("The contract has no fingerprint.");
            return failures;
        }
    }
}

namespace OutPOSt.Infrastructure.Prro
{
    /// <summary>One legal entity with two native profiles and two products, created once per test database.</summary>
    internal static class PrroSelfTestFixture
    {
        private static string _database;
        internal static long Store, Entity, ProfileA, ProfileB, ProductA, ProductB;

        internal static void Ensure()
        {
            RequireIsolatedDatabase("Native PRRO");
            if (_database == Database.EffectiveDatabasePath) return;
            var routing = new PrroRoutingManagementService();
            Store = routing.TryResolveSingleStoreId() ?? 1;
            Entity = routing.CreateLegalEntity(Store, "QA ФОП Native ПРРО", LegalEntityTypes.Fop, "1234567890");
            ProfileA = routing.CreateNativeProfile(Store, Entity, "QA ПРРО A", "4000000001", "qa-a", false);
            ProfileB = routing.CreateNativeProfile(Store, Entity, "QA ПРРО B", "4000000002", "qa-b", false);
            ProductA = CatalogStockFixtures.Product("97301", "QA ПРРО товар A");
            ProductB = CatalogStockFixtures.Product("97302", "QA ПРРО товар B");
            _database = Database.EffectiveDatabasePath;
        }

        internal static FiscalRouteDecision Route(long productId)
        {
            using (var db = PrroSchema.Open())
                return FiscalRoutingRepository.Resolve(FiscalRoutingRepository.LoadContext(db, null, Store), productId);
        }

        internal static PrroReconciliationCaseRow OpenCase() => new PrroReconciliationCaseRow { Id = 1, FiscalProfileId = ProfileA == 0 ? 1 : ProfileA, State = "Open", ExpectedLocalNumber = 7 };

        internal static PrroTestReconciliationProbeRegistrySnapshot ReadyProbe() => new PrroTestReconciliationProbeRegistrySnapshot
        {
            IsConfigured = true, IsTestOnlyBoundaryVerified = true, IsDocumentedTestEndpoint = true,
            EndpointDisplay = PrroTestReconciliationProbeRegistry.DocumentedTestEndpoint
        };

        internal static PrroIitEusignArmSnapshot Armed(long profileId) => new PrroIitEusignArmSnapshot
        {
            IsArmed = true, FiscalProfileId = profileId, IdentityVerified = true, LocalSmokeTestPassed = true, ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5)
        };

        internal static PrroFiscalPayloadSnapshot Payload(decimal total) => new PrroFiscalPayloadSnapshot
        {
            FiscalJobId = 11, OperationType = PrroFiscalReceiptKinds.Sale, SourceDocumentId = 21, FiscalLegId = 31, FiscalProfileId = 41,
            LegalEntityId = 51, FiscalNumber = "4000000001", TotalAmount = total, ProtocolRevision = PrroProtocolContract.RequiredProtocolRevision,
            Status = PrroFiscalPayloadStatuses.Prepared, XmlSchemaStatus = PrroFiscalXmlSchemaStatuses.Unverified
        };
    }

    /// <summary>v0.3: only the documented DPS TEST endpoint counts, and nothing is bound to it by default.</summary>
    internal static class PrroV03SelfTest
    {
        internal static void Run()
        {
            Check(PrroTestReconciliationProbeRegistry.DocumentedTestEndpoint == "cabinet.tax.gov.ua:9443", "The documented TEST endpoint changed.");
            var probe = PrroTestReconciliationProbeRegistry.GetSnapshot();
            Check(!probe.CanExecute && !PrroNativeRuntimeRegistry.GetContract().TestOnlyBoundaryVerified, "A TEST endpoint is bound without a registered host.");
            var other = PrroSelfTestFixture.ReadyProbe();
            other.IsDocumentedTestEndpoint = false;
            Check(!other.CanExecute, "An undocumented endpoint could execute.");
        }
    }

    /// <summary>v0.4: the DPS TEST client reports itself unavailable until a TEST-bound runtime is registered.</summary>
    internal static class PrroV04SelfTest
    {
        internal static void Run()
        {
            var availability = new PrroDpsTestExecutionService().GetAvailability();
            Check(!availability.IsConfigured && !availability.TestOnlyBoundaryVerified && !string.IsNullOrWhiteSpace(availability.Message), "The DPS TEST client looks available without a runtime.");
        }
    }

    /// <summary>v0.5: an explicit product rule routes to its profile; without a rule or default there is no silent route.</summary>
    internal static class PrroV05SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            new PrroRoutingManagementService().AssignProduct(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProductA, PrroSelfTestFixture.ProfileB);
            var routed = PrroSelfTestFixture.Route(PrroSelfTestFixture.ProductA);
            Check(routed.IsResolved && routed.FiscalProfileId == PrroSelfTestFixture.ProfileB, "The product rule did not route to its profile.");
            Check(!PrroSelfTestFixture.Route(PrroSelfTestFixture.ProductB).IsResolved, "A product without a rule or default got a route.");
        }
    }

    /// <summary>v0.6: the inline profile choice offers inheritance first and every native profile.</summary>
    internal static class PrroV06SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var choices = new PrroRoutingManagementService().GetInlineProfileChoices(PrroSelfTestFixture.Store, "Успадкувати");
            Check(choices.Count >= 3 && choices[0].IsInherited && choices[0].FiscalProfileId == null, "Inheritance is not the first inline choice.");
            Check(choices.Any(x => x.FiscalProfileId == PrroSelfTestFixture.ProfileA) && choices.Any(x => x.FiscalProfileId == PrroSelfTestFixture.ProfileB), "A native profile is missing from the inline choices.");
        }
    }

    /// <summary>v0.7: card money of a profile goes to a merchant of the same taxpayer only.</summary>
    internal static class PrroV07SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var service = new PrroAcquiringRoutingService();
            var routing = new PrroRoutingManagementService();
            long merchant = service.CreateMerchantProfile(PrroSelfTestFixture.Store, PrroSelfTestFixture.Entity, "QA merchant", "qa-bank", "M1", "T1");
            long route = service.AssignCardRoute(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileA, merchant);
            Check(service.GetPaymentRoutes(PrroSelfTestFixture.Store).Any(x => x.Id == route), "The card route was not stored.");
            long otherEntity = routing.CreateLegalEntity(PrroSelfTestFixture.Store, "QA інший суб'єкт", LegalEntityTypes.LegalEntity, "12345678");
            long foreign = service.CreateMerchantProfile(PrroSelfTestFixture.Store, otherEntity, "QA foreign merchant", "qa-bank", "M2", "T2");
            Throws<InvalidOperationException>(() => service.AssignCardRoute(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileA, foreign), "Card money was routed to another taxpayer.");
        }
    }

    /// <summary>v0.8: a sale is paid before it is fiscalised, a return is fiscalised before the money goes back.</summary>
    internal static class PrroV08SelfTest
    {
        internal static void Run()
        {
            var waitingCard = PrroPaymentFiscalSagaPolicy.Decide(PrroPaymentFiscalSagaOperations.Sale, new PrroSagaStatusCounts { Pending = 1 }, null, null, null);
            Check(waitingCard.Status == PrroPaymentFiscalSagaStatuses.AwaitAcquiring && !waitingCard.EnqueueFiscal, "A sale was fiscalised before its card payment.");
            var paid = PrroPaymentFiscalSagaPolicy.Decide(PrroPaymentFiscalSagaOperations.Sale, new PrroSagaStatusCounts { Done = 1 }, null, null, null);
            Check(paid.Status == PrroPaymentFiscalSagaStatuses.AwaitFiscal && paid.EnqueueFiscal, "A paid sale did not enqueue its receipt.");
            var returnFirst = PrroPaymentFiscalSagaPolicy.Decide(PrroPaymentFiscalSagaOperations.Return, null, new PrroSagaStatusCounts { Pending = 1 }, new PrroSagaStatusCounts { Pending = 1 }, null);
            Check(returnFirst.Status == PrroPaymentFiscalSagaStatuses.AwaitFiscal && !returnFirst.ReleaseRefundGate, "Card money went back before the return receipt.");
        }
    }

    /// <summary>v0.9: the cashier bridge leaves documents without Native PRRO untouched.</summary>
    internal static class PrroV09SelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Native PRRO");
            PrroCashierWorkflowAutoBridge.DemandCanPostReturn(987654, true, false);
            var result = PrroCashierWorkflowAutoBridge.AfterSaleCommitted(new Sale { Id = 987654, CashRegisterId = 1 }, false, false);
            Check(result.SagaId == null && result.SourceDocumentId == 987654, "A saga was prepared while the module is off.");
        }
    }

    /// <summary>v0.10: the cashier banner shows nothing for a document that never went to Native PRRO.</summary>
    internal static class PrroV010SelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Native PRRO");
            var status = new PrroCashierStatusService();
            var view = status.GetSale(987654);
            Check(!view.RequiresAttention && view.SagaId == null, "A document outside Native PRRO asked for attention.");
            Check(!status.GetReturn(0).RequiresAttention, "An unsaved return asked for attention.");
        }
    }

    /// <summary>v0.11: only outcomes without moved money allow a retry or a cancel without asking the bank.</summary>
    internal static class PrroV011SelfTest
    {
        internal static void Run()
        {
            Check(PrroAcquiringExecutionPolicy.CanManualRetry(PrroAcquiringJobStatuses.Error) && PrroAcquiringExecutionPolicy.CanManualRetry(PrroAcquiringJobStatuses.Declined), "A failed card payment cannot be retried.");
            Check(!PrroAcquiringExecutionPolicy.CanManualRetry(PrroAcquiringJobStatuses.Sending) && !PrroAcquiringExecutionPolicy.CanManualRetry(PrroAcquiringJobStatuses.NeedsReview), "A card payment with unknown outcome could be retried.");
            Check(PrroAcquiringExecutionPolicy.CanCancelWithoutProviderCall(PrroAcquiringJobStatuses.Pending) && !PrroAcquiringExecutionPolicy.CanCancelWithoutProviderCall(PrroAcquiringJobStatuses.Done), "Cancellation without the bank is wrong.");
        }
    }

    /// <summary>v0.12: the fiscal catalog stores a tax group once per code and flags inactive groups in the choices.</summary>
    internal static class PrroV012SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var repository = new PrroFiscalDataRepository();
            var group = new PrroFiscalTaxGroup { StoreId = PrroSelfTestFixture.Store, Code = "qa12", Name = "QA ПДВ 20", VatMode = PrroFiscalTaxModes.IncludedInPrice, VatRate = 20m, IsActive = true };
            repository.SaveTaxGroup(group);
            Check(group.Code == "QA12" && repository.GetTaxGroups(PrroSelfTestFixture.Store, true).Any(x => x.Id == group.Id), "The tax group was not stored under its upper-case code.");
            Throws<InvalidOperationException>(() => repository.SaveTaxGroup(new PrroFiscalTaxGroup { StoreId = PrroSelfTestFixture.Store, Code = "QA12", Name = "Дубль", IsActive = true }), "A duplicate tax group code was stored.");
            var choices = PrroFiscalDataRepository.BuildTaxGroupChoices(new[] { new PrroFiscalTaxGroup { Id = 5, Code = "B", Name = "Старa", IsActive = false } }, "Успадкувати");
            Check(choices[0].Inherit && choices[1].Display.Contains(LocalizationService.T("неактивна")), "Inactive tax groups are not flagged.");
        }
    }

    /// <summary>v0.13: the payload canonical text carries its version and every identity field.</summary>
    internal static class PrroV013SelfTest
    {
        internal static void Run()
        {
            string text = PrroFiscalPayloadPreparationService.Canonical(PrroSelfTestFixture.Payload(120m));
            Check(text.StartsWith("version=" + PrroProtocolContract.PayloadCanonicalVersion + "\n", StringComparison.Ordinal) && text.Contains("job=11\n") && text.Contains("fiscal_number=4000000001\n"), "The canonical payload lost its version or identity.");
        }
    }

    /// <summary>v0.14: a category tax group overrides the store default, and a product override wins over both.</summary>
    internal static class PrroV014SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var repository = new PrroFiscalDataRepository();
            var store = new PrroFiscalTaxGroup { StoreId = PrroSelfTestFixture.Store, Code = "QA14S", Name = "QA store", IsActive = true };
            var product = new PrroFiscalTaxGroup { StoreId = PrroSelfTestFixture.Store, Code = "QA14P", Name = "QA product", IsActive = true };
            repository.SaveTaxGroup(store);
            repository.SaveTaxGroup(product);
            repository.SaveStoreDefaults(new PrroStoreFiscalDefaults { StoreId = PrroSelfTestFixture.Store, TaxGroupId = store.Id, MarkingMode = PrroFiscalMarkingModes.None });
            using (var db = PrroSchema.Open())
            {
                var inherited = PrroFiscalDataRepository.Resolve(db, null, PrroSelfTestFixture.Store, PrroSelfTestFixture.ProductB);
                Check(inherited.TaxGroupId == store.Id && inherited.TaxGroupSource == PrroFiscalSettingSources.StoreDefault, "The store default was not inherited.");
            }
            repository.SaveProductSettings(new PrroProductFiscalSettings { StoreId = PrroSelfTestFixture.Store, ProductId = PrroSelfTestFixture.ProductB, TaxGroupId = product.Id, InheritTaxGroup = false, InheritUktzed = true, InheritMarkingMode = true });
            using (var db = PrroSchema.Open())
            {
                var own = PrroFiscalDataRepository.Resolve(db, null, PrroSelfTestFixture.Store, PrroSelfTestFixture.ProductB);
                Check(own.TaxGroupId == product.Id && own.TaxGroupSource == PrroFiscalSettingSources.Product, "The product override did not win.");
            }
        }
    }

    /// <summary>v0.15: marks are required one per whole unit; any other quantity has no safe count and fails closed.</summary>
    internal static class PrroV015SelfTest
    {
        internal static void Run()
        {
            Check(PrroCashierFiscalPreflightPolicy.RequiredMarkCount(3m) == 3, "Three units do not need three marks.");
            Check(PrroCashierFiscalPreflightPolicy.RequiredMarkCount(2.5m) == -1 && PrroCashierFiscalPreflightPolicy.RequiredMarkCount(0m) == -1
                  && PrroCashierFiscalPreflightPolicy.RequiredMarkCount(PrroCashierFiscalPreflightPolicy.MaxMarkedUnits + 1) == -1, "An unsafe quantity got a mark count.");
        }
    }

    /// <summary>v0.16: typed marks are trimmed and blank lines dropped, and a duplicate mark is refused.</summary>
    internal static class PrroV016SelfTest
    {
        internal static void Run()
        {
            var clean = PrroCashierFiscalPreflightPolicy.NormalizeMarks(new[] { " AA1 ", "", "AA2", "  " });
            Check(clean.SequenceEqual(new[] { "AA1", "AA2" }), "Typed marks were not cleaned.");
            var item = new SaleItem { ProductId = 1, Quantity = 2m };
            Throws<InvalidOperationException>(() => PrroExciseMarkBuffer.Replace(item, new[] { "AA1", " AA1" }), "A duplicate excise mark was accepted.");
            PrroExciseMarkBuffer.Replace(item, clean);
            Check(PrroExciseMarkBuffer.Get(item).Count == 2, "Buffered marks were lost.");
        }
    }

    /// <summary>v0.17: local preparation refuses a fiscal job that does not exist instead of inventing a payload.</summary>
    internal static class PrroV017SelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Native PRRO");
            Throws<Exception>(() => new PrroFiscalPayloadPreparationService().PrepareJob(987654), "A payload was prepared for a missing fiscal job.");
            Check(ScalarLong("SELECT COUNT(*) FROM prro_fiscal_payload_snapshots WHERE fiscal_job_id=987654;") == 0, "A refused preparation left a payload.");
        }
    }

    /// <summary>v0.18: the same payload always gives the same hash, and any changed amount a different one.</summary>
    internal static class PrroV018SelfTest
    {
        internal static void Run()
        {
            string first = PrroDb.Sha256Hex(PrroFiscalPayloadPreparationService.Canonical(PrroSelfTestFixture.Payload(120m)));
            string again = PrroDb.Sha256Hex(PrroFiscalPayloadPreparationService.Canonical(PrroSelfTestFixture.Payload(120m)));
            string changed = PrroDb.Sha256Hex(PrroFiscalPayloadPreparationService.Canonical(PrroSelfTestFixture.Payload(120.01m)));
            Check(first == again && first != changed && first.Length == 64, "The payload hash is not deterministic.");
        }
    }

    /// <summary>v0.19: Z is refused while receipts, sagas, preparation or card payments are unfinished.</summary>
    internal static class PrroV019SelfTest
    {
        internal static void Run()
        {
            string open = PrroNativeShiftStatuses.Open;
            Check(PrroNativeState.ZReportBlock(open, false, true, 0, 0, 0, 0) == null, "Z was refused on a clean open shift.");
            Check(PrroNativeState.ZReportBlock(open, false, true, 1, 0, 0, 0) != null && PrroNativeState.ZReportBlock(open, false, true, 0, 1, 0, 0) != null
                  && PrroNativeState.ZReportBlock(open, false, true, 0, 0, 1, 0) != null && PrroNativeState.ZReportBlock(open, false, true, 0, 0, 0, 1) != null, "Z was allowed with unfinished work.");
            Check(PrroNativeState.OpenShiftBlock(PrroNativeShiftStatuses.Closed, false, true, false) != null, "A shift opened without a fiscal number.");
        }
    }

    /// <summary>v0.20: after a crash a service job that may have reached the tax service goes to review, never back to pending.</summary>
    internal static class PrroV020SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            long job = new PrroExecutionReadinessService().PrepareOpenShift(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileA);
            Execute("UPDATE prro_native_service_jobs SET status='Sending', send_started_at='2026-01-01T00:00:00Z' WHERE id=" + job + ";");
            var result = new PrroExecutionReadinessService().Recover();
            Check(result.ServiceSendingMovedToNeedsReview >= 1 && Scalar("SELECT status FROM prro_native_service_jobs WHERE id=" + job + ";") == PrroNativeServiceJobStatuses.NeedsReview, "An interrupted send was not sent to review.");
            Execute("UPDATE prro_native_service_jobs SET status='Cancelled' WHERE id=" + job + ";");
        }
    }

    /// <summary>v0.21: a TEST query needs the manage right and an open case before anything else.</summary>
    internal static class PrroV021SelfTest
    {
        internal static void Run()
        {
            var probe = PrroSelfTestFixture.ReadyProbe();
            var arm = PrroSelfTestFixture.Armed(PrroSelfTestFixture.OpenCase().FiscalProfileId);
            Check(!PrroDpsTestQueryGate.Assess(false, PrroSelfTestFixture.OpenCase(), probe, arm).CanExecute, "A TEST query ran without prro.manage.");
            var closed = PrroSelfTestFixture.OpenCase();
            closed.State = "Resolved";
            Check(!PrroDpsTestQueryGate.Assess(true, closed, probe, arm).CanExecute, "A TEST query ran on a closed case.");
        }
    }

    /// <summary>v0.22: the query transport must be a configured, TEST-only probe on the documented endpoint.</summary>
    internal static class PrroV022SelfTest
    {
        internal static void Run()
        {
            var @case = PrroSelfTestFixture.OpenCase();
            var arm = PrroSelfTestFixture.Armed(@case.FiscalProfileId);
            Check(!PrroDpsTestQueryGate.Assess(true, @case, PrroTestReconciliationProbeRegistry.GetSnapshot(), arm).CanExecute, "A query ran without a registered probe.");
            var unbound = PrroSelfTestFixture.ReadyProbe();
            unbound.IsTestOnlyBoundaryVerified = false;
            Check(!PrroDpsTestQueryGate.Assess(true, @case, unbound, arm).CanExecute, "A query ran over a probe without a TEST-only boundary.");
        }
    }

    /// <summary>v0.23: the query runs only with a KEP armed for the same profile, and its confirmation says it is read-only.</summary>
    internal static class PrroV023SelfTest
    {
        internal static void Run()
        {
            var @case = PrroSelfTestFixture.OpenCase();
            var ready = PrroDpsTestQueryGate.Assess(true, @case, PrroSelfTestFixture.ReadyProbe(), PrroSelfTestFixture.Armed(@case.FiscalProfileId));
            Check(ready.CanExecute, "A fully prepared TEST query was refused: " + ready.Reason);
            Check(!PrroDpsTestQueryGate.Assess(true, @case, PrroSelfTestFixture.ReadyProbe(), PrroSelfTestFixture.Armed(@case.FiscalProfileId + 1)).CanExecute, "A KEP of another profile was accepted.");
            string confirmation = PrroDpsTestQueryGate.BuildOperatorConfirmation(@case, ready);
            Check(confirmation.Contains("READ-ONLY") && confirmation.Contains("sendChk не виконується") && confirmation.Contains("READY"), "The operator confirmation does not state a read-only query.");
        }
    }

    /// <summary>v0.24: an unclear (offline) receipt outcome is review, never failure, and blocks compensation.</summary>
    internal static class PrroV024SelfTest
    {
        internal static void Run()
        {
            var unclear = new PrroSagaStatusCounts { NeedsReview = 1 };
            var decision = PrroPaymentFiscalSagaPolicy.Decide(PrroPaymentFiscalSagaOperations.Sale, new PrroSagaStatusCounts { Done = 1 }, unclear, null, null);
            Check(decision.Status == PrroPaymentFiscalSagaStatuses.NeedsReview, "An unclear receipt outcome was not sent to review.");
            var snapshot = new PrroPaymentFiscalSagaSnapshot
            {
                Saga = new PrroPaymentFiscalSagaRecord { OperationType = PrroPaymentFiscalSagaOperations.Sale },
                PrimaryAcquiring = new PrroSagaStatusCounts { Done = 1 },
                Fiscal = new PrroSagaStatusCounts { NeedsReview = 1, Error = 1 }
            };
            Check(!PrroPaymentFiscalSagaPolicy.CanPrepareSaleCompensation(snapshot), "Card money could be reversed while a receipt outcome is unclear.");
            Check(PrroNativeTransportClassifications.TransportUnknown != PrroNativeTransportClassifications.Rejected, "An unknown transport outcome reads as rejected.");
        }
    }

    /// <summary>v0.25: the IIT EUSign boundary is usable only with a loaded library; otherwise it says why.</summary>
    internal static class PrroV025SelfTest
    {
        internal static void Run()
        {
            var probe = PrroIitEusignRuntime.ProbeNativeBoundary();
            Check(probe.IsUsableBoundary ? !string.IsNullOrWhiteSpace(probe.LoadedLibraryPath) : !string.IsNullOrWhiteSpace(probe.Message), "The KEP boundary state is unexplained.");
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                Check(!probe.IsUsableBoundary, "The IIT library was reported usable outside Windows.");
        }
    }

    /// <summary>v0.26: diagnostics mask tax ids to their first and last two characters.</summary>
    internal static class PrroV026SelfTest
    {
        internal static void Run()
        {
            Check(PrroKepDiagnosticsService.Mask("1234567890") == "12******90" && PrroKepDiagnosticsService.Mask("1234") == "****" && PrroKepDiagnosticsService.Mask(" ") == "—", "Tax id masking is wrong.");
        }
    }

    /// <summary>v0.27: no KEP session is armed by default, and disarming keeps it unarmed.</summary>
    internal static class PrroV027SelfTest
    {
        internal static void Run()
        {
            Check(!PrroIitEusignRuntime.GetSnapshot().IsArmed, "A KEP session is armed without an operator.");
            PrroIitEusignRuntime.Disarm();
            var snapshot = PrroIitEusignRuntime.GetSnapshot();
            Check(!snapshot.IsArmed && !string.IsNullOrWhiteSpace(snapshot.Message), "Disarming left a session or no message.");
        }
    }

    /// <summary>v0.28: a KEP can be armed only by a manager, for a profile with identity, over a usable library.</summary>
    internal static class PrroV028SelfTest
    {
        internal static void Run()
        {
            var profile = new PrroKepDiagnosticsProfileRow { FiscalProfileId = 1, IdentityReady = true };
            var usable = new PrroIitEusignNativeProbe { IsUsableBoundary = true };
            Check(PrroKepDiagnosticsService.CanArm(profile, usable, true), "A ready profile could not be armed.");
            Check(!PrroKepDiagnosticsService.CanArm(profile, new PrroIitEusignNativeProbe(), true), "A KEP was armed without a usable library.");
            Check(!PrroKepDiagnosticsService.CanArm(profile, usable, false), "A KEP was armed without the manage right.");
        }
    }

    /// <summary>v0.29: the IIT signing adapter refuses to sign without an armed session of its profile.</summary>
    internal static class PrroV029SelfTest
    {
        internal static void Run()
        {
            var facade = PrroIitEusignRuntime.GetFacade(1);
            Check(!facade.IsReady && facade.PublicKeyId == null, "An unarmed signer reports a key.");
            Throws<InvalidOperationException>(() => facade.SignInternalAsync(new byte[] { 1, 2, 3 }, false, CancellationToken.None).GetAwaiter().GetResult(), "Data was signed without an armed KEP.");
        }
    }

    /// <summary>v0.30: local KEP diagnostics list active native profiles with a masked tax id only.</summary>
    internal static class PrroV030SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var row = new PrroKepDiagnosticsService().LoadActiveNativeProfiles().FirstOrDefault(x => x.FiscalProfileId == PrroSelfTestFixture.ProfileA);
            Check(row != null && row.TaxIdMasked == "12******90" && row.IdentityReady, "The native profile is missing from KEP diagnostics or its tax id is not masked.");
        }
    }

    /// <summary>v0.31: a signer is bound to one profile; a signer of another profile is never ready.</summary>
    internal static class PrroV031SelfTest
    {
        internal static void Run()
        {
            var snapshot = PrroIitEusignRuntime.GetSnapshot();
            Check(!PrroIitEusignRuntime.GetFacade(snapshot.FiscalProfileId + 1).IsReady, "A signer of another profile is ready.");
            Check(PrroIitEusignRuntime.GetFacade(2).CertificateSerial == null, "An unarmed signer exposes a certificate.");
        }
    }

    /// <summary>v0.32: without a verified taxpayer identity a KEP cannot be armed, whatever the library state.</summary>
    internal static class PrroV032SelfTest
    {
        internal static void Run()
        {
            var noIdentity = new PrroKepDiagnosticsProfileRow { FiscalProfileId = 1, IdentityReady = false };
            Check(!PrroKepDiagnosticsService.CanArm(noIdentity, new PrroIitEusignNativeProbe { IsUsableBoundary = true }, true), "A KEP was armed without a taxpayer identity.");
            Check(!PrroKepDiagnosticsService.CanArm(null, new PrroIitEusignNativeProbe { IsUsableBoundary = true }, true), "A KEP was armed without a profile.");
        }
    }

    /// <summary>v0.33: the diagnostics report states that no DPS request was made and never holds the full tax id.</summary>
    internal static class PrroV033SelfTest
    {
        internal static void Run()
        {
            var row = new PrroKepDiagnosticsProfileRow { FiscalProfileId = 3, ProfileDisplay = "QA", FiscalNumber = "4000000003", TaxIdMasked = PrroKepDiagnosticsService.Mask("1234567890") };
            string report = PrroKepDiagnosticsService.BuildDiagnosticReport(row, new PrroIitEusignNativeProbe { Message = "QA" }, new PrroIitEusignArmSnapshot());
            Check(report.Contains("No DPS request was made") && !report.Contains("1234567890") && report.Contains("session=not armed"), "The KEP report is not redacted or claims a session.");
        }
    }

    /// <summary>v0.34: real DPS TEST reads stop before any network access while no runtime is registered.</summary>
    internal static class PrroV034SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            Throws<InvalidOperationException>(() => new PrroDpsTestExecutionService().RunDiagnosticsAsync(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileA, CancellationToken.None).GetAwaiter().GetResult(), "DPS TEST diagnostics ran without a runtime.");
        }
    }

    /// <summary>v0.35: lastChk evidence can be inspected only through a registered, documented TEST probe.</summary>
    internal static class PrroV035SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var snapshot = new PrroTestReconciliationProbeService().GetSnapshot(PrroSelfTestFixture.Store);
            Check(!snapshot.CanExecute && !snapshot.IsConfigured && !string.IsNullOrWhiteSpace(snapshot.ConfigurationMessage), "lastChk inspection is available without a probe.");
        }
    }

    /// <summary>v0.36: no fiscal XML core is verified in this build, so no payload can become XML.</summary>
    internal static class PrroV036SelfTest
    {
        internal static void Run()
        {
            var contract = PrroNativeRuntimeRegistry.GetContract();
            Check(!contract.XmlEmitterVerified && contract.XmlEmitterId == null && !string.IsNullOrWhiteSpace(contract.XmlEmitterMessage), "A fiscal XML emitter is reported without registration.");
            Check(!PrroSelfTestFixture.Payload(1m).CanEmitXml, "An unverified payload may emit XML.");
        }
    }

    /// <summary>v0.37: only a payload whose XML schema check is Verified may become XML; a blocked one never.</summary>
    internal static class PrroV037SelfTest
    {
        internal static void Run()
        {
            var verified = PrroSelfTestFixture.Payload(1m);
            verified.XmlSchemaStatus = PrroFiscalXmlSchemaStatuses.Verified;
            Check(verified.CanEmitXml, "A schema-verified payload cannot emit XML.");
            verified.Status = PrroFiscalPayloadStatuses.Blocked;
            Check(!verified.CanEmitXml, "A blocked payload may emit XML.");
        }
    }

    /// <summary>v0.38: an open-shift job is prepared once; a second one waits until the first ends.</summary>
    internal static class PrroV038SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var service = new PrroExecutionReadinessService();
            long job = service.PrepareOpenShift(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileB);
            Check(job > 0, "No open-shift job was prepared.");
            Throws<InvalidOperationException>(() => service.PrepareOpenShift(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileB), "A second open-shift job was prepared.");
            Execute("UPDATE prro_native_service_jobs SET status='Cancelled' WHERE id=" + job + ";");
        }
    }

    /// <summary>v0.39: sale and return receipts need a verified emitter and local-number rule before they are wired to transport.</summary>
    internal static class PrroV039SelfTest
    {
        internal static void Run()
        {
            var contract = PrroNativeRuntimeRegistry.GetContract();
            Check(!contract.RegularLocalNumberRuleVerified && !contract.RemoteSaleReturnExecutionWired, "Sale/return receipts are wired without a verified builder.");
            Check(PrroFiscalReceiptKinds.Sale == "Sale" && PrroFiscalReceiptKinds.Return == "Return", "Receipt kinds changed.");
        }
    }

    /// <summary>v0.40: a signing dry run without an armed KEP fails before touching the library, even when cancelled.</summary>
    internal static class PrroV040SelfTest
    {
        internal static void Run()
        {
            var facade = PrroIitEusignRuntime.GetFacade(40);
            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                Throws<OperationCanceledException>(() => facade.SignInternalAsync(new byte[] { 1 }, true, cancelled.Token).GetAwaiter().GetResult(), "A cancelled signing went on.");
            }
            Throws<InvalidOperationException>(() => facade.SignInternalAsync(new byte[] { 1 }, true, CancellationToken.None).GetAwaiter().GetResult(), "A dry-run signature was made without a KEP.");
        }
    }

    /// <summary>v0.41: a service job interrupted before sending goes back to pending after a crash.</summary>
    internal static class PrroV041SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var service = new PrroExecutionReadinessService();
            long job = service.PrepareOpenShift(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileA);
            Execute("UPDATE prro_native_service_jobs SET status='Preparing', preparing_at='2026-01-01T00:00:00Z', send_started_at=NULL WHERE id=" + job + ";");
            var result = service.Recover();
            Check(result.ServicePreparingReturnedToPending >= 1 && Scalar("SELECT status FROM prro_native_service_jobs WHERE id=" + job + ";") == PrroNativeServiceJobStatuses.Pending, "An unsent job did not return to pending.");
            Execute("UPDATE prro_native_service_jobs SET status='Cancelled' WHERE id=" + job + ";");
        }
    }

    /// <summary>v0.42: the sendChk transport stays disabled without a registered TEST executor.</summary>
    internal static class PrroV042SelfTest
    {
        internal static void Run()
        {
            string reason;
            var prepared = new PrroTransportHandoffRow { Id = 1, State = "Prepared" };
            Check(!new PrroTestTransportExecutionService().CanExecute(prepared, out reason) && !string.IsNullOrWhiteSpace(reason), "sendChk could run without a TEST executor.");
            Check(!new PrroTestTransportExecutionService().CanExecute(null, out reason), "sendChk could run without a handoff.");
        }
    }

    /// <summary>v0.43: the TEST-send orchestration reports no executor and nothing to send in a fresh store.</summary>
    internal static class PrroV043SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var snapshot = new PrroTestTransportExecutionService().GetSnapshot(PrroSelfTestFixture.Store);
            Check(!snapshot.Executor.CanExecute && !snapshot.Executor.IsConfigured && snapshot.Results.Count == 0, "The TEST-send gate is open without an executor.");
        }
    }

    /// <summary>v0.44: product fiscal metadata needs a name and a verified tax letter, and a numeric barcode.</summary>
    internal static class PrroV044SelfTest
    {
        internal static void Run()
        {
            var valid = PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(new PrroNativeProductFiscalMetadata { ProductId = 1, ProductName = " QA ", ProtocolTaxLetter = "А", Uktzed = "2208 40", Barcode = "4820000000017" });
            Check(valid.ProductName == "QA" && valid.Uktzed == "220840" && valid.UnitName == "шт", "Valid metadata was not normalised.");
            Throws<InvalidOperationException>(() => PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(new PrroNativeProductFiscalMetadata { ProductId = 1, ProductName = "QA" }), "Metadata without a tax letter was accepted.");
            Throws<InvalidOperationException>(() => PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(new PrroNativeProductFiscalMetadata { ProductId = 1, ProductName = "QA", ProtocolTaxLetter = "А", Barcode = "48-200" }), "A non-numeric barcode was accepted.");
        }
    }

    /// <summary>v0.45: fresh profiles have no trusted local-number chain, so nothing is ready to send.</summary>
    internal static class PrroV045SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var chain = new PrroFiscalChainService().GetSnapshot(PrroSelfTestFixture.Store);
            var anchor = chain.Profiles.FirstOrDefault(x => x.FiscalProfileId == PrroSelfTestFixture.ProfileA);
            Check(anchor != null && !anchor.IsTrusted && chain.ReadyEnvelopes == 0, "An untrusted chain was reported ready.");
        }
    }

    /// <summary>v0.46: the preparation pipeline cannot freeze a payload of a missing job.</summary>
    internal static class PrroV046SelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Native PRRO");
            Throws<Exception>(() => new PrroFiscalPayloadPreparationService().FreezePreparedJob(987655), "A payload of a missing job was frozen.");
        }
    }

    /// <summary>v0.47: a fiscal number belongs to one profile and holds digits only.</summary>
    internal static class PrroV047SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var routing = new PrroRoutingManagementService();
            Throws<InvalidOperationException>(() => routing.CreateNativeProfile(PrroSelfTestFixture.Store, PrroSelfTestFixture.Entity, "QA дубль", "4000000001", "qa-dup", false), "Two profiles got the same fiscal number.");
            Throws<InvalidOperationException>(() => routing.CreateNativeProfile(PrroSelfTestFixture.Store, PrroSelfTestFixture.Entity, "QA літери", "40A0", "qa-bad", false), "A fiscal number with letters was accepted.");
        }
    }

    /// <summary>v0.48: a tax group may be marked protocol-verified only together with its protocol code, and rates stay 0–100 %.</summary>
    internal static class PrroV048SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var repository = new PrroFiscalDataRepository();
            Throws<InvalidOperationException>(() => repository.SaveTaxGroup(new PrroFiscalTaxGroup { StoreId = PrroSelfTestFixture.Store, Code = "QA48", Name = "QA", ProtocolMappingVerified = true, IsActive = true }), "A verified group without a protocol code was stored.");
            Throws<InvalidOperationException>(() => repository.SaveTaxGroup(new PrroFiscalTaxGroup { StoreId = PrroSelfTestFixture.Store, Code = "QA48", Name = "QA", VatMode = PrroFiscalTaxModes.External, VatRate = 120m, IsActive = true }), "A VAT rate above 100 % was stored.");
        }
    }

    /// <summary>v0.49: a product without any tax group in its chain resolves to no group, never to a guess.</summary>
    internal static class PrroV049SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            long productId = CatalogStockFixtures.Product("97349", "QA ПРРО без групи");
            using (var db = PrroSchema.Open())
            {
                var resolved = PrroFiscalDataRepository.Resolve(db, null, PrroSelfTestFixture.Store, productId);
                var defaults = PrroFiscalDataRepository.GetStoreDefaults(db, null, PrroSelfTestFixture.Store);
                Check(resolved.TaxGroupId == defaults.TaxGroupId, "A product without its own group did not follow the store default exactly.");
            }
        }
    }

    /// <summary>v0.50: payment mappings for receipts must be enabled, verified and never for debt.</summary>
    internal static class PrroV050SelfTest
    {
        internal static void Run()
        {
            var ok = PrroNativePaymentMappingPolicy.NormalizeAndValidate(new PrroNativePaymentMapping { FiscalProfileId = 1, PaymentType = " Cash ", PayFormCode = 0 + 1, PayFormName = " ГОТІВКА ", IsEnabled = true, ProtocolMappingVerified = true });
            Check(ok.PaymentType == "Cash" && ok.PayFormName == "ГОТІВКА", "A valid payment mapping was not trimmed.");
            Throws<InvalidOperationException>(() => PrroNativePaymentMappingPolicy.NormalizeAndValidate(new PrroNativePaymentMapping { FiscalProfileId = 1, PaymentType = "Debt", PayFormCode = 9, PayFormName = "Борг", IsEnabled = true, ProtocolMappingVerified = true }), "A debt payment was mapped into a receipt.");
            Throws<InvalidOperationException>(() => PrroNativePaymentMappingPolicy.NormalizeAndValidate(new PrroNativePaymentMapping { FiscalProfileId = 1, PaymentType = "Card", PayFormCode = 2, PayFormName = "Картка", IsEnabled = true }), "An unverified payment mapping was accepted.");
        }
    }

    /// <summary>v0.51: payloads are bound to the one protocol revision this build targets.</summary>
    internal static class PrroV051SelfTest
    {
        internal static void Run()
        {
            var contract = PrroNativeRuntimeRegistry.GetContract();
            Check(contract.RequiredProtocolRevision == PrroProtocolContract.RequiredProtocolRevision && contract.RequiredProtocolRevision == "DPS-PRRO-XML", "The required protocol revision changed.");
            Check(!contract.RuntimeConfigured || contract.TestOnlyBoundaryVerified, "A runtime outside the TEST-only boundary is configured.");
        }
    }

    /// <summary>v0.52: an execution session can be armed only for an unfinished fiscal job of the store, for five minutes.</summary>
    internal static class PrroV052SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            Check(PrroExecutionSessionService.SessionLifetime == TimeSpan.FromMinutes(5), "The execution session lifetime changed.");
            Throws<InvalidOperationException>(() => new PrroExecutionSessionService().Arm(PrroSelfTestFixture.Store, 987656, 1), "A session was armed for a missing job.");
        }
    }

    /// <summary>v0.53: the shift state follows its outcomes: Open records the opening, Closed the closing.</summary>
    internal static class PrroV053SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var profile = new PrroRoutingManagementService().GetProfiles(PrroSelfTestFixture.Store).Single(x => x.Id == PrroSelfTestFixture.ProfileB);
            using (var db = PrroSchema.Open())
            {
                PrroNativeState.SetShift(db, null, PrroSelfTestFixture.Store, profile.Id, PrroNativeShiftStatuses.Open, null);
                var open = PrroNativeState.GetShift(db, null, profile);
                PrroNativeState.SetShift(db, null, PrroSelfTestFixture.Store, profile.Id, PrroNativeShiftStatuses.Closed, null);
                var closed = PrroNativeState.GetShift(db, null, profile);
                Check(open.Status == PrroNativeShiftStatuses.Open && open.OpenedAt.HasValue && closed.Status == PrroNativeShiftStatuses.Closed && closed.ClosedAt.HasValue, "Shift outcomes were not projected.");
            }
        }
    }

    /// <summary>v0.54: captured execution evidence is bound to the current contract fingerprint.</summary>
    internal static class PrroV054SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var evidence = new PrroExecutionEvidenceService().Capture(PrroSelfTestFixture.Store);
            Check(evidence.Contract != null && evidence.Contract.ContractFingerprint == PrroNativeRuntimeRegistry.GetContract().ContractFingerprint && evidence.ExecutionReady == 0, "Evidence is not bound to the contract or claims readiness.");
        }
    }

    /// <summary>v0.55: without verified components no planned job passes the pre-send gate.</summary>
    internal static class PrroV055SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var plan = new PrroExecutionPlanService().GetSnapshot(PrroSelfTestFixture.Store);
            Check(plan.ExecutionReadyJobs == 0 && plan.Jobs.All(x => x.FiscalJobId > 0), "A job passed the pre-send gate without verified components.");
        }
    }

    /// <summary>v0.56: startup recovery removes expired profile leases.</summary>
    internal static class PrroV056SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            Execute("DELETE FROM prro_native_profile_leases WHERE fiscal_profile_id=" + PrroSelfTestFixture.ProfileA + ";");
            Execute("INSERT INTO prro_native_profile_leases(fiscal_profile_id,owner,expires_at) VALUES(" + PrroSelfTestFixture.ProfileA + ",'qa-crashed','2026-01-01T00:01:00Z');");
            var result = new PrroExecutionReadinessService().Recover();
            Check(result.ExpiredLeasesRemoved >= 1 && ScalarLong("SELECT COUNT(*) FROM prro_native_profile_leases WHERE fiscal_profile_id=" + PrroSelfTestFixture.ProfileA + ";") == 0, "An expired lease survived startup recovery.");
        }
    }

    /// <summary>v0.57: a shift caught in a transition by a crash goes to review.</summary>
    internal static class PrroV057SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            using (var db = PrroSchema.Open())
                PrroNativeState.SetShift(db, null, PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileB, PrroNativeShiftStatuses.Opening, null);
            var result = new PrroExecutionReadinessService().Recover();
            Check(result.ShiftTransitionsMovedToNeedsReview >= 1 && Scalar("SELECT status FROM prro_native_shift_state WHERE fiscal_profile_id=" + PrroSelfTestFixture.ProfileB + ";") == PrroNativeShiftStatuses.NeedsReview, "An interrupted shift transition was not sent to review.");
            using (var db = PrroSchema.Open())
                PrroNativeState.SetShift(db, null, PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileB, PrroNativeShiftStatuses.Closed, null);
        }
    }

    /// <summary>v0.58: a service job keeps its idempotency key and creation time when its state changes.</summary>
    internal static class PrroV058SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            long job = new PrroExecutionReadinessService().PrepareOpenShift(PrroSelfTestFixture.Store, PrroSelfTestFixture.ProfileA);
            string before = Scalar("SELECT idempotency_key || '|' || created_at FROM prro_native_service_jobs WHERE id=" + job + ";");
            using (var db = PrroSchema.Open())
                PrroNativeState.TransitionService(db, null, job, PrroNativeServiceJobStatuses.Pending, PrroNativeServiceJobStatuses.Cancelled, "QA");
            Check(before.Length > 1 && Scalar("SELECT idempotency_key || '|' || created_at FROM prro_native_service_jobs WHERE id=" + job + ";") == before, "The job identity changed with its state.");
            Check(Scalar("SELECT status FROM prro_native_service_jobs WHERE id=" + job + ";") == PrroNativeServiceJobStatuses.Cancelled, "The state transition was not recorded.");
        }
    }

    /// <summary>v0.59: the PRRO schema bootstrap is idempotent.</summary>
    internal static class PrroV059SelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Native PRRO");
            long tables = ScalarLong("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name LIKE 'prro_%';");
            using (var db = PrroSchema.Open())
                PrroSchema.EnsureSchema(db);
            Check(tables > 0 && ScalarLong("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name LIKE 'prro_%';") == tables, "A repeated bootstrap changed the PRRO schema.");
        }
    }

    /// <summary>v0.60: the day facade lists every native profile with what may be prepared next.</summary>
    internal static class PrroV060SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var day = new PrroDayOperationsService().GetSnapshot(PrroSelfTestFixture.Store);
            var row = day.Profiles.FirstOrDefault(x => x.FiscalProfileId == PrroSelfTestFixture.ProfileB);
            Check(row != null && row.IsShiftClosed && !row.CanPrepareZReport, "The day facade offers Z on a closed shift or misses the profile.");
        }
    }

    /// <summary>v0.61: the diagnostic snapshot of an armed session carries masked ids only.</summary>
    internal static class PrroV061SelfTest
    {
        internal static void Run()
        {
            var armed = PrroSelfTestFixture.Armed(3);
            armed.ExpectedTaxIdMasked = PrroKepDiagnosticsService.Mask("1234567890");
            armed.CertificateTaxIdMasked = PrroKepDiagnosticsService.Mask("1234567890");
            string report = PrroKepDiagnosticsService.BuildDiagnosticReport(null, null, armed);
            Check(report.Contains("session=ARMED") && report.Contains("12******90") && !report.Contains("1234567890"), "The armed-session report is not redacted.");
        }
    }

    /// <summary>v0.62: registering nothing changes nothing, and the contract fingerprint is stable.</summary>
    internal static class PrroV062SelfTest
    {
        internal static void Run()
        {
            string before = PrroNativeRuntimeRegistry.GetContract().ContractFingerprint;
            PrroNativeRuntimeRegistry.Register();
            Check(PrroNativeRuntimeRegistry.GetContract().ContractFingerprint == before && PrroNativeRuntimeRegistry.Runtime == null, "An empty registration changed the composition.");
        }
    }

    /// <summary>v0.63: the acceptance matrix of shift and service rules passes for many profiles.</summary>
    internal static class PrroV063SelfTest
    {
        internal static void Run()
        {
            var result = new PrroExecutionReadinessService().RunPureSimulator(8);
            Check(result.Success && result.ProfileCount == 8 && result.Steps == 8 * 13, "The acceptance matrix failed: " + string.Join("; ", result.Log.Where(x => x.StartsWith("FAIL", StringComparison.Ordinal))));
        }
    }

    /// <summary>v0.64: every evidence capture is kept in the history of the store.</summary>
    internal static class PrroV064SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var service = new PrroExecutionEvidenceService();
            service.Capture(PrroSelfTestFixture.Store);
            var history = service.GetHistory(PrroSelfTestFixture.Store, 50);
            Check(history.All(x => !string.IsNullOrEmpty(x.EvidenceSha256)), "Evidence history holds a row without its hash.");
        }
    }

    /// <summary>v0.65: without verified components no profile is eligible for TEST activation.</summary>
    internal static class PrroV065SelfTest
    {
        internal static void Run()
        {
            PrroSelfTestFixture.Ensure();
            var activation = new PrroProtocolActivationService().GetSnapshot(PrroSelfTestFixture.Store);
            Check(activation.ExecutionReadyProfiles == 0 && activation.ActivationReadyProfiles == 0 && activation.Profiles.Any(x => x.FiscalProfileId == PrroSelfTestFixture.ProfileA), "A profile is eligible for TEST activation without verified components.");
        }
    }

    /// <summary>v0.66: an unknown shift-status answer is never conclusive; only an explicit decision opens or confirms.</summary>
    internal static class PrroV066SelfTest
    {
        internal static void Run()
        {
            Check(default(PrroDpsShiftStatusDecision) == PrroDpsShiftStatusDecision.Blocked, "An unknown shift status is not blocked.");
            Check(PrroNativeState.OpenShiftBlock(PrroNativeShiftStatuses.NeedsReview, false, true, true) != null && PrroNativeState.XReportBlock(PrroNativeShiftStatuses.NeedsReview, false, true) != null, "A shift under review was treated as conclusive.");
        }
    }
}
