/*
 * Picks the server base URL from the ServerBaseUrl configuration key, or the built-in default.
 */
using Microsoft.Extensions.Configuration;

namespace dorsaZo.Web.UI.Services;

public static class CloudServer
{
    public const string DefaultUrl = "https://cloud.example";

    public static string Resolve(IConfiguration? config)
        => config?["ServerBaseUrl"] ?? DefaultUrl;
}
