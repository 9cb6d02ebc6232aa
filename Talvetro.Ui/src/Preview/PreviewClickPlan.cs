/*
 * Pairs a preview click action kind with an optional slot id, and provides factory methods that
 * each fix the kind.
 */
namespace Talvetro.Ui.Preview;

public readonly record struct PreviewClickPlan(PreviewClickKind Kind, string? SlotId)
{
    public static PreviewClickPlan Show(string id) => new(PreviewClickKind.ShowExisting, id);
    /// <summary>
    /// This is the only factory that leaves SlotId null; the other three carry the given id.
    /// </summary>
    public static PreviewClickPlan ClaimAdditional() => new(PreviewClickKind.ClaimAdditional, null);
    public static PreviewClickPlan Retarget(string id) => new(PreviewClickKind.Retarget, id);
    public static PreviewClickPlan Probe(string id) => new(PreviewClickKind.ProbeNeeded, id);
}
