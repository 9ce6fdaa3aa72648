/*
 * Reads the project's P&ID and Piping data schemas into name lookups that the profile templates
 * and validator check rules against. For each scope it records every table with its sorted column
 * names and every relationship type with its sorted role names. All lookups ignore case. A failure
 * in one scope is kept as an error message instead of stopping the read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;

namespace Plant3DSpecSearch.Context;

public sealed class ContextProjectSchema
{
    /// <summary>
    /// Nested as scope, then table name, then column names.
    /// </summary>
    public Dictionary<string, Dictionary<string, List<string>>> Scopes { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Dictionary<string, List<string>>> Relationships { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<string> Errors { get; } = [];

    public static ContextProjectSchema Read()
    {
        ContextProjectSchema schema = new();
        foreach (var scope in new[] { "PnId", "Piping" })
        {
            var tables = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var relationships = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // The scope is registered before the read is tried, so a failed scope still has empty
            // lookups and its classes simply appear unknown.
            schema.Scopes[scope] = tables;
            schema.Relationships[scope] = relationships;
            try
            {
                PnPDatabase db = PlantApplication.CurrentProject.ProjectParts[scope]
                    .DataLinksManager.GetPnPDatabase();
                foreach (PnPTable table in db.Tables)
                    tables[table.Name] = table.AllColumns.Cast<PnPColumn>().Select(c => c.Name)
                        .OrderBy(n => n).ToList();
                foreach (PnPRelationshipType relationship in db.RelationshipTypes)
                    relationships[relationship.Name] = relationship.RoleTypes.Cast<PnPRoleType>().Select(role => role.Name)
                        .OrderBy(name => name).ToList();
            }
            catch (Exception exception)
            {
                // The partly filled dictionaries from a failed scope stay in place, and this
                // message makes validation fail.
                schema.Errors.Add(scope + " schema unavailable: " + exception.Message);
            }
        }
        return schema;
    }
}
