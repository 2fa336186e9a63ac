using System.Text.Json.Serialization;
namespace dorsaZo.Shared.Dtos { public class SyncCompleteRequest { public int TotalCount { get; set; } } }
