/*
 * Windows editions the detector tells apart; Other is the default.
 */
namespace Garranix.Classes
{
    public enum WindowsVersion
    {
        Other,
        Windows7,
        WindowsServer2008R2,
        WindowsServer2012,
    }
}
