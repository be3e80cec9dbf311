using System;

/// <summary>
/// The hidden constant table belongs to the published build and is not written here, so its
/// callers stop at it.
/// </summary>
internal static class ConstantData
{
    public static int GetInt(int id)
    {
        throw new NotSupportedException("The hidden constant table is not available.");
    }
}
