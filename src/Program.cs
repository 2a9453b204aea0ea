namespace PidUpdaterLib
{
    public class Program
    {
        /// <summary>
        /// Takes the full path of Update.ini and returns the UpdateResult as the exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            return (int)new PidUpdater(args).Run();
        }
    }
}
