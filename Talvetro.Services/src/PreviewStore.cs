using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// <see cref="IPreviewStore"/> persisted at <c>StateDir</c>/previews.json. A slot is a public DNS
/// label under the preview domain; a workspace claims it by binding its folder and dev-server port,
/// and releasing returns it to the pool.
/// </summary>
public class PreviewStore : IPreviewStore
{
    // A single DNS label: lowercase alphanumerics and dashes, no leading/trailing dash, at most 63.
    private static readonly Regex DnsLabel =
        new(@"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.Compiled);

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string? file;
    private readonly object gate = new();
    private List<PreviewSlot> slots = [];

    public PreviewStore(IOptionsMonitor<TalvetroOptions> options)
        : this(Path.Combine(options.CurrentValue.StateDir, "previews.json"))
    {
    }

    /// <summary>A null <paramref name="file"/> keeps the slots in memory only.</summary>
    protected PreviewStore(string? file)
    {
        this.file = file;
        Load();
    }

    public IReadOnlyList<PreviewSlot> GetSlots()
    {
        lock (gate) return slots.ToArray();
    }

    /// <summary>Null for an unknown id.</summary>
    public PreviewSlot? Get(string id)
    {
        lock (gate) return slots.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>Adds an enabled, unbound slot under the lowest free <c>slot-N</c> label.</summary>
    public PreviewSlot AddAuto()
    {
        lock (gate)
        {
            var n = 1;
            while (slots.Any(s => s.Label == $"slot-{n}")) n++;
            var slot = new PreviewSlot(Guid.NewGuid().ToString("N"), $"slot-{n}", null, $"Slot {n}", true, null);
            slots.Add(slot);
            Persist();
            return slot;
        }
    }

    /// <summary>
    /// Saves label, name and enabled flag; the binding (port and folder) is kept as stored, since
    /// only <see cref="Bind"/> and <see cref="Release"/> change it. An unknown id adds the slot.
    /// </summary>
    public PreviewSlot Save(PreviewSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        var label = (slot.Label ?? string.Empty).Trim().ToLowerInvariant();
        if (!DnsLabel.IsMatch(label))
            throw new ArgumentException($"\"{slot.Label}\" is not a DNS label: use a-z, 0-9 and inner dashes, at most 63 characters.", nameof(slot));
        lock (gate)
        {
            if (slots.Any(s => s.Id != slot.Id && s.Label == label))
                throw new ArgumentException($"Another slot already uses the label \"{label}\".", nameof(slot));
            var index = slots.FindIndex(s => s.Id == slot.Id);
            var current = index >= 0 ? slots[index] : null;
            var saved = new PreviewSlot(
                string.IsNullOrEmpty(slot.Id) ? Guid.NewGuid().ToString("N") : slot.Id,
                label, current?.Port, slot.Name.Trim(), slot.Enabled, current?.BoundFolder);
            if (index >= 0) slots[index] = saved;
            else slots.Add(saved);
            Persist();
            return saved;
        }
    }

    /// <summary>
    /// Binds the slot to <paramref name="folder"/>'s <paramref name="port"/>. The folder holding it
    /// may re-bind it to another port; any other folder is refused with <see cref="ArgumentException"/>.
    /// </summary>
    public PreviewSlot Bind(string id, string folder, int port)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        lock (gate)
        {
            var index = IndexOf(id);
            var slot = slots[index];
            if (!slot.Enabled)
                throw new ArgumentException($"Preview slot \"{slot.Label}\" is disabled.", nameof(id));
            if (slot.BoundFolder is not null && !string.Equals(slot.BoundFolder, folder, StringComparison.Ordinal))
                throw new ArgumentException($"Preview slot \"{slot.Label}\" is held by {slot.BoundFolder}.", nameof(id));
            slots[index] = slot with { Port = port, BoundFolder = folder };
            Persist();
            return slots[index];
        }
    }

    public PreviewSlot Release(string id)
    {
        lock (gate)
        {
            var index = IndexOf(id);
            slots[index] = slots[index] with { Port = null, BoundFolder = null };
            Persist();
            return slots[index];
        }
    }

    public void ReleaseAll()
    {
        lock (gate)
        {
            slots = slots.Select(s => s with { Port = null, BoundFolder = null }).ToList();
            Persist();
        }
    }

    /// <summary>Removing an unknown id does nothing.</summary>
    public void Remove(string id)
    {
        lock (gate)
        {
            if (slots.RemoveAll(s => s.Id == id) > 0)
                Persist();
        }
    }

    // A slot deleted meanwhile surfaces as ArgumentException, the error the UI treats as a lost race.
    private int IndexOf(string id)
    {
        var index = slots.FindIndex(s => s.Id == id);
        return index >= 0 ? index : throw new ArgumentException($"No preview slot \"{id}\".", nameof(id));
    }

    private void Load()
    {
        if (file is null) return;
        try
        {
            if (File.Exists(file))
                slots = JsonSerializer.Deserialize<List<PreviewSlot>>(File.ReadAllText(file)) ?? [];
        }
        catch
        {
            // Corrupted file — start with an empty pool
            slots = [];
        }
    }

    private void Persist()
    {
        if (file is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(slots, JsonOpts));
            File.Move(tmp, file, overwrite: true);
        }
        catch
        {
            // Best-effort persistence — the in-memory pool stays authoritative
        }
    }
}

/// <summary>Demo <see cref="IPreviewStore"/>: the same rules as <see cref="PreviewStore"/>, kept in memory.</summary>
public sealed class DemoPreviewStore() : PreviewStore(file: null);
