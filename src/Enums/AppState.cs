/*
 * Nine states with fixed integer values zero through eight for numeric conversion.
 */
namespace Enums
{
    public enum AppState
    {
        to_download=0,
        building=1,
        downloading=2,
        downloaded=3,
        installed=4,
        to_update=5,
        expired=6,
        incompatible=7,
        external=8
    }
}
