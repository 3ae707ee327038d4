/*
 * Reads a signed-off update description into a checked list of program files, then stages each
 * file from a local copy or a downloaded gzip blob. Parse turns the deserialised feed row into a
 * VerifiedFileUpdate after checking every path, digest and size. RequiredDownloadBytes and
 * StageFiles walk that list. For each file, a copy already in the stage, an identical installed
 * copy, or a cached blob is reused before any download is made. Every file written passes through
 * a temporary name and is hash-checked by OpenVerified before it replaces its target. CleanupStage
 * removes what staging created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace OutPOSt.Updates
{
internal static class DesktopFileUpdateProtocol
{
    /// <summary>
    /// Expects the row as a string-keyed dictionary with nested object arrays for lists. A wrong
    /// schema, contract, version floor or any field fails the whole update with
    /// InvalidDataException, never a partial result.
    /// </summary>
    internal static VerifiedFileUpdate Parse(object raw)
    {
        var row = raw as Dictionary<string, object>;
        if (row == null || Integer(row, "schema") != 1 ||
            String(row, "contract") != VerifiedFileUpdate.Contract)
        {
            throw new InvalidDataException("Невідомий формат файлового оновлення.");
        }
        var minimum = DesktopUpdateProtocol.ParseVersion(String(row, "minimum_installed"));
        // The minimum installed version may not be lower than the 0.25.1 floor, so a description
        // cannot target older installs.
        if (minimum < DesktopUpdateProtocol.ParseVersion("0.25.1"))
        {
            throw new InvalidDataException("Некоректна початкова версія файлового оновлення.");
        }
        object rawFiles;
        var rawList = row.TryGetValue("files", out rawFiles) ? rawFiles as object[] : null;
        if (rawList == null || rawList.Length == 0 || rawList.Length > 128)
            throw new InvalidDataException("Некоректний список файлів оновлення.");
        // The set is case-insensitive to match the Windows file system, so "outpost.exe" and
        // "OutPOSt.exe" count as the same file.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<VerifiedUpdateFile>();
        long total = 0;
        foreach (object rawFile in rawList)
        {
            var file = rawFile as Dictionary<string, object>;
            if (file == null)
                throw new InvalidDataException("Некоректний файл оновлення.");
            string path = String(file, "path");
            RequireProgramPath(path);
            if (!paths.Add(path))
                throw new InvalidDataException("Повторний шлях файлу оновлення.");
            var verified = new VerifiedUpdateFile
            {
                Path = path,
                Sha256 = Digest(file, "sha256"),
                Size = Integer(file, "size_bytes"),
                BlobSha256 = Digest(file, "gzip_sha256"),
                BlobSize = Integer(file, "gzip_size_bytes")
            };
            // Both the unpacked size and the blob size must lie between 1 and the per-file cap.
            if (verified.Size < 1 || verified.Size > 134217728L ||
                verified.BlobSize < 1 || verified.BlobSize > 134217728L)
                throw new InvalidDataException("Завеликий файловий пакет.");
            total += verified.Size;
            // The running total limits the unpacked size of the whole package. Four files at the
            // per-file cap reach the limit exactly and pass, and a fifth file of any size then
            // fails.
            if (total > 536870912L)
                throw new InvalidDataException("Завеликий файловий пакет.");
            files.Add(verified);
        }
        // The package must carry the executable, its config and both release files.
        foreach (string required in new[]
        {
            "OutPOSt.exe", "OutPOSt.exe.config",
            "release-info.txt", "release-manifest.sha256"
        })
        {
            if (!paths.Contains(required))
                throw new InvalidDataException("Неповний файловий пакет.");
        }
        // The "removed" list must be present but may be empty.
        var rawRemoved = row.TryGetValue("removed", out rawFiles) ? rawFiles as object[] : null;
        if (rawRemoved == null || rawRemoved.Length > 128)
            throw new InvalidDataException("Некоректний список застарілих файлів.");
        var removed = new List<string>();
        foreach (object rawPath in rawRemoved)
        {
            string path = rawPath as string;
            RequireProgramPath(path);
            // Removed paths go into the same set as the shipped files, so a path cannot be both
            // shipped and removed, or be listed twice. The executable and its config can never be
            // removed.
            if (!paths.Add(path) || path == "OutPOSt.exe" || path == "OutPOSt.exe.config")
                throw new InvalidDataException("Конфлікт шляхів файлового пакета.");
            removed.Add(path);
        }
        return new VerifiedFileUpdate
        {
            Files = files.ToArray(),
            Removed = removed.ToArray(),
            MinimumInstalled = minimum
        };
    }

    /// <summary>
    /// Acts as an allow-list. Only fixed program file names, flat library files and two licence
    /// texts are accepted, and anything else throws.
    /// </summary>
    internal static void RequireProgramPath(string path)
    {
        // Backslashes and ".." are rejected outright, so only '/' can separate segments. The
        // length limit bounds the combined path under any root.
        if (path == null || path.Length > 180 || path.IndexOf('\\') >= 0 || path.Contains(".."))
            throw new InvalidDataException("Небезпечний шлях файлу.");
        if (path == "OutPOSt.exe" || path == "OutPOSt.exe.config" ||
            path == "OutPOSt.Connector.exe" || path == "OutPOSt.Connector.exe.config" ||
            path == "release-info.txt" || path == "release-manifest.sha256") return;
        // The character class has no '/', so library files can only sit directly in the program
        // folder.
        if (Regex.IsMatch(path, @"^[A-Za-z0-9_.-]+\.(dll|so|dylib)$",
            RegexOptions.CultureInvariant)) return;
        if (path == "ThirdParty/ZXing.Net/LICENSE.txt" ||
            path == "ThirdParty/ZXing.Net/NOTICE-OutPOSt.txt") return;
        throw new InvalidDataException("Файл не належить до програми OutPOSt: " + path);
    }

    /// <summary>
    /// Both the install folder and the stage use this to turn a relative update path into an
    /// absolute one. It re-checks the path even if it was already validated.
    /// </summary>
    internal static string Resolve(string root, string relative)
    {
        RequireProgramPath(relative);
        string baseFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(baseFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder that shares the root's prefix from
        // passing, for example "C:\App2" when the root is "C:\App".
        if (!full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Небезпечний шлях оновлення.");
        FileSystemInfo current = new FileInfo(full);
        // Walks from the target up through every existing ancestor, up to the drive root. Any
        // symlink or junction anywhere on that chain rejects the path.
        while (current != null)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Шлях оновлення містить посилання.");
            current = current is FileInfo file ? file.Directory : ((DirectoryInfo)current).Parent;
        }
        return full;
    }

    /// <summary>
    /// Never throws for a missing, unreadable or wrong file. Callers use it to decide whether a
    /// file can be reused.
    /// </summary>
    internal static bool Matches(string path, long size, string sha)
    {
        try
        {
            using (OpenVerified(path, size, sha)) return true;
        }
        catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// On success the caller owns the returned stream, positioned at the start. On any failure the
    /// stream is disposed before the exception propagates.
    /// </summary>
    internal static FileStream OpenVerified(string path, long size, string sha)
    {
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Файл оновлення відсутній.");
        // FileShare.Read keeps writers out while the stream is open. The bytes that were hashed
        // stay the bytes a caller then copies.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // The cheap length check comes first, so a file of the wrong size is never hashed.
            if (stream.Length != size || DesktopUpdateProtocol.Hash(stream) != sha)
                throw new InvalidDataException("Файл оновлення пошкоджено.");
            stream.Position = 0;
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens every staged file against its expected size and digest. The first missing or changed
    /// file throws.
    /// </summary>
    internal static void VerifyStage(string stage, VerifiedFileUpdate update)
    {
        foreach (VerifiedUpdateFile file in update.Files)
        {
            using (OpenVerified(Resolve(stage, file.Path), file.Size, file.Sha256)) { }
        }
    }

    /// <summary>
    /// Returns true only if the installed release-manifest lists every file the update will write.
    /// Any unreadable, oversized or malformed manifest gives false.
    /// </summary>
    internal static bool UsesOwnedFiles(string installed, VerifiedFileUpdate update)
    {
        try
        {
            string manifest = Resolve(installed, "release-manifest.sha256");
            if (!File.Exists(manifest) || new FileInfo(manifest).Length > 131072L) return false;
            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "release-manifest.sha256" };
            foreach (string line in File.ReadAllLines(manifest))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Each non-blank line must have exactly three tab-separated fields, and the third
                // is the path. A disallowed path throws and a duplicate path returns false.
                string[] parts = line.Split('\t');
                if (parts.Length != 3) return false;
                RequireProgramPath(parts[2]);
                if (!owned.Add(parts[2])) return false;
            }
            return update.Files.All(file => owned.Contains(file.Path));
        }
        catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Deletes the staged copies and cached blobs of this update's files, then removes the staging
    /// folders only if they are left empty.
    /// </summary>
    internal static void CleanupStage(string stage, VerifiedFileUpdate update)
    {
        if (!Directory.Exists(stage)) return;
        foreach (VerifiedUpdateFile file in update.Files)
        {
            string path = Resolve(stage, file.Path);
            if (File.Exists(path)) File.Delete(path);
            // Blob names come from the lowercase gzip digest, the same naming that
            // RequiredDownloadBytes and StageFiles use.
            string blob = Path.Combine(stage, ".blob-" + file.BlobSha256.ToLowerInvariant());
            if (File.Exists(blob) && (File.GetAttributes(blob) & FileAttributes.ReparsePoint) == 0) File.Delete(blob);
        }
        // Called only for its checks. It throws if the stage or its ThirdParty folders pass
        // through a link, before any folder below is deleted.
        Resolve(stage, "ThirdParty/ZXing.Net/LICENSE.txt");
        // Ordered deepest first. The empty entry names the stage root itself, so the root goes
        // only after its subfolders are gone.
        foreach (string relative in new[] { "ThirdParty/ZXing.Net", "ThirdParty", "" })
        {
            string directory = Path.Combine(stage, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(directory)) continue;
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
            // The non-recursive delete fails on a non-empty folder, and that IOException is
            // ignored so other content is left in place.
            try { Directory.Delete(directory, false); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A missing key or a non-string value both throw, so callers never see null.
    /// </summary>
    private static string String(Dictionary<string, object> row, string name)
    {
        object value;
        if (!row.TryGetValue(name, out value) || !(value is string))
            throw new InvalidDataException("Некоректне поле файлового оновлення: " + name);
        return (string)value;
    }

    private static string Digest(Dictionary<string, object> row, string name)
    {
        string value = String(row, name);
        // Accepts hex digits in either case and stores the digest in uppercase.
        if (!Regex.IsMatch(value, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Некоректна контрольна сума.");
        return value.ToUpperInvariant();
    }

    private static long Integer(Dictionary<string, object> row, string name)
    {
        object value;
        // Accepts both int and long, since a deserialiser may produce either depending on the
        // magnitude.
        if (!row.TryGetValue(name, out value) || !(value is int || value is long))
            throw new InvalidDataException("Некоректний розмір файлу.");
        return Convert.ToInt64(value);
    }
}

internal static class DesktopUpdateTransport
{
    /// <summary>
    /// Redirects and automatic decompression are off, so RequireResponse can demand the exact
    /// requested URL and hashes are taken over the bytes as sent. The timeout is infinite because
    /// Download enforces its own idle limit per read.
    /// </summary>
    internal static HttpClient Client()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        };
        var http = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
        return http;
    }

    internal static void RequireResponse(HttpResponseMessage response, string url)
    {
        // Anything but a plain 200 for the exact URL requested, or a body with any content
        // encoding, is refused.
        if (response.StatusCode != HttpStatusCode.OK ||
            response.RequestMessage == null || response.RequestMessage.RequestUri == null ||
            response.RequestMessage.RequestUri.AbsoluteUri != url ||
            response.Content.Headers.ContentEncoding.Count != 0)
            throw new HttpRequestException("Сервер оновлення повернув неприпустиму відповідь.");
    }

    internal static async System.Threading.Tasks.Task<byte[]> ReadFeed(
        HttpClient http, System.Threading.CancellationToken token)
    {
        const string url = "https://downloads.example/updates/desktop/stable.json";
        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
        {
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using (var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                RequireResponse(response, url);
                // A declared length over the limit fails before any body is read. The loop below
                // still caps the bytes, since the header may be absent.
                if (response.Content.Headers.ContentLength > DesktopUpdateProtocol.MaxEnvelopeBytes)
                    throw new InvalidDataException("Завеликий опис оновлення.");
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0)
                    {
                        // The check runs before each write, so the buffer never grows past the
                        // envelope limit.
                        if (output.Length + read > DesktopUpdateProtocol.MaxEnvelopeBytes)
                            throw new InvalidDataException("Завеликий опис оновлення.");
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file in the destination's folder, so File.Replace and
    /// File.Move stay on one volume. The destination is touched only after size and digest are
    /// confirmed.
    /// </summary>
    internal static async System.Threading.Tasks.Task Download(
        HttpClient http, string url, string destination, long size, string sha,
        System.Threading.CancellationToken token, Action<long> progress)
    {
        string directory = DesktopUpdateProtocol.SafeDirectory(Path.GetDirectoryName(destination));
        string temporary = Path.Combine(directory, ".download-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var response = await http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                RequireResponse(response, url);
                // A declared length that differs from the expected size fails early. A missing
                // length is allowed because the loop counts bytes itself.
                if (response.Content.Headers.ContentLength.HasValue &&
                    response.Content.Headers.ContentLength != size)
                    throw new InvalidDataException("Неправильний розмір завантаження.");
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 65536, true))
                {
                    long total = 0;
                    var buffer = new byte[65536];
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    while (true)
                    {
                        int read;
                        // Each read gets its own 30-second window linked to the caller's token. A
                        // stalled connection is cancelled while a slow but moving one continues.
                        using (var idle = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            idle.CancelAfter(TimeSpan.FromSeconds(30));
                            read = await input.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false);
                        }
                        if (read == 0) break;
                        total += read;
                        // Stops as soon as the body exceeds the expected size, so an oversized
                        // response never fills the disk.
                        if (total > size) throw new InvalidDataException("Завеликий файл оновлення.");
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        // Progress is reported at most about every 150 ms, plus once at the end
                        // with the full size.
                        if (timer.ElapsedMilliseconds >= 150)
                        {
                            if (progress != null) progress(total);
                            timer.Restart();
                        }
                    }
                    if (total != size) throw new InvalidDataException("Завантаження неповне.");
                    output.Flush(true);
                }
            }
            token.ThrowIfCancellationRequested();
            // Re-opens the finished file for a full size and hash check before it may replace
            // anything.
            using (DesktopFileUpdateProtocol.OpenVerified(temporary, size, sha)) { }
            if (File.Exists(destination))
            {
                if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Небезпечний файл оновлення.");
                File.Replace(temporary, destination, null);
            }
            else
            {
                File.Move(temporary, destination);
            }
            if (progress != null) progress(size);
        }
        finally
        {
            // Runs on success and failure. After a Replace or Move the temporary file is gone, so
            // this only clears leftovers.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Sums the blob sizes that StageFiles will actually have to fetch, so the progress total
    /// matches real downloads.
    /// </summary>
    internal static long RequiredDownloadBytes(VerifiedFileUpdate update, string installed,
        string stage)
    {
        long total = 0;
        var blobs = new HashSet<string>();
        foreach (VerifiedUpdateFile file in update.Files)
        {
            // Whatever is already satisfied is skipped first: a correct staged copy, a matching
            // installed copy, or a cached blob. The blob set is consulted last, so a blob shared
            // by several missing files is counted once. For example, two missing files of 10 bytes
            // each sharing one blob add 10, not 20.
            if (DesktopFileUpdateProtocol.Matches(DesktopFileUpdateProtocol.Resolve(stage, file.Path), file.Size, file.Sha256) ||
                DesktopFileUpdateProtocol.Matches(DesktopFileUpdateProtocol.Resolve(installed, file.Path), file.Size, file.Sha256) ||
                DesktopFileUpdateProtocol.Matches(System.IO.Path.Combine(stage, ".blob-" + file.BlobSha256.ToLowerInvariant()), file.BlobSize, file.BlobSha256) ||
                !blobs.Add(file.BlobSha256)) continue;
            total += file.BlobSize;
        }
        return total;
    }

    /// <summary>
    /// Fills the stage so that every update file matches its digest, then verifies the whole stage.
    /// A failure leaves the good files in place for a later run to reuse.
    /// </summary>
    internal static async System.Threading.Tasks.Task StageFiles(
        HttpClient http, VerifiedFileUpdate update, string installed, string stage,
        System.Threading.CancellationToken token, Action<long, long> progress)
    {
        long total = RequiredDownloadBytes(update, installed, stage);
        long done = 0;
        if (progress != null) progress(0, total);
        foreach (VerifiedUpdateFile file in update.Files)
        {
            token.ThrowIfCancellationRequested();
            string destination = DesktopFileUpdateProtocol.Resolve(stage, file.Path);
            // A file already staged correctly from an earlier run is skipped.
            if (DesktopFileUpdateProtocol.Matches(destination, file.Size, file.Sha256)) continue;
            DesktopUpdateProtocol.SafeDirectory(Path.GetDirectoryName(destination));
            string current = DesktopFileUpdateProtocol.Resolve(installed, file.Path);
            string temporary = Path.Combine(Path.GetDirectoryName(destination),
                ".download-" + Guid.NewGuid().ToString("N"));
            try
            {
                // An identical installed file is copied locally rather than downloaded.
                if (DesktopFileUpdateProtocol.Matches(current, file.Size, file.Sha256))
                {
                    using (FileStream input = DesktopFileUpdateProtocol.OpenVerified(current, file.Size, file.Sha256))
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        input.CopyTo(output);
                        output.Flush(true);
                    }
                }
                else
                {
                    string blob = Path.Combine(stage, ".blob-" + file.BlobSha256.ToLowerInvariant());
                    // A blob is fetched only if no valid cached copy exists. A later file that
                    // shares the blob then finds it here and downloads nothing.
                    if (!DesktopFileUpdateProtocol.Matches(blob, file.BlobSize, file.BlobSha256))
                    {
                        // Progress inside a download is offset by the bytes already finished, so
                        // the reported value grows across files against the total from
                        // RequiredDownloadBytes.
                        await Download(http, file.Url, blob, file.BlobSize, file.BlobSha256, token,
                            n => { if (progress != null) progress(done + n, total); })
                            .ConfigureAwait(false);
                        done += file.BlobSize;
                        if (progress != null) progress(done, total);
                    }
                    using (FileStream input = DesktopFileUpdateProtocol.OpenVerified(blob, file.BlobSize, file.BlobSha256))
                    using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        long decoded = 0;
                        var buffer = new byte[65536];
                        int read;
                        while ((read = gzip.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            token.ThrowIfCancellationRequested();
                            decoded += read;
                            // Caps decompression at the expected size, so a small blob cannot
                            // expand without limit.
                            if (decoded > file.Size) throw new InvalidDataException("Розпакований файл завеликий.");
                            output.Write(buffer, 0, read);
                        }
                        output.Flush(true);
                    }
                }
                // The temporary file must match the final size and digest before it takes the
                // staged name.
                using (DesktopFileUpdateProtocol.OpenVerified(temporary, file.Size, file.Sha256)) { }
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        // A final pass confirms the stage as a whole, including files skipped above because they
        // were already present.
        DesktopFileUpdateProtocol.VerifyStage(stage, update);
    }
}
}
