using System.Text.Json.Serialization;
namespace dorsaZo.Shared.Dtos { public class SyncItemResult { public string LocalId { get; set; } = ""; public SyncItemOutcome Outcome { get; set; } } }
