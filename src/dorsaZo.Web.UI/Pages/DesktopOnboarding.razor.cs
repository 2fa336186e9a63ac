using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using dorsaZo.Shared;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Components;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Pages;

/// <summary>
/// First-launch activation form for the Desktop host.
/// </summary>
[Route("/onboarding")]
public partial class DesktopOnboarding : ComponentBase
{
    [Inject] IDialogService Dialog { get; set; } = default!;
    [Inject] IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] WebApiClient Api { get; set; } = default!;

    /// <summary>
    /// Every field starts as an empty string, so Trim and the regex never see null.
    /// </summary>
    private string _phone = "";
    private string _pin = "";
    private string _alias = "";
    private string _errorMsg = "";
    private string _successMsg = "";
    private bool _restore;
    private bool _takeover;
    private bool _loading;
    private string? _phoneError;
    private string? _pinError;
    private string? _aliasError;
    private FluentTextInput? _aliasInput;

    private async Task OnCreateClicked()
    {
        if (!ValidateInputs()) return;

        if (string.IsNullOrWhiteSpace(_alias) && !await ConfirmNoAliasAsync())
            return;

        await CreateLocalAccountAsync();
    }

    private bool ValidateInputs()
    {
        _phoneError = string.IsNullOrWhiteSpace(_phone) ? "Saisissez votre numéro." : null;

        _pinError = string.IsNullOrWhiteSpace(_pin)
            ? "Saisissez votre PIN."
            : !Regex.IsMatch(_pin, @"^\d{4,10}$") && !_restore ? "4 à 10 chiffres."
            : null;

        _aliasError = AliasError(LoginAliasRules.Normalize(_alias));

        return _phoneError is null && _pinError is null && _aliasError is null;
    }

    private static string? AliasError(string normalized)
    {
        // A null result from Validate means the alias is accepted; an empty alias passes here only
        // if Validate accepts the empty string.
        if (LoginAliasRules.Validate(normalized) is null) return null;

        // Both out-of-range failures get the length message, so the character-set message appears
        // only for aliases of 3 to 20 characters.
        if (normalized.Length < LoginAliasRules.MinLength || normalized.Length > LoginAliasRules.MaxLength)
            return "De 3 à 20 caractères.";

        return "Lettres, chiffres, « . », « _ », « - » (pas un numéro).";
    }

    /// <summary>Dead-end confirmation shown by the caller before submitting without an alias. "Continuer"
    /// returns true to finish with no alias; "Ajouter un alias" closes the popup, focuses the alias field,
    /// and returns false so the user keeps editing this assistant.</summary>
    private async Task<bool> ConfirmNoAliasAsync()
    {
        var dialog = await Dialog.ShowDialogAsync<ConfirmAliasDialog>(_ => { });
        // A dismissed popup counts as "keep editing", never as consent to go on without an alias.
        if (dialog.Cancelled) return false;

        if (dialog.GetValue<string>() == "add")
        {
            // The popup sits on top of Step 1, so this has to run after it closes — only then is the field focusable.
            if (_aliasInput is not null)
                await _aliasInput.Element.FocusAsync();
            return false;
        }

        return true;
    }

    private async Task CreateLocalAccountAsync()
    {
        // Validates again because this is a separate entry point from OnCreateClicked; the field
        // errors it sets are what the form shows.
        if (!ValidateInputs()) return;

        _loading = true;
        _errorMsg = "";
        _successMsg = "";

        try
        {
            // SHA256 client-side — never transmit plaintext.
            var pinHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(_pin)));

            // Restoring from the cloud goes through the cloud login instead of a local registration.
            if (_restore)
            {
                // The second and later attempts send takeOver: true, because a lock conflict flips
                // _takeover and the button label changes with it.
                var (result, conflict) = await Api.CloudLoginAsync(
                    _phone.Trim(), pinHash, restore: true, takeover: _takeover,
                    loginAlias: string.IsNullOrWhiteSpace(_alias) ? null : _alias.Trim());

                if (result is not null)
                {
                    _successMsg = "Compte créé et données restaurées.";
                    // The one-second pause keeps the success bar visible before navigation
                    // replaces the page.
                    await Task.Delay(1000);
                    NavigateAfterAccount();
                }
                else if (conflict?.LockConflict == true && !_takeover)
                {
                    // Another station is already alive on this account — not a wrong PIN or a
                    // first registration, so ask whether this one should take over instead.
                    _takeover = true;
                    _errorMsg = "Un autre poste est déjà actif pour ce compte. Confirmez pour le remplacer.";
                }
                else
                {
                    _errorMsg = "Échec de la création du compte. Vérifiez vos informations.";
                }
            }
            else
            {
                var result = await Api.LocalRegisterAsync(
                    _phone.Trim(), pinHash, string.IsNullOrWhiteSpace(_alias) ? null : _alias.Trim());

                if (result is not null)
                {
                    _successMsg = "Compte créé avec succès.";
                    await Task.Delay(1000);
                    NavigateAfterAccount();
                }
                else
                {
                    _errorMsg = "Échec de la création du compte. Vérifiez vos informations.";
                }
            }
        }
        catch
        {
            _errorMsg = "Erreur de connexion au serveur.";
        }

        // This runs after both success and failure, since the catch swallows every exception.
        _loading = false;
    }

    private void NavigateAfterAccount()
    {
        // Activated stations go straight to the dashboard; the others still have to pick an offer.
        Nav.NavigateTo(
            PlatformInfo.IsDesktopActivated ? "/dashboard" : "/onboarding/offers",
            forceLoad: false);
    }
}
