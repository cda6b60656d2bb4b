namespace OnvifProfileSUnitDriver
{
    /// <summary>
    /// The driver's settings, read from OnvifProfileSUnitDriverConfiguration.xml. A plain instance
    /// (the fallback when the file is missing) changes nothing in the process.
    /// </summary>
    public class OnvifProfileSUnitDriverConfiguration
    {
        /// <summary>
        /// Connections per camera; only raises the process-wide limit.
        /// </summary>
        public uint WCFConnectionLimit { get; set; }

        /// <summary>
        /// Idle time of a pooled connection in milliseconds; only shortens the process value.
        /// </summary>
        public int WCFMaxServicePointIdleTime { get; set; } = 100000;

        /// <summary>
        /// Time-out of one request in seconds; 0 keeps the client's own.
        /// </summary>
        public int WCFSendTimeout { get; set; }
    }
}
