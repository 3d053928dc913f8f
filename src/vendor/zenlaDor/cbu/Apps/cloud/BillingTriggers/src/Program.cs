/*
 * Command-line entry point for the billing scan. Main parses options into static fields first,
 * then starts logging with a console level chosen from the debug and verbose flags. It takes the
 * application lock, loads the YAML configuration and calls BillingTriggers.RunScan with the parsed
 * date and mode. ParseOptions has to run before the rest of Main, because logging, configuration
 * and the scan all read the fields it sets. The finally block sets the release flag and waits on
 * the lock thread, whether the scan returns or throws.
 */
using System;
using System.Threading;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using log4net;
using log4net.Core;
using log4net.Util;
using CommandLine;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.BillingTriggers;
using Dorrevio.Net.Utility;

namespace Dorrevio.Service.BillingTriggers
{
    /// <summary>
    /// Options for the CommandLine parser. The three mode flags are meant to be used one at a time,
    /// and ParseOptions enforces this, not the parser.
    /// </summary>
    class Options
    {
        [Option('d', "date", Required = false, HelpText = "Billing date. "+
            "ISO 8601 format. Default today. YYYY-mm-dd.")]
        public string BillingDate { get; set; } = null;

        [Option('c', "conf", Required = false, HelpText = "Configuration file " +
            "path (default ~/.config/cbu/queuebilling.yaml).")]
        public string ConfigName { get; set; } = null;

        /// <summary>
        /// Defaults to false even though the help text calls it the default; when no mode flag is
        /// given, ParseOptions also picks Interactive.
        /// </summary>
        [Option('i', "interactive", Default = false, Required = false,
            HelpText = "Prompt before running. This is the default.")]
        public bool Interactive {get; set;} = false;

        [Option('n', "dryrun", Default = false, Required = false,
            HelpText = "Show the events that would be queued, but "+
            "do not queue them.")]
        public bool DryRun {get; set;} = false;

        [Option('f', "force", Default = false, Required = false,
            HelpText = "Don't prompt for confirmation")]
        public bool Force {get; set;} = false;

        [Option('v', "verbose", Default = false, Required = false,
            HelpText = "Verbose output "+
            " (print log messages >= INFO to stderr).")]
        public bool Verbose {get; set;} = false;

        /// <summary>
        /// Debug wins over verbose when both are set, because Main checks _mDebug first when
        /// choosing the console level.
        /// </summary>
        [Option('D', "debug", Default = false, Required = false,
            HelpText = "Debug output (print log messages >= DEBUG "+
            "to stderr).")]
        public bool Debug {get; set;} = false;
    }

    class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));
        private static string _mConfigName = null;
        private static Options _mOptions;
        /// <summary>
        /// Filled by DateTime.TryParse in ParseOptions; without --date it is today's UTC date at
        /// midnight.
        /// </summary>
        private static DateTime _mBillingDate;
        private static bool _mVerbose = false;
        private static bool _mDebug = false;
        private static RunMode _mMode = RunMode.Interactive;

        /// <summary>
        /// Lock thread returned by DorrevioUtil.ApplicationLock. It stays null if that call throws,
        /// and the null check in Main's finally block covers that case.
        /// </summary>
        public static Thread singleton;

        private static void ParseOptions(Options _opts)
        {
            _mOptions = _opts;
            // With no --date, the default is today in UTC formatted as yyyy-MM-dd. A supplied
            // string that TryParse rejects ends the process with exit code 1.
            string bdate = _opts.BillingDate ?? DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (! DateTime.TryParse(bdate, out _mBillingDate))
            {
                log.Fatal("Parsing billing date "+bdate);
                Environment.Exit(1);
            }

            _mConfigName = _opts.ConfigName;
            // An empty or absent --conf is allowed and is later replaced by the app config path in
            // Main; only a named file that does not exist is fatal.
            if (!String.IsNullOrEmpty(_mConfigName) && !File.Exists(_mConfigName))
            {
                log.Fatal("No such file exists "+_mConfigName);
                Environment.Exit(1);
            }

            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;

            // Counts how many of the three mode flags are true. For example, -n with -f gives 2
            // and exits with code 1, so the chain below sees at most one flag set.
            if (new bool[] {_opts.DryRun, _opts.Force, _opts.Interactive}.Count(o => o) > 1)
            {
                string moderr = "Conflicting options. Specify only one of --dryrun, "+
                    "--force, or --interactive. --interactive is the default.";
                Console.Error.WriteLine(moderr);
                Environment.Exit(1);
            }
            // Since at most one flag can be true here, the order only matters for the no-flag
            // case, which falls through to Interactive.
            if (_opts.DryRun)
            { _mMode = RunMode.DryRun; }
            else if (_opts.Interactive)
            { _mMode = RunMode.Interactive; }
            else if (_opts.Force)
            { _mMode = RunMode.Force; }
            else
            { _mMode = RunMode.Interactive; }

            
            if (_mDebug)
            {
                Console.WriteLine(
                    $"Date: {_mBillingDate} " +
                    $"Config Name: {_mConfigName} " +
                    $"Verbose: {_mVerbose} " +
                    $"Debug: {_mDebug} " +
                    $"Mode: {_mMode}"
                );
            }
        }
 
        private static void ParseError(IEnumerable<CommandLine.Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }

        private static void ParseArguments(string[] _args)
        {
            // On success ParseOptions receives the filled Options; otherwise ParseError passes the
            // parser's errors to DorrevioUtil.ParseError.
            Parser.Default.ParseArguments<Options>(_args)
                .WithParsed(ParseOptions)
                .WithNotParsed(ParseError);
        }

        static void Main(string[] _args)
        {
            // Command line processing
            // Initialize logging
            // Configure our Service 
            var appName = "queuebilling";
            ParseArguments(_args);

            DorrevioLog.InitLog(DorrevioUtil.GetLogConfig(appName));

            // Console threshold: Debug when -D is set, otherwise Info when -v is set, otherwise
            // Warn.
            DorrevioLog.InitConsole(_mDebug ? Level.Debug : (_mVerbose ? Level.Info : Level.Warn));
            try
            {                
                singleton = DorrevioUtil.ApplicationLock(appName);
                singleton.Start();

                // A --conf path wins; otherwise the path from DorrevioUtil.GetAppConfig for
                // "queuebilling" is loaded.
                YamlConfManager.LoadYamlConfiguration(_mConfigName ?? DorrevioUtil.GetAppConfig(appName));
                // Stores the environment from the YAML configuration as a log4net global property
                // named _Environment, available to log layouts.
                GlobalContext.Properties["_Environment"] = YamlConfManager.Get("appSetting:ApplicationEnv");
 
                // Setup objects
                BillingTriggers triggers =
                    new BillingTriggers(
                        new AuthenticationManager(),
                        new BillingTriggersManager()
                    );
                   
                triggers.RunScan(_mBillingDate, _mMode);
            }
            catch (Exception e)
            {
                // Any exception from the lock, configuration or scan is logged as fatal, including
                // its stack trace, and the process exits with code 1.
                log.Fatal($"Unhandled exception: {e}", e);
                Environment.Exit(1);
            }
            finally
            {
                // The release flag is set first, and Join then blocks until the lock thread ends.
                DorrevioUtil._mSingletonRelease = true;
                if (singleton != null)
                { singleton.Join(); }
            }
        }
    }
}
