// Stand-in for the Unity engine: only the UnityEngine members that src/CameraNetDll.cs calls.
// There is no engine and no JVM here; Java calls are written to the log instead of being made.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer,
        Android,
    }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
    }

    public class AndroidJavaObject: IDisposable
    {
        private readonly string _className;

        internal AndroidJavaObject(string className)
        {
            _className = className;
        }
        public T Call<T>(string methodName, params object[] args)
        {
            return Invoke<T>(methodName);
        }
        /// <summary>
        /// Logs the class and method; an object result is an object of the same class.
        /// </summary>
        protected T Invoke<T>(string methodName)
        {
            Debug.Log(_className + "." + methodName);
            return typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject(_className) : default(T);
        }
        public void Dispose()
        {
        }
    }

    public class AndroidJavaClass: AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
        public T CallStatic<T>(string methodName, params object[] args)
        {
            return Invoke<T>(methodName);
        }
    }
}
