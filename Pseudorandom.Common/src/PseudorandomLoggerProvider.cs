/*
 * Implements a Microsoft.Extensions.Logging provider whose loggers append records to one static
 * in-memory list shared by every logger instance. The provider passes its minimum level to each
 * logger it creates. Each logger drops calls below that level before it runs the formatter.
 * LogReporter reads the same list to export entries.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using Pseudorandom.Common;

namespace Pseudorandom.Common
{
    public class PseudorandomLoggerProvider : ILoggerProvider
    {
        private readonly LogLevel _minLevel;
        
        public PseudorandomLoggerProvider(LogLevel minLevel = LogLevel.Information)
        {
            _minLevel = minLevel;
        }

        public ILogger CreateLogger(string categoryName)
        {
            // A new logger object is created on each call, but all of them write to the same
            // static list.
            return new PseudorandomLogger(categoryName, _minLevel);
        }

        public void Dispose()
        {
        }
    }

    public class PseudorandomLogger : Microsoft.Extensions.Logging.ILogger
    {
        public readonly string _categoryName;
        public readonly LogLevel _minLevel;
        
        public PseudorandomLogger(string categoryName, LogLevel minLevel = LogLevel.Information)
        {
            _categoryName = categoryName;
            _minLevel = minLevel;
        }

        /// <summary>
        /// Scopes are not recorded; every BeginScope call returns the same no-op disposable.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

        /// <summary>
        /// Example: with the default Information minimum, Debug and Trace are rejected while
        /// Warning passes.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= _minLevel;
        
        /// <summary>
        /// Process-wide and unbounded: entries are never removed. Add calls lock the list, since
        /// List&lt;T&gt; is not synchronized.
        /// </summary>
        internal static readonly List<LogEntry> _logEntries = new List<LogEntry>();
        
        public virtual void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if(!IsEnabled(logLevel))
            {
                return;
            }

            // This null check comes after the level check, so a null formatter at a disabled level
            // returns without error.
            if (formatter == null)
            {
                throw new ArgumentNullException(nameof(formatter));
            }

            var message = formatter(state, exception);

            // A call with neither message text nor an exception leaves no entry.
            if (string.IsNullOrEmpty(message) && exception == null)
            {
                return;
            }

            // The exception is stored as its ToString text, including the stack trace, and the
            // timestamp is taken in UTC.
            var logEntry = new LogEntry
            {
                LogLevel = logLevel,
                Category = _categoryName,
                Message = message,
                Exception = exception != null ? exception.ToString() : null,
                Timestamp = DateTime.UtcNow
            };

            lock (_logEntries)
            {
                _logEntries.Add(logEntry);
            }
        }
        
        internal class LogEntry
        {
            public LogLevel LogLevel { get; set; }
            public string Category { get; set; }
            public string Message { get; set; }
            public string Exception { get; set; }
            public DateTime Timestamp { get; set; }
        }
        
        private class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new NullScope();
            public void Dispose() { }
        }
    }
}
