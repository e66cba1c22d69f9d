using System;
using System.Globalization;

namespace EltaTia.Core.Determinism
{
    /// <summary>
    /// Hashes and draw states are 16-digit lowercase hex throughout replays, scenarios, fixtures and JSON.
    /// Never raw UInt64 in JSON: values above 2^53 do not survive JavaScript numbers.
    /// </summary>
    public static class HexFormat
    {
        public static string ToHex(ulong value) => value.ToString("x16", CultureInfo.InvariantCulture);

        public static ulong Parse(string text) =>
            ulong.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
}
