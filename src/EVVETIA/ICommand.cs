/*
 * Contract shared by commands such as sleep: CmdExe runs the command and returns its integer
 * result code.
 */
namespace EVVETIA {
    public interface ICommand {
        int CmdExe();
    }
}
