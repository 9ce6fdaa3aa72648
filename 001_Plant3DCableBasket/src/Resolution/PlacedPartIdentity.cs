/*
 * Reports whether a placed part's spec, class and GUID exactly equal a configured descriptor; a
 * blank GUID never matches.
 */
namespace Plant3DCableBasket.Resolution;
public static class PlacedPartIdentity
{
    public static bool Matches(SpecPartDescriptor configured, string spec, string nativeClass, string guid) =>
        !string.IsNullOrWhiteSpace(configured.PartGuid) && !string.IsNullOrWhiteSpace(guid) && configured.SpecName == spec && configured.NativeClass == nativeClass && configured.PartGuid == guid;
}
