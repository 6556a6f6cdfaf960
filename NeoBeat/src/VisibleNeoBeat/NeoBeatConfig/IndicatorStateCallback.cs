namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    /// <summary>
    /// Drives the config page's busy indicator and its status message together.
    /// </summary>
    public interface IndicatorStateCallback
    {
        void SetInficatorState(bool running, string message);
    }
}
