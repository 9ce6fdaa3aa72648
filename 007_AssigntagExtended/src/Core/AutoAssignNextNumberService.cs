/*
 * Clears, assigns or renumbers the counter column of a plant object's tag row, with no dialog.
 * Every public operation first runs TryResolve, which builds a Context: the tag target, its format
 * tokens, the current value of each placeholder column, and the counter column, which is the last
 * placeholder. Only the counter column is then written, through Write, which hands TagAssigner the
 * new and old value of that one column. Assign and Renumber share AssignResolved, which goes
 * through these steps in order: policy check, candidate lookup, write, verification of the stored
 * tag, and finally a commit of the project autogen counter.
 */
using System.Collections.Specialized;
using AssigntagExtended.Plant;
using Autodesk.AutoCAD.DatabaseServices;

namespace AssigntagExtended.Core;

/// <summary>
/// Assigns, clears or renumbers the counter of a drawing object's tag without a dialog. The
/// counter is the last placeholder column of the tag format of the row that owns the object's
/// tag (the object's own row, or its line group); the value is written through the drawing object
/// and read back.
/// </summary>
public static class AutoAssignNextNumberService
{
    /// <summary>
    /// Gives the counter the next free number. An object whose counter already holds a value keeps
    /// it (success, nothing written).
    /// </summary>
    public static AutoAssignNextNumberResult Assign(ObjectId objectId)
    {
        // When TryResolve returns false it has always set failure, and ctx is null, so the
        // null-forgiving operators here hold.
        if (!TryResolve(objectId, out Context? ctx, out AutoAssignNextNumberResult? failure))
            return failure!;
        return AssignResolved(ctx!);
    }

    /// <summary>Empties the counter; an empty counter is left as it is (success, nothing written).</summary>
    public static AutoAssignNextNumberResult Clear(ObjectId objectId)
    {
        if (!TryResolve(objectId, out Context? ctx, out AutoAssignNextNumberResult? failure))
            return failure!;

        // Values has an entry for every placeholder, because TryResolve fills unread ones with "".
        // This indexer therefore cannot miss the counter column.
        string current = ctx!.Values[ctx.CounterColumn] ?? "";
        if (current.Length == 0)
            return new AutoAssignNextNumberResult(true, "number already empty", ctx.ClassName, ctx.CounterColumn, "", ctx.CurrentTag, Array.Empty<string>());

        TagAssigner.AssignResult write = Write(ctx, "", current);
        if (!write.Success)
            return new AutoAssignNextNumberResult(false, $"{ctx.ClassName}: could not clear {ctx.CounterColumn}: {write.ErrorMessage}", ctx.ClassName, ctx.CounterColumn);

        // The tag is read back after the write, because ctx.CurrentTag was rendered from the
        // values before clearing.
        return new AutoAssignNextNumberResult(true, "cleared", ctx.ClassName, ctx.CounterColumn, "", ReadTag(ctx), write.WrittenColumns, PlantWriteApplied: true);
    }

    /// <summary>
    /// Clears the counter and assigns the next free number; when no new number can be assigned the
    /// previous value is written back.
    /// </summary>
    public static AutoAssignNextNumberResult Renumber(ObjectId objectId)
    {
        if (!TryResolve(objectId, out Context? ctx, out AutoAssignNextNumberResult? failure))
            return failure!;

        // The old value is kept so it can go into the result message and be written back if no new
        // number is found.
        string previous = ctx!.Values[ctx.CounterColumn] ?? "";
        if (previous.Length > 0)
        {
            TagAssigner.AssignResult cleared = Write(ctx, "", previous);
            if (!cleared.Success)
                return new AutoAssignNextNumberResult(false, $"{ctx.ClassName}: could not clear {ctx.CounterColumn}: {cleared.ErrorMessage}", ctx.ClassName, ctx.CounterColumn);
            // Values is emptied so that AssignResolved does not treat the old value as "number
            // kept".
            ctx.Values[ctx.CounterColumn] = "";
        }

        AutoAssignNextNumberResult assigned = AssignResolved(ctx);
        if (assigned.Success)
        {
            return assigned with
            {
                Message = $"{ctx.CounterColumn} '{previous}' -> '{assigned.ColumnValue}'"
            };
        }

        // The old value is written back only when AssignResolved failed before writing. For
        // example, previous is "007" and no candidate is found, so "007" is restored over "". If a
        // new value was already written but failed verification (PlantWriteApplied), it stays.
        if (previous.Length > 0 && !assigned.PlantWriteApplied)
        {
            TagAssigner.AssignResult restored = Write(ctx, previous, "");
            return assigned with
            {
                Message = assigned.Message + (restored.Success
                    ? $" The previous value '{previous}' was restored."
                    : $" The previous value '{previous}' could not be restored: {restored.ErrorMessage}")
            };
        }

        return assigned;
    }

    /// <summary>
    /// An existing counter value is kept. Acquired or locked fields are refused. Otherwise the
    /// candidate service proposes the next number, which is written and then checked.
    /// </summary>
    private static AutoAssignNextNumberResult AssignResolved(Context ctx)
    {
        string current = ctx.Values[ctx.CounterColumn] ?? "";
        if (current.Length > 0)
            return new AutoAssignNextNumberResult(true, "number kept", ctx.ClassName, ctx.CounterColumn, current, ctx.CurrentTag, Array.Empty<string>(), "existing value");

        ColumnPolicy.FieldStatus status = ColumnPolicy.GetFieldStatus(ctx.Target.Project, ctx.Target.TagRowId, ctx.CounterColumn, ctx.Target.Table);
        if (status == ColumnPolicy.FieldStatus.Acquired || status == ColumnPolicy.FieldStatus.Locked)
            return new AutoAssignNextNumberResult(false, $"{ctx.ClassName}: {ctx.CounterColumn} is {status.ToString().ToLowerInvariant()} and cannot be numbered here.", ctx.ClassName, ctx.CounterColumn);

        // This works on a copy, so that setting the new counter value below leaves ctx.Values as
        // it was read. The same dictionary is passed as both value arguments.
        var live = new Dictionary<string, string>(ctx.Values, StringComparer.OrdinalIgnoreCase);
        NextTagCandidateService.Result resolution = NextTagCandidateService.Resolve(
            ctx.Target.Project, ctx.Target.DataLinksManager, ctx.Target.Table, ctx.ClassName, ctx.CounterColumn,
            ctx.Target.TagRowId, ctx.Tokens, live, live);
        CandidateLookupResult? candidate = resolution.Candidate;
        if (candidate is null || string.IsNullOrWhiteSpace(candidate.ColumnValue))
            return new AutoAssignNextNumberResult(false, $"{ctx.ClassName}: no next number for {ctx.CounterColumn}. {resolution.ErrorMessage}".TrimEnd(), ctx.ClassName, ctx.CounterColumn);

        TagAssigner.AssignResult write = Write(ctx, candidate.ColumnValue, current);
        if (!write.Success)
            return new AutoAssignNextNumberResult(false, $"{ctx.ClassName}: {write.ErrorMessage}", ctx.ClassName, ctx.CounterColumn, candidate.ColumnValue, CandidateSource: candidate.Registry);

        // The stored tag is compared with the rendered one only when the format renders plainly
        // (no format hints, widths or foreign prefixes), as the Assign Tag dialog does.
        live[ctx.CounterColumn] = candidate.ColumnValue;
        // Example: a format of Area, "-", Number with no hints or widths renders the expected tag
        // from live. A single placeholder with a width hint makes expected null.
        string? expected = ctx.Tokens.Where(t => t.IsPlaceholder)
            .All(t => string.IsNullOrWhiteSpace(t.FormatHint) && t.WidthHint == 0
                      && (string.IsNullOrEmpty(t.Prefix) || string.Equals(t.Prefix, "TargetObject.", StringComparison.OrdinalIgnoreCase)))
            ? TagFormatReader.Render(ctx.Tokens, live)
            : null;
        if (!TagAssigner.VerifyStoredTag(ctx.Target.DataLinksManager, ctx.Target.TagRowId, expected, out string? storedTag, out string? error))
        {
            return new AutoAssignNextNumberResult(false, $"{ctx.ClassName}: {ctx.CounterColumn}='{candidate.ColumnValue}' was written, but {error}",
                ctx.ClassName, ctx.CounterColumn, candidate.ColumnValue, storedTag, write.WrittenColumns, candidate.Registry, PlantWriteApplied: true);
        }

        // Plant's autogen counter is advanced only once the tag is verified.
        string message = "assigned";
        ProjectAutogenNumberCandidate? autogen = resolution.ProjectAutogenCandidate;
        // The autogen counter is committed only when the candidate that was used is the autogen
        // one, compared by exact ordinal value. A failed commit still reports success, but with a
        // note.
        if (autogen is not null && string.Equals(autogen.ColumnValue, candidate.ColumnValue, StringComparison.Ordinal) &&
            !ProjectAutogenNumberResolver.Commit(ctx.Target.Project, autogen))
            message = $"assigned; autogen counter '{autogen.Key}' could not be committed";

        return new AutoAssignNextNumberResult(true, message, ctx.ClassName, ctx.CounterColumn, candidate.ColumnValue, storedTag,
            write.WrittenColumns, candidate.Registry, PlantWriteApplied: true);
    }

    /// <summary>
    /// The old value goes alongside the new one, as a second single-entry map keyed by the counter
    /// column.
    /// </summary>
    private static TagAssigner.AssignResult Write(Context ctx, string newValue, string oldValue) =>
        TagAssigner.ApplyChanges(
            ctx.Target.DataLinksManager,
            ctx.Target.ObjectId,
            ctx.Target.TagRowId,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [ctx.CounterColumn] = newValue },
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [ctx.CounterColumn] = oldValue });

    private static bool TryResolve(ObjectId objectId, out Context? ctx, out AutoAssignNextNumberResult? failure)
    {
        ctx = null;
        failure = null;
        PlantProjectPartContext? part = PlantProjectPartResolver.ResolveForObject(objectId);
        // A null part and an unresolvable target both end in the same "not taggable" failure.
        TagTarget? target = part is null ? null : TagTargetResolver.Resolve(objectId, part.Project, part.DataLinksManager, part.PartKey);
        if (target is null)
        {
            failure = new AutoAssignNextNumberResult(false, $"object {objectId} is not a taggable Plant 3D object.");
            return false;
        }

        IReadOnlyList<TagFormatReader.Token> tokens = TagFormatReader.GetFormatTokens(target.Project, target.Table);
        IReadOnlyList<string> placeholders = TagFormatReader.GetPlaceholderColumns(tokens);
        if (placeholders.Count == 0)
        {
            failure = new AutoAssignNextNumberResult(false, $"{target.TagClassName} has no tag format with a number field.", target.TagClassName);
            return false;
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var names = new StringCollection();
        foreach (string column in placeholders) names.Add(column);
        // The returned collection is read by position. A null or short result gives "" for the
        // missing columns.
        StringCollection read = target.DataLinksManager.GetProperties(target.TagRowId, names, true);
        for (int i = 0; i < placeholders.Count; i++)
            values[placeholders[i]] = read != null && i < read.Count ? read[i] ?? "" : "";

        // Example: placeholders [Area, Number] make Number the counter column.
        ctx = new Context(target, target.TagClassName, placeholders[placeholders.Count - 1], tokens, values);
        return true;
    }

    /// <summary>
    /// Returns null when the read throws or does not return exactly one value.
    /// </summary>
    private static string? ReadTag(Context ctx)
    {
        try
        {
            StringCollection read = ctx.Target.DataLinksManager.GetProperties(ctx.Target.TagRowId, new StringCollection { "Tag" }, true);
            return read != null && read.Count == 1 ? read[0] : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// CurrentTag is rendered once, when the Context is built. Later changes to Values, as in
    /// Renumber, do not update it.
    /// </summary>
    private sealed class Context
    {
        public Context(TagTarget target, string className, string counterColumn, IReadOnlyList<TagFormatReader.Token> tokens, Dictionary<string, string> values)
        {
            Target = target; ClassName = className; CounterColumn = counterColumn; Tokens = tokens; Values = values;
            CurrentTag = TagFormatReader.Render(tokens, values);
        }

        public TagTarget Target { get; }
        public string ClassName { get; }
        public string CounterColumn { get; }
        public IReadOnlyList<TagFormatReader.Token> Tokens { get; }
        public Dictionary<string, string> Values { get; }
        public string CurrentTag { get; }
    }
}
