using System.Collections.Generic; using System.Text.Json.Serialization;
namespace dorsaZo.Shared.Dtos { public class SyncPushResult { public string DesktopId { get; set; } = ""; public List<SyncItemResult> Items { get; set; } = new(); } }
