/*
 * Controls the Pi over two SSH sessions to the configured address, one as the normal user and one
 * as root. A background task opens the sessions and retries until both are up. Commands then go
 * through them: GPIO 7 writes to activate or deactivate, restarting openbm-gateway, and setting
 * the system date. When the user session is down, activation and restart instead run local shell
 * scripts with Process.Start and start a new connect attempt. Until connecting has finished,
 * ExecuteCommand returns false.
 */
namespace DortaTix
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    using DradeRix;
    using DradeRix.Enum;

    using Renci.SshNet;

    public class LinuxController
    {
        #region Fields

        /// <summary>
        /// Re-entry guard for RestartOpenBmServer. While it is set, further calls return at once
        /// without restarting anything.
        /// </summary>
        private bool _restartOpenBmServerSemaphore;

        /// <summary>
        /// Built unconnected from Config when the object is created. ConnectUserAsync replaces it
        /// with a new client before connecting.
        /// </summary>
        private SshClient _sshUser = new SshClient(Config.SSHAddress, Config.PiUser, Config.PiUserPassword);

        private SshClient _sshRoot = new SshClient(Config.SSHAddress, Config.PiRootUser, Config.PiRootUserPassword);

        /// <summary>
        /// Set in the constructor to the full type name and used as the prefix of every log sender
        /// string.
        /// </summary>
        public string CLASS_NAME;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Returns before the sessions are connected, because connecting runs on a separate task.
        /// </summary>
        public LinuxController()
        {
            this.CLASS_NAME = typeof(LinuxController).ToString();
            string senderInfo = this.CLASS_NAME + ".ctor";
            Logger.Log(new LogMessage("Start LinuxController", eLogLvl.eDEBUG, senderInfo));

            this.ConnectUserAsync();

            Logger.Log(new LogMessage("LinuxController Instance", eLogLvl.eDEBUG, senderInfo));
        }

        /// <summary>
        /// Runs on a started Task, so the caller never blocks. The user session is handled first,
        /// and the root session only after the user loop has ended. If either session is down at
        /// the end, the task calls this method again, which starts a new task, and the current one
        /// finishes. The continuation logs only if the task faults.
        /// </summary>
        private void ConnectUserAsync()
        {
            string senderInfo = this.CLASS_NAME + ".ConnectUser";

            var myTask = new Task(
                () =>
                    {
                        Logger.Log(new LogMessage("Connect SSH Sessions", eLogLvl.eINFO0, senderInfo));
                        //Connect User
                        if (!this._sshUser.IsConnected)
                        {
                            Logger.Log(new LogMessage(
                                String.Format(
                                    "Init SSH Session to {0} as {1}",
                                    Config.SSHAddress,
                                    Config.PiUser),
                                eLogLvl.eINFO0, senderInfo));

                            // Each connect cycle begins with a fresh client built from the current
                            // Config values.
                            this._sshUser = new SshClient(Config.SSHAddress, Config.PiUser, Config.PiUserPassword);
                            // A Connect that throws (Pi not reachable) counts as not connected.
                            TryConnect(this._sshUser);

                            // Retries once per second with no limit.
                            while (!this._sshUser.IsConnected)
                            {
                                TryConnect(this._sshUser);
                                Thread.Sleep(1000);
                                Logger.Log(new LogMessage(
                                    String.Format(
                                        "Connect UserSession to {0} as {1} faild --try again",
                                        Config.SSHAddress,
                                        Config.PiUser),
                                    eLogLvl.eINFO0, senderInfo));
                            }

                            Logger.Log(new LogMessage("Connected Linux UserSession", eLogLvl.eINFO0, senderInfo));
                        }

                        //Connect Root
                        if (!this._sshRoot.IsConnected)
                        {
                            Logger.Log(new LogMessage(
                               String.Format(
                                   "Init SSH Session to {0} as {1}",
                                   Config.SSHAddress,
                                   Config.PiRootUser),
                               eLogLvl.eINFO0, senderInfo));

                            // Same pattern as the user session, with the root credentials. Its
                            // retry loop also has no limit.
                            this._sshRoot = new SshClient(
                                Config.SSHAddress,
                                Config.PiRootUser,
                                Config.PiRootUserPassword);
                            TryConnect(this._sshRoot);

                            while (!this._sshRoot.IsConnected)
                            {
                                TryConnect(this._sshRoot);
                                Thread.Sleep(1000);
                                Logger.Log(new LogMessage(
                                    String.Format(
                                        "Connect RootSession to {0} as {1} faild --try again",
                                        Config.SSHAddress,
                                        Config.PiRootUser),
                                    eLogLvl.eINFO0, senderInfo));
                            }

                            Logger.Log(new LogMessage("Connected Linux RootSession", eLogLvl.eINFO0, senderInfo));
                        }

                        //again if still offline
                        if (!this._sshUser.IsConnected || !this._sshRoot.IsConnected)
                        {
                            Logger.Log(
                                new LogMessage(
                                    String.Format(
                                        "SSH {0} not yet connected --> reconnect",
                                        (this._sshUser.IsConnected) ? "User" : "Root"),
                                    eLogLvl.eERROR, senderInfo));

                            this.ConnectUserAsync();
                        }
                    });

            myTask.Start();

            myTask.ContinueWith(
                t => { Logger.Log(new LogMessage(string.Format("Error executing connect Taskt: {0}", t.Exception), eLogLvl.eERROR, senderInfo)); },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Catches every exception, so a failed attempt shows only as IsConnected staying false.
        /// </summary>
        private static void TryConnect(SshClient tClient)
        {
            try
            {
                tClient.Connect();
            }
            catch (Exception)
            {
                // The caller sees IsConnected false and tries again.
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Picks the root or user session by tAsRoot. It returns false without running anything
        /// when that session is not connected. True means only that RunCommand returned; the
        /// command's exit status and output are not examined.
        /// </summary>
        private bool ExecuteCommand(string tCommand, Boolean tAsRoot = false)
        {
            string senderInfo = this.CLASS_NAME + ".ExecuteCommand";
            Logger.Log(new LogMessage(String.Format("'{0}' as root:'{1}'", tCommand, tAsRoot), eLogLvl.eINFO0, senderInfo));

            if (tAsRoot)
            {
                if (this._sshRoot.IsConnected)
                {
                    this._sshRoot.RunCommand(tCommand);
                }
                else
                {
                    Logger.Log(new LogMessage("SSH Root Session not yet online --> Have to wait", eLogLvl.eERROR, senderInfo));
                    return false;
                }
            }
            else
            {
                if (this._sshUser.IsConnected)
                {
                    this._sshUser.RunCommand(tCommand);
                }
                else
                {
                    Logger.Log(new LogMessage("SSH User Session not yet online --> Have to wait", eLogLvl.eERROR, senderInfo));
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Disconnects both sessions before disposing them. The fields keep the disposed clients.
        /// </summary>
        public void Close()
        {
            this._sshUser.Disconnect();
            this._sshRoot.Disconnect();
            this._sshUser.Dispose();
            this._sshRoot.Dispose();
        }

        /// <summary>
        /// Writes 0 to GPIO 7 through the user session and returns ExecuteCommand's result. With no
        /// session, it starts a new connect attempt, runs the local ActivatePi script and returns
        /// true whatever the script does. Dispose releases only the process handle and does not
        /// wait for the script.
        /// </summary>
        public bool ActivatePi()
        {
            if (this._sshUser.IsConnected)
            {
                return this.ExecuteCommand("echo '0' > /sys/class/gpio/gpio7/value");
            }

            this.ConnectUserAsync();
            Process.Start("sh", "/home/GarravanInterface/Script/ActivatePi").Dispose();
            return true;
        }

        /// <summary>
        /// Mirror of ActivatePi: writes 1 to GPIO 7, or falls back to the local DeActivatePi
        /// script.
        /// </summary>
        public bool DeActivatePi()
        {
            if (this._sshUser.IsConnected)
            {
                return this.ExecuteCommand("echo '1' > /sys/class/gpio/gpio7/value");
            }

            this.ConnectUserAsync();
            Process.Start("sh", "/home/GarravanInterface/Script/DeActivatePi").Dispose();
            return true;
        }

        /// <summary>
        /// Kills openbm-gateway, waits 100 ms, then starts it again. The fallback uses local
        /// scripts when the user session is down. The 200 ms pause afterwards keeps the guard set a
        /// little longer, so calls arriving right after the start return at once.
        /// </summary>
        public void RestartOpenBmServer()
        {
            string senderInfo = this.CLASS_NAME + ".RestartOpenBmServer";

            if (this._restartOpenBmServerSemaphore)
            {
                return;
            }

            this._restartOpenBmServerSemaphore = true;

            try
            {
                if (this._sshUser.IsConnected)
                {
                    this.ExecuteCommand("pkill openbm-gateway");
                    Thread.Sleep(100);
                    // nohup with output sent to /dev/null and a trailing & detaches the gateway,
                    // so RunCommand returns instead of waiting on the process.
                    this.ExecuteCommand("nohup /home/GarravanInterface/OpenBmServer/openbm-gateway-run > /dev/null 2>&1 &");
                }
                else
                {
                    Logger.Log(new LogMessage("SSH Session not yet Online --> DoShellCommand", eLogLvl.eWARNING, senderInfo));
                    Process.Start("sh", "/home/GarravanInterface/Script/KillOpenBmServer").Dispose();
                    Thread.Sleep(100);
                    Process.Start("sh", "/home/GarravanInterface/Script/StartOpenBmServer").Dispose();
                }

                Thread.Sleep(200);
            }
            finally
            {
                // Cleared also when an exception escapes above, so later restarts still run.
                this._restartOpenBmServerSemaphore = false;
            }
        }

        /// <summary>
        /// Sends "date" as root with month, day, hour and minute padded to two digits, then the
        /// full year, in the MMDDhhmmYYYY form. Seconds are not set.
        /// </summary>
        public bool SetDateAndTime(DateTime tDateTime)
        {
            return this.ExecuteCommand(
                String.Format(
                    "date {0:d2}{1:d2}{2:d2}{3:d2}{4:d2}",
                    tDateTime.Month,
                    tDateTime.Day,
                    tDateTime.Hour,
                    tDateTime.Minute,
                    tDateTime.Year),
                true);
        }

        #endregion
    }
}
