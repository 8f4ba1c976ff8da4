using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[DebuggerNonUserCode]
internal sealed class ImageResources
{
    private static ResourceManager resourceManager;

    private static CultureInfo resourceCulture;

    internal static ResourceManager GetResourceManager()
    {
        if (resourceManager == null)
        {
            resourceManager = new ResourceManager(StringTable.czn(-1881673476), typeof(ImageResources).Assembly);
        }
        return resourceManager;
    }

    internal static CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    internal static void SetCulture(CultureInfo culture)
    {
        resourceCulture = culture;
    }

    internal static Bitmap ResourceBitmap30()
    {
        return GetObject("ResourceBitmap30") as Bitmap;
    }

    internal static Bitmap ResourceBitmap32()
    {
        return GetObject("ResourceBitmap32") as Bitmap;
    }

    internal static Bitmap ResourceBitmap35()
    {
        return GetObject("ResourceBitmap35") as Bitmap;
    }

    internal static Bitmap ResourceBitmap37()
    {
        return GetObject("ResourceBitmap37") as Bitmap;
    }

    internal static Icon ResourceIcon()
    {
        return GetObject("ResourceIcon") as Icon;
    }

    /// <summary>
    /// Null when the resource is not found, including when no resources are found under the
    /// manager's base name.
    /// </summary>
    private static object GetObject(string name)
    {
        try
        {
            return GetResourceManager().GetObject(name, resourceCulture);
        }
        catch (MissingManifestResourceException)
        {
            return null;
        }
    }
}
