/*
 * Each method passes its arguments in an object array to the Invoke method of the engine from
 * EmbeddedAssets.GetEngine, together with a newly opened asset stream and an empty string, then
 * casts the returned object. TryGetExpiry reads its out values back from array slots 1 and 2 in a
 * finally block.
 */
using System;
using System.IO;

public static class ScriptBridge
{
    private static string LoadText()
    {
        return (string)EmbeddedAssets.GetEngine().Invoke(EmbeddedAssets.OpenAsset(), "", null);
    }

    public static bool TryGetExpiry(string value, out DateTime expiresAt, out string error)
    {
        object[] args = new object[3];
        args[0] = value;
        // Slot 1 starts as a default DateTime and slot 2 as null, so the casts in finally still
        // succeed if Invoke leaves them unchanged.
        args[1] = default(DateTime);
        args[2] = null;
        var engine = EmbeddedAssets.GetEngine();
        Stream asset = EmbeddedAssets.OpenAsset();
        try
        {
            return (bool)engine.Invoke(asset, "", args);
        }
        finally
        {
            expiresAt = (DateTime)args[1];
            error = (string)args[2];
        }
    }

    private static long ParseLong(string value)
    {
        object[] args = new object[1];
        args[0] = value;
        return (long)EmbeddedAssets.GetEngine().Invoke(EmbeddedAssets.OpenAsset(), "", args);
    }

    private static string FormatBytes(byte[] data)
    {
        object[] args = new object[1];
        args[0] = data;
        return (string)EmbeddedAssets.GetEngine().Invoke(EmbeddedAssets.OpenAsset(), "", args);
    }

    private static bool CheckPair(string first, string second)
    {
        object[] args = new object[2];
        args[0] = first;
        args[1] = second;
        return (bool)EmbeddedAssets.GetEngine().Invoke(EmbeddedAssets.OpenAsset(), "", args);
    }
}
