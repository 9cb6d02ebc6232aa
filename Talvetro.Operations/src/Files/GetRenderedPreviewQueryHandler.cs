/*
 * Produces an HTML preview of a file when the renderer accepts its path. Otherwise it returns a
 * not-rendered result with empty HTML and never reads the file.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

public sealed class GetRenderedPreviewQueryHandler : IQueryHandler<GetRenderedPreviewQuery, RenderedPreview>
{
    private readonly IGitService git;
    private readonly IPreviewRenderer renderer;

    public GetRenderedPreviewQueryHandler(IGitService git, IPreviewRenderer renderer)
    {
        this.git = git;
        this.renderer = renderer;
    }

    public async Task<RenderedPreview> HandleAsync(GetRenderedPreviewQuery query, CancellationToken ct = default)
    {
        if (!this.renderer.CanRender(query.Path))
        {
            return new RenderedPreview(false, string.Empty);
        }

        // The file is read only after CanRender has accepted the path, and the query's theme goes
        // straight to the renderer.
        var lines = await this.git.GetFileLinesAsync(query.Folder, query.Path, ct).ConfigureAwait(false);

        return new RenderedPreview(true, this.renderer.RenderHtml(query.Path, lines, query.Theme));
    }
}
