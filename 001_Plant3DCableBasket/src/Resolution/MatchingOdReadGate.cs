using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Plant3DCableBasket.Resolution; public static class MatchingOdReadGate{public const string PropertyName="MatchingPipeOd"; public static double Read(IEnumerable<string> propertyNames,Func<string,object?> read){var exact=propertyNames.Where(n=>string.Equals(n,PropertyName,StringComparison.OrdinalIgnoreCase)).ToArray();if(exact.Length!=1||exact[0]!=PropertyName)throw new InvalidDataException("Native port schema must expose exactly one exact MatchingPipeOd property; missing/duplicate/case-ambiguous schema rejected before native read.");object? raw=read(PropertyName);double value=raw switch{double v=>v,float v=>v,decimal v=>(double)v,byte v=>v,short v=>v,int v=>v,long v=>v,_=>double.NaN};if(!double.IsFinite(value)||value<=0)throw new InvalidDataException("Native MatchingPipeOd must be a finite positive numeric value.");return value;}}
