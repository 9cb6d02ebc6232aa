/*
 * Drives the host's file endpoints over HTTP against a temporary workspace. The download endpoint
 * is checked for a single file, a folder packed as a zip, and a path that climbs out of the
 * folder. The raw endpoint is checked for an image. The upload endpoint is checked to write only
 * when the antiforgery token from /files/upload-token is posted back with the same client.
 */
using System.IO.Compression;
using System.Net;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Host;

public sealed class FileEndpointTests
{
    /// <summary>
    /// These bytes must come back unchanged from the raw endpoint.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    [Fact]
    public async Task DownloadsAFileOrAFolderAsZipServesRawImagesAndKeepsInsideTheFolder()
    {
        await using var host = await HostApp.StartAsync();
        using var ws = new TempDir();
        ws.Write("src/a.txt", "alpha");
        ws.Write("src/deep/b.txt", "beta");
        File.WriteAllBytes(Path.Combine(ws.Path, "logo.png"), Png);
        // Builds the escaped query, where zip chooses between the file itself and an archive of a
        // folder.
        string Query(string path, bool zip) => $"folder={Uri.EscapeDataString(ws.Path)}&path={Uri.EscapeDataString(path)}&zip={zip}";

        var file = await host.Http.GetAsync("/files/download?" + Query("src/a.txt", false));
        // The attachment name is the last segment only, not src/a.txt.
        Assert.Equal("a.txt", file.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal("alpha", await file.Content.ReadAsStringAsync());

        var folder = await host.Http.GetAsync("/files/download?" + Query("src", true));
        Assert.Equal("application/zip", folder.Content.Headers.ContentType!.MediaType);
        using (var zip = new ZipArchive(await folder.Content.ReadAsStreamAsync()))
            Assert.Equal(["a.txt", "deep/b.txt"], zip.Entries.Select(e => e.FullName).Order());

        // A path climbing out of the folder is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Http.GetAsync("/files/download?" + Query("..", true))).StatusCode);

        var raw = await host.Http.GetAsync($"/files/raw?folder={Uri.EscapeDataString(ws.Path)}&path=logo.png");
        Assert.Equal("image/png", raw.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Png, await raw.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task UploadWritesTheFileOnlyWithTheAntiforgeryToken()
    {
        await using var host = await HostApp.StartAsync();
        using var ws = new TempDir();
        MultipartFormDataContent Form(string? token, string name)
        {
            var form = new MultipartFormDataContent { { new StringContent(ws.Path), "folder" }, { new StringContent("in"), "destDir" } };
            // The token is optional so the same form can be sent both with and without it.
            if (token != null) form.Add(new StringContent(token), "__RequestVerificationToken");
            form.Add(new ByteArrayContent("hello"u8.ToArray()), "files", name);
            return form;
        }

        // Without the token the upload is refused with 400 and nothing is written.
        var refused = await host.Http.PostAsync("/files/upload", Form(null, "nope.txt"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.False(File.Exists(Path.Combine(ws.Path, "in", "nope.txt")));

        // The token is fetched through the same client so the matching antiforgery cookie travels
        // with the post.
        var token = await host.Http.GetStringAsync("/files/upload-token");
        var done = await host.Http.PostAsync("/files/upload", Form(token, "note.txt"));
        Assert.Contains("\"status\":\"done\"", await done.Content.ReadAsStringAsync());
        Assert.Equal("hello", File.ReadAllText(Path.Combine(ws.Path, "in", "note.txt")));
    }
}
