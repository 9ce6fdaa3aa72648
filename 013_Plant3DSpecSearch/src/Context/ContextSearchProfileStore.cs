/*
 * Loads the search profile for the current project by reading its schema, building the automatic
 * template filtered by that schema and validating the result. Any schema read failure, validation
 * error or exception ends up as an error message instead of a thrown exception.
 */
using System;
using System.IO;

namespace Plant3DSpecSearch.Context;

public sealed class ContextProfileLoadResult
{
    public ContextSearchProfile? Profile { get; set; }
    public string Error { get; set; } = "";
    /// <summary>
    /// Both a profile and an empty error message are required for the result to be usable.
    /// </summary>
    public bool IsUsable => Profile is not null && Error.Length == 0;
}

public static class ContextSearchProfileStore
{
    public static ContextProfileLoadResult Load()
    {
        ContextProfileLoadResult result = new();
        try
        {
            ContextProjectSchema schema = ContextProjectSchema.Read();
            ContextSearchProfile profile = ContextProfileTemplates.CreateAutomatic(schema);
            var errors = ContextProfileValidator.Validate(profile, schema);
            // The thrown message joins the summary line with every validation error, and the catch
            // below turns it into Error.
            if (errors.Count > 0)
                throw new InvalidDataException("This project does not have the standard Plant line, valve or instrument classes and relationships that Context Spec Search needs.\n" +
                    string.Join(Environment.NewLine, errors));
            result.Profile = profile;
        }
        catch (Exception exception) { result.Error = exception.Message; }
        return result;
    }
}
