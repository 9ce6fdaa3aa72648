/*
 * Applies checked edits to a route configuration and returns a new configuration rather than
 * changing the one passed in. Each edit first copies the configuration through a JSON round trip
 * and checks its input against that copy. For bindings, the check also uses the current spec
 * inventory. The edit then changes the copy and returns it. Rejected input mostly raises
 * InvalidDataException with a message telling the user what to do instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Resolution;

namespace Plant3DCableBasket.Configuration;

public static class ConfigurationEditing
{
    /// <summary>
    /// Builds the copy by serializing and re-parsing, so changes made by the editing methods stay
    /// in the instance they return.
    /// </summary>
    public static RouteConfiguration Copy(RouteConfiguration config) =>
        ConfigurationJson.Parse(ConfigurationJson.Serialize(config));

    /// <summary>
    /// Adds a profile when existingId is null; otherwise it replaces that profile at the same list
    /// position and keeps its bindings. The id is trimmed before checks, so existingId "A" with id
    /// " A " counts as the same ID. A different id is rejected, because ports refer to profiles by
    /// ID.
    /// </summary>
    public static RouteConfiguration SaveProfile(RouteConfiguration config, string? existingId, string id, string label, string adapter)
    {
        RouteConfiguration copy = Copy(config);
        id = id.Trim();
        label = label.Trim();
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label))
            throw new InvalidDataException("Enter a profile ID and display name.");
        if (adapter is not "basket-v1" and not "ladder-v1" and not "tray-v1")
            throw new InvalidDataException("Select a supported geometry adapter.");
        if (existingId != null && existingId != id)
            throw new InvalidDataException("An existing profile ID cannot be renamed; other ports may reference it.");
        ProfileMapping? existing = existingId == null ? null :
            copy.Profiles.SingleOrDefault(p => p.Id == existingId) ?? throw new InvalidDataException("The profile no longer exists.");
        if (existingId == null && copy.Profiles.Any(p => p.Id == id))
            throw new InvalidDataException("That profile ID already exists.");
        ProfileMapping profile = new()
        {
            Id = id,
            Label = label,
            Adapter = adapter,
            Bindings = existing?.Bindings ?? new List<RoleBinding>(),
        };
        if (existing is null) copy.Profiles.Add(profile);
        else copy.Profiles[copy.Profiles.IndexOf(existing)] = profile;
        return copy;
    }

    /// <summary>
    /// Refuses removal while another profile's binding maps any port to this ID, and lists each
    /// such binding as label/role. RemoveAll must remove exactly one entry, so an unknown ID (0)
    /// and a duplicated ID (2) both fail.
    /// </summary>
    public static RouteConfiguration RemoveProfile(RouteConfiguration config, string id)
    {
        RouteConfiguration copy = Copy(config);
        string[] references = copy.Profiles.Where(p => p.Id != id).SelectMany(p => p.Bindings
            .Where(b => b.PortProfiles.Values.Contains(id)).Select(b => p.Label + "/" + b.Role)).ToArray();
        if (references.Length != 0)
            throw new InvalidDataException("First edit the port mappings that use this profile: " + string.Join(", ", references));
        if (copy.Profiles.RemoveAll(p => p.Id == id) != 1) throw new InvalidDataException("Select one existing profile.");
        return copy;
    }

    /// <summary>
    /// Exactly one inventory part must match the binding's class, part ID and GUID. The part must
    /// belong to the inventory's spec, have the class the role needs and carry the named inlet
    /// port. Every port must map to an existing profile, with no extra keys: for ports S1 and S2,
    /// {S1: a} fails the count.
    /// </summary>
    public static RouteConfiguration SetBinding(
        RouteConfiguration config,
        string profileId,
        int? existingIndex,
        RoleBinding binding,
        SpecInventory inventory)
    {
        RouteConfiguration copy = Copy(config);
        ProfileMapping profile = copy.Profiles.Single(p => p.Id == profileId);
        SpecPartDescriptor[] candidates = inventory.Parts.Where(p =>
            p.NativeClass == binding.NativeClass &&
            p.PartId == binding.PartId &&
            p.PartGuid == binding.PartGuid).ToArray();
        if (candidates.Length != 1) throw new InvalidDataException("Select one exact component from the current inventory.");
        SpecPartDescriptor part = candidates[0];
        if (part.SpecName != inventory.SpecName || part.NativeClass != RequiredClass(binding.Role))
            throw new InvalidDataException("The selected component has the wrong native class or spec for this role.");
        if (!part.Ports.Any(p => p.Name == binding.CanonicalInletPortName))
            throw new InvalidDataException("Select the verified inlet port.");
        if (binding.PortProfiles.Count != part.Ports.Count ||
            part.Ports.Any(p => !binding.PortProfiles.TryGetValue(p.Name, out string? id) || !copy.Profiles.Any(x => x.Id == id)))
            throw new InvalidDataException("Assign every port to an existing profile.");
        // Deep-copy the binding through the same codec as a profile save.
        RoleBinding accepted = Copy(new RouteConfiguration
        {
            Profiles = [new ProfileMapping { Id = "copy", Label = "copy", Adapter = "copy", Bindings = [binding] }],
        }).Profiles[0].Bindings[0];
        // With an index, the binding at that slot is replaced after a range check; without one, it
        // is appended.
        if (existingIndex is { } index)
        {
            if (index < 0 || index >= profile.Bindings.Count) throw new InvalidDataException("The selected mapping no longer exists.");
            profile.Bindings[index] = accepted;
        }
        else profile.Bindings.Add(accepted);
        return copy;
    }

    /// <summary>
    /// Points the copy at the inventory's spec name and fingerprint and then runs the resolver. The
    /// copy is returned only if resolution succeeds; otherwise the diagnostics are reported one per
    /// line.
    /// </summary>
    public static RouteConfiguration ReviewInventory(RouteConfiguration config, SpecInventory inventory)
    {
        RouteConfiguration copy = Copy(config) with
        {
            SpecName = inventory.SpecName,
            SpecFingerprint = inventory.Fingerprint,
        };
        ResolutionResult check = ConfigurationResolver.Resolve(copy, inventory);
        if (!check.Success) throw new InvalidDataException(string.Join(Environment.NewLine, check.Diagnostics));
        return copy;
    }

    /// <summary>
    /// All three bend roles, and any other value, fall through to Elbow.
    /// </summary>
    public static string RequiredClass(ComponentRole role) => role switch
    {
        ComponentRole.Carrier => "Pipe",
        ComponentRole.Straight => "Coupling",
        ComponentRole.Reducer => "Reducer",
        ComponentRole.Tee => "Tee",
        _ => "Elbow",
    };
}
