/*
 * Checks a route configuration against a spec inventory and collects every problem as a diagnostic
 * string instead of stopping at the first one. Resolve picks one binding per profile role and
 * matches it to an inventory part by exact native identity. It then checks the part's class,
 * ports, units and aliased dimensions. Finally it checks each mapped port against that profile's
 * Straight binding. TryDimension reads a part parameter through an alias table, and ToMillimetres
 * normalises units for comparison. FingerprintFiles hashes file names and contents into one
 * SHA-256 hex string.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using Plant3DCableBasket.Configuration;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Resolution;

public static class ConfigurationResolver
{
  /// <summary>
  /// The unit is trimmed and lower-cased first. "mm" returns the value unchanged and the inch
  /// spellings multiply by 25.4, so 2 in gives 50.8 mm. Any other unit throws InvalidDataException,
  /// which Resolve catches and records as a diagnostic.
  /// </summary>
  public static double ToMillimetres(double value, string unit)
  {
    return unit.Trim().ToLowerInvariant() switch { "mm" => value, "in" or "inch" or "inches" => value * 25.4, _ => throw new InvalidDataException("Unsupported unit: " + unit) };
  }
  public static ResolutionResult Resolve(RouteConfiguration config, SpecInventory inventory)
  {
    // Rebuilds the configuration by serializing and parsing it, so validation and the final
    // fingerprint both work from the parsed form.
    config = ConfigurationJson.Parse(ConfigurationJson.Serialize(config));
    var diagnostics = new List<string>();
    var bindings = new List<ResolvedBinding>();
    // Checks carry on after a failure, so a single run reports every problem at once.
    if (config.SchemaVersion != 1) diagnostics.Add("Unsupported settings schema; reviewed migration/rebinding required.");
    if (config.SpecName != inventory.SpecName || string.IsNullOrWhiteSpace(config.SpecFingerprint) || config.SpecFingerprint != inventory.Fingerprint) diagnostics.Add("Spec identity/content changed. Refresh inventory and explicitly review/rebind; descriptions are never fallback identities.");
    if (config.Profiles.Count == 0) diagnostics.Add("No profiles configured.");
    var ids = config.Profiles.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
    // The ordinal set shrinks on duplicates: ids "a", "a", "b" give a count of 2 against 3
    // profiles.
    if (ids.Count != config.Profiles.Count || ids.Any(string.IsNullOrWhiteSpace)) diagnostics.Add("Profile IDs must be nonempty and unique.");
    // Maps each carrier port signature to the first profile that claimed it, across all profiles.
    var carrierKeys = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var profile in config.Profiles)
    {
      if (profile.Adapter is not ("basket-v1" or "ladder-v1" or "tray-v1")) diagnostics.Add(profile.Id + ": unsupported geometry adapter " + profile.Adapter);
      foreach (var mandatory in new[]{ComponentRole.Carrier,ComponentRole.Straight}) if (!profile.Bindings.Any(b=>b.Role==mandatory)) diagnostics.Add(profile.Id+": missing "+mandatory);
      foreach (var group in profile.Bindings.GroupBy(b=>b.Role))
      {
        // The lowest Priority value wins. Priorities 1, 2 select the binding with 1, while 1, 1, 2
        // is a tie and the role is skipped.
        var ordered=group.OrderBy(b=>b.Priority).ToArray();
        if(ordered.Length>1 && ordered[0].Priority==ordered[1].Priority){diagnostics.Add(profile.Id+": ambiguous priority for "+group.Key);continue;}
        var binding=ordered[0];
        // Each continue in this loop drops the role, so no binding is produced for it.
        if(binding.PartId<=0 || string.IsNullOrWhiteSpace(binding.PartGuid)){diagnostics.Add(profile.Id+": incomplete exact native identity; explicit reviewed rebinding required.");continue;}
        // Class, part id, GUID and spec name must all match, and both zero matches and several
        // matches are rejected.
        var matches=inventory.Parts.Where(p=>p.NativeClass==binding.NativeClass&&p.PartId==binding.PartId&&p.PartGuid==binding.PartGuid&&p.SpecName==config.SpecName).ToArray();
        if(matches.Length!=1){diagnostics.Add(profile.Id+": missing/ambiguous exact native identity for "+group.Key);continue;}
        var part=matches[0];
        if(profile.Adapter=="tray-v1")
        {
          // Tee and any role not listed here fall through to the tee script name.
          var expected=binding.Role switch{ComponentRole.Carrier or ComponentRole.Straight=>"RK_SIMPLE_CABLETRAY_STRAIGHT",ComponentRole.HorizontalBend=>"RK_SIMPLE_CABLETRAY_ELBOW",ComponentRole.VerticalUpBend or ComponentRole.VerticalDownBend=>"RK_SIMPLE_CABLETRAY_VERTICAL",ComponentRole.Reducer=>"RK_SIMPLE_CABLETRAY_REDUCER",_=>"RK_SIMPLE_CABLETRAY_TEE"};
          if(part.Description!=expected) diagnostics.Add(profile.Id+": tray adapter requires exact native script "+expected);
          // A missing alias counts as a failure, just like a wrong value.
          if(part.LinearUnit!="mm" || !TryDimension(part,binding.Aliases,"mode",out var mode)||mode!=1||!TryDimension(part,binding.Aliases,"thickness",out var thickness)||thickness!=2||!TryDimension(part,binding.Aliases,"height",out var height)||height!=60) diagnostics.Add(profile.Id+": Simple Cabletray Open requires native mm, MODE=1, T=2 and H=60.");
          if(binding.Role is ComponentRole.HorizontalBend or ComponentRole.VerticalUpBend or ComponentRole.VerticalDownBend) if(!TryDimension(part,binding.Aliases,"angle",out var angle)||angle!=90) diagnostics.Add(profile.Id+": the current tray routing adapter supports 90-degree bends only; 45-degree parts remain available in native Plant routing.");
          if(binding.Role is not ComponentRole.Carrier and not ComponentRole.Straight) if(!TryDimension(part,binding.Aliases,"endClearance",out var collar) || collar<=0) diagnostics.Add(profile.Id+": tray fittings require an explicit positive straight end collar alias.");
          if(binding.Role==ComponentRole.Reducer) if(!TryDimension(part,binding.Aliases,"alignment",out var alignment) || alignment!=0) diagnostics.Add(profile.Id+": tray conversion currently requires centred reducer ALIGN=0; use native Plant routing for eccentric reducers.");
        }
        if(string.IsNullOrWhiteSpace(binding.CanonicalInletPortName)||part.Ports.Count(p=>p.Name==binding.CanonicalInletPortName)!=1)diagnostics.Add(profile.Id+": explicit canonical inlet must identify one actual native port for "+binding.Role);
        // Bend roles are not listed here, so they expect Elbow.
        var expectedClass=binding.Role switch{ComponentRole.Carrier=>"Pipe",ComponentRole.Straight=>"Coupling",ComponentRole.Reducer=>"Reducer",ComponentRole.Tee=>"Tee",_=>"Elbow"};
        if(part.NativeClass!=expectedClass)diagnostics.Add(profile.Id+": "+binding.Role+" requires native class "+expectedClass);
        // A Tee needs three ports and every other role needs two, and the port names must be
        // distinct.
        var requiredPorts=binding.Role==ComponentRole.Tee?3:2;
        if(part.Ports.Count!=requiredPorts||part.Ports.Select(p=>p.Name).Distinct().Count()!=requiredPorts)diagnostics.Add(profile.Id+": invalid named ports for "+group.Key);
        // Every actual port must be mapped to the id of an existing profile.
        if(binding.PortProfiles.Count!=requiredPorts || part.Ports.Any(p=>!binding.PortProfiles.TryGetValue(p.Name,out var target)||!ids.Contains(target))) diagnostics.Add(profile.Id+": assign every actual port to an existing physical profile for "+group.Key);
        // Only Reducer and Tee may point a port at a different profile.
        if(binding.Role is not ComponentRole.Reducer and not ComponentRole.Tee && binding.PortProfiles.Values.Any(id=>id!=profile.Id))diagnostics.Add(profile.Id+": ordinary role cannot transition to another physical profile.");
        // Unit errors are recorded without the profile prefix, using the exception text.
        foreach(var port in part.Ports){if(!double.IsFinite(port.Nominal)||port.Nominal<=0||string.IsNullOrWhiteSpace(port.EndCondition))diagnostics.Add(profile.Id+": incomplete port signature.");try{ToMillimetres(port.Nominal,port.Unit);}catch(InvalidDataException ex){diagnostics.Add(ex.Message);}if(port.MatchingOd is null||!double.IsFinite(port.MatchingOd.Value)||port.MatchingOd<=0)diagnostics.Add(profile.Id+": MatchingPipeOd unverified at "+port.Name+"; native metadata readiness remains blocked.");}
        if(part.Ports.Select(p=>p.Unit.ToLowerInvariant()).Distinct().Count()>1)diagnostics.Add(profile.Id+": mixed port units are unsupported.");
        if(binding.Role==ComponentRole.Carrier)
        {
          if(part.NativeClass!="Pipe")diagnostics.Add(profile.Id+": carrier must be native Pipe.");
          // The key combines the lower-cased unit, the nominal size, the matching OD in round-trip
          // format and the end condition. The same key used again by the same profile is allowed.
          // The same key in a different profile is a collision.
          foreach(var carrierKey in part.Ports.Select(p=>$"{p.Unit.ToLowerInvariant()}|{p.Nominal:R}|{p.MatchingOd:R}|{p.EndCondition}").Distinct())
            if(carrierKeys.TryGetValue(carrierKey,out var existing)&&existing!=profile.Id)diagnostics.Add(profile.Id+": carrier key/profile collision with "+existing);else carrierKeys[carrierKey]=profile.Id;
        }
        else
        {
          if(binding.Role is ComponentRole.VerticalUpBend or ComponentRole.VerticalDownBend)
          {
            // UP expects a direction value of 0 and DOWN expects 1.
            double expectedDirection=binding.Role==ComponentRole.VerticalUpBend?0:1;
            if(!TryDimension(part,binding.Aliases,"direction",out var dir) || dir!=expectedDirection)diagnostics.Add(profile.Id+": vertical direction parameter does not match the selected UP/DOWN contract.");
          }
          if(binding.Role is ComponentRole.Reducer or ComponentRole.Tee)foreach(var port in part.Ports)if(!binding.Aliases.ContainsKey("width:"+port.Name))diagnostics.Add(profile.Id+": transition/branch requires explicit width alias for "+port.Name);
          // Every non-carrier role needs width and height. Straight also needs length, and bends
          // also need radius.
          foreach(var semantic in new[]{"width","height"}.Concat(binding.Role==ComponentRole.Straight?new[]{"length"}:binding.Role is ComponentRole.HorizontalBend or ComponentRole.VerticalUpBend or ComponentRole.VerticalDownBend?new[]{"radius"}:Array.Empty<string>()))if(!TryDimension(part,binding.Aliases,semantic,out var value)||value<=0)diagnostics.Add(profile.Id+": missing positive native parameter alias "+semantic+" for "+binding.Role);
          // Converts a dummy value only to check that the part's linear unit is supported.
          try{ToMillimetres(1,part.LinearUnit);}catch(InvalidDataException ex){diagnostics.Add(ex.Message);}
        }
        // Copies the parameters and ports into read-only collections, so the result does not share
        // the part's collections.
        var resolvedPart=part with{Parameters=new ReadOnlyDictionary<string,double>(part.Parameters.ToDictionary(p=>p.Key,p=>p.Value)),Ports=Array.AsReadOnly(part.Ports.ToArray())};
        bindings.Add(new ResolvedBinding(profile.Id,binding.Role,resolvedPart,new ReadOnlyDictionary<string,string>(new Dictionary<string,string>(binding.PortProfiles)),new ReadOnlyDictionary<string,string>(new Dictionary<string,string>(binding.Aliases)),binding.CanonicalInletPortName));
      }
    }
    // Reports any native part that was bound to more than one profile or role, listing each
    // claimant.
    foreach(var all in bindings.GroupBy(b=>(b.Part.SpecName,b.Part.NativeClass,b.Part.PartId,b.Part.PartGuid)).Where(group=>group.Count()>1))diagnostics.Add("Ambiguous native binding: exact identity "+all.Key+" is assigned to "+string.Join(", ", all.Select(b=>b.ProfileId+"/"+b.Role))+". Assign each native spec size to exactly one profile/role; choose distinct native sizes or remove conflicting mappings.");
    // For each port mapped to a profile, compares it with that profile's Straight binding, and
    // skips the port if that profile has none. The port signature must equal some port of the
    // Straight part. Non-tray carriers skip the dimension check. A per-port alias such as
    // "width:portName" is used in preference to plain "width". Both sides are converted to
    // millimetres and must agree within 1e-6, so 300 mm against 11.811 in (299.9994 mm) is
    // reported.
    foreach(var binding in bindings)foreach(var port in binding.Part.Ports)if(binding.PortProfiles.TryGetValue(port.Name,out var profileId)){var target=bindings.FirstOrDefault(b=>b.ProfileId==profileId&&b.Role==ComponentRole.Straight);if(target is null)continue;if(!target.Part.Ports.Any(p=>p.Nominal==port.Nominal&&p.Unit==port.Unit&&p.MatchingOd==port.MatchingOd&&p.EndCondition==port.EndCondition))diagnostics.Add(binding.ProfileId+": native port signature differs from mapped physical profile "+profileId);if(binding.Role==ComponentRole.Carrier&&config.Profiles.First(p=>p.Id==binding.ProfileId).Adapter!="tray-v1")continue;foreach(var semantic in new[]{"width","height"}){var fieldSemantic=binding.Aliases.ContainsKey(semantic+":"+port.Name)?semantic+":"+port.Name:semantic;if(!TryDimension(binding.Part,binding.Aliases,fieldSemantic,out var localDimension)||localDimension<=0||!TryDimension(target.Part,target.Aliases,semantic,out var mappedDimension)||mappedDimension<=0)diagnostics.Add(binding.ProfileId+": missing positive physical "+semantic+" at "+port.Name);else try{if(Math.Abs(ToMillimetres(localDimension,binding.Part.LinearUnit)-ToMillimetres(mappedDimension,target.Part.LinearUnit))>1e-6)diagnostics.Add(binding.ProfileId+": physical "+semantic+" at "+port.Name+" differs from mapped profile "+profileId);}catch(InvalidDataException ex){diagnostics.Add(ex.Message);}}}
    // Success is true only when there are no diagnostics, but the bindings are returned either
    // way.
    return new(diagnostics.Count==0,diagnostics.AsReadOnly(),bindings.AsReadOnly(),ConfigurationJson.Fingerprint(config));
  }
  /// <summary>
  /// Returns false when the alias is missing, the parameter is missing or the value is not finite.
  /// Use value only when the result is true.
  /// </summary>
  public static bool TryDimension(SpecPartDescriptor part, IReadOnlyDictionary<string,string> aliases, string semantic, out double value)
  {value=0;return aliases.TryGetValue(semantic,out var key)&&part.Parameters.TryGetValue(key,out value)&&double.IsFinite(value);}
  public static string FingerprintFiles(params string[] paths)
  {
    using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    // Paths are sorted case-insensitively, so the argument order does not change the hash. Each
    // file's name, without its directory, is hashed before its content, so renaming a file changes
    // the result but moving it does not.
    foreach(var path in paths.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase)){hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(path)));using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);var buffer=new byte[81920];int read;while((read=stream.Read(buffer))>0)hash.AppendData(buffer,0,read);}
    // The hash is returned as upper-case hexadecimal.
    return Convert.ToHexString(hash.GetHashAndReset());
  }
}
