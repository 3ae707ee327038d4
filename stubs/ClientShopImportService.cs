// Stand-in: the importer from the Client-Shop program's Firebird database. That program's table
// layout is not in these files and no package serves it, so this stand-in only lets the
// project's import window run: it finds gbak, lists no past runs, and refuses to analyse or
// import a source with a message that says why.
using System;
using System.Collections.Generic;
using System.IO;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public sealed class ClientShopImportService
    {
        private const string Unavailable = "Структура бази Client-Shop недоступна в цій збірці: аналіз та імпорт неможливі.";

        public string FindGbak(string preferred)
        {
            if (!string.IsNullOrWhiteSpace(preferred) && File.Exists(preferred)) return preferred;
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                foreach (var folder in Directory.GetDirectories(root, "Firebird*"))
                    foreach (var gbak in Directory.GetFiles(folder, "gbak.exe", SearchOption.AllDirectories))
                        return gbak;
            }
            return null;
        }

        public List<ClientShopImportRunRow> GetRuns(int limit) { return new List<ClientShopImportRunRow>(); }

        public ClientShopImportPreview Analyze(string sourcePath, string gbakPath, string user, string password)
        {
            throw new NotSupportedException(Unavailable);
        }

        public ClientShopImportResult Import(ClientShopImportPreview preview, ClientShopImportOptions options, long userId, string user, string password, Action<string, int> progress)
        {
            throw new NotSupportedException(Unavailable);
        }

        public void CleanupPreparedSource(ClientShopImportPreview preview) { }
    }
}
