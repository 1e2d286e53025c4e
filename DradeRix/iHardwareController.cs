/*
 * Contract for the hardware side. Incoming bus messages arrive through OnNewIBusMessage, outgoing
 * JobSendMessage jobs go in through AddJob, and the active state is set or toggled through
 * Activate and ChangeActiveState.
 */
using System;
using DradeRix.Events;
using DradeRix.Job;

namespace DradeRix
{
    public interface iHardwareController
    {
        bool PiIsActive { get; }
        void Start();
        event IBusMessageEventHandler OnNewIBusMessage;
        void AddJob(JobSendMessage tJob);
        void Activate(bool value);
        void ChangeActiveState();
        string SSHIpAdress { get; }
        string SSHName { get; }
        string SSHPassword { get; }
        bool SetDateAndTime(DateTime tDateTime);

    }
}
