using System;
using System.IO;

/// <summary>
/// The hidden string table's stream decoding belongs to the published build and is not written
/// here, so StringResources stops at it.
/// </summary>
internal static class x
{
    public static Stream fv(Stream stream)
    {
        throw new NotSupportedException("The hidden string table is not available.");
    }
}
