/*
 * Turns a project spec inventory into a sorted list of selectable tray or wire-basket choices, one
 * per valid straight part. Resolve optionally normalizes the inventory, validates each straight's
 * section, and builds a base profile for it. It then gathers the matching elbow and vertical bends
 * whose section and material agree with that straight, and labels the choice. The static helpers
 * share parameter reading, section checks and part-identity building.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Configuration;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;
namespace Plant3DCableBasket.Resolution; internal static class DirectTraySpecCatalog{
/// <summary>
/// Throws before any filtering when the spec name or fingerprint is blank. Straights must carry one
/// of the two straight scripts, a positive id, a GUID, millimetre units and a section that passes
/// ValidSection.
/// </summary>
internal static IReadOnlyList<DirectTraySpecChoice> Resolve(SpecInventory inventory,DirectSpecConfiguration? configuration=null){if(configuration is not null)inventory=configuration.Normalize(inventory);if(string.IsNullOrWhiteSpace(inventory.SpecName)||string.IsNullOrWhiteSpace(inventory.Fingerprint))throw new InvalidDataException("A named, fingerprinted project spec is required.");var choices=new List<DirectTraySpecChoice>();var straights=inventory.Parts.Where(p=>p.SpecName==inventory.SpecName&&p.NativeClass=="Coupling"&&p.Description is "RK_SIMPLE_CABLETRAY_STRAIGHT" or "RK_CABLE_BASKET_STRAIGHT"&&ValidIdentity(p)&&ValidSection(p)).ToArray();
// A straight always matches itself, so a count above one means another straight shares its GUID or
// id, and the whole resolve throws. Bends that fail a rule are skipped rather than rejected. For
// baskets, a worked case with w=200, horizontal bend, R=300 and depth 4 gives half=100 and
// cross=200, so a pitch of 50 scales to 33.3 and must stay at least 8. Non-basket radii are
// shifted outward by half the width or height, so R=100 on w=200 becomes 200.
foreach(var straight in straights){if(straights.Count(
p=>p.PartGuid==straight.PartGuid||p.PartId==straight.PartId)!=1)throw new InvalidDataException("Ambiguous exact straight identity in spec "+inventory.SpecName+". Refresh or correct the spec before routing.");var straightPart=Part(straight);bool basket=IsBasket(straight);double w=Number(straight,"W"),h=Number(straight,"H"),depth=Number(straight,basket?"D":"T");bool open=basket||Number(straight,"MODE")==1;var section=basket?new WireBasketSection(depth,Number(straight,"Q"),Number(straight,"S"),Number(straight,"P"),Number(straight,"E"),Number(straight,"BR"),Number(straight,"DETAIL")==1):null;var baseProfile=new TrayProfile(basket?FormattableString.Invariant($"Wire basket {w:G}×{h:G} mm D{depth:G}"):FormattableString.Invariant($"Simple Cabletray {(open?"Open":"Solid")} {w:G}×{h:G}×{depth:G} mm"),w,h,depth,open,section);baseProfile.Validate();var bends=new List<DirectTrayBendPart>();string elbowScript=basket?"RK_CABLE_BASKET_ELBOW90":"RK_SIMPLE_CABLETRAY_ELBOW";string verticalScript=basket?"RK_CABLE_BASKET_VERTICAL90":"RK_SIMPLE_CABLETRAY_VERTICAL";foreach(var bend in inventory.Parts.Where(p=>p.SpecName==inventory.SpecName&&p.NativeClass=="Elbow"&&(p.Description==elbowScript||p.Description==verticalScript)&&ValidIdentity(p)&&ValidSection(p)&&SameSection(straight,p))){if(!string.Equals(Value(bend,"Material"),straightPart.Material,StringComparison.Ordinal))continue;bool vertical=bend.Description==verticalScript;double angle=90;double centertoCrotch=0;if(!basket){if(!TryNumber(bend,"ANGLE",out angle)||angle is not 45 and not 90||!TryNumber(bend,"C",out centertoCrotch)||centertoCrotch<=0||centertoCrotch>10000)continue;}if(!TryNumber(bend,"R",out double radius))continue;double direction=0;if(vertical&&(!TryNumber(bend,"DIRECTION",out direction)||direction is not 0 and not 1))continue;if(basket){double half=(vertical?h:w)/2;if(radius<=half+depth||radius>1e6)continue;double cross=radius-half;double scaledPitch=section!.CrossPitchMm*cross/radius;if(scaledPitch<2*depth)continue;double span=Math.PI*cross/2-2*section.EndClearanceMm-depth;if(span>=0&&Math.Floor(span/scaledPitch)+1>300)continue;}else{if(radius<2)continue;radius+=(vertical?h:w)/2;if(radius>1e6)continue;}bends.Add(new DirectTrayBendPart(Part(bend),vertical,(int)direction,angle,radius,centertoCrotch));}
// The size text uses the current culture, while the profile name above uses the invariant culture.
// Blank material, article or description parts are dropped from the details.
var spec=new DirectTraySpec(inventory.SpecName,inventory.Fingerprint,straightPart,bends.ToArray());string size=w.ToString("G",CultureInfo.CurrentCulture)+" × "+h.ToString("G",CultureInfo.CurrentCulture)+(basket?" mm · Wire basket · D ":" × ")+depth.ToString("G",CultureInfo.CurrentCulture)+(basket?" mm":" mm"+(open?" · Open U":" · Solid"));string details=string.Join(" · ",new[]{straightPart.Material,straightPart.Article,straightPart.Description}.Where(s=>!string.IsNullOrWhiteSpace(s)));choices.Add(new DirectTraySpecChoice(baseProfile,spec,size+(details.Length==0?"":" · "+details)));}
// Only labels that collide get the straight's part id appended. Ordering is by width, then height,
// then ordinal label.
var duplicateLabels=choices.GroupBy(c=>c.Label,StringComparer.Ordinal).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet(StringComparer.Ordinal);return choices.Select(c=>duplicateLabels.Contains(c.Label)?c with{Label=c.Label+" · spec part "+c.Spec.Straight.PartId.ToString(CultureInfo.InvariantCulture)}:c).OrderBy(c=>c.Profile.WidthMm).ThenBy(c=>c.Profile.HeightMm).ThenBy(c=>c.Label,StringComparer.Ordinal).ToArray();}
static bool IsBasket(SpecPartDescriptor p)=>p.Description is "RK_CABLE_BASKET_STRAIGHT" or "RK_CABLE_BASKET_ELBOW90" or "RK_CABLE_BASKET_VERTICAL90";
/// <summary>
/// The unit comparison ignores case, so "MM" passes.
/// </summary>
static bool ValidIdentity(SpecPartDescriptor p)=>p.PartId>0&&!string.IsNullOrWhiteSpace(p.PartGuid)&&p.LinearUnit.Equals("mm",StringComparison.OrdinalIgnoreCase);
/// <summary>
/// Beyond positivity, the basket rules keep the wire depth under a quarter of the smaller side and
/// fit the bend radius inside the width and height. They also require every pitch to be at least
/// twice the depth and allow at most 100 pitches across either side.
/// </summary>
static bool ValidSection(SpecPartDescriptor p){if(!TryNumber(p,"W",out double w)||!TryNumber(p,"H",out double h))return false;if(IsBasket(p)){if(!TryNumber(p,"D",out double d)||!TryNumber(p,"Q",out double q)||!TryNumber(p,"S",out double s)||!TryNumber(p,"P",out double pitch)||!TryNumber(p,"E",out double clearance)||!TryNumber(p,"BR",out double radius)||!TryNumber(p,"DETAIL",out double detail)||detail is not 0 and not 1)return false;return Math.Min(w,h)>0&&Math.Min(d,Math.Min(q,Math.Min(s,Math.Min(pitch,radius))))>0&&clearance>=0&&d<Math.Min(w,h)/4&&radius>d/2&&2*radius+d<w&&radius+d<h&&Math.Min(q,Math.Min(s,pitch))>=2*d&&Math.Max(w/q,h/s)<=100;}if(!TryNumber(p,"T",out double t)||!TryNumber(p,"MODE",out double mode)||mode is not 0 and not 1)return false;return w>0&&h>0&&w<=1e6&&h<=1e6&&t>0&&2*t<w&&t<h;}
/// <summary>
/// Uses exact floating equality, so a bend whose parameters differ only by rounding is treated as
/// another section.
/// </summary>
static bool SameSection(SpecPartDescriptor first,SpecPartDescriptor last)=>(IsBasket(first)?new[]{"W","H","D","Q","S","P","E","BR","DETAIL"}:new[]{"W","H","T","MODE"}).All(n=>Number(first,n)==Number(last,n));
/// <summary>
/// NaN and infinite values count as missing.
/// </summary>
static bool TryNumber(SpecPartDescriptor p,string name,out double value)=>p.Parameters.TryGetValue(name,out value)&&double.IsFinite(value);
static double Number(SpecPartDescriptor p,string name)=>TryNumber(p,name,out double v)?v:throw new InvalidDataException("Missing spec dimension: "+name);
/// <summary>
/// Returns the first non-blank property among the names, in argument order, matching keys
/// case-insensitively. It returns "" when properties are null or none match.
/// </summary>
static string Value(SpecPartDescriptor p,params string[] names)=>p.Properties is null?"":names.Select(n=>p.Properties.FirstOrDefault(k=>k.Key.Equals(n,StringComparison.OrdinalIgnoreCase)).Value).FirstOrDefault(v=>!string.IsNullOrWhiteSpace(v))??"";
internal static string OriginalScript(SpecPartDescriptor p)=>string.IsNullOrEmpty(Value(p,"GARMEVIA_OriginalScript"))?p.Description:Value(p,"GARMEVIA_OriginalScript");
/// <summary>
/// The final argument stays null unless the original script property differs from the description.
/// </summary>
static DirectTrayPart Part(SpecPartDescriptor p)=>new(p.SpecName,p.PartGuid,p.PartId,OriginalScript(p),Value(p,"PartSizeLongDesc","LongDescription","PartFamilyLongDesc","ShortDescription"),Value(p,"Material"),Value(p,"ItemCode","ManufacturerPartNumber","CatalogNumber"),OriginalScript(p)==p.Description?null:p.Description);
}
