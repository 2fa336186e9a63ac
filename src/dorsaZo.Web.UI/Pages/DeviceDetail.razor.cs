/*
 * Blazor page showing one device, addressed by the MediaDrmId route value, which it fetches once
 * through the web API client when the component initializes. The fetched detail supplies both the
 * header data and the device's recent sales, which are wrapped as a queryable for a data grid. A
 * revoke action calls the API and updates the local status. The remaining helpers turn statuses,
 * times, product types and operations into French labels and badge colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.AspNetCore.Components;

namespace dorsaZo.Web.UI.Pages
{
    [Route("/devices/{MediaDrmId}")]
    public partial class DeviceDetail : ComponentBase
    {
        [Inject] private IPlatformInfo PlatformInfo { get; set; } = default!;

        [Inject] private NavigationManager Nav { get; set; } = default!;

        [Inject] private WebApiClient Api { get; set; } = default!;

        [Parameter]
        public string MediaDrmId { get; set; } = "";

        private DeviceDetailDto? device;

        private bool loading = true;

        /// <summary>
        /// Starts as an empty queryable so the grid can bind before the fetch finishes or if it
        /// fails.
        /// </summary>
        private IQueryable<SaleInfoDto> _salesQuery = Enumerable.Empty<SaleInfoDto>().AsQueryable();

        private bool revoking;

        private string errorMsg = "";

        private string successMsg = "";

        private static bool IsOnline(DeviceDetailDto d)
        {
            // Compares against UtcNow, so LastSeenAt is read as UTC; seen 4 minutes ago counts as
            // online, 6 minutes ago does not.
            return d.Status == "Active" && d.LastSeenAt.HasValue
                && (DateTime.UtcNow - d.LastSeenAt.Value).TotalMinutes < 5;
        }

        private string StatusBadgeLabel(DeviceDetailDto d)
        {
            if (d.Status == "Revoked") return "Révoqué";
            // Desktop shows live online/offline state; other platforms only show the device as
            // linked.
            return PlatformInfo.IsDesktop ? (IsOnline(d) ? "En ligne" : "Hors ligne") : "Lié";
        }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                device = await Api.GetDeviceDetailAsync(MediaDrmId);
                _salesQuery = (device?.RecentSales ?? new List<SaleInfoDto>()).AsQueryable();
            }
            catch { errorMsg = "Erreur de connexion."; }
            // Runs whether the fetch succeeded or threw, so the progress bar always clears; any
            // exception leaves device null and the page reports the error instead of a missing device.
            loading = false;
        }

        private async Task RevokeAsync()
        {
            // Clears both messages first so a previous outcome isn't shown beside the new one.
            revoking = true;
            errorMsg = "";
            successMsg = "";
            try
            {
                var ok = await Api.RevokeDeviceAsync(MediaDrmId);
                if (ok)
                {
                    successMsg = "Appareil révoqué avec succès.";
                    // Setting the status locally makes the badge read Révoqué without reloading
                    // the device.
                    device!.Status = "Revoked";
                }
                else
                {
                    errorMsg = "Échec de la révocation.";
                }
            }
            catch
            {
                errorMsg = "Erreur de connexion.";
            }
            revoking = false;
        }

        private string RelTime(DateTime? dt)
        {
            if (dt == null) return "Jamais";
            var diff = DateTime.UtcNow - dt.Value;
            if (diff.TotalMinutes < 1) return "à l'instant";
            // The int casts truncate, so 90 minutes fails the minute check and 1.5 hours yields
            // "il y a 1h".
            if (diff.TotalMinutes < 60) return $"il y a {(int)diff.TotalMinutes} min";
            if (diff.TotalHours < 24) return $"il y a {(int)diff.TotalHours}h";
            return $"il y a {(int)diff.TotalDays}j";
        }

        /// <summary>
        /// Pending and any unrecognised status fall through to Warning.
        /// </summary>
        private BadgeColor StatusColor(string s) => s switch
        {
            "Success" => BadgeColor.Success,
            "Failed" => BadgeColor.Danger,
            _ => BadgeColor.Warning,
        };

        private string StatusLabel(string s) => s switch
        {
            "Success" => "Succès",
            "Pending" => "En attente",
            "Failed" => "Échec",
            _ => s,
        };

        /// <summary>
        /// Null or empty product types are excluded, and the ETOPUP match ignores case.
        /// </summary>
        private static bool IsMm(SaleInfoDto s) =>
            !string.IsNullOrEmpty(s.ProductType) &&
            !s.ProductType.Equals("ETOPUP", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The actual bonus wins when present; the estimate is used only while it is null.
        /// </summary>
        private static decimal BonusValue(SaleInfoDto s) => s.ActualBonus ?? s.EstimatedBonus;

        /// <summary>
        /// Unknown operation names are shown unchanged.
        /// </summary>
        private static string OperationLabel(string op) => op switch
        {
            "Transfer"   => "Transfert",
            "Deposit"    => "Dépôt",
            "Withdrawal" => "Retrait",
            "Purchase"   => "Vente crédit",
            _            => op,
        };
    }
}
