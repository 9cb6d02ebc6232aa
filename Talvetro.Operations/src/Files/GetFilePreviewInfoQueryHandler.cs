using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

public sealed class GetFilePreviewInfoQueryHandler : IQueryHandler<GetFilePreviewInfoQuery, FilePreviewInfo>
{
    /// <summary>
    /// Largest file that is read to show it as a preview.
    /// </summary>
    private const long MaxPreviewBytes = 5L * 1024 * 1024;

    private readonly IWorkspaceFiles files;

    public GetFilePreviewInfoQueryHandler(IWorkspaceFiles files)
    {
        this.files = files;
    }

    public Task<FilePreviewInfo> HandleAsync(GetFilePreviewInfoQuery query, CancellationToken ct = default)
    {
        // A null stat means no file exists at the path.
        var stat = this.files.Stat(query.Folder, query.Path);
        if (stat is null)
        {
            // Nothing on disk → zero size, not binary, readable.
            return Task.FromResult(new FilePreviewInfo(0, IsBinary: false, CanPreview: true));
        }

        // Binary files are never readable whatever their size; a text file of exactly 5 MiB
        // (5,242,880 bytes) still is.
        var readable = !stat.IsBinary && stat.SizeBytes <= MaxPreviewBytes;
        return Task.FromResult(new FilePreviewInfo(stat.SizeBytes, stat.IsBinary, readable));
    }
}
