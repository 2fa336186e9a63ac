/*
 * Renders the "/activate" page, which shows a success card when the account already has an
 * entitled DesktopCloud licence and otherwise shows the activation flow: the current plan, offer
 * cards, a free trial, purchase with a shop code, or MVola payment. Setup subscribes to a SignalR
 * payment event, then loads pricing, the subscription and the desktop licence status, and these
 * fields drive every render. Setting `_payKind` switches from the offers view to the payment
 * panel. `PayAsync` starts a transaction and a background poll loop, and the loop, a manual
 * recheck or the SignalR push moves the page to the confirmed or failed state. `Dispose` stops
 * polling and unsubscribes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Components;
using dorsaZo.Web.UI.Services;
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using Microsoft.JSInterop;

namespace dorsaZo.Web.UI.Pages;

[Route("/activate")]
public class DesktopActivation : ComponentBase, IDisposable
{
    /// <summary>
    /// Bound from the "from" query string. "license" and "onboarding" change the back button's
    /// label and target, and the page reached after a purchase.
    /// </summary>
    [SupplyParameterFromQuery(Name = "from")]
    private string? From { get; set; }

    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows a spinner in place of the offers until `ReloadStatus`
    /// finishes.
    /// </summary>
    private bool _busy = true;
    private AccountLicenseDto? _status;
    private SubscriptionStatusDto? _subscription;
    private PublicPricingDto? _pricing;
    private string? _error;
    /// <summary>
    /// Third value returned with the licence status. "lock_conflict" and "needs_user" each add a
    /// card that leads to a link page, and any other value adds nothing.
    /// </summary>
    private string? _connectionState;
    /// <summary>
    /// Null shows the offers view, and a licence kind shows the payment panel. `StartPaymentAsync`
    /// sets it and `CancelPayment` clears it.
    /// </summary>
    private string? _payKind;
    private string _payLabel = "";
    private decimal _payAmount;
    /// <summary>
    /// `Guid.Empty` when no MVola transaction is pending. It is set from the initiate response and
    /// read by polling and by the manual recheck.
    /// </summary>
    private Guid _transactionId;
    /// <summary>
    /// UTC moment the wait began, compared against two minutes by `_waitingLong`.
    /// </summary>
    private DateTime _waitingSince;
    private bool _waiting;
    private bool _paymentCompleted;
    private string? _paymentError;
    /// <summary>
    /// Refilled on each `StartPaymentAsync`. Holds one entry per phone number that passes the MVola
    /// check, gathered from the account's devices.
    /// </summary>
    private List<SimInfoDto> _mvolaSims = new();
    /// <summary>
    /// An empty value means the typed number is used, which matches the blank first option of the
    /// select.
    /// </summary>
    private string _selectedSimNumber = "";
    private string _manualMsisdn = "";
    /// <summary>
    /// A new source is created for each initiated payment. `CancelPayment` and `Dispose` cancel it,
    /// which ends `PollLoopAsync` during its delay.
    /// </summary>
    private CancellationTokenSource? _pollCts;

    private bool CanPay => !string.IsNullOrEmpty(_payKind) && !_waiting && !_paymentCompleted && IsValidMvolaMsisdn(PayerMsisdn);
    /// <summary>
    /// Evaluated only when rendering, so the late warning appears at the next re-render after two
    /// minutes rather than at the exact moment.
    /// </summary>
    private bool _waitingLong => _waiting && (DateTime.UtcNow - _waitingSince) > TimeSpan.FromMinutes(2);

    /// <summary>
    /// A selected SIM takes priority over the typed number. For example, selecting "0341234567"
    /// while "038 11 222 33" is typed pays from 0341234567.
    /// </summary>
    private string PayerMsisdn => string.IsNullOrEmpty(_selectedSimNumber) ? _manualMsisdn.Trim() : _selectedSimNumber;

    [Inject] private dorsaZo.Web.UI.Services.SignalRService SignalR { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var s = _status;
        // An entitled status returns early, so no back button, offers or payment panel is shown.
        // When `ReloadStatus` after a payment yields an active DesktopCloud status, this card
        // replaces the confirmation panel.
        if (s is not null && IsCloudEntitled(s))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "max-width:768px;");
            AddCard(builder, 2, null, b => AddStack(b, 0, Orientation.Vertical, "12px", c =>
            {
                AddText(c, 0, Text("Licence active"), TextSize.Size300, TextWeight.Semibold, "color:#2e7d32;");
                // A null licence kind is passed as an empty string to the display name lookup.
                AddText(c, 10, Text($"Votre offre est active ({LicenseProducts.DisplayName(s.LicenseKind ?? "")}). " +
                    "La sauvegarde cloud et l'application complète sont disponibles."), TextSize.Size200);
                AddButton(c, 20, ButtonAppearance.Primary, ClickCallback(GoHome), Text("Ouvrir l'application"));
            }));
            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "max-width:768px;margin:0 auto;");
        AddButton(builder, 20, ButtonAppearance.Outline, ClickCallback(GoBack),
            Text(From == "license" ? "← Retour à la licence" : "← Retour"), style: "margin-bottom:16px;");
        AddStack(builder, 30, Orientation.Vertical, "8px", b =>
        {
            // The heading is chosen in order: a mobile cloud account first, then an already owned
            // Desktop, otherwise activation.
            AddText(b, 0, Text(IsMobileCloudAccount ? "Passez à Desktop" : IsDesktopOwned ? "Ajoutez la sauvegarde cloud" : "Activez votre Desktop"),
                TextSize.Size500, TextWeight.Bold);
            AddText(b, 10, Text(IntroText()), TextSize.Size200, style: "color:#666;");
        }, "margin-bottom:20px;");

        if (!string.IsNullOrEmpty(_error))
            AddError(builder, 40, _error, "margin-bottom:16px;");

        // A lock conflict offers a takeover through the link page with takeover=1, and an unlinked
        // account offers the plain link page.
        if (_connectionState == "lock_conflict")
            AddCard(builder, 50, "margin-bottom:16px;", ConnectionCard("Un autre poste est déjà actif",
                "Le serveur cloud considère qu'un autre ordinateur utilise déjà ce compte " +
                "(identifiant de poste différent de la session précédente). Connectez-vous " +
                "manuellement avec votre numéro et votre PIN pour remplacer ce poste.",
                "Remplacer le poste actif", GoToTakeover));
        else if (_connectionState == "needs_user")
            AddCard(builder, 60, "margin-bottom:16px;", ConnectionCard("Compte cloud non lié",
                "Connectez ce poste à votre compte cloud pour activer le Desktop.",
                "Se connecter au compte cloud", GoToLink));

        // The plan card, and then either a spinner or the offers, appear only while no payment is
        // in progress.
        if (_payKind is null)
        {
            if (_status is not null)
                AddCard(builder, 70, "margin-bottom:16px;", CurrentPlan(_status));
            if (_busy)
            {
                builder.OpenComponent<FluentSpinner>(80);
                builder.CloseComponent();
            }
            else
                AddCard(builder, 90, "margin-bottom:16px;", Offers());
        }
        else
            AddCard(builder, 100, "margin-top:16px;", Payment());

        builder.CloseElement();
    }

    /// <summary>
    /// The click action is wrapped as a component-bound callback, so the page re-renders after the
    /// handler runs.
    /// </summary>
    private RenderFragment ConnectionCard(string title, string text, string buttonText, Action onClick) => b =>
        AddStack(b, 0, Orientation.Vertical, "12px", c =>
        {
            AddText(c, 0, Text(title), TextSize.Size300, TextWeight.Semibold);
            AddText(c, 10, Text(text), TextSize.Size200);
            AddButton(c, 20, ButtonAppearance.Primary, ClickCallback(onClick), Text(buttonText));
        });

    /// <summary>
    /// With a loaded subscription, only the big licence card is shown. Otherwise the text depends
    /// on `status.Status`: "trial" gives the fixed trial sentence, "none" shows "aucun", and any
    /// other value is shown as is.
    /// </summary>
    private RenderFragment CurrentPlan(AccountLicenseDto status) => b =>
        AddStack(b, 0, Orientation.Vertical, "8px", c =>
        {
            AddText(c, 0, Text("Plan actuel"), TextSize.Size300, TextWeight.Semibold);
            if (_subscription is not null)
            {
                c.OpenElement(10, "div");
                c.AddAttribute(11, "style", "max-width:340px;");
                c.OpenComponent<LicenseBigCard>(12);
                c.AddComponentParameter(13, "Status", _subscription);
                c.AddComponentParameter(14, "Pricing", LicenseCardPricing.FromPublic(_pricing));
                c.CloseComponent();
                c.CloseElement();
                return;
            }
            AddText(c, 20, d =>
            {
                if (status.Status == "trial")
                {
                    d.AddContent(0, "Essai gratuit en cours — 300 ventes incluses.");
                    return;
                }
                d.AddContent(1, "Statut : ");
                d.AddContent(2, status.Status == "none" ? "aucun" : status.Status);
            }, TextSize.Size200);
        });

    private RenderFragment Offers() => b =>
        AddStack(b, 0, Orientation.Vertical, "12px", c =>
        {
            AddText(c, 0, Text("Choisissez une offre"), TextSize.Size300, TextWeight.Semibold);
            AddText(c, 10, Text(IsDesktopOwned
                ? "Votre Desktop est déjà actif. Ajoutez la sauvegarde cloud (abonnement) pour protéger vos ventes en ligne."
                : "Essayez gratuitement (300 ventes, une seule fois par compte) ou achetez un code d'activation en boutique."),
                TextSize.Size200, style: "color:#666;");

            c.OpenElement(20, "div");
            c.AddAttribute(21, "class", "ofc-plans");
            // The Lite card is offered only on a desktop platform to someone who does not already
            // own the Desktop. The cloud card is always offered.
            if (!IsDesktopOwned && PlatformInfo.IsDesktop)
                AddOfferCard<DesktopLiteOfferCard>(c, 30);
            AddOfferCard<DesktopCloudOfferCard>(c, 40);
            c.CloseElement();

            if (ShowTrialConsumedNote())
                AddText(c, 50, Text("Essai gratuit déjà utilisé sur ce compte — choisissez un abonnement ou un code d'activation."),
                    TextSize.Size200, style: "color:#666;margin-top:8px;");

            c.OpenElement(60, "div");
            c.AddAttribute(61, "class", "tun-links");
            c.AddMarkupContent(62, "<span></span>");
            c.OpenComponent<FluentLink>(63);
            c.AddComponentParameter(64, "OnClick", ClickCallback(OpenCompareAsync));
            c.AddComponentParameter(65, "ChildContent", Text("Comparer en détail"));
            c.CloseComponent();
            c.CloseElement();
        });

    /// <summary>
    /// Each card uses five consecutive sequence numbers starting at `seq`, so callers space sibling
    /// cards ten apart (30, 40).
    /// </summary>
    private void AddOfferCard<TCard>(RenderTreeBuilder b, int seq) where TCard : IComponent
    {
        b.OpenComponent<TCard>(seq);
        b.AddComponentParameter(seq + 1, "Pricing", _pricing);
        b.AddComponentParameter(seq + 2, "Status", _status);
        // MVola when the pricing offers it, else a purchased activation code.
        b.AddComponentParameter(seq + 3, "OnPay", EventCallback.Factory.Create<string>(this,
            kind => _pricing?.MvolaEnabled == true ? StartPaymentAsync(kind) : BuyWithCodeAsync(kind)));
        // A trial request goes to `TrialFor`, which decides whether to switch an existing trial or
        // start a new one.
        b.AddComponentParameter(seq + 4, "OnTrial", EventCallback.Factory.Create<string>(this, TrialFor));
        b.CloseComponent();
    }

    /// <summary>
    /// Has three states: confirmed (with its continue button), waiting (spinner, recheck and
    /// cancel), and the entry form for the paying number.
    /// </summary>
    private RenderFragment Payment() => b =>
        AddStack(b, 0, Orientation.Vertical, "12px", c =>
        {
            if (_paymentCompleted)
            {
                AddText(c, 0, Text("Paiement confirmé"), TextSize.Size300, TextWeight.Semibold, "color:#2e7d32;");
                AddText(c, 10, Text($"Votre licence {_payLabel} est active. La sauvegarde cloud est disponible."), TextSize.Size200);
                AddButton(c, 20, ButtonAppearance.Primary, ClickCallback(GoAfterPayment),
                    Text(From == "onboarding" ? "Continuer" : "Aller au tableau de bord"));
                return;
            }

            AddText(c, 30, Text(_payLabel), TextSize.Size300, TextWeight.Semibold);
            // "N0" uses group separators and no decimals in the current culture. For example,
            // 150000 shows as "150,000 Ar" under en-US.
            AddText(c, 40, Text($"{_payAmount.ToString("N0")} Ar"), TextSize.Size500, TextWeight.Bold);

            if (_waiting)
            {
                c.OpenComponent<FluentSpinner>(50);
                c.CloseComponent();
                AddText(c, 60, Text("En attente de validation MVola… Confirmez le paiement depuis votre téléphone " +
                    "avec votre code secret MVola."), TextSize.Size200, style: "color:#666;");
                if (_waitingLong)
                    AddText(c, 70, Text("Toujours en attente de validation MVola… Vérifiez votre application MVola."),
                        TextSize.Size200, style: "color:#b26a00;");
                AddStack(c, 80, Orientation.Horizontal, "8px", d =>
                {
                    AddButton(d, 0, ButtonAppearance.Outline, ClickCallback(RecheckAsync), Text("Re-vérifier"));
                    AddButton(d, 10, ButtonAppearance.Outline, ClickCallback(CancelPayment), Text("Annuler"));
                });
                return;
            }

            AddText(c, 90, Text("Choisissez le numéro MVola (034/038) qui paiera la licence, puis validez."),
                TextSize.Size200, style: "color:#666;");

            if (_mvolaSims.Count > 0)
            {
                // A native select bound by hand. The value attribute, the onchange binder and
                // `SetUpdatesAttributeName` together keep the chosen option and
                // `_selectedSimNumber` in sync.
                c.OpenElement(100, "select");
                c.AddAttribute(101, "style", "max-width:320px;padding:6px;border:1px solid #ccc;border-radius:6px;");
                c.AddAttribute(102, "value", BindConverter.FormatValue(_selectedSimNumber));
                c.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, value => _selectedSimNumber = value ?? "", _selectedSimNumber));
                c.SetUpdatesAttributeName("value");
                c.OpenElement(104, "option");
                // The blank option maps to an empty value, which makes `PayerMsisdn` fall back to
                // the typed number.
                c.AddAttribute(105, "value");
                c.AddContent(106, "Saisir un autre numéro…");
                c.CloseElement();
                // Every option reuses sequence numbers 107–109, and with no keys the renderer
                // matches options by position when the list changes.
                foreach (var sim in _mvolaSims)
                {
                    c.OpenElement(107, "option");
                    c.AddAttribute(108, "value", sim.PhoneNumber);
                    c.AddContent(109, $"{sim.PhoneNumber} — {sim.OperatorName}");
                    c.CloseElement();
                }
                c.CloseElement();
            }

            c.OpenComponent<FluentTextInput>(110);
            c.AddComponentParameter(111, "Label", "Numéro MVola à débiter");
            c.AddComponentParameter(112, "Placeholder", "034 12 345 67");
            c.AddComponentParameter(113, "InputMode", TextInputMode.Telephone);
            c.AddComponentParameter(114, "Style", "max-width:320px;");
            // The typed number is kept even while a SIM is selected. It only counts once the
            // selection is the blank option.
            c.AddComponentParameter(115, "Value", _manualMsisdn);
            c.AddComponentParameter(116, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _manualMsisdn = value));
            c.AddComponentParameter(117, "ValueExpression", (Expression<Func<string>>)(() => _manualMsisdn));
            c.CloseComponent();

            if (!string.IsNullOrEmpty(_paymentError))
                AddError(c, 120, _paymentError);

            AddStack(c, 130, Orientation.Horizontal, "8px", d =>
            {
                AddButton(d, 0, ButtonAppearance.Primary, ClickCallback(PayAsync),
                    Text($"Payer {_payAmount.ToString("N0")} Ar"), disabled: !CanPay);
                AddButton(d, 10, ButtonAppearance.Outline, ClickCallback(CancelPayment), Text("Revenir aux offres"));
            });
        });

    private static RenderFragment Text(string? text) => b => b.AddContent(0, text);

    private EventCallback<MouseEventArgs> ClickCallback(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private EventCallback<MouseEventArgs> ClickCallback(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Uses sequence numbers `seq` to `seq`+3, skipping `seq`+2 when no style is given, so siblings
    /// must be spaced at least four apart.
    /// </summary>
    private static void AddCard(RenderTreeBuilder b, int seq, string? style, RenderFragment content)
    {
        b.OpenComponent<FluentCard>(seq);
        b.AddComponentParameter(seq + 1, "Padding", "pa-3 ");
        if (style is not null)
            b.AddComponentParameter(seq + 2, "Style", style);
        b.AddComponentParameter(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    private static void AddStack(RenderTreeBuilder b, int seq, Orientation orientation, string gap, RenderFragment content, string? style = null)
    {
        b.OpenComponent<FluentStack>(seq);
        b.AddComponentParameter(seq + 1, "Orientation", orientation);
        // The gap goes to `VerticalGap` or `HorizontalGap`, whichever matches the orientation.
        b.AddComponentParameter(seq + 2, orientation == Orientation.Vertical ? "VerticalGap" : "HorizontalGap", gap);
        if (style is not null)
            b.AddComponentParameter(seq + 3, "Style", style);
        b.AddComponentParameter(seq + 4, "ChildContent", content);
        b.CloseComponent();
    }

    private static void AddText(RenderTreeBuilder b, int seq, RenderFragment content, TextSize size, TextWeight? weight = null, string? style = null)
    {
        b.OpenComponent<FluentText>(seq);
        if (weight is not null)
            b.AddComponentParameter(seq + 1, "Weight", weight);
        b.AddComponentParameter(seq + 2, "Size", size);
        if (style is not null)
            b.AddComponentParameter(seq + 3, "Style", style);
        b.AddComponentParameter(seq + 4, "ChildContent", content);
        b.CloseComponent();
    }

    private static void AddButton(RenderTreeBuilder b, int seq, ButtonAppearance appearance, EventCallback<MouseEventArgs> onClick,
        RenderFragment content, string? style = null, bool? disabled = null)
    {
        b.OpenComponent<FluentButton>(seq);
        b.AddComponentParameter(seq + 1, "Appearance", appearance);
        b.AddComponentParameter(seq + 2, "OnClick", onClick);
        if (style is not null)
            b.AddComponentParameter(seq + 3, "Style", style);
        if (disabled is not null)
            b.AddComponentParameter(seq + 4, "Disabled", disabled.Value);
        b.AddComponentParameter(seq + 5, "ChildContent", content);
        b.CloseComponent();
    }

    private static void AddError(RenderTreeBuilder b, int seq, string? message, string? style = null)
    {
        b.OpenComponent<FluentMessageBar>(seq);
        b.AddComponentParameter(seq + 1, "Intent", MessageBarIntent.Error);
        if (style is not null)
            b.AddComponentParameter(seq + 2, "Style", style);
        b.AddComponentParameter(seq + 3, "ChildContent", Text(message));
        b.CloseComponent();
    }

    /// <summary>
    /// The handler is attached before SignalR starts, so a confirmation pushed during startup still
    /// reaches the page. A failed start is ignored and polling still works. A failed subscription
    /// load leaves `_subscription` null, so `CurrentPlan` falls back to plain text.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        SignalR.PaymentConfirmed += OnPaymentConfirmed;
        try { await SignalR.StartAsync(); } catch { }
        _pricing = await Api.GetPublicPricingAsync();
        try { _subscription = await Api.GetSubscriptionStatusAsync(); } catch { }
        await ReloadStatus();
    }

    /// <summary>
    /// Raises `_busy` to show the spinner. A null status sets an error, using the server's message
    /// when one is given. An exception gives a connection error. `_status` is replaced even with
    /// null, which hides the current-plan card.
    /// </summary>
    private async Task ReloadStatus()
    {
        _busy = true;
        _error = null;
        try
        {
            var (status, err, state) = await Api.GetDesktopLicenseAsync();
            _status = status;
            _connectionState = state;
            if (_status is null)
                _error = err ?? "Impossible de vérifier la licence. Vérifiez votre connexion.";
        }
        catch { _error = "Connexion impossible. Vérifiez votre connexion Internet."; }
        _busy = false;
    }

    private bool CanStartTrial => DesktopTrialUi.CanStartTrial(_status);

    private bool CanSwitchTrial(string kind) => DesktopTrialUi.CanSwitchTrial(_status, kind);

    /// <summary>Licence Desktop+cloud active (essai, abonnement ou licence payante).</summary>
    private bool IsCloudEntitled(AccountLicenseDto s)
    {
        // Both conditions must hold. For example, base kind DesktopCloud with status "expired" is
        // not entitled, and neither is an "active" licence of another base kind.
        var kind = BaseKind(s.LicenseKind ?? "");
        var entitled = s.Status is "active" or "grace" or "trial";
        return kind == "DesktopCloud" && entitled;
    }

    private bool IsLocalOnlyOwner => DesktopTrialUi.IsLocalOnlyOwner(_status);

    private bool IsDesktopOwned => DesktopTrialUi.IsDesktopOwned(_status);

    private bool IsMobileCloudAccount => DesktopTrialUi.IsMobileCloudAccount(_status);

    private string IntroText()
    {
        if (IsMobileCloudAccount)
            return $"Votre licence {LicenseProducts.DisplayName("MobileCloud")} couvre un appareil. " +
                $"Passez à une licence Desktop pour relier plus d'appareils, exporter et générer des rapports. " +
                $"La sauvegarde cloud reste active.";
        if (IsLocalOnlyOwner)
            return "Votre Desktop est déjà actif. Ajoutez la sauvegarde cloud (abonnement) pour protéger vos ventes, " +
                   "votre stock et votre historique en ligne. Vos données restent disponibles en local.";
        return "dorsaZo Desktop nécessite une activation (essai gratuit de 300 ventes, une seule fois par compte, ou une licence). " +
               "Les ventes locales, la liaison des mobiles et la synchronisation LAN restent toujours disponibles.";
    }

    private static string BaseKind(string kind) => LicenseProducts.BaseKind(kind);

    /// <summary>
    /// Switches an existing trial when the helper allows switching to this kind, and otherwise
    /// starts a new one. On success the user goes to the dashboard, except on a desktop that is not
    /// activated yet, where the page stays and shows the new status.
    /// </summary>
    private async Task TrialFor(string kind)
    {
        _busy = true;
        _error = null;
        AccountLicenseDto? s;
        string? err, state;
        if (CanSwitchTrial(kind))
            (s, err, state) = await Api.SwitchDesktopTrialAsync(kind);
        else
            (s, err, state) = await Api.StartDesktopTrialAsync(kind);
        _connectionState = state;
        if (s is null)
            _error = err ?? "Impossible de démarrer l'essai. Vérifiez votre connexion.";
        else
        {
            _status = s;
            if (!PlatformInfo.IsDesktop || PlatformInfo.IsDesktopActivated)
                Nav.NavigateTo("/dashboard");
        }
        _busy = false;
    }

    /// <summary>
    /// A kind with no price shows an error and stays on the offers view. Otherwise every payment
    /// field is reset, so leftovers from an earlier attempt don't carry over, before the panel
    /// opens.
    /// </summary>
    private async Task StartPaymentAsync(string licenseKind)
    {
        _error = null;
        _paymentError = null;
        var price = PriceFor(licenseKind);
        if (price is null) { _error = "Offre indisponible. Rechargez la page et réessayez."; return; }
        _payKind = licenseKind;
        _payLabel = price.Label;
        _payAmount = price.Amount;
        _transactionId = Guid.Empty;
        _waiting = false;
        _paymentCompleted = false;
        _selectedSimNumber = "";
        _manualMsisdn = "";

        var devices = new List<DeviceInfoDto>();
        // If the devices can't be fetched, the list stays empty and only the typed-number input is
        // offered.
        try { devices = await Api.GetDevicesAsync(); } catch { }
        // Flattens the SIMs of all devices, keeps valid MVola numbers, and keeps the first SIM for
        // each number. Two devices reporting 0341234567 give one option, and the first entry is
        // preselected below.
        _mvolaSims = devices.SelectMany(d => d.Sims)
            .Where(s => !string.IsNullOrWhiteSpace(s.PhoneNumber) && IsValidMvolaMsisdn(s.PhoneNumber))
            .GroupBy(s => s.PhoneNumber).Select(g => g.First()).ToList();
        if (_mvolaSims.Count > 0)
            _selectedSimNumber = _mvolaSims[0].PhoneNumber;
    }

    /// <summary>
    /// Validates the payer number again, then asks the API to start a purchase. A null result shows
    /// the server's error and leaves the form in place. On success the transaction id is stored,
    /// waiting begins and polling starts. `_busy` is always reset in `finally`.
    /// </summary>
    private async Task PayAsync()
    {
        var payerMsisdn = PayerMsisdn;
        if (!IsValidMvolaMsisdn(payerMsisdn))
        {
            _paymentError = "Numéro MVola invalide (034 ou 038 attendu).";
            return;
        }

        _paymentError = null;
        _busy = true;
        try
        {
            var (data, err) = await Api.InitiateMvolaPayAsync(new MvolaInitiateRequest
            {
                LicenseKind = _payKind!, Operation = "purchase", PayerMsisdn = payerMsisdn, DeviceId = ""
            });
            if (data is null) { _paymentError = err ?? "L'initiation du paiement MVola a échoué."; return; }
            _transactionId = data.PaymentTransactionId;
            _waitingSince = DateTime.UtcNow;
            _waiting = true;
            _pollCts = new CancellationTokenSource();
            // The poll loop is not awaited, so `PayAsync` returns and the waiting panel renders at
            // once.
            _ = PollLoopAsync(_pollCts.Token);
        }
        catch (Exception ex) { _paymentError = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Asks for the transaction's status every four seconds. A null answer or any status other than
    /// Completed, Failed or Expired keeps the loop going. Cancelling during the delay ends the
    /// loop.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(4000, ct); } catch (OperationCanceledException) { break; }
            var status = await Api.GetMvolaStatusAsync(_transactionId);
            if (status is null) continue;
            if (status.Status == "Completed")
            {
                // `InvokeAsync` runs the update on the component's dispatcher. `StateHasChanged`
                // is needed because no event handler triggers a re-render here.
                await InvokeAsync(async () => { _waiting = false; _paymentCompleted = true; await ReloadStatus(); StateHasChanged(); });
                return;
            }
            if (status.Status is "Failed" or "Expired")
            {
                // A failure returns to the entry form with the server's error (or a default one)
                // and clears the transaction id.
                await InvokeAsync(() =>
                {
                    _waiting = false;
                    _paymentError = status.Error ?? "Le paiement n'a pas été confirmé par MVola. Réessayez.";
                    _transactionId = Guid.Empty;
                    StateHasChanged();
                });
                return;
            }
        }
    }

    /// <summary>
    /// Checks the same transaction once on demand, with the same outcomes as the poll loop. The
    /// re-render comes from the button's event callback, and the poll loop is not cancelled here.
    /// </summary>
    private async Task RecheckAsync()
    {
        _paymentError = null;
        var status = await Api.GetMvolaStatusAsync(_transactionId);
        if (status is null) return;
        if (status.Status == "Completed") { _waiting = false; _paymentCompleted = true; await ReloadStatus(); }
        else if (status.Status is "Failed" or "Expired")
        {
            _waiting = false;
            _paymentError = status.Error ?? "Le paiement n'a pas été confirmé par MVola. Réessayez.";
            _transactionId = Guid.Empty;
        }
    }

    /// <summary>
    /// Clearing `_payKind` returns the page to the offers view. The cancelled token ends the poll
    /// loop at its next delay, and nothing is sent to the payment server.
    /// </summary>
    private void CancelPayment()
    {
        _pollCts?.Cancel();
        _payKind = null;
        _waiting = false;
        _paymentError = null;
        StateHasChanged();
    }

    /// <summary>
    /// Keeps digits only and turns a leading "261" country prefix into 0, as LoginAliasRules.Digits
    /// does, then needs exactly 10 digits starting with 034 or 038. For example, "+261 34 12 345 67"
    /// and "034 12 345 67" both become "0341234567" and are accepted. Null and empty input both give
    /// an empty string, which is rejected.
    /// </summary>
    private static bool IsValidMvolaMsisdn(string? msisdn)
    {
        var digits = new string((msisdn ?? "").Where(char.IsDigit).ToArray());
        if (digits.StartsWith("261")) digits = "0" + digits[3..];
        return digits.Length == 10 && (digits.StartsWith("034") || digits.StartsWith("038"));
    }

    /// <summary>
    /// A cancelled dialog changes nothing. A dialog result with no status just reloads it.
    /// Otherwise the returned status is kept and the user is navigated on, except on a desktop that
    /// is not activated yet, where the status is reloaded instead.
    /// </summary>
    private async Task BuyWithCodeAsync(string kind)
    {
        var result = await Dialog.ShowDialogAsync<BuyDialog>(options => { });
        if (result.Cancelled) return;
        var s = result.GetValue<AccountLicenseDto?>();
        if (s is null) { await ReloadStatus(); return; }

        _status = s;
        if (!PlatformInfo.IsDesktop || PlatformInfo.IsDesktopActivated)
            Nav.NavigateTo(From == "onboarding" ? "/onboarding/success?mode=purchase" : "/dashboard");
        else
            await ReloadStatus();
    }

    private PublicLicensePriceDto? PriceFor(string kind) => DesktopOfferPricing.PriceFor(_pricing, kind);

    /// <summary>
    /// Device limits use the pricing values only when they are positive. For example, a
    /// `LanMaxDevices` of 0 or null shows `LicensingConfig.DesktopMaxDevices`.
    /// </summary>
    private async Task OpenCompareAsync()
    {
        await Dialog.ShowDialogAsync<CompareOffersDialog>(options =>
        {
            options.Parameters.Add("LitePrice", DesktopOfferPricing.PriceLine(_pricing, "DesktopLocal"));
            options.Parameters.Add("CloudPrice",
                $"{DesktopOfferPricing.PriceLine(_pricing, "DesktopCloud")} ou {DesktopOfferPricing.PriceLine(_pricing, "DesktopCloudYearly")}");
            options.Parameters.Add("LiteDevices", $"Jusqu'à {(_pricing?.LanMaxDevices is int lan && lan > 0 ? lan : LicensingConfig.DesktopMaxDevices)}");
            options.Parameters.Add("CloudDevices", $"Jusqu'à {(_pricing?.MaxDevices is int max && max > 0 ? max : LicensingConfig.DesktopMaxDevices)}");
        });
    }

    /// <summary>
    /// Converts to local time and formats it as day/month/year. Null gives an em dash.
    /// </summary>
    private static string FormatDate(DateTime? dt) => dt?.ToLocalTime().ToString("dd/MM/yyyy") ?? "—";

    private void GoHome() => Nav.NavigateTo("/dashboard");

    private void GoAfterPayment()
        => Nav.NavigateTo(From == "onboarding" ? "/onboarding/success?mode=purchase" : "/dashboard");

    private void GoBack() => Nav.NavigateTo(From == "license" ? "/license" : "/dashboard");

    /// <summary>
    /// True only when no trial can be started or switched to either cloud kind, the user is not a
    /// local-only owner, and the status is "expired" or "grace".
    /// </summary>
    private bool ShowTrialConsumedNote()
    {
        return !CanStartTrial && !CanSwitchTrial("DesktopCloud")
            && !CanSwitchTrial("DesktopCloudYearly")
            && !IsLocalOnlyOwner
            && _status?.Status is "expired" or "grace";
    }

    private void GoToTakeover() => Nav.NavigateTo("/license/link?takeover=1");
    private void GoToLink() => Nav.NavigateTo("/license/link");

    /// <summary>
    /// Handler for the SignalR push. It reloads the status on the component's dispatcher and
    /// re-renders, without changing the waiting flags.
    /// </summary>
    private async Task OnPaymentConfirmed() =>
        await InvokeAsync(async () => { await ReloadStatus(); StateHasChanged(); });

    /// <summary>
    /// Stops any poll loop and detaches from the SignalR service so its event no longer calls into
    /// this component.
    /// </summary>
    public void Dispose()
    {
        _pollCts?.Cancel();
        SignalR.PaymentConfirmed -= OnPaymentConfirmed;
    }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;
}
