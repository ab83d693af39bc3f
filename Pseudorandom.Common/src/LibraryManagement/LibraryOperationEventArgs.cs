/*
 * Tells event handlers the outcome of one library operation: which library, which operation,
 * whether it succeeded, and a message that is null unless one is given.
 */
using System;

namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Event args for library operations
    /// </summary>
    public class LibraryOperationEventArgs : EventArgs
    {
        public string LibraryId { get; }
        public LibraryOperation Operation { get; }
        public bool Success { get; }
        public string Message { get; }

        public LibraryOperationEventArgs(string libraryId, LibraryOperation operation, bool success, string message = null)
        {
            LibraryId = libraryId;
            Operation = operation;
            Success = success;
            Message = message;
        }
    }
}
