using Autodesk.ProcessPower.DataLinks;

namespace AssigntagExtended.Plant;

/// <summary>
/// Resolves "the next tag" for a cell whose stored value was an empty/zero placeholder.
///
/// Resolution order — deliberately preferring PCDB's own state over a direct row scan:
/// 1. Enlisted-column lookup: walk the class chain leaf→root; first class with registered
///    tag-column enlistment wins.
/// 2. `DataLinksManager.GetCandidateTag(registry, table, column, rowId, tag)` with a small
///    set of partial-tag fallbacks, asking PCDB directly: "given this is the partial tag and
///    rowId I want, what tag would you hand me?"
/// 3. Direct row scan fallback: walk the class's table, collect every existing value in the
///    column that extends the partial tag with a digit suffix, take the smallest unused
///    suffix, zero-pad to the column's most common width. Kept as a safety net when no
///    usable candidate-tag answer is available in the current Plant runtime.
/// </summary>
public static class TagCandidateResolver
{
    /// <summary>
    /// Returns null when no class in the chain is enlisted, or when every candidate-tag attempt
    /// fails and the scan fallback is disabled or fails. columnName is not used here; the column
    /// comes from the enlistment.
    /// </summary>
    public static CandidateLookupResult? GetCandidate(
        DataLinksManager dlm,
        string tableName,
        string columnName,
        int rowId,
        string partialTag,
        int currentValueWidthHint = 0,
        string? currentTagToKeepIfUnique = null,
        string? currentCounterValueToKeepIfUnique = null,
        bool allowScanFallback = true)
    {
        // An empty chain falls back to the table name alone, so a table without class metadata can
        // still match an enlistment keyed by its own name.
        var classChain = PlantClassProvider.GetClassChain(tableName);
        if (classChain.Count == 0)
        {
            classChain = new[] { tableName };
        }

        var enlistment = FindEnlistment(dlm, classChain);
        if (enlistment is null)
        {
            return null;
        }

        var partialTagValue = partialTag ?? string.Empty;

        // Order matters: the first usable answer wins. Padded-zero variants are tried last, in
        // case the allocator only answers for a query shaped like an existing counter.
        var partialTagQuerySuffixAttempts = new[] { partialTagValue, string.Empty, partialTagValue + "0", partialTagValue + "00", partialTagValue + "000" };
        // rowId -1 is always tried first, so a non-negative rowId is only passed when the row-less
        // query gave nothing usable.
        var rowIdAttempts = rowId >= 0 ? new[] { -1, rowId } : new[] { -1 };
        foreach (var attemptedRowId in rowIdAttempts)
        {
            foreach (var queryTokenSuffix in partialTagQuerySuffixAttempts)
            {
                if (!TryGetCandidateTag(dlm, enlistment.Registry, enlistment.Table, enlistment.Column, attemptedRowId, queryTokenSuffix, out var resultTag))
                {
                    continue;
                }

                // A result equal to the query means the allocator echoed the input without
                // allocating anything, so it is treated as no answer.
                if (string.IsNullOrEmpty(resultTag) || string.Equals(resultTag, queryTokenSuffix, StringComparison.Ordinal))
                {
                    continue;
                }

                // The value is always extracted against the real partial tag, not the query token.
                // With partial "P-" and result "P-07", the value is "07".
                var valuePart = ExtractColumnValue(partialTagValue, resultTag!);
                if (string.IsNullOrEmpty(valuePart))
                {
                    continue;
                }

                // Never hand back a zero-only value. If PCDB returns "00" (or a padded zero) for
                // a partial-tag query, downstream validation rejects it as a suspicious zero and
                // the preview stays in FAIL forever on the same blank-row reason.
                valuePart = ApplyWidthHint(valuePart, currentValueWidthHint);
                // Example: with width hint 3, "0" is padded to "000", which is still all zeros and
                // gets skipped.
                if (IsNumericZero(valuePart))
                {
                    continue;
                }
                return new CandidateLookupResult(valuePart, partialTagValue + valuePart, enlistment.Registry, enlistment.Table);
            }
        }

        if (!allowScanFallback)
        {
            return null;
        }

        // The scan uses the enlisted table and column, not the tableName and columnName passed by
        // the caller.
        var scanResult = TagCandidateScanner.FindNextNumber(dlm, enlistment.Table, enlistment.Column, partialTagValue, currentValueWidthHint, currentTagToKeepIfUnique, rowId, currentCounterValueToKeepIfUnique);
        if (scanResult is null)
        {
            return null;
        }

        // The suffix on the registry name marks results that did not come from the allocator, so
        // callers and reports can tell them apart.
        return new CandidateLookupResult(scanResult.ColumnValue, partialTagValue + scanResult.ColumnValue,
            enlistment.Registry + " (scan fallback)", enlistment.Table);
    }

    /// <summary>
    /// Walk a class chain leaf→root and return the first class that has a tag-registry
    /// enlistment for one of its columns. Stock PCDB's GetTagEnlistedColumns pairs each
    /// `(class, column)` to a user-defined TagRegistry table; we iterate the registered
    /// registries and ask each which columns they enlist, checking each against the chain.
    /// </summary>
    public static EnlistmentMatch? FindEnlistment(DataLinksManager dlm, IReadOnlyList<string> classChain)
    {
        // Any failure, including reading TagRegistryNames, returns null rather than throwing.
        try
        {
            var registries = dlm.TagRegistryNames;
            if (registries is null || registries.Count == 0)
            {
                return null;
            }

            // Class order is the outer loop, so a leaf-class match in any registry beats an
            // ancestor match. Among registries, enumeration order decides.
            foreach (var className in classChain)
            {
                foreach (var registry in registries)
                {
                    if (string.IsNullOrEmpty(registry))
                    {
                        continue;
                    }

                    List<KeyValuePair<string, string>>? enlisted = null;
                    try
                    {
                        enlisted = dlm.GetTagEnlistedColumns(registry);
                    }
                    catch
                    {
                        // One registry failing to enumerate shouldn't break the others.
                    }

                    if (enlisted is null)
                    {
                        continue;
                    }

                    foreach (var kv in enlisted)
                    {
                        // Class names are compared case-insensitively. Only the first enlisted
                        // column for the class is returned.
                        if (!string.Equals(kv.Key, className, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        return new EnlistmentMatch(registry, kv.Key, kv.Value);
                    }
                }
            }
        }
        catch
        {
            // Swallow — callers treat this as no enlistment.
        }

        return null;
    }

    /// <summary>
    /// Probe the PCDB resolver step by step and produce a human-readable transcript of what
    /// each PCDB API returned.
    /// </summary>
    public static string DiagnoseRegistry(
        DataLinksManager dlm,
        string tableName,
        string columnName,
        int rowId,
        string partialTag)
    {
        // This mirrors GetCandidate's sequence. Each step catches its own exceptions, so one
        // failure never hides the later steps.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"=== ATX_DIAG: tableName='{tableName}' columnName='{columnName}' rowId={rowId} ===");
        sb.AppendLine($"  partialTag='{partialTag ?? "(null)"}'");

        try
        {
            var registries = dlm.TagRegistryNames;
            sb.AppendLine($"  Registries ({registries?.Count ?? 0}):");
            if (registries is not null)
            {
                foreach (var name in registries)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    sb.AppendLine($"    [{name}]");
                    try
                    {
                        var enlisted = dlm.GetTagEnlistedColumns(name);
                        if (enlisted is null || enlisted.Count == 0)
                        {
                            sb.AppendLine("      (no enlisted columns)");
                            continue;
                        }

                        foreach (var kv in enlisted)
                        {
                            sb.AppendLine($"      {kv.Key}.{kv.Value}");
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"      <enlistment lookup failed: {ex.Message}>");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  <registry list failed: {ex.Message}>");
        }

        var classChain = PlantClassProvider.GetClassChain(tableName);
        if (classChain.Count == 0)
        {
            classChain = new[] { tableName };
        }

        sb.AppendLine($"  Class chain (leaf→root): {string.Join(" → ", classChain)}");

        var enlistment = FindEnlistment(dlm, classChain);
        sb.AppendLine("  Enlistment: " + (enlistment is null
            ? "(none — no registry enlists any class in the chain)"
            : $"registry='{enlistment.Registry}' table='{enlistment.Table}' column='{enlistment.Column}'"));

        if (enlistment is null)
        {
            return sb.ToString();
        }

        var diagPartialTagValue = partialTag ?? string.Empty;
        var queryAttempts = new (string label, string queryTokenSuffix)[]
        {
            ("partial", diagPartialTagValue),
            ("empty", string.Empty),
            ("partial+\"0\"", diagPartialTagValue + "0"),
            ("partial+\"00\"", diagPartialTagValue + "00"),
            ("partial+\"000\"", diagPartialTagValue + "000"),
        };
        // Uses the same rowId order as GetCandidate, so the transcript lists attempts in the order
        // the resolver makes them.
        var rowIdAttempts = rowId >= 0
            ? new[] { ("rowId=-1", -1), ($"rowId={rowId}", rowId) }
            : new[] { ("rowId=-1", -1) };

        foreach (var (rowIdLabel, attemptedRowId) in rowIdAttempts)
        {
            sb.AppendLine($"  --- {rowIdLabel} ---");
            foreach (var (label, suffix) in queryAttempts)
            {
                try
                {
                    var ok = TryGetCandidateTag(dlm, enlistment.Registry, enlistment.Table, enlistment.Column, attemptedRowId, suffix, out var result);
                    if (!ok)
                    {
                        // TryGetCandidateTag also returns false when the invoke throws, so
                        // "unavailable" may cover a failed call as well.
                        sb.AppendLine($"    {label,-15}: '{suffix}' → unavailable (GetCandidateTag is not exposed by this Plant 3D runtime)");
                        continue;
                    }

                    var unchanged = string.Equals(result, suffix, StringComparison.Ordinal);
                    var parsed = ExtractColumnValue(diagPartialTagValue, result ?? string.Empty);
                    sb.AppendLine($"    {label,-15}: '{suffix}' → '{result ?? "(null)"}'" +
                                  $"   {(unchanged ? "[UNCHANGED]" : "")}" +
                                  $"   value='{parsed}'");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"    {label,-15}: '{suffix}' → THROW {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        // Direct row-scan fallback — bypasses PCDB's registered-allocator path.
        sb.AppendLine($"  --- direct-scan fallback ---");
        try
        {
            // Width hint 2 matches the scanner's minimum pad. No keep-if-unique values are passed,
            // so the diagnostic scan can differ from a real lookup that passes them.
            var scan = TagCandidateScanner.FindNextNumber(dlm, enlistment.Table, enlistment.Column, diagPartialTagValue, currentValueWidthHint: 2, currentRowIdToIgnore: rowId);
            if (scan is null)
            {
                sb.AppendLine("    (scanner returned null — table missing or read failed)");
            }
            else
            {
                sb.AppendLine($"    scanned {scan.ScannedRows} rows, {scan.MatchingRows} matched prefix '{diagPartialTagValue}', "
                              + $"pad width {scan.UsedPadWidth} → next='{scan.ColumnValue}' "
                              + $"(assembled '{diagPartialTagValue}{scan.ColumnValue}')");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"    THROW {ex.GetType().Name}: {ex.Message}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Given the partial tag and a candidate tag from GetCandidateTag, extract the column value.
    /// Plant 3D candidate tags aren't guaranteed to be strict table+suffix concatenations, so we
    /// extract the changed middle between the common prefix and the common suffix.
    /// </summary>
    public static string ExtractColumnValue(string partialTag, string candidateTag)
    {
        // Returns the differing middle of candidateTag. Examples: ("P-", "P-12") gives "12";
        // ("P-0", "P-05") gives "5", because the shared "0" is consumed by the prefix.
        if (string.IsNullOrEmpty(candidateTag))
        {
            return string.Empty;
        }

        if (string.Equals(partialTag, candidateTag, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var prefixLength = 0;
        var maxPrefix = Math.Min(partialTag.Length, candidateTag.Length);
        while (prefixLength < maxPrefix && partialTag[prefixLength] == candidateTag[prefixLength])
        {
            prefixLength++;
        }

        var suffixLength = 0;
        // The suffix search is capped by what remains after the prefix, so the prefix and suffix
        // never overlap in either string.
        var maxSuffix = Math.Min(partialTag.Length - prefixLength, candidateTag.Length - prefixLength);
        while (suffixLength < maxSuffix && partialTag[partialTag.Length - 1 - suffixLength] == candidateTag[candidateTag.Length - 1 - suffixLength])
        {
            suffixLength++;
        }

        var middleLength = candidateTag.Length - prefixLength - suffixLength;
        // If candidateTag only removes characters from partialTag, nothing was added, and the
        // result is empty.
        if (middleLength <= 0)
        {
            return string.Empty;
        }

        return candidateTag.Substring(prefixLength, middleLength);
    }

    private static string? ApplyWidthHint(string? value, int widthHint)
    {
        // Values containing non-digits are never padded, and values already at least as wide are
        // never truncated.
        if (widthHint <= 1 || string.IsNullOrEmpty(value))
        {
            return value;
        }

        foreach (var ch in value)
        {
            if (!char.IsDigit(ch))
            {
                return value;
            }
        }

        if (value.Length >= widthHint)
        {
            return value;
        }

        return value.PadLeft(widthHint, '0');
    }

    private static bool IsNumericZero(string? value)
    {
        // Empty or whitespace counts as not zero; callers filter out empty values separately.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var sawDigit = false;
        foreach (var ch in value)
        {
            if (!char.IsDigit(ch))
            {
                return false;
            }

            sawDigit = true;
            if (ch != '0')
            {
                return false;
            }
        }

        return sawDigit;
    }

    private static bool TryGetCandidateTag(DataLinksManager dataLinksManager, string registry, string table, string column, int rowId, string tag, out string? resultTag)
    {
        resultTag = null;

        try
        {
            // Looked up by reflection because GetCandidateTag's presence and signature vary
            // between Plant 3D runtimes. The five-argument overload is preferred when both exist.
            var methods = dataLinksManager.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            var fiveArg = methods.FirstOrDefault(method =>
            {
                var parameters = method.GetParameters();
                return method.Name == "GetCandidateTag" &&
                       parameters.Length == 5 &&
                       parameters[0].ParameterType == typeof(string) &&
                       parameters[1].ParameterType == typeof(string) &&
                       parameters[2].ParameterType == typeof(string) &&
                       parameters[3].ParameterType == typeof(int) &&
                       parameters[4].ParameterType == typeof(string);
            });

            if (fiveArg is not null)
            {
                // A non-string or null return becomes null, but the method still reports true, and
                // callers then skip it as empty.
                resultTag = fiveArg.Invoke(dataLinksManager, [registry, table, column, rowId, tag]) as string;
                return true;
            }

            var fourArg = methods.FirstOrDefault(method =>
            {
                var parameters = method.GetParameters();
                return method.Name == "GetCandidateTag" &&
                       parameters.Length == 4 &&
                       parameters[0].ParameterType == typeof(string) &&
                       parameters[1].ParameterType == typeof(string) &&
                       parameters[2].ParameterType == typeof(int) &&
                       parameters[3].ParameterType == typeof(string);
            });

            if (fourArg is null)
            {
                return false;
            }

            // The four-argument form has no column parameter, so the column is dropped.
            resultTag = fourArg.Invoke(dataLinksManager, [registry, table, rowId, tag]) as string;
            return true;
        }
        catch
        {
            resultTag = null;
            return false;
        }
    }
}
