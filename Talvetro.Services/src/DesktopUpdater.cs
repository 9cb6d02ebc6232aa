using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// <see cref="IDesktopUpdater"/> for the desktop host.
///
/// Check reads the release manifest at <c>UpdateFeedUrl</c> and looks for this runtime's artifact
/// in a newer version. Download streams it to <c>StateDir</c>/updates with progress, checks its
/// SHA-256 (and its minisign signature when <c>UpdatePublicKey</c> is set) and unpacks it beside.
/// Apply hands the swap to the install layout's helper script, which waits for this process to
/// exit, and then calls the registered shutdown hook. Every state change raises <see cref="Changed"/>.
/// </summary>
public sealed class DesktopUpdater : IDesktopUpdater
{
    /// <summary>The running version without any "+build" suffix; "0.0.0" when no assembly carries one.</summary>
    internal static readonly string AppVersion =
        ((Assembly.GetEntryAssembly() ?? typeof(DesktopUpdater).Assembly)
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];

    /// <summary>The manifest key of this runtime's artifact, e.g. "linux-arm64".</summary>
    internal static string Rid => RuntimeInformation.RuntimeIdentifier;

    private readonly IHttpClientFactory httpFactory;
    private readonly IOptionsMonitor<TalvetroOptions> options;
    private readonly object gate = new();
    private UpdateState state = new(UpdateStatus.Idle, AppVersion, null, 0, null, null, Rid);
    // The last check's find and where it came from (relative artifact URLs resolve against it).
    private UpdateManifest? manifest;
    private Uri? feed;
    private string? stagedDir;
    private CancellationTokenSource? downloadCts;
    private Action? shutdown;

    public DesktopUpdater(IHttpClientFactory httpFactory, IOptionsMonitor<TalvetroOptions> options)
    {
        this.httpFactory = httpFactory;
        this.options = options;
    }

    public bool IsSupported => true;

    public UpdateState State
    {
        get { lock (gate) return state; }
    }

    public event Action? Changed;

    private string UpdatesDir => Path.Combine(options.CurrentValue.StateDir, "updates");

    /// <summary>
    /// An empty feed URL leaves the updater idle. A download in flight or a staged update is kept:
    /// the check is skipped then.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        var feedUrl = options.CurrentValue.UpdateFeedUrl;
        if (string.IsNullOrWhiteSpace(feedUrl))
            return;
        lock (gate)
        {
            if (state.Status is UpdateStatus.Checking or UpdateStatus.Downloading or UpdateStatus.Verifying or UpdateStatus.Ready)
                return;
            state = state with { Status = UpdateStatus.Checking, Error = null, ProgressPercent = 0 };
        }
        Changed?.Invoke();

        try
        {
            var uri = new Uri(feedUrl);
            var json = await httpFactory.CreateClient("desktop-update").GetStringAsync(uri, ct).ConfigureAwait(false);
            var found = UpdateManifest.Parse(json)
                ?? throw new InvalidDataException("The update feed did not return a valid manifest.");
            // A newer release without a build for this runtime offers nothing to install.
            var newer = found.ArtifactFor(Rid) is not null && UpdateVersion.IsNewer(found.Version, AppVersion);
            lock (gate)
            {
                manifest = newer ? found : null;
                feed = uri;
            }
            Set(s => s with
            {
                Status = newer ? UpdateStatus.Available : UpdateStatus.UpToDate,
                LatestVersion = newer ? found.Version : null,
                LastChecked = DateTimeOffset.UtcNow,
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Set(s => s with { Status = UpdateStatus.Idle });
        }
        catch (Exception ex)
        {
            Set(s => s with { Status = UpdateStatus.Failed, Error = "Update check failed: " + ex.Message, LastChecked = DateTimeOffset.UtcNow });
        }
    }

    /// <summary>
    /// Only after a check found an update. A cancelled download returns to Available; a failed one,
    /// including a hash or signature mismatch, ends in Failed and leaves nothing behind.
    /// </summary>
    public async Task DownloadAsync(CancellationToken ct = default)
    {
        UpdateManifest found;
        Uri baseUri;
        CancellationTokenSource cts;
        lock (gate)
        {
            if (state.Status != UpdateStatus.Available || manifest is null || feed is null)
                return;
            found = manifest;
            baseUri = feed;
            cts = downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            state = state with { Status = UpdateStatus.Downloading, ProgressPercent = 0, Error = null };
        }
        Changed?.Invoke();

        var artifact = found.ArtifactFor(Rid)!;
        var url = new Uri(baseUri, artifact.Url);
        var download = Path.Combine(UpdatesDir, found.Version + ".download");
        var staged = Path.Combine(UpdatesDir, found.Version);
        try
        {
            Directory.CreateDirectory(UpdatesDir);
            var http = httpFactory.CreateClient("desktop-update");
            var hash = await FetchAsync(http, url, download, artifact.Size, cts.Token).ConfigureAwait(false);

            Set(s => s with { Status = UpdateStatus.Verifying, ProgressPercent = 100 });
            if (!string.Equals(Convert.ToHexString(hash), artifact.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download does not match the manifest's SHA-256.");
            var key = options.CurrentValue.UpdatePublicKey;
            if (!string.IsNullOrWhiteSpace(key))
            {
                if (string.IsNullOrWhiteSpace(artifact.Minisig))
                    throw new InvalidDataException("The update is not signed.");
                var minisig = await http.GetStringAsync(new Uri(baseUri, artifact.Minisig), cts.Token).ConfigureAwait(false);
                if (!UpdateSignature.Verify(download, minisig, key))
                    throw new InvalidDataException("The update's signature does not verify.");
            }

            if (Directory.Exists(staged))
                Directory.Delete(staged, recursive: true);
            await UnpackAsync(download, url.AbsolutePath, staged, cts.Token).ConfigureAwait(false);
            File.Delete(download);
            lock (gate) stagedDir = staged;
            Set(s => s with { Status = UpdateStatus.Ready });
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            TryDelete(download);
            Set(s => s with { Status = UpdateStatus.Available, ProgressPercent = 0 });
        }
        catch (Exception ex)
        {
            TryDelete(download);
            TryDelete(staged);
            Set(s => s with { Status = UpdateStatus.Failed, Error = ex.Message, ProgressPercent = 0 });
        }
        finally
        {
            lock (gate)
            {
                if (downloadCts == cts) downloadCts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>Streams <paramref name="url"/> to <paramref name="path"/>, reporting whole percents; returns its SHA-256.</summary>
    private async Task<byte[]> FetchAsync(HttpClient http, Uri url, string path, long? size, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? size;
        await using var source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var target = File.Create(path);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long done = 0;
        var percent = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            sha.AppendData(buffer, 0, read);
            done += read;
            if (total is > 0 && (int)Math.Min(100, done * 100 / total.Value) is var newPercent && newPercent != percent)
            {
                percent = newPercent;
                Set(s => s with { ProgressPercent = newPercent });
            }
        }
        return sha.GetHashAndReset();
    }

    /// <summary>Release archives are .zip or .tar.gz (.tgz), told apart by the artifact URL.</summary>
    private static async Task UnpackAsync(string archive, string name, string dir, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(archive, dir, overwriteFiles: true);
        }
        else if (name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
        {
            await using var gz = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
            await TarFile.ExtractToDirectoryAsync(gz, dir, overwriteFiles: true, ct).ConfigureAwait(false);
        }
        else
        {
            throw new InvalidDataException($"Unknown update archive type: {Path.GetFileName(name)}");
        }
    }

    /// <summary>
    /// Writes the install layout's helper next to the staged update, starts it, and shuts the app
    /// down through the registered hook; the helper swaps the install once this process is gone
    /// (without a hook, when the app is next closed).
    /// </summary>
    public void ApplyAndRestart()
    {
        string staged;
        Action? hook;
        lock (gate)
        {
            if (state.Status != UpdateStatus.Ready || stagedDir is null)
                return;
            staged = stagedDir;
            hook = shutdown;
        }

        try
        {
            var layout = UpdateInstallLayout.Detect(AppContext.BaseDirectory, staged);
            var (interpreter, extension, body) = UpdateInstallLayout.BuildApplyHelper(Environment.ProcessId, layout);
            var script = Path.Combine(UpdatesDir, "apply" + extension);
            File.WriteAllText(script, body);
            var psi = new ProcessStartInfo(interpreter) { UseShellExecute = false, CreateNoWindow = true };
            if (extension == ".ps1")
            {
                foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File" })
                    psi.ArgumentList.Add(arg);
            }
            psi.ArgumentList.Add(script);
            using var _ = Process.Start(psi);
        }
        catch (Exception ex)
        {
            Set(s => s with { Status = UpdateStatus.Failed, Error = "Could not start the update: " + ex.Message });
            return;
        }

        hook?.Invoke();
    }

    public void Cancel()
    {
        lock (gate) downloadCts?.Cancel();
    }

    public void RegisterShutdownHook(Action shutdown)
    {
        lock (gate) this.shutdown = shutdown;
    }

    /// <summary>
    /// Removes what earlier runs left: downloads and staged versions under <c>StateDir</c>/updates,
    /// and install backups an interrupted swap parked. Skipped while an update is being fetched or
    /// waits to be applied.
    /// </summary>
    public Task CleanupAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        lock (gate)
        {
            if (state.Status is UpdateStatus.Downloading or UpdateStatus.Verifying or UpdateStatus.Ready)
                return;
        }
        TryDelete(UpdatesDir);
        var target = UpdateInstallLayout.Detect(AppContext.BaseDirectory, UpdatesDir).InstallTarget;
        foreach (var stale in UpdateInstallLayout.FindStaleBackups(target))
            TryDelete(stale);
    }, ct);

    private void Set(Func<UpdateState, UpdateState> change)
    {
        lock (gate) state = change(state);
        Changed?.Invoke();
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Leftovers are swept by the next CleanupAsync
        }
    }
}
