/*
 * Connects this PC to a catalog that already exists on the server, using a bootstrap file, without
 * publishing anything. Initialize first validates the file against the cloud settings and the
 * catalog configuration. Under an exclusive lock file in the agent directory it then checks that
 * updates are off, that no transfer is pending and that no catalog state exists. Next it reads the
 * local store database to match the file's source id and compares the server manifest with the
 * file's revision and hashes. Only after all of these pass does it save a state that adopts the
 * file's binding, revision, digest, hashes and product count.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace OutPOSt.Infrastructure.ReserveCash
{
    public sealed class ReserveCatalogBootstrap
    {
        public int Version { get; set; } = 1;
        public string Origin { get; set; }
        public string StoreId { get; set; }
        public string SourceId { get; set; }
        public long Revision { get; set; }
        public string Digest { get; set; }
        public List<string> Hashes { get; set; } = new List<string>();
        public int Products { get; set; }

        /// <summary>
        /// SourceId must be two GUIDs joined by one colon, with the second equal to StoreId parsed
        /// as a GUID. Products must be zero exactly when there are no hashes, must lie between the
        /// hash count and 200 times that count, and must not exceed 50000; for example, 3 hashes
        /// allow 3 to 600 products. Digest must be CatalogDisk.Sha of all hashes concatenated with
        /// no separator.
        /// </summary>
        public void Validate(ReserveCloudSettings cloud)
        {
            cloud.Validate();
            var parts = (SourceId ?? "").Split(':');
            Guid server, store;
            if (Version != 1 || Origin != cloud.Origin || StoreId != cloud.StoreId || parts.Length != 2 ||
                !Guid.TryParse(parts[0], out _) || !Guid.TryParse(parts[1], out server) || !Guid.TryParse(StoreId, out store) || server != store ||
                Revision < 1 || Revision > 9007199254740991L || Products < 0 || Products > 50000 || Hashes == null ||
                Hashes.Count > 250 || Hashes.Any(x => x == null || !Regex.IsMatch(x, "^[a-f0-9]{64}$")) ||
                (Products == 0) != (Hashes.Count == 0) || Products < Hashes.Count || Products > Hashes.Count * 200 ||
                Digest != CatalogDisk.Sha(string.Join("", Hashes)))
                throw new InvalidDataException("Файл початкового каталогу пошкоджений або належить іншому магазину чи адресі.");
        }
    }

    public static class ReserveCatalogEnrollment
    {
        public static async Task<ReserveCatalogState> Initialize(
            string directory,
            ReserveCloudSettings cloud,
            ReserveCatalogSettings config,
            ReserveCatalogBootstrap bootstrap,
            CancellationToken cancellation,
            Func<ReserveCloudSettings, IReserveCatalogRemote> factory = null)
        {
            if (bootstrap == null) throw new InvalidDataException("Оберіть файл початкового каталогу магазину.");
            bootstrap.Validate(cloud);
            config.Validate();
            // Enrollment runs only against the desktop database while updating is switched off.
            if (config.Enabled || !config.UseDesktopDatabase) throw new InvalidOperationException("Початкове підключення доступне для поточної бази магазину, поки оновлення вимкнене.");
            directory = Path.GetFullPath(directory);
            Directory.CreateDirectory(directory);
            // FileShare.None keeps the lock file open exclusively until the method returns, so any
            // other open of it fails with IOException meanwhile.
            using (var exclusive = new FileStream(Path.Combine(directory, "catalog-agent.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // The saved settings are read again under the lock, and a null result counts as
                // not enabled.
                var current = CatalogDisk.Load<ReserveCatalogSettings>(Path.Combine(directory, "catalog-agent.json"), 8192);
                if (current?.Enabled == true) throw new InvalidOperationException("Спочатку зупиніть оновлення цін.");
                var agent = new ReserveCatalogAgent(directory);
                if (File.Exists(agent.PendingPath)) throw new InvalidOperationException("Є незавершене передавання цін. Завершіть його перед новим підключенням.");
                var existing = agent.ReadState();
                // Any existing revision, digest, hashes or product count blocks enrollment rather
                // than being overwritten.
                if (existing.Revision != 0 || existing.Digest != null || existing.Hashes.Count != 0 || existing.Products != 0)
                    throw new InvalidOperationException("На цьому ПК уже є стан каталогу. Початкове підключення не замінює наявні оновлення.");
                ReserveCatalogSnapshot snapshot = await Task.Run(() => ReserveCatalogAgent.ReadSource(cloud, config, cancellation), cancellation).ConfigureAwait(false);
                if (snapshot.SourceId != bootstrap.SourceId) throw new InvalidDataException("Цей файл підготовлено для іншої бази магазину. Дані не змінено.");
                // The binding hashes origin, store and source joined by newlines; an existing
                // binding must be identical.
                string binding = CatalogDisk.Sha(cloud.Origin + "\n" + cloud.StoreId + "\n" + snapshot.SourceId);
                if (existing.Binding != null && existing.Binding != binding) throw new InvalidDataException("Поточний профіль уже прив’язаний до іншої бази чи адреси.");
                // Without a factory a ReserveCatalogClient is created, and it is disposed right
                // after the manifest check.
                var create = factory ?? (value => new ReserveCatalogClient(value));
                using (IReserveCatalogRemote remote = create(cloud))
                {
                    ReserveCatalogManifest manifest = await remote.Manifest(cancellation).ConfigureAwait(false);
                    // The hashes must match the file in the same order, not merely as a set.
                    if (manifest.Revision != bootstrap.Revision || !manifest.Hashes.SequenceEqual(bootstrap.Hashes))
                        throw new InvalidOperationException("Серверний каталог змінився. Потрібен новий файл початкового підключення.");
                }
                // This is the last point where cancellation can stop enrollment before the state
                // file is written.
                cancellation.ThrowIfCancellationRequested();
                var state = new ReserveCatalogState
                {
                    Binding = binding,
                    Revision = bootstrap.Revision,
                    Digest = bootstrap.Digest,
                    Hashes = bootstrap.Hashes.ToList(),
                    Products = bootstrap.Products,
                    Message = "Початковий каталог підтверджено. Можна увімкнути оновлення з поточної бази магазину."
                };
                CatalogDisk.Save(agent.StatePath, state);
                return state;
            }
        }
    }
}
