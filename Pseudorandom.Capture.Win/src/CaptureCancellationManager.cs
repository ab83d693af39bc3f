using System.Threading;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// Centralized management of Capture cancellation tokens
    /// Allows starting, cancelling, and querying capture operations
    /// </summary>
    public class CaptureCancellationManager
    {
        /// <summary>
        /// One lock guards both lazy creation of the singleton and every change to the current
        /// token source.
        /// </summary>
        private static readonly object _lock = new object();
        private static CaptureCancellationManager _instance;

        /// <summary>
        /// Null means no capture is running; a non-null value means one capture is running, whether
        /// or not it has been cancelled.
        /// </summary>
        private CancellationTokenSource _currentCancellationSource;

        /// <summary>
        /// Gets the singleton instance
        /// </summary>
        public static CaptureCancellationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Checked again under the lock, so two threads that both saw null on the
                        // first check still create only one instance.
                        if (_instance == null)
                        {
                            _instance = new CaptureCancellationManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private CaptureCancellationManager() { }

        /// <summary>
        /// Gets the current cancellation token source
        /// </summary>
        public CancellationTokenSource CurrentCancellationSource => _currentCancellationSource;

        /// <summary>
        /// Determines if there is an active capture operation
        /// </summary>
        public bool IsCapturing => _currentCancellationSource != null;

        /// <summary>
        /// Starts a new capture operation and returns the cancellation token
        /// </summary>
        public CancellationToken StartCapture()
        {
            // Starting again while a capture is running replaces its source without cancelling it,
            // so tokens handed out earlier can no longer be cancelled here.
            lock (_lock)
            {
                // Dispose any existing token source
                _currentCancellationSource?.Dispose();

                // Create a new cancellation token source
                _currentCancellationSource = new CancellationTokenSource();
                return _currentCancellationSource.Token;
            }
        }

        /// <summary>
        /// Cancels the current capture operation
        /// </summary>
        public void CancelCapture()
        {
            lock (_lock)
            {
                // A source that is already cancelled is skipped, so calling this again after
                // cancelling does nothing.
                if (_currentCancellationSource != null && !_currentCancellationSource.Token.IsCancellationRequested)
                {
                    _currentCancellationSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Ends the current capture operation and disposes resources
        /// </summary>
        public void EndCapture()
        {
            lock (_lock)
            {
                if (_currentCancellationSource != null)
                {
                    // Once the source is disposed, IsCapturing turns false and CancelCapture does
                    // nothing until the next StartCapture.
                    _currentCancellationSource.Dispose();
                    _currentCancellationSource = null;
                }
            }
        }
    }
}
