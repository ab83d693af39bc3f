using System;

namespace Pseudorandom.Common.PromptManagement
{
    /// <summary>
    /// Exception thrown when attempting to create more material prompts than available colors.
    /// This cannot happen in the current architecture, where the maximum number of prompts is equal to the number of colors available.
    /// But since this is tested against in the repository functionality, we need a dedicated exception for it, as future changes could potentially allow for more prompts than colors.
    /// </summary>
    public class MaterialPromptLimitExceededException : InvalidOperationException
    {
        /// <summary>
        /// Initializes a new instance of the MaterialPromptLimitExceededException class.
        /// </summary>
        public MaterialPromptLimitExceededException()
            : base($"Cannot create new material prompt, as all color indices are already in use.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the MaterialPromptLimitExceededException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public MaterialPromptLimitExceededException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the MaterialPromptLimitExceededException class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or null if no inner exception was specified.</param>
        public MaterialPromptLimitExceededException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
