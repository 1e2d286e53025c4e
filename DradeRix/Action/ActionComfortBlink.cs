/*
 * Turns iBus turn-signal telegrams into a timed comfort-blink sequence and queues the resulting
 * send jobs through AddJobToQueue. CheckCondition handles each message on a thread-pool task. A
 * blink telegram with no direction active calls StartBlinkin, which stores the direction, queues
 * the car model's blink telegram and starts the blink-stop timer; a telegram for the opposite
 * direction cancels through StopBlinkin. When the stop timer fires, the sequence ends with
 * StopBlinkin, or, with cornering active, with a fog-light telegram whose own timer later calls
 * StopBlinkin. A short offset timer then blocks new blinks, and dimmer telegrams update the
 * brightness bytes used in later telegrams.
 */
using System;
using DradeRix.Interface;
using DradeRix.Enum;
using DradeRix.CarModel;
using System.Timers;
using DradeRix.Job;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradeRix.Action
{
	public class ActionComfortBlink : ActionBase, iAction
	{
        //members
		//iCarModell instatiate
        private readonly
            iCarModel
            _carModel;
        /// <summary>
        /// Current blink direction, shared by the message tasks and the timer callbacks, which run
        /// on thread-pool threads, so every read and write goes through _syncDirection. eOff means
        /// no sequence is running and is the only state in which a blink telegram starts a new one.
        /// </summary>
        private eDirection eDirection
        {
            get
            {
                lock(_syncDirection)
                {
                    return _eDirection;
                }
            }  
            set
            {
                lock(_syncDirection)
                {
                    if(_eDirection != value)
                    {
                        _eDirection = value;
                    }
                }
            }
        }
        /// <summary>
        /// Replaced in the constructor by a timer with the blinkinTime interval; CheckCondition
        /// reads its Enabled flag to tell whether a sequence is still inside its blink window.
        /// </summary>
        private readonly
            Timer _timerStopEnabledComfortBlink = new Timer(2100);
		/// <summary>
		/// Started at the end of each sequence; its Elapsed handler stops it after the first 900
		/// ms, and while it runs, blink telegrams arriving in state eOff are skipped instead of
		/// starting another sequence.
		/// </summary>
		private readonly
            Timer _timerOffsetNextComfortBlink = new Timer(900);
        /// <summary>
        /// Replaced in the constructor; sets how long the fog-light phase lasts before StopBlinkin
        /// is sent.
        /// </summary>
        private readonly
            Timer _timerStopEnabledCornering = new Timer(10000);
        /// <summary>
        /// Dimmer bytes copied into blink and fog-light telegrams; _dimmer1 starts at 0xFF and
        /// _dimmer2 at 0 until an eLightDimmer or eLightLsz telegram overwrites them.
        /// </summary>
        private byte _dimmer1 = 0xFF;
        private byte _dimmer2;
        private eDirection _eDirection = eDirection.eOff;
        /// <summary>
        /// Fixed in the constructor; decides whether the blink-stop timer ends with StopBlinkin or
        /// with the fog-light phase.
        /// </summary>
        private bool _isCorneringActive;
        /// <summary>
        /// _sync serialises StartBlinkin and StopBlinkin, so a start and a stop from different
        /// threads do not interleave their timer changes and queued jobs; _syncDirection guards
        /// only the direction field.
        /// </summary>
        private object _sync = new object();
        private object _syncDirection = new object();

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="addJobToQueue">jobs einreihen zum bearbeiten</param>
        /// <param name="carModel">Schnittstelle für Modellspezifische Telegramme</param>
        /// <param name="blinkinTime">zeitwert</param>
        /// <param name="corneringTime">zeitwert</param>
        /// <exception cref="ArgumentNullException">eingabe parameter null</exception>
        public ActionComfortBlink(System.Action<iJob> addJobToQueue, iCarModel carModel, int blinkinTime = 2100, int corneringTime = 0) : base(addJobToQueue, typeof(ActionComfortBlink).ToString())
		{
            //check input
            if (carModel == null) { throw new ArgumentNullException("CarModel"); }
			_carModel = carModel;

            //log construktion
			string   senderInfo = CLASS_NAME + ".ctor";
			Logger.Log(new LogMessage("BlinkinTime is " + blinkinTime, eLogLvl.eINFO0, senderInfo));

			//instantiate timer
			_timerStopEnabledComfortBlink		  = new Timer(blinkinTime);
            // The blink window length comes from blinkinTime (default 2100 ms); the handler stops
            // the timer itself, so although System.Timers.Timer auto-resets by default, it fires
            // once per Start.
            _timerStopEnabledComfortBlink.Elapsed += _timerStopEnabledComfortBlink_elapsed;

            //register Callback for timer event
            _timerOffsetNextComfortBlink.Elapsed += (s, a) => { _timerOffsetNextComfortBlink.Stop(); };

            //BMW doesnt support cornering --> therefor change time
            if (_carModel is BMWe46)
            {
                // A BMWe46 model forces corneringTime to 0, so cornering is inactive for it
                // whatever the caller passed.
                Logger.Log(new LogMessage("BMW is : " + _carModel + " deactivate cornering", eLogLvl.eWARNING, senderInfo));
				corneringTime 		   = 0;
            }

            //if corneringTime grater than zero --> Bool = true
            _isCorneringActive = corneringTime > 0;
            // From here corneringTime is at least 3000 ms: the default 0 gives inactive cornering
            // and a 3000 ms timer, while 5000 gives active cornering and a 5000 ms timer. The flag
            // is set before this clamp, so the clamp cannot turn cornering on.
            corneringTime = corneringTime < 3000 ? 3000 : corneringTime;

            //log
            Logger.Log(new LogMessage("CorneringTime is " + corneringTime + " corneringIsActive: " + _isCorneringActive, eLogLvl.eINFO0, senderInfo));

            //Instatiate Timer object for actions that are done a period of time
            _timerStopEnabledCornering = new Timer(corneringTime > 0 ? corneringTime : 10000);
            //register timer callback function
            _timerStopEnabledCornering.Elapsed += _timerStopEnabledCornering_Elapsed;

            // log
			Logger.Log(new LogMessage(CLASS_NAME + " Instance", eLogLvl.eINFO0, senderInfo));
        }

        /// <summary>
        /// callback function for elapsed timer
        /// </summary>
        /// <param name="sender">sende object</param>
        /// <param name="e">event parameter</param>
        private void _timerStopEnabledComfortBlink_elapsed(object sender, ElapsedEventArgs e)
        {
            //stop time (if enabled)
            if (_timerStopEnabledComfortBlink.Enabled)
            {
                // Stopping here makes the timer fire once per Start and sets its Enabled flag to
                // false, which CheckCondition treats as the end of the blink window.
                _timerStopEnabledComfortBlink.Stop();
            }

            //log
            string   senderInfo = CLASS_NAME + "._timerStopEnabledComfortBlink_elapsed";
            Logger.Log(new LogMessage(string.Format("time to Stop ComfortBlink. Cornering: " + _isCorneringActive), eLogLvl.eINFO1, senderInfo));

            //if cornering set
            if (!_isCorneringActive)
            {
                // Without cornering the sequence ends at once with the stop telegram.
                StopBlinkin();
            }
            else
            {
                // With cornering, the direction still stored from StartBlinkin selects the
                // fog-light telegram, and the cornering timer ends the sequence later.
                EnableFogLight(eDirection);
            }

            //clean members
            eDirection = eDirection.eOff;
            // The direction is cleared before the offset timer starts, so for the next 900 ms
            // CheckCondition sees eOff but skips new blinks; after that a blink telegram starts a
            // fresh sequence, which also stops any cornering timer still running.
            _timerOffsetNextComfortBlink.Start();
        }

        /// <summary>
        /// functions send telegram for comfort blink
        /// </summary>
        /// <param name="eDirection">direction eLeft or eRight</param>
        private void StartBlinkin(eDirection eDirection)
        {
            //log
            string senderInfo = CLASS_NAME + ".StartBlinkin";
            // Only eLeft or eRight may be passed; eOff is logged as an error and nothing is queued
            // or started.
            if(eDirection == eDirection.eOff)
            {
                Logger.Log(new LogMessage("cannot blink in direction OFF", eLogLvl.eERROR, senderInfo));
                return;
            }

            //log
            lock (_sync)
            {
                Logger.Log(new LogMessage(string.Format("enable Comfort blink direction: '{0}' cornering active: '{1}'", eDirection == eDirection.eLeft ? "left" : "right", _isCorneringActive), eLogLvl.eINFO2, senderInfo));

                //set member
                this.eDirection = eDirection;
                // The cornering flag is handed to the car model as its fogLightOn argument.
                AddJobToQueue(_carModel.Blink(eDirection == eDirection.eLeft, _dimmer1, _dimmer2, _isCorneringActive));

                //start timer
                _timerStopEnabledComfortBlink.Start();
                // A new blink cancels a pending fog-light stop from an earlier sequence, so that
                // StopBlinkin cannot cut the new blink short.
                _timerStopEnabledCornering.Stop(); // stop the timer from previous cornering
            }
        }

        /// <summary>
        /// stop comfortblink by sending a diagnostic telegram
        /// </summary>
        private void StopBlinkin()
        {
            //log object
            string senderInfo = CLASS_NAME + ".StopBlinkin";
            Logger.Log(new LogMessage("stop comfort blink (diag)", eLogLvl.eINFO2, senderInfo));

            //critical section seems to be necessary
            lock(_sync)
            {
                _timerStopEnabledComfortBlink.Stop();
                // The stop telegram is a fixed message built here instead of by the car model, so
                // it is the same for every model.
                AddJobToQueue(new JobSendMessage(new IBusMessage(0x3F, 0xD0, new List<byte> {0x9F}, ""), "Stop Blinkin", ""));
            }
        }

        /// <summary>
        /// Comfortblink by issuing fog light switch
        /// </summary>
        /// <param name="eDirection">direction eLeft or eRight</param>
        private void EnableFogLight(eDirection eDirection)
        {
            //log
            string senderInfo = CLASS_NAME + ".EnableFogLight";
            // If the stored direction is already eOff, nothing is sent and the cornering timer is
            // not started, so no later StopBlinkin follows from this path.
            if (eDirection == eDirection.eOff)
            {
                Logger.Log(new LogMessage("cant enable fogLights without direction:", eLogLvl.eWARNING, senderInfo));
                return;
            }

            //send fog light telegram
            Logger.Log(new LogMessage("start fog lights direction:" + eDirection, eLogLvl.eINFO2, senderInfo));
            AddJobToQueue(_carModel.FogLightOn(eDirection == eDirection.eLeft, _dimmer1, _dimmer2));

            //start timer
            if (_timerStopEnabledCornering.Enabled)
            {
                // Stopping before Start restarts the countdown, so the fog-light phase lasts the
                // full cornering interval from the latest fog-light telegram.
                _timerStopEnabledCornering.Stop();
            }
            _timerStopEnabledCornering.Start();
        }

        /// <summary>
        /// stop Comfortlink for cornering
        /// </summary>
        private void _timerStopEnabledCornering_Elapsed(object sender, ElapsedEventArgs e)
        {
            //log
            string senderInfo = CLASS_NAME + "._timerStopEnabledCornering_Elapsed";

            //disable timer and also comfort blink
            _timerStopEnabledCornering.Stop();
            Logger.Log(new LogMessage("finished fog lights", eLogLvl.eINFO2, senderInfo));
            // Ends the cornering phase with the same stop telegram as the non-cornering path.
            StopBlinkin();
        }

        /// <summary>
        /// Method to check if telegram should start the comfortlink
        /// </summary>
        /// <param name="iBusMessage">iBus message we received</param>
        public void CheckCondition(iIBusMessage iBusMessage)
        {
            //PreparedDataForJob
            string senderInfo = CLASS_NAME + ".CheckCondition";

            // Messages with fewer than two data bytes are dropped before any task is created; this
            // also keeps the Data[1] read for eLightDimmer in range.
            if (iBusMessage.Data.Count < 2) return;
            // Handling runs on a thread-pool task, so CheckCondition returns before the message is
            // processed; state shared with the timers is reached through the locked direction
            // property and the timers' Enabled flags.
            var task = new Task(() =>
            {
                switch (iBusMessage.TelegramEnum)
                {
                    case eTelegram.eLightBlinkLeft:
                        Logger.Log(new LogMessage("got Enum: " + iBusMessage.TelegramEnum + " direction: " + eDirection, eLogLvl.eINFO2, senderInfo));
                        // Only eRight and eOff are handled, so a repeated left telegram while a
                        // left blink is active changes nothing.
                        switch (eDirection)
                        {
                            case eDirection.eRight:
                                eDirection = eDirection.eOff;
                                // The stop telegram is sent only while the blink window is still
                                // open; after that the stop-timer handler has already ended the
                                // sequence.
                                if (_timerStopEnabledComfortBlink.Enabled)
                                {
                                    StopBlinkin();
                                }
                                break;
                            case eDirection.eOff:
                                // Example: a left telegram 500 ms after a sequence ended falls
                                // inside the 900 ms offset window and is only logged.
                                if (!_timerOffsetNextComfortBlink.Enabled)
                                {
                                    StartBlinkin(eDirection.eLeft);
                                }
                                else
                                {
                                    Logger.Log(new LogMessage("OffsetTimer active --> Skip this blink", eLogLvl.eINFO2, senderInfo));
                                }
                                break;
                        }
                        break;

                    case eTelegram.eLightBlinkRight:
                        Logger.Log(new LogMessage("got Enum: " + iBusMessage.TelegramEnum + " direction: " + eDirection, eLogLvl.eINFO2, senderInfo));
                        // Same handling as the left case, with the directions swapped.
                        switch (eDirection)
                        {
                            case eDirection.eLeft:
                                eDirection = eDirection.eOff;
                                if (_timerStopEnabledComfortBlink.Enabled)
                                {
                                    StopBlinkin();
                                }
                                break;
                            case eDirection.eOff:
                                if (!_timerOffsetNextComfortBlink.Enabled)
                                {
                                    StartBlinkin(eDirection.eRight);
                                }
                                else
                                {
                                    Logger.Log(new LogMessage("OffsetTimer active --> Skip this blink", eLogLvl.eINFO2, senderInfo));
                                }
                                break;
                        }
                        break;

                    case eTelegram.eLightDimmer:
                        // For a BMWe46 this telegram is ignored, and its dimmer values come only
                        // from eLightLsz telegrams.
                        if (_carModel is BMWe46)
                        {
                            Logger.Log(new LogMessage(string.Format("got Enum: '{0}' Car is e46 --> w8 for correct Message"
                                , iBusMessage.TelegramEnum), eLogLvl.eINFO2, senderInfo));
                        }
                        else
                        {
                            // Other models take _dimmer1 from the second data byte, which the
                            // two-byte check above guarantees exists.
                            _dimmer1 = iBusMessage.Data[ 1];
                            Logger.Log(new LogMessage(string.Format("got Enum: '{0}' dimmer1: {1:X02}"
                                , iBusMessage.TelegramEnum
                                , _dimmer1), eLogLvl.eINFO2, senderInfo));
                        }
                        break;

                    case eTelegram.eLightLsz:

                        //check data size
                        if (iBusMessage.Data.Count < 18)
                        {
                            // Index 17 is read below, so at least 18 data bytes are needed; the
                            // return leaves only the task body and keeps the previous dimmer
                            // values.
                            Logger.Log(new LogMessage(
                                string.Format("got Enum: '{0}' --> Telegram to short --> Return"
                                              , iBusMessage.TelegramEnum), eLogLvl.eWARNING, senderInfo));
                            return;
                        }
                        _dimmer1 = iBusMessage.Data[16];
                        _dimmer2 = iBusMessage.Data[17];
                        Logger.Log(new LogMessage(string.Format("got Enum: '{0}' dimmer1: {1:X02}, dimmer2: {2:X02}"
                                , iBusMessage.TelegramEnum
                                , _dimmer1
                                , _dimmer2), eLogLvl.eINFO1, senderInfo));
                        break;

                    // Blink-off telegrams, like any telegram not listed here, change nothing.
                    case eTelegram.eLightBlinkOFF:
                        break;
                }
            });
            task.Start();
            // Exceptions thrown inside the task are only logged by this continuation, which runs
            // only when the task faults; nothing reaches the caller.
            task.ContinueWith(t => Logger.Log(
                new LogMessage(string.Format("Error executing Comfort blink Taskt: {0}", t.Exception),
                    eLogLvl.eERROR, senderInfo)), TaskContinuationOptions.OnlyOnFaulted);
        }
	}
}
