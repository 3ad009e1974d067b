/*
 * Carries a command string from a clicked button to the pages that handle it.
 */
using Jalromex.UI;

namespace Proteus.UI
{
    public class InterfaceCommandEventArgs : UiEventArgs
    {
        public string mCmd;

        public InterfaceCommandEventArgs(string cmd)
        {
            mCmd = cmd;
        }
    }
}
