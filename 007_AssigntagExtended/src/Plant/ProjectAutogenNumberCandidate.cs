/*
 * Positional record pairing a key and column value with three integer counters.
 */
namespace AssigntagExtended.Plant;

public sealed record ProjectAutogenNumberCandidate(
    string Key,
    string ColumnValue,
    int NumericValue,
    int LastUsedValue,
    int Increment);
