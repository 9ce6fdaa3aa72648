/*
 * A spec part's body type, shown with its alignment when one exists.
 */
namespace Plant3DSpecSearch.Context;

public sealed record SpecValveType(string BodyType, string Alignment)
{
    public override string ToString() =>
        Alignment.Length != 0 ? BodyType + " (" + Alignment + ")" : BodyType;
}
