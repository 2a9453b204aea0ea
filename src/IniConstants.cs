/*
 * Holds the key names of the step-file INI format: a summary section, one section per step, and
 * per-step properties such as the command, wait flag, timeout and expected exit code.
 */
namespace PidUpdaterLib
{
    public class IniConstants
    {
        public static readonly string INI_SECTION_SUMMARY = "Summary";
        /// <summary>
        /// A format string for step section names; formatting it with 3 gives Step3.
        /// </summary>
        public static readonly string INI_SECTION_STEP_FORMAT = "Step{0}";
        public static readonly string INI_PROP_NAME = "Name";
        public static readonly string INI_PROP_DESCRIPTION = "Description";
        public static readonly string INI_PROP_CHECKSUM = "Checksum";

        public static readonly string INI_PROP_COMMAND = "Command";
        public static readonly string INI_PROP_STOP_ON_ERROR = "StopOnError";
        public static readonly string INI_PROP_WAIT = "Wait";
        public static readonly string INI_PROP_TIMEOUT = "Timeout";
        public static readonly string INI_PROP_WORKING_DIRECTORY = "WorkingDirectory";
        public static readonly string INI_PROP_SUCCESS_EXIT_CODE = "SuccessExitCode";

    }
}
