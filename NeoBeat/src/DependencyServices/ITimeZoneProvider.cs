/*
 * Contract returning the local time zone as an IANA name string.
 */
namespace NeoBeat.DependencyServices
{
    public interface ITimeZoneProvider
    {
        string GetLocalIanaTimezoneName();
    }
}
