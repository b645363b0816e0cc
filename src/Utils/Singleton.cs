using System;

namespace SystemMonitoring.Utils
{
    /// <summary>
    /// Instance is created once, on first use, through T's private constructor.
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }
}
