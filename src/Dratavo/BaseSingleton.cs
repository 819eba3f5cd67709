/*
 * Gives each T one shared instance, created on first access by double-checked locking, plus a
 * PropertyChanged event that subclasses raise through OnPropertyChanged.
 */
using System.ComponentModel;

namespace Dratavo
{
    /// <summary>
    /// One lazily created instance per T, safe to reach from any thread.
    /// </summary>
    public class BaseSingleton<T> : INotifyPropertyChanged where T : class, new()
    {
        private static readonly object _sync = new object();
        /// <summary>
        /// volatile makes a reader that skips the lock see the fully published instance.
        /// </summary>
        private static volatile T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_sync)
                    {
                        // Rechecks under the lock so two threads racing past the first check
                        // create only one T.
                        if (_instance == null) _instance = new T();
                    }
                }
                return _instance;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the handler first prevents a null call if the last subscriber leaves between
            // check and call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
