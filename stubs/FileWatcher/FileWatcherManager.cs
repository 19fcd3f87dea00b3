// Stand-in for the host library Awoo.FileWatcher.Core: where the host runs from.
using System.Windows.Forms;

namespace Awoo.FileWatcher.Core
{
    public static class FileWatcherManager
    {
        public static string StartupPath
        {
            get { return Application.StartupPath; }
        }
    }
}
