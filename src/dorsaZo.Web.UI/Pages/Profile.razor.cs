/*
 * Renders the signed-in user's profile page at /profile, with a title, an identity card (avatar
 * initials, a name line and the phone), an account card (phone, login identifier and status), and
 * a session card with a logout button. On initialization it reads the stored token and decodes its
 * payload locally to get the phone number. It then asks the web API for the subscription status to
 * get the alias and a French status label. The loading flag keeps the page at a progress bar until
 * both steps finish. The render tree is built by hand, and Line1 and Initials derive display text
 * from the fields that initialization fills in.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Pages
{
    /// <summary>
    /// The route attribute is what registers the page at /profile, because no Razor markup declares
    /// it.
    /// </summary>
    [Route("/profile")]
    public class Profile : ComponentBase
    {
        /// <summary>
        /// Injected by the framework before OnInitializedAsync runs, so the default! placeholders
        /// are never read while null.
        /// </summary>
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private TokenService TokenService { get; set; } = default!;
        [Inject] private WebApiClient Api { get; set; } = default!;

        /// <summary>
        /// Starts true so the first render, which happens while OnInitializedAsync is still
        /// awaiting, shows only the title and a progress bar. It is flipped once, at the end of
        /// initialization.
        /// </summary>
        private bool loading = true;
        /// <summary>
        /// Stays "" when no token is stored. It becomes "—" when the token cannot be decoded or
        /// lacks the phone claim.
        /// </summary>
        private string _phone = "";       // from JWT claim
        private string _alias = "";       // from server
        private string _statusText = "—"; // e.g. "Essai en cours", "Licence active" (remote status)

        /// <summary>
        /// Builds the tree in code rather than markup. Each sequence number is a fixed literal tied
        /// to its source position and must stay unique and stable, because the renderer diffs
        /// successive renders by these numbers. New nodes need fresh numbers, and existing ones
        /// should not be renumbered conditionally.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FluentStack>(0);
            builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
            builder.AddComponentParameter(2, "VerticalGap", "20px");
            builder.AddComponentParameter(3, "Style", "max-width:560px;");
            // The child-content lambdas run on every render and read the fields at that moment, so
            // the cards show the values set by OnInitializedAsync once it completes.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(page =>
            {
                page.OpenComponent<FluentText>(5);
                page.AddComponentParameter(6, "Size", TextSize.Size500);
                page.AddComponentParameter(7, "Weight", TextWeight.Semibold);
                page.AddAttribute(8, "ChildContent", (RenderFragment)(t => t.AddContent(9, "Profil")));
                page.CloseComponent();

                // The return only leaves this lambda. The title is already emitted, so while
                // loading the page holds just the heading and the progress bar. The outer stack is
                // still closed by the caller.
                if (loading)
                {
                    page.OpenComponent<FluentProgressBar>(10);
                    page.CloseComponent();
                    return;
                }

                // Identity card
                page.OpenComponent<FluentCard>(11);
                // The padding string is passed to the card parameter exactly as written, trailing
                // space included.
                page.AddComponentParameter(12, "Padding", "pa-4 ");
                page.AddAttribute(13, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<FluentStack>(14);
                    card.AddComponentParameter(15, "Orientation", Orientation.Horizontal);
                    card.AddComponentParameter(16, "VerticalGap", "12px");
                    card.AddComponentParameter(17, "VerticalAlignment", VerticalAlignment.Center);
                    card.AddAttribute(18, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenElement(19, "span");
                        row.AddAttribute(20, "class", "profile-avatar");
                        row.AddAttribute(21, "style", "width:40px;height:40px;font-size:var(--fontSizeBase300);");
                        // The avatar text comes from Initials, which prefers the alias and falls
                        // back to the last two phone digits.
                        row.AddContent(22, Initials());
                        row.CloseElement();

                        row.OpenComponent<FluentStack>(23);
                        row.AddComponentParameter(24, "Orientation", Orientation.Vertical);
                        row.AddComponentParameter(25, "VerticalGap", "2px");
                        row.AddAttribute(26, "ChildContent", (RenderFragment)(col =>
                        {
                            col.OpenComponent<FluentText>(27);
                            col.AddComponentParameter(28, "Size", TextSize.Size400);
                            col.AddComponentParameter(29, "Weight", TextWeight.Semibold);
                            // Line1 picks alias, then phone, then "—", so the bold line never
                            // renders empty.
                            col.AddAttribute(30, "ChildContent", (RenderFragment)(t => t.AddContent(31, Line1())));
                            col.CloseComponent();

                            col.OpenComponent<FluentText>(32);
                            col.AddComponentParameter(33, "Size", TextSize.Size200);
                            col.AddComponentParameter(34, "Color", Color.Neutral);
                            col.AddAttribute(35, "ChildContent", (RenderFragment)(t => t.AddContent(36, _phone)));
                            col.CloseComponent();
                        }));
                        row.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                page.CloseComponent();

                // Account card
                page.OpenComponent<FluentCard>(37);
                page.AddComponentParameter(38, "Padding", "pa-4 ");
                page.AddAttribute(39, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<FluentStack>(40);
                    card.AddComponentParameter(41, "Orientation", Orientation.Vertical);
                    card.AddComponentParameter(42, "VerticalGap", "16px");
                    card.AddAttribute(43, "ChildContent", (RenderFragment)(list =>
                    {
                        list.OpenComponent<FluentText>(44);
                        list.AddComponentParameter(45, "Size", TextSize.Size300);
                        list.AddComponentParameter(46, "Weight", TextWeight.Semibold);
                        list.AddAttribute(47, "ChildContent", (RenderFragment)(t => t.AddContent(48, "Compte")));
                        list.CloseComponent();

                        // Phone row
                        list.OpenComponent<FluentStack>(49);
                        list.AddComponentParameter(50, "Orientation", Orientation.Horizontal);
                        list.AddComponentParameter(51, "VerticalGap", "12px");
                        list.AddComponentParameter(52, "HorizontalAlignment", HorizontalAlignment.Start);
                        list.AddAttribute(53, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<FluentIcon<Icons.Regular.Size20.Phone>>(54);
                            row.AddComponentParameter(55, "Value", new Icons.Regular.Size20.Phone());
                            row.AddComponentParameter(56, "Style", "color:#4D8EFF;");
                            row.CloseComponent();

                            row.OpenComponent<FluentStack>(57);
                            row.AddComponentParameter(58, "Orientation", Orientation.Vertical);
                            row.AddComponentParameter(59, "VerticalGap", "2px");
                            row.AddAttribute(60, "ChildContent", (RenderFragment)(col =>
                            {
                                col.OpenComponent<FluentText>(61);
                                col.AddComponentParameter(62, "Size", TextSize.Size200);
                                col.AddComponentParameter(63, "Color", Color.Neutral);
                                col.AddAttribute(64, "ChildContent", (RenderFragment)(t => t.AddContent(65, "Téléphone")));
                                col.CloseComponent();

                                col.OpenComponent<FluentText>(66);
                                col.AddComponentParameter(67, "Weight", TextWeight.Semibold);
                                col.AddAttribute(68, "ChildContent", (RenderFragment)(t => t.AddContent(69, _phone)));
                                col.CloseComponent();
                            }));
                            row.CloseComponent();
                        }));
                        list.CloseComponent();

                        // Login identifier row
                        list.OpenComponent<FluentStack>(70);
                        list.AddComponentParameter(71, "Orientation", Orientation.Horizontal);
                        list.AddComponentParameter(72, "VerticalGap", "12px");
                        list.AddComponentParameter(73, "HorizontalAlignment", HorizontalAlignment.Start);
                        list.AddAttribute(74, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<FluentIcon<Icons.Regular.Size20.Person>>(75);
                            row.AddComponentParameter(76, "Value", new Icons.Regular.Size20.Person());
                            row.AddComponentParameter(77, "Style", "color:#4D8EFF;");
                            row.CloseComponent();

                            row.OpenComponent<FluentStack>(78);
                            row.AddComponentParameter(79, "Orientation", Orientation.Vertical);
                            row.AddComponentParameter(80, "VerticalGap", "2px");
                            row.AddAttribute(81, "ChildContent", (RenderFragment)(col =>
                            {
                                col.OpenComponent<FluentText>(82);
                                col.AddComponentParameter(83, "Size", TextSize.Size200);
                                col.AddComponentParameter(84, "Color", Color.Neutral);
                                col.AddAttribute(85, "ChildContent", (RenderFragment)(t => t.AddContent(86, "Identifiant de connexion")));
                                col.CloseComponent();

                                col.OpenComponent<FluentText>(87);
                                col.AddComponentParameter(88, "Weight", TextWeight.Semibold);
                                // A blank or whitespace alias shows as "—" here, while Line1 shows
                                // the phone instead in the identity card.
                                col.AddAttribute(89, "ChildContent", (RenderFragment)(t => t.AddContent(90, string.IsNullOrWhiteSpace(_alias) ? "—" : _alias)));
                                col.CloseComponent();
                            }));
                            row.CloseComponent();
                        }));
                        list.CloseComponent();

                        // Status row
                        list.OpenComponent<FluentStack>(91);
                        list.AddComponentParameter(92, "Orientation", Orientation.Horizontal);
                        list.AddComponentParameter(93, "VerticalGap", "12px");
                        list.AddAttribute(94, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<FluentIcon<Icons.Regular.Size20.Info>>(95);
                            row.AddComponentParameter(96, "Value", new Icons.Regular.Size20.Info());
                            row.AddComponentParameter(97, "Style", "color:#666;");
                            row.CloseComponent();

                            row.OpenComponent<FluentStack>(98);
                            row.AddComponentParameter(99, "Orientation", Orientation.Vertical);
                            row.AddComponentParameter(100, "VerticalGap", "2px");
                            row.AddAttribute(101, "ChildContent", (RenderFragment)(col =>
                            {
                                col.OpenComponent<FluentText>(102);
                                col.AddComponentParameter(103, "Size", TextSize.Size200);
                                col.AddComponentParameter(104, "Color", Color.Neutral);
                                col.AddAttribute(105, "ChildContent", (RenderFragment)(t => t.AddContent(106, "Statut")));
                                col.CloseComponent();

                                col.OpenComponent<FluentText>(107);
                                col.AddComponentParameter(108, "Weight", TextWeight.Semibold);
                                col.AddAttribute(109, "ChildContent", (RenderFragment)(t => t.AddContent(110, _statusText)));
                                col.CloseComponent();
                            }));
                            row.CloseComponent();
                        }));
                        list.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                page.CloseComponent();

                // Session card
                page.OpenComponent<FluentCard>(111);
                page.AddComponentParameter(112, "Padding", "pa-4 ");
                page.AddAttribute(113, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<FluentStack>(114);
                    card.AddComponentParameter(115, "Orientation", Orientation.Vertical);
                    card.AddComponentParameter(116, "VerticalGap", "12px");
                    card.AddAttribute(117, "ChildContent", (RenderFragment)(list =>
                    {
                        list.OpenComponent<FluentText>(118);
                        list.AddComponentParameter(119, "Size", TextSize.Size300);
                        list.AddComponentParameter(120, "Weight", TextWeight.Semibold);
                        list.AddAttribute(121, "ChildContent", (RenderFragment)(t => t.AddContent(122, "Session")));
                        list.CloseComponent();

                        list.OpenComponent<FluentButton>(123);
                        list.AddComponentParameter(124, "Appearance", ButtonAppearance.Primary);
                        // Passing this as the receiver makes the component re-render after Logout
                        // completes or throws. Logout navigates away on success, so that re-render
                        // matters only when the API call fails.
                        list.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
                        list.AddComponentParameter(126, "IconStart", new Icons.Regular.Size20.SignOut());
                        list.AddAttribute(127, "ChildContent", (RenderFragment)(t => t.AddContent(128, "Se déconnecter")));
                        list.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                page.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // A null or empty token skips decoding, leaving _phone as "", so the phone lines
            // render blank rather than "—".
            var token = await TokenService.GetAsync();
            if (!string.IsNullOrEmpty(token))
                _phone = ExtractPhone(token);

            // Only the API call and the status mapping are guarded. Token reading above is outside
            // the try, so a failure there propagates and loading is never cleared.
            try
            {
                // The license status from the response takes priority. Only when it is null or not
                // one of the four known values does the subscription status decide the label, and
                // a null response ends at "Non connecté". For example, license "expired" with
                // subscription "active" yields "Licence expirée", not "Connecté au cloud".
                var status = await Api.GetSubscriptionStatusAsync();
                // A null response or alias becomes "", which makes Line1 and Initials fall back to
                // the phone.
                _alias = status?.AccountAlias ?? "";

                // status.AccountLicense = remote LicenseStatus (trial, active, grace, expired) → French label.
                // status.Status         = remote SubscriptionStatus (active, grace, suspended, none) → connectivity fallback.
                _statusText = status?.AccountLicense?.Status switch
                {
                    "trial" => "Essai en cours",
                    "active" => "Licence active",
                    "grace" => "Période de grâce",
                    "expired" => "Licence expirée",
                    _ => status?.Status switch
                    {
                        "active" => "Connecté au cloud",
                        "grace" => "Période de grâce — renouvelez votre abonnement",
                        "suspended" => "Abonnement suspendu",
                        _ => "Non connecté",
                    },
                };
            }
            catch
            {
                // Any exception, not only network errors, ends here. The alias keeps whatever was
                // set before the throw, which is "" if the call itself failed.
                _statusText = "Non vérifié (hors ligne)";
            }

            // Set after the try/catch so it runs on both success and failure. When the task
            // completes, the framework re-renders and the cards replace the progress bar.
            loading = false;
        }

        /// <summary>
        /// Returns the alias when it has non-whitespace text, otherwise the phone when non-empty,
        /// otherwise "—". A phone of "—" from a failed decode is returned as is.
        /// </summary>
        private string Line1()
        {
            if (string.IsNullOrWhiteSpace(_alias))
            {
                if (!string.IsNullOrEmpty(_phone))
                    return _phone;
                else return "—";
            }
            return _alias;
        }

        /// <summary>
        /// For an alias, the first letters of its first two segments split on '.', '_', '-' or
        /// space are used, for example "jean.dupont" gives "JD". A single segment gives its first
        /// two characters, "marie" gives "MA", and a one-character alias is upper-cased whole.
        /// </summary>
        private string Initials()
        {
            if (!string.IsNullOrWhiteSpace(_alias))
            {
                // An alias made only of separators, such as "._", leaves no parts and falls
                // through to the two-character branch, returning "._".
                var parts = _alias.Split(new[] { '.', '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0)
                    return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
                if (_alias.Length >= 2) return _alias.Substring(0, 2).ToUpperInvariant();
                return _alias.ToUpperInvariant();
            }
            // Without an alias, only the phone's digits count. "+33 6 12 34 56 78" becomes
            // "33612345678", and a phone of "—" or "" becomes "".
            var digits = new string((_phone ?? "").Where(char.IsDigit).ToArray());
            // The range takes the last two digits, giving "78" in the example above. Fewer than
            // two digits yields "?".
            return digits.Length >= 2 ? digits[^2..] : "?";
        }

        /// <summary>
        /// Navigation happens only after LogoutAsync returns. If that call throws, the exception
        /// escapes the click handler and the page stays put.
        /// </summary>
        private async Task Logout()
        {
            await Api.LogoutAsync();
            Nav.NavigateTo("/login");
        }

        /// <summary>
        /// Returns the claim value, "" when the claim is present but JSON null, or "—" when the
        /// token is malformed, the payload is not valid base64 or JSON, or the claim is absent.
        /// Every exception is swallowed, including GetString throwing on a non-string value.
        /// </summary>
        private static string ExtractPhone(string token)
        {
            try
            {
                // JWT = header.payload.signature — décoder le payload (pas de validation de signature)
                var parts = token.Split('.');
                // A token without exactly two dots is rejected before any decoding.
                if (parts.Length != 3) return "—";
                // JWT segments use URL-safe base64, so '-' and '_' are mapped back to '+' and '/'
                // before calling Convert.FromBase64String.
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Padding restores a length that is a multiple of four. A 22-character payload has
                // remainder 2 and gets "==", and remainder 3 gets "=". A remainder of 1 would get
                // "===", which FromBase64String rejects, so the catch returns "—".
                var b64 = payload.Length % 4 == 0 ? payload : payload + new string('=', 4 - payload.Length % 4);
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                using var doc = JsonDocument.Parse(json);
                // The lookup uses the full mobile-phone claim type as a top-level property name of
                // the payload object. A JSON payload that is not an object makes TryGetProperty
                // throw, which also ends in "—".
                return doc.RootElement.TryGetProperty("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone", out var ph)
                    ? ph.GetString() ?? ""
                    : "—";
            }
            catch { return "—"; }
        }
    }
}
