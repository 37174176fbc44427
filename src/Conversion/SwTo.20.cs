namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwTo
    {
    }
}
