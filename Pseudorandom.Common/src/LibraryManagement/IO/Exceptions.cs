/*
 * Four exception types for the library download flow, each passing a message and an optional inner
 * exception to Exception. GitHubAuthenticationException is thrown by the GitHub client on a 401 it
 * cannot recover from. GitHubRateLimitException carries the reset time and remaining request count
 * read from the rate-limit headers, so callers can tell the user when to retry. The two library
 * exceptions record which library was involved and which URL or path was involved.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Pseudorandom.Common.LibraryManagement.IO
{
    /// <summary>
    /// Exception thrown when GitHub authentication fails (401 Unauthorized).
    /// </summary>
    public class GitHubAuthenticationException : Exception
    {
        public GitHubAuthenticationException(string message) : base(message)
        {
        }

        public GitHubAuthenticationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Exception thrown when GitHub API rate limit is exceeded (403 Forbidden with rate limit headers).
    /// </summary>
    public class GitHubRateLimitException : Exception
    {
        public DateTime? ResetTime { get; }
        public int? RemainingRequests { get; }

        /// <summary>
        /// ResetTime and RemainingRequests stay null when the headers were missing or could not be
        /// parsed.
        /// </summary>
        public GitHubRateLimitException(string message, DateTime? resetTime = null, int? remainingRequests = null) : base(message)
        {
            ResetTime = resetTime;
            RemainingRequests = remainingRequests;
        }

        /// <summary>
        /// This overload takes no remaining count, so RemainingRequests is always null when it is
        /// used.
        /// </summary>
        public GitHubRateLimitException(string message, Exception innerException, DateTime? resetTime = null) : base(message, innerException)
        {
            ResetTime = resetTime;
        }
    }

    /// <summary>
    /// Exception thrown when library download fails for specific reasons.
    /// </summary>
    public class LibraryDownloadException : Exception
    {
        public string LibraryId { get; }
        public string DownloadUrl { get; }

        public LibraryDownloadException(string libraryId, string downloadUrl, string message) : base(message)
        {
            LibraryId = libraryId;
            DownloadUrl = downloadUrl;
        }

        public LibraryDownloadException(string libraryId, string downloadUrl, string message, Exception innerException) : base(message, innerException)
        {
            LibraryId = libraryId;
            DownloadUrl = downloadUrl;
        }
    }

    /// <summary>
    /// Exception thrown when library content validation fails.
    /// </summary>
    public class LibraryValidationException : Exception
    {
        public string LibraryId { get; }
        public string ValidationPath { get; }

        public LibraryValidationException(string libraryId, string validationPath, string message) : base(message)
        {
            LibraryId = libraryId;
            ValidationPath = validationPath;
        }

        public LibraryValidationException(string libraryId, string validationPath, string message, Exception innerException) : base(message, innerException)
        {
            LibraryId = libraryId;
            ValidationPath = validationPath;
        }
    }
}
