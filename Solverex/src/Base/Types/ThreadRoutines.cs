using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;

namespace Solverex.Base.Types
{
    /// <summary>
    /// Provides fully-qualified thread utilities.
    /// </summary>
    public static class ThreadRoutines
    {
        /// <summary>
        /// Gets the currently executing managed thread.
        /// </summary>
        public static ManagedThread Current => new(Thread.CurrentThread);

        /// <summary>
        /// Gets the currently executing managed thread identifier.
        /// </summary>
        public static int CurrentManagedThreadId => Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Allows the current thread to yield execution.
        /// </summary>
        public static bool Yield()
        {
            return Thread.Yield();
        }

        /// <summary>
        /// Suspends the current thread for the specified number of milliseconds.
        /// </summary>
        public static void Sleep(int millisecondsTimeout)
        {
            // Timeout.Infinite is -1, so -1 sleeps forever and anything below it is rejected.
            if (millisecondsTimeout < Timeout.Infinite)
            {
                throw new ArgumentOutOfRangeException(nameof(millisecondsTimeout));
            }

            Thread.Sleep(millisecondsTimeout);
        }

        /// <summary>
        /// Suspends the current thread for the specified timeout.
        /// </summary>
        public static void Sleep(TimeSpan timeout)
        {
            var milliseconds = timeout.TotalMilliseconds;

            // TimeSpan is checked in milliseconds: -1 ms means infinite, and values above
            // int.MaxValue ms (about 24.8 days) are rejected.
            if (milliseconds < Timeout.Infinite ||
                milliseconds > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            Thread.Sleep(timeout);
        }

        /// <summary>
        /// Spins the current CPU core.
        /// </summary>
        public static void SpinWait(int iterations)
        {
            if (iterations < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(iterations));
            }

            // Zero iterations is accepted and returns at once.
            Thread.SpinWait(iterations);
        }

        /// <summary>
        /// Inserts a memory barrier.
        /// </summary>
        public static void MemoryBarrier()
        {
            Thread.MemoryBarrier();
        }

        /// <summary>
        /// Gets the current processor identifier.
        /// </summary>
        public static int GetCurrentProcessorId()
        {
            return Thread.GetCurrentProcessorId();
        }

        /// <summary>
        /// Creates a managed thread wrapper.
        /// </summary>
        public static ManagedThread Create(
            ThreadStart start,
            string? name = null,
            bool isBackground = true,
            ThreadPriority priority = ThreadPriority.Normal,
            int maxStackSize = 0)
        {
            ArgumentNullException.ThrowIfNull(start);

            // Zero means use the default stack size; only negatives are rejected.
            if (maxStackSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxStackSize));
            }

            // The two-argument constructor is used only when a size was given, so 0 keeps the
            // runtime default.
            var thread = maxStackSize == 0
                ? new Thread(start)
                : new Thread(start, maxStackSize);

            // Settings are applied before the wrapper is returned, so the thread is configured
            // before any Start call.
            ConfigureThread(thread, name, isBackground, priority);

            return new ManagedThread(thread);
        }

        /// <summary>
        /// Creates a managed thread wrapper using a parameterized thread start callback.
        /// </summary>
        public static ManagedThread Create(
            ParameterizedThreadStart start,
            string? name = null,
            bool isBackground = true,
            ThreadPriority priority = ThreadPriority.Normal,
            int maxStackSize = 0)
        {
            ArgumentNullException.ThrowIfNull(start);

            if (maxStackSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxStackSize));
            }

            var thread = maxStackSize == 0
                ? new Thread(start)
                : new Thread(start, maxStackSize);

            ConfigureThread(thread, name, isBackground, priority);

            return new ManagedThread(thread);
        }

        /// <summary>
        /// Starts a managed thread.
        /// </summary>
        public static void Start(ManagedThread thread)
        {
            ArgumentNullException.ThrowIfNull(thread);
            // Starting an already started thread throws from Thread.Start.
            thread.Inner.Start();
        }

        /// <summary>
        /// Starts a managed thread with parameter.
        /// </summary>
        public static void Start(ManagedThread thread, object? parameter)
        {
            ArgumentNullException.ThrowIfNull(thread);
            thread.Inner.Start(parameter);
        }

        /// <summary>
        /// Interrupts the specified thread.
        /// </summary>
        public static void Interrupt(ManagedThread thread)
        {
            ArgumentNullException.ThrowIfNull(thread);
            thread.Inner.Interrupt();
        }

        /// <summary>
        /// Joins the specified thread.
        /// </summary>
        public static void Join(ManagedThread thread)
        {
            ArgumentNullException.ThrowIfNull(thread);
            thread.Inner.Join();
        }

        /// <summary>
        /// Joins the specified thread with timeout.
        /// </summary>
        public static bool Join(ManagedThread thread, int millisecondsTimeout)
        {
            ArgumentNullException.ThrowIfNull(thread);

            // -1 waits without limit; values below it are rejected.
            if (millisecondsTimeout < Timeout.Infinite)
            {
                throw new ArgumentOutOfRangeException(nameof(millisecondsTimeout));
            }

            // Returns false if the thread is still running when the timeout elapses.
            return thread.Inner.Join(millisecondsTimeout);
        }

        /// <summary>
        /// Joins the specified thread with timeout.
        /// </summary>
        public static bool Join(ManagedThread thread, TimeSpan timeout)
        {
            ArgumentNullException.ThrowIfNull(thread);

            var milliseconds = timeout.TotalMilliseconds;

            if (milliseconds < Timeout.Infinite ||
                milliseconds > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            return thread.Inner.Join(timeout);
        }

        /// <summary>
        /// Sets the thread name only if the thread name has not already been assigned.
        /// </summary>
        public static bool TrySetName(ManagedThread thread, string name)
        {
            ArgumentNullException.ThrowIfNull(thread);

            // Blank or whitespace names are refused without touching the thread.
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            var inner = thread.Inner;

            // A thread name can be assigned only once, so this check avoids the exception a second
            // assignment would throw.
            if (!string.IsNullOrEmpty(inner.Name))
            {
                return false;
            }

            inner.Name = name;
            return true;
        }

        /// <summary>
        /// Sets whether the thread is a background thread.
        /// </summary>
        public static void SetBackground(ManagedThread thread, bool isBackground)
        {
            ArgumentNullException.ThrowIfNull(thread);
            thread.Inner.IsBackground = isBackground;
        }

        /// <summary>
        /// Sets thread priority.
        /// </summary>
        public static void SetPriority(ManagedThread thread, ThreadPriority priority)
        {
            ArgumentNullException.ThrowIfNull(thread);

            // Casting an integer to ThreadPriority can produce an undefined value, so it is
            // checked before assignment.
            if (!Enum.IsDefined(priority))
            {
                throw new ArgumentOutOfRangeException(nameof(priority));
            }

            thread.Inner.Priority = priority;
        }

        /// <summary>
        /// Sets the culture for the current thread.
        /// </summary>
        public static void SetCurrentCulture(CultureInfo culture)
        {
            ArgumentNullException.ThrowIfNull(culture);
            // Only affects the calling thread, not any ManagedThread.
            Thread.CurrentThread.CurrentCulture = culture;
        }

        /// <summary>
        /// Sets the UI culture for the current thread.
        /// </summary>
        public static void SetCurrentUICulture(CultureInfo culture)
        {
            ArgumentNullException.ThrowIfNull(culture);
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>
        /// Sets the apartment state of the specified thread.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static void SetApartmentState(
            ManagedThread thread,
            ApartmentState state)
        {
            ArgumentNullException.ThrowIfNull(thread);
            // Unknown is rejected so only STA or MTA are ever requested.
            ValidateApartmentState(state);
            thread.Inner.SetApartmentState(state);
        }

        /// <summary>
        /// Tries to set the apartment state of the specified thread.
        /// </summary>
        public static bool TrySetApartmentState(
            ManagedThread thread,
            ApartmentState state)
        {
            ArgumentNullException.ThrowIfNull(thread);
            ValidateApartmentState(state);
            // Returns false instead of throwing when the state can no longer be changed.
            return thread.Inner.TrySetApartmentState(state);
        }

        /// <summary>
        /// Gets the apartment state of the specified thread.
        /// </summary>
        public static ApartmentState GetApartmentState(ManagedThread thread)
        {
            ArgumentNullException.ThrowIfNull(thread);
            return thread.Inner.GetApartmentState();
        }

        /// <summary>
        /// Shared by both Create overloads so validation and defaults stay identical.
        /// </summary>
        private static void ConfigureThread(
            Thread thread,
            string? name,
            bool isBackground,
            ThreadPriority priority)
        {
            // Priority is validated before any property is set, so an invalid value leaves the
            // thread untouched.
            if (!Enum.IsDefined(priority))
            {
                throw new ArgumentOutOfRangeException(nameof(priority));
            }

            thread.IsBackground = isBackground;
            thread.Priority = priority;

            // A null or whitespace name leaves the thread unnamed, which keeps TrySetName able to
            // assign one later.
            if (!string.IsNullOrWhiteSpace(name))
            {
                thread.Name = name;
            }
        }

        private static void ValidateApartmentState(ApartmentState state)
        {
            if (state != ApartmentState.STA &&
                state != ApartmentState.MTA)
            {
                throw new ArgumentOutOfRangeException(nameof(state));
            }
        }

        /// <summary>
        /// Wraps a Thread so callers see read-only state while starting and configuring go through
        /// ThreadRoutines.
        /// </summary>
        public sealed class ManagedThread
        {
            /// <summary>
            /// Internal so wrappers only come from ThreadRoutines; Inner is never null when built
            /// by the shown code.
            /// </summary>
            internal ManagedThread(Thread inner)
            {
                Inner = inner;
            }

            internal Thread Inner { get; }

            public int ManagedThreadId => Inner.ManagedThreadId;

            public string? Name => Inner.Name;

            public bool IsAlive => Inner.IsAlive;

            public bool IsBackground => Inner.IsBackground;

            public bool IsThreadPoolThread => Inner.IsThreadPoolThread;

            public ThreadPriority Priority => Inner.Priority;

            public System.Threading.ThreadState State => Inner.ThreadState;

            public ApartmentState ApartmentState => Inner.GetApartmentState();

            /// <summary>
            /// Only the thread itself may read its culture, so another thread gets the culture a
            /// thread starts with, which stays right until the thread sets its own.
            /// </summary>
            public CultureInfo CurrentCulture => Inner == Thread.CurrentThread
                ? Inner.CurrentCulture
                : CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.InstalledUICulture;

            public CultureInfo CurrentUICulture => Inner == Thread.CurrentThread
                ? Inner.CurrentUICulture
                : CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.InstalledUICulture;

            public override string ToString()
            {
                // Example output: ManagedThread(Id=7, Name=<unnamed>, State=Unstarted).
                return $"{nameof(ManagedThread)}(Id={ManagedThreadId}, Name={Name ?? "<unnamed>"}, State={State})";
            }
        }
    }
}
