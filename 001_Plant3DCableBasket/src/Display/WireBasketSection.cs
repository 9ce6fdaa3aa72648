/*
 * Holds the wire dimensions of a basket section, rejects values that cannot fit a given width and
 * height, and renders all values as a culture-invariant signature.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Plant3DCableBasket.Display;

internal sealed record WireBasketSection(
    double WireDiameterMm,
    double BottomPitchMm,
    double SidePitchMm,
    double CrossPitchMm,
    double EndClearanceMm,
    double CornerRadiusMm,
    bool Detail)
{
    internal void Validate(double width, double height)
    {
        // Beyond the finiteness and sign checks, the corner radius must exceed half a wire and
        // every pitch must be at least two wire diameters. Width over bottom pitch and height over
        // side pitch may not exceed 100, so a width of 100 with a bottom pitch of 0.5 fails.
        if ((new[] { WireDiameterMm, BottomPitchMm, SidePitchMm, CrossPitchMm, EndClearanceMm, CornerRadiusMm }).Any(v => !double.IsFinite(v)) || Math.Min(Math.Min(WireDiameterMm, BottomPitchMm), Math.Min(SidePitchMm, CrossPitchMm)) <= 0.0 || EndClearanceMm < 0.0 || CornerRadiusMm <= WireDiameterMm / 2.0 || WireDiameterMm >= Math.Min(width, height) / 4.0 || 2.0 * CornerRadiusMm + WireDiameterMm >= width || CornerRadiusMm + WireDiameterMm >= height || Math.Min(BottomPitchMm, Math.Min(SidePitchMm, CrossPitchMm)) < 2.0 * WireDiameterMm || Math.Max(width / BottomPitchMm, height / SidePitchMm) > 100.0)
        {
            throw new ArgumentException("Wire basket diameter, pitches and corner radius do not form a valid native basket section.");
        }
    }
    /// <summary>
    /// The "R" format and the invariant culture make equal sections produce identical strings
    /// whatever the locale.
    /// </summary>
    internal string Signature => string.Join("|", (new[] { WireDiameterMm, BottomPitchMm, SidePitchMm, CrossPitchMm, EndClearanceMm, CornerRadiusMm }).Select(v => v.ToString("R", CultureInfo.InvariantCulture))) + (Detail ? "|full" : "|rails");
}
