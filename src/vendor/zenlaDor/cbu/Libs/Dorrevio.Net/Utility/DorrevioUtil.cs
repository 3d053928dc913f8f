using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CommandLine;
using log4net;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioUtil
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioUtil));
        private const int mTries = 3;
        private const int mPauseMilliseconds = 500;

        ///<summary>
        /// Set to true to release the lock taken by the ApplicationLock thread.
        ///</summary>
        public static volatile bool _mSingletonRelease = false;

        ///<summary>
        /// Calls func until it succeeds, a few times at most, pausing between
        /// tries. The last try's exception is rethrown.
        ///</summary>
        public static T Retry<T>(Func<T> func)
        {
            using (ScopeLog Scope = new ScopeLog())
            {
                // There are three attempts with two 500 ms pauses, so at most 1 s of waiting. func
                // may run three times and must be safe to repeat.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        return func();
                    }
                    catch (Exception e)
                    {
                        log.Warn($"Try {attempt} of {mTries} failed: {e.Message}");
                        if (attempt == mTries)
                        { throw; }
                        Thread.Sleep(mPauseMilliseconds);
                    }
                }
            }
        }

        ///<summary>
        /// Calls action until it doesn't throw, as Retry does.
        ///</summary>
        public static void RetryOnException(Action action)
        {
            // The true only satisfies Retry's type and is discarded.
            Retry(() => { action(); return true; });
        }

        ///<summary>
        /// Asks question on the console; true only when the answer is yes.
        ///</summary>
        public static bool confirm(string question)
        {
            Console.Write(question + " [y/N] ");
            // Closed input gives null, which counts as no. Answers are trimmed and
            // case-insensitive, so " YES " counts as yes.
            string answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes";
        }

        ///<summary>
        /// Exits after the parser has printed its errors or help: 0 for help
        /// or version, else 1.
        ///</summary>
        public static void ParseError(IEnumerable<Error> errs)
        {
            // This ends the process and never returns.
            Environment.Exit(errs.IsHelp() || errs.IsVersion() ? 0 : 1);
        }

        ///<summary>
        /// The default configuration file: ~/.config/cbu/APPNAME.yaml.
        ///</summary>
        public static string GetAppConfig(string appName)
        {
            // For example, "queuebilling" gives ~/.config/cbu/queuebilling.yaml.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".config", "cbu", appName + ".yaml");
        }

        ///<summary>
        /// The log4net configuration shipped beside the program.
        ///</summary>
        public static string GetLogConfig(string appName)
        {
            return Path.Combine(AppContext.BaseDirectory, appName + ".log4net.config");
        }

        ///<summary>
        /// An unstarted thread that takes the machine-wide lock named after
        /// appName and holds it until _mSingletonRelease is set. When another
        /// process holds the lock, it says so and exits 1.
        ///</summary>
        public static Thread ApplicationLock(string appName)
        {
            return new Thread(() =>
            {
                // The Global\ prefix shares the name across Windows sessions. A mutex must be
                // released by the thread that owns it, which is why one thread takes it, holds it
                // and frees it.
                using (Mutex appLock = new Mutex(false, @"Global\" + appName))
                {
                    bool owned;
                    try
                    { owned = appLock.WaitOne(0); }
                    catch (AbandonedMutexException)
                    { owned = true; }

                    if (!owned)
                    {
                        log.Fatal($"{appName} is already running; only one may run at a time.");
                        // Exiting from this thread ends the whole process with code 1.
                        Environment.Exit(1);
                    }
                    while (!_mSingletonRelease)
                    { Thread.Sleep(100); }
                    appLock.ReleaseMutex();
                }
            });
        }
    }

    public class DorrevioException : Exception
    {
        public DorrevioException(string message) : base(message)
        {
        }
    }
}
