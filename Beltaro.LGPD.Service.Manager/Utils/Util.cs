/*
 * Installs, uninstalls, starts, stops and queries a Windows service on the local machine, found by
 * the name in serviceName. InstallService loads the service assembly at servicePath through
 * AssemblyInstaller in a throwaway AppDomain. After a fresh install it sets restart-on-failure
 * with the sc tool. StartService and the instance StopService poll once a second until the service
 * leaves a pending state, while the static StopService waits with a timeout.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Data.Sql;
using System.Threading;
using Beltaro.LGPD.Service.Model;
using System.Linq;
using System.ServiceProcess;

namespace Beltaro.LGPD.Service.Manager.Utils
{
    public class Util
    {
        /// <summary>
        /// Matched case-sensitively against ServiceController.ServiceName, the key name and not the
        /// display name, by the instance methods; _servicePath is the assembly file handed to
        /// AssemblyInstaller.
        /// </summary>
        private string _serviceName;
        private string _servicePath;

        public string serviceName
        {
            get { return _serviceName; }
            set { _serviceName = value; }
        }

        public string servicePath
        {
            get { return _servicePath; }
            set { _servicePath = value; }
        }

        /// <summary>
        /// Obter o status do serviço.
        /// </summary>
        public int GetStatusService()
        {
            // Any state other than Running, including StartPending or Paused, reports 1
            // (_ServiceStopped); when no service matches, the result is 0.
            int serviceStatus = (int)ServiceStatus._ServiceNotInstalled;
            ServiceController[] services = ServiceController.GetServices(".");
            ServiceController serviceController = services.FirstOrDefault(s => s.ServiceName == serviceName);

            if (serviceController != null)
            {
                if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    serviceStatus = (int)ServiceStatus._ServiceStopped;
                }
                else if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    serviceStatus = (int)ServiceStatus._ServiceRunning;
                }
            }

            return serviceStatus;
        }

        /// <summary>
        /// Instalar ou desinstalar o serviço.
        /// </summary>
        /// <param name="doInstall"></param>
        public void InstallService(bool doInstall)
        {
            // The lookup decides the action: install only when no service has this name, uninstall
            // only when one does; any other combination does nothing.
            ServiceController[] services = ServiceController.GetServices(".");
            ServiceController serviceController = services.FirstOrDefault(s => s.ServiceName == serviceName);

            // The installer loads the service assembly into this separate domain, so unloading the
            // domain in the outer finally releases that assembly; an assembly loaded into the
            // current domain can't be unloaded.
            AppDomain domain = AppDomain.CreateDomain("DomainBeltaroOMS");

            try
            {
                // The AssemblyInstaller is constructed with the assembly path and an empty command
                // line.
                using (AssemblyInstaller ai = domain.CreateInstance(typeof(AssemblyInstaller).Assembly.FullName, typeof(AssemblyInstaller).FullName, false, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.CreateInstance | System.Reflection.BindingFlags.ExactBinding, null, new object[] { _servicePath, new string[] { } }, null, null).Unwrap() as AssemblyInstaller)
                {
                    ai.UseNewContext = true;
                    try
                    {
                        if (doInstall && serviceController == null)
                        {     
                            // An event source left from an earlier install is deleted first, so
                            // the installer can register it again.
                            if (EventLog.SourceExists("Beltaro.LGPD.Service"))
                            {
                                EventLog.DeleteEventSource("Beltaro.LGPD.Service", ".");
                            }

                            ai.Install(null);
                            ai.Commit(null);
                            try
                            {
                                // A failure to set recovery options is ignored, and the install
                                // still counts as done.
                                Util.SetRecoveryOptions(serviceName);
                            }
                            catch
                            {
                            }

                        }
                        else if (!doInstall && serviceController != null)
                        {
                            ai.Uninstall(null);
                        }
                    }
                    catch (Exception)
                    {
                        try
                        {
                            // Rollback runs after a failed uninstall as well as after a failed
                            // install; its own errors are dropped so the original exception is the
                            // one rethrown.
                            ai.Rollback(null);
                        }
                        catch
                        {
                        }
                        throw;
                    }
                    finally
                    {
                        if (serviceController != null)
                        {
                            serviceController.Dispose();
                        }
                    }
                }
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Configura o serviço para tentar reiniciar após a primeira e a segunda falha. Caso falhe
        /// uma terceira vez, o serviço não tenta reiniciar e permanece parado.
        /// </summary>
        private static void SetRecoveryOptions(string serviceName)
        {
            int exitCode;

            using (Process process = new Process())
            {
                ProcessStartInfo startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // reset= 86400 clears the failure count after 86400 s (one day); restart/120000
                // twice restarts the service 120000 ms (two minutes) after the first and second
                // failures, and the empty third action leaves it stopped. Quotes are stripped from
                // the name so it stays a single quoted argument.
                startInfo.Arguments = $"failure \"{(serviceName ?? string.Empty).Replace("\"", string.Empty)}\" reset= 86400 actions= restart/120000/restart/120000//";
                process.Start();
                process.WaitForExit();

                exitCode = process.ExitCode;
                process.Close();
            }

            // A non-zero sc exit code becomes InvalidOperationException, which InstallService
            // swallows.
            if (exitCode != 0)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Iniciar o serviço.
        /// </summary>
        public void StartService()
        {
            try
            {
                // The service must be installed: with no match, serviceController is null and the
                // first Status read throws.
                using (ServiceController serviceController = ServiceController.GetServices(".").FirstOrDefault(s => s.ServiceName == serviceName))
                {
                    // A service that is still stopping can't be started, so this waits for
                    // StopPending to end, polling every second with no time limit.
                    if (serviceController.Status == ServiceControllerStatus.StopPending)
                    {
                        while (serviceController.Status == ServiceControllerStatus.StopPending)
                        {
                            Thread.Sleep(new TimeSpan(0, 0, 1));
                            serviceController.Refresh();
                        }
                    }

                    // Start throws InvalidOperationException if the service is already running;
                    // the wait below also has no limit, and a service that fails during start-up
                    // ends the loop in Stopped without an error.
                    serviceController.Start();
                    serviceController.Refresh();

                    if (serviceController.Status == ServiceControllerStatus.StartPending)
                    {
                        while (serviceController.Status == ServiceControllerStatus.StartPending)
                        {
                            Thread.Sleep(new TimeSpan(0, 0, 1));
                            serviceController.Refresh();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Parar o serviço.
        /// </summary>
        /// <param name="serviceName"></param>
        public static void StopService(String serviceName, int timeoutMilliseconds = 10000)
        {
            // ServiceController accepts either the service name or the display name here.
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                service.Refresh();
                // Only a Running service is stopped; any other state, including StopPending or
                // Paused, throws with a message saying it is already stopped.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    // If the service can't accept a stop, Stop is skipped but the wait still runs,
                    // so the call ends in a timeout.
                    if (service.CanStop)
                    {
                        service.Stop();
                    }
                    // WaitForStatus throws System.ServiceProcess.TimeoutException once the timeout
                    // passes, which is 10 s with the default 10000 ms.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                else
                {
                    throw new Exception($"{ service.DisplayName } --> já esta parado.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                service.Dispose();
            }
        }

        public void StopService()
        {
            try
            {
                // Stop throws InvalidOperationException if the service is not running; the wait
                // then polls StopPending every second without a limit.
                using (ServiceController serviceController = ServiceController.GetServices(".").FirstOrDefault(s => s.ServiceName == serviceName))
                {
                    serviceController.Stop();
                    serviceController.Refresh();
                    if (serviceController.Status == ServiceControllerStatus.StopPending)
                    {
                        while (serviceController.Status == ServiceControllerStatus.StopPending)
                        {
                            Thread.Sleep(new TimeSpan(0, 0, 1));
                            serviceController.Refresh();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }        
    }
}
