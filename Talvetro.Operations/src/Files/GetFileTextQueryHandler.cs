using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

public sealed class GetFileTextQueryHandler : IQueryHandler<GetFileTextQuery, FileText>
{
    /// <summary>
    /// Longest text offered for editing; longer text, or text holding a NUL
    /// character, comes back as not editable.
    /// </summary>
    private const int MaxEditableChars = 2_000_000;

    private readonly IWorkspaceFiles files;

    public GetFileTextQueryHandler(IWorkspaceFiles files)
    {
        this.files = files;
    }

    public Task<FileText> HandleAsync(GetFileTextQuery query, CancellationToken ct = default)
    {
        var text = this.files.ReadText(query.Folder, query.Path);
        // Both checks must pass: text of 2,000,000 characters is editable, one more is not, and a
        // single NUL anywhere rules it out.
        var editable = text.Length <= MaxEditableChars && !text.Contains('\0');
        // Non-editable text is never returned, only an empty string, so callers cannot edit a
        // truncated or binary body.
        return Task.FromResult(new FileText(editable, editable ? text : string.Empty));
    }
}
