/*
 * Runs a fixed list of jobs on a background worker when an incoming bus message matches one of its
 * enable conditions and no disable condition blocks it. The constructor wires the BackgroundWorker
 * handlers and logs the conditions and jobs. CheckCondition is then called once per message: it
 * marks matching conditions, updates Enabled, and either starts the worker or adds jobs to a run
 * already in progress. Enable flags carry over between calls until a disable match clears them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using DradeRix.Enum;
using DradeRix.Events;
using DradeRix.Job;

namespace DradeRix.Action
{
    public class CustomAction : ActionBase, iAction
    {
        private readonly System.Action<iJob> _addJobToQueue;
        private readonly List<Condition> _disableConditionList;
        private readonly List<Condition> _enableConditionList;
        private readonly List<iJob> _jobList;
        /// <summary>
        /// One worker per action, so at most one run of the job list executes at a time for each
        /// instance.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        //-----------------------------------------------------------------------------
        public CustomAction(string actionName, System.Action<iJob> addJobToQueue, List<iJob> jobList, List<Condition> enableConditionList,
            List<Condition> disableConditionList) : base(addJobToQueue, typeof (CustomAction)+ actionName)
        {
            _addJobToQueue = addJobToQueue;
            _worker.DoWork += WorkerJobListOnDoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            // Must be true before the worker runs, otherwise any ReportProgress call from the
            // worker throws InvalidOperationException.
            _worker.WorkerReportsProgress = true;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            // The lists are kept by reference, not copied, so later changes the caller makes to
            // them change what this action matches and runs.
            _jobList = jobList;
            _enableConditionList = enableConditionList;
            _disableConditionList = disableConditionList;
            var methodname = GetType() + "." + MethodBase.GetCurrentMethod().Name;
            Logger.Log(new LogMessage("Create new CustomAction:  " + CLASS_NAME, eLogLvl.eINFO0, methodname));
            foreach (var cond in _enableConditionList)
            {
                Logger.Log(new LogMessage($"Found EnableCondition:  {cond.IBusMessage.CustomName} Enum: {cond.IBusMessage.TelegramEnum}",
                    eLogLvl.eINFO0, methodname));
            }
            foreach (var cond in _disableConditionList)
            {
                Logger.Log(new LogMessage($"Found DisableCondition:  {cond.IBusMessage.CustomName} Enum: {cond.IBusMessage.TelegramEnum}",
                    eLogLvl.eINFO0, methodname));
            }
            foreach (var job in _jobList)
            {
                Logger.Log(new LogMessage($"Found Job: {job.GeneralInfo} Prio: {job.Prio} WorkingInfo: {job.WorkingInfo}",
                    eLogLvl.eINFO0, methodname));
            }
        }

        //----------------------------------------------------------------------
        public void CheckCondition(iIBusMessage tIBusMessage)
        {
            if (tIBusMessage == null) return;
            var methodname = CLASS_NAME + ".CheckCondition";
            var conditionTrue = false;
            Logger.Log(new LogMessage("CustomAction new Message: " + tIBusMessage.TelegramEnum + " " + tIBusMessage.MessageString,
                tIBusMessage.TelegramEnum == eTelegram.eNoTelegram? eLogLvl.eDEBUG : eLogLvl.eINFO2, methodname));
            // A condition matches when source and destination bytes are equal and every byte of
            // the message data also occurs in the condition data. Except compares as sets, so
            // order and repeats are ignored. Example: condition data [1, 2] matches message data
            // [2, 1] or [1, 1] but not [1, 3]. Empty message data matches any condition with the
            // same addresses.
            foreach (
                var cond in _enableConditionList.Where(x => x.IBusMessage.Src == tIBusMessage.Src 
                && x.IBusMessage.Dst == tIBusMessage.Dst 
                && !tIBusMessage.Data.Except(x.IBusMessage.Data).Any()))
            {
                Logger.Log(new LogMessage($"{CLASS_NAME} got EnableCondition Message: {tIBusMessage.MessageString} ", eLogLvl.eINFO0,
                    methodname));
                cond.ConditionIsTrue = true;
                conditionTrue = true;
            }

            // Disable flags count for this message only, so a disable that matched before blocks
            // no later enable.
            foreach (var cond in _disableConditionList)
            {
                cond.ConditionIsTrue = false;
            }
            foreach (
                var cond in
                    _disableConditionList.Where(x => x.IBusMessage.Src == tIBusMessage.Src && x.IBusMessage.Dst == tIBusMessage.Dst
                        && !tIBusMessage.Data.Except(x.IBusMessage.Data).Any()))
            {
                Logger.Log(new LogMessage($"{CLASS_NAME} got DisableCondition Message: {tIBusMessage.MessageString} ", eLogLvl.eINFO0,
                    methodname));
                cond.ConditionIsTrue = true;
            }

            // This check also sees enable flags left true by earlier messages, so a later matching
            // disable message turns the action off and clears those flags. A message that matches
            // both lists also ends here, with Enabled false.
            if (_enableConditionList.FirstOrDefault(x => x.ConditionIsTrue) != null)
            {
                if (_disableConditionList.FirstOrDefault(x => x.ConditionIsTrue) != null)
                {
                    Logger.Log(new LogMessage("Disablecondition acitve --> nothing to do", eLogLvl.eINFO0, methodname));
                    Enabled = false;
                    foreach (var conditions in _enableConditionList.Where(x => x.ConditionIsTrue))
                    {
                        conditions.ConditionIsTrue = false;
                    }
                    return;
                }
            }
            // A disable match with no enable flag set falls through to here and does nothing.
            // Stale enable flags alone never start the jobs; only an enable match in this message
            // does.
            if (!conditionTrue) return;
            Enabled = true;

            // RunWorkerAsync on a busy BackgroundWorker throws InvalidOperationException, so a
            // trigger during a run appends the jobs instead of starting the worker again.
            if (_worker.IsBusy)
            {
                Logger.Log(new LogMessage("already in Progress --> AppendJobs", eLogLvl.eINFO1, methodname));
                AppendToWorkerJobList(_jobList);
            }
            else
            {
                _worker.RunWorkerAsync(_jobList);
            }
        }
    }
}
