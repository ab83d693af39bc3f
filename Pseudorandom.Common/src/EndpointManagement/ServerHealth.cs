/*
 * Holds a server connection's state as a status plus a display message, with IsHealthy true only
 * for ONLINE. The public constructor gives the starting INITIALIZING state, and the internal
 * factories create the others; each factory except Offline supplies a fixed message.
 */
namespace Pseudorandom.Common.EndpointManagement
{
    public class ServerHealth
    {
        public enum HealthStatus { INITIALIZING, PENDING, LOADING, OFFLINE, ONLINE }

        public HealthStatus Status { get; private set; }
        public string Message { get; private set; }
        public bool IsHealthy => Status == HealthStatus.ONLINE;

        #region Lifecycle
        public ServerHealth()
        {
            Status = HealthStatus.INITIALIZING;
            Message = "Connection initializing.";
        }

        /// <summary>
        /// Setters are private and nothing here changes them after construction, so changing state
        /// means replacing the instance with a new factory result.
        /// </summary>
        private ServerHealth(HealthStatus status, string msg) { Status = status; Message = msg; }
        internal static ServerHealth Offline(string msg) => new ServerHealth(HealthStatus.OFFLINE, msg);
        internal static ServerHealth Pending() => new ServerHealth(HealthStatus.PENDING, "No server selected.");
        internal static ServerHealth Loading() => new ServerHealth(HealthStatus.LOADING, "Checking server connection.");
        internal static ServerHealth Online() => new ServerHealth(HealthStatus.ONLINE, "Server connection is healthy.");
        #endregion
    }
}
