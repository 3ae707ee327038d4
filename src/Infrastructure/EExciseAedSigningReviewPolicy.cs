/*
 * Reviews an AED before signing and only reports on it: Review checks its arguments, then compares
 * two reads of the same document, the chosen economic operator and party, and the saved XTrace
 * validation report. It always appends ten checks in a fixed order and returns them in one
 * EExciseAedSigningReview. Most checks read the second read, `after`; the first read, `before`, is
 * used only for the number, the change fingerprint and the time-zone check. The helpers share no
 * state, and each check depends only on the arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Read-only pre-signing review of an AED: ten checks built from two reads of the document
    /// details and the saved XTrace validation report. It informs; it never allows signing.
    /// </summary>
    public static class EExciseAedSigningReviewPolicy
    {
        /// <summary>
        /// Only three inputs make it throw: a party outside the three known values, a missing read,
        /// or a read whose id is not documentId. Every other problem becomes a check in the result
        /// rather than an exception.
        /// </summary>
        public static EExciseAedSigningReview Review(string economicOperatorId, string documentId, string expectedNumber, EExciseAedSigningParty party,
            EExciseDocumentDetails before, EExciseDocumentDetails after, EExciseDocumentValidation validation, DateTime readAtUtc)
        {
            // Any other enum value, such as an int cast to the enum, is rejected here. The party
            // selection at 126 relies on this, since it treats every value that is not Sender or
            // Recipient as Custodian.
            if (party != EExciseAedSigningParty.Sender && party != EExciseAedSigningParty.Recipient && party != EExciseAedSigningParty.Custodian)
                throw new ArgumentOutOfRangeException(nameof(party));
            if (before == null || after == null) throw new ArgumentNullException(before == null ? nameof(before) : nameof(after));
            // SameId rejects a blank id on the left, so both reads must carry a non-blank id equal
            // to documentId, ignoring case. A blank documentId therefore also ends in
            // XTRACE_AED_ID_MISMATCH.
            if (!SameId(before.Id, documentId) || !SameId(after.Id, documentId))
                throw new InvalidOperationException("XTRACE_AED_ID_MISMATCH");

            var checks = new List<EExciseAedSigningCheck>();
            // The number must match exactly, case included, in both reads. A blank expectedNumber
            // never matches. For example, "AED-1" against "aed-1" is reported as needing a check.
            bool numberMatches = !string.IsNullOrWhiteSpace(expectedNumber) && string.Equals(before.Number, expectedNumber, StringComparison.Ordinal)
                                 && string.Equals(after.Number, expectedNumber, StringComparison.Ordinal);
            checks.Add(new EExciseAedSigningCheck("Номер у реєстрі", numberMatches ? "Збігається" : "Потребує перевірки",
                numberMatches ? "Номер документа збігається з вибраним у реєстрі." : "Номер документа відрізняється від вибраного в реєстрі або не надано. Оновіть реєстр."));

            // Fingerprint covers the header, the party ids, StampsCount, the signing times and the
            // receipts. The content lists are not part of it, so a content edit that keeps the
            // same StampsCount reads as unchanged.
            bool unchanged = Fingerprint(before) == Fingerprint(after);
            checks.Add(new EExciseAedSigningCheck("Зміни між читаннями", unchanged ? "Не змінилися" : "Змінилися",
                unchanged ? "Редакція, статус, учасники та квитанції однакові в обох читаннях." : "Між двома читаннями документ змінився. Повторіть перевірку."));

            checks.Add(new EExciseAedSigningCheck("Редакція", after.DocumentIndex.HasValue ? "Редакція " + after.DocumentIndex.Value : "Не надано",
                after.DocumentIndex.HasValue ? "XTrace повідомив номер редакції документа." : "XTrace не надав номер редакції; змін вмісту не можна виключити."));

            // The party id is taken from the second read. An empty or missing id makes SameId
            // false, so the operator is reported as not matching.
            string partyId = party == EExciseAedSigningParty.Sender ? after.SenderId : party == EExciseAedSigningParty.Recipient ? after.RecipientId : after.CustodianId;
            bool owned = SameId(partyId, economicOperatorId);
            checks.Add(new EExciseAedSigningCheck("Сторона документа", owned ? "ЕО збігається" : "ЕО не відповідає стороні",
                owned ? "Вибраний ЕО є цією стороною документа." : "Вибраний ЕО не вказаний у документі як обрана сторона."));

            checks.Add(SigningMetadata(after, party));

            // Only StatusId 1 is reported as draft. Any other value is shown by its number.
            bool draft = after.StatusId == 1;
            checks.Add(new EExciseAedSigningCheck("Статус документа", draft ? "Чернетка (1)" : "Статус " + after.StatusId,
                draft ? "Документ ще не підписаний відправником." : "Статус документа не є чернеткою; перевірте його в XTrace."));

            // The detail line always carries StampsCount, even when Content is null and the status
            // reads as not provided.
            checks.Add(new EExciseAedSigningCheck("Вміст", after.Content == null ? "Не надано" : after.Content.SourceSummary,
                "Лічильник марок API: " + after.StampsCount + ". Вміст показано як надав XTrace; OutPOSt його не доповнює."));

            // A time without a zone in either read is enough to raise the notice.
            bool zones = after.HasUnspecifiedTimeZone || before.HasUnspecifiedTimeZone;
            checks.Add(new EExciseAedSigningCheck("Часовий пояс", zones ? "Є час без поясу" : "Пояси відомі",
                zones ? EExciseDocumentTime.UnknownZoneNotice : "Усі надані часи мають часовий пояс."));

            // A null report (XTrace returned 404) is handled inside SavedValidation.
            checks.Add(SavedValidation(validation));

            // This check is constant and does not depend on any input.
            checks.Add(new EExciseAedSigningCheck("КЕП і надсилання", "Недоступно",
                "Формат КЕП для АЕД ще не підтверджено; підпис і надсилання з OutPOSt заблоковані."));
            return new EExciseAedSigningReview(after, economicOperatorId, readAtUtc, checks);
        }

        /// <summary>
        /// Receipts are addressed by position in the list: the sender's own receipts are at 0–1
        /// with a refusal at 6, the recipient's at 2–3 with no refusal slot, and the custodian's at
        /// 4–5 with a refusal at 7. Outcomes are tested in priority order: refusal or non-approval,
        /// then no metadata, then complete, else partial.
        /// </summary>
        private static EExciseAedSigningCheck SigningMetadata(EExciseDocumentDetails document, EExciseAedSigningParty party)
        {
            // A null receipt list is treated as empty, so every Receipt(index) is null and that
            // party reports no metadata unless a signing time is set.
            IReadOnlyList<EExciseDocumentReceipt> receipts = document.Receipts ?? new List<EExciseDocumentReceipt>();
            EExciseDocumentReceipt Receipt(int index) => index < receipts.Count ? receipts[index] : null;
            EExciseDocumentTime signedAt;
            EExciseDocumentReceipt[] own, refusals;
            if (party == EExciseAedSigningParty.Sender)
            {
                signedAt = document.SenderSignedAtTime;
                own = new[] { Receipt(0), Receipt(1) };
                refusals = new[] { Receipt(6) };
            }
            else if (party == EExciseAedSigningParty.Recipient)
            {
                signedAt = document.RecipientSignedAtTime;
                own = new[] { Receipt(2), Receipt(3) };
                refusals = new EExciseDocumentReceipt[0];
            }
            else
            {
                // For the custodian, the declined time stands in when no signing time is given.
                signedAt = document.CustodianSignedAtTime ?? document.CustodianSignedDeclinedAtTime;
                own = new[] { Receipt(4), Receipt(5) };
                refusals = new[] { Receipt(7) };
            }
            // A receipt object with no id, no approval flag and no creation time counts as absent,
            // just like a missing slot.
            bool Present(EExciseDocumentReceipt r) => r != null && (r.Id != null || r.IsApproved.HasValue || r.CreatedAtTime != null);
            string time = "Час підпису: " + EExciseDocumentTime.Display(signedAt) + ".";
            // Only an explicit IsApproved == false counts as not approved; null does not. Any
            // present refusal receipt wins over everything else, even a complete signature.
            if (own.Any(r => r != null && r.IsApproved == false) || refusals.Any(Present))
                return new EExciseAedSigningCheck("Підпис і квитанції", "Квитанція не схвалена", "XTrace має квитанцію відмови або несхвалену квитанцію. " + time);
            bool anyMetadata = signedAt != null || own.Any(Present);
            if (!anyMetadata)
                return new EExciseAedSigningCheck("Підпис і квитанції", "Метадані не надано", "XTrace не надав часу підпису чи квитанцій для цієї сторони.");
            // All() runs first and guarantees every own receipt is non-null, so the Select that
            // follows cannot dereference null. The distinct-id test ignores case. For example, ids
            // "A1" and "a1" give a distinct count of 1, not 2, so the result is partial.
            bool complete = signedAt != null
                            && own.All(r => r != null && r.Id != null && r.IsApproved == true)
                            && own.Select(r => r.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() == own.Length;
            return complete
                ? new EExciseAedSigningCheck("Підпис і квитанції", "Підпис і 2 схвалені квитанції", "Сторона вже підписала документ; повторний підпис не потрібен. " + time)
                : new EExciseAedSigningCheck("Підпис і квитанції", "Є метадані · результат неповний", "Частина квитанцій відсутня, не схвалена або без ідентифікатора. " + time);
        }

        /// <summary>
        /// The tests run in order, so an unmatched or incomplete report never shows an error count.
        /// NumberMatched is set by EExciseSandboxClient.GetDocumentValidationAsync against the
        /// number the caller expected.
        /// </summary>
        private static EExciseAedSigningCheck SavedValidation(EExciseDocumentValidation validation)
        {
            if (validation == null)
                return new EExciseAedSigningCheck("Збережена перевірка XTrace", "Відсутня (404)", "XTrace не має збереженої перевірки цього документа. Це не означає нуль помилок.");
            if (!validation.NumberMatched || !validation.HasCompleteDetails)
                return new EExciseAedSigningCheck("Збережена перевірка XTrace", "Неповна або не зіставлена", EExciseDocumentValidation.ScopeNotice);
            if (validation.HasReportedProblems)
                return new EExciseAedSigningCheck("Збережена перевірка XTrace", "Є помилки", "Помилок: " + validation.TotalErrors + ". " + EExciseDocumentValidation.ScopeNotice);
            return new EExciseAedSigningCheck("Збережена перевірка XTrace", "Помилок 0", EExciseDocumentValidation.ScopeNotice);
        }

        private static string Fingerprint(EExciseDocumentDetails document)
        {
            // Each receipt becomes "participant=id/approval/createdSource", with "?" for an
            // unknown approval. Because the raw source text of the time is compared, the same
            // instant written differently counts as a change.
            IEnumerable<string> receipts = (document.Receipts ?? new List<EExciseDocumentReceipt>())
                .Select(r => (r.Participant ?? string.Empty) + "=" + (r.Id ?? string.Empty) + "/" + (r.IsApproved.HasValue ? r.IsApproved.Value.ToString() : "?")
                             + "/" + (r.CreatedAtTime?.SourceText ?? string.Empty));
            // Fields are joined with "|" and receipts with ";", and nulls become empty, so a null
            // field and an empty field produce the same fingerprint.
            return string.Join("|", new[]
            {
                document.Id, document.Number, document.DocumentIndex?.ToString(), document.StatusId.ToString(), document.TypeId.ToString(),
                document.SenderId, document.RecipientId, document.CustodianId, document.StampsCount.ToString(),
                document.SenderSignedAtTime?.SourceText, document.RecipientSignedAtTime?.SourceText, document.CustodianSignedAtTime?.SourceText,
                document.CustodianSignedDeclinedAtTime?.SourceText, string.Join(";", receipts)
            }.Select(x => x ?? string.Empty));
        }

        /// <summary>
        /// A blank or missing `a` is never equal to anything. The comparison ignores case and is
        /// ordinal otherwise.
        /// </summary>
        private static bool SameId(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
