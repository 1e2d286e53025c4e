/*
 * Locks and unlocks the doors from vehicle speed and ignition state rather than from bus
 * telegrams, so CheckCondition does nothing. Setting Speed or IgnitionState compares the new value
 * with the thresholds and the CarIsUnlocked flag, and calls UnlockCar when a change is due.
 * UnlockCar flips the flag first, then starts or extends the worker's job list with the car
 * model's lock or unlock jobs. Because the flag changes before the jobs run, later updates see the
 * new state and do not queue the same action again.
 */
using DradeRix.Enum;
using DradeRix.Job;
using DradeRix.Interface;
using System;

namespace DradeRix.Action
{
    public class ActionLockUnlockCarAtSpeed : ActionBase, iAction
    {
        private readonly iCarModel _carModel;
        private bool _carIsUnlocked;
        private eIgnition _ignitionState;
        private int _speed;
        /// <summary>
        /// Speed at or above this locks an unlocked car. The constructor makes sure it is never
        /// below _thresholdOpen.
        /// </summary>
        private readonly int _thresholdClose;
        /// <summary>
        /// Speed at or below this unlocks a locked car. A value of 0, the default, switches
        /// speed-based unlocking off.
        /// </summary>
        private readonly int _thresholdOpen;

        public bool CarIsUnlocked
        {
            get
            {
                return _carIsUnlocked;
            }
            set
            {
                if (_carIsUnlocked == value)
                {
                    return;
                }
                Logger.Log(new LogMessage("old Value: '" + _carIsUnlocked + "' new value: '" + value + "'", eLogLvl.eINFO2, CLASS_NAME + ".PropCarIsUnlocked"));
                _carIsUnlocked = value;
                // Unlike the mirror actions, this also raises a property-changed notification
                // through the base class.
                RaiseOnPropertyChanged("CarIsUnlocked");
            }
        }

        public eIgnition IgnitionState
        {
            get
            {
                return _ignitionState;
            }
            set
            {
                if (_ignitionState == value)
                {
                    return;
                }
                Logger.Log(new LogMessage("old Value: '" + _ignitionState + "' new value: '" + value + "'", eLogLvl.eINFO2, CLASS_NAME + ".PropIgnitionState"));
                _ignitionState = value;
                // Turning the ignition off unlocks a car that is locked. Other ignition states
                // only update the stored value.
                if ((!CarIsUnlocked) && (_ignitionState == eIgnition.Off))
                {
                    Logger.Log(new LogMessage(string.Format("got ignition State: '{0}'", _ignitionState), eLogLvl.eINFO1, CLASS_NAME + ".IgnitionState"));

                    UnlockCar(true);
                }
            }
        }

        public int Speed
        {
            get
            {
                return _speed;
            }
            set
            {
                if (_speed == value)
                {
                    return;
                }

                _speed = value;
                // With thresholdClose 30 and thresholdOpen 5, an unlocked car reaching 30 or more
                // is locked. Dropping to 5 or below afterwards unlocks it. Speeds between 6 and 29
                // change nothing. An unchanged speed returns early above, so a constant reading
                // never re-triggers.
                if ((!CarIsUnlocked) && ((_thresholdOpen > 0) && (_speed <= _thresholdOpen)))
                {
                    Logger.Log(new LogMessage(string.Format("got new Speed: '{0}'", _speed), eLogLvl.eINFO1, CLASS_NAME + ".Speed"));
                    UnlockCar(true);
                }
                else if (CarIsUnlocked && (_speed >= _thresholdClose))
                {
                    // Only reached when the car is unlocked, since the first branch handles the
                    // locked case.
                    Logger.Log(new LogMessage(string.Format("got new Speed: '{0}'", _speed), eLogLvl.eINFO1, CLASS_NAME + ".Speed"));
                    UnlockCar(false);
                }
            }
        }

        private readonly System.ComponentModel.BackgroundWorker _worker = new System.ComponentModel.BackgroundWorker();

        public ActionLockUnlockCarAtSpeed(Action<iJob> addJobToQueue, iCarModel carModel, int thresholdClose = 30, int thresholdOpen = 0)
            : base(addJobToQueue, typeof(ActionLockUnlockCarAtSpeed).ToString())
        {
            if (carModel == null)
            {
                throw new ArgumentNullException("CarModel");
            }
            _carModel = carModel;

            string strLogLocation = CLASS_NAME + ".ctor";
            // Thresholds in the wrong order fall back to both defaults. For example, close 10 and
            // open 20 become 30 and 0. Equal values are kept as given.
            if (thresholdClose < thresholdOpen)
            {
                _thresholdClose = 30;
                _thresholdOpen = 0;
                Logger.Log(new LogMessage(string.Format("Threshold Close has to be greater than Threshold Open! Take default Values: ThresholdClose: '{0}' ThresholdOpen: {1}",
                    _thresholdClose, _thresholdOpen), eLogLvl.eINFO1, strLogLocation));
            }
            else
            {
                _thresholdClose = thresholdClose;
                _thresholdOpen = thresholdOpen;
            }

            _worker.DoWork += WorkerJobListOnDoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            _worker.WorkerReportsProgress = true;

            Logger.Log(new LogMessage(CLASS_NAME + ".Instance", eLogLvl.eINFO0, strLogLocation));

        }

        /// <summary>
        /// Bus messages are ignored. This action reacts only to the Speed and IgnitionState
        /// setters.
        /// </summary>
        public void CheckCondition(iIBusMessage iBusMessage)
        {
        }

        /// <summary>
        /// value true unlocks and false locks.
        /// </summary>
        private void UnlockCar(bool value)
        {
            string strLogLocation = CLASS_NAME + ".StartWorker";
            Logger.Log(new LogMessage(string.Format("Have to {0} Car", value ? "open" : "close"), eLogLvl.eINFO1, strLogLocation));
            Enabled = true;
            // Setting the flag before the jobs are queued makes the next Speed or IgnitionState
            // update see the target state straight away.
            CarIsUnlocked = value;
            var lstJobs = value ? _carModel.UnlockDoors() : _carModel.LockDoors();
            // A list that comes while the previous lock or unlock list still runs is appended and
            // runs after it.
            if (_worker.IsBusy)
            {
                AppendToWorkerJobList(lstJobs);
            }
            else
            {
                _worker.RunWorkerAsync(lstJobs);
            }
        }
    }
}
