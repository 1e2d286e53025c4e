/*
 * Hardware controller that joins a LinuxController (SSH and GPIO control) with a TCPIPClient
 * (message transport). Start must run first, because the other methods use the two fields it
 * creates. It subscribes to the client's messages and re-raises them as this object's
 * OnNewIBusMessage. It also hands the client RestartOpenBmServer as a callback. Activate switches
 * the Pi through LinuxController and records the outcome in PiIsActive.
 */
namespace DortaTix
{
    using System;
    using System.Reflection;

    using DradeRix;
    using DradeRix.Enum;
    using DradeRix.Events;
    using DradeRix.Job;

    public class RaspBerryController : iHardwareController
    {
        #region Public Events

        public event IBusMessageEventHandler OnNewIBusMessage;

        #endregion

        #region Properties

        /// <summary>
        /// Tracked here from the return values of ActivatePi and DeActivatePi, not read back from
        /// the Pi. Start resets it to false.
        /// </summary>
        public bool PiIsActive { get; private set; }

        public void Start()
        {
            string senderInfo = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;

            Logger.Log(new LogMessage(
                "Start RaspBerryController " + Config.Version, eLogLvl.eINFO0, senderInfo));

            Logger.Log(new LogMessage("Create LinuxController", eLogLvl.eINFO0, senderInfo));
            // Constructing it starts the background SSH connect, so the sessions may still be down
            // when Start returns.
            this.mLinuxController = new LinuxController();

            Logger.Log(new LogMessage("LinuxController Instance", eLogLvl.eINFO0, senderInfo));

            this.PiIsActive = false;

            Logger.Log(new LogMessage("Create TCPIPClient", eLogLvl.eINFO0, senderInfo));
            this.mClient = new TCPIPClient();

            Logger.Log(new LogMessage("TCPIPClient Instance", eLogLvl.eINFO0, senderInfo));

            this.mClient.OnNewIBusMessage += this.mClient_OnNewIBusMessage;
            // The handler is attached before Start, so messages that arrive during start-up are
            // not missed.
            this.mClient.Start(this.mLinuxController.RestartOpenBmServer);

            Logger.Log(new LogMessage("RaspBerryController Online", eLogLvl.eINFO0, senderInfo));
        }

        public void AddJob(JobSendMessage tJob)
        {
            this.mClient.AddJob(tJob);
        }

        /// <summary>
        /// Acts only when the requested state differs from PiIsActive; a repeated request is only
        /// logged.
        /// </summary>
        public void Activate(bool tValue)
        {
            string senderInfo = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;

            if (tValue)
            {
                if (!this.PiIsActive)
                {
                    Logger.Log(new LogMessage("ActivatePi", eLogLvl.eINFO0, senderInfo));
                    this.PiIsActive = this.mLinuxController.ActivatePi();
                }
                else
                {
                    Logger.Log(new LogMessage("Pi active --> nothing to do", eLogLvl.eINFO0, senderInfo));
                }
            }
            else
            {
                if (this.PiIsActive)
                {
                    Logger.Log(new LogMessage("DeActivatePi", eLogLvl.eINFO0, senderInfo));
                    // DeActivatePi returning false leaves PiIsActive true, so a later
                    // Activate(false) tries again.
                    this.PiIsActive = !this.mLinuxController.DeActivatePi();
                }
                else
                {
                    Logger.Log(new LogMessage("Pi not active --> nothing to do", eLogLvl.eINFO0, senderInfo));
                }
            }
        }

        public void ChangeActiveState()
        {
            this.Activate(!this.PiIsActive);
        }

        private void mClient_OnNewIBusMessage(object sender, IBusMessageEventArgs tArgs)
        {
            this.FireOnNewIBusMessage(tArgs);
        }

        private void FireOnNewIBusMessage(IBusMessageEventArgs tArgs)
        {
            // With no subscribers, the message is dropped.
            if (this.OnNewIBusMessage != null)
            {
                this.OnNewIBusMessage(this, tArgs);
            }
        }

        #endregion

        #region Variables

        private TCPIPClient mClient;

        private LinuxController mLinuxController;

        #endregion


        /// <summary>
        /// These three pass through the Config values: the SSH address and the normal user's name
        /// and password.
        /// </summary>
        public string SSHIpAdress { get { return Config.SSHAddress; } }

        public string SSHName { get { return Config.PiUser; } }

        public string SSHPassword { get { return Config.PiUserPassword; } }

        public bool SetDateAndTime(DateTime tDateTime)
        {
            return this.mLinuxController.SetDateAndTime(tDateTime);
        }

 
    }

    /// <summary>
    /// Event data pairing an eStatusChanged value with its new boolean state; both are fixed at
    /// construction.
    /// </summary>
    public class PiStatusEventArgs : EventArgs
    {
        #region Fields

        public readonly eStatusChanged StatusChanged;

        public readonly bool Value;

        #endregion

        #region Constructors and Destructors

        public PiStatusEventArgs(eStatusChanged tStatusChanged, bool tValue)
        {
            this.StatusChanged = tStatusChanged;
            this.Value = tValue;
        }

        #endregion
    }
}
