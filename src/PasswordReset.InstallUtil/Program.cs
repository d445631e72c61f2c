/*
 * Installs or removes a Windows service, but only on Windows 7, driven by a single -install or
 * -uninstall argument, and reports success through the process exit code. Install first locks down
 * the ACL on a registry key under HKLM, then replaces any existing registration of the service and
 * starts it. Uninstall stops and removes the service only if it is registered. Registration goes
 * through the framework's installutil.exe when it exists in the runtime directory, otherwise
 * through ManagedInstallerClass in-process.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using log4net;
using log4net.Config;

namespace PasswordReset.InstallUtil
{
    class Program
    {
        /// <summary>
        /// Compared against ServiceController.ServiceName, the service's short name rather than its
        /// display name, when looking up the registration.
        /// </summary>
        private static readonly string ServiceName = "PasswordReset.Launcher";
        private static readonly string ServiceExe = "PasswordReset.Service.ServiceHost.exe";
        
        private static readonly SecurityIdentifier AdminGroup = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        private static readonly SecurityIdentifier UsersGroup = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        private static readonly SecurityIdentifier SystemAcct = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly string InstallUtilPath = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe");
        /// <summary>
        /// The service exe is expected beside this installer's assembly, not in the working
        /// directory, and install throws if it is missing there.
        /// </summary>
        private static readonly string ServiceFullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ServiceExe);
        private static readonly ILog Log = LogManager.GetLogger("PasswordReset.InstallUtil");

        /// <summary>
        /// Runs before Main, so even the argument errors that Main logs go through the log4net
        /// configuration.
        /// </summary>
        static Program()
        {
            InitializeLogging();
        }
        
        /// <summary>
        /// Configure Log4net
        /// </summary>
        public static void InitializeLogging()
        { 
            // For dev, use executing assembly; installed it will be in same dir
            var log4NetConfig = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "log4net.config");
            if (!File.Exists(log4NetConfig))
            {
                // Fallback to current directory; supports debugging from studio
                log4NetConfig = Path.Combine(Directory.GetCurrentDirectory(), "log4net.config");
            }
            // Watching also reloads the settings if the file changes while the installer runs.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(log4NetConfig));
        }
        
        public static bool IsWindows7
        {
            // Version 6.1 is Windows 7 (shared with Server 2008 R2), so 6.0 or 6.2 give false and
            // Main logs an error without acting.
            get { return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1; }
        }

        static int Main(string[] args)
        {
            // The exit code stays 1 for every failure path: a missing argument, another OS, an
            // unknown argument or any exception. Only a completed install or uninstall sets 0.
            var ret = 1;
            
            if (args.Length == 0)
            {
                Log.Error("Missing argument. expected -install or -uninstall");
            }
            else if (!IsWindows7)
            {
                Log.Error("Service is not required for this version of Windows");
            }
            else
            {
                try
                {
                    // Only args[0] is read and its case is ignored, so "-INSTALL" also matches,
                    // and any extra arguments are ignored.
                    if (args[0].Equals("-install", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Install();
                        ret = 0;
                    }
                    else if (args[0].Equals("-uninstall", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Uninstall();
                        ret = 0;
                    }
                    else
                    {
                        Log.Error(string.Format("Expected -install or -uninstall, received: {0}", args[0]));
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from any step are logged with their stack trace instead of
                    // rethrown, so a caller sees only exit code 1.
                    Log.Error(string.Format("Error: {0}", e));
                }
            }

            return ret;
        }
        
        private static void Install()
        {
            // The ACL step runs first, so if it throws, no service changes are made.
            SetRegistryAcls();
            InstallAndStartService();
        }

        private static void Uninstall()
        {
            // Uninstalling when no service is registered only logs, and Main still returns 0.
            if (ServiceInstalled())
            {
                StopService();
                UninstallService();
            }
            else
            {
                Log.Info("Password reset service is not installed, skipping uninstall.");
            }
        }

        private static void SetRegistryAcls()
        { 
            var regKey = @"SOFTWARE\PasswordReset";

            // CreateSubKey opens the key if it already exists, so a repeated install applies the
            // same rules again.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKey))
            { 
                if (key != null)
                {
                    var readRules = new RegistryAccessRule(UsersGroup, RegistryRights.ExecuteKey,
                                                      InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                      PropagationFlags.None, AccessControlType.Allow);

                    var adminRules = new RegistryAccessRule(AdminGroup, RegistryRights.FullControl,
                                                      InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                      PropagationFlags.None, AccessControlType.Allow);

                    var systemRules = new RegistryAccessRule(SystemAcct, RegistryRights.FullControl,
                                                      InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                      PropagationFlags.None, AccessControlType.Allow);

                    var keyAcls = key.GetAccessControl();
                    
                    // Remove parent's inherited access
                    keyAcls.SetAccessRuleProtection(true, false);

                    // Add access
                    keyAcls.AddAccessRule(adminRules);
                    keyAcls.AddAccessRule(systemRules);
                    
                    // RemoveAccessRuleAll drops every Allow rule for Users on this key whatever
                    // its rights, so readRules serves only to name the identity and the rule type.
                    keyAcls.RemoveAccessRuleAll(readRules);
                    
                    // Until this call all edits work on an in-memory security descriptor, so
                    // nothing reaches the registry before it.
                    key.SetAccessControl(keyAcls);
                }
            }
        }

        private static void InstallAndStartService()
        {
            if (!File.Exists(ServiceFullPath))
            {
                throw new Exception("Service exe not found.");
            }

            // An existing registration is stopped and removed first, so the install below starts
            // from an unregistered service.
            if (ServiceInstalled())
            {
                Log.Warn("Service already installed, re-installing.");
                StopService();
                UninstallService();
            }

            InstallService();
            // Start is only requested and not awaited, so the installer may exit while the service
            // is still starting.
            StartService();
        }

        private static bool ServiceInstalled()
        {
            using (var pswdReset = GetServiceController())
            {
                // Only existence is checked here; the controller is disposed at once, and later
                // steps query again instead of reusing it.
                return pswdReset != null;
            }
        }

        private static void StopService()
        {
            using (var pswdReset = GetServiceController())
            {
                if (pswdReset == null)
                {
                    throw new Exception("Password reset launcher service not installed");
                }

                // Stop is only requested while the service is running, because in other states the
                // call could throw; it is awaited so that removal does not meet a stopping service.
                if (pswdReset.Status == ServiceControllerStatus.Running)
                {
                    Log.Info("Stopping password reset launcher service...");
                    pswdReset.Stop();
                    pswdReset.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
        }

        private static void StartService()
        {
            using (var pswdReset = GetServiceController())
            {
                if (pswdReset == null)
                {
                    throw new Exception("Password reset launcher service not installed");
                }

                // Any state other than Running leads to a Start request, without waiting for
                // Running.
                if (pswdReset.Status != ServiceControllerStatus.Running)
                {
                    Log.Info("Starting password reset launcher service...");
                    pswdReset.Start();
                }
            }
        }

        private static void UninstallService()
        {
            Log.Info("Uninstalling password reset service...");

            // Attempt to execute installutil.exe (will be in installed environment), otherwise attempt manual install/uninstall
            if (File.Exists(InstallUtilPath))
            {
                // The path is quoted because the arguments are joined into one command line, and a
                // directory containing spaces would otherwise split into several arguments.
                // InstallHelper takes the array directly and needs no quotes.
                CallInstallUtil(new [] { "/u", string.Format("\"{0}\"", ServiceFullPath) });
            }
            else
            {
                ManagedInstallerClass.InstallHelper(new[] { "/u", ServiceFullPath });
            }
        }

        private static void InstallService()
        {
            Log.Info("Installing password reset service...");

            // Attempt to execute installutil.exe (will be in installed environment), otherwise attempt manual install/uninstall
            if (File.Exists(InstallUtilPath))
            {
                CallInstallUtil(new [] { string.Format("\"{0}\"", ServiceFullPath) });
            }
            else
            {
                ManagedInstallerClass.InstallHelper(new[] { ServiceFullPath });
            }
        }

        private static ServiceController GetServiceController()
        {
            // Scans all services on the local machine with an exact, case-sensitive name
            // comparison, returning null when none matches.
            return ServiceController.GetServices().FirstOrDefault(ctrl => ctrl.ServiceName == ServiceName);
        }

        private static void CallInstallUtil(string[] args)
        {
            using (var installUtilCall = new Process()
                {
                    StartInfo =
                        {
                            FileName = InstallUtilPath,
                            Arguments = string.Join(" ", args),
                            WindowStyle = ProcessWindowStyle.Hidden,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        }
                })
            {
                installUtilCall.ErrorDataReceived += (sender, e) => Log.Error(e.Data);
                installUtilCall.OutputDataReceived += (sender, e) => Log.Info(e.Data);
                // Stream redirection requires UseShellExecute to be false, and setting it here
                // still takes effect because it comes before Start.
                installUtilCall.StartInfo.UseShellExecute = false;
                installUtilCall.Start();
                // Asynchronous reads begin after Start and before WaitForExit, so both pipes are
                // drained into the log while installutil runs and the child cannot block on a full
                // output buffer.
                installUtilCall.BeginOutputReadLine();
                installUtilCall.BeginErrorReadLine();
                installUtilCall.WaitForExit();

                // A non-zero exit becomes an exception, which Main logs and turns into exit code
                // 1.
                if (installUtilCall.ExitCode != 0)
                {
                    throw new Exception(string.Format("InstallUtil error: {0}", installUtilCall.ExitCode));
                }
            }
        }
    }
}
