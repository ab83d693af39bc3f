namespace Pseudorandom.Common.CentralManagement
{
    // StartupResult enum for clear startup outcomes
    public enum StartupResult
    {
        /// <summary>
        /// Only NotStarted, InProgress, LicenseRequired, Success and Failed are set by
        /// StartupOrchestrator.
        /// </summary>
        NotStarted,
        InProgress,
        LicenseRequired,
        LicenseExpired,
        LicenseInvalid,
        Success,
        Failed
    }

    /// <summary>
    /// Numeric values decide activation and shutdown order; Complete is 99 so it sorts after any
    /// phase inserted between.
    /// </summary>
    public enum StartupPhase
    {
        /// <summary>
        /// License validation and core eligibility checks
        /// </summary>
        Foundation = 0,

        /// <summary>
        /// Core service initialization
        /// </summary>
        CoreServices = 1,

        /// <summary>
        /// Service activation and event wiring
        /// </summary>
        Coordination = 2,

        ///<summary>
        ///startup complete; final phase
        ///</summary>
        Complete = 99
    }
}
