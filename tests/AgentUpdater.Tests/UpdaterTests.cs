/*
 * Drives the built AgentUpdater.exe end to end in a child Mono process, then checks both what the
 * stubbed tools print and the entries written to a file-backed event log. Each test instance gets
 * a random work folder holding a service state file and a task cache with one .msi, and Run points
 * the child at them through environment variables, with the stubs folder first on PATH. The
 * registry store is shared by every instance through a variable set once in the static
 * constructor, so Dispose removes both AutoMate key trees and the work folder after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace AgentUpdater.Tests
{
    // Runs the built AgentUpdater.exe under Mono as a user does, with stubs/ leading PATH.
    // One class, so that the tests never run at once.
    public class UpdaterTests : IDisposable
    {
        private const string StandardKey = @"SOFTWARE\AutoMate\Automate Agent 10\TaskService\Agent";
        private const string Wow6432NodeKey = @"SOFTWARE\Wow6432Node\AutoMate\Automate Agent 10\TaskService\Agent";
        /// <summary>
        /// Five directories above the test output directory; Run puts its stubs folder at the front
        /// of the child's PATH.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        /// <summary>
        /// A fresh random name per instance keeps the service, cache and event log files of one
        /// test away from the others.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "AgentUpdater.Tests", Path.GetRandomFileName());

        static UpdaterTests()
        {
            // Mono keeps the registry store it first opens; the child inherits this one
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "AgentUpdater.Tests", "registry"));
        }

        public UpdaterTests()
        {
            // SC_SERVICES points the child here, and SetService writes the service's state into a
            // file named after it.
            Directory.CreateDirectory(Path.Combine(work, "services"));
            // The child's task cache resolves under work/data because Run sets XDG_DATA_HOME to
            // it, and the first test expects this empty .msi's name in the install line.
            Directory.CreateDirectory(Path.Combine(work, "data", "AutoMate", "TaskCache"));
            File.WriteAllText(Path.Combine(work, "data", "AutoMate", "TaskCache", "Automate Agent 2022 (64-bit).msi"), "");
        }

        public void Dispose()
        {
            // Passing false lets the delete succeed when a test set no registry value, so the tree
            // is absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\AutoMate", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\AutoMate", false);
            Directory.Delete(work, true);
        }

        [Fact]
        public void UpdateStopsUninstallsAndInstallsWithRegistryValues()
        {
            // Both keys carry AgentName, and the expected output takes WowAgent from Wow6432Node;
            // Host is set only under the standard key yet still reaches AGENTHOST, and the unset
            // port comes out as 9600.
            SetService("RUNNING");
            SetRegistryValue(StandardKey, "AgentName", "StandardAgent");
            SetRegistryValue(Wow6432NodeKey, "AgentName", "WowAgent");
            SetRegistryValue(StandardKey, "Host", "server.test");

            string output = Run("USER PASSWORD");

            Assert.Equal(
                "SERVICE_NAME: AMAgent10 STATE: 1 STOPPED\n" +
                "msiexec: removing product {D3CBE942-69D4-41AF-999B-1E1BC47D62A8}\n" +
                "msiexec: removing product {ADD1F5CE-1382-42A0-B1A9-7E228BDBFA60} SHOWREMOVALDIALOG=1\n" +
                "msiexec: installing Automate Agent 2022 (64-bit).msi\n" +
                "AGENTNAME=WowAgent\nAGENTHOST=server.test\nAGENTPORT=9600\nADMINUSERNAME=USER\nADMINPASSWORD=PASSWORD\nNOAGENTREGISTRATION=1\n",
                output);
            Assert.Equal(new[]
            {
                "Stopping Agent service in order to update", "Agent service stopped successfully",
                "Uninstalling previous Agent", "Uninstalling Agent .msi", "Uninstalling Automate Enterprise .msi",
                "Automate Enterprise .msi uninstall successful", "Agent uninstalled successfully", "Installing Agent update"
            }, EventLogMessages());
        }

        [Fact]
        public void EncryptedUserNameIsDecryptedAndSecondArgumentIsThePassword()
        {
            SetService("RUNNING");

            // Made with the README's openssl command from lab\admin
            string output = Run("#!ENCRYPTED!#U2FsdGVkX1/qipNRLD8VLRKKCg39sF2+TneXkLnk8Gg= SecondArgument");

            // No registry values are set here, so the expected name is the machine name and the
            // host is 127.0.0.1.
            Assert.EndsWith(
                "AGENTNAME=" + Environment.MachineName + "\nAGENTHOST=127.0.0.1\nAGENTPORT=9600\n" +
                "ADMINUSERNAME=lab\\admin\nADMINPASSWORD=SecondArgument\nNOAGENTREGISTRATION=1\n",
                output);
        }

        [Fact]
        public void ServiceNotRunningAbortsBeforeMsiexec()
        {
            // A service that is not running is expected to end the update before any msiexec line
            // is printed.
            SetService("STOPPED");

            string output = Run("USER PASSWORD");

            Assert.DoesNotContain("msiexec", output);
            Assert.Equal(new[]
            {
                "Stopping Agent service in order to update", "There was a problem stopping the Agent service", "Aborting Agent update"
            }, EventLogMessages());
        }

        private void SetService(string state)
        {
            File.WriteAllText(Path.Combine(work, "services", "AMAgent10"), state);
        }

        private static void SetRegistryValue(string key, string name, string value)
        {
            // Mono writes the value to disk when the key is closed
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                regKey.SetValue(name, value);
            }
        }

        private string Run(string arguments)
        {
            var procInfo = new ProcessStartInfo("mono", "AgentUpdater.exe " + arguments);
            procInfo.UseShellExecute = false;
            procInfo.RedirectStandardOutput = true;
            procInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // ':' is the Unix PATH separator, and putting stubs first makes the child find its
            // programs before any others with the same name.
            procInfo.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            procInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(work, "eventlog");
            procInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(work, "data");
            procInfo.EnvironmentVariables["SC_SERVICES"] = Path.Combine(work, "services");

            using (Process process = Process.Start(procInfo))
            {
                // All output is read before WaitForExit so that the child cannot block on a full
                // pipe while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Files are ordered by their numeric names, so 10.log sorts after 9.log, where string
        /// order would put it before 2.log.
        /// </summary>
        private List<string> EventLogMessages()
        {
            // One numbered file per entry, its message on the last line
            return Directory.GetFiles(Path.Combine(work, "eventlog", "Application"), "*.log")
                .OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)))
                .Select(file => File.ReadAllLines(file).Last().Trim())
                .ToList();
        }
    }
}
