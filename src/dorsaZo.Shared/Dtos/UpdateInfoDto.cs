/*
 * Carries a version and cloud URL, both defaulting to empty strings.
 */
using System.Text.Json.Serialization;
namespace dorsaZo.Shared.Dtos { public class UpdateInfoDto { public string Version { get; set; } = "";
public string CloudUrl { get; set; } = ""; } }
