/*
 * Builds a syntax-highlighted diff of one file in one commit. It fetches the diff, highlights the
 * whole file at the commit and at its parent, then copies each diff line with the tokens of the
 * line it points to on its own side. An empty diff comes back unchanged, and neither file version
 * is read.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

/// <summary>Commit diff for one file, each line carrying syntax tokens from its side.</summary>
public sealed class GetCommitFileDiffQueryHandler : IQueryHandler<GetCommitFileDiffQuery, FileDiff>
{
    private readonly IGitService _git;
    private readonly IHighlighter _highlighter;

    public GetCommitFileDiffQueryHandler(IGitService git, IHighlighter highlighter)
    {
        _git = git;
        _highlighter = highlighter;
    }

    public async Task<FileDiff> HandleAsync(GetCommitFileDiffQuery query, CancellationToken ct = default)
    {
        var diff = await _git.GetCommitFileDiffAsync(query.Folder, query.Sha, query.Path, query.WholeFile, ct).ConfigureAwait(false);
        if (diff.Lines.Count == 0)
            return diff;

        // New side from the commit tree (added/context), old side from its first
        // parent (removed).
        var newHi = _highlighter.Highlight(query.Path, await _git.GetFileLinesAtCommitAsync(query.Folder, query.Sha, query.Path, ct).ConfigureAwait(false));
        var oldHi = _highlighter.Highlight(query.Path, await _git.GetFileLinesAtCommitAsync(query.Folder, query.Sha + "^", query.Path, ct).ConfigureAwait(false));

        var lines = new DiffLine[diff.Lines.Count];
        for (var i = 0; i < diff.Lines.Count; i++)
        {
            var l = diff.Lines[i];
            // Lines of any other kind get no tokens.
            var tokens = l.Kind switch
            {
                DiffLineKind.Add or DiffLineKind.Context => LineTokens(newHi, l.NewLine),
                DiffLineKind.Remove => LineTokens(oldHi, l.OldLine),
                _ => null,
            };
            // The diff lines are copied with the tokens set, and the list fetched from git is left
            // as it was.
            lines[i] = l with { Tokens = tokens };
        }
        return diff with { Lines = lines };
    }

    internal static IReadOnlyList<HiToken>? LineTokens(IReadOnlyList<HiLine> hi, int? line) =>
        line is { } n and > 0 && n <= hi.Count ? hi[n - 1].Tokens : null;
}
