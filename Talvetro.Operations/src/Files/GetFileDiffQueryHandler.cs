/*
 * Builds a syntax-highlighted diff of one working-tree file. It fetches the diff, highlights the
 * file as it is now and as it is at HEAD, then copies each diff line with the tokens of its own
 * side. An empty diff is returned as is, before either file is read.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

/// <summary>Working-tree diff for one file, each line carrying syntax tokens from its side.</summary>
public sealed class GetFileDiffQueryHandler : IQueryHandler<GetFileDiffQuery, FileDiff>
{
    private readonly IGitService _git;
    private readonly IHighlighter _highlighter;

    public GetFileDiffQueryHandler(IGitService git, IHighlighter highlighter)
    {
        _git = git;
        _highlighter = highlighter;
    }

    public async Task<FileDiff> HandleAsync(GetFileDiffQuery query, CancellationToken ct = default)
    {
        var diff = await _git.GetDiffAsync(query.Folder, query.Path, query.WholeFile, ct).ConfigureAwait(false);
        if (diff.Lines.Count == 0)
            return diff;

        // Each side is highlighted once as a whole file, so every diff line below is a direct
        // index into these lists.
        var newHi = _highlighter.Highlight(query.Path, await _git.GetFileLinesAsync(query.Folder, query.Path, ct).ConfigureAwait(false));
        var oldHi = _highlighter.Highlight(query.Path, await _git.GetFileLinesAtHeadAsync(query.Folder, query.Path, ct).ConfigureAwait(false));

        // Added and context lines take their tokens from the working copy, removed
        // lines from HEAD. Any other line gets no tokens.
        var lines = new DiffLine[diff.Lines.Count];
        for (var i = 0; i < diff.Lines.Count; i++)
        {
            var l = diff.Lines[i];
            var tokens = l.Kind switch
            {
                DiffLineKind.Add or DiffLineKind.Context => LineTokens(newHi, l.NewLine),
                DiffLineKind.Remove => LineTokens(oldHi, l.OldLine),
                _ => null,
            };
            lines[i] = l with { Tokens = tokens };
        }
        return diff with { Lines = lines };
    }

    internal static IReadOnlyList<HiToken>? LineTokens(IReadOnlyList<HiLine> hi, int? line) =>
        line is { } n and > 0 && n <= hi.Count ? hi[n - 1].Tokens : null;
}
