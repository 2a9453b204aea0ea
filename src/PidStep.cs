/*
 * Runs one scripted update step. Execute replaces $...$ and %...% placeholders in the step's
 * command, splits the command into tokens, and dispatches on the lowercased first token. The token
 * selects a built-in handler (service start or stop, INI write or delete, variable set, process
 * lookup, retry setup, exit); any other token is launched as an external program. Each handler
 * reads the tokens Execute stored in args, so handlers only work after Execute has tokenized. The
 * log, variable table, step-file path and document are static and shared by every step, so a
 * variable set in one step is expanded in all later ones. InitializeVariables must run after log
 * and pidFilePath are assigned and before any Set step, which otherwise fails on the missing
 * table.
 */
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System;
using System.ServiceProcess;
using GalleniaUtilsNET;


namespace PidUpdaterLib
{
    public class PidStep
    {
        private string lastError = string.Empty;

        /// <summary>
        /// Shared by every step and assigned by PidUpdater; every handler and InitializeVariables
        /// write to it, so it must be set before either is used.
        /// </summary>
        public static LogFile log;

        /// <summary>
        /// Maps placeholder text to its replacement. InitializeVariables builds it once and Set
        /// steps extend it. Keys match case-sensitively, because Hashtable uses the default string
        /// comparer.
        /// </summary>
        private static Hashtable vars;
        /// <summary>
        /// Folder of the step file. It is read only when InitializeVariables fills $PDIFILEFOLDER$,
        /// so it must be assigned before that call.
        /// </summary>
        public static string pidFilePath;
        /// <summary>
        /// Document that OnErrorResume writes its resume step and retry limit to; while it is null
        /// that command fails.
        /// </summary>
        public static PidDocument doc;

        public string description;
        public string command;
        /// <summary>
        /// Execute expands this in place, so after the first Execute the field holds the expanded
        /// path.
        /// </summary>
        public string workingDirectory;

        public bool stopOnError;
        public bool wait;
        /// <summary>
        /// Measured in seconds. The wait loops sleep one second per round and give up once the
        /// round count reaches this value, so 30 allows about 30 seconds.
        /// </summary>
        public int timeout;
        public int successExitCode;
        /// <summary>
        /// A separate flag is needed because every int, 0 included, is a valid exit code.
        /// ExternalCommand compares the exit code only when this is true.
        /// </summary>
        public bool successExitCodeIsSet;

        /// <summary>
        /// ExitAndResume reports ID + 1 as the step the next run resumes on.
        /// </summary>
        public int ID;

        /// <summary>
        /// Tokens of the current command. Each Execute replaces them, and every handler reads them.
        /// </summary>
        Tokenizer args;

        public UpdateResult Execute()
        {
            UpdateResult retval = UpdateResult.Error;

            // Only a non-empty directory is expanded; null or empty leaves the process's default
            // directory in place.
            if (workingDirectory != null && workingDirectory.Length > 0)
            {
                workingDirectory = ExpandVariables(workingDirectory);
            }

            // The command is lowercased only to test for the set keyword. The trailing space in
            // the test keeps a program such as setup.exe from being taken as a Set.
            string cmd = command.ToLower();

            if (cmd.StartsWith(StepConstants.INI_CMD_SET_VARIABLE + " "))
            {
                // Set keeps the raw text so the variable-name token is not replaced by that
                // variable's current value when the name already exists. The value part is
                // expanded later, in SetVariable(string, string).
                cmd = command;
            }
            else
            {
                cmd = ExpandVariables(command);
            }

            args = new Tokenizer(cmd);
            if (args.Count > 0)
            {
                // Lowercasing the first token makes keywords case-insensitive; anything matching
                // none of them runs as a program. With no tokens at all, retval stays Error.
                string exe = args[0].ToLower();
                if (exe == StepConstants.INI_CMD_START_SERVICE)
                {
                    retval = StartService();
                }
                else if (exe == StepConstants.INI_CMD_STOP_SERVICE)
                {
                    retval = StopService();
                }
                else if (exe == StepConstants.INI_CMD_EXIT_AND_RESUME)
                {
                    retval = ExitAndResume();
                }
                else if (exe == StepConstants.INI_CMD_GET_PROCESS_ID)
                {
                    retval = GetProcessID();
                }
                else if (exe == StepConstants.INI_CMD_SET_VARIABLE)
                {
                    retval = SetVariable();
                }
                else if (exe == StepConstants.INI_CMD_UPDATE_INI)
                {
                    retval = UpdateIni();
                }
                else if (exe == StepConstants.INI_CMD_DELETE_INI)
                {
                    retval = DeleteIni();
                }
                else if (exe == StepConstants.INI_CMD_ON_ERROR_RESUME)
                {
                    retval = OnErrorResume();
                }
                else if (exe == StepConstants.INI_CMD_EXIT)
                {
                    retval = OnExit();
                }
                else
                {
                    retval = ExternalCommand();
                }
            }

            return retval;
        }

        private UpdateResult OnExit()
        {
            PidStep.log.Log("Command: {0}\r\n", command);
            // PidUpdater.Run treats Exit like Success and marks the update installed.
            return UpdateResult.Exit;
        }

        /// <summary>
        /// Expects OnErrorResume step [retries]. Step must be an integer of at least 1; retries
        /// defaults to 10 and must also be at least 1. For example, "OnErrorResume 3 5" stores
        /// ResumeStep 3 and MaxRetries 5 on the shared document, and PidUpdater.Run uses them if
        /// the run later fails.
        /// </summary>
        private UpdateResult OnErrorResume()
        {
            try
            {
                if (args.Count > 1)
                {
                    int nextStepNumber = 0;
                    try
                    {
                        nextStepNumber = Convert.ToInt32(args[1]);
                        // Throwing here sends values below 1 down the same error path as
                        // non-numeric text, which Convert.ToInt32 rejects with a FormatException.
                        if (nextStepNumber < 1) throw new Exception();
                    }
                    catch (Exception)
                    {
                        log.Log("Invalid value for argument nextStepNumber in command OnErrorResume - it should be a number indicating the step.\r\n");
                        return UpdateResult.Error;
                    }

                    int maxRetries = 10;

                    if (args.Count > 2)
                    {
                        try
                        {
                            maxRetries = Convert.ToInt32(args[2]);
                            if (maxRetries < 1) throw new Exception();
                        }
                        catch (Exception)
                        {
                            log.Log("Invalid value for argument maxRetries in command OnErrorResume - it should be a number.\r\n");
                            return UpdateResult.Error;
                        }
                    }

                    if (doc != null)
                    {
                        PidStep.log.Log("Command: {0}\r\n", command);

                        doc.ResumeStep = nextStepNumber;
                        doc.MaxRetries = maxRetries;

                        return UpdateResult.Success;
                    }
                    else
                    {
                        // Without a document there is nowhere to record the resume point, so the
                        // command fails without logging.
                        return UpdateResult.Error;
                    }
                }
                else
                {
                    log.Log("Wrong number of arguments for the OnErrorResume command.\r\n");
                    return UpdateResult.Error;
                }
            }
            catch (Exception ex)
            {
                log.Log("Exception thrown: {0}.\r\n", ex.Message);
                return UpdateResult.Error;
            }
        }

        /// <summary>
        /// Expects DeleteIni file section [property]. With exactly four tokens the property token
        /// is passed; otherwise the property is null. The value handed to the INI writer is null in
        /// both cases. File and section have double quotes stripped; the property token is passed
        /// as is.
        /// </summary>
        private UpdateResult DeleteIni()
        {
            try
            {
                log.Log("Deleting INI property or section.\r\n");

                if (args.Count >= 3)
                {
                    string varType = "section";
                    string prop = null;

                    log.Log("File: {0}\r\n", args[1]);
                    log.Log("Section: {0}\r\n", args[2]);

                    if (args.Count == 4)
                    {
                        prop = args[3];
                        varType = "property";
                        log.Log("Property: {0}\r\n", args[3]);
                    }

                    if (IniUtils.WriteValue(GalleniaUtils.StripDoubleQuotes(args[2]), prop, null, GalleniaUtils.StripDoubleQuotes(args[1])))
                    {
                        log.Log("Successfuly delete {0} in INI file.\r\n", varType);
                        return UpdateResult.Success;
                    }
                    else
                    {
                        log.Log("Error deleting {0} in INI file.\r\n", varType);
                        return UpdateResult.Error;
                    }
                }
                else
                {
                    log.Log("Wrong number of arguments for the DeleteIni command.\r\n");
                    return UpdateResult.Error;
                }

            }
            catch (Exception ex)
            {
                log.Log("Exception thrown: {0}.\r\n", ex.Message);
                return UpdateResult.Error;
            }
        }

        /// <summary>
        /// Expects UpdateIni file section property value. The value is everything in the command
        /// from the fifth token onward, so any text after that token, separators included, stays
        /// part of the value instead of being cut at the token's end.
        /// </summary>
        private UpdateResult UpdateIni()
        {
            try
            {
                log.Log("Updating ini file.\r\n");

                UpdateResult retval = UpdateResult.Error;

                if (args.Count >= 5)
                {
                    // Re-expanding gives the same text Execute tokenized, so TokenOffset finds
                    // each token at its real position in this string.
                    string cmd = ExpandVariables(command);

                    int offset = TokenOffset(cmd, 4);
                    string value = cmd.Substring(offset);

                    // File and section lose their double quotes; the property token is written
                    // exactly as tokenized.
                    string section = GalleniaUtils.StripDoubleQuotes(args[2]);

                    log.Log("File: {0}\r\n", args[1]);
                    log.Log("Section: {0}\r\n", section);
                    log.Log("Property: {0}\r\n", args[3]);
                    log.Log("value: {0}\r\n", value);

                    if (IniUtils.WriteValue(section, args[3], value, GalleniaUtils.StripDoubleQuotes(args[1])) == true)
                    {
                        log.Log("Successfuly written ini file.\r\n");
                        retval = UpdateResult.Success;
                    }
                    else
                    {
                        log.Log("Error writting to ini file.\r\n");
                        retval = UpdateResult.Error;
                    }
                }
                else
                {
                    log.Log("Wrong number of arguments for the UpdateIni command.\r\n");
                    return UpdateResult.Error;
                }
                return retval;
            }
            catch (Exception ex)
            {
                log.Log("Exception thrown: {0}.\r\n", ex.Message);
                return UpdateResult.Error;
            }
        }

        /// <summary>
        /// Expects set name [value]. The value is the raw remainder of the command from the third
        /// token on. It is read from the unexpanded command because Execute tokenized that same
        /// unexpanded text for Set. For example, "set $DEST$ $PROGRAMFILES$\App" gives name $DEST$
        /// and value $PROGRAMFILES$\App.
        /// </summary>
        private UpdateResult SetVariable()
        {
            try
            {
                log.Log("Setting variable value...\r\n");

                if (args.Count > 1)
                {
                    string varName = args[1];

                    string varValue = string.Empty;
                    if (args.Count > 2)
                    {
                        int offset = TokenOffset(command, 2);
                        varValue = command.Substring(offset);
                    }

                    return SetVariable(varName, varValue);
                }
                else
                {
                    log.Log("You need to specify the variable name to set and possibly its value.\r\n");
                    return UpdateResult.Error;
                }
            }
            catch (Exception ex)
            {
                log.Log("Exception thrown: {0}.\r\n", ex.Message);
                return UpdateResult.Error;
            }
        }

        /// <summary>
        /// Expands the value now, so a later change to a variable it refers to does not alter it.
        /// An existing name is overwritten; a new name is added. ExpandVariables uses the name
        /// verbatim as search text, so every later occurrence of exactly that text in any step's
        /// command is replaced.
        /// </summary>
        private UpdateResult SetVariable(string varName, string varValue)
        {
            try
            {
                if (varName != null && varName.Length > 0)
                {
                    if (varValue != null && varValue.Length > 0)
                    {
                        varValue = ExpandVariables(varValue);
                    }
                    else
                    {
                        varValue = string.Empty;
                    }

                    // If InitializeVariables has not run, vars is null; the resulting exception is
                    // caught below and the step returns Error.
                    if (vars.ContainsKey(varName))
                    {
                        vars[varName] = varValue;
                        log.Log("Updated variable {0} = {1}\r\n", varName, varValue);
                    }
                    else
                    {
                        vars.Add(varName, varValue);
                        log.Log("Added new variable {0} = {1}\r\n", varName, varValue);
                    }

                    return UpdateResult.Success;
                }
                else
                {
                    log.Log("You need to specify the variable name to set and possibly its value.\r\n");
                    return UpdateResult.Error;
                }
            }
            catch (Exception ex)
            {
                log.Log("Exception thrown: {0}.\r\n", ex.Message);
                return UpdateResult.Error;
            }

        }

        /// <summary>
        /// Builds the table only on the first call; later calls keep it, including values added by
        /// Set steps. The Program Files, Windows and system placeholders lose any trailing
        /// backslash, so scripts can write $WINDOWSDIR$\file. Hashtable.Add throws on a duplicate
        /// key. Any exception is logged and leaves the table partly filled, and because it is then
        /// no longer null it is never rebuilt.
        /// </summary>
        public static void InitializeVariables()
        {
            try
            {
                if (vars == null)
                {
                    vars = new Hashtable();
                    vars.Add(StepConstants.VAR_PROGRAM_FILES, GalleniaUtils.StripTerminatingBackslash(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)));
                    vars.Add(StepConstants.VAR_WINDOWS_DIR, GalleniaUtils.StripTerminatingBackslash(Environment.GetEnvironmentVariable("windir")));
                    vars.Add(StepConstants.VAR_WINDOWS_SYS_DIR, GalleniaUtils.StripTerminatingBackslash(Environment.GetFolderPath(Environment.SpecialFolder.System)));

                    //get list of environment variables
                    System.Collections.IDictionary environmentVariables = Environment.GetEnvironmentVariables();
                    if (environmentVariables != null && environmentVariables.Count > 0)
                    {
                        foreach (System.Collections.DictionaryEntry de in environmentVariables)
                        {
                            // Each environment variable gets the %NAME% form used by cmd.exe.
                            // Matching in ExpandVariables is case-sensitive, so the key uses
                            // whatever case the environment reports.
                            vars.Add("%" + de.Key.ToString() + "%", de.Value.ToString());
                        }
                    }

                    string vamClientFolder = GalleniaUtils.GetVectorAssetManagementClientFolder();
                    vars.Add(StepConstants.VAR_VAM_CLIENT_FOLDER, GalleniaUtils.StripTerminatingBackslash(vamClientFolder));
                    vars.Add(StepConstants.VAR_PDI_FILE_FOLDER, GalleniaUtils.StripTerminatingBackslash(pidFilePath));
                    vars.Add(StepConstants.VAR_PDI_UPDATER_FOLDER, GalleniaUtils.GetRunningFolder());
                }
            }
            catch (Exception ex)
            {
                log.Log("InitializeVariables - Exception thrown: {0}.\r\n", ex.Message);
            }
        }

        /// <summary>
        /// Runs the first token as the program with a hidden window. The rest of the expanded
        /// command, from the second token on, becomes the argument string unchanged.
        /// </summary>
        private UpdateResult ExternalCommand()
        {
            Process p = null;
            try
            {
                p = new Process();
                p.StartInfo.FileName = args[0];

                if (args.Count > 1)
                {
                    string cmd = ExpandVariables(command);
                    int offset = TokenOffset(cmd, 1);
                    p.StartInfo.Arguments = cmd.Substring(offset);
                }

                log.Log("File Name: {0}\r\n", p.StartInfo.FileName);
                log.Log("Arguments: {0}\r\n", p.StartInfo.Arguments);

                if (workingDirectory != null && workingDirectory.Length > 0)
                {
                    p.StartInfo.WorkingDirectory = workingDirectory;
                    log.Log("WorkingDir: {0}\r\n", p.StartInfo.WorkingDirectory);

                }

                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                log.Log("Launching process...");

                bool result = false;
                string exceptionMessage = null;
                // Start's exception is caught rather than rethrown, so the pending "Launching
                // process..." line is completed with Failed before the message is logged.
                try
                {
                    result = p.Start();
                }
                catch (Exception ex)
                {
                    exceptionMessage = ex.Message;
                }

                if (result)
                {
                    log.Log(false, "Success.\r\n");
                }
                else
                {
                    log.Log(false, "Failed.\r\n");
                    if (exceptionMessage != null)
                    {
                        log.Log("Exception while trying to start process: {0}\r\n", exceptionMessage);
                    }

                    return UpdateResult.Error;
                }

                // Polls once a second. With a timeout of 0 or less, a process still running after
                // the first second is killed. Without Wait, the exit code is never checked and the
                // step succeeds as soon as the process has started.
                if (wait)
                {
                    log.Log("Waiting for process to finish.\r\n");
                    int waitTime = 0;
                    while (!p.HasExited)
                    {
                        System.Threading.Thread.Sleep(1000);
                        waitTime++;
                        if (waitTime >= timeout)
                        {
                            p.Kill();
                            log.Log("Error: Program has run longer than allowed (Timeout).\r\n");
                            return UpdateResult.Error;
                        }
                    }

                    // The exit code is compared only when a success code was configured; otherwise
                    // any exit code passes.
                    if (successExitCodeIsSet && p.ExitCode != successExitCode)
                    {
                        log.Log("Error: Program has exited with code {0} while {1} was expected for success.\r\n", p.ExitCode, successExitCode);
                        return UpdateResult.Error;
                    }
                    else
                    {
                        log.Log("Program has exited with code {0}.\r\n", p.ExitCode);
                    }
                }
                else
                {
                    log.Log("Continuing with the next step (Wait is false).\r\n");
                }

                return UpdateResult.Success;

            }
            catch (Exception)
            {
                // Failures after launch, such as an exception from Kill or ExitCode, return Error
                // without a log line.
                return UpdateResult.Error;
            }
            finally
            {
                if (p != null)
                {
                    // Dispose releases the Process object's resources; it does not end a program
                    // still running because Wait was false.
                    p.Dispose();
                }
            }
        }


        private UpdateResult ExitAndResume()
        {
            // Only reports and returns ExitAndResume. PidUpdater.Run saves the document's
            // CurrentStep + 1 as the step to start from on the next run.
            log.Log("Exiting script. Will resume on step {0} on next run.\r\n", ID + 1);
            return UpdateResult.ExitAndResume;
        }

        /// <summary>
        /// Expects GetProcessID var [name [unique]]. With only the variable, it stores this
        /// program's own process ID. With a name, it stores the ID of a process by that name;
        /// GetProcessesByName expects the name without .exe. Adding unique (any case) makes more
        /// than one match an error. Otherwise the first array entry is used, and the array's order
        /// is not defined.
        /// </summary>
        private UpdateResult GetProcessID()
        {
            try
            {
                log.Log("GetProcessID...");
                UpdateResult retval = UpdateResult.Error;

                if (args.Count < 2)
                {
                    log.Log(false, " Error, you must at least supply the variable to hold the process ID.\r\n");
                    return UpdateResult.Error;
                }

                bool mustBeUnique = false;

                if (args.Count == 4)
                {
                    if (args[3].ToLower() != "unique")
                    {
                        log.Log(false, " Error, expected argument 'unique', got {0} instead.\r\n", args[3]);
                        return UpdateResult.Error;
                    }
                    mustBeUnique = true;
                }

                string varName = args[1];

                if (args.Count == 2)
                {
                    Process p = Process.GetCurrentProcess();
                    log.Log(false, " ID of PidUpdater.exe is {0}.\r\n", p.Id);
                    SetVariable(varName, p.Id.ToString());
                    retval = UpdateResult.Success;
                }
                else
                {
                    string process = args[2];

                    Process[] processes = Process.GetProcessesByName(process);
                    if (processes != null && processes.Length > 0)
                    {
                        if (processes.Length > 1 && mustBeUnique)
                        {
                            log.Log(false, " Error, found {0} {1} processes running and 'unique' was specified.\r\n", processes.Length, process);
                            retval = UpdateResult.Error;
                        }
                        else
                        {
                            log.Log(false, " ID of {0} is {1}.\r\n", process, processes[0].Id);
                            SetVariable(varName, processes[0].Id.ToString());
                            retval = UpdateResult.Success;
                        }
                    }
                    else
                    {
                        log.Log(false, " no process found for {0}.\r\n", process);
                        retval = UpdateResult.Error;
                    }
                }

                return retval;
            }
            catch (Exception)
            {
                return UpdateResult.Error;
            }
        }

        /// <summary>
        /// Stops the named service only when it is Running. Any other status, pending or paused
        /// included, is logged as already stopped and counts as success. Reading Status for an
        /// unknown service name throws, which is caught and returned as Error.
        /// </summary>
        private UpdateResult StopService()
        {
            try
            {
                if (args.Count < 2)
                {
                    log.Log("Error, no service name supplied in Command.\r\n");
                    return UpdateResult.Error;
                }

                string serviceName = GalleniaUtils.StripDoubleQuotes(args[1]);

                log.Log("Stopping service: {0}\r\n", serviceName);

                ServiceController sc = new ServiceController();
                sc.ServiceName = serviceName;

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();

                    if (wait)
                    {
                        // ServiceController caches Status, so Refresh is needed before each check;
                        // without it the loop would keep seeing the state from before Stop.
                        sc.Refresh();
                        int waitTime = 0;
                        while (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            System.Threading.Thread.Sleep(1000);
                            waitTime++;
                            if (waitTime >= timeout)
                            {
                                log.Log("The service has not entered a Stopped state in the time allowed (Timeout).\r\n");
                                sc.Close();
                                return UpdateResult.Error;
                            }
                            sc.Refresh();
                        }
                        log.Log("The service has been successfully stopped.\r\n");
                    }
                    else
                    {
                        sc.Refresh();

                        log.Log("The service has been sent a Stop command. Current state: {0}.\r\n", sc.Status.ToString());
                        log.Log("Continuing with the next step (Wait is false).\r\n");

                    }
                }
                else
                {
                    log.Log("The service is already stopped.\r\n");
                }
                sc.Close();
                return UpdateResult.Success;
            }
            catch (Exception ex)
            {
                log.Log("Exception while trying to stop service: {0}\r\n", ex.Message);
                return UpdateResult.Error;
            }
        }

        /// <summary>
        /// Tokens after the service name become start arguments; with four tokens, tokens 2 and 3
        /// form a two-element array. The service is started only when it is not Running, and then
        /// awaited until Running, counting seconds against timeout as StopService does.
        /// </summary>
        private UpdateResult StartService()
        {
            ServiceController sc = null;
            try
            {
                if (args.Count < 2)
                {
                    log.Log("Error, no service name supplied in Command.\r\n");
                    return UpdateResult.Error;
                }

                string serviceName = GalleniaUtils.StripDoubleQuotes(args[1]);
                log.Log("Starting service {0}\r\n", serviceName);

                string[] arguments = null;
                if (args.Count > 2)
                {
                    arguments = new string[args.Count - 2];
                    for (int i = 2; i < args.Count; i++)
                    {
                        arguments[i - 2] = args[i];
                    }
                }

                sc = new ServiceController();
                sc.ServiceName = serviceName;

                if (sc.Status != ServiceControllerStatus.Running)
                {
                    if (arguments == null)
                    {
                        sc.Start();
                    }
                    else
                    {
                        sc.Start(arguments);
                    }

                    if (wait)
                    {
                        sc.Refresh();
                        int waitTime = 0;
                        while (sc.Status != ServiceControllerStatus.Running)
                        {
                            System.Threading.Thread.Sleep(1000);
                            waitTime++;
                            if (waitTime >= timeout)
                            {
                                log.Log("The service has not entered a Running state in the time allowed (Timeout).\r\n");
                                sc.Close();
                                return UpdateResult.Error;
                            }
                            sc.Refresh();
                        }
                        log.Log("The service has been successfully started.\r\n");
                    }
                    else
                    {
                        sc.Refresh();

                        log.Log("The service has been sent a Start command. Current state: {0}.\r\n", sc.Status.ToString());
                        log.Log("Continuing with the next step (Wait is false).\r\n");
                    }
                }
                else
                {
                    log.Log("The service is already running.\r\n");
                }
                sc.Close();
                return UpdateResult.Success;
            }
            catch (Exception ex)
            {
                log.Log("Exception while trying to start service: {0}\r\n", ex.Message);
                if (sc != null)
                {
                    sc.Close();
                }
                return UpdateResult.Error;
            }
        }

        internal string GetLastErrorMessage()
        {
            return lastError;
        }

        /// <summary>
        /// Where token index starts in str, searched from the end of the token before it, so that
        /// a token whose text also occurs earlier in the command is found at its own place.
        /// </summary>
        private int TokenOffset(string str, int index)
        {
            // Worked trace: for str "copy a a" with tokens copy, a, a and index 2, offset is 4
            // after copy and 6 after the first a, and the search from 6 returns 7. A plain IndexOf
            // would return 5. Every earlier token must occur in str in order, so str must be the
            // text the tokens came from.
            int offset = 0;
            for (int i = 0; i < index; i++)
            {
                offset = str.IndexOf(args[i], offset) + args[i].Length;
            }
            return str.IndexOf(args[index], offset);
        }

        /// <summary>
        /// Makes one pass over the table in its enumeration order, which Hashtable does not define.
        /// Each key is replaced literally wherever it occurs, so a value containing another key may
        /// or may not be expanded, depending on that order. With no table, the text is returned
        /// unchanged.
        /// </summary>
        internal string ExpandVariables(string str)
        {
            if (vars != null)
            {
                foreach (DictionaryEntry de in vars)
                {
                    if (str.Contains((string)de.Key))
                    {
                        str = str.Replace((string)de.Key, (string)de.Value);
                    }
                }
            }
            return str;
        }
    }
}
