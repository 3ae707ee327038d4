using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Operational log (Logs/operational.log) for errors that the program handles and goes on,
    /// and the support bundle: a ZIP of the logs and the plain settings files. The shop database
    /// and the Secrets folder never go into the bundle.
    /// </summary>
    public sealed class DiagnosticsService
    {
        private static readonly object LogGate = new object();
        private const long MaxLogBytes = 2 * 1024 * 1024;

        /// <summary>Never throws: a failing log write must not break the caller's error path.</summary>
        public static void WriteOperationalLog(string area, Exception exception)
        {
            try
            {
                lock (LogGate)
                {
                    string path = AppPaths.OperationalLogPath;
                    var info = new FileInfo(path);
                    if (info.Exists && info.Length > MaxLogBytes)
                    {
                        string previous = path + ".1";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(path, previous);
                    }
                    File.AppendAllText(path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + (area ?? "general") + "] " +
                        (exception == null ? "(no exception)" : exception.ToString()) + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>Writes the bundle into the export folder and returns its path.</summary>
        public string CreateSupportBundle()
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            string path = Path.Combine(AppPaths.ExportDirectory,
                "outpost-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            string data = Path.GetFullPath(AppPaths.DataDirectory);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                if (Directory.Exists(AppPaths.LogDirectory))
                {
                    foreach (var file in new DirectoryInfo(AppPaths.LogDirectory).GetFiles("*.log*"))
                        AddFile(zip, file.FullName, "logs/" + file.Name);
                }
                foreach (var file in new DirectoryInfo(data).GetFiles()
                    .Where(x => x.Extension.Equals(".ini", StringComparison.OrdinalIgnoreCase)))
                    AddFile(zip, file.FullName, "settings/" + file.Name);

                var entry = zip.CreateEntry("environment.txt");
                using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                {
                    writer.WriteLine("Assembly=" + typeof(DiagnosticsService).Assembly.GetName().Version);
                    writer.WriteLine("CreatedAt=" + DateTime.Now.ToString("O"));
                    writer.WriteLine("OS=" + Environment.OSVersion);
                    writer.WriteLine("Process=" + (Environment.Is64BitProcess ? "x64" : "x86"));
                    writer.WriteLine("Framework=" + Environment.Version);
                    writer.WriteLine("BaseDirectory=" + AppDomain.CurrentDomain.BaseDirectory);
                    writer.WriteLine("DataDirectory=" + data);
                    writer.WriteLine("DatabaseExists=" + File.Exists(AppPaths.DatabasePath));
                    if (File.Exists(AppPaths.DatabasePath))
                        writer.WriteLine("DatabaseBytes=" + new FileInfo(AppPaths.DatabasePath).Length);
                }
            }
            return path;
        }

        private static void AddFile(ZipArchive zip, string source, string name)
        {
            try
            {
                // Opened with shared read/write so a log that is being appended can still be copied.
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var output = zip.CreateEntry(name).Open())
                    input.CopyTo(output);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
