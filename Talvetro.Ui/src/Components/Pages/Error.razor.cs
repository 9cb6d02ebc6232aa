/*
 * Error page that works out a request id, preferring the current tracing activity's id over the
 * HTTP request's trace identifier.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;

namespace Talvetro.Ui.Components.Pages;

[Route("/Error")]
public partial class Error : ComponentBase
{
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    private string? RequestId { get; set; }

    private bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    /// <summary>
    /// With no activity and no cascaded HttpContext, RequestId stays null and ShowRequestId is
    /// false.
    /// </summary>
    protected override void OnInitialized() =>
        RequestId = Activity.Current?.Id ?? HttpContext?.TraceIdentifier;
}
