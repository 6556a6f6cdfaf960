/*
 * Callback contract setting an indicator's running state together with a message.
 */
namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    public interface IndicatorStateCallback
    {
        void SetIndicatorState(bool running, string message);
    }
}
