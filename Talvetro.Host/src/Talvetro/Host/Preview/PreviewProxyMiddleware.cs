using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http;
using Talvetro.Configuration;
using Talvetro.Services;
using Yarp.ReverseProxy.Forwarder;

namespace Talvetro.Host.Preview;

/// <summary>
/// Ingress for per-workspace preview URLs.
///
/// It MUST run before the UI middleware and the reverse proxy: a preview
/// hostname otherwise reaches the Blazor hub / YARP and is served as raw
/// HTML/JS.
///
/// Resolution is by <c>Host</c>, which is why previews need their own hostnames
/// under <c>PreviewDomainSuffix</c>.
/// </summary>
public sealed class PreviewProxyMiddleware
{
    private readonly RequestDelegate next;
    private readonly IHttpForwarder forwarder;
    private readonly IPreviewStore previews;
    private readonly PreviewAccess access;
    private readonly IOptionsMonitor<TalvetroOptions> options;
    private readonly HttpMessageInvoker client;

    // No-redirect: redirects pass through to the browser (the OAuth flow);
    // following them server-side breaks Google's handshake under a strict
    // referrer policy. No automatic decompression — compressed bytes pass
    // through untouched.
    private static readonly ForwarderRequestConfig RequestConfig = new();

    public PreviewProxyMiddleware(
        RequestDelegate next,
        IHttpForwarder forwarder,
        IPreviewStore previews,
        PreviewAccess access,
        IOptionsMonitor<TalvetroOptions> options)
    {
        this.next = next;
        this.forwarder = forwarder;
        this.previews = previews;
        this.access = access;
        this.options = options;
        // One handler and invoker for the middleware's lifetime, so upstream connections are
        // pooled across requests. Cookies stay off so the browser's cookie headers pass through as
        // headers, not through a jar on this side.
        client = new HttpMessageInvoker(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        });
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var o = options.CurrentValue;
        var suffix = o.PreviewDomainSuffix;
        var host = context.Request.Host.Host;

        // A preview host is "<slot>.<suffix>" only when PreviewDomainSuffix is set;
        // with it empty, previews are off entirely.
        if (string.IsNullOrEmpty(suffix)
            || !host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            await next(context);
            return;
        }

        // Strips the suffix and any dot left at either end, so "app.preview.example" with suffix
        // ".preview.example" or "preview.example" yields "app". A host equal to the suffix yields
        // an empty label, which matches no enabled slot unless one has an empty label.
        var label = host[..^suffix.Length].Trim('.');
        // Only enabled slots count; a disabled slot answers 404 exactly like an unknown host.
        var slot = previews.GetSlots().FirstOrDefault(s =>
            s.Enabled && string.Equals(s.Label, label, StringComparison.OrdinalIgnoreCase));

        // No such preview host — 404 rather than leaking the loopback address space.
        if (slot is null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Gate. The iframe to the preview host is cross-site and sends no secure
        // cookie, so this check is its own (Talvetro-signed token, optionally an
        // additional trusted-address).
        var token = context.Request.Cookies["talvetro_preview"];
        var ip = context.Connection.RemoteIpAddress?.ToString();
        var tokenValid = access.ValidateToken(token);
        // With PreviewRequireTrustedIp off, the address is never checked and the signed cookie
        // alone decides. A null remote address is handed on as null.
        var ipAllowed = !o.PreviewRequireTrustedIp || access.IsIpTrusted(ip);
        // Both checks must pass; the forbidden page does not say which one failed.
        if (!tokenValid || !ipAllowed)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(ForbiddenPage);
            return;
        }

        // A slot can exist and be enabled while no port is bound; that case gets its own page,
        // checked only after the gate so unauthenticated callers learn nothing about slot state.
        if (slot.Port is not { } port)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(NotBoundPage);
            return;
        }

        // The target is always loopback on the slot's port; the request path and query are
        // appended by the default transformer.
        var error = await forwarder.SendAsync(
            context,
            $"http://127.0.0.1:{port}",
            client,
            RequestConfig,
            HttpTransformer.Default);

        // Nothing listening on the slot's port: YARP surfaces that as a forwarder
        // error here rather than a 502 from our catch-all. Answer it ourselves
        // with a page that says what failed — before any response bytes have been
        // written, or there is nothing to replace.
        if (error != ForwarderError.None && !context.Response.HasStarted)
        {
            // Clear drops any headers the forwarder had already staged, so the error page is not
            // served under upstream headers.
            context.Response.Clear();
            context.Response.StatusCode = StatusCodes.Status502BadGateway;
            context.Response.ContentType = "text/html; charset=utf-8";
            // When the response has already started, a forwarder error is left as is, because the
            // status line has already gone out.
            await context.Response.WriteAsync(NotRunningPage(port));
        }
    }

    /// <summary>
    /// Shown when a preview slot is claimed but nothing is listening on its port.
    /// Deliberately specific — a bare 502 from a proxy reads as "Talvetro is
    /// broken", when the fix is starting the dev server.
    /// </summary>
    private static string NotRunningPage(int port) => $$$"""<!doctype html><html><head><meta charset="utf-8"><title>Preview not running</title><style>:root{color-scheme:dark light}body{font-family:system-ui,sans-serif;background:#0a0c0e;color:#d7dee4;display:grid;place-items:center;height:100vh;margin:0}div{max-width:32rem;padding:2rem;text-align:center}h1{font-size:1.1rem}p{color:#8b959e;font-size:.9rem;line-height:1.5}code{color:#d7dee4}@media(prefers-color-scheme:light){body{background:#fff;color:#1c2126}p{color:#5b6570}code{color:#1c2126}}</style></head><body><div><h1>Nothing is running on port {{{port}}}</h1><p>Talvetro is proxying this preview to <code>127.0.0.1:{{{port}}}</code>, but no app is listening there yet. Start your dev server on that port, then reload.</p></div></body></html>""";

    private const string NotBoundPage = """<!doctype html><html><head><meta charset="utf-8"><title>Preview not in use</title><style>:root{color-scheme:dark light}body{font-family:system-ui,sans-serif;background:#0a0c0e;color:#d7dee4;display:grid;place-items:center;height:100vh;margin:0}div{max-width:32rem;padding:2rem;text-align:center}h1{font-size:1.1rem}p{color:#8b959e;font-size:.9rem;line-height:1.5}@media(prefers-color-scheme:light){body{background:#fff;color:#1c2126}p{color:#5b6570}}</style></head><body><div><h1>This preview slot isn't in use</h1><p>No workspace has claimed this slot yet. Open the Preview tab in a Talvetro workspace and pick this slot to point it at a running dev app.</p></div></body></html>""";

    private const string ForbiddenPage = """<!doctype html><html><head><meta charset="utf-8"><title>Preview locked</title><style>body{font-family:system-ui,sans-serif;background:#0a0c0e;color:#d7dee4;display:grid;place-items:center;height:100vh;margin:0}div{max-width:30rem;padding:2rem;text-align:center}h1{font-size:1.1rem}p{color:#8b959e;font-size:.9rem;line-height:1.5}</style></head><body><div><h1>Open this preview from Talvetro</h1><p>This preview is gated to an authenticated Talvetro session. Open it from the Preview tab inside Talvetro rather than visiting the address directly.</p></div></body></html>""";
}

public static class PreviewProxyMiddlewareExtensions
{
    /// <summary>Must be registered ahead of the UI middleware and the catch-all proxy.</summary>
    public static IApplicationBuilder UsePreviewProxy(this IApplicationBuilder app)
        => app.UseMiddleware<PreviewProxyMiddleware>();
}
