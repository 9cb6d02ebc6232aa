using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Components.Endpoints;
using Microsoft.AspNetCore.DataProtection;
using System.IO.Compression;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Talvetro.Cqrs;
using Talvetro.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Talvetro.Configuration;
using Talvetro.Host.Components;
using Talvetro.Host.Mcp;
using Talvetro.Host.Preview;
using Talvetro.Operations.Dotnet;
using Talvetro.Operations.Files;
using Talvetro.Operations.Sessions;
using Talvetro.Services;
using Talvetro.Ui.Components.Pages;
using Talvetro.Ui.State;

namespace Talvetro.Host;

/// <summary>Composes Talvetro's Blazor Server host (the shared UI + embedded MCP server)
/// on top of a caller-supplied <see cref="WebApplicationBuilder"/> /
/// <see cref="WebApplication"/>.
/// </summary>
public static class TalvetroStartup
{
    /// <summary>Create the builder. <see cref="WebApplication.CreateBuilder(WebApplicationOptions)"/>
    /// picks up <c>appsettings.json</c> from the entry assembly's directory (because of
    /// <see cref="WebApplicationOptions.ContentRootPath"/>), then layers environment variables
    /// and command-line arguments on top.</summary>
    public static WebApplicationBuilder CreateTalvetroBuilder(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        builder.WebHost.UseStaticWebAssets();
        return builder;
    }

    // ---------------------------------------------------------------------------
    //  Service registration. Demo mode swaps in fixture-backed implementations;
    //  some services depend on the host mode.
    // ---------------------------------------------------------------------------

    public static void AddTalvetro(this WebApplicationBuilder builder, TalvetroHostMode mode)
    {
        // Bind options from the Talvetro:* configuration section.
        TalvetroOptions opts = builder.Configuration.GetSection("Talvetro").Get<TalvetroOptions>()
            ?? new TalvetroOptions();
        builder.Services.Configure<TalvetroOptions>(builder.Configuration.GetSection("Talvetro"));

        builder.Services.AddSingleton(new TalvetroHostModeInfo(mode));

        if (mode == TalvetroHostMode.Desktop)
        {
            // Desktop mode also writes warnings and above to <StateDir>/logs/.
            builder.Logging.AddProvider(new FileLoggerProvider(
                Path.Combine(opts.StateDir, "logs", "talvetro-desktop.log"), LogLevel.Warning));
        }

        // Data Protection persists its keys under <StateDir>/dataprotection-keys so they stay
        // stable across restarts.
        string keysDir = Path.Combine(opts.StateDir, "dataprotection-keys");
        Directory.CreateDirectory(keysDir);
        builder.Services.AddDataProtection()
            .SetApplicationName("Talvetro")
            .PersistKeysToFileSystem(new DirectoryInfo(keysDir));

        // ForwardedHeaders trusts X-Forwarded-For/-Proto/-Host. Only in Server mode: the Desktop
        // host serves localhost directly (no reverse proxy), so trusting client-supplied
        // X-Forwarded-* headers there is unnecessary.
        if (mode == TalvetroHostMode.Server)
        {
            builder.Services.Configure<ForwardedHeadersOptions>(options =>
            {
                options.ForwardedHeaders = ForwardedHeaders.XForwardedFor
                                         | ForwardedHeaders.XForwardedHost
                                         | ForwardedHeaders.XForwardedProto;
                options.KnownIPNetworks.Clear();
                options.KnownProxies.Clear();
            });
        }

        builder.Services
            .AddRazorComponents()
            .AddInteractiveServerComponents();
        builder.Services.AddCqrs(typeof(StartSessionCommandHandler).Assembly);
        // Project reader used by the .NET tab.
        builder.Services.AddSingleton<DotnetWorkspaceReader>();
        builder.Services.AddTalvetroComponents();
        builder.Services.AddScoped<SessionStatusState>();
        builder.Services.AddScoped<PickerState>();
        builder.Services.AddScoped<FilesState>();
        builder.Services.AddScoped<PreviewState>();
        builder.Services.AddScoped<RightDockState>();
        builder.Services.AddScoped<SettingsState>();
        builder.Services.AddScoped<SidebarState>();
        builder.Services.AddScoped<WorktreeFocusState>();
        builder.Services.AddScoped<DbState>();
        builder.Services.AddScoped<RepoState>();
        builder.Services.AddScoped<DotnetState>();

        // Demo mode (Talvetro:DemoMode): every service is replaced by a demo implementation
        // of the same interface, so the real session manager, folder service, git service
        // and state store are never used.
        if (opts.DemoMode)
        {
            builder.Services.AddSingleton<ISessionManager, DemoSessionManager>();
            builder.Services.AddSingleton<IFolderService, DemoFolderService>();
            builder.Services.AddSingleton<IStateStore, DemoStateStore>();
            builder.Services.AddSingleton<IAgentStore, DemoAgentStore>();
            builder.Services.AddSingleton<IGitService, DemoGitService>();
            builder.Services.AddSingleton<IWorkspaceFiles, DemoWorkspaceFiles>();
            builder.Services.AddSingleton<IWorkspaceWatcher, DemoWorkspaceWatcher>();
            builder.Services.AddSingleton<IGiteaConnectionStore, DemoGiteaConnectionStore>();
            builder.Services.AddSingleton<IGitLabConnectionStore, DemoGitLabConnectionStore>();
            builder.Services.AddSingleton<IGitCloneService, DemoGitCloneService>();
            builder.Services.AddSingleton<IGiteaClient, DemoGiteaClient>();
            builder.Services.AddSingleton<IGitLabClient, DemoGitLabClient>();
            builder.Services.AddSingleton<IPreviewStore, DemoPreviewStore>();
            builder.Services.AddSingleton<IWorktreeService, DemoWorktreeService>();
            builder.Services.AddSingleton<IDatabaseConnectionStore, DemoDatabaseConnectionStore>();
            builder.Services.AddSingleton<IDatabaseService, DemoDatabaseService>();
            builder.Services.AddSingleton<IFieldRenameService, DemoFieldRenameService>();
            builder.Services.AddSingleton<IDotnetService, DemoDotnetService>();
            builder.Services.AddSingleton<IUserSecretsStore, DemoUserSecretsStore>();
            builder.Services.AddSingleton<IRepoBindingStore, DemoRepoBindingStore>();
        }
        else
        {
            builder.Services.AddSingleton<SessionManager>();
            builder.Services.AddSingleton<ISessionManager>(sp => sp.GetRequiredService<SessionManager>());
            builder.Services.AddHostedService(sp => sp.GetRequiredService<SessionManager>());
            builder.Services.AddSingleton<IFolderService, FolderService>();
            builder.Services.AddSingleton<IStateStore, StateStore>();
            builder.Services.AddSingleton<IAgentStore, AgentStore>();
            builder.Services.AddSingleton<IGitService, GitService>();
            builder.Services.AddSingleton<IWorkspaceFiles, WorkspaceFiles>();
            builder.Services.AddSingleton<IWorkspaceWatcher, WorkspaceWatcher>();
            builder.Services.AddSingleton<IGiteaConnectionStore, GiteaConnectionStore>();
            builder.Services.AddSingleton<IGitLabConnectionStore, GitLabConnectionStore>();
            builder.Services.AddSingleton<IGitCloneService, GitCloneService>();
            builder.Services.AddHttpClient<IGiteaClient, GiteaClient>();
            builder.Services.AddHttpClient<IGitLabClient, GitLabClient>();
            builder.Services.AddSingleton<IPreviewStore, PreviewStore>();
            builder.Services.AddSingleton<IWorktreeService, WorktreeService>();
            builder.Services.AddSingleton<IDatabaseConnectionStore, DatabaseConnectionStore>();
            builder.Services.AddSingleton<IDatabaseService, CliDatabaseService>();
            builder.Services.AddSingleton<IFieldRenameService, CliFieldRenameService>();
            builder.Services.AddSingleton<IDotnetService, DotnetService>();
            builder.Services.AddSingleton<IRepoBindingStore, RepoBindingStore>();
        }
        // Single MSBuild locator instance shared by everything that needs it.
        builder.Services.AddSingleton<IMsBuildLocator, MsBuildLocator>();

        // Updates & shell integration (Desktop-only; no-ops elsewhere).
        if (mode == TalvetroHostMode.Desktop && !opts.DemoMode)
        {
            builder.Services.AddHttpClient("desktop-update");
            builder.Services.AddSingleton<IDesktopUpdater, DesktopUpdater>();
        }
        else
        {
            builder.Services.AddSingleton<IDesktopUpdater, NoOpDesktopUpdater>();
        }
        // User secrets (demo mode registered its own store above).
        if (mode == TalvetroHostMode.Desktop && !opts.DemoMode)
        {
            builder.Services.AddSingleton<IUserSecretsStore>(_ =>
                new UserSecretsStore(true, null));
        }
        else if (!opts.DemoMode)
        {
            builder.Services.AddSingleton<IUserSecretsStore>(_ =>
                new UserSecretsStore(false, null));
        }
        if (mode == TalvetroHostMode.Desktop && !opts.DemoMode)
        {
            builder.Services.AddSingleton<IShellIntegration, ShellIntegration>();
        }
        else
        {
            builder.Services.AddSingleton<IShellIntegration, NoOpShellIntegration>();
        }

        // Preview tab: in-process reverse proxy.
        builder.Services.AddHttpForwarder();
        builder.Services.AddSingleton<IWorkspaceSnapshotCache, WorkspaceSnapshotCache>();
        builder.Services.AddSingleton<PreviewAccess>();
        builder.Services.AddSingleton<IPreviewProbe, PreviewProbe>();
        // Project-preview pipeline: highlighter + renderer.
        builder.Services.AddSingleton<IHighlighter, TextMateHighlighter>();
        builder.Services.AddSingleton<IPreviewRenderer, PreviewRenderer>();

        // The embedded MCP server serves /mcp over the HTTP transport.
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<McpAccess>();
        builder.Services.AddSingleton<ISessionEnvProvider, McpSessionEnvProvider>();
        builder.Services.AddScoped<McpGate>();
        builder.Services
            .AddMcpServer(options =>
            {
                options.ServerInstructions = McpServerInstructions.Text;
            })
            .WithHttpTransport()
            .WithTools<SessionTools>()
            .WithTools<DbTools>()
            .WithTools<RenameTools>();
    }

    // ---------------------------------------------------------------------------
    //  Pipeline.
    // ---------------------------------------------------------------------------

    public static void UseTalvetro(this WebApplication app, TalvetroHostMode mode)
    {
        // Forwarded headers only make sense behind a reverse proxy (Server mode). The Desktop
        // host is reached directly on localhost, so trusting X-Forwarded-* headers there
        // would let local software spoof the request's scheme/host with no benefit.
        TalvetroOptions opts = app.Services.GetRequiredService<IOptions<TalvetroOptions>>().Value;
        if (mode == TalvetroHostMode.Server)
        {
            app.UseForwardedHeaders();
        }

        // In Server demo mode the app may be framed, so strip the framing-related headers
        // from every response.
        if (mode == TalvetroHostMode.Server && opts.DemoMode)
        {
            app.Use(async (context, next) =>
            {
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers.Remove("X-Frame-Options");
                    context.Response.Headers.Remove("Content-Security-Policy");
                    return Task.CompletedTask;
                });
                await next();
            });
        }

        // The preview proxy (with WebSocket support) runs only in Server mode when previews are enabled.
        if (mode == TalvetroHostMode.Server && opts.PreviewEnabled)
        {
            app.UseWebSockets();
            app.UsePreviewProxy();
        }

        // Preview slots free up when Talvetro restarts: claims don't outlive the program.
        app.Services.GetRequiredService<IPreviewStore>().ReleaseAll();

        app.MapGet("/health", () => Results.Text("ok"));

        if (mode == TalvetroHostMode.Server && opts.PreviewEnabled)
        {
            // /preview/tls-ask — on-demand TLS "ask" hook: which hostnames a certificate may be
            // issued for. Only allow a <label>.<suffix> host while a matching preview slot is
            // enabled. 200 = issue; 403 = refuse.
            app.MapGet("/preview/tls-ask", (string domain, IPreviewStore previews, IOptionsMonitor<TalvetroOptions> opts) =>
            {
                TalvetroOptions current = opts.CurrentValue;
                string suffix = current.PreviewDomainSuffix;
                if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(suffix) ||
                    !domain.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }
                string label = domain[..^suffix.Length].Trim('.');
                bool allowed = previews.GetSlots().Any(s =>
                    s.Enabled && string.Equals(s.Label, label, StringComparison.OrdinalIgnoreCase));
                return allowed ? Results.Ok() : Results.StatusCode(StatusCodes.Status403Forbidden);
            });

            // /preview/session — cookie handoff. The preview cookie is HttpOnly and scoped to
            // the configured preview cookie domain.
            app.MapPost("/preview/session", (HttpContext ctx, PreviewAccess access, IOptionsMonitor<TalvetroOptions> opts) =>
            {
                TalvetroOptions current = opts.CurrentValue;
                ctx.Response.Cookies.Append("talvetro_preview", access.IssueToken(), new CookieOptions
                {
                    Domain = string.IsNullOrEmpty(current.PreviewCookieDomain) ? null : current.PreviewCookieDomain,
                    Secure = true,
                    HttpOnly = true,
                    SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax,
                    MaxAge = access.TokenLifetime,
                    Path = "/",
                });
                if (current.PreviewRequireTrustedIp)
                {
                    access.TrustIp(ctx.Connection.RemoteIpAddress?.ToString());
                }
                return Results.Ok();
            });
        }

        // /mcp answers 404 while MCP is disabled in the state store; then the embedded MCP endpoint.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/mcp")
                && !context.RequestServices.GetRequiredService<IStateStore>().GetMcpEnabled())
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            await next();
        });
        app.MapMcp("/mcp");

        // File downloads. Path is relative to the project folder passed as `folder`;
        // it must stay inside that folder.
        app.MapGet("/files/download", (string folder, string path, bool zip) =>
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return Results.NotFound();
            }
            string rootFull = Path.GetFullPath(folder);
            string relative = (path ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(rootFull, relative));
            if (!fullPath.Equals(rootFull, StringComparison.Ordinal)
                && !fullPath.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return Results.BadRequest("Path escapes the workspace root.");
            }
            if (!zip && File.Exists(fullPath))
            {
                return Results.File(fullPath, "application/octet-stream", Path.GetFileName(fullPath));
            }
            if (!Directory.Exists(fullPath))
            {
                return Results.NotFound();
            }
            // folder: zip the whole tree.
            var ms = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (string file in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
                {
                    if (file.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(fullPath, file).Replace(Path.DirectorySeparatorChar, '/'));
                }
            } // dispose flushes the central directory into ms
            ms.Position = 0;
            string? folderName = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar));
            string zipName = (folderName is { Length: > 0 } ? folderName : "project") + ".zip";
            return Results.File(ms, "application/zip", zipName);
        });

        // Raw file content for the project-preview's image panes.
        app.MapGet("/files/raw", (string folder, string path) =>
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return Results.NotFound();
            }
            string rootFull = Path.GetFullPath(folder);
            string relative = (path ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(rootFull, relative));
            if (!fullPath.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return Results.BadRequest("Path escapes the workspace root.");
            }
            string? contentType = ImageMediaTypes.ForPath(fullPath);
            if (contentType is null)
            {
                return Results.BadRequest("Not a previewable image type.");
            }
            if (!File.Exists(fullPath))
            {
                return Results.NotFound();
            }
            return Results.File(fullPath, contentType);
        });

        // Project-preview uploads as multipart/form-data; the antiforgery token travels in the body.
        app.MapGet("/files/upload-token", (IAntiforgery antiforgery, HttpContext ctx) =>
        {
            var tokens = antiforgery.GetAndStoreTokens(ctx);
            return Results.Text(tokens.RequestToken ?? "");
        });
        app.MapPost("/files/upload", async (HttpRequest request, IWorkspaceFiles files, IAntiforgery antiforgery, IOptions<AntiforgeryOptions> antiforgeryOptions) =>
        {
            // The body is read section by section; the antiforgery token is validated
            // before the first file is written.
            if (!request.HasFormContentType ||
                !MediaTypeHeaderValue.TryParse(request.ContentType, out MediaTypeHeaderValue? contentType))
            {
                return Results.BadRequest("Expected multipart/form-data.");
            }
            string boundary = HeaderUtilities.RemoveQuotes(contentType!.Boundary).Value ?? "";
            if (boundary.Length == 0)
            {
                return Results.BadRequest("Expected multipart/form-data.");
            }

            // Lift the request body size limit for these bodies only, before the multipart
            // reader touches the body (it makes the first read).
            IHttpMaxRequestBodySizeFeature? sizeFeature = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
            if (sizeFeature is { IsReadOnly: false })
            {
                sizeFeature.MaxRequestBodySize = null;
            }

            var reader = new MultipartReader(boundary, request.Body);
            System.Threading.CancellationToken cancellation = request.HttpContext.RequestAborted;
            string folder = "";
            string destDir = "";
            string requestToken = "";
            bool overwrite = false;
            bool authorized = false;
            var uploaded = new List<object>();
            while (await reader.ReadNextSectionAsync(cancellation) is { } section)
            {
                Microsoft.Net.Http.Headers.ContentDispositionHeaderValue? content = section.GetContentDispositionHeader();
                if (content == null)
                {
                    continue;
                }
                string? fileName = HeaderUtilities.RemoveQuotes(content.FileName).Value
                    ?? HeaderUtilities.RemoveQuotes(content.FileNameStar).Value;
                if (fileName == null)
                {
                    string name = HeaderUtilities.RemoveQuotes(content.Name).Value ?? "";
                    string value = await section.ReadAsStringAsync(cancellation);
                    if (name == "folder") folder = value;
                    else if (name == "destDir") destDir = value;
                    else if (name == "conflict") overwrite = string.Equals(value, "overwrite", StringComparison.Ordinal);
                    else if (name == antiforgeryOptions.Value.FormFieldName) requestToken = value;
                    continue;
                }
                if (!authorized)
                {
                    // The token travels in the multipart body, so hand it to the antiforgery
                    // check as a form field. This must be checked before any file content is written.
                    var fields = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
                    {
                        [antiforgeryOptions.Value.FormFieldName] = requestToken,
                    };
                    request.HttpContext.Features.Set<Microsoft.AspNetCore.Http.Features.IFormFeature>(
                        new Microsoft.AspNetCore.Http.Features.FormFeature(new FormCollection(fields)));
                    try
                    {
                        await antiforgery.ValidateRequestAsync(request.HttpContext);
                    }
                    catch (AntiforgeryValidationException)
                    {
                        return Results.BadRequest("Invalid or missing antiforgery token.");
                    }
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    {
                        return Results.NotFound();
                    }
                    authorized = true;
                }
                string relName = fileName.Replace('\\', '/');
                try
                {
                    string final = await files.SaveUploadAsync(folder, destDir, relName, section.Body, overwrite, cancellation);
                    uploaded.Add(new { name = relName, path = final, status = "done" });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    uploaded.Add(new { name = relName, path = (string?)null, status = "error", message = ex.Message });
                }
            }
            if (uploaded.Count == 0)
            {
                return Results.BadRequest("No files in the upload.");
            }
            return Results.Json(new { uploaded });
        });

        if (app.Environment.IsDevelopment() is false)
        {
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
        }

        app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(NotFound).Assembly);
    }
}
