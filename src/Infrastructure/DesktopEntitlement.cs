using System;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Whether this installation may record new business data. The decision follows the licence
    /// status of the edition (LiteEdition.Status for OutPOSt Lite): an activated licence allows
    /// writes, a running trial allows them until it ends, every other state blocks them. The
    /// policy is always on; Database attaches EntitlementSqlGuard to its connections with it.
    /// </summary>
    public static class DesktopEntitlement
    {
        private static readonly AsyncLocal<Func<TrialAccessDecision>> QaDecision = new AsyncLocal<Func<TrialAccessDecision>>();

        public static bool IsPolicyEnabled => true;

        /// <summary>Raised after a licence was imported or removed.</summary>
        public static event EventHandler Changed;

        public static void NotifyChanged()
        {
            var handler = Changed;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        public static TrialAccessDecision GetDecision()
        {
            var qa = QaDecision.Value;
            if (qa != null) return qa() ?? new TrialAccessDecision { State = TrialAccessState.ActivationRequired };
            return FromStatus(LiteEdition.Status());
        }

        internal static TrialAccessDecision FromStatus(OutpostLicenseStatus status)
        {
            if (status == null) return new TrialAccessDecision { State = TrialAccessState.ActivationRequired };
            switch (status.State)
            {
                case OutpostLicenseState.Activated:
                    return new TrialAccessDecision { State = TrialAccessState.Licensed };
                case OutpostLicenseState.TrialActive:
                    return status.Trial != null && status.Trial.State == TrialAccessState.TrialActive
                        ? status.Trial
                        : new TrialAccessDecision { State = TrialAccessState.TrialActive };
                case OutpostLicenseState.TrialExpired:
                    return new TrialAccessDecision { State = TrialAccessState.TrialExpired };
                case OutpostLicenseState.TrialClockReview:
                    return new TrialAccessDecision { State = TrialAccessState.ClockReview };
                default:
                    return new TrialAccessDecision { State = TrialAccessState.ActivationRequired };
            }
        }

        public static bool CanBusinessWrite()
        {
            return GetDecision().CanWrite;
        }

        public static void DemandBusinessWrite()
        {
            var decision = GetDecision();
            if (!decision.CanWrite) throw new InvalidOperationException(Message(decision));
        }

        public static string Message(TrialAccessDecision decision)
        {
            if (decision == null) decision = new TrialAccessDecision { State = TrialAccessState.ActivationRequired };
            switch (decision.State)
            {
                case TrialAccessState.Licensed:
                    return LocalizationService.T("Ліцензію активовано.");
                case TrialAccessState.TrialActive:
                    var left = decision.Remaining < TimeSpan.Zero ? TimeSpan.Zero : decision.Remaining;
                    return LocalizationService.T("Пробний доступ активний. Залишилось: ") +
                           (int)left.TotalDays + LocalizationService.T(" дн. ") + left.Hours + LocalizationService.T(" год.");
                case TrialAccessState.TrialExpired:
                    return LocalizationService.T("Пробний період завершився. Нові продажі, закупівлі та зміни недоступні; наявні дані можна переглядати, експортувати та зберігати в резервних копіях.");
                case TrialAccessState.ClockReview:
                    return LocalizationService.T("Системний час комп'ютера змінено. Звірте доступ через сервер, щоб продовжити роботу.");
                default:
                    return LocalizationService.T("Потрібна активація. Підключіться до інтернету й активуйте пробний доступ або введіть ліцензійний ключ.");
            }
        }

        /// <summary>
        /// QA only: replaces the decision for the current async context, read through the delegate
        /// on each check. Allowed only inside an automated-test database scope.
        /// </summary>
        /// <summary>
        /// Asks the trial server for this PC's signed trial week and records it in the protected
        /// trial state; asking again returns the same week, never a new one.
        /// </summary>
        public static async Task<TrialAccessDecision> ActivateTrialAsync(CancellationToken cancellation)
        {
            string computer = new ComputerIdentityService().GetComputerId();
            TrialActivationReply reply;
            using (var client = new TrialActivationClient()) reply = await client.ActivateAsync(computer, cancellation).ConfigureAwait(false);
            var store = new TrialProtectedStateStore(System.IO.Path.Combine(AppPaths.DataDirectory, "trial-state.dat"), computer);
            var decision = new TrialRuntimeEngine(computer, LicenseService.ResolvePublicKey, store, new TrialSystemClock()).AcceptServerResponse(reply);
            NotifyChanged();
            return decision;
        }

        internal static IDisposable UseQaDecision(Func<TrialAccessDecision> decision)
        {
            if (decision == null) throw new ArgumentNullException("decision");
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException("QA-рішення доступу дозволене лише в ізольованій тестовій базі.");
            var previous = QaDecision.Value;
            QaDecision.Value = decision;
            return new Scope(previous);
        }

        internal static IDisposable UseQaLicensed()
        {
            return UseQaDecision(() => new TrialAccessDecision { State = TrialAccessState.Licensed });
        }

        private sealed class Scope : IDisposable
        {
            private readonly Func<TrialAccessDecision> _previous;
            private bool _disposed;
            public Scope(Func<TrialAccessDecision> previous) { _previous = previous; }
            public void Dispose()
            {
                if (_disposed) return;
                QaDecision.Value = _previous;
                _disposed = true;
            }
        }
    }
}
