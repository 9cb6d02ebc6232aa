/*
 * Returns the current lines of one file, highlighted for display: the git service reads the lines
 * and the highlighter turns them into token lists, also given the path.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

public sealed class GetFileLinesQueryHandler : IQueryHandler<GetFileLinesQuery, IReadOnlyList<HiLine>>
{
    private readonly IGitService _git;
    private readonly IHighlighter _highlighter;

    public GetFileLinesQueryHandler(IGitService git, IHighlighter highlighter)
    {
        _git = git;
        _highlighter = highlighter;
    }

    public async Task<IReadOnlyList<HiLine>> HandleAsync(GetFileLinesQuery query, CancellationToken ct = default)
    {
        var lines = await _git.GetFileLinesAsync(query.Folder, query.Path, ct).ConfigureAwait(false);
        return _highlighter.Highlight(query.Path, lines);
    }
}
