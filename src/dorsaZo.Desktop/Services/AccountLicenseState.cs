/*
 * Holds the current account license DTO; it stays null until assigned.
 */
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Desktop.Services;

public class AccountLicenseState
{
    public AccountLicenseDto? Current { get; set; }
}
