/*
 * Lists four license kinds, written to JSON as member names.
 */
using System.Text.Json.Serialization;
namespace dorsaZo.Shared.Dtos;

[JsonConverter(typeof(JsonStringEnumConverter<LicenseKindValue>))]
public enum LicenseKindValue { MobileLocal, MobileCloud, DesktopLocal, DesktopCloud }
