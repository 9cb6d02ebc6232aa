/*
 * Returns the lines of one file as of a given commit, read through the git service and then passed
 * whole to the highlighter, which also gets the path.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

public sealed class GetCommitFileLinesQueryHandler : IQueryHandler<GetCommitFileLinesQuery, IReadOnlyList<HiLine>>
{
    private readonly IGitService _git;
    private readonly IHighlighter _highlighter;

    public GetCommitFileLinesQueryHandler(IGitService git, IHighlighter highlighter)
    {
        _git = git;
        _highlighter = highlighter;
    }

    public async Task<IReadOnlyList<HiLine>> HandleAsync(GetCommitFileLinesQuery query, CancellationToken ct = default)
    {
        var lines = await _git.GetFileLinesAtCommitAsync(query.Folder, query.Sha, query.Path, ct).ConfigureAwait(false);
        return _highlighter.Highlight(query.Path, lines);
    }
}
