/*
 * Loads a list of numbered steps from an INI file and runs them in order. The constructor points
 * the static PidStep fields at this document and its folder, which all steps share. Parse fills
 * the step list and must run before Execute, since Execute only walks that list. Execute can start
 * partway through, for a resumed run. The static log must be assigned before Parse or Execute,
 * because both write to it.
 */
using System;
using System.Collections;
using System.IO;
using VnlUtilsNET;
using GalleniaUtilsNET;

namespace PidUpdaterLib
{
	/// <summary>
	/// Error ends a run only when the failing step has stopOnError set. ExitAndResume and Exit
	/// always end the run early.
	/// </summary>
	public enum UpdateResult
	{
		Success = 0,
		SuccessButWithNoUpdates = 1,
		Error = 2,
		ExitAndResume = 3,
		Exit = 4
	}

	public class PidDocument
	{
		#region Constants

		private const bool DEFAULT_WAIT = true;
		private const int DEFAULT_TIMEOUT = 90;

		#endregion

		#region Properties

		public int CurrentStep
		{
			get { return currentStep; }
		}
		public int MaxRetries
		{
			get { return maxRetries; }
			set { maxRetries = value; }
		}
		public int ResumeStep
		{
			get { return resumeStep; }
			set {
				// The flag comes from the value held before this assignment. Setting 3 and then 5
				// gives true; the first set from 0 gives false.
				needToResetInstallCount = (resumeStep != 0);
				resumeStep = value;
			}
		}
		internal bool HasResumeOnError() { return resumeStep > 0; }
		internal bool NeedToResetInstallCount() { return needToResetInstallCount; }	

		#endregion

		#region Private Members

		private int currentStep;

		public static LogFile log;
		private string name;
		private string description;
		private string checksum;
		private IniUtils pidINI;
		private string lastError;
		private int resumeStep;
		private int maxRetries;
		private bool needToResetInstallCount;
		private ArrayList steps = new ArrayList();

		#endregion

		public PidDocument(string filePath)
		{
			// These PidStep fields are static, so building a second PidDocument points every step
			// at the newest document and folder.
			PidStep.pidFilePath = Path.GetDirectoryName(filePath);
			pidINI = new IniUtils(filePath);
			PidStep.doc = this;
		}

		internal bool Parse()
		{
			try
			{
				// Parse header info
				name = pidINI.ReadValue(IniConstants.INI_SECTION_SUMMARY, IniConstants.INI_PROP_NAME);
				description = pidINI.ReadValue(IniConstants.INI_SECTION_SUMMARY, IniConstants.INI_PROP_DESCRIPTION);
				checksum = pidINI.ReadValue(IniConstants.INI_SECTION_SUMMARY, IniConstants.INI_PROP_CHECKSUM);

				// Parse steps
				int i = 1; // Steps are one based
				// Reads Step1, Step2 and onward, stopping at the first section whose Command is
				// empty. If Step3 is missing, Step4 and later are never loaded. An empty Step1
				// makes Parse fail.
				while (true)
				{
					// Create new object for the current step
					string sectionName = string.Format(IniConstants.INI_SECTION_STEP_FORMAT, i);

					PidStep step = new PidStep();
					step.ID = i;
					step.command = pidINI.ReadValue(sectionName, IniConstants.INI_PROP_COMMAND);
					if (step.command.Length == 0)
					{
						if (i == 1)
						{
							lastError = "No Step section found or Command is empty.";
							return false;
						}
						else
						{
							break;
						}
					}
					step.workingDirectory = pidINI.ReadValue(sectionName, IniConstants.INI_PROP_WORKING_DIRECTORY);
					step.description = pidINI.ReadValue(sectionName, IniConstants.INI_PROP_DESCRIPTION);

					//	Are we required to stop on an error?
					string stopOnError;
					try
					{
						stopOnError = pidINI.ReadValue(sectionName, IniConstants.INI_PROP_STOP_ON_ERROR);
						if (stopOnError.Length > 0)
						{
							step.stopOnError = VnlUtils.ConvertToBool(stopOnError);
						}
						else
						{
							step.stopOnError = true;
						}
					}
					catch (Exception)
					{
						// Bad property values are reported only in the log; lastError is left as
						// it was.
						log.Log(string.Format("Invalid value for property StopOnError in Step{0} : it should be a boolean value.\r\n", i));
						return false;
					}

					// Should we wait till the process end
					string wait;
					try
					{
						wait = pidINI.ReadValue(sectionName, IniConstants.INI_PROP_WAIT);
						if (wait.Length > 0)
						{
							step.wait = VnlUtils.ConvertToBool(wait);
						}
						else
						{
							step.wait = DEFAULT_WAIT;
						}
					}
					catch (Exception)
					{
						log.Log(string.Format("Invalid value for property Wait in Step{0} : it should be a boolean value.\r\n", i));
						return false;
					}

					// Check timeout
					string timeout;
					try
					{
						timeout = pidINI.ReadValue(sectionName, IniConstants.INI_PROP_TIMEOUT);
						if (timeout.Length > 0)
						{
							step.timeout = Convert.ToInt32(timeout);
						}
						else
						{
							step.timeout = DEFAULT_TIMEOUT;
						}
						// Make sure timeout is at least one second
						if (step.timeout < 1)
							throw new Exception();
					}
					catch (Exception)
					{
						log.Log(string.Format("Invalid value for property Timeout in Step{0} : it should be an integer value greater than 0.\r\n", i));
						return false;
					}

					// Do we have specific success exit code?
					string successExitCode;
					try
					{
						// Reset first, so the flag is true only when the value is non-empty and
						// parses as an integer.
						step.successExitCodeIsSet = false;
						successExitCode = pidINI.ReadValue(sectionName, IniConstants.INI_PROP_SUCCESS_EXIT_CODE);
						if (successExitCode.Length > 0)
						{
							step.successExitCode = Convert.ToInt32(successExitCode);
							step.successExitCodeIsSet = true;
						}
					}
					catch (Exception)
					{
						log.Log(string.Format("Invalid value for property SuccessExitCode in Step{0} : it should be an integer value.\r\n", i));
						return false;
					}

					// Add step to list
					log.Log(string.Format("Successfully loaded Step{0}\r\n", i));
					steps.Add(step);
					i++;
				}

				return true;
			}
			catch (Exception x)
			{
				lastError = x.Message;
				return false;
			}
		}

		internal UpdateResult Execute(int startStep)
		{
			UpdateResult success = UpdateResult.Error;
			try
			{
				// Runs before any step, including steps that are skipped while resuming.
				PidStep.InitializeVariables();
				bool foundStartStep = false;
				foreach (PidStep step in steps)
				{
					if (!foundStartStep)
					{
						// With a nonzero startStep, earlier steps are skipped unless they set a
						// variable or set on-error-resume; those still run. For startStep 3, a
						// "set" Step1 runs, another Step2 is skipped, and Step3 onward all run. If
						// startStep matches no ID, only those two kinds of command run.
						if ((startStep != 0)
						 && (startStep != step.ID))
						{
							// Allow setting variables and resumable on errors:
							string cmd = step.command.ToLower();
							if (!cmd.StartsWith(StepConstants.INI_CMD_SET_VARIABLE + " ")
							 && !cmd.StartsWith(StepConstants.INI_CMD_ON_ERROR_RESUME))
							{
								continue;
							}
						}
						else
						{
							foundStartStep = true;
						}
					}
					log.Log(false, "\r\n");
					log.Log("Executing Step{0}:\r\n", step.ID);
					currentStep = step.ID;

					success = step.Execute();
					// When stopOnError is false the loop goes on, but success keeps the Error. If
					// that was the last step, Execute returns Error. SuccessButWithNoUpdates
					// passes through without a log line.
					if (success == UpdateResult.Error)
					{
						log.Log("Execution of Step{0} has failed: {1}\r\n", step.ID, step.GetLastErrorMessage());

						if (step.stopOnError)
						{
							log.Log("Stopping execution of PID file (StopOnError is true)\r\n\r\n");
							return success;
						}
						else
						{
							log.Log("Continuing execution of PID file (StopOnError is false)\r\n");
						}
					}
					else
					{
						if (success == UpdateResult.Success)
						{
							log.Log("Execution of Step{0} was successful.\r\n", step.ID);
						}
						else if (success == UpdateResult.ExitAndResume)
						{
							log.Log("Execution of Step{0} was successful. Exiting while in progress.\r\n\r\n", step.ID);
							return success;
						}
						else if (success == UpdateResult.Exit)
						{
							log.Log("Execution of Step{0} was successful. Exiting.\r\n\r\n", step.ID);
							return success;
						}
					}
				}

				// Returns the result of the last executed step, or Error if no step ran.
				return success;
			}
			catch (Exception x)
			{
				log.Log("Error executing PID file: {0}\r\n", x.Message);
				return UpdateResult.Error;
			}
		}

		/// <summary>
		/// Set only by the empty-Step1 case or an exception caught in Parse.
		/// </summary>
		internal string GetLastErrorMessage()
		{
			return lastError;
		}
	}
}
