using System;
using System.Collections.Generic;
using System.ComponentModel;
using DradeRix.Enum;
using DradeRix.Job;

namespace DradeRix.Action
{
    /// <summary>
    /// Runs job lists on a BackgroundWorker. WorkerJobListOnDoWork handles sends and waits, and
    /// lists that arrive during a run are held back until the run completes.
    /// </summary>
    public class ActionBase:ConfigBase
    {
        //members
        public string              CLASS_NAME;
		//declare Delegate
		public System.Action<iJob>		 AddJobToQueue;

		//falls Aktion gerade läuft wird True ansonsten False
		public bool                Enabled { get; set; }
        /// <summary>
        /// Jobs appended while the worker runs are buffered here until Worker_RunWorkerCompleted
        /// starts the next run.
        /// </summary>
        private List<iJob>          _jobListToAppend = new List<iJob>();

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="addJobToQueue">jobs einreihen zum bearbeiten</param>
        /// <param name="className">name der Klasse</param>
        /// <exception cref="ArgumentNullException">eingabe parameter null</exception>
        /// <exception cref="ArgumentException">Name der Klaase ist leer</exception>
        public ActionBase(System.Action<iJob> addJobToQueue, string className)
		{
            //check input
            if(addJobToQueue == null) { throw new ArgumentNullException("addJobToQueue"); }
			// The null check above guarantees every later queue call has a target.
			AddJobToQueue = addJobToQueue;

            // + member
		    if(className == string.Empty){ throw new ArgumentException("className"); }
			CLASS_NAME = className;

            //log construktion
			string   senderInfo = CLASS_NAME + ".ctor";
            // Logs the creation of the action under its class name.
            Logger.Log(new LogMessage("Create " + CLASS_NAME, eLogLvl.eINFO0, senderInfo));
        }

        /// <summary>
        ///     Funktion um Job asynchron in einer Liste einzureihen die von 'WorkerJobListOnDoWork' aufgearbeitet wird
        /// </summary>
        /// <param name="jobList">abzuharbeitende Jobliste</param>
        public void AppendToWorkerJobList(List<iJob> jobList)
        {
            // Locked, since it is written from the caller's thread and read from the completion
            // handler.
            lock (_jobListToAppend)
            {
                _jobListToAppend.AddRange(jobList);
            }
        }

        /// <summary>
        ///     Funktion welche vom WorkerJobListOnDoWork als Worker_RunWorkerCompleted gehandled wird
        /// </summary>
        /// <param name="sender">BackgroundWorker der fertig ist</param>
        /// <param name="e">Ergebnis des Workers</param>
        public void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //PreparedDataForJob
            string senderInfo = CLASS_NAME + ".Worker_RunWorkerCompleted";
            // Only one of cancelled, error or result is logged, in that priority.
            if (e.Cancelled)
            {
                //warning log
                Logger.Log(new LogMessage("canceled Worker", eLogLvl.eWARNING, senderInfo));
            }
            else if (e.Error != null)
            {
                //error log
                Logger.Log(new LogMessage(sender + " ErrorMessage: " + e.Error.Message +
                    " CallStack: " + e.Error.StackTrace +
                    " Source: " + e.Error.Source +
                    " Methode: " + e.Error.TargetSite + e.Error, eLogLvl.eERROR, senderInfo));
            }
            else if (e.Result != null)
            {
                //info log
                Logger.Log(new LogMessage(e.Result.ToString(), eLogLvl.eINFO1, senderInfo));
            }

            lock (_jobListToAppend)
            {
                //if there are aditional jobs and the worker is currently not busy
                if (_jobListToAppend.Count > 0 && !(sender as BackgroundWorker).IsBusy)
                {
                    // log
                    Logger.Log(new LogMessage("there are additional jobs --> restart worker", eLogLvl.eWARNING, senderInfo));

                    //add jobs to new list and clear _jobListToAppend
                    Enabled = true;
                    (sender as BackgroundWorker).RunWorkerAsync(new List<iJob>(_jobListToAppend));
                    // The worker gets a copy before the buffer is cleared, so clearing cannot empty
                    // the list the new run is working through.
                    _jobListToAppend.Clear();
                }
            }
        }

        /// <summary>
        /// DoWork sends its LogMessage objects through ReportProgress so they are logged on the
        /// progress thread.
        /// </summary>
        public void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // log
            Logger.Log(e.UserState as LogMessage);
        }

        /// <summary>
        /// Callback Function beim asynchronem einreihen aufzugebener Jobs
        /// </summary>
        /// <param name="sender">BackgroundWorker der die Jobliste bearbeitet</param>
        /// <param name="doWorkEventArgs">Eventargs beinhaltet die Jobliste vom Typ List&lt;iJob&gt;</param>
        /// <exception cref="ArgumentNullException">eingabe parameter null</exception>
        /// <exception cref="ArgumentException">auguemnt vom falschem typ</exception>
        public void WorkerJobListOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            //PreparedDataForJob
            string senderInfo = CLASS_NAME + ".WorkerJobListOnDoWork";

            //check inputs
            if (AddJobToQueue == null) { throw new ArgumentNullException("_addJobToQueue"); }
            // Any other argument type, including null, is rejected before any job runs.
            if(!(doWorkEventArgs.Argument is List<iJob>)) { throw new ArgumentException("WorkEventArgument isn't typeof List<iJob>"); }
            // The null check comes after the argument check, so a null sender with a bad argument
            // raises the argument exception.
            if(sender == null) { throw new ArgumentNullException("sender"); }

            (sender as BackgroundWorker).ReportProgress(0, new LogMessage("Got Enable Condition --> Start Action", eLogLvl.eINFO1, senderInfo));
            // Once Enabled is false the loop still runs to the end but skips every remaining job.
            foreach (iJob job in (doWorkEventArgs.Argument as List<iJob>))
            {
                // abort if enableFlag is set to false
                if (Enabled)
                {
					(sender as BackgroundWorker).ReportProgress(0, new LogMessage("'" + job.GeneralInfo + "' work: '" + job.WorkingInfo + "'", eLogLvl.eINFO0, senderInfo));
					//work job
					if (job is JobWait)
                    {
                        // The wait is checked in 100 ms steps, so it can be cancelled within about
                        // 100 ms; the <= bound adds one extra step, so 600 ms sleeps seven times.
                        for (int waitTime = 0; waitTime <= (job as JobWait).TimeToWait; waitTime += 100)
                        { 
                            if(!Enabled)
                            {
                                (sender as BackgroundWorker).ReportProgress(0, new LogMessage("Cancel Waiting", eLogLvl.eINFO1, senderInfo));
                                // The break leaves only the wait loop; the outer loop then skips
                                // the remaining jobs because Enabled is false.
                                break;
                            }
                            // Blocks the worker thread; the queue delegate itself is never
                            // delayed.
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                    else if (job is JobSendMessage || job is JobExecuteControl)
                    {
                        //add job to queue
                        AddJobToQueue(job);
                    }
                    else
                    {
                        // An unknown job type faults the run, and the completion handler sees it
                        // as e.Error.
                        throw new Exception("Job Argument not Handled: " + doWorkEventArgs.Argument);
                    }
                }
            }
            // all jobs have been finished
            Enabled = false;
            // This result is logged at info level by Worker_RunWorkerCompleted.
            doWorkEventArgs.Result = "done --> Ready to start over";
        }
    }
}
