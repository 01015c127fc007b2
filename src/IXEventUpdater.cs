using Infragistics.Win.UltraWinGrid;

namespace XEventsProfiler
{
    /// <summary>
    /// The session commands of the main window, carried out against one server version.
    /// </summary>
    interface IXEventUpdater
    {
        bool AutoScroll { get; set; }
        void Initialize(SessionInfo si, UltraGrid gridEvents);
        void StartSession();
        void PauseSession();
        void ResumeSession();
        void StopSession();
        void ClearGrid();
        SessionInfo GetSessionInfo();
        bool IsPausePossible();
        bool IsStopPossible();
        bool IsResumePossible();
        bool IsNewPossible();
        bool IsEventStopped();
        void Cleanup();
    }
}
