/*
 * Groups string constants: four payment status values and three QR text markers, kept as plain
 * strings rather than enum members.
 */
using System.Text.Json.Serialization;
namespace dorsaZo.Shared.Dtos;
public static class MvolaPaymentStatus { public const string Pending = "Pending"; public const string Completed = "Completed"; public const string Failed = "Failed"; public const string Expired = "Expired"; }
public static class QrFormat { public const string Prefix = "EFA"; public const string Pair = "PAIR"; public const string CloudLink = "CLOUD_LINK"; }
