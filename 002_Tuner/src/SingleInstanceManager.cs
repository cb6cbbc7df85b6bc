using System;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace Tuner
{
    /// <summary>
    /// Lets one process per GUID run. The first holds a named mutex and listens on a named pipe;
    /// a later process finds the mutex taken, knocks on the pipe and is refused, and the first
    /// raises OtherInstanceStarted.
    /// </summary>
    static class SingleInstanceManager
    {
        /// <summary>
        /// Raised on a pipe thread. StartupEventArgs has no public constructor, so e is null.
        /// </summary>
        public static event EventHandler<StartupEventArgs> OtherInstanceStarted;

        /// <summary>
        /// Raised on the pipe thread just before OtherInstanceStarted. It names no WPF type, so
        /// code that cannot load WPF (the tests on Linux) can watch the same notification.
        /// </summary>
        internal static event Action OtherInstanceSignalled;

        /// <summary>
        /// Held for the life of the process, so the name stays taken.
        /// </summary>
        private static Mutex _mutex;

        public static bool VerifySingleInstance(Guid id)
        {
            string name = "Tuner-" + id.ToString("N");
            Mutex mutex = new Mutex(true, name, out bool createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                try
                {
                    using (NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.Out))
                    {
                        client.Connect(3000);
                    }
                }
                catch (Exception)
                {
                    // Told or not, this process does not start.
                }
                return false;
            }
            _mutex = mutex;
            Thread listener = new Thread(() => Listen(name)) { IsBackground = true, Name = "SingleInstance" };
            listener.Start();
            return true;
        }

        private static void Listen(string name)
        {
            while (true)
            {
                using (NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.In))
                {
                    server.WaitForConnection();
                }
                OtherInstanceSignalled?.Invoke();
                try
                {
                    RaiseOtherInstanceStarted();
                }
                catch (Exception ex)
                {
                    Log.Instance.Error("OtherInstanceStarted", ex);
                }
            }
        }

        /// <summary>
        /// Kept apart from Listen, so a handler's failure, or WPF missing, leaves the listener running.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RaiseOtherInstanceStarted()
        {
            OtherInstanceStarted?.Invoke(null, null);
        }
    }
}
