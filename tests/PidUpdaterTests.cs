/*
 * Runs the updater exactly as a user would, in a separate process, against Update.ini and PID
 * files that each test writes into its own temp folder. AddUpdate builds the input, and Run starts
 * dotnet with PidUpdater.dll, waits for it to finish and records its process id. Value, Log, Text
 * and AppLogAfter then read back what the program left behind: values written into Update.ini, the
 * per-update log, files made by the commands, and the shared application log. The application log
 * is never truncated, so a test records its length before a run and reads only the text appended
 * after that.
 */
using System;
using System.Diagnostics;
using System.IO;
using GalleniaUtilsNET;
using Xunit;

// The runs share the application log beside the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PidUpdaterLib.Tests
{
    /// <summary>
    /// Each test runs the program as a user does, PidUpdater.dll in a child process, on an
    /// Update.ini and PID files of its own in a temp folder.
    /// </summary>
    public class PidUpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a fresh folder
        /// named by a new GUID.
        /// </summary>
        private string dir = Path.Combine(Path.GetTempPath(), "PidUpdaterTests", Guid.NewGuid().ToString("N"));
        private string updateIni;
        /// <summary>
        /// Run launches PidUpdater.dll from AppContext.BaseDirectory, so the program's own log is
        /// the Logs folder beside the test binaries; it keeps growing across runs.
        /// </summary>
        private string appLog = Path.Combine(AppContext.BaseDirectory, "Logs", "PidUpdater.exe.log");
        /// <summary>
        /// Set by Run so that StoresOwnAndNamedProcessIds can compare it with the id the program
        /// wrote for itself.
        /// </summary>
        private int lastProcessId;

        public PidUpdaterTests()
        {
            Directory.CreateDirectory(dir);
            updateIni = Path.Combine(dir, "Update.ini");
        }

        public void Dispose()
        {
            // The recursive delete also removes logs and any files the tested commands created in
            // the folder.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Adds the update's section to Update.ini and writes its PID file, one step a body.
        /// </summary>
        private void AddUpdate(string section, string installed, params string[] steps)
        {
            // Appending keeps the sections in call order, and the tests rely on that order for
            // which update is tried first. Every section says DOWNLOADED, so only Installed
            // varies; for section PatchA in folder /tmp/x the paths are /tmp/x/PatchA.pid and
            // /tmp/x/PatchA.log.
            File.AppendAllText(updateIni, string.Format("[{0}]\nDownloaded=DOWNLOADED\nInstalled={1}\nPidFile={2}/{0}.pid\nLogFile={2}/{0}.log\n\n", section, installed, dir));
            string pid = "[Summary]\nName=" + section + "\n";
            // steps[0] becomes [Step1]; a body may hold several key=value lines joined by \n. With
            // no steps, only [Summary] is written.
            for (int i = 0; i < steps.Length; i++)
            {
                pid += string.Format("\n[Step{0}]\n{1}\n", i + 1, steps[i]);
            }
            File.WriteAllText(Path.Combine(dir, section + ".pid"), pid);
        }

        private int Run(params string[] args)
        {
            // ArgumentList passes each argument as one unit, so a path containing spaces is not
            // split.
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PidUpdater.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (Process p = Process.Start(info))
            {
                lastProcessId = p.Id;
                // There is no time limit here, so a run that hangs also hangs the test.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private string Value(string section, string key)
        {
            // A new reader on every call rereads the file, so it sees what the child process
            // wrote; a missing key comes back as "".
            return new IniUtils(updateIni).ReadValue(section, key);
        }

        private string Log(string section)
        {
            return File.ReadAllText(Path.Combine(dir, section + ".log"));
        }

        private long AppLogLength()
        {
            // Returning 0 when the log doesn't exist yet makes AppLogAfter return the whole file.
            return File.Exists(appLog) ? new FileInfo(appLog).Length : 0;
        }

        private string AppLogAfter(long length)
        {
            return File.ReadAllText(appLog).Substring((int)length);
        }

        private string Text(string file)
        {
            // Trim drops the newline that echo adds, so the file text "ran\n" compares equal to
            // "ran".
            return File.ReadAllText(Path.Combine(dir, file)).Trim();
        }

        [Fact]
        public void InstallsFirstDownloadedUpdateWithPidFile()
        {
            // Old is already installed, Gone loses its PID file, and PatchA is the first update
            // that qualifies. PatchB is identical to PatchA but must stay NONE, so a single run
            // installs only one update.
            AddUpdate("Old", "INSTALLED", "Command=exit");
            AddUpdate("Gone", "NONE");
            File.Delete(Path.Combine(dir, "Gone.pid"));
            AddUpdate("PatchA", "NONE", "Command=set A b");
            AddUpdate("PatchB", "NONE", "Command=set A b");
            long length = AppLogLength();

            Assert.Equal((int)UpdateResult.Success, Run(updateIni));

            Assert.Equal("INSTALLED", Value("PatchA", "Installed"));
            Assert.NotEqual("", Value("PatchA", "InstalledDate"));
            Assert.Equal("NONE", Value("PatchB", "Installed"));
            string app = AppLogAfter(length);
            Assert.Contains("Update Old skipped.", app);
            Assert.Contains("Skipping Update Gone", app);
            Assert.Contains("Update PatchA ready to be installed.", app);
            // The per-update log must record the Update.ini path that was passed as the argument.
            Assert.Contains("  arg: " + updateIni, Log("PatchA"));
        }

        [Fact]
        public void NoArgumentOrNothingToInstallExitsOne()
        {
            long length = AppLogLength();
            Assert.Equal((int)UpdateResult.SuccessButWithNoUpdates, Run());
            Assert.Contains("Update.ini file not specified", AppLogAfter(length));

            AddUpdate("Done", "INSTALLED", "Command=exit");
            length = AppLogLength();
            Assert.Equal((int)UpdateResult.SuccessButWithNoUpdates, Run(updateIni));
            Assert.Contains("Nothing to update. Exiting.", AppLogAfter(length));
        }

        [Fact]
        public void ReadsStepPropertiesUpToFirstStepWithoutCommand()
        {
            // Step1 exits with 5, which is its SuccessExitCode, and it also tries the Yes and 1
            // spellings. Step2 has no Command, so the list ends there, and Step3, which would fail
            // with 9 against 0, must not appear in the log.
            AddUpdate("Props", "NONE",
                "Command=/bin/sh -c \"exit 5\"\nSuccessExitCode=5\nWait=Yes\nStopOnError=1\nTimeout=5",
                "Description=no command ends the list",
                "Command=/bin/sh -c \"exit 9\"\nSuccessExitCode=0");

            Assert.Equal((int)UpdateResult.Success, Run(updateIni));
            Assert.Contains("Successfully loaded Step1", Log("Props"));
            Assert.DoesNotContain("Step3", Log("Props"));
        }

        /// <summary>
        /// Three different ways a PID file cannot be read: Step1 has no Command, Timeout is not a
        /// number, and Wait is not a boolean.
        /// </summary>
        [Theory]
        [InlineData("Description=no Step1 command")]
        [InlineData("Command=exit\nTimeout=abc")]
        [InlineData("Command=exit\nWait=maybe")]
        public void UnreadablePidFileIsAnInstallationError(string step)
        {
            AddUpdate("Bad", "NONE", step);

            Assert.Equal((int)UpdateResult.Error, Run(updateIni));
            Assert.Equal("INSTALLATIONERROR", Value("Bad", "Installed"));
            Assert.Contains("Failed to parse the PID file.", Log("Bad"));
        }

        [Fact]
        public void RunsProgramWithArgumentsInWorkingDirectory()
        {
            // The second step runs a program by its bare path with an argument, which covers more
            // than the shell case.
            AddUpdate("Prog", "NONE", "Command=/bin/sh -c \"echo ran > ran.txt\"\nWorkingDirectory=" + dir,
                "Command=/bin/mkdir bin\nSuccessExitCode=0\nWorkingDirectory=" + dir);

            Assert.Equal((int)UpdateResult.Success, Run(updateIni));
            Assert.Equal("ran", Text("ran.txt"));
            Assert.True(Directory.Exists(Path.Combine(dir, "bin")));
        }

        [Fact]
        public void FailedProgramStopsUnlessStopOnErrorIsFalse()
        {
            // Step1 fails but continues because StopOnError is false. Step2 has no StopOnError
            // key, so its timeout ends the run, and Step3 never writes ran.txt.
            AddUpdate("Fail", "NONE",
                "Command=/bin/sh -c \"exit 3\"\nSuccessExitCode=0\nStopOnError=false",
                "Command=sleep 5\nTimeout=1",
                "Command=/bin/sh -c \"echo ran > ran.txt\"\nWorkingDirectory=" + dir);

            Assert.Equal((int)UpdateResult.Error, Run(updateIni));
            string log = Log("Fail");
            Assert.Contains("exited with code 3 while 0 was expected", log);
            Assert.Contains("Continuing execution of PID file (StopOnError is false)", log);
            Assert.Contains("Program has run longer than allowed (Timeout)", log);
            Assert.False(File.Exists(Path.Combine(dir, "ran.txt")));
            Assert.Equal("INSTALLATIONERROR", Value("Fail", "Installed"));
        }

        [Fact]
        public void ReplacesVariablesInCommandsAndWorkingDirectories()
        {
            // The child process inherits this environment variable, which the %PIDUPDATER_TEST%
            // pattern then reads.
            Environment.SetEnvironmentVariable("PIDUPDATER_TEST", "from-env");
            // The names defined by set are replaced in later commands, and everything after the
            // name forms the value, so GREETING becomes "hello world". $PDIFILEFOLDER$ is the PID
            // file's folder, and the other two are the program's folder.
            AddUpdate("Vars", "NONE",
                "Command=set GREETING hello world",
                "Command=set UNIT s",
                "Command=/bin/sh -c \"echo GREETING UNIT %PIDUPDATER_TEST% $PDIFILEFOLDER$ $PDIUPDATERFOLDER$ $VAMCLIENTFOLDER$ > vars.txt\"\nWorkingDirectory=$PDIFILEFOLDER$");

            Assert.Equal((int)UpdateResult.Success, Run(updateIni));
            // BaseDirectory ends with a separator, while the expected folder has none.
            string bin = AppContext.BaseDirectory.TrimEnd('/');
            Assert.Equal("hello world s from-env " + dir + " " + bin + " " + bin, Text("vars.txt"));
        }

        [Fact]
        public void UpdatesAndDeletesIniValuesAndSections()
        {
            File.WriteAllText(Path.Combine(dir, "app.ini"), "[Other]\nGone=1\nKeep=2\n[Drop]\nX=1\n");
            // This covers quoted and unquoted arguments and a section written as OTHER. The words
            // after the key join into the value "Hello there". deleteini with a key removes only
            // that key, and without a key it removes the whole section.
            AddUpdate("Ini", "NONE",
                "Command=updateini \"$PDIFILEFOLDER$/app.ini\" \"My Section\" Key Hello there",
                "Command=updateini $PDIFILEFOLDER$/app.ini OTHER keep Kept",
                "Command=updateini $PDIFILEFOLDER$/app.ini Other Name app",
                "Command=deleteini \"$PDIFILEFOLDER$/app.ini\" \"Other\" Gone",
                "Command=deleteini $PDIFILEFOLDER$/app.ini Drop");

            Assert.Equal((int)UpdateResult.Success, Run(updateIni));
            IniUtils ini = new IniUtils(Path.Combine(dir, "app.ini"));
            Assert.Equal("Hello there", ini.ReadValue("My Section", "Key"));
            Assert.Equal("Kept", ini.ReadValue("Other", "Keep"));
            Assert.Equal("app", ini.ReadValue("Other", "Name"));
            Assert.Equal("", ini.ReadValue("Other", "Gone"));
            Assert.DoesNotContain("Drop", Text("app.ini"));
        }

        [Fact]
        public void StoresOwnAndNamedProcessIds()
        {
            string target = Path.Combine(dir, "pidtarget");
            // Copying sleep gives the peer a distinct process name, so looking it up by pidtarget
            // can match only this process.
            File.Copy("/bin/sleep", target);
            using (Process peer = Process.Start(target, "30"))
            {
                AddUpdate("Pids", "NONE",
                    "Command=getprocessid SELFPID",
                    "Command=getprocessid PEERPID pidtarget unique",
                    "Command=/bin/sh -c \"echo SELFPID PEERPID > pids.txt\"\nWorkingDirectory=" + dir);

                int exitCode = Run(updateIni);
                // The peer is killed before the asserts, so a failing assert does not leave it
                // sleeping.
                peer.Kill();
                Assert.Equal((int)UpdateResult.Success, exitCode);
                Assert.Equal(lastProcessId + " " + peer.Id, Text("pids.txt"));
            }
        }

        [Fact]
        public void StartsAndStopsServices()
        {
            // Service names match case-insensitively, so stopping spooler stops the Spooler just
            // started. The second stop finds it already stopped.
            AddUpdate("Svc", "NONE", "Command=startservice Spooler", "Command=stopservice spooler", "Command=stopservice Spooler");

            Assert.Equal((int)UpdateResult.Success, Run(updateIni));
            string log = Log("Svc");
            Assert.Contains("The service has been successfully started.", log);
            Assert.Contains("The service has been successfully stopped.", log);
            Assert.Contains("The service is already stopped.", log);
        }

        [Theory]
        [InlineData("updateini $PDIFILEFOLDER$/app.ini S K", "Wrong number of arguments for the UpdateIni command.")]
        [InlineData("deleteini $PDIFILEFOLDER$/app.ini", "Wrong number of arguments for the DeleteIni command.")]
        [InlineData("getprocessid PEERPID nosuchprocess", "no process found for nosuchprocess")]
        [InlineData("startservice", "no service name supplied")]
        public void CommandWithTooFewArgumentsOrNoProcessFails(string command, string message)
        {
            AddUpdate("Few", "NONE", "Command=" + command);

            Assert.Equal((int)UpdateResult.Error, Run(updateIni));
            Assert.Contains(message, Log("Few"));
        }

        [Fact]
        public void ExitEndsInstalledAndExitAndResumeContinuesNextRun()
        {
            // exitandresume at Step2 must store InstallStep 3 and INPROGRESS. The next run resumes
            // at Step3, and MARK must still expand to "first", the value set in the earlier run.
            AddUpdate("Resume", "NONE",
                "Command=set MARK first",
                "Command=exitandresume",
                "Command=/bin/sh -c \"echo MARK > resumed.txt\"\nWorkingDirectory=" + dir);

            Assert.Equal((int)UpdateResult.ExitAndResume, Run(updateIni));
            Assert.Equal("INPROGRESS", Value("Resume", "Installed"));
            Assert.Equal("3", Value("Resume", "InstallStep"));
            Assert.False(File.Exists(Path.Combine(dir, "resumed.txt")));

            Assert.Equal((int)UpdateResult.Success, Run(updateIni));
            Assert.Equal("INSTALLED", Value("Resume", "Installed"));
            Assert.Equal("first", Text("resumed.txt"));
            // Each of the two runs writes the argument header once, so splitting the log yields
            // three pieces.
            Assert.Equal(2, Log("Resume").Split("Command Line Arguments:").Length - 1);

            // Starting over with a new Update.ini checks that exit ends with Exit, marks the
            // update INSTALLED, and skips Step2.
            File.Delete(updateIni);
            AddUpdate("Stop", "NONE", "Command=exit", "Command=/bin/sh -c \"echo ran > ran.txt\"\nWorkingDirectory=" + dir);
            Assert.Equal((int)UpdateResult.Exit, Run(updateIni));
            Assert.Equal("INSTALLED", Value("Stop", "Installed"));
            Assert.False(File.Exists(Path.Combine(dir, "ran.txt")));
        }

        [Fact]
        public void RetriesFailedStepUntilMaxRetries()
        {
            // The first run fails at Step2 and exits to resume with InstallStep 2 and InstallCount
            // 1. The second run fails again, gives Error and resets both counters to 0.
            AddUpdate("Retry", "NONE", "Command=onerrorresume 2 2", "Command=/bin/sh -c \"exit 1\"\nSuccessExitCode=0");

            Assert.Equal((int)UpdateResult.ExitAndResume, Run(updateIni));
            Assert.Equal("INPROGRESS", Value("Retry", "Installed"));
            Assert.Equal("2", Value("Retry", "InstallStep"));
            Assert.Equal("1", Value("Retry", "InstallCount"));

            Assert.Equal((int)UpdateResult.Error, Run(updateIni));
            Assert.Equal("INSTALLATIONERROR", Value("Retry", "Installed"));
            Assert.Equal("0", Value("Retry", "InstallStep"));
            Assert.Equal("0", Value("Retry", "InstallCount"));
        }
    }
}
