/*
 * Picks at most one pending update from the update list named on the command line and runs its
 * step document. The constructor logs to an application log and takes the first entry that is
 * downloaded, not installed, and whose step file exists. It then points the shared document and
 * step logs at that update's own log file. Run parses the document and executes it from step 0, or
 * from the saved step of an in-progress update. It then turns the result into the entry's install
 * status, saved step and retry count. When nothing was selected, Run returns
 * SuccessButWithNoUpdates without touching any entry.
 */
using System;
using System.IO;
using GalleniaUtilsNET;
using System.Reflection;
using SelfUpdaterLib;

namespace PidUpdaterLib
{
    public class PidUpdater
    {
        private PidDocument doc;
        private LogFile log;
        private LogFile appLog;

        private Update currentUpdate;

        public PidUpdater(string[] args)
        {
            // The application log always goes to a Logs subfolder next to the running program,
            // whatever the arguments are.
            string appLogFile = Path.Combine(GalleniaUtils.GetRunningFolder(), "Logs\\PidUpdater.exe.log");
            appLog = new LogFile(appLogFile);
            appLog.Log(false, GetLogFileHeader(null));

            // Only the first argument is read, as the path of the update list.
            if (args.Length > 0 && args[0].Length > 0)
            {
                if (Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(args[0]))))
                {
                    if (File.Exists(args[0]))
                    {
                        UpdateList updates = new UpdateList(args[0]);

                        appLog.Log("There are {0} update(s) in the Update.ini file...\r\n", updates.Count);

                        foreach (Update update in updates)
                        {
                            appLog.Log("Update {0}  Downloaded: {1}  Installed: {2}\r\n", update.Section, update.Downloaded.ToString(), update.Installed.ToString());

                            // Entries marked INPROGRESS still qualify, which is how an interrupted
                            // update is picked up again on the next run.
                            if (update.Downloaded == Update.UpdateStatus.DOWNLOADED && update.Installed != Update.UpdateStatus.INSTALLED)
                            {
                                if (File.Exists(update.PidFile) == true)
                                {
                                    appLog.Log("Update {0} ready to be installed.\r\n", update.Section);
                                    appLog.Log("See {0} for the update installation log.\r\n", update.LogFile);

                                    currentUpdate = update;

                                    doc = new PidDocument(update.PidFile);
                                    log = new LogFile(update.LogFile, false, true);
                                    log.Log(false, GetLogFileHeader(args));
                                    PidDocument.log = log;
                                    // PidStep's handlers write to this static log, so it must be
                                    // set before any step runs.
                                    PidStep.log = log;

                                    // One update per run; the remaining qualifying entries wait
                                    // for later runs.
                                    break;
                                }
                                else
                                {
                                    appLog.Log("File {0} does not exist.\r\nSkipping Update {1}\r\n", update.PidFile, update.Section);
                                }
                            }
                            else
                            {
                                appLog.Log("Update {0} skipped.\r\n", update.Section);
                            }
                        }
                    }
                    else
                    {
                        appLog.Log("{0} does not exist.\r\nExiting Updater.\r\n", args[0]);
                    }
                }
                else
                {
                    appLog.Log("{0} does not exist.\r\nExiting Updater.\r\n", args[0]);
                }
            }
            else
            {
                appLog.Log("Update.ini file not specified in startup arguments.\r\nExiting Updater.\r\n");
            }
        }

        public UpdateResult Run()
        {
            UpdateResult retval;
            int stepIndex = 0;



            if (doc != null)
            {
                log.Log(false, "Update  : {0}\r\n", currentUpdate.Section);

                if (currentUpdate.Installed == Update.UpdateStatus.INPROGRESS)
                {
                    // Resumes at the step saved by an earlier ExitAndResume or retry.
                    stepIndex = currentUpdate.InstallStep;
                    log.Log(false, "PID file: {0}\r\n", currentUpdate.PidFile);
                    log.Log(false, "Update is in progress: resuming execution on step {0}  (Note: Set and OnErrorResume commands are never skipped)\r\n\r\n", stepIndex);
                }
                else
                {
                    log.Log(false, "PID file: {0}\r\n\r\n", currentUpdate.PidFile);
                }



                log.Log("Parsing of PID File...\r\n");

                if (doc.Parse())
                {
                    log.Log("Parsing of PID file completed successully.\r\n");
                    retval = doc.Execute(stepIndex);
                }
                else
                {
                    log.Log("Failed to parse the PID file.\r\n");
                    retval = UpdateResult.Error;
                }
            }
            else
            {
                appLog.Log("Nothing to update. Exiting.\r\n");
                return UpdateResult.SuccessButWithNoUpdates;
            }

            //**** At this point, we know if the update is installed or not has been so or if it must restart from where it stopped
            if (currentUpdate != null)
            {
                // Exit counts as a finished install, the same as Success.
                if (retval == UpdateResult.Success || retval == UpdateResult.Exit)
                {
                    currentUpdate.Installed = Update.UpdateStatus.INSTALLED;
                    currentUpdate.InstalledDate = DateTime.Now;
                }
                else if (retval == UpdateResult.ExitAndResume)
                {
                    currentUpdate.Installed = Update.UpdateStatus.INPROGRESS;
                    // The next run starts on the step after the one that requested the exit.
                    currentUpdate.InstallStep = doc.CurrentStep + 1;
                }
                else if (doc.HasResumeOnError())
                {
                    // Trace with MaxRetries 3, ResumeStep 4 and a saved step of 0. The first
                    // failure sets the count to 1 and resumes at 4. The second sets it to 2. The
                    // third reaches 3, which is not below 3, so the entry is marked as an error
                    // and its step and count are reset. MaxRetries therefore counts failed runs,
                    // the first one included.
                    if (currentUpdate.InstallStep != doc.ResumeStep)
                    {
                        //different step failed this time so we reset retries count to 1
                        currentUpdate.InstallCount = 1;
                    }
                    else
                    {
                        currentUpdate.InstallCount = currentUpdate.InstallCount + 1;
                    }

                    if (currentUpdate.InstallCount < doc.MaxRetries)
                    {
                        //we're below the max retries, so we retry
                        currentUpdate.Installed = Update.UpdateStatus.INPROGRESS;
                        currentUpdate.InstallStep = doc.ResumeStep;

                        //so returning exit and resume will force the thing to retry the update
                        retval = UpdateResult.ExitAndResume;
                    }
                    else
                    {
                        //max retries reached, giving up
                        currentUpdate.Installed = Update.UpdateStatus.INSTALLATIONERROR;
                        currentUpdate.InstalledDate = DateTime.Now;
                        currentUpdate.LastError = doc.GetLastErrorMessage();
                        currentUpdate.InstallStep = 0;
                        currentUpdate.InstallCount = 0;
                    }
                }
                else
                {
                    // A failure with no OnErrorResume in effect is final on the first attempt.
                    currentUpdate.Installed = Update.UpdateStatus.INSTALLATIONERROR;
                    currentUpdate.InstalledDate = DateTime.Now;
                    currentUpdate.LastError = doc.GetLastErrorMessage();
                }
            }

            log.Log("Finished PID file execution.\r\n\r\n");
            return retval;
        }

        /// <summary>
        /// Builds the banner with the assembly version and local run time. The argument list is
        /// appended only when args is given: the application log passes null, while the update's
        /// own log gets the command line.
        /// </summary>
        public static string GetLogFileHeader(string[] args)
        {
            string logFileHeader = string.Format("************************************\r\nExamplesoft Updater Log\r\nVersion {0}\r\nRun Time: {1}\r\n\r\n", 
                   	Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            
            if (args != null)
            {
                logFileHeader += "Command Line Arguments:\r\n";
                foreach (string arg in args)
                {
                    logFileHeader += "  arg: " + arg + "\r\n";
                }
                logFileHeader += "\r\n";
            }

            return logFileHeader;
        }
    }
}
