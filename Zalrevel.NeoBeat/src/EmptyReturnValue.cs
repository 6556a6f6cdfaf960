/*
 * A type with no members, so its instances carry no data.
 */
namespace Zalrevel.NeoBeat
{
    public class EmptyReturnValue
    {
    }
}
