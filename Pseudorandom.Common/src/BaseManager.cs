/*
 * Supplies base classes that raise PropertyChanged for a given property name;
 * BaseManagerSingleton<T> adds one shared instance per derived type. Static fields in a generic
 * class are separate for each closed type, so every T gets its own lock and its own instance. A
 * subclass must call Initialize before anything reads Instance, which throws until then.
 * IsInitialized lets callers check first without catching that exception.
 */
using System;
using System.ComponentModel;
using Pseudorandom.Common;

namespace Pseudorandom.Common
{
    public class BaseManager : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Invoke is skipped when no handler is attached, so raising a change with no
            // subscribers does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class BaseManagerSingleton<T> : INotifyPropertyChanged
        where T : BaseManagerSingleton<T>
    {
        private static readonly object _lock = new object(); // Lock object for thread safety
        private static T _instance;
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Protected so instances come only from subclasses, which pass one to Initialize.
        /// </summary>
        protected BaseManagerSingleton() { }

        public static T Instance
        {
            get
            {
                lock (_lock) // Thread-safe access
                {
                    if (_instance == null)
                    {
                        throw new InvalidOperationException(
                            $"{typeof(T).Name} is not initialized. Call Initialize first."
                        );
                    }
                    return _instance;
                }
            }
        }

        public static bool IsInitialized
        {
            get
            {
                lock (_lock) // Thread-safe access
                {
                    return _instance != null;
                }
            }
        }

        protected static void Initialize(T instance)
        {
            lock (_lock) // Thread-safe initialization
            {
                // A later call with another instance is ignored without error, so the first
                // instance registered stays in place.
                if (_instance == null) // Only initialize once
                {
                    _instance = instance;
                }
            }
        }

        /// <summary>
        /// An empty virtual hook that leaves the stored instance in place.
        /// </summary>
        public virtual void Shutdown()
        {
        }
    }

    public class BaseManaged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
