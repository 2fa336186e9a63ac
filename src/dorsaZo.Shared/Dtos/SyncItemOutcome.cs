/*
 * Per-item sync result, written to JSON by name, not number.
 */
using System.Text.Json.Serialization;
namespace dorsaZo.Shared.Dtos;

[JsonConverter(typeof(JsonStringEnumConverter<SyncItemOutcome>))]
public enum SyncItemOutcome { Inserted, Updated, Duplicate, Rejected }
