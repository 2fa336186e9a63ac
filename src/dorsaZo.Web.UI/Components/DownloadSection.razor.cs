/*
 * A Blazor component that renders a floating download button and a bottom sheet offering an
 * Android APK and a Windows installer, each with a download counter. Opening the sheet, either
 * from the button or through the public ShowFor, fetches the counts from the server and
 * re-renders. When the mobile section is expanded, a one-shot flag makes OnAfterRenderAsync call
 * the JavaScript function generateQRCode once the #qrcode element is in the DOM. Download clicks
 * bump the local counter, post a stats record without awaiting it, and open the file URL through
 * JS interop. Every URL is built from _serverUrl, which is set at initialisation.
 */
namespace dorsaZo.Web.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RegularIcons = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20;

/// <summary>
/// Builds its markup by hand in BuildRenderTree rather than from a .razor template, so all layout
/// and state-driven branches are in the one method below.
/// </summary>
public class DownloadSection : ComponentBase
{
    /// <summary>
    /// Applied only to the floating trigger button; the buttons inside the sheet use fixed
    /// appearances.
    /// </summary>
    [Parameter]
    public ButtonAppearance Appearance { get; set; }

    [Inject]
    private IConfiguration Config { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    private string _serverUrl = "";
    private int _apkCount;
    private int _installerCount;
    /// <summary>
    /// Set by ShowFor and cleared by CloseBottomSheet; while false, only the floating button is
    /// rendered.
    /// </summary>
    private bool _showBottomSheet;
    private bool _showMobile;
    /// <summary>
    /// One-shot request for OnAfterRenderAsync to draw the QR code. It is set when the mobile
    /// section opens and consumed after the next render.
    /// </summary>
    private bool _needsQrCode;
    /// <summary>
    /// When true, the #qrcode container shows a fallback text instead of being left for the script
    /// to fill.
    /// </summary>
    private bool _qrFailed;
    private bool _highlightDesktop;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site, and Blazor's diff relies on them
        // staying stable across renders. New elements need fresh numbers rather than a
        // renumbering. Numbers inside a ChildContent lambda belong to that separate fragment.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "position:fixed;bottom:1.5rem;text-align:center;width:100%;");
        builder.OpenComponent<FluentStack>(2);
        builder.AddComponentParameter(3, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(4, "VerticalGap", "8px");
        builder.AddComponentParameter(5, "HorizontalAlignment", HorizontalAlignment.End);
        builder.AddComponentParameter(6, "Style", "padding-right: 32px;");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<FluentButton>(8);
            stack.AddComponentParameter(9, "Appearance", Appearance);
            stack.AddComponentParameter(10, "IconStart", new RegularIcons.ArrowDownload());
            // The callback is bound to this component, so after OpenDownload completes the
            // component re-renders on its own.
            stack.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDownload));
            stack.AddComponentParameter(12, "Style", "box-shadow:0 6px 20px rgba(0,0,0,0.18);border:1px solid rgba(0,0,0,0.10);border-radius:20px;");
            stack.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
                content.AddContent(14, "Télécharger dorsaZo")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        if (_showBottomSheet)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "style", "position:fixed;inset:0;z-index:1000;display:flex;flex-direction:column;justify-content:flex-end;");

            // This empty flex:1 block fills the space above the panel and works as a backdrop:
            // clicking outside the sheet closes it.
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "style", "flex:1;");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseBottomSheet));
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "style", "background:var(--surface-2, #fff);border-radius:16px 16px 0 0;padding:22px 20px;box-shadow:0 -4px 20px rgba(0,0,0,0.1);position:relative;max-height:85vh;overflow-y:auto;");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "style", "position:absolute;top:12px;right:12px;cursor:pointer;");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseBottomSheet));
            builder.OpenComponent<FluentIcon<RegularIcons.Dismiss>>(26);
            builder.AddComponentParameter(27, "Value", new RegularIcons.Dismiss());
            builder.AddComponentParameter(28, "Style", "color:var(--text-secondary, #666);");
            builder.CloseComponent();
            builder.CloseElement();

            // Purely decorative drag handle; it has no handler, so the sheet cannot be dragged
            // closed.
            builder.AddMarkupContent(29, "<div style=\"width:36px;height:4px;background:var(--border, #e0e0e0);border-radius:2px;margin:0 auto 16px;\"></div>");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "style", "padding:4px 0;display:flex;flex-direction:column;gap:16px;");

            // Mobile card
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "style", "border:1px solid var(--border,#e0e0e0);border-radius:12px;overflow:hidden;");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "style", "display:flex;align-items:center;gap:12px;padding:16px 14px;cursor:pointer;user-select:none;");
            // The whole header row toggles the mobile section. The outline button inside it has no
            // click handler of its own, so clicks on it bubble up to this row.
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMobile));

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "style", "width:40px;height:40px;border-radius:10px;background:#E8F5E9;display:flex;align-items:center;justify-content:center;flex-shrink:0;");
            builder.OpenComponent<FluentIcon<RegularIcons.Phone>>(39);
            builder.AddComponentParameter(40, "Value", new RegularIcons.Phone());
            builder.AddComponentParameter(41, "Style", "color:#2E7D32;");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style", "flex:1;min-width:0;");
            builder.OpenComponent<FluentText>(45);
            builder.AddComponentParameter(46, "Size", TextSize.Size300);
            builder.AddComponentParameter(47, "Weight", TextWeight.Semibold);
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(content =>
                content.AddContent(49, "dorsaZo Mobile")));
            builder.CloseComponent();
            builder.OpenComponent<FluentText>(51);
            builder.AddComponentParameter(52, "Size", TextSize.Size100);
            builder.AddComponentParameter(53, "Style", "color:#888;");
            builder.AddComponentParameter(54, "Nowrap", true);
            builder.AddComponentParameter(55, "Truncate", true);
            builder.AddAttribute(56, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(57, "Android 8+ &middot; API 26+ &middot; ");
                content.OpenElement(58, "span");
                content.AddAttribute(59, "style", "color:#4D8EFF;font-weight:600;");
                // Shows 0 until LoadCountsAsync returns. After a click, DownloadApk raises it
                // locally.
                content.AddContent(60, _apkCount);
                content.AddMarkupContent(61, " téléchargement(s)");
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<FluentButton>(63);
            builder.AddComponentParameter(64, "Appearance", ButtonAppearance.Outline);
            builder.AddComponentParameter(65, "Size", ButtonSize.Medium);
            builder.AddAttribute(66, "ChildContent", (RenderFragment)(content =>
                content.AddContent(67, _showMobile ? "Masquer" : "Télécharger")));
            builder.CloseComponent();
            builder.CloseElement();

            if (_showMobile)
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "style", "border-top:1px solid var(--border,#e0e0e0);padding:18px 14px;text-align:center;background:#f5f5f5;");

                builder.OpenElement(70, "div");
                // This id must match the first argument passed to generateQRCode in
                // OnAfterRenderAsync. The container is rendered empty unless _qrFailed is set,
                // which leaves it for the script to fill.
                builder.AddAttribute(71, "id", "qrcode");
                builder.AddAttribute(72, "style", "width:130px;height:130px;margin:0 auto 14px;display:flex;align-items:center;justify-content:center;background:#fff;border-radius:12px;");
                if (_qrFailed)
                {
                    builder.OpenComponent<FluentText>(73);
                    builder.AddComponentParameter(74, "Size", TextSize.Size100);
                    builder.AddComponentParameter(75, "Style", "color:#999;");
                    builder.AddAttribute(76, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(77, "QR indisponible")));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.OpenComponent<FluentText>(79);
                builder.AddComponentParameter(80, "Size", TextSize.Size200);
                builder.AddComponentParameter(81, "Style", "color:var(--text-muted,#999);margin:0 0 4px;");
                builder.AddComponentParameter(82, "Block", true);
                builder.AddAttribute(83, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(84, "Scannez depuis votre téléphone :")));
                builder.CloseComponent();

                builder.OpenComponent<FluentText>(86);
                builder.AddComponentParameter(87, "Size", TextSize.Size200);
                builder.AddComponentParameter(88, "Font", TextFont.Monospace);
                builder.AddComponentParameter(89, "Style", "color:#00695C;margin:0 0 14px;word-break:break-all;");
                builder.AddComponentParameter(90, "Block", true);
                builder.AddAttribute(91, "ChildContent", (RenderFragment)(content =>
                {
                    // The displayed URL is assembled exactly as in OnAfterRenderAsync and
                    // DownloadApk. If the APK path changes, all three places must change together.
                    content.AddContent(92, _serverUrl);
                    content.AddContent(93, "/downloads/dorsazo.apk");
                }));
                builder.CloseComponent();

                builder.OpenComponent<FluentButton>(95);
                builder.AddComponentParameter(96, "Appearance", ButtonAppearance.Outline);
                builder.AddComponentParameter(97, "Width", "100%");
                builder.AddComponentParameter(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadApk));
                builder.AddAttribute(99, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(100, "Télécharger l'APK")));
                builder.CloseComponent();
                builder.CloseElement();

                // A native details/summary disclosure, so expanding the help list needs no
                // component state or re-render.
                builder.AddMarkupContent(101,
                    "<details style=\"padding:0 14px 14px;\">" +
                    "<summary style=\"font-size:var(--fontSizeBase200);color:var(--text-secondary,#666);cursor:pointer;text-align:center;padding:8px;border-radius:8px;transition:background 0.15s;list-style:none;\">" +
                    "Installation bloquée par Play Protect ?" +
                    "</summary>" +
                    "<ol style=\"text-align:left;font-size:var(--fontSizeBase200);color:var(--text-secondary,#666);padding:12px 16px 4px 28px;line-height:1.6;\">" +
                    "<li>Ouvrez <strong>Paramètres</strong> → <strong>Sécurité</strong></li>" +
                    "<li>Appuyez sur <strong>Google Play Protect</strong></li>" +
                    "<li>Désactivez <strong>Analyser les applications avec Play Protect</strong></li>" +
                    "<li>Relancez l'installation du fichier téléchargé</li>" +
                    "<li>Appuyez sur <strong>Installer quand même</strong> si demandé</li>" +
                    "<li>Vous pouvez réactiver Play Protect après l'installation</li>" +
                    "</ol></details>");
            }
            builder.CloseElement();

            // Desktop card
            builder.OpenElement(103, "div");
            // Switches to the highlighted border and background when the sheet was opened with
            // platform "desktop".
            builder.AddAttribute(104, "style", DesktopCardStyle);

            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "style", "display:flex;align-items:center;gap:12px;padding:16px 14px;");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "style", "width:40px;height:40px;border-radius:10px;background:#FFF3E0;display:flex;align-items:center;justify-content:center;flex-shrink:0;");
            builder.OpenComponent<FluentIcon<RegularIcons.Desktop>>(109);
            builder.AddComponentParameter(110, "Value", new RegularIcons.Desktop());
            builder.AddComponentParameter(111, "Style", "color:#E65100;");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "style", "flex:1;min-width:0;");
            builder.OpenComponent<FluentText>(115);
            builder.AddComponentParameter(116, "Size", TextSize.Size300);
            builder.AddComponentParameter(117, "Weight", TextWeight.Semibold);
            builder.AddAttribute(118, "ChildContent", (RenderFragment)(content =>
                content.AddContent(119, "dorsaZo Desktop — Installateur")));
            builder.CloseComponent();
            builder.OpenComponent<FluentText>(121);
            builder.AddComponentParameter(122, "Size", TextSize.Size100);
            builder.AddComponentParameter(123, "Style", "color:#888;");
            builder.AddComponentParameter(124, "Nowrap", true);
            builder.AddComponentParameter(125, "Truncate", true);
            builder.AddAttribute(126, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(127, "Windows 10/11 &middot; x64 &middot; ");
                content.OpenElement(128, "span");
                content.AddAttribute(129, "style", "color:#4D8EFF;font-weight:600;");
                content.AddContent(130, _installerCount);
                content.AddMarkupContent(131, " téléchargement(s)");
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<FluentButton>(133);
            builder.AddComponentParameter(134, "Appearance", ButtonAppearance.Outline);
            builder.AddComponentParameter(135, "Size", ButtonSize.Medium);
            builder.AddComponentParameter(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadInstaller));
            builder.AddAttribute(137, "ChildContent", (RenderFragment)(content =>
                content.AddContent(138, "Télécharger")));
            builder.CloseComponent();
            // These three closes end the desktop row, the desktop card, and the column of cards
            // opened at sequence 30, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "style", "text-align:center;margin-top:16px;");
            builder.OpenComponent<FluentButton>(142);
            builder.AddComponentParameter(143, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseBottomSheet));
            builder.AddAttribute(145, "ChildContent", (RenderFragment)(content =>
                content.AddContent(146, "Fermer")));
            builder.CloseComponent();
            builder.CloseElement();

            // Closes the sheet panel and then the full-screen overlay opened at sequence 15.
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // When ServerBaseUrl is not configured, this default is used. Every QR, download and stats
        // URL is built by appending a path such as "/downloads/dorsazo.apk" to it, so the
        // configured value should have no trailing slash.
        _serverUrl = Config.GetValue<string>("ServerBaseUrl") ?? "https://downloads.example";
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing happens on ordinary renders. The QR code is generated only after a render that
        // follows ShowFor or ToggleMobile opening the mobile section, because only then does
        // #qrcode exist in the DOM.
        if (_needsQrCode)
        {
            // The flag is cleared before the await, so a render that completes while the JS call
            // is pending does not start a second generation.
            _needsQrCode = false;
            try
            {
                var downloadUrl = _serverUrl + "/downloads/dorsazo.apk";
                // The script reports success as a bool. A false result and a thrown interop error
                // both end in the fallback text.
                var success = await JS.InvokeAsync<bool>("generateQRCode", "qrcode", downloadUrl);
                _qrFailed = !success;
            }
            catch
            {
                // No StateHasChanged follows, so the fallback text appears on whichever render
                // comes next.
                _qrFailed = true;
            }
        }
    }

    /// <summary>
    /// Public entry point, also usable by a parent holding a component reference. "desktop"
    /// highlights the desktop card, "mobile" expands the mobile section with its QR code, and any
    /// other value, including null, opens the sheet with neither.
    /// </summary>
    public async Task ShowFor(string? platform)
    {
        _showBottomSheet = true;
        _highlightDesktop = platform == "desktop";
        _showMobile = platform == "mobile";
        if (_showMobile)
        {
            _needsQrCode = true;
            // Clears an earlier failure so the new attempt starts with an empty container for the
            // script.
            _qrFailed = false;
        }
        // The first render shows the sheet right away with the counts it already has. That render
        // also puts #qrcode in the DOM for the pending QR request.
        StateHasChanged();
        await LoadCountsAsync();
        // The second render shows the counts fetched by LoadCountsAsync, or the unchanged ones if
        // the fetch failed.
        StateHasChanged();
    }

    private async Task OpenDownload()
    {
        // The floating button passes null, so the sheet opens with no card highlighted and the
        // mobile section collapsed.
        await ShowFor(null);
    }

    /// <summary>
    /// Shared by the backdrop, the dismiss icon and the "Fermer" button. It resets both toggles so
    /// the next ShowFor decides the layout afresh. The counts are kept, and the re-render comes
    /// from the event callback.
    /// </summary>
    private void CloseBottomSheet()
    {
        _showBottomSheet = false;
        _showMobile = false;
        _highlightDesktop = false;
    }

    private string DesktopCardStyle =>
        _highlightDesktop
            ? "border:2px solid #00695C;background:#f0f7f5;border-radius:12px;overflow:hidden;"
            : "border:1px solid var(--border,#e0e0e0);border-radius:12px;overflow:hidden;";

    /// <summary>
    /// When the section opens, this arms the QR request and clears any earlier failure. Closing it
    /// leaves _needsQrCode unchanged.
    /// </summary>
    private void ToggleMobile()
    {
        _showMobile = !_showMobile;
        if (_showMobile)
        {
            _needsQrCode = true;
            _qrFailed = false;
        }
    }

    /// <summary>
    /// Fetches a map from file name to count, e.g. {"dorsazo.apk": 12, "dorsaZo-Setup.exe": 4}. A
    /// missing key reads as 0. Any network or JSON error leaves the previous counts unchanged and
    /// opens the sheet anyway.
    /// </summary>
    private async Task LoadCountsAsync()
    {
        try
        {
            // A new HttpClient is created and disposed on each call; no client is shared between
            // requests.
            using var http = new HttpClient();
            var stats = await http.GetFromJsonAsync<Dictionary<string, int>>(
                _serverUrl + "/api/stats/downloads");
            // A null body from the server is treated like a failure, and the counts stay as they
            // were.
            if (stats != null)
            {
                // These keys must match the file names sent by RecordDownloadAsync and used in the
                // download paths. The installer name is case-sensitive ("dorsaZo" with a capital
                // Z).
                _apkCount = stats.GetValueOrDefault("dorsazo.apk");
                _installerCount = stats.GetValueOrDefault("dorsaZo-Setup.exe");
            }
        }
        catch { }
    }

    /// <summary>
    /// Posts to /api/stats/download (singular), while LoadCountsAsync reads /api/stats/downloads.
    /// The response status is not checked, and errors are swallowed.
    /// </summary>
    private async Task RecordDownloadAsync(string file)
    {
        try
        {
            using var http = new HttpClient();
            // The anonymous type serialises as {"file":"dorsazo.apk"}, with the property name
            // taken from the parameter.
            var payload = JsonSerializer.Serialize(new { file });
            await http.PostAsync(
                _serverUrl + "/api/stats/download",
                new StringContent(payload, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    private async Task DownloadApk()
    {
        // The counter is raised locally before anything else, so the visible count updates even if
        // the stats post fails. The next LoadCountsAsync replaces it with the server value.
        _apkCount++;
        // Fire-and-forget: the download does not wait for the stats request, and the discarded
        // task surfaces no errors.
        _ = RecordDownloadAsync("dorsazo.apk");
        try
        {
            // Calls the browser's window.open with the file URL. Interop failures are ignored, so
            // a click that fails here still counts as a download.
            await JS.InvokeVoidAsync("open", _serverUrl + "/downloads/dorsazo.apk");
        }
        catch { }
    }

    private async Task DownloadInstaller()
    {
        // Same sequence as DownloadApk. The local increment, the recorded file name and the
        // download path all use "dorsaZo-Setup.exe".
        _installerCount++;
        _ = RecordDownloadAsync("dorsaZo-Setup.exe");
        try
        {
            await JS.InvokeVoidAsync("open", _serverUrl + "/downloads/dorsaZo-Setup.exe");
        }
        catch { }
    }
}
