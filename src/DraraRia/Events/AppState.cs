namespace DraraRia.Events
{
    // Represents the GUI state of the application
    public enum AppState
    {
        /// <summary>
        /// Initializing is 0, so a default AppState value means Initializing.
        /// </summary>
        Initializing,
        CheckPrerequisites,
        ScanForSensors,
        EnumerateChannels,
        NotConnected,
        Ready,
        Working,
        Saving,
        Idle,
        Exiting

    }
}
