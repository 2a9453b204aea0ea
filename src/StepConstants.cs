/*
 * Lists the step command keywords and built-in placeholder names. PidStep.Execute compares the
 * lowercased first token with the keywords, so they must stay lowercase; set is also tested, with
 * a trailing space, against the lowercased command. ExpandVariables replaces placeholders
 * literally, so the surrounding $ signs are part of the text that must match.
 */
namespace PidUpdaterLib
{
    public class StepConstants
    {
        public static readonly string INI_CMD_START_SERVICE = "startservice";
        public static readonly string INI_CMD_STOP_SERVICE = "stopservice";
        public static readonly string INI_CMD_GET_PROCESS_ID = "getprocessid";
        public static readonly string INI_CMD_EXIT_AND_RESUME = "exitandresume";
        public static readonly string INI_CMD_SET_VARIABLE = "set";
        public static readonly string INI_CMD_UPDATE_INI = "updateini";
        public static readonly string INI_CMD_DELETE_INI = "deleteini";
        public static readonly string INI_CMD_ON_ERROR_RESUME = "onerrorresume";
        public static readonly string INI_CMD_EXIT = "exit";

        /* VARIABLES */
        public static readonly string VAR_PROGRAM_FILES = "$PROGRAMFILES$";
        public static readonly string VAR_WINDOWS_DIR = "$WINDOWSDIR$";
        public static readonly string VAR_WINDOWS_SYS_DIR = "$WINDOWSSYSDIR$";

        public static readonly string VAR_VAM_CLIENT_FOLDER = "$VAMCLIENTFOLDER$";
        /// <summary>
        /// Filled from PidStep.pidFilePath with any trailing backslash removed.
        /// </summary>
        public static readonly string VAR_PDI_FILE_FOLDER = "$PDIFILEFOLDER$";
        public static readonly string VAR_PDI_UPDATER_FOLDER = "$PDIUPDATERFOLDER$";


    }
}
