/*
 * Stores and reads tray display state as Xrecords in the extension dictionaries of drawing
 * objects, under three keys: one for the source entity, one for its companion, and one for a block
 * definition. Each record begins with the schema text and version, followed by a fixed number of
 * values: 23 for a source, 4 for a companion and 3 for a definition. The write helpers and the
 * strict readers must use the same index order. The Try readers turn missing or malformed data
 * into false, and other exceptions still propagate.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
namespace Plant3DCableBasket.Display;
internal static class TrayDisplayMetadata {
 /// <summary>
 /// Changing any key orphans data already written under the old key, because lookups go only by
 /// exact key.
 /// </summary>
 internal const string SourceKey="GARMEVIA_TRAY_DISPLAY_SOURCE_V1", CompanionKey="GARMEVIA_TRAY_DISPLAY_COMPANION_V1", DefinitionKey="GARMEVIA_TRAY_DISPLAY_DEFINITION_V1";
 const string Schema="GarmeVia.CableTray.Display"; const short Version=1;
 internal static bool HasSourceMetadata(Entity entity,Transaction tr)=>Has(entity,tr,SourceKey);
 internal static bool HasCompanionMetadata(Entity entity,Transaction tr)=>Has(entity,tr,CompanionKey);
 /// <summary>
 /// Only InvalidDataException is caught, so a transaction or open failure still throws to the
 /// caller.
 /// </summary>
 internal static bool TryReadSource(Entity entity,Transaction tr,out TrayDisplayRecord record){record=null;if(!HasSourceMetadata(entity,tr))return false;try{record=ReadSourceStrict(entity,tr);return true;}catch(InvalidDataException){return false;}}
 internal static bool TryReadCompanion(Entity entity,Transaction tr,out ObjectId source){source=ObjectId.Null;if(!HasCompanionMetadata(entity,tr))return false;try{source=ReadCompanionStrict(entity,tr).Source;return true;}catch(InvalidDataException){return false;}}
 /// <summary>
 /// Besides type checks, a record is rejected if any of these hold: the stored signature differs
 /// from the rebuilt profile's, the token is not a 32-digit hex GUID ("N" format), the opening
 /// length is off 1 by more than 1E-7, start and end are closer than 1E-7, the spec or part GUID is
 /// blank, or the companion lives in another database.
 /// </summary>
 internal static TrayDisplayRecord ReadSourceStrict(Entity entity,Transaction tr){var v=Read(entity,tr,SourceKey); RequireHeader(v,23); ObjectId companion=Id(v[2]);var profile=new TrayProfile(Text(v[3]),Real(v[4]),Real(v[5]),Real(v[6]),Boolean(v[7]));try{profile.Validate();}catch(ArgumentException ex){throw new InvalidDataException("Stored tray profile is invalid.",ex);}var opening=new Vector3d(Real(v[8]),Real(v[9]),Real(v[10]));bool visible=Boolean(v[11]);var start=new Point3d(Real(v[12]),Real(v[13]),Real(v[14]));var end=new Point3d(Real(v[15]),Real(v[16]),Real(v[17]));string token=Text(v[18]),spec=Text(v[20]),guid=Text(v[21]);int id=LongInteger(v[22]);Guid parsed;if(Text(v[19])!=profile.GeometrySignature||!Guid.TryParseExact(token,"N",out parsed)||opening.Length<1E-10||Math.Abs(opening.Length-1)>1E-7||start.DistanceTo(end)<1E-7||string.IsNullOrWhiteSpace(spec)||string.IsNullOrWhiteSpace(guid))throw new InvalidDataException("Stored tray display placement or ownership is invalid.");if(!companion.IsNull&&companion.Database!=entity.Database)throw new InvalidDataException("Tray companion reference belongs to another drawing.");return new TrayDisplayRecord(companion,profile,opening,visible,start,end,token,spec,guid,id);}
 internal static (ObjectId Source,string Token) ReadCompanionStrict(Entity entity,Transaction tr){var v=Read(entity,tr,CompanionKey);RequireHeader(v,4);ObjectId source=Id(v[2]);string token=Text(v[3]);Guid parsed;if(!Guid.TryParseExact(token,"N",out parsed)||(!source.IsNull&&source.Database!=entity.Database))throw new InvalidDataException("Tray source reference or ownership is invalid.");return(source,token);}
 /// <summary>
 /// The array position of each value is the index that ReadSourceStrict reads, for example the
 /// signature at 19 and the part id at 22, so reordering here breaks every existing read.
 /// </summary>
 internal static void WriteSource(Entity source,Transaction tr,TrayDisplayRecord record){record.Profile.Validate();Write(source,tr,SourceKey,new TypedValue[]{T(Schema),I(Version),P(record.CompanionId),T(record.Profile.ProfileId),R(record.Profile.WidthMm),R(record.Profile.HeightMm),R(record.Profile.ThicknessMm),I(record.Profile.Open),R(record.Opening.X),R(record.Opening.Y),R(record.Opening.Z),I(record.OriginalVisible),R(record.AppliedStart.X),R(record.AppliedStart.Y),R(record.AppliedStart.Z),R(record.AppliedEnd.X),R(record.AppliedEnd.Y),R(record.AppliedEnd.Z),T(record.PairToken),T(record.Profile.GeometrySignature),T(record.SourceSpecName),T(record.SourcePartGuid),new TypedValue(90,record.SourcePartId)});}
 internal static void WriteCompanion(Entity companion,Transaction tr,ObjectId source,string token)=>Write(companion,tr,CompanionKey,new TypedValue[]{T(Schema),I(Version),P(source),T(token)});
 internal static void RemoveSource(Entity source,Transaction tr)=>Remove(source,tr,SourceKey);
 internal static void WriteDefinition(BlockTableRecord definition,Transaction tr,string signature)=>Write(definition,tr,DefinitionKey,new TypedValue[]{T(Schema),I(Version),T(signature)});
 internal static void RequireDefinition(BlockTableRecord definition,Transaction tr,string signature){var v=Read(definition,tr,DefinitionKey);RequireHeader(v,3);if(Text(v[2])!=signature)throw new InvalidDataException("A tray block name is already owned by a different definition.");}
 /// <summary>
 /// Passing owner.IsErased as the open-erased flag lets an erased owner's dictionary still be
 /// opened and inspected.
 /// </summary>
 static bool Has(DBObject owner,Transaction tr,string key)=>!owner.ExtensionDictionary.IsNull&&((DBDictionary)tr.GetObject(owner.ExtensionDictionary,OpenMode.ForRead,owner.IsErased)).Contains(key);
 /// <summary>
 /// The buffer is disposed after AsArray copies its values, and a null Data is reported as empty
 /// metadata.
 /// </summary>
 static TypedValue[] Read(DBObject owner,Transaction tr,string key){if(!Has(owner,tr,key))throw new InvalidDataException("Tray display metadata is missing: "+key+".");var d=(DBDictionary)tr.GetObject(owner.ExtensionDictionary,OpenMode.ForRead,owner.IsErased);var x=tr.GetObject(d.GetAt(key),OpenMode.ForRead,owner.IsErased)as Xrecord??throw new InvalidDataException("Tray display metadata has an unexpected object type.");using(var b=x.Data) return b?.AsArray()??throw new InvalidDataException("Tray display metadata is empty.");}
 /// <summary>
 /// An existing Xrecord under the key is overwritten in place, but any other object type under that
 /// key makes the write throw. XlateReferences is set so the 330 references are remapped when
 /// objects are cloned between databases.
 /// </summary>
 static void Write(DBObject owner,Transaction tr,string key,TypedValue[] values){if(!owner.IsWriteEnabled)owner.UpgradeOpen();if(owner.ExtensionDictionary.IsNull)owner.CreateExtensionDictionary();var d=(DBDictionary)tr.GetObject(owner.ExtensionDictionary,OpenMode.ForRead);Xrecord x;if(d.Contains(key)){x=tr.GetObject(d.GetAt(key),OpenMode.ForWrite)as Xrecord??throw new InvalidDataException("Refusing to overwrite foreign tray display metadata.");}else{d.UpgradeOpen();x=new Xrecord{XlateReferences=true};d.SetAt(key,x);tr.AddNewlyCreatedDBObject(x,true);}x.XlateReferences=true;using(var b=new ResultBuffer(values))x.Data=b;}
 /// <summary>
 /// The Xrecord is unlinked from the dictionary before it is erased, and the extension dictionary
 /// stays even when it becomes empty.
 /// </summary>
 static void Remove(DBObject owner,Transaction tr,string key){if(!Has(owner,tr,key))return;var d=(DBDictionary)tr.GetObject(owner.ExtensionDictionary,OpenMode.ForWrite);var x=tr.GetObject(d.GetAt(key),OpenMode.ForWrite);d.Remove(key);x.Erase();}
 /// <summary>
 /// The length is checked before indexing, so a short array fails here rather than with an index
 /// exception.
 /// </summary>
 static void RequireHeader(TypedValue[] v,int count){if(v.Length!=count||Text(v[0])!=Schema||Integer(v[1])!=Version)throw new InvalidDataException("Unsupported or corrupt tray display metadata.");}
 static string Text(TypedValue v)=>v.TypeCode==1&&v.Value is string s?s:throw new InvalidDataException("Expected tray metadata text.");
 /// <summary>
 /// NaN and infinities are rejected even when the group code is 40.
 /// </summary>
 static double Real(TypedValue v)=>v.TypeCode==40&&v.Value is double d&&double.IsFinite(d)?d:throw new InvalidDataException("Expected a finite tray metadata dimension.");
 static short Integer(TypedValue v)=>v.TypeCode==70&&v.Value is short s?s:throw new InvalidDataException("Expected tray metadata integer.");
 /// <summary>
 /// Group code 90 carries a 32-bit integer, unlike the 16-bit shorts under code 70.
 /// </summary>
 static int LongInteger(TypedValue v)=>v.TypeCode==90&&v.Value is int i?i:throw new InvalidDataException("Expected tray metadata source identity integer.");
 /// <summary>
 /// Only 0 and 1 are accepted, so a stored 2 throws instead of being read as true.
 /// </summary>
 static bool Boolean(TypedValue v)=>Integer(v) switch{0=>false,1=>true,_=>throw new InvalidDataException("Invalid tray metadata flag.")};
 /// <summary>
 /// Code 330 is a soft-pointer ObjectId, which is why the message calls it a translated reference.
 /// </summary>
 static ObjectId Id(TypedValue v)=>v.TypeCode==330&&v.Value is ObjectId id?id:throw new InvalidDataException("Expected a translated tray object reference.");
 /// <summary>
 /// Booleans are written as shorts 0 or 1 under code 70, which is what Boolean reads back.
 /// </summary>
 static TypedValue T(string v)=>new TypedValue(1,v);static TypedValue R(double v)=>new TypedValue(40,v);static TypedValue I(short v)=>new TypedValue(70,v);static TypedValue I(bool v)=>I((short)(v?1:0));static TypedValue P(ObjectId v)=>new TypedValue(330,v);
}
/// <summary>
/// Positional record with value equality that pairs a validated tray profile with the resolved
/// carrier part descriptor.
/// </summary>
internal sealed record TrayDisplayBinding(TrayProfile Profile,Plant3DCableBasket.Resolution.SpecPartDescriptor Carrier);
