// Stand-in for the CAD host's API: UnitsConverter (the factor from one drawing unit to another).
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class UnitsConverter
    {
        /// <summary>How many target units make one source unit, e.g. inches to millimetres gives 25.4.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to) => Millimetres(from) / Millimetres(to);

        private static double Millimetres(UnitsValue unit) => unit switch
        {
            UnitsValue.Undefined => 1,
            UnitsValue.Inches => 25.4,
            UnitsValue.Feet => 304.8,
            UnitsValue.Miles => 1609344,
            UnitsValue.Millimeters => 1,
            UnitsValue.Centimeters => 10,
            UnitsValue.Meters => 1000,
            UnitsValue.Kilometers => 1000000,
            _ => throw new ArgumentOutOfRangeException(nameof(unit))
        };
    }
}
