/*
 * Hands the installation of a verified desktop release to a separate helper process and
 * coordinates with it through three named wait handles tied to a fresh job id. PrepareAsync checks
 * its preconditions and extracts the embedded helper into a folder named by its hash. It then
 * writes a protected job description, starts the helper with that id and waits up to 20 seconds
 * for its Ready signal. Afterwards the caller either calls Commit, which sets the Commit handle,
 * or disposes the object, which sets Cancel if Commit never ran. The remaining classes only hold
 * progress, preference and result data.
 */
using System; using System.Diagnostics; using System.IO; using System.Reflection; using System.Threading; using System.Threading.Tasks;
using OutPOSt.Updates;
namespace OutPOSt.Infrastructure.Updates {
/// <summary>
/// Each handle starts unsignaled and is reset manually, so once it is set it stays visible to every
/// later wait on that name.
/// </summary>
internal sealed class DesktopUpdateHandoff:IDisposable{readonly EventWaitHandle _ready,_commit,_cancel;Process _runner;bool _committed;private DesktopUpdateHandoff(string id){_ready=new EventWaitHandle(false,EventResetMode.ManualReset,DesktopUpdateHandoffProtocol.EventName("Ready",id));_commit=new EventWaitHandle(false,EventResetMode.ManualReset,DesktopUpdateHandoffProtocol.EventName("Commit",id));_cancel=new EventWaitHandle(false,EventResetMode.ManualReset,DesktopUpdateHandoffProtocol.EventName("Cancel",id));}
/// <summary>
/// Both guards throw before any handle is signaled, any file is written or any process is started.
/// </summary>
internal static async Task<DesktopUpdateHandoff> PrepareAsync(DesktopUpdateService service,VerifiedDesktopRelease release,bool restart){if(!DesktopUpdateProtocol.InstallationAccepted)throw new InvalidOperationException("Встановлення через Центр оновлення поки недоступне. Скористайтеся звичайним інсталятором.");if(AppPaths.IsQaDataDirectoryOverridden)throw new InvalidOperationException("У тестовому профілі встановлення вимкнено.");
// This assembly's location must match the registered application. The service's cache root, once
// resolved to a full path, must also equal the protocol root, compared case-insensitively.
string registered=DesktopUpdateHandoffProtocol.RegisteredApplication();DesktopUpdateHandoffProtocol.RequireMatchingApplication(typeof(DesktopUpdateHandoff).Assembly.Location,registered);if(!String.Equals(Path.GetFullPath(service.CacheRoot),DesktopUpdateHandoffProtocol.Root,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Папка завантаження не збігається з профілем Windows.");
// The job records the parent's start time in UTC ticks as well as its pid, since a pid alone can
// be reused by a later process. The job file is written atomically before the helper is launched.
string id=Guid.NewGuid().ToString("N");var handoff=new DesktopUpdateHandoff(id);try{string runner=await Task.Run((Func<string>)ExtractRunner);using(var parent=Process.GetCurrentProcess()){var job=new DesktopUpdateJob{Id=id,ParentPid=parent.Id,ParentStartUtcTicks=parent.StartTime.ToUniversalTime().Ticks,InstalledExe=registered,InstalledVersion=service.InstalledVersion,UpdateVersion=release.VersionText,OriginalUserSid=DesktopUpdateHandoffProtocol.UserSid,EnvelopeBase64=Convert.ToBase64String(release.Envelope),RestartAfterInstall=restart,CreatedUtc=DateTimeOffset.UtcNow.ToString("O")};job.FileUpdate=await Task.Run(()=>service.IsFileUpdateReady(release));DesktopUpdateService.AtomicWrite(DesktopUpdateHandoffProtocol.JobPath(id),DesktopUpdateHandoffProtocol.Protect(job));}
// The helper executable is held open with read-only sharing until the process starts, so no one
// can write to it between extraction and launch.
using(new FileStream(runner,FileMode.Open,FileAccess.Read,FileShare.Read))handoff._runner=Process.Start(new ProcessStartInfo(runner,"--job "+id){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(runner)});if(handoff._runner==null)throw new InvalidOperationException("Не вдалося запустити помічник оновлення.");
// The loop waits in 100 ms slices so an exited helper is noticed at once and fails with
// InvalidOperationException. Twenty seconds without Ready raises TimeoutException instead.
await Task.Run(()=>{var wait=Stopwatch.StartNew();while(wait.Elapsed<TimeSpan.FromSeconds(20)){if(handoff._ready.WaitOne(100))return;if(handoff._runner.HasExited)throw new InvalidOperationException("Помічник не підтвердив готовність. Повторіть спробу; програма залишається відкритою.");}throw new TimeoutException("Помічник оновлення не відповів. Програму не закрито.");});return handoff;
}catch{handoff.Dispose();throw;}}
/// <summary>
/// A missing resource, or one over 4194304 bytes (4 MiB), is rejected before it is read into
/// memory.
/// </summary>
static string ExtractRunner(){byte[] bytes;using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("OutPOSt.UpdateRunner.exe")){if(source==null||source.Length>4194304)throw new InvalidOperationException("Помічник оновлення відсутній у програмі.");using(var mem=new MemoryStream()){source.CopyTo(mem);bytes=mem.ToArray();}}
string digest;using(var m=new MemoryStream(bytes))digest=DesktopUpdateProtocol.Hash(m);
// An existing copy is reused only if it is not a reparse point and its hash still matches.
// Otherwise it is overwritten atomically.
string path=Path.Combine(DesktopUpdateProtocol.SafeDirectory(DesktopUpdateHandoffProtocol.Root,"runners",digest.ToLowerInvariant()),"OutPOSt.UpdateRunner.exe");if(File.Exists(path)){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Небезпечний файл помічника оновлення.");using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))if(DesktopUpdateProtocol.Hash(f)==digest)return path;}DesktopUpdateService.AtomicWrite(path,bytes);
// The written file is hashed again, so a faulty write fails here instead of being launched.
using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))if(DesktopUpdateProtocol.Hash(f)!=digest)throw new IOException("Помічник оновлення пошкоджений.");return path;}
/// <summary>
/// Dispose sets Cancel only when Commit never ran, and ignores ObjectDisposedException raised while
/// setting it.
/// </summary>
internal void Commit(){_commit.Set();_committed=true;}public void Dispose(){if(!_committed)try{_cancel.Set();}catch(ObjectDisposedException){}_ready.Dispose();_commit.Dispose();_cancel.Dispose();_runner?.Dispose();}}
/// <summary>
/// IsBusy is true only in the Checking, Downloading, Verifying and Preparing phases.
/// </summary>
internal sealed class DesktopUpdateSnapshot{internal DesktopUpdatePhase Phase{get;set;}internal string Message{get;set;}internal VerifiedDesktopRelease Release{get;set;}internal long DownloadedBytes{get;set;}internal long DownloadSizeBytes{get;set;}internal bool FileUpdate{get;set;}internal bool HasNewVersion{get;set;}internal bool IsBusy=>Phase==DesktopUpdatePhase.Checking||Phase==DesktopUpdatePhase.Downloading||Phase==DesktopUpdatePhase.Verifying||Phase==DesktopUpdatePhase.Preparing;}
/// <summary>
/// AutomaticUpdates defaults to true, independently of AutomaticUpdatesChoiceSet.
/// </summary>
internal sealed class DesktopUpdatePreferences{public bool AutomaticUpdates{get;set;}=true;public bool AutomaticUpdatesChoiceSet{get;set;}public string NotifiedVersion{get;set;}public string HighestVersion{get;set;}public string AcknowledgedFailureId{get;set;}}
internal sealed class DesktopUpdateInstallResult{public string job_id{get;set;}public string version{get;set;}public bool success{get;set;}public string message{get;set;}public bool file_update{get;set;}}
}
