/*
 * Updates an installed agent in place by calling external tools in a fixed order. It stops the
 * agent service with sc, uninstalls two products with msiexec, reads the agent name, host and port
 * from the registry, and then silently installs a package from the task cache folder, passing
 * those values and the admin credentials as installer properties. Main quits early if the service
 * does not stop or if an uninstall times out. Five-second pauses separate the stages, and every
 * step writes to the event log under one source name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Threading.Tasks;
using AutoMate.Utilities.v11;
using Microsoft.Win32;

namespace AgentUpdater
{
    /// <summary>
    /// Holds only static state: the debug switch, the two product codes and the version suffix are
    /// shared by Main and both helper methods.
    /// </summary>
    class Program
    {
        /// <summary>
        /// When true, Main also logs each registry value it finds and the full install command
        /// line, with the password masked.
        /// </summary>
        public static bool DEBUGGING = false;
        /// <summary>
        /// Product code passed to msiexec /x as the second uninstall in
        /// UninstallPreviousAgentVersion.
        /// </summary>
        public static string BPA_PRODUCTKEY = "{ADD1F5CE-1382-42A0-B1A9-7E228BDBFA60}";
        /// <summary>
        /// Product code passed to msiexec /x as the first uninstall in
        /// UninstallPreviousAgentVersion.
        /// </summary>
        public static string AGENT_PRODUCTKEY = "{D3CBE942-69D4-41AF-999B-1E1BC47D62A8}";
        /// <summary>
        /// Appended to "AMAgent" to build the service name for sc, so "10" gives "AMAgent10". The
        /// registry paths in Main spell out their own "10" and do not read this field.
        /// </summary>
        public static string VERSIONNUMBER = "10";

        static void Main(string[] args)
        {
            // These defaults are used only when the matching command-line argument is missing.
            string adminUsername = "administrator";
            string adminPassword = "password";

            // The username is read from the first argument and the password from the second;
            // a missing argument keeps its default.
            if (args.Length > 0)
            {
                adminUsername = args[0];
                // Replace removes every copy of the marker, not just the leading one, and the rest
                // is passed to the decryption helper.
                if (adminUsername.StartsWith("#!ENCRYPTED!#"))
                    adminUsername = StringManager.DecryptTripleDESSalted(adminUsername.Replace("#!ENCRYPTED!#", ""));
            }
            if (args.Length > 1)
            {
                adminPassword = args[1];
                if (adminPassword.StartsWith("#!ENCRYPTED!#"))
                    adminPassword = StringManager.DecryptTripleDESSalted(adminPassword.Replace("#!ENCRYPTED!#", ""));
            }

            // The service must be stopped before anything is uninstalled; if the stop fails, Main
            // logs and returns without touching the installed products.
            bool RunningServiceShutdownSuccess = Shutdown_BPAAGent();
            if (!RunningServiceShutdownSuccess)
            {
                StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Aborting Agent update", EventLogEntryType.Information);
                return; // failed to shutdown running agent, don't continue with uninstall/install
            }

            System.Threading.Thread.Sleep(5000);

            // Returns false only when an uninstall hits its timeout, so Main goes on to install
            // even if an uninstall itself failed.
            var uninstallSuccess = UninstallPreviousAgentVersion();
            if (!uninstallSuccess)
            {
                StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Aborting Agent update", EventLogEntryType.Information);
                return; // failed to uninstall, don't continue with Agent install
            }

            System.Threading.Thread.Sleep(5000);

            //Get the registry values currently used for BPA, if any
            string agentName = System.Environment.MachineName; //default value for agent name
            // These defaults survive only if neither registry path supplies a value.
            string agentHost = "127.0.0.1";                    //default value for agent host
            string agentPort = "9600";                         //default value for agent port
            // Each value is read from this path first and then from the Wow6432Node path. A value
            // found under the second path overwrites the first, so with both present the
            // Wow6432Node copy wins.
            string regx86Key = @"SOFTWARE\AutoMate\Automate Agent 10\TaskService\Agent\";            //32-bit
            string regx64Key = @"SOFTWARE\Wow6432Node\AutoMate\Automate Agent 10\TaskService\Agent\"; //64-bit
            string regKeyValueName = null;

            StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Installing Agent update", EventLogEntryType.Information);

            //Attempt to get existing Agent Name
            regKeyValueName = "AgentName";
                                                //First check standard registry path
            try
            {
                // If the key is missing, OpenSubKey returns null and GetValue throws. If the value
                // is missing, res is null and ToString throws. Either way the empty catch keeps
                // the previous agentName.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regx86Key); //32-bit
                object res = regKey.GetValue(regKeyValueName);
                regKey.Close();
                agentName = res.ToString();
                if (DEBUGGING) { string message = $"Under x86 registry:\r\nFound existing agent name: {agentName}"; StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", message, EventLogEntryType.Information); }
            }
            catch (Exception) { }
                                                //Then, check beside Wow6432Node path
            try
            {
                // Runs even when the first read succeeded, so a value here replaces it.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regx64Key); //64-bit
                object res = regKey.GetValue(regKeyValueName);
                regKey.Close();
                agentName = res.ToString();
                if (DEBUGGING) { string message = $"Under x64 registry:\r\nFound existing agent name: {agentName}"; StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", message, EventLogEntryType.Information); }
            }
            catch (Exception) { }

            //Attempt to get existing Agent Host
            regKeyValueName = "Host";
                                                //First check standard registry path
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regx86Key); //32-bit
                object res = regKey.GetValue(regKeyValueName);
                regKey.Close();
                agentHost = res.ToString();
                if (DEBUGGING) { string message = $"Under x86 registry:\r\nFound existing server host: {agentHost}"; StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", message, EventLogEntryType.Information); }
            }
            catch (Exception) { }
                                                //Then, check beside Wow6432Node path
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regx64Key); //64-bit
                object res = regKey.GetValue(regKeyValueName);
                regKey.Close();
                agentHost = res.ToString();
                if (DEBUGGING) { string message = $"Under x64 registry:\r\nFound existing server host: {agentHost}"; StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", message, EventLogEntryType.Information); }
            }
            catch (Exception) { }

            //Attempt to get existing Agent Port
            regKeyValueName = "Port";
                                                //First check standard registry path
            try
            {
                // Same two-path pattern. A missing key or value leaves the default "9600", and the
                // value is kept as a string because it only goes onto the command line.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regx86Key); //32-bit
                object res = regKey.GetValue(regKeyValueName);
                regKey.Close();
                agentPort = res.ToString();
                if (DEBUGGING) { string message = $"Under x86 registry:\r\nFound existing server port: {agentPort}"; StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", message, EventLogEntryType.Information); }
            }
            catch (Exception) { }
                                                //Then, check beside Wow6432Node path
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regx64Key); //64-bit
                object res = regKey.GetValue(regKeyValueName);
                regKey.Close();
                agentPort = res.ToString();
                if (DEBUGGING) { string message = $"Under x64 registry:\r\nFound existing server port: {agentPort}"; StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", message, EventLogEntryType.Information); }
            }
            catch (Exception) { }

            //Build paths for .msi's

            var msi32bit = "Automate Agent 2022 (32-bit).msi";
            // Both files are expected in the task cache folder.
            var msi64bit = "Automate Agent 2022 (64-bit).msi";
            var msiName = string.Empty;

            // The process bitness picks the package, not the OS bitness, so a 32-bit build running
            // on 64-bit Windows installs the 32-bit package.
            if (System.Environment.Is64BitProcess)
                msiName = msi64bit;
            else
                msiName = msi32bit;

            var taskCache = InfoManager.GetDefaultTaskCachePath();

            // The working directory below is set to this folder, so msiexec gets the bare file
            // name rather than the full path.
            var installerPath = Path.Combine(taskCache, msiName);
            var escapedPassword = EscapeMsiValue(adminPassword);
            // Every property value is wrapped in quotes after EscapeMsiValue doubles any embedded
            // quotes. NOAGENTREGISTRATION=1 is always added.
            var cmdInstallArgs = $"AGENTNAME=\"{EscapeMsiValue(agentName)}\" AGENTHOST=\"{EscapeMsiValue(agentHost)}\" AGENTPORT=\"{EscapeMsiValue(agentPort)}\" ADMINUSERNAME=\"{EscapeMsiValue(adminUsername)}\" ADMINPASSWORD=\"{escapedPassword}\" NOAGENTREGISTRATION=1";

            //Build up and run the .exe
            var procInfo = new ProcessStartInfo();
            procInfo.UseShellExecute = true;
            procInfo.WindowStyle = ProcessWindowStyle.Hidden;
            procInfo.FileName = "msiexec.exe";
            procInfo.WorkingDirectory = Path.GetDirectoryName(installerPath);
            // /q runs the install with no user interface. The properties follow the package name
            // as PROPERTY="value" pairs.
            procInfo.Arguments = $"/i \"{msiName}\" /q {cmdInstallArgs}";

            // The mask replaces the exact escaped password text, so the logged line matches the
            // real arguments except for the password.
            if (DEBUGGING) { string message = $"Running this command:\r\n{procInfo.FileName} {procInfo.Arguments.Replace($"ADMINPASSWORD=\"{escapedPassword}\"", "ADMINPASSWORD=\"********\"")}"; StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", message, EventLogEntryType.Information); }

            var theProcess = new Process();
            theProcess.StartInfo = procInfo;
            // Unlike the uninstalls, this install has no timeout, so Main blocks until msiexec
            // exits.
            theProcess.Start();
            // A nonzero installer exit code is logged as a warning, and Main returns once msiexec exits.
            theProcess.WaitForExit();
            // Any nonzero code, including success-with-restart codes such as 3010, is logged as a
            // warning. There is no retry, and Main ends either way.
            if (theProcess.ExitCode != 0)
                StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", $"Agent update install ended with msiexec exit code {theProcess.ExitCode}", EventLogEntryType.Warning);

        }

        /// <summary>
        /// Doubles quotes so a value can sit inside a quoted installer property: a"b becomes a""b.
        /// A null value comes back as null and is written as nothing by the interpolation.
        /// </summary>
        private static string EscapeMsiValue(string value)
        {
            return value == null ? value : value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Returns true only when sc exits with code 0. Any other exit code, or an exception while
        /// starting sc, leaves the result false. Only the nonzero exit code is logged; exceptions
        /// are swallowed silently.
        /// </summary>
        public static bool Shutdown_BPAAGent()
        {
            bool Shutdown_BPAAGent_Success = false;

            StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Stopping Agent service in order to update", EventLogEntryType.Information);

            try
            {
                var procInfo = new ProcessStartInfo();

                procInfo.UseShellExecute = true;
                procInfo.WindowStyle = ProcessWindowStyle.Hidden;
                procInfo.FileName = "sc";
                // sc stop uses the service name built from VERSIONNUMBER, so that field must match
                // the installed service.
                procInfo.Arguments = $"stop AMAgent{VERSIONNUMBER}";

                Process theProcess = new Process();
                theProcess.StartInfo = procInfo;
                theProcess.Start();
                theProcess.WaitForExit();

                // The pause comes after sc exits and before the exit code is checked.
                System.Threading.Thread.Sleep(5000);

                if (theProcess.ExitCode == 0)
                {
                    Shutdown_BPAAGent_Success = true;
                    StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Agent service stopped successfully", EventLogEntryType.Information);
                }
                else
                {
                    StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "There was a problem stopping the Agent service", EventLogEntryType.Warning);
                }
            }
            catch
            { }

            return Shutdown_BPAAGent_Success;
        }

        /// <summary>
        /// Runs two msiexec /x calls one after the other, each inside a task that is waited on for
        /// at most the timeout. The result is false only when a wait times out. msiexec exit codes
        /// are never checked, so a product that is not installed still counts as success.
        /// </summary>
        public static bool UninstallPreviousAgentVersion()
        {
            bool uninstall_success = true;

            StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Uninstalling previous Agent", EventLogEntryType.Information);

            int timeOut_minutes = 5;
            // 5 × 60000 gives 300000 ms, used separately for each of the two waits, so the method
            // can take up to ten minutes.
            int timeOut_Milliseconds = timeOut_minutes * 60000;

            // Kept outside the lambda so the caller's thread can reach the started process and
            // kill it after a timeout.
            Process theProcess1 = null;
            var BPAAgent = Task.Factory.StartNew(() =>
            {
                try
                {
                    StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Uninstalling Agent .msi", EventLogEntryType.Information);

                    var procInfo = new ProcessStartInfo();

                    procInfo.UseShellExecute = true;
                    procInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procInfo.FileName = "msiexec.exe";
                    // /qn runs the uninstall with no user interface at all.
                    procInfo.Arguments = $"/x {AGENT_PRODUCTKEY} /qn";

                    theProcess1 = new Process();
                    theProcess1.StartInfo = procInfo;
                    theProcess1.Start();
                    theProcess1.WaitForExit();
                }
                catch (Exception)
                { }
            });

            // Wait 5 minutes for this to finish, otherwise kill it
            bool didNotTimoutBPAAgent = BPAAgent.Wait(timeOut_Milliseconds);
            // Kill ends only the msiexec process the task started. The task's WaitForExit then
            // returns inside the background thread.
            if (!didNotTimoutBPAAgent)
            {
                theProcess1.Kill();
                StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Agent .msi uninstall process was killed due to timeout", EventLogEntryType.Information);
            }

            // Same pattern as the first uninstall: a separate captured process, its own task and
            // its own timeout.
            Process theProcess2 = null;
            var BPAServerAndAgent = Task.Factory.StartNew(() =>
            {
                try
                {
                    StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Uninstalling Automate Enterprise .msi", EventLogEntryType.Information);

                    // Added only to this second uninstall's arguments.
                    var extraArgs = "SHOWREMOVALDIALOG=1";
                    var procInfo = new ProcessStartInfo();

                    procInfo.UseShellExecute = true;
                    procInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procInfo.FileName = "msiexec.exe";
                    procInfo.Arguments = $"/x {BPA_PRODUCTKEY} /qn {extraArgs}";

                    theProcess2 = new Process();
                    theProcess2.StartInfo = procInfo;
                    theProcess2.Start();
                    theProcess2.WaitForExit();

                    // Logged after msiexec exits whatever its exit code, so this message does not
                    // confirm that the removal worked.
                    StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Automate Enterprise .msi uninstall successful", EventLogEntryType.Information);
                }
                catch (Exception)
                { }
            });

            // Wait 5 minutes for this to finish, otherwise kill it
            bool didNotTimoutBPAServerAndAgent = BPAServerAndAgent.Wait(timeOut_Milliseconds);
            if (!didNotTimoutBPAServerAndAgent)
            {
                theProcess2.Kill();
                StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Automate Enterprise .msi uninstall process was killed due to timeout", EventLogEntryType.Information);
            }

            // A timeout in either uninstall fails the whole method, even when the other one
            // finished.
            if (!didNotTimoutBPAAgent || !didNotTimoutBPAServerAndAgent)
                uninstall_success = false;

            if (uninstall_success)
                StringManager.GuardedWriteToEventLog("Automate Enterprise 2022 Agent", "Agent uninstalled successfully", EventLogEntryType.Information);

            return uninstall_success;
        }
    }
}
