/*
 * Reads an OutPOSt SQLite database without writing to it and hands its accounting outbox and
 * counterparties to a connector. Inspect checks, in order, the path, the required tables and
 * columns, the stable identity, that there is exactly one company and one store, the schema
 * version and the outbox contract, and it returns a probe whose State is Ready or a failure state.
 * ReadBatch and ReadCounterparties run that readiness check first, and ReadRelayCounterparties
 * starts from the identity carried by a batch instead. Each of the three then opens its own
 * connection and calls DemandIdentity again before reading, so an identity that changed after the
 * check makes the read throw. ReadBatch pages sync_outbox by ascending id from a cursor, validates
 * each native row in ReadNativeEvent, and stops at a row limit or at an estimated size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>
    /// Holds no state except the connection factory, so each call opens, uses and disposes its own
    /// connection.
    /// </summary>
    internal sealed class AccountingConnectorDataSource
    {
        /// <summary>
        /// Inspect compares these names case-insensitively against sqlite_master and reports every
        /// missing one in a single message.
        /// </summary>
        private static readonly string[] RequiredTables =
        {
            "app_meta", "companies", "stores", "suppliers", "customers",
            "sync_entity_identity", "sync_outbox"
        };
        /// <summary>
        /// Used both to parse document_local_time exactly and to write it back out, so a stored
        /// value needs exactly seven fractional digits and no offset, or TryParseExact rejects it.
        /// </summary>
        private const string LocalTimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";

        /// <summary>
        /// Every read method calls this opener with a path and disposes the connection it returns.
        /// </summary>
        private readonly Func<string, SqliteConnection> _openReadOnly;

        /// <summary>
        /// The public constructor always uses OpenReadOnly.
        /// </summary>
        public AccountingConnectorDataSource()
            : this(OpenReadOnly)
        {
        }

        /// <summary>
        /// Accepts another opener for the same calls; a null opener throws at once rather than on
        /// first use.
        /// </summary>
        internal AccountingConnectorDataSource(Func<string, SqliteConnection> openReadOnly)
        {
            _openReadOnly = openReadOnly ?? throw new ArgumentNullException(nameof(openReadOnly));
        }

        /// <summary>
        /// Diagnostic mode also runs the outbox row count and the distinct device count.
        /// </summary>
        public AccountingConnectorProbe Probe(string databasePath)
        {
            return Inspect(databasePath, true);
        }

        /// <summary>
        /// Skips the two diagnostic queries, so OutboxEventCount and DeviceCount stay 0;
        /// OutboxMaxId is still read because ReadBatch seeds its batch from it.
        /// </summary>
        internal AccountingConnectorProbe CheckReadiness(string databasePath)
        {
            return Inspect(databasePath, false);
        }

        /// <summary>
        /// Turns expected problems into a probe state (Invalid, Unavailable, Ambiguous or Ready)
        /// instead of throwing, and returns at the first check that fails.
        /// </summary>
        private AccountingConnectorProbe Inspect(string databasePath, bool includeDiagnostics)
        {
            string normalizedPath;
            try
            {
                // A blank or UNC path throws here; the raw input path goes into the Invalid result
                // because no normalized path exists yet.
                normalizedPath = NormalizePath(databasePath);
            }
            catch (Exception ex)
            {
                return Failure(databasePath, "Invalid", "Некоректний шлях до бази OutPOSt: " + ex.Message);
            }

            // A missing file is checked before opening, so it reports Unavailable rather than
            // becoming a SQLite error mapped to Invalid.
            if (!File.Exists(normalizedPath))
                return Failure(normalizedPath, "Unavailable", "Файл бази OutPOSt не знайдено.");

            try
            {
                using (SqliteConnection connection = _openReadOnly(normalizedPath))
                {
                    HashSet<string> tables = ReadTables(connection);
                    List<string> missingTables = new List<string>();
                    foreach (string required in RequiredTables)
                        if (!tables.Contains(required)) missingTables.Add(required);
                    // All missing tables are listed together, so one probe shows everything that
                    // is absent.
                    if (missingTables.Count != 0)
                        return Failure(normalizedPath, "Invalid", "Це не підтримувана база OutPOSt. Відсутні таблиці: "
                            + string.Join(", ", missingTables) + ".");

                    // DemandColumns throws InvalidOperationException, which the general catch
                    // below turns into an Invalid result carrying its message.
                    DemandColumns(connection, "sync_outbox",
                        "id", "event_id", "device_id", "event_type", "contract_name", "contract_version",
                        "store_global_id", "occurred_at", "payload_json", "payload_sha256",
                        "source_installation_id", "source_entity_type", "source_entity_id",
                        "source_entity_version", "document_local_time");
                    DemandColumns(connection, "sync_entity_identity",
                        "entity_type", "local_id", "global_id", "deleted_at");
                    DemandColumns(connection, "suppliers", "id", "name", "tax_id", "is_active");
                    DemandColumns(connection, "customers", "id", "name", "is_active", "is_deleted");
                    Guid sourceId;
                    Guid storeId;
                    string identityError;
                    // Identity must be valid before any counts are read; its error text becomes
                    // the probe message.
                    if (!TryReadIdentity(connection, out sourceId, out storeId, out identityError))
                        return Failure(normalizedPath, "Invalid", identityError);

                    // The checked cast turns a count above int.MaxValue into an OverflowException,
                    // which is reported as Invalid.
                    int companyCount = checked((int)ScalarLong(connection, "SELECT COUNT(*) FROM companies;"));
                    int storeCount = checked((int)ScalarLong(connection, "SELECT COUNT(*) FROM stores;"));
                    // Zero counts fail as well; for example 1 company and 0 stores gives Ambiguous
                    // with both counts in the message.
                    if (companyCount != 1 || storeCount != 1)
                        return Failure(normalizedPath, "Ambiguous",
                            "Очікується одна компанія та один магазин у кожній базі OutPOSt. Знайдено компаній: "
                            + companyCount + ", магазинів: " + storeCount + ".");

                    // ReadMeta yields an empty string for a missing key, so an absent row and a
                    // blank value both fail here.
                    string schemaVersion = ReadMeta(connection, "schema_version");
                    if (string.IsNullOrWhiteSpace(schemaVersion))
                        return Failure(normalizedPath, "Invalid", "У базі OutPOSt немає app_meta.schema_version.");
                    // The contract name must match exactly, with ordinal case, or the outbox is
                    // treated as inactive.
                    if (!string.Equals(ReadMeta(connection, "accounting_outbox_contract"),
                        "outpost.accounting-event", StringComparison.Ordinal))
                        return Failure(normalizedPath, "Invalid",
                            "Native Accounting outbox v1 у цій базі не активний.");

                    // StoreGlobalId is stored as uppercase D-format text, which DemandIdentity
                    // later compares case-insensitively. The company and store names come from the
                    // lowest-id row, which is the only row once the counts above passed.
                    return new AccountingConnectorProbe
                    {
                        DatabasePath = normalizedPath,
                        State = "Ready",
                        Message = "База OutPOSt доступна лише для читання; native Accounting outbox v1 та стабільна ідентичність підтверджені.",
                        SourceInstallationId = sourceId,
                        StoreGlobalId = storeId.ToString("D").ToUpperInvariant(),
                        SchemaVersion = schemaVersion.Trim(),
                        TableCount = tables.Count,
                        OutboxEventCount = includeDiagnostics
                            ? ScalarLong(connection, "SELECT COUNT(*) FROM sync_outbox;") : 0,
                        OutboxMaxId = ScalarLong(connection, "SELECT COALESCE(MAX(id),0) FROM sync_outbox;"),
                        CompanyCount = companyCount,
                        StoreCount = storeCount,
                        DeviceCount = includeDiagnostics
                            ? checked((int)ScalarLong(connection,
                                "SELECT COUNT(DISTINCT device_id) FROM sync_outbox WHERE device_id IS NOT NULL AND trim(device_id)<>'';")) : 0,
                        CompanyName = ScalarText(connection, "SELECT name FROM companies ORDER BY id LIMIT 1;"),
                        StoreName = ScalarText(connection, "SELECT name FROM stores ORDER BY id LIMIT 1;"),
                        SourceLastWriteAtUtc = File.GetLastWriteTimeUtc(normalizedPath)
                    };
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access and IO errors mean the file exists but cannot be read now, so they map to
                // Unavailable rather than Invalid.
                return Failure(normalizedPath, "Unavailable", "Немає доступу до бази OutPOSt: " + ex.Message);
            }
            catch (IOException ex)
            {
                return Failure(normalizedPath, "Unavailable", "Не вдалося прочитати базу OutPOSt: " + ex.Message);
            }
            catch (SqliteException ex)
            {
                return Failure(normalizedPath, "Invalid",
                    "SQLite не відкрив базу OutPOSt у read-only режимі: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Includes the InvalidOperationException from DemandColumns and the
                // OverflowException from the checked counts.
                return Failure(normalizedPath, "Invalid", ex.Message);
            }
        }

        /// <summary>
        /// Unlike Probe, this method throws on bad arguments, on a database that is not ready, and
        /// on the first invalid native event.
        /// </summary>
        public AccountingConnectorBatch ReadBatch(string databasePath, long cursor, int limit)
        {
            if (cursor < 0) throw new InvalidOperationException("Курсор джерела не може бути від’ємним.");
            if (limit < 1 || limit > 5000)
                throw new InvalidOperationException("Розмір пакета OutPOSt має бути від 1 до 5000 подій.");

            // The probe supplies the normalized path, the identity and the outbox max id that the
            // batch is built from.
            AccountingConnectorProbe probe = CheckReadiness(databasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);

            // CursorAfter starts at the cursor, so a batch with no rows hands the same cursor
            // back.
            AccountingConnectorBatch batch = new AccountingConnectorBatch
            {
                ProtocolVersion = "1",
                SourceInstallationId = probe.SourceInstallationId,
                StoreGlobalId = probe.StoreGlobalId,
                CursorBefore = cursor,
                CursorAfter = cursor,
                SourceOutboxMaxId = probe.OutboxMaxId
            };
            // The running size estimate starts at 512 before any event is added.
            int estimatedBytes = 512;
            bool stoppedByWireLimit = false;
            using (SqliteConnection connection = _openReadOnly(probe.DatabasePath))
            {
                // Checks the identity again on the new connection, so a file swapped or changed
                // after CheckReadiness cannot feed another store's events.
                DemandIdentity(connection, probe.SourceInstallationId, probe.StoreGlobalId);
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // ReadNativeEvent reads these columns by position, so the column order here
                    // must stay in step with the indexes used there.
                    command.CommandText =
                        @"
SELECT id,event_id,event_type,contract_name,contract_version,store_global_id,
       occurred_at,payload_json,payload_sha256,source_installation_id,
       source_entity_type,source_entity_id,source_entity_version,document_local_time
FROM sync_outbox
WHERE id>@cursor
ORDER BY id
LIMIT @limit;";
                    command.Parameters.AddWithValue("@cursor", cursor);
                    command.Parameters.AddWithValue("@limit", limit);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            long rowId = reader.GetInt64(0);
                            // Rows with another contract name count as read and move the cursor
                            // past them, so the next batch does not fetch them again.
                            if (!string.Equals(Text(reader, 3), "outpost.accounting-event", StringComparison.Ordinal))
                            {
                                batch.ReadCount++;
                                batch.SkippedCount++;
                                batch.CursorAfter = rowId;
                                continue;
                            }
                            // An invalid native row throws and no batch is returned, so the
                            // caller's cursor stays before that row and the same error recurs on
                            // retry.
                            AccountingConnectorEvent item = ReadNativeEvent(
                                reader, probe.SourceInstallationId, probe.StoreGlobalId);
                            int itemBytes = EstimateWireBytes(item);
                            // The size limit applies only once one event is taken, so a single
                            // oversized event still goes out alone. Example: with an estimate of
                            // 33,000,000 and a next item of 500,000, the sum 33,500,000 exceeds
                            // 33488896, so the loop stops, and the row is neither counted nor
                            // passed by the cursor.
                            if (batch.Events.Count > 0 && estimatedBytes + itemBytes
                                > 33488896)
                            {
                                stoppedByWireLimit = true;
                                break;
                            }
                            batch.ReadCount++;
                            batch.CursorAfter = rowId;
                            batch.Events.Add(item);
                            estimatedBytes += itemBytes;
                        }
                    }
                }
            }
            // The max id read by the probe may be older than rows just read; raising it to
            // CursorAfter keeps it at least equal to the cursor.
            batch.SourceOutboxMaxId = Math.Max(batch.SourceOutboxMaxId, batch.CursorAfter);
            // Example: with limit 100 and 40 rows read, ReachedEnd is true. With 100 rows read,
            // CursorAfter 100 and max id 250, it is false. A stop at the size limit always gives
            // false.
            batch.ReachedEnd = !stoppedByWireLimit && (batch.ReadCount < limit || batch.CursorAfter >= batch.SourceOutboxMaxId);
            return batch;
        }

        /// <summary>
        /// Returns every supplier and customer, with the same readiness and identity gates as
        /// ReadBatch.
        /// </summary>
        public IList<AccountingConnectorCounterparty> ReadCounterparties(string databasePath)
        {
            AccountingConnectorProbe probe = CheckReadiness(databasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
            List<AccountingConnectorCounterparty> rows = new List<AccountingConnectorCounterparty>();
            using (SqliteConnection connection = _openReadOnly(probe.DatabasePath))
            {
                DemandIdentity(connection, probe.SourceInstallationId, probe.StoreGlobalId);
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Sorts by type label, then name, then id, so all Customer rows come before
                    // Supplier rows. Customers have no tax id and count as inactive when
                    // is_deleted is nonzero.
                    command.CommandText = @"
SELECT 'Supplier',id,name,tax_id,is_active FROM suppliers
UNION ALL
SELECT 'Customer',id,name,NULL,CASE WHEN is_deleted=0 THEN is_active ELSE 0 END FROM customers
ORDER BY 1,3,2;";
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            rows.Add(new AccountingConnectorCounterparty
                            {
                                SourceEntityType = reader.GetString(0),
                                SourceEntityId = reader.GetInt64(1),
                                DisplayName = reader.GetString(2),
                                TaxId = Text(reader, 3),
                                IsActive = reader.GetInt32(4) != 0
                            });
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Collects only the counterparties that the batch payloads reference. This method does not
        /// run CheckReadiness and relies on DemandIdentity against the identity recorded in the
        /// batch; OpenReadOnly still normalizes the path.
        /// </summary>
        internal IList<AccountingConnectorCounterparty> ReadRelayCounterparties(
            string databasePath, AccountingConnectorBatch batch)
        {
            HashSet<long> supplierIds = new HashSet<long>();
            HashSet<long> customerIds = new HashSet<long>();
            foreach (AccountingConnectorEvent item in batch.Events)
            {
                CounterpartyReferences references =
                    AccountingConnectorJson.Deserialize<CounterpartyReferences>(item.PayloadJson);
                // A missing or non-positive id is skipped, because the lifted comparison with null
                // is false. The HashSets remove duplicates across events.
                if (references.SupplierId > 0) supplierIds.Add(references.SupplierId.Value);
                if (references.CustomerId > 0) customerIds.Add(references.CustomerId.Value);
            }
            // The limit of 400 applies to supplier and customer ids combined and is checked before
            // the database is opened.
            if (supplierIds.Count + customerIds.Count > 400)
                throw new InvalidOperationException("Relay counterparty batch exceeds its safe bound.");
            List<AccountingConnectorCounterparty> rows = new List<AccountingConnectorCounterparty>();
            using (SqliteConnection connection = _openReadOnly(databasePath))
            {
                DemandIdentity(connection, batch.SourceInstallationId, batch.StoreGlobalId);
                // Runs one IN query per type and skips a type with no ids; ids that are not in the
                // table simply produce no row.
                foreach (string type in new[] { "Supplier", "Customer" })
                {
                    HashSet<long> ids = type == "Supplier" ? supplierIds : customerIds;
                    if (ids.Count == 0) continue;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        List<string> parameters = new List<string>();
                        foreach (long id in ids)
                        {
                            // Names the placeholders @p0, @p1 and so on, so ids are bound as
                            // parameters and only the placeholder names enter the SQL text.
                            string parameter = "@p" + parameters.Count.ToString(CultureInfo.InvariantCulture);
                            parameters.Add(parameter);
                            command.Parameters.AddWithValue(parameter, id);
                        }
                        // The customer projection matches ReadCounterparties, so a deleted
                        // customer reads as inactive.
                        command.CommandText = type == "Supplier"
                            ? "SELECT id,name,tax_id,is_active FROM suppliers WHERE id IN ("
                                + string.Join(",", parameters) + ");"
                            : "SELECT id,name,NULL,CASE WHEN is_deleted=0 THEN is_active ELSE 0 END FROM customers WHERE id IN ("
                                + string.Join(",", parameters) + ");";
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                                rows.Add(new AccountingConnectorCounterparty
                                {
                                    SourceEntityType = type,
                                    SourceEntityId = reader.GetInt64(0),
                                    DisplayName = reader.GetString(1),
                                    TaxId = Text(reader, 2),
                                    IsActive = reader.GetInt32(3) != 0
                                });
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Opens a SQLite connection with read-only mode, a private cache and no pooling, then sets
        /// query_only and a 3000 ms busy timeout so a locked database waits before failing. The
        /// caller owns and disposes the connection.
        /// </summary>
        internal static SqliteConnection OpenReadOnly(string databasePath)
        {
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = NormalizePath(databasePath),
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            }.ToString());
            connection.Open();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA query_only=ON; PRAGMA busy_timeout=3000;";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Validates one native outbox row and throws on the first failed rule. Contract name
        /// (index 3) is checked by the caller, and device_id is not selected.
        /// </summary>
        private static AccountingConnectorEvent ReadNativeEvent(
            SqliteDataReader reader, Guid expectedSourceId, string expectedStoreId)
        {
            string eventIdText = Text(reader, 1);
            string eventType = Text(reader, 2);
            // A NULL contract version becomes 0 and is then rejected; only versions 1 and 2 pass.
            int schemaVersion = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
            string storeText = Text(reader, 5);
            string occurredAt = Text(reader, 6);
            string payloadJson = Text(reader, 7);
            string payloadHash = Text(reader, 8);
            string sourceText = Text(reader, 9);
            string sourceType = Text(reader, 10);
            string sourceId = Text(reader, 11);
            // A NULL document version becomes 0, which fails the range check below.
            long version = reader.IsDBNull(12) ? 0 : reader.GetInt64(12);
            string documentLocalTime = Text(reader, 13);
            if (schemaVersion != 1 && schemaVersion != 2)
                throw new InvalidOperationException("Accounting event має непідтримувану версію контракту.");
            Guid eventId;
            Guid sourceGuid;
            Guid storeGuid;
            Guid expectedStoreGuid;
            if (!Guid.TryParse(eventIdText, out eventId) || eventId == Guid.Empty) throw new InvalidOperationException("Accounting event має некоректний EventId.");
            if (!Guid.TryParse(sourceText, out sourceGuid) || sourceGuid != expectedSourceId) throw new InvalidOperationException("Accounting event належить іншій інсталяції OutPOSt.");
            // The stores are compared as Guids, so text that differs only in case or braces still
            // matches.
            if (!Guid.TryParse(storeText, out storeGuid) || !Guid.TryParse(expectedStoreId, out expectedStoreGuid) || storeGuid != expectedStoreGuid) throw new InvalidOperationException("Accounting event належить іншому магазину.");
            // An unknown source entity type throws inside ExpectedEventType before any comparison
            // is made.
            if (!string.Equals(eventType, ExpectedEventType(sourceType), StringComparison.Ordinal)) throw new InvalidOperationException("Тип Accounting event не відповідає вихідному документу.");
            // Keeping the version at or below int.MaxValue makes the checked cast in the result
            // unable to overflow.
            if (version < 1 || version > int.MaxValue) throw new InvalidOperationException("Accounting event має некоректну версію документа.");
            long sourceNumericId;
            // NumberStyles.None accepts digits only, so "0", "-3", " 5" and "+5" are all rejected.
            if (!long.TryParse(sourceId, NumberStyles.None, CultureInfo.InvariantCulture, out sourceNumericId) || sourceNumericId < 1) throw new InvalidOperationException("Accounting event має некоректний ID документа.");
            // The limit counts UTF-8 bytes, not characters, so a payload with multi-byte text
            // reaches it sooner.
            if (string.IsNullOrWhiteSpace(payloadJson) || Encoding.UTF8.GetByteCount(payloadJson) > 4194304) throw new InvalidOperationException("Accounting event має порожній або завеликий payload.");
            // Recomputes the hash over the UTF-8 payload and compares it to the stored hex after
            // trimming and lowercasing.
            if (!FixedEquals(payloadHash, Sha256(payloadJson))) throw new InvalidOperationException("SHA-256 Accounting event не відповідає payload.");
            DateTime parsedLocal;
            if (!DateTime.TryParseExact(documentLocalTime, LocalTimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedLocal)) throw new InvalidOperationException("Accounting event має некоректний локальний час документа.");
            DateTimeOffset createdUtc;
            // The parsed instant is written back as UTC round-trip text, whatever form it was
            // stored in.
            if (!DateTimeOffset.TryParse(occurredAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out createdUtc)) throw new InvalidOperationException("Accounting event має некоректний UTC-час створення.");
            // Renames DebtTransaction to CustomerDebtTransaction, takes the organization key from
            // the expected store in uppercase, and lowercases the hash.
            return new AccountingConnectorEvent
            {
                EventId = eventId,
                EventType = eventType,
                SchemaVersion = schemaVersion,
                SourceSystem = "OutPOSt",
                SourceInstallationId = sourceGuid,
                SourceEntityType = sourceType == "DebtTransaction" ? "CustomerDebtTransaction" : sourceType,
                SourceEntityId = sourceNumericId.ToString(CultureInfo.InvariantCulture),
                SourceEntityVersion = checked((int)version),
                OrganizationExternalKey = expectedStoreGuid.ToString("D").ToUpperInvariant(),
                OccurredAtUtc = createdUtc.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
                DocumentLocalTime = DateTime.SpecifyKind(parsedLocal, DateTimeKind.Unspecified)
                    .ToString(LocalTimestampFormat, CultureInfo.InvariantCulture),
                PayloadJson = payloadJson,
                PayloadSha256 = payloadHash.ToLowerInvariant()
            };
        }

        /// <summary>
        /// Both debt transaction names map to the same event type, and any name not listed throws
        /// with the name, or &lt;null&gt;, in the message.
        /// </summary>
        private static string ExpectedEventType(string sourceEntityType)
        {
            switch (sourceEntityType)
            {
                case "Sale":
                    return "SALE_POSTED";
                case "SaleReturn":
                    return "SALE_RETURN_POSTED";
                case "PurchaseSession":
                    return "PURCHASE_SESSION_POSTED";
                case "SupplierPayment":
                    return "SUPPLIER_PAYMENT_POSTED";
                case "DebtTransaction":
                case "CustomerDebtTransaction":
                    return "CUSTOMER_DEBT_PAYMENT_POSTED";
                case "CashMovement":
                    return "CASH_MOVEMENT_POSTED";
                case "PayrollDocument":
                    return "PAYROLL_DOCUMENT_SNAPSHOT";
                default:
                    throw new InvalidOperationException("Accounting event має непідтримуваний тип документа: "
                        + (sourceEntityType ?? "<null>") + ".");
            }
        }

        /// <summary>
        /// Throws when the identity can no longer be read or differs from the expected pair. When
        /// it was read successfully but differs, a generic message is used because TryReadIdentity
        /// left no error text.
        /// </summary>
        private static void DemandIdentity(
            SqliteConnection connection, Guid expectedSourceId, string expectedStoreText)
        {
            Guid sourceId;
            Guid storeId;
            string error;
            if (!TryReadIdentity(connection, out sourceId, out storeId, out error)
                || sourceId != expectedSourceId
                || !string.Equals(storeId.ToString("D"), expectedStoreText, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                    ? "Ідентичність локальної бази змінилася; видачу даних заблоковано." : error);
        }

        /// <summary>
        /// Succeeds only when both app_meta Guids are present and non-empty and the store Guid
        /// equals the single active Store row in sync_entity_identity.
        /// </summary>
        private static bool TryReadIdentity(
            SqliteConnection connection, out Guid sourceId, out Guid storeId, out string error)
        {
            sourceId = Guid.Empty;
            storeId = Guid.Empty;
            error = null;
            string sourceText = ReadMeta(connection, "accounting_source_installation_id");
            string storeText = ReadMeta(connection, "accounting_store_global_id");
            List<string> activeStoreIdentities = new List<string>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                // LIMIT 2 is enough to tell exactly one active row apart from more than one.
                command.CommandText = @"
SELECT global_id FROM sync_entity_identity
WHERE entity_type='Store' AND deleted_at IS NULL
ORDER BY local_id LIMIT 2;";
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) activeStoreIdentities.Add(reader.GetString(0));
            }
            // Zero rows, or two or more, fail before the metadata values are parsed.
            if (activeStoreIdentities.Count != 1)
            {
                error = "База повинна мати рівно одну стабільну ідентичність Store.";
                return false;
            }
            Guid storeGuid;
            if (!Guid.TryParse(sourceText, out sourceId) || sourceId == Guid.Empty)
            {
                error = "Accounting SourceInstallationId відсутній або некоректний.";
                return false;
            }
            if (!Guid.TryParse(storeText, out storeId) || storeId == Guid.Empty
                || !Guid.TryParse(activeStoreIdentities[0], out storeGuid) || storeGuid != storeId)
            {
                error = "Accounting StoreGlobalId не збігається зі стабільною ідентичністю магазину.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Trims the input, expands environment variables and makes the path absolute. For example,
        /// " %TEMP%\a.db " becomes a full local path. A result that starts with two backslashes
        /// (UNC) is rejected.
        /// </summary>
        private static string NormalizePath(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new InvalidOperationException("Не вказано файл retailpos.db.");
            string normalized = Path.GetFullPath(Environment.ExpandEnvironmentVariables(databasePath.Trim()));
            if (normalized.StartsWith(@"\\", StringComparison.Ordinal))
                throw new InvalidOperationException("SQLite через UNC/SMB заборонено; база має бути локальною.");
            return normalized;
        }

        /// <summary>
        /// The set ignores case, so table checks do not depend on how a table name is cased.
        /// </summary>
        private static HashSet<string> ReadTables(SqliteConnection connection)
        {
            HashSet<string> tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table';";
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) tables.Add(reader.GetString(0));
            }
            return tables;
        }

        private static void DemandColumns(SqliteConnection connection, string table, params string[] required)
        {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\");";
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) columns.Add(reader.GetString(1));
            }
            List<string> missing = new List<string>();
            foreach (string column in required) if (!columns.Contains(column)) missing.Add(column);
            if (missing.Count != 0) throw new InvalidOperationException("Таблиця " + table + " не має полів: "
                + string.Join(", ", missing) + ".");
        }

        /// <summary>
        /// Used only for COUNT and COALESCE(MAX) queries, which return a number even on an empty
        /// table.
        /// </summary>
        private static long ScalarLong(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A NULL result or no row becomes an empty string.
        /// </summary>
        private static string ScalarText(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns the first value for the key, or an empty string when the key is absent.
        /// </summary>
        private static string ReadMeta(SqliteConnection connection, string key)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT value FROM app_meta WHERE key=@key LIMIT 1;";
                command.Parameters.AddWithValue("@key", key);
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A null message becomes an empty string.
        /// </summary>
        private static AccountingConnectorProbe Failure(string path, string state, string message)
        {
            return new AccountingConnectorProbe { DatabasePath = path, State = state, Message = message ?? string.Empty };
        }

        /// <summary>
        /// Maps a database NULL to a C# null; other values must be text or GetString throws.
        /// </summary>
        private static string Text(SqliteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }

        /// <summary>
        /// Produces 64 lowercase hex characters over the UTF-8 bytes; null is hashed as the empty
        /// string.
        /// </summary>
        private static string Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)))
                    .Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Trims, lowercases and ASCII-encodes both values, then folds the differences over every
        /// byte instead of returning at the first mismatch. A blank value on either side, or a
        /// different length, gives false.
        /// </summary>
        private static bool FixedEquals(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            byte[] a = Encoding.ASCII.GetBytes(left.Trim().ToLowerInvariant());
            byte[] b = Encoding.ASCII.GetBytes(right.Trim().ToLowerInvariant());
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Adds a fixed 1024 to the UTF-8 byte count of the payload, so an empty payload still
        /// counts 1024.
        /// </summary>
        private static int EstimateWireBytes(AccountingConnectorEvent item)
        {
            return 1024 + Encoding.UTF8.GetByteCount(item.PayloadJson ?? string.Empty);
        }

        /// <summary>
        /// Receives the supplier and customer ids from each event payload; either id may be absent
        /// and then stays null.
        /// </summary>
        private sealed class CounterpartyReferences
        {
            public long? CustomerId { get; set; }
            public long? SupplierId { get; set; }
        }
    }
}
