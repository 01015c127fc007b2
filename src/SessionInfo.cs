namespace XEventsProfiler
{
    /// <summary>
    /// What a trace session needs: where to connect, which template it came from and its events.
    /// </summary>
    class SessionInfo
    {
        public const string WINDOWS_AUTHENTICATION = "Windows Authentication";
        public const string SQL_AUTHENTICATION = "SQL Server Authentication";

        public string Name { get; set; }
        public string Template { get; set; }
        public XML.event_sessions eventSessions { get; set; }
        public string ConnectionString { get; set; }
    }
}
