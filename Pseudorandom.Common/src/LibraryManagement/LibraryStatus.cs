namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Status of a library file
    /// </summary>
    public enum LibraryStatus
    {
        /// <summary>
        /// Library has results and is within freshness threshold
        /// </summary>
        Available,
        
        /// <summary>
        /// Library exists but has no results
        /// </summary>
        Empty,
        
        /// <summary>
        /// Library is older than configured threshold
        /// </summary>
        Stale,
        
        /// <summary>
        /// Library file not found
        /// </summary>
        NotFound
    }
}
