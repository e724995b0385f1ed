namespace EVVETIA
{
    // debug <command> [args]: runs the command, an error shows the whole exception.
    public class debug : ICommand
    {
        public int CmdExe()
        {
            EVVETIA.DebugMode = true;
            EVVETIA.ArgFirst = Args.GetNext();
            return EVVETIA.CommandExec();
        }
    }
}
