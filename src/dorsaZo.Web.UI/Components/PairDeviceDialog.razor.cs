/*
 * Shows a dialog that pairs a phone, using one of two flows chosen by the platform. On desktop it
 * requests a pairing code and encodes the code, a server URL and a name into a QR drawn as SVG. It
 * then polls that code's status every 2 seconds until the code is reported used. Otherwise it
 * records the latest pairing time of known devices as a baseline and fetches a cloud link QR as a
 * base64 PNG. It then polls the device list every 2 seconds, for up to 5 minutes, for a device
 * paired after that baseline. Both pollers run as background tasks that share one cancellation
 * source, set paired and re-render through InvokeAsync, and are stopped by Dispose.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using QRCoder;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// Implements IDisposable so that closing the dialog cancels whichever background poll loop is
/// still running.
/// </summary>
public class PairDeviceDialog : ComponentBase, IDisposable
{
[Inject] private IPlatformInfo PlatformInfo { get; set; } = null!;
[Inject] private NavigationManager Nav { get; set; } = null!;
[Inject] private WebApiClient Api { get; set; } = null!;

/// <summary>
/// Supplied by the enclosing dialog host; ClosePairedAsync and CancelAsync end the dialog through
/// it.
/// </summary>
[CascadingParameter] public IDialogInstance Dialog { get; set; } = default!;

private bool IsDesktop => PlatformInfo.IsDesktop;

/// <summary>
/// Filled only by the desktop flow; shown under the QR so the user can compare it with the phone.
/// </summary>
private string? pairingCode;
private string? qrBase64;
/// <summary>
/// Written by the polling tasks from a thread-pool thread and read by the render methods.
/// </summary>
private bool paired;
/// <summary>
/// Shared by both pollers; each StartCodePolling call, and each StartLinkPolling call that gets
/// past its baseline check, cancels the previous loop before creating a new source.
/// </summary>
private CancellationTokenSource? _pollCts;
/// <summary>
/// Raw SVG markup from QRCoder, inserted unescaped as a MarkupString in the desktop view.
/// </summary>
private string _qrSvg = "";
/// <summary>
/// Starts true so the first render shows the progress bar until OnInitializedAsync has fetched the
/// code or link.
/// </summary>
private bool loadingCode = true;
private string errorMsg = "";

/// <summary>Détection par jalon (date de liaison la plus récente).</summary>
private DateTime? _maxPairedAt;
/// <summary>
/// True only after a device-list fetch succeeded; link polling refuses to start without it, because
/// the baseline would be meaningless.
/// </summary>
private bool _successDetection;

// ── Rendu ───────────────────────────────────────────────────────

protected override void BuildRenderTree(RenderTreeBuilder builder)
{
    // Sequence numbers are distinct literals across all the builder methods so Blazor's diffing
    // can match frames by position; new frames need new constants, not computed values.
    builder.OpenComponent<FluentDialogBody>(0);
    builder.AddAttribute(1, "TitleTemplate", (RenderFragment)(title => title.AddMarkupContent(2, "Lier un téléphone")));
    builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildBody);
    builder.AddAttribute(108, "ActionTemplate", (RenderFragment)BuildActions);
    builder.CloseComponent();
}

private void BuildBody(RenderTreeBuilder body)
{
    // Precedence is loading, then paired, then pairing content. For example, a failed code request
    // leaves loadingCode false, paired false and both QR fields null, so only the error bar below
    // renders.
    if (loadingCode)
    {
        body.OpenComponent<FluentProgressBar>(4);
        body.CloseComponent();
    }
    else if (paired)
    {
        BuildPairedContent(body);
    }
    else if (!string.IsNullOrEmpty(pairingCode) || !string.IsNullOrEmpty(qrBase64))
    {
        BuildPairingContent(body);
    }

    // Rendered independently of the branch above, so a failure after pairingCode was set shows the
    // pairing layout with an empty QR frame plus this error.
    if (!string.IsNullOrEmpty(errorMsg))
    {
        body.OpenComponent<FluentMessageBar>(103);
        body.AddComponentParameter(104, "Intent", MessageBarIntent.Error);
        body.AddComponentParameter(105, "Style", "margin-top:8px;");
        body.AddAttribute(106, "ChildContent", (RenderFragment)(msg => msg.AddContent(107, errorMsg)));
        body.CloseComponent();
    }
}

private void BuildPairedContent(RenderTreeBuilder body)
{
    body.OpenComponent<FluentStack>(5);
    body.AddComponentParameter(6, "Orientation", Orientation.Vertical);
    body.AddComponentParameter(7, "VerticalGap", "12px");
    body.AddComponentParameter(8, "HorizontalAlignment", HorizontalAlignment.Center);
    body.AddAttribute(9, "ChildContent", (RenderFragment)(stack =>
    {
        stack.OpenComponent<FluentText>(10);
        stack.AddComponentParameter(11, "Size", TextSize.Size600);
        stack.AddComponentParameter(12, "Weight", TextWeight.Semibold);
        stack.AddComponentParameter(13, "Style", "color:#00695C;");
        stack.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(15, "Téléphone lié !")));
        stack.CloseComponent();
        stack.AddMarkupContent(16, "\n");
        stack.OpenComponent<FluentText>(17);
        stack.AddComponentParameter(18, "Size", TextSize.Size200);
        stack.AddComponentParameter(19, "Color", Color.Neutral);
        stack.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21,
            IsDesktop ? "L'appareil est maintenant rattaché à ce Desktop." : "L'appareil est maintenant rattaché au compte.")));
        stack.CloseComponent();
    }));
    body.CloseComponent();
}

/// <summary>
/// Lays out the QR column and the numbered steps side by side, then the waiting spinner, then on
/// phones a regenerate button.
/// </summary>
private void BuildPairingContent(RenderTreeBuilder body)
{
    body.OpenElement(22, "div");
    body.AddAttribute(23, "class", "pair-wrap");

    body.OpenElement(24, "div");
    body.AddAttribute(25, "style", "display:flex;gap:16px;");

    body.OpenElement(26, "div");
    body.AddAttribute(27, "class", "qr-box");
    body.OpenElement(28, "div");
    body.AddAttribute(29, "class", "qr-frame");
    if (IsDesktop)
    {
        body.AddContent(30, new MarkupString(_qrSvg));
    }
    else
    {
        body.OpenElement(31, "img");
        body.AddAttribute(32, "src", "data:image/png;base64," + qrBase64);
        body.AddAttribute(33, "alt", "QR de liaison");
        body.CloseElement();
    }
    body.CloseElement();

    // The readable code appears only on desktop, matching step 3, which asks the user to check
    // that both screens show the same code.
    if (IsDesktop && !string.IsNullOrEmpty(pairingCode))
    {
        body.OpenElement(34, "div");
        body.AddAttribute(35, "class", "qr-code");
        body.OpenComponent<FluentText>(36);
        body.AddComponentParameter(37, "Size", TextSize.Size100);
        body.AddComponentParameter(38, "Style", "color:var(--colorNeutralForeground2);");
        body.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(40, "Code de vérification")));
        body.CloseComponent();
        body.AddMarkupContent(41, "\n");
        body.OpenComponent<FluentText>(42);
        body.AddComponentParameter(43, "Font", TextFont.Monospace);
        body.AddComponentParameter(44, "Size", TextSize.Size500);
        body.AddComponentParameter(45, "Weight", TextWeight.Semibold);
        body.AddComponentParameter(46, "Style", "letter-spacing:2px;display:block;text-align:center;");
        body.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, FormatCode(pairingCode))));
        body.CloseComponent();
        body.CloseElement();
    }
    body.CloseElement();

    body.AddMarkupContent(49, "\n");
    body.OpenComponent<FluentStack>(50);
    body.AddComponentParameter(51, "Orientation", Orientation.Vertical);
    body.AddComponentParameter(52, "VerticalGap", "12px");
    body.AddComponentParameter(53, "Class", "py-2");
    body.AddAttribute(54, "ChildContent", (RenderFragment)(steps =>
    {
        steps.OpenElement(55, "div");
        steps.AddAttribute(56, "class", "pair-step");
        steps.AddMarkupContent(57, "<span class=\"pair-n\">1</span>");
        steps.OpenComponent<FluentText>(58);
        steps.AddComponentParameter(59, "Size", TextSize.Size300);
        steps.AddAttribute(60, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(61, "Ouvrez dorsaZo sur le téléphone")));
        steps.CloseComponent();
        steps.CloseElement();
        steps.AddMarkupContent(62, "\n");

        steps.OpenElement(63, "div");
        steps.AddAttribute(64, "class", "pair-step");
        steps.AddMarkupContent(65, "<span class=\"pair-n\">2</span>");
        steps.OpenComponent<FluentText>(66);
        steps.AddComponentParameter(67, "Size", TextSize.Size300);
        steps.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(69, "Plus, puis « Scanner un QR »")));
        steps.CloseComponent();
        steps.CloseElement();
        steps.AddMarkupContent(70, "\n");

        steps.OpenElement(71, "div");
        steps.AddAttribute(72, "class", "pair-step");
        steps.AddMarkupContent(73, "<span class=\"pair-n\">3</span>");
        steps.OpenComponent<FluentText>(74);
        steps.AddComponentParameter(75, "Size", TextSize.Size300);
        steps.AddAttribute(76, "ChildContent", (RenderFragment)(text => text.AddContent(77,
            IsDesktop ? "Vérifiez que le code est identique" : "Aucun identifiant à saisir")));
        steps.CloseComponent();
        steps.CloseElement();
    }));
    body.CloseComponent();
    // Closes the flex row opened for the two columns, so the spinner below spans the whole width.
    body.CloseElement();

    body.AddMarkupContent(78, "\n");
    body.OpenElement(79, "div");
    body.AddAttribute(80, "class", "pair-wait");
    body.OpenComponent<FluentSpinner>(81);
    body.AddComponentParameter(82, "Size", SpinnerSize.Small);
    body.CloseComponent();
    body.AddMarkupContent(83, "\n");
    body.OpenComponent<FluentText>(84);
    body.AddComponentParameter(85, "Size", TextSize.Size200);
    body.AddComponentParameter(86, "Color", Color.Neutral);
    body.AddAttribute(87, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(88, "En attente du téléphone…")));
    body.CloseComponent();
    body.CloseElement();

    if (!IsDesktop)
    {
        body.OpenElement(89, "div");
        body.AddAttribute(90, "style", "display:flex;justify-content:center;align-items:center;gap:8px;");
        body.OpenComponent<FluentButton>(91);
        body.AddComponentParameter(92, "Appearance", ButtonAppearance.Primary);
        body.AddComponentParameter(93, "Size", ButtonSize.Medium);
        // Regenerating reruns the whole phone flow: it retries the baseline if it was missing,
        // fetches a new QR, and restarts link polling, which cancels the old loop.
        body.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateCloudLinkAsync));
        body.AddAttribute(95, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(96, "Régénérer")));
        body.CloseComponent();
        body.AddMarkupContent(97, "\n");
        body.OpenComponent<FluentText>(98);
        body.AddComponentParameter(99, "Size", TextSize.Size100);
        body.AddComponentParameter(100, "Color", Color.Neutral);
        body.AddAttribute(101, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(102, "Usage unique · valable 5 min")));
        body.CloseComponent();
        body.CloseElement();
    }

    body.CloseElement();
}

/// <summary>
/// Once paired, the only action closes the dialog with an Ok result. The early return keeps the
/// cancel button from also rendering.
/// </summary>
private void BuildActions(RenderTreeBuilder actions)
{
    if (paired)
    {
        actions.OpenElement(109, "div");
        actions.AddAttribute(110, "style", "display:flex;justify-content:flex-end;width:100%;");
        actions.OpenComponent<FluentButton>(111);
        actions.AddComponentParameter(112, "Appearance", ButtonAppearance.Outline);
        actions.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePairedAsync));
        actions.AddAttribute(114, "ChildContent", (RenderFragment)(text => text.AddContent(115, "Voir les appareils")));
        actions.CloseComponent();
        actions.CloseElement();
        return;
    }

    actions.OpenElement(116, "div");
    actions.AddAttribute(117, "style", "display:flex;justify-content:flex-end;width:100%;");
    actions.OpenComponent<FluentButton>(118);
    actions.AddComponentParameter(119, "Appearance", ButtonAppearance.Subtle);
    actions.AddComponentParameter(120, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
    actions.AddAttribute(121, "ChildContent", (RenderFragment)(text => text.AddContent(122, IsDesktop ? "Annuler" : "Fermer")));
    actions.CloseComponent();
    actions.CloseElement();
}

/// <summary>
/// On phones the baseline is captured before the link is created, so a device paired through the
/// new QR has a PairedAt later than the baseline.
/// </summary>
protected override async Task OnInitializedAsync()
{
    if (IsDesktop)
    {
        await GenerateCodeAsync();
    }
    else
    {
        // Téléphone : QR code (cloud).
        await CapturePairedAtBaselineAsync();
        await GenerateCloudLinkAsync();
    }
}

private async Task CapturePairedAtBaselineAsync()
{
    try
    {
        var devices = await Api.GetDevicesAsync();
        // An empty list yields DateTime.MinValue, so any device paired later counts. For example,
        // devices paired at 10:00 and 10:05 give a baseline of 10:05, and a device paired at 10:07
        // is then detected.
        _maxPairedAt = devices.Count == 0 ? DateTime.MinValue : devices.Max(d => d.PairedAt);
        _successDetection = true;
    }
    catch { _successDetection = false; }
}

// ── Desktop : code + QR ANONYME ─────────────────────────────────

private async Task GenerateCodeAsync()
{
    loadingCode = true;
    errorMsg    = "";
    try
    {
        // Clearing errorMsg and raising loadingCode first means a retry never shows a stale error
        // beside the progress bar.
        var result = await Api.GeneratePairingCodeAsync();
        // This early return skips the reset below, so it clears loadingCode itself: the error
        // shows in place of the progress bar.
        if (result is null) { errorMsg = "Erreur lors de la génération du code."; loadingCode = false; return; }
        pairingCode = result.Code;

        var info = await Api.GetInfoAsync();
        // Falls back to a fixed URL when the info call returns null, an empty IP, or a port of
        // zero or less.
        var url = info is not null && info.Ip is { Length: > 0 } && info.Port > 0
            ? $"http://{info.Ip}:{info.Port}"
            : "http://192.168.1.100:5000";

        // Pipe-separated fields: two fixed tags, the code, the URL and the name. A null Name
        // leaves the last field empty.
        var payload = $"EFA|PAIR|{pairingCode}|{url}|{info?.Name}";
        using var qrGen  = new QRCodeGenerator();
        // ECC level Q lets a scanner recover roughly a quarter of damaged modules.
        var qrData = qrGen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var svgQr = new SvgQRCode(qrData);
        // The argument is pixels per module, which sets the size of the SVG.
        _qrSvg = svgQr.GetGraphic(10);

        // Polling starts only after the QR is built, so a failure in the info or QR steps leaves
        // no loop running.
        StartCodePolling(result.Code);
    }
    catch { errorMsg = "Erreur de connexion au serveur."; }

    // Reached after success or an exception, but not after the early return above, which clears
    // the flag itself.
    loadingCode = false;
}

// ── Téléphone : QR code (cloud, one_shot) + détection par jalon batchée ──

private async Task GenerateCloudLinkAsync()
{
    loadingCode = true;
    errorMsg    = "";
    // Cleared so that a failed regeneration cannot leave the previous, already-consumed QR on
    // screen.
    qrBase64    = null;
    try
    {
        // Retries the baseline when the initial capture failed, so a regenerate click can bring
        // link polling back.
        if (!_successDetection)
            await CapturePairedAtBaselineAsync();

        var qr = await Api.GetDeviceLinkQrAsync();
        if (qr is null || string.IsNullOrEmpty(qr.QrCodeBase64))
        {
            errorMsg = "Impossible de générer le jeton. Vérifiez la connexion au compte cloud, puis réessayez.";
            // The return still runs the finally block, which hides the progress bar so the error
            // shows alone.
            return;
        }
        qrBase64 = qr.QrCodeBase64;

        StartLinkPolling();
    }
    catch { errorMsg = "Erreur de connexion au serveur."; }
    finally  { loadingCode = false; }
}

/// <summary>
/// Polling côté téléphone (cloud-link) : GET /api/devices toutes les 2 s
/// pendant 5 min au plus, détection par jalon.
/// </summary>
private void StartLinkPolling()
{
    // Without a baseline, no loop starts, so the QR stays on screen with nothing watching for the
    // pairing.
    if (!_successDetection)
        return; // pas de jalon fiable → cloud-link non disponible ici
    _pollCts?.Cancel();
    _pollCts = new CancellationTokenSource();
    var token    = _pollCts.Token;
    // Copied into a local, so a later baseline capture cannot shift the comparison of a loop
    // already running.
    var baseline = _maxPairedAt ?? DateTime.MinValue;
    // Computed once per start. When it passes, the loop ends quietly without setting paired or an
    // error.
    var deadline = DateTime.UtcNow.AddMinutes(5);
    paired = false;

    _ = Task.Run(async () =>
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Cancellation makes this delay throw TaskCanceledException, which the outer catch
                // swallows to end the task.
                await Task.Delay(2000, token);
                try
                {
                    var devices = await Api.GetDevicesAsync();
                    // The comparison is strict, so a device whose PairedAt equals the baseline,
                    // such as the latest one already known, is never counted.
                    if (devices.Any(d => d.PairedAt > baseline))
                    {
                        paired = true;
                        // InvokeAsync moves the re-render onto the renderer's dispatcher, because
                        // this code runs on a thread-pool thread.
                        await InvokeAsync(StateHasChanged);
                        break;
                    }
                }
                catch { /* ponctuel */ }
                // Checked after each attempt, including failed ones, so at most about 150 polls of
                // 2 seconds happen.
                if (DateTime.UtcNow >= deadline) break;
            }
        }
        catch (TaskCanceledException) { }
    });
}

/// <summary>Polling du statut par code (Desktop) — 2 s.</summary>
private void StartCodePolling(string code)
{
    _pollCts?.Cancel();
    _pollCts = new CancellationTokenSource();
    var token = _pollCts.Token;
    // Reset here because a new code means any earlier success no longer applies.
    paired = false;

    _ = Task.Run(async () =>
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(2000, token);
                // A failed request is skipped as in link polling, and this loop has no deadline,
                // so it runs until a success or cancellation.
                PairingCodeStatusResponse? status;
                try { status = await Api.GetPairingCodeStatusAsync(code); }
                catch when (!token.IsCancellationRequested) { continue; /* ponctuel */ }
                // A null status counts as not yet used, so polling continues.
                if (status?.IsUsed == true)
                {
                    paired = true;
                    await InvokeAsync(StateHasChanged);
                    break;
                }
            }
        }
        catch (TaskCanceledException) { }
        catch { }
    });
}

/// <summary>
/// Ok(true) tells the caller that a device was linked.
/// </summary>
private async Task ClosePairedAsync()
    => await Dialog.CloseAsync(DialogResult.Ok(true));

private async Task CancelAsync()
    => await Dialog.CancelAsync();

/// <summary>
/// Cancelling stops the running poll at its next delay or request, so no re-render is attempted
/// after disposal.
/// </summary>
public void Dispose()
    => _pollCts?.Cancel();

/// <summary>
/// A six-character code is split in two for reading, so "123456" becomes "123 456". Other lengths
/// pass through unchanged, and null gives an empty string.
/// </summary>
private static string FormatCode(string? code)
    => code is null ? "" : code.Length == 6 ? code[..3] + " " + code[3..] : code;
}
