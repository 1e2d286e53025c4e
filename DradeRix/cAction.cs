/*
 * Runs a queued job sequence when incoming messages satisfy its conditions. CheckCondition marks
 * each enable or disable condition whose message matches as true. It clears Enabled if any enable
 * condition is still unmet or any disable condition is met. If Enabled is still set, it starts a
 * background worker. The worker dequeues jobs, sleeping on wait jobs and handing send-message jobs
 * to the supplied callback. Enabled must be set true by a caller, because nothing here ever sets
 * it true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using DradeRix.Enum;
using DradeRix.Job;

namespace DradeRix
{
    public class cAction : PropertyChangedEvent, Action.iAction
    {
        private string mActionName = string.Empty;

        /// <summary>
        /// The constructor hooks this worker to MWorkerOnDoWork, so each run drains the job queue
        /// on a background thread.
        /// </summary>
        private BackgroundWorker mWorker = new BackgroundWorker();

        /// <summary>
        /// Jobs are removed as they run and are never re-added, so a later run only sees the jobs
        /// that are left.
        /// </summary>
        private Queue<iJob> mJobQueue;

        private List<Condition> mEnableConditionList;

        private List<Condition> mDisableConditionList;

        private Action<JobSendMessage> AddJobToQueue;

        /// <summary>
        /// Logging callback that receives the text, the level and the source tag built from the
        /// type and method name.
        /// </summary>
        private Action<string, eLogLvl, string> WriteLogFile;

        public bool Enabled { get; set; }

        /// <summary>
        /// The constructor keeps the caller's list and queue objects as they are. It enumerates
        /// them for logging, so a null list or queue throws here.
        /// </summary>
        public cAction(string tActionName, Action<string, eLogLvl, string> tWriteLogFile, Action<JobSendMessage> tAddJobToQueue,
             Queue<iJob> tJobQueue, List<Condition> tEnableConditionList, List<Condition> tDisableConditionList)
        {

            this.mActionName = tActionName;
            this.WriteLogFile = tWriteLogFile;
            this.AddJobToQueue = tAddJobToQueue;
            this.mWorker.DoWork += MWorkerOnDoWork;


            this.mJobQueue = tJobQueue;
            this.mEnableConditionList = tEnableConditionList;
            this.mDisableConditionList = tDisableConditionList;

            string MethodeInfo = GetType() + " " + MethodInfo.GetCurrentMethod().Name;
            WriteLogFile("Create new CustomAction:  " + mActionName, eLogLvl.eINFO0, MethodeInfo);
            foreach (var enableCondition in mEnableConditionList)
            {
                WriteLogFile(
                    $"Found EnableCondition:  {enableCondition.IBusMessage.CustomName} Enum: {enableCondition.IBusMessage.TelegramEnum}",
                    eLogLvl.eINFO0, MethodeInfo);
            }
            foreach (var disableCondition in mDisableConditionList)
            {
                WriteLogFile(
                    $"Found DisableCondition:  {disableCondition.IBusMessage.CustomName} Enum: {disableCondition.IBusMessage.TelegramEnum}",
                    eLogLvl.eINFO0, MethodeInfo);
            }
            foreach (var job in mJobQueue)
            {
                WriteLogFile($"Found Job: {job.GeneralInfo} Prio: {job.Prio} WorkingInfo: {job.WorkingInfo}", eLogLvl.eINFO0, MethodeInfo);
            }
        }

        public void CheckCondition(iIBusMessage tIBusMessage)
        {
            string MethodeInfo = GetType() + " " + MethodInfo.GetCurrentMethod().Name;

            // A condition matches when Src and Dst are equal and Data is equal element by element.
            // CustomName and TelegramEnum are not compared, and several conditions may match one
            // message.
            var tmpEnableList = from g in mEnableConditionList where g.IBusMessage.Src == tIBusMessage.Src && g.IBusMessage.Dst == tIBusMessage.Dst && g.IBusMessage.Data.SequenceEqual(tIBusMessage.Data) select g;
            foreach (var enableCondition in tmpEnableList)
            {
                WriteLogFile(
                    $"Check CustomAction: {mActionName} --> got EnableCondition: {tIBusMessage.CustomName} Enum: {tIBusMessage.TelegramEnum}",
                    eLogLvl.eINFO0, MethodeInfo);
                WriteLogFile($"Check CustomAction: {mActionName} Message: {tIBusMessage.MessageString} ", eLogLvl.eINFO1,
                    MethodeInfo);
                // This flag is never reset here, so an enable condition that was met once still
                // counts for every later message.
                enableCondition.ConditionIsTrue = true;
            }

            // A matching disable condition is set true here, which clears Enabled below.
            var tmpDisableList = from g in mDisableConditionList where g.IBusMessage.Src == tIBusMessage.Src && g.IBusMessage.Dst == tIBusMessage.Dst && g.IBusMessage.Data.SequenceEqual(tIBusMessage.Data) select g;
            foreach (var disableCondition in tmpDisableList)
            {
                WriteLogFile(
                    $"Check CustomAction: {mActionName} --> got DisableCondition: {tIBusMessage.CustomName} Enum: {tIBusMessage.TelegramEnum}",
                    eLogLvl.eINFO0, MethodeInfo);
                WriteLogFile($"Check CustomAction: {mActionName} Message: {tIBusMessage.MessageString} ", eLogLvl.eINFO1,
                    MethodeInfo);
                disableCondition.ConditionIsTrue = true;
            }

            // For example, with two enable conditions where only one has been seen, Enabled
            // becomes false. A met disable condition keeps clearing Enabled on every later call.
            if (mEnableConditionList.FirstOrDefault(x => x.ConditionIsTrue == false) != null ||
                mDisableConditionList.FirstOrDefault(x => x.ConditionIsTrue == true) != null)
            {
                Enabled = false;
            }

            if (Enabled == true)
            {
                // A matching message that arrives during a run does not start a second run.
                if (mWorker.IsBusy == false)
                {
                    mWorker.RunWorkerAsync();
                }
            }
        }

        private void MWorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            // Enabled is checked before each job, so clearing it stops the run after the current
            // job.
            while (0 < mJobQueue.Count && Enabled == true)
            {
                iJob tmpJob = mJobQueue.Dequeue();
                // Jobs that are neither a wait job nor a send-message job are dequeued and
                // dropped.
                if (tmpJob is JobWait)
                {
                    Thread.Sleep((tmpJob as JobWait).TimeToWait);
                }
                else if (tmpJob is JobSendMessage)
                {
                    // The callback runs on the worker thread, not on the thread that called
                    // CheckCondition.
                    AddJobToQueue(tmpJob as JobSendMessage);
                }
            }
        }
    }
}
