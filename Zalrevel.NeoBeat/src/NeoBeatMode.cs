/*
 * Operating modes with explicit values 0 and 1, and 2 for Unknown.
 */
namespace Zalrevel.NeoBeat
{
    public enum NeoBeatMode
    {
        Charging = 0,
        Clinical = 1,
        Unknown = 2
    }
}
