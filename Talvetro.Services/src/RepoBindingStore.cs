using System.Text.Json;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// File-backed <see cref="IRepoBindingStore"/>: one <see cref="RepoBinding"/> per workspace folder,
/// kept in <c>StateDir</c>/repo-bindings.json and loaded when the store is constructed, so a chosen
/// repository survives a restart.
/// </summary>
public class RepoBindingStore : IRepoBindingStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Guards both the in-memory map and the file, keeping them in step.
    /// </summary>
    private readonly object gate = new();
    private readonly string? file;
    private Dictionary<string, RepoBinding> bindings = new(StringComparer.Ordinal);

    public RepoBindingStore(IOptionsMonitor<TalvetroOptions> options)
        : this(Path.Combine(options.CurrentValue.StateDir, "repo-bindings.json"))
    {
    }

    /// <summary>A null <paramref name="file"/> keeps the bindings in memory only.</summary>
    protected RepoBindingStore(string? file)
    {
        this.file = file;
        Load();
    }

    /// <returns>The folder's binding, or null when it has none.</returns>
    public RepoBinding? GetForFolder(string folder)
    {
        lock (gate)
        {
            return bindings.TryGetValue(folder, out var binding) ? binding : null;
        }
    }

    public void Set(string folder, RepoBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        lock (gate)
        {
            // A later Set for the same folder replaces the earlier binding.
            bindings[folder] = binding;
            Persist();
        }
    }

    public void Clear(string folder)
    {
        lock (gate)
        {
            if (bindings.Remove(folder)) Persist();
        }
    }

    private void Load()
    {
        try
        {
            if (file is null || !File.Exists(file)) return;
            var stored = JsonSerializer.Deserialize<Dictionary<string, RepoBinding>>(File.ReadAllText(file));
            if (stored is not null) bindings = new Dictionary<string, RepoBinding>(stored, StringComparer.Ordinal);
        }
        catch
        {
            // Corrupt file — start with no bindings; the next Set rewrites it.
            bindings = new Dictionary<string, RepoBinding>(StringComparer.Ordinal);
        }
    }

    private void Persist()
    {
        if (file is null) return;
        try
        {
            string? dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Written to a sibling temp file first, so a crash mid-write never leaves a half file.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(bindings, JsonOpts));
            if (File.Exists(file)) File.Replace(tmp, file, destinationBackupFileName: null);
            else File.Move(tmp, file);
        }
        catch
        {
            // Best-effort: the in-memory binding still serves this process.
        }
    }
}
