namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Library operation types to clarify intent.
    /// </summary>
    public enum LibraryOperation
    {
        /// <summary>
        /// Add a new library (throws if exists)
        /// </summary>
        Add,

        /// <summary>
        /// Refresh existing library (creates if missing)
        /// </summary>
        Refresh,

        /// <summary>
        /// Remove library completely
        /// </summary>
        Remove,

        /// <summary>
        /// Switch current library (creates if missing)
        /// </summary>
        Switch
    }
}
