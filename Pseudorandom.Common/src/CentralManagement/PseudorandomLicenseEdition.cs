namespace Pseudorandom.Common.CentralManagement
{
    /// <summary>
    /// License edition types
    /// </summary>
    public enum PseudorandomLicenseEdition
    {
        /// <summary>
        /// CONSUMER edition
        /// </summary>
        CONSUMER,

        /// <summary>
        /// ENTERPRISE edition
        /// </summary>
        ENTERPRISE
    }
}
