/*
 * Immutable result of a counter scan: chosen value, rows scanned, taken counters, pad width.
 */
namespace AssigntagExtended.Plant;

public sealed record ScanResult(string ColumnValue, int ScannedRows, int MatchingRows, int UsedPadWidth);
