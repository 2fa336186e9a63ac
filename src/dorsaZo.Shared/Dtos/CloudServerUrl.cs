using System.Text.Json.Serialization;
namespace dorsaZo.Shared.Dtos;
/// <summary>URL cloud — source unique pour le serveur, le cloud et l'observation POS.</summary>
public static class CloudServerUrl { public const string Default = "https://cloud.vendor.example"; }
