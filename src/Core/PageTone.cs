/*
 * Defines the three reading tones and recolours a rendered BGRA page buffer through 256-entry
 * lookup tables built once when the type initialises. Night passes every colour channel through an
 * inversion table, while Sepia scales each channel by its own factor. Alpha bytes are never
 * changed. Parse maps free-text names onto a tone.
 */
using System;

namespace PdfCentral.Core;

/// <summary>How the page is tinted for reading: ordinary, warmed, or inverted for low light.</summary>
public enum PageTone
{
    Normal,
    /// <summary>Warmer paper: less blue without the full inversion.</summary>
    Sepia,
    /// <summary>Dark paper, light ink: for reading in the dark.</summary>
    Night
}

/// <summary>Per-pixel recolouring of a rendered page for the reading tones.</summary>
public static class PageToneFilter
{
    /// <summary>
    /// Maps each byte b to 255 - b, e.g. 0 to 255 and 200 to 55.
    /// </summary>
    private static readonly byte[] Invert = Build(b => 255 - b);

    // Sepia keeps red, dims green a little and blue more; black stays black.
    private static readonly byte[] SepiaBlue = Scale(0.82), SepiaGreen = Scale(0.937), SepiaRed = Scale(1.0);

    /// <summary>Applies <paramref name="tone"/> to a BGRA pixel buffer in place.
    /// Night inverts each colour channel; Sepia scales the channels down towards a warm tint.</summary>
    public static void Apply(byte[] bgra, PageTone tone)
    {
        if (bgra == null || tone == PageTone.Normal) return;
        byte[] blueTable, greenTable, redTable;
        if (tone == PageTone.Night)
        {
            blueTable = greenTable = redTable = Invert;
        }
        else
        {
            blueTable = SepiaBlue; greenTable = SepiaGreen; redTable = SepiaRed;
        }
        // Steps one 4-byte pixel at a time and leaves every fourth (alpha) byte alone; the i + 2
        // test stops before a trailing partial pixel.
        for (int i = 0; i + 2 < bgra.Length; i += 4)
        {
            bgra[i] = blueTable[bgra[i]];
            bgra[i + 1] = greenTable[bgra[i + 1]];
            bgra[i + 2] = redTable[bgra[i + 2]];
        }
    }

    /// <summary>
    /// For the blue factor 0.82, an input of 200 gives round(164.0) = 164; the clamp only matters
    /// for factors above 1.
    /// </summary>
    private static byte[] Scale(double factor) => Build(b => Math.Clamp((int)Math.Round(b * factor), 0, 255));

    private static byte[] Build(Func<int, int> f)
    {
        var t = new byte[256];
        for (int i = 0; i < 256; i++) t[i] = (byte)f(i);
        return t;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; null, empty or unknown names fall back to
    /// Normal.
    /// </summary>
    public static PageTone Parse(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "night" or "dark" or "invert" => PageTone.Night,
        "sepia" or "warm" => PageTone.Sepia,
        _ => PageTone.Normal
    };
}
