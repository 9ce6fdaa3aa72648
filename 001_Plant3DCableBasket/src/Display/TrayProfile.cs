/*
 * Describes cable tray display cross-sections as immutable records: a tray profile with outer
 * dimensions and shape flags, which can carry a wire basket or a cable ladder section. Validate
 * checks the dimensions and that the flags and attached sections fit together, and it hands the
 * tray's dimensions to each section's own Validate. GeometrySignature validates first, then builds
 * one culture-invariant text key from every field, including the nested section's signature.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DCableBasket.Display;

internal sealed record TrayProfile(string ProfileId, double WidthMm, double HeightMm, double ThicknessMm, bool Open, WireBasketSection? Basket = null, bool Closed=false, CableLadderSection? Ladder=null)
{
  /// <summary>
  /// A closed hollow box also has Open set, so Open alone does not mean the top is open; only an
  /// open profile that is not closed counts.
  /// </summary>
  internal bool OpenTop => Open&&!Closed;
  internal void Validate()
  {
    if(string.IsNullOrWhiteSpace(ProfileId)||ProfileId.Length>256) throw new ArgumentException("A nonempty tray profile identifier of at most 256 characters is required.");
    if(!double.IsFinite(WidthMm)||!double.IsFinite(HeightMm)||!double.IsFinite(ThicknessMm)||WidthMm<=0||HeightMm<=0||ThicknessMm<=0) throw new ArgumentException("Tray display dimensions must be finite and positive.");
    // Width must exceed two thicknesses because there are two side walls; height must exceed one,
    // for the bottom sheet. For example, width 100 with thickness 2 passes, since 100 > 4.
    if(Open&&(WidthMm<=2*ThicknessMm||HeightMm<=ThicknessMm)) throw new ArgumentException("Open tray thickness must leave a positive opening between the walls and above the bottom.");
    // Closed is treated as a variant of open, so Open must also be set; the height needs two
    // thicknesses for the top and bottom sheets.
    if(Closed&&(!Open||Basket is not null||WidthMm<=2*ThicknessMm||HeightMm<=2*ThicknessMm)) throw new ArgumentException("A closed hollow tray needs four sheet walls and a positive internal cavity.");
    if(Basket is not null)Basket.Validate(WidthMm,HeightMm);
    if(Ladder is not null)Ladder.Validate(WidthMm,HeightMm,ThicknessMm);
    if(Ladder is not null&&(!Open||Closed||Basket is not null)) throw new ArgumentException("A cable ladder needs its own open rail/rung section.");
    // The 1e-9 tolerance means the tray thickness must equal the basket's wire diameter.
    if(Basket is not null&&(!Open||Math.Abs(ThicknessMm-Basket.WireDiameterMm)>1e-9)) throw new ArgumentException("A wire basket requires an open section and its actual round wire diameter.");
  }
  internal string GeometrySignature
  {get
  {
    Validate();
    // The length prefix keeps the key unambiguous even if ProfileId contains '|'. Round-trip "R"
    // formatting keeps distinct doubles from producing the same text.
    return "GarmeVia.CableTray.Display/1|"+ProfileId.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+ProfileId+"|"+WidthMm.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"|"+HeightMm.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"|"+ThicknessMm.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+(Open?"|open":"|solid")+(Closed?"|closed-box":"")+(Basket is null?"":"|basket|"+Basket.Signature)+(Ladder is null?"":"|ladder|"+Ladder.Signature);
  }}
}
internal sealed record CableLadderSection(double RailWidthMm,double RailHeightMm,double RungWidthMm,double RungTopWidthMm,double RungHeightMm,double RungDropMm,double PitchMm,double EndClearanceMm,double RungThicknessMm,double LowerTubeDiameterMm,double BracePitchMm,double BraceWidthMm,bool Solid=false)
{
  /// <summary>
  /// SOLID is optional and defaults to 0; any other missing key throws, naming that key.
  /// </summary>
  internal static CableLadderSection FromParameters(IReadOnlyDictionary<string,double> p){double N(string key){if(!p.TryGetValue(key,out var value))throw new InvalidDataException("Cable ladder requires dimension "+key);return value;};var solid=p.TryGetValue("SOLID",out var s)?s:0;if(solid!=0&&solid!=1)throw new InvalidDataException("Ladder SOLID must be 0 or 1.");return new(N("RAIL_W"),N("RAIL_H"),N("RW"),N("RTW"),N("RH"),N("DROP"),N("P"),N("E"),N("RT"),N("LOWER_D"),N("BP"),N("BW"),solid==1);}
  internal void Validate(double width,double height,double thickness)
  {
    // A lower tube diameter of 0 means there is no tube, so the rails must span the full height.
    // Otherwise the rail plus the tube must stay below the height: for height 100 and rail 60, a
    // tube of 30 passes because 90 < 100.
    if(new[]{RailWidthMm,RailHeightMm,RungWidthMm,RungTopWidthMm,RungHeightMm,RungDropMm,PitchMm,EndClearanceMm,RungThicknessMm,LowerTubeDiameterMm,BracePitchMm,BraceWidthMm}.Any(v=>!double.IsFinite(v)||v<0||v>1_000_000)||RailWidthMm<=2*thickness||RailHeightMm<=2*thickness||RailHeightMm>height||width<=2*Math.Max(RailWidthMm,LowerTubeDiameterMm)||RungWidthMm<=2*RungThicknessMm||RungTopWidthMm<=2*RungThicknessMm||RungTopWidthMm>RungWidthMm||RungHeightMm<=RungThicknessMm||RungDropMm+RungHeightMm>RailHeightMm||PitchMm<RungWidthMm||RungThicknessMm<=0||RungDropMm<0||(LowerTubeDiameterMm==0?height!=RailHeightMm:LowerTubeDiameterMm<=2*thickness||RailHeightMm+LowerTubeDiameterMm>=height||BracePitchMm<=0||BraceWidthMm<=0))throw new ArgumentException("Cable ladder rail, rung or reinforcement dimensions are invalid.");
  }
  /// <summary>
  /// Serializes every property with default options, so any field change alters the ladder's part
  /// of the tray signature.
  /// </summary>
  internal string Signature=>JsonSerializer.Serialize(this);
}
