using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioLog
    {
        ///<summary>
        /// Configures log4net from the XML file at path.
        ///</summary>
        public static void InitLog(string path)
        {
            XmlConfigurator.Configure(LogManager.GetRepository(typeof(DorrevioLog).Assembly), new FileInfo(path));
        }

        ///<summary>
        /// Prints log messages from level up to stderr.
        ///</summary>
        public static void InitConsole(Level level)
        {
            // Logs go to stderr, so stdout carries only prompts such as the confirm question.
            ConsoleAppender console = new ConsoleAppender
            {
                Target = ConsoleAppender.ConsoleError,
                Threshold = level,
                Layout = new PatternLayout("%-5level %logger - %message%newline")
            };
            // The appender must be activated before it is added, or its settings don't take
            // effect.
            console.ActivateOptions();
            ((Hierarchy)LogManager.GetRepository(typeof(DorrevioLog).Assembly)).Root.AddAppender(console);
        }
    }

    ///<summary>
    /// Logs entry to and exit from the method that creates it, at DEBUG.
    ///</summary>
    public class ScopeLog : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private readonly string mScope;

        public ScopeLog()
        {
            // Frame 1 is the caller, so the ScopeLog must be created in the method it names, for
            // example "BillingManager.RaiseLicenseBillingEvent".
            MethodBase method = new StackFrame(1).GetMethod();
            mScope = method.DeclaringType.Name + "." + method.Name;
            log.Debug("Entering " + mScope);
        }

        public void Dispose()
        {
            // Inside a using block, this also runs when the scope throws.
            log.Debug("Leaving " + mScope);
        }
    }
}
