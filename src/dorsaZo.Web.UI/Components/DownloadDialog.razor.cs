/*
 * Renders a dialog body offering two downloads, an Android APK and a Windows installer, each with
 * a download count fetched from the server. The render tree is built by hand in BuildRenderTree,
 * and the private fields are its only state. OnInitializedAsync loads the counts; a click on the
 * mobile card flips _showMobile and sets _needsQrCode, and OnAfterRenderAsync then asks JavaScript
 * to draw a QR code into the freshly rendered #qrcode element. Download buttons bump the local
 * count, post the event to the server without waiting, and open the file URL through JS interop.
 * Failures of the HTTP calls and of these JavaScript calls are caught and ignored.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Text.Json;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// Dialog content component written directly against RenderTreeBuilder instead of Razor markup, so
/// every sequence number below is a hand-kept constant.
/// </summary>
public class DownloadDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the hosting Fluent dialog; when absent, the title renders empty and CloseDialog
    /// does nothing.
    /// </summary>
    [CascadingParameter]
    public IDialogInstance? Dialog { get; set; }

    [Inject] private IConfiguration Config { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Base address that every API and download URL is built from; paths are appended with a
    /// leading slash, so the value is expected without a trailing one.
    /// </summary>
    private string _serverUrl = "";
    /// <summary>
    /// Both counts start at 0 and stay there if LoadCountsAsync fails; the download handlers also
    /// increment them locally.
    /// </summary>
    private int _apkCount;
    private int _installerCount;
    /// <summary>
    /// Whether the mobile card is expanded; it decides both the button label and whether the QR
    /// panel is rendered at all.
    /// </summary>
    private bool _showMobile;
    /// <summary>
    /// One-shot request consumed by OnAfterRenderAsync, set only when the panel has just been
    /// expanded.
    /// </summary>
    private bool _needsQrCode;
    /// <summary>
    /// True when the QR script returned false or threw; it switches the #qrcode box to a fallback
    /// text.
    /// </summary>
    private bool _qrFailed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor diffs renders by these sequence numbers, so each must stay a unique literal tied
        // to its source position; reusing or computing them would make the diff match the wrong
        // frames.
        builder.OpenComponent<FluentDialogBody>(0);
        builder.AddAttribute(1, "TitleTemplate", (RenderFragment)(title =>
        {
            title.AddContent(2, Dialog?.Options.Header.Title);
        }));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(4, "div");
            body.AddAttribute(5, "style", "padding:4px 0;display:flex;flex-direction:column;gap:16px;");

            // Carte mobile
            body.OpenElement(6, "div");
            body.AddAttribute(7, "style", "border:1px solid var(--border,#e0e0e0);border-radius:12px;overflow:hidden;");
            body.OpenElement(8, "div");
            body.AddAttribute(9, "style", "display:flex;align-items:center;gap:12px;padding:16px 14px;cursor:pointer;user-select:none;");
            // The whole header row is the click target; the Télécharger/Masquer button inside it
            // has no handler of its own, so a click on it reaches this div's ToggleMobile.
            body.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMobile));
            body.OpenElement(11, "div");
            body.AddAttribute(12, "style", "width:40px;height:40px;border-radius:10px;background:#E8F5E9;display:flex;align-items:center;justify-content:center;flex-shrink:0;");
            body.OpenComponent<FluentIcon<Icons.Regular.Size20.Phone>>(13);
            body.AddComponentParameter(14, "Value", new Icons.Regular.Size20.Phone());
            body.AddComponentParameter(15, "Style", "color:#2E7D32;");
            body.CloseComponent();
            body.CloseElement();
            body.AddMarkupContent(16, "\r\n                    ");
            body.OpenElement(17, "div");
            body.AddAttribute(18, "style", "flex:1;min-width:0;");
            body.OpenComponent<FluentText>(19);
            body.AddComponentParameter(20, "Size", TextSize.Size300);
            body.AddComponentParameter(21, "Weight", TextWeight.Semibold);
            body.AddAttribute(22, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(23, "dorsaZo Mobile");
            }));
            body.CloseComponent();
            body.AddMarkupContent(24, "\r\n                        ");
            body.OpenComponent<FluentText>(25);
            body.AddComponentParameter(26, "Size", TextSize.Size100);
            body.AddComponentParameter(27, "Style", "color:#888;");
            body.AddComponentParameter(28, "Nowrap", true);
            body.AddComponentParameter(29, "Truncate", true);
            body.AddAttribute(30, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(31, "\r\n                            Android 8+ &middot; API 26+ &middot; ");
                text.OpenElement(32, "span");
                text.AddAttribute(33, "style", "color:#4D8EFF;font-weight:600;");
                text.AddContent(34, _apkCount);
                text.AddMarkupContent(35, " téléchargement(s)");
                text.CloseElement();
            }));
            body.CloseComponent();
            body.CloseElement();
            body.AddMarkupContent(36, "\r\n                    ");
            body.OpenComponent<FluentButton>(37);
            body.AddComponentParameter(38, "Appearance", ButtonAppearance.Outline);
            body.AddComponentParameter(39, "Size", ButtonSize.Medium);
            body.AddAttribute(40, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(41, _showMobile ? "Masquer" : "Télécharger");
            }));
            body.CloseComponent();
            body.CloseElement();

            // The panel exists in the DOM only while expanded, so each expansion creates a new,
            // empty #qrcode element that has to be filled again.
            if (_showMobile)
            {
                body.OpenElement(42, "div");
                body.AddAttribute(43, "style", "border-top:1px solid var(--border,#e0e0e0);padding:18px 14px;text-align:center;background:#f5f5f5;");
                body.OpenElement(44, "div");
                // This id is the first argument passed to generateQRCode, so both must change
                // together.
                body.AddAttribute(45, "id", "qrcode");
                body.AddAttribute(46, "style", "width:130px;height:130px;margin:0 auto 14px;display:flex;align-items:center;justify-content:center;background:#fff;border-radius:12px;");
                // Without a failure the div is left empty for the script to draw into; after a
                // failure the fallback text takes its place.
                if (_qrFailed)
                {
                    body.OpenComponent<FluentText>(47);
                    body.AddComponentParameter(48, "Size", TextSize.Size100);
                    body.AddComponentParameter(49, "Style", "color:#999;");
                    body.AddAttribute(50, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(51, "QR indisponible");
                    }));
                    body.CloseComponent();
                }
                body.CloseElement();
                body.AddMarkupContent(52, "\r\n                        ");
                body.OpenComponent<FluentText>(53);
                body.AddComponentParameter(54, "Size", TextSize.Size200);
                body.AddComponentParameter(55, "Style", "color:var(--text-muted,#999);margin:0 0 4px;");
                body.AddComponentParameter(56, "Block", true);
                body.AddAttribute(57, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(58, "Scannez depuis votre téléphone :");
                }));
                body.CloseComponent();
                body.AddMarkupContent(59, "\r\n                        ");
                body.OpenComponent<FluentText>(60);
                body.AddComponentParameter(61, "Size", TextSize.Size200);
                body.AddComponentParameter(62, "Font", TextFont.Monospace);
                body.AddComponentParameter(63, "Style", "color:#00695C;margin:0 0 14px;word-break:break-all;");
                body.AddComponentParameter(64, "Block", true);
                body.AddAttribute(65, "ChildContent", (RenderFragment)(text =>
                {
                    // The shown link is built the same way as the QR payload and the DownloadApk
                    // URL, so all three point at one file.
                    text.AddContent(66, _serverUrl);
                    text.AddContent(67, "/downloads/dorsazo.apk");
                }));
                body.CloseComponent();
                body.AddMarkupContent(68, "\r\n                        ");
                body.OpenComponent<FluentButton>(69);
                body.AddComponentParameter(70, "Appearance", ButtonAppearance.Outline);
                body.AddComponentParameter(71, "Width", "100%");
                body.AddComponentParameter(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadApk));
                body.AddAttribute(73, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(74, "\r\n                            Télécharger l'APK\r\n                        ");
                }));
                body.CloseComponent();
                body.CloseElement();
                // Static help for installs blocked by Play Protect; the native details element
                // handles opening and closing without any component state.
                body.AddMarkupContent(75, "<details style=\"padding:0 14px 14px;\"><summary style=\"font-size:var(--fontSizeBase200);color:var(--text-secondary,#666);cursor:pointer;text-align:center;padding:8px;border-radius:8px;transition:background 0.15s;list-style:none;\">\r\n                            Installation bloquée par Play Protect ?\r\n                        </summary>\r\n                        <ol style=\"text-align:left;font-size:var(--fontSizeBase200);color:var(--text-secondary,#666);padding:12px 16px 4px 28px;line-height:1.6;\"><li>Ouvrez <strong>Paramètres</strong> → <strong>Sécurité</strong></li>\r\n                            <li>Appuyez sur <strong>Google Play Protect</strong></li>\r\n                            <li>Désactivez <strong>Analyser les applications avec Play Protect</strong></li>\r\n                            <li>Relancez l'installation du fichier téléchargé</li>\r\n                            <li>Appuyez sur <strong>Installer quand même</strong> si demandé</li>\r\n                            <li>Vous pouvez réactiver Play Protect après l'installation</li></ol></details>");
            }
            body.CloseElement();
            body.AddMarkupContent(76, "\r\n\r\n            ");

            // Carte bureau
            body.OpenElement(77, "div");
            body.AddAttribute(78, "style", "border:1px solid var(--border,#e0e0e0);border-radius:12px;overflow:hidden;");
            body.OpenElement(79, "div");
            body.AddAttribute(80, "style", "display:flex;align-items:center;gap:12px;padding:16px 14px;");
            body.OpenElement(81, "div");
            body.AddAttribute(82, "style", "width:40px;height:40px;border-radius:10px;background:#FFF3E0;display:flex;align-items:center;justify-content:center;flex-shrink:0;");
            body.OpenComponent<FluentIcon<Icons.Regular.Size20.Desktop>>(83);
            body.AddComponentParameter(84, "Value", new Icons.Regular.Size20.Desktop());
            body.AddComponentParameter(85, "Style", "color:#E65100;");
            body.CloseComponent();
            body.CloseElement();
            body.AddMarkupContent(86, "\r\n                    ");
            body.OpenElement(87, "div");
            body.AddAttribute(88, "style", "flex:1;min-width:0;");
            body.OpenComponent<FluentText>(89);
            body.AddComponentParameter(90, "Size", TextSize.Size300);
            body.AddComponentParameter(91, "Weight", TextWeight.Semibold);
            body.AddAttribute(92, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(93, "dorsaZo Desktop — Installateur");
            }));
            body.CloseComponent();
            body.AddMarkupContent(94, "\r\n                        ");
            body.OpenComponent<FluentText>(95);
            body.AddComponentParameter(96, "Size", TextSize.Size100);
            body.AddComponentParameter(97, "Style", "color:#888;");
            body.AddComponentParameter(98, "Nowrap", true);
            body.AddComponentParameter(99, "Truncate", true);
            body.AddAttribute(100, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(101, "\r\n                            Windows 10/11 &middot; x64 &middot; ");
                text.OpenElement(102, "span");
                text.AddAttribute(103, "style", "color:#4D8EFF;font-weight:600;");
                text.AddContent(104, _installerCount);
                text.AddMarkupContent(105, " téléchargement(s)");
                text.CloseElement();
            }));
            body.CloseComponent();
            body.CloseElement();
            body.AddMarkupContent(106, "\r\n                    ");
            body.OpenComponent<FluentButton>(107);
            body.AddComponentParameter(108, "Appearance", ButtonAppearance.Outline);
            body.AddComponentParameter(109, "Size", ButtonSize.Medium);
            body.AddComponentParameter(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadInstaller));
            body.AddAttribute(111, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(112, "\r\n                        Télécharger\r\n                    ");
            }));
            body.CloseComponent();
            body.CloseElement();
            body.CloseElement();

            body.CloseElement();
        }));
        // Footer with a single primary button that closes the dialog.
        builder.AddAttribute(113, "ActionTemplate", (RenderFragment)(actions =>
        {
            actions.OpenComponent<FluentButton>(114);
            actions.AddComponentParameter(115, "Appearance", ButtonAppearance.Primary);
            actions.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            actions.AddAttribute(117, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(118, "Fermer");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Falls back to a fixed address when the ServerBaseUrl key is missing.
        _serverUrl = Config.GetValue<string>("ServerBaseUrl") ?? "https://cloud.pos-server.example";
        // Blazor renders once when this await yields and again when it completes, so the counts
        // first show 0 and then the fetched values.
        await LoadCountsAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Trace: a click expands the card and sets the flag; the render that follows adds #qrcode;
        // this method then calls the script. If it returns false or throws, _qrFailed becomes true
        // and StateHasChanged triggers one more render showing "QR indisponible".
        if (_needsQrCode)
        {
            // Cleared before the await so the render requested below, or any other later render,
            // does not run the script a second time.
            _needsQrCode = false;
            try
            {
                var apkUrl = _serverUrl + "/downloads/dorsazo.apk";
                // The script reports success as a bool; false is handled the same way as an
                // exception.
                var result = await JS.InvokeAsync<bool>("generateQRCode", "qrcode", apkUrl);
                _qrFailed = !result;
            }
            catch
            {
                _qrFailed = true;
            }
            // On success the script has already drawn into the DOM, so a re-render is only needed
            // to show the fallback text.
            if (_qrFailed)
                StateHasChanged();
        }
    }

    private void ToggleMobile()
    {
        _showMobile = !_showMobile;
        // Collapsing removes the panel, so only expanding needs a new QR code.
        if (_showMobile)
        {
            _needsQrCode = true;
            _qrFailed = false; // Reset pour relancer
        }
    }

    /// <summary>
    /// Any HTTP error or malformed JSON is caught here, leaving whatever counts were already set.
    /// </summary>
    private async Task LoadCountsAsync()
    {
        try
        {
            using var http = new HttpClient();
            // The response is expected to be a flat JSON object from file name to count, for
            // example {"dorsazo.apk": 12, "dorsaZo-Setup.exe": 3}. Any HTTP or parse failure is
            // swallowed, and the counts stay at 0.
            var counts = await http.GetFromJsonAsync<Dictionary<string, int>>(_serverUrl + "/api/stats/downloads");
            // A JSON null body deserializes to null and leaves both counts untouched.
            if (counts is null) return;
            // GetValueOrDefault yields 0 for a missing key, so a response listing only the APK
            // sets the installer count to 0.
            _apkCount = counts.GetValueOrDefault("dorsazo.apk");
            _installerCount = counts.GetValueOrDefault("dorsaZo-Setup.exe");
        }
        catch { }
    }

    /// <summary>Enregistre un téléchargement sur le serveur</summary>
    private async Task RecordDownloadAsync(string file)
    {
        // Best effort: the response status is not read and any exception is swallowed, so a failed
        // post leaves no trace.
        try
        {
            using var http = new HttpClient();
            // The anonymous type serializes to {"file":"dorsazo.apk"}, so the property name is
            // what the server reads.
            var body = JsonSerializer.Serialize(new { file });
            await http.PostAsync(_serverUrl + "/api/stats/download",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    private async Task DownloadApk()
    {
        // Incremented locally so the label updates at once without fetching the stats again.
        _apkCount++;
        // Not awaited, so the browser opens the file without waiting for the stats post; that
        // method catches its own errors.
        RecordDownloadAsync("dorsazo.apk");
        try
        {
            // Calls window.open with the file URL; an interop failure is ignored, and the count
            // above has already been raised either way.
            await JS.InvokeVoidAsync("open",
                _serverUrl + "/downloads/dorsazo.apk");
        }
        catch { }
    }

    private async Task DownloadInstaller()
    {
        // Same flow as DownloadApk, with the installer's file name as both the stats key and the
        // download path.
        _installerCount++;
        RecordDownloadAsync("dorsaZo-Setup.exe");
        try
        {
            await JS.InvokeVoidAsync("open",
                _serverUrl + "/downloads/dorsaZo-Setup.exe");
        }
        catch { }
    }

    /// <summary>
    /// Needed because Dialog is optional; with no host dialog, the button does nothing.
    /// </summary>
    private async Task CloseDialog()
    {
        if (Dialog is not null)
            await Dialog.CloseAsync();
    }
}
