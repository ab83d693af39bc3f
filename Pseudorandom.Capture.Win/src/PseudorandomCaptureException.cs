using System;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// Raised when a capture step cannot produce its image.
    /// </summary>
    public class PseudorandomCaptureException : Exception
    {
        public PseudorandomCaptureException() { }
        public PseudorandomCaptureException(string message) : base(message) { }
        public PseudorandomCaptureException(string message, Exception inner) : base(message, inner) { }
    }
}
