namespace VeldeRex
{
    /// <summary>Platform-specific lifecycle control for the Codex Desktop app.</summary>
    public interface IDesktopLifecycle
    {
        bool IsRunning();
        /// <summary>
        /// Asks the app to quit; exit on return isn't guaranteed.
        /// </summary>
        void RequestQuit();
        void Launch();

        /// <summary>Open a new chat thread.</summary>
        void OpenNewChat();
    }
}
