// Stand-in for the vendor's AutoMate.Utilities.v11 library: only the members AgentUpdater calls.
using System;
using System.IO;

namespace AutoMate.Utilities.v11
{
    public static class InfoManager
    {
        public static string GetDefaultTaskCachePath()
        {
            // The agent's task cache under the user's local application data
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoMate", "TaskCache");
        }
    }
}
