/*
 * Tests run the built program as a separate dotnet process against a SQLite database in a fresh
 * temporary directory, and then check the rows it wrote. Each test instance gets its own
 * directory, config file and environment name. The constructor copies the shipped config into that
 * directory, builds the schema and seeds three agents, two of them configured. Run feeds stdin and
 * returns the exit code and stderr. Sql opens a new connection for each query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Dorrevio.Net.Managers.BillingTriggers;
using Dorrevio.Net.Utility;
using Xunit;

namespace Dorrevio.Service.BillingTriggers.Tests
{
    // One class, so that no two runs of the program overlap.
    public class BillingTriggersTests : IDisposable
    {
        /// <summary>
        /// Joins every BillingEvent row as "agent account trigger date", with ';' between rows; on
        /// an empty table group_concat yields NULL.
        /// </summary>
        private const string Events = "SELECT group_concat(AgentID || ' ' || CloudAccountId || ' ' || EventTrigger || ' ' || BillingDate, ';') FROM BillingEvent";
        /// <summary>
        /// A single count across both tables, so 0L shows that no event was queued and no mail was
        /// written; SQLite counts come back as long.
        /// </summary>
        private const string Written = "SELECT (SELECT count(*) FROM BillingEvent) + (SELECT count(*) FROM Notification)";
        /// <summary>
        /// Finds the program's build output by swapping /test/bin/ for /src/bin/ in the test's own
        /// output path.
        /// </summary>
        private static readonly string mProgramDir = AppContext.BaseDirectory.Replace("/test/bin/", "/src/bin/");
        private readonly string mDir = Directory.CreateTempSubdirectory("queuebilling").FullName;
        /// <summary>
        /// Unique per instance ("N" gives 32 hex digits, no dashes), so the shared log file can be
        /// searched for this run's lines.
        /// </summary>
        private readonly string mEnv = "test-" + Guid.NewGuid().ToString("N");
        private readonly string mConfig;

        public BillingTriggersTests()
        {
            // Passing "change-me" keeps the shipped password, giving change-me.yaml.
            mConfig = WriteConfig("change-me");
            Sql(File.ReadAllText(Path.Combine(mProgramDir, "schema.sql")));
            // Agent 3 has a NULL configuration, so the program leaves it out; this is why runs
            // expect 2 events over 2 agents.
            Sql("INSERT INTO MachineAgent VALUES (1, 11, 'east', 'conf'), (2, 12, 'west', 'conf'), (3, 13, 'west', NULL)");
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        private string WriteConfig(string password)
        {
            // The file is named after the password, so a second config in one test doesn't
            // overwrite the first; an empty password gives ".yaml".
            string path = Path.Combine(mDir, password + ".yaml");
            // Only "example" at a line end becomes the environment name, so text such as
            // example-dc is left alone; the database path becomes absolute inside the temp
            // directory.
            File.WriteAllText(path, File.ReadAllText(Path.Combine(mProgramDir, "queuebilling.yaml"))
                .Replace("example\n", mEnv + "\n").Replace("change-me", password)
                .Replace("billing.db", Path.Combine(mDir, "billing.db")));
            return path;
        }

        private object Sql(string sql)
        {
            // A new connection per query is closed on return, so no lock is held while the program
            // runs.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(mDir, "billing.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// All three streams are redirected so tests can answer prompts and read stderr.
        /// </summary>
        private static Process Start(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(mProgramDir, "queuebilling.dll") + " " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return Process.Start(info);
        }

        private static (int Code, string Err) Run(string args, string input = "")
        {
            using (Process program = Start(args))
            {
                program.StandardInput.Write(input);
                // Closing stdin means a prompt that reads past the given input sees end of input
                // instead of waiting.
                program.StandardInput.Close();
                // Stdout is drained in the background while stderr is read, so neither pipe can
                // fill and stall the child.
                Task<string> output = program.StandardOutput.ReadToEndAsync();
                string err = program.StandardError.ReadToEnd();
                program.WaitForExit();
                // Stdout is awaited only to finish draining; its text is discarded.
                output.Wait();
                return (program.ExitCode, err);
            }
        }

        [Fact]
        public void DryRunListsConfiguredAgentsAndQueuesNothing()
        {
            (int code, string err) = Run($"-c {mConfig} -n -v -d 2026-12-01");
            Assert.Equal(0, code);
            Assert.Contains("(1/2) (not) billing account 11 for agent 1 on 2026-12-01 (dry run)", err);
            Assert.Contains("(2/2) (not) billing account 12 for agent 2 on 2026-12-01 (dry run)", err);
            Assert.Contains("Totals: 2 events over 2 agents in 2 datacenters (east, west)", err);
            // -n lists and totals the agents but writes nothing.
            Assert.Equal(0L, Sql(Written));
        }

        [Fact]
        public void ForcedRunQueuesOneEventPerConfiguredAgentAndTheSummary()
        {
            Assert.Equal(0, Run($"-c {mConfig} -f -d 2026-12-01").Code);
            // One event per configured agent, in ID order, with the date from -d.
            Assert.Equal("1 11 LicenseEnableCron 2026-12-01;2 12 LicenseEnableCron 2026-12-01", Sql(Events));
            // The summary mail carries one line per datacenter.
            Assert.Equal("Email|ops@example.com|HTML|BillingTriggers Service Summary (example-dc)|" +
                "east: 1 of 1 events successfully queued for billing.<br />west: 1 of 1 events successfully queued for billing.<br />",
                Sql("SELECT group_concat(Channel || '|' || Recipients || '|' || ContentType || '|' || Subject || '|' || Body) FROM Notification"));
        }

        [Fact]
        public void InteractiveRunQueuesOnlyAfterYes()
        {
            (int code, string err) = Run($"-c {mConfig} -d 2026-12-01", "n\n");
            // Answering "n" exits 1; the -i run below queues only after "y".
            Assert.Equal(1, code);
            Assert.Contains("User didn't confirm; aborting", err);
            Assert.Equal(0L, Sql(Written));

            Assert.Equal(0, Run($"-c {mConfig} -i -d 2026-12-01", "y\n").Code);
            Assert.Equal("1 11 LicenseEnableCron 2026-12-01;2 12 LicenseEnableCron 2026-12-01", Sql(Events));
        }

        [Fact]
        public void SummaryAlertsWhenNothingOrTooLittleIsQueued()
        {
            // Loading the config in the test process points the manager at the same database
            // through AppSetting.
            YamlConfManager.LoadYamlConfiguration(mConfig);
            BillingTriggersManager manager = new BillingTriggersManager();
            // No datacenters gives the "Did Not Run" alert; east with 1 of 6 queued gives the
            // failures alert.
            manager.NotifyConfiguredAgentCount(new Dictionary<string, int>(), new Dictionary<string, int>());
            manager.NotifyConfiguredAgentCount(new Dictionary<string, int> { { "east", 6 } }, new Dictionary<string, int> { { "east", 1 } });
            Assert.Equal("ALERT: BillingTriggers Did Not Run (example-dc)|No events queued for billing.;" +
                "ALERT: Possible BillingTriggers Failures (example-dc)|east: 1 of 6 events successfully queued for billing.<br />",
                Sql("SELECT group_concat(Subject || '|' || Body, ';') FROM Notification"));
        }

        [Fact]
        public void OptionsAreCheckedBeforeAnyRun()
        {
            Assert.Equal(0, Run("--help").Code);
            (int code, string err) = Run($"-c {mConfig} -n -f");
            Assert.Equal(1, code);
            Assert.Contains("Conflicting options", err);
            // A missing config file and the impossible date 2026-13-45 each exit 1.
            Assert.Equal(1, Run($"-c {Path.Combine(mDir, "missing.yaml")} -n").Code);
            Assert.Equal(1, Run($"-c {mConfig} -f -d 2026-13-45").Code);
            Assert.Equal(0L, Sql(Written));
        }

        [Fact]
        public void RefusedSignInEndsTheRunBeforeAnyScan()
        {
            (int code, string err) = Run($"-c {WriteConfig("")} -f -v");
            Assert.Equal(1, code);
            Assert.Contains("Couldn't authenticate BillingTriggers user.", err);
            Assert.DoesNotContain("Scanning configured agents", err);
            Assert.Equal(0L, Sql(Written));
        }

        [Fact]
        public void LogLevelsReachStderrAndTheLogFileCarriesTheEnvironment()
        {
            // Without -v the totals are not printed; -D shows debug lines such as the mode.
            Assert.DoesNotContain("Totals", Run($"-c {mConfig} -n").Err);
            string debug = Run($"-c {mConfig} -n -D").Err;
            Assert.Contains("Executing in mode: DryRun", debug);
            // The log file sits beside the program and is shared by all runs, so the unique
            // environment name ties the match to this run.
            Assert.Contains($"[{mEnv}] INFO", File.ReadAllText(Path.Combine(mProgramDir, "queuebilling.log")));
        }

        [Fact]
        public void SecondRunExitsWhileOneWaitsAtItsPrompt()
        {
            // The first run stays at its prompt, holding the single-instance lock.
            using (Process first = Start($"-c {mConfig}"))
            {
                string prompt = "";
                while (!prompt.EndsWith("Queue billing events? [y/N] "))
                {
                    int c = first.StandardOutput.Read();
                    // -1 means the first run ended before prompting; failing here avoids looping
                    // forever.
                    Assert.NotEqual(-1, c);
                    prompt += (char)c;
                }
                (int code, string err) = Run($"-c {mConfig} -n");
                // The first run is answered before any assertion, so it never hangs if an
                // assertion fails.
                first.StandardInput.WriteLine("n");
                first.WaitForExit();
                Assert.Equal(1, code);
                Assert.Contains("queuebilling is already running", err);
            }
        }
    }
}
