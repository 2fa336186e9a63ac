/*
 * Builds a reference such as UI-yyMMdd-HHmmss-XXX from local time and a random three-digit hex
 * suffix.
 */
using System;

namespace dorsaZo.Web.UI.Services;

public static class ErrorReference
{
    public static string Create()
        => $"UI-{DateTime.Now:yyMMdd-HHmmss}-{Random.Shared.Next(0x100, 0x1000):X3}";
}
