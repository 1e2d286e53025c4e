/*
 * Turns I-Bus messages from a hardware controller into player controls, Pi active and play state,
 * ignition and clock updates, and jobs sent back to the bus. The hardware event handler puts each
 * message into two queues, and each queue has its own background worker: one worker maps telegrams
 * to controls and state, the other passes them to the action list. Outgoing work goes through
 * AddJobToJobQueue, which hands send-message jobs to the hardware controller and raises control
 * jobs as OnSurfaceControl events. Start must run after construction, because it creates the
 * action list and the IKE message factory that the workers and handlers read. Mode, play flag,
 * knob and date fields persist between messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DradeRix;
using DradeRix.Action;
using DradeRix.CarModel;
using DradeRix.CommonStrings;
using DradeRix.Enum;
using DradeRix.Events;
using DradeRix.Job;
using DradeRix.JSON;
using DradeRix.Message;
using BravaTia.Interface;
using BravaTia.JSON_RPC;
using DortaTix;

namespace BravaTia {
   /// <summary>
   /// Implements iLogic: callers construct it, call Start, and subscribe to OnSurfaceControl to
   /// receive the controls it derives.
   /// </summary>
   public class Logic: ConfigBase, iLogic {
      #region ATTRIBUTES
      /// <summary>
      /// Set in the constructor to the full type name and used as the prefix of every log sender
      /// string; it is empty until then.
      /// </summary>
      public String CLASS_NAME = "";
      /// <summary>
      /// Set by a long knob press and cleared on release, so a long press produces only the context
      /// menu and no select on release.
      /// </summary>
      private bool _rotatorKnobPressedLong = false;
      private readonly iHardwareController _hardwareController;
      private readonly CdChangerEmulator _cdChangerEmulator;
      private LogicTest _logicTest;
      private IkeMessageFactory _messageFactory;
      /// <summary>
      /// Filled by the hardware event handler and drained by _workerRecievedMessage; Enqueue and
      /// Dequeue run under a lock on the queue itself.
      /// </summary>
      private readonly Queue<iIBusMessage> _iBusMessageFromCarForControlQueue;
      /// <summary>
      /// Receives the same messages as the control queue but is drained separately by
      /// _workerCustomAction, so slow actions do not delay control handling.
      /// </summary>
      private readonly Queue<iIBusMessage> _iBusMessageFromCarForCustomActionsQueue;
      /// <summary>
      /// Supports cancellation, and shares _worker_RunWorkerCompleted with the custom-action
      /// worker.
      /// </summary>
      private readonly BackgroundWorker _workerRecievedMessage;
      private readonly BackgroundWorker _workerCustomAction;
      /// <summary>
      /// Null until Start builds it; the custom-action worker drops messages while it is null.
      /// </summary>
      private List<iAction> _actionList;
      /// <summary>
      /// Armed by a CD button 6 press or release and cleared by the change or mode button; while it
      /// is set, the right-arrow long press or release toggles play.
      /// </summary>
      private bool _playFlag = false;
      /// <summary>
      /// Source last reported by the radio display. It starts as eRadio, so the first eObcOdometer
      /// seen with the emulator active switches the Pi on and starts play.
      /// </summary>
      private eMode _lastMode = eMode.eRadio;
      private bool _cdChangerOnline = false;
      /// <summary>
      /// Once a navigation date message has been handled, OBC clock and date messages are ignored.
      /// </summary>
      private bool _isNaviTimeAvailable = false;

      /// <summary>
      /// Fed from the CD changer emulator through the binding made in Start.
      /// </summary>
      public bool CdChangerOnline {
         get {
            return _cdChangerOnline;
         }

         set {
            // Same-value writes return early, so the log entry and OnCdChangerOnlineStateChanged
            // only run on a real change.
            if (_cdChangerOnline == value) return;
            _cdChangerOnline = value;
            Logger.Log(new LogMessage("CdChanger says 'Im ready' -->", eLogLvl.eDEBUG, CLASS_NAME + ".PROPCdChangerOnline"));
            OnCdChangerOnlineStateChanged();
         }
      }

      /// <summary>
      /// Lock object for AddJobToJobQueue, which is called from the workers, tasks and action
      /// callbacks.
      /// </summary>
      private object _sync = new object();

      /// <summary>
      /// Last known date and time parts, combined into one DateTime in HandleDateTime. _year starts
      /// at Texts.StartUpDate, which HandleDateTime uses as a marker: an OBC date is accepted only
      /// while the year still has this value.
      /// </summary>
      private int _year = Texts.StartUpDate;
      private int _month = 10;
      private int _day = 9;
      private int _hour = 10;
      private int _min = 10;
      #endregion

      #region CONSTRUCTOR
      /// <summary>
      /// Sets the log level first so the following log calls are filtered by it. The queues and
      /// workers are built before the hardware event is subscribed, so the handler always finds
      /// them.
      /// </summary>
      public Logic() {

         Logger.SetLogLevel(Config.LogLvl);

         CLASS_NAME = typeof (Logic).ToString();
         String currMethod = CLASS_NAME + ".ctor";
         Logger.Log(new LogMessage("Create Logic " + Config.Version, eLogLvl.eINFO0, currMethod));

         _iBusMessageFromCarForControlQueue = new Queue<iIBusMessage>();
         _workerRecievedMessage = new BackgroundWorker() { WorkerSupportsCancellation = true };
         _workerRecievedMessage.DoWork += _workerRecievedMessage_DoWork;
         _workerRecievedMessage.RunWorkerCompleted += _worker_RunWorkerCompleted;

         _iBusMessageFromCarForCustomActionsQueue = new Queue<iIBusMessage>();
         _workerCustomAction = new BackgroundWorker();
         _workerCustomAction.DoWork += WorkerCustomAction_DoWork;
         _workerCustomAction.RunWorkerCompleted += _worker_RunWorkerCompleted;


         // The controller's SSH name, password and address are copied into Config right after it
         // is created.
         _hardwareController = new RaspBerryController();

         
         Config.PiUser = _hardwareController.SSHName;
         Config.PiPassword = _hardwareController.SSHPassword;
         Config.SSHAddress = _hardwareController.SSHIpAdress;

         // Subscribed here, before Start; messages arriving before Start are queued and reach the
         // workers, which check _actionList and _messageFactory for null.
         _hardwareController.OnNewIBusMessage += _hardwareController_OnNewIBusMessage;
         // Without this setting _cdChangerEmulator stays null, and Start checks for that before
         // binding it.
         if(Config.CdChangerEmulatorActive)
            _cdChangerEmulator = new CdChangerEmulator();

         Logger.Log(new LogMessage("Logic Instance", eLogLvl.eINFO0, currMethod));
      }
      #endregion

      #region START
      /// <summary>
      /// Order matters: the Pi status event is subscribed before the hardware starts, the action
      /// list and message factory exist before the bindings and the first job, and the ignition
      /// request goes out last.
      /// </summary>
      public void Start() {
         string CLASS_METHOD = CLASS_NAME + ".start";

         Logger.Log(new LogMessage("Start Logic", eLogLvl.eINFO0, CLASS_METHOD));


         Logger.Log(new LogMessage("Try to Start HardwareController", eLogLvl.eINFO1, CLASS_METHOD));
         Logger.Log(new LogMessage("Register OnPiStatusChangedEvent", eLogLvl.eINFO1, CLASS_METHOD));
         Config.Instance.OnPiStatusChanged += Config_OnPiStatusChanged;
         _hardwareController.Start();
         Logger.Log(new LogMessage("HardwareController Online", eLogLvl.eINFO1, CLASS_METHOD));
         if (Config.CdChangerEmulatorActive) {
            _cdChangerEmulator.Start();
         }

         // The actions get AddJobToJobQueue as their callback, so their jobs take the same path as
         // this class's own jobs.
         _actionList = ActionMarkler.GetActionList(AddJobToJobQueue);

         


         // Starts unlocked. Lock and unlock telegrams change it later, and the binding below
         // passes it on to the emulator.
         Config.CarIsUnlocked = true;

         // LogicTest receives the logger, the job callback and the message handler, so it can feed
         // messages in the same way the hardware controller does.
         _logicTest = new LogicTest(Logger.Log, j => AddJobToJobQueue(j), _hardwareController_OnNewIBusMessage);
         _messageFactory = new IkeMessageFactory(AddJobToJobQueue, 500);



         // The "OBC" JSON action is registered only when the action list has an object of exactly
         // type ActionObcHandling, since GetType equality does not match subclasses. "IKE" is
         // always registered.
         JSONHandler tJSONHandler = new JSONHandler();
         iAction tAction = _actionList.FirstOrDefault(x => x.GetType() ==  typeof(ActionObcHandling));
         if (tAction != null && tAction is ActionObcHandling) {
            tJSONHandler.AddJSONAction(new JSONAction(((ActionObcHandling) tAction).ExecuteMethode, "OBC"));
         }
         tJSONHandler.AddJSONAction(new JSONAction(_messageFactory.SendStringJSON, "IKE"));

         // The CD changer emulator's online state flows into this class; unlock and ignition state
         // flow from Config to the emulator with BindOneWay. PiIsPlay uses Bind.
         if (_cdChangerEmulator != null) {
            BindingHelper.BindOneWay(_cdChangerEmulator, "CdChangerOnline", this, "CdChangerOnline");
            BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", _cdChangerEmulator, "CarIsUnlocked");
            BindingHelper.BindOneWay(Config.Instance, "IgnitionState", _cdChangerEmulator, "IgnitionState");
            BindingHelper.Bind(Config.Instance, "PiIsPlay", _cdChangerEmulator, "PiIsPlay");
         }
         

         Logger.Log(new LogMessage("Ask for IgnitionState", eLogLvl.eINFO0, CLASS_METHOD));
         // The reply arrives as one of the eIgnition telegrams, and the switch in the control
         // worker sets Config.IgnitionState from it.
         AddJobToJobQueue(new JobSendMessage(eTelegram.eIgnitionReg.GetTelegram()));



         LedStartUp();

         #region SET PIISPLAY FALSE
         // Runs on its own task so Start does not wait. After 5000 ms, if the Pi is still not
         // active, play is set to false.
         Task tTask = new Task(() => {
            Thread.Sleep(5000);
            if (!Config.PiIsActive) Config.SetPiPlay(false, true);
         });
         tTask.Start();
         #endregion


         Logger.Log(new LogMessage("Logic Online --> start working", eLogLvl.eINFO0, CLASS_METHOD));
      }

      
      #endregion




      /// <summary>
      /// Runs on the worker thread, so every control it fires and every Config change it makes
      /// happens off the caller's thread.
      /// </summary>
      private void _workerRecievedMessage_DoWork(object sender, DoWorkEventArgs e) {
         String senderInfo = "HI_Logic.Recieve:";

         // This drains everything queued so far. A message enqueued just as the loop ends is
         // handled when _worker_RunWorkerCompleted restarts the worker.
         while(0 < _iBusMessageFromCarForControlQueue.Count) {
            iIBusMessage tIBusMessage;
            lock (_iBusMessageFromCarForControlQueue) tIBusMessage = _iBusMessageFromCarForControlQueue.Dequeue();
            // Null entries are skipped.
            if(tIBusMessage == null) continue;

            // Frames no rule decodes, position info among them, arrive often, so they are logged
            // only at debug level and skipped by the switch.
            Logger.Log(new LogMessage("HI new Message: " + tIBusMessage.TelegramEnum + " " + tIBusMessage.MessageString, tIBusMessage.TelegramEnum == eTelegram.eNoTelegram ? eLogLvl.eDEBUG : eLogLvl.eINFO0, senderInfo));

            // Nothing follows the switch inside the loop, so continue and break both move on to
            // the next message. A guarded case that breaks when the Pi is inactive simply does
            // nothing for that message.
            switch(tIBusMessage.TelegramEnum) {
               case eTelegram.eNoTelegram:
                  continue;

               case eTelegram.eBMArrowLeftPressedLong:
                  // The same button gives back navigation while the Pi is active, and pause
                  // otherwise.
                  FireOnNewControl(new ControlEventArgs(Config.PiIsActive ? eControls.eBack : eControls.ePause));
                  continue;
               case eTelegram.eBMMenuPressed:
                  // Menu gives home while the Pi is active, and play otherwise.
                  FireOnNewControl(new ControlEventArgs(Config.PiIsActive ? eControls.eHome : eControls.ePlay));
                  continue;
               case eTelegram.eBMReversePressed:
               case eTelegram.eBMReversePressedLong:
               case eTelegram.eBMSelectPressed_4_3:
               case eTelegram.eBMSelectPressed_16_9:
                  if(!Config.PiIsActive) break;
                  FireOnNewControl(new ControlEventArgs(tIBusMessage.TelegramEnum.iBusTelegrammToSurfaceControl()));
                  continue;

               case eTelegram.eBMRotatorKnobTurnedLeft:
                  if(!Config.PiIsActive) break;
                  // Data[1] is used as the step count, and one control fires per step: with
                  // Data[1] = 3 the loop fires three controls.
                  for(int i = 0; i < tIBusMessage.Data[1]; i++) {
                     FireOnNewControl(new ControlEventArgs(tIBusMessage.TelegramEnum.iBusTelegrammToSurfaceControl()));
                  }
                  continue;
               case eTelegram.eBMRotatorKnobTurnedRight:
                  if(!Config.PiIsActive) break;
                  // The count starts at 129: with Data[1] = 131 the loop runs for 129, 130 and 131
                  // and fires three controls, and any value below 129 fires none.
                  for(int i = 129; i <= tIBusMessage.Data[1]; i++) {
                     FireOnNewControl(new ControlEventArgs(tIBusMessage.TelegramEnum.iBusTelegrammToSurfaceControl()));
                  }
                  continue;

               case eTelegram.eBMRotatorKnobPressedLong:
                  // Set before the Pi check, so even while the Pi is inactive the release that
                  // follows does not fire select.
                  _rotatorKnobPressedLong = true;
                  if(!Config.PiIsActive) break;
                  FireOnNewControl(new ControlEventArgs(eControls.eContextMenu));
                  continue;

               case eTelegram.eBMRotatorKnobReleased:
            
                  if(!_rotatorKnobPressedLong && Config.PiIsActive) {
                     FireOnNewControl(new ControlEventArgs(eControls.eSelect));
                  }
                  _rotatorKnobPressedLong = false;
                  continue;
            

               case eTelegram.eBMChangePressed:
               case eTelegram.eBMModePressed:
                  _playFlag = false;
                  // Toggles Pi active and disarms the CD-next play toggle.
                  Config.SetPiActive(!Config.PiIsActive);
                  break;

               case eTelegram.eBMButton6Pressed:
               case eTelegram.eBMButton6Released:
                  _playFlag = true;
                  break;

               case eTelegram.eBMArrowRightPressedLong:
               case eTelegram.eBMArrowRightReleased:
                  // Play toggling through CD next is armed only after a CD button press and
                  // disarmed by the change or mode button.
                  if(!_playFlag) break;
                  Config.SetPiPlay(!Config.PiIsPlay, false);
                  break;

               case eTelegram.eSteerWheelNext:
               case eTelegram.eSteerWheelPrev:
               case eTelegram.eBMArrowRightPressed:
               case eTelegram.eBMArrowLeftPressed:
                  // Steering wheel next or previous and a short arrow press always hand control
                  // back from the Pi.
                  Config.SetPiActive(false);
                  break;

               case eTelegram.eRadGtLcdClear_RadioDisplayOff:
                  Logger.Log(new LogMessage("LastMode = " + _lastMode + " PiActive: " + Config.PiIsActive, eLogLvl.eINFO1, senderInfo));
                  // Only acts with the emulator enabled. The Pi is activated when the last mode
                  // was Pi and it is inactive, and deactivated when it is active. An inactive Pi
                  // with another last mode is left alone.
                  if(Config.CdChangerEmulatorActive && _lastMode == eMode.ePi && !Config.PiIsActive) {
                     Config.SetPiActive(true);
                  } else if(Config.CdChangerEmulatorActive && Config.PiIsActive){
                     Config.SetPiActive(false);
                  }
                  break;

               case eTelegram.eObcOdometer:
                  Logger.Log(new LogMessage("LastMode = " + _lastMode, eLogLvl.eINFO1, senderInfo));
                  // With the emulator enabled, a last mode of radio activates the Pi and starts
                  // play, and a last mode of Pi deactivates it and pauses. Aux and tape as last
                  // mode change nothing.
                  if(_lastMode == eMode.eRadio && Config.CdChangerEmulatorActive) {
                     Logger.Log(new LogMessage("Last Mode Radio --> PiActive + PiPlay", eLogLvl.eINFO1, senderInfo));
                     Config.SetPiActive(true);
                     Config.SetPiPlay(true, false);
                  } else if(_lastMode == eMode.ePi && Config.CdChangerEmulatorActive) {
                     Logger.Log(new LogMessage("Last Mode Pi --> deactivate Pi + Pause", eLogLvl.eINFO1, senderInfo));
                     Config.SetPiActive(false);
                     Config.SetPiPlay(false, false);
                  }
                  break;

               case eTelegram.eRadGtLcdClear_RadioModeActive: {
                  // Radio mode records eRadio as the last mode, and the two Pi displays record
                  // ePi. eObcOdometer (ignition on) reads these same values to decide whether to resume or
                  // pause.
                  _lastMode = eMode.eRadio;
                   Config.SetPiActive(false);
                   // The DSP digital input is switched only when SetDspDigitalInputByPiAsSource is
                   // configured.
                   if(Config.SetDspDigitalInputByPiAsSource) {
                      AddJobToJobQueue(new JobSendMessage(eTelegram.eDspSetDigitalInputInactive.GetTelegram(), "deactivate Digital Input DSP"));
                   }
                  break;
               }
               case eTelegram.eRadGtLcdClear_AuxModeActive: {
                  _lastMode = eMode.eAux;
                  // Aux mode hands control to the Pi only when ActivatePiInAuxMode is set;
                  // otherwise the Pi is deactivated.
                  if(Config.ActivatePiInAuxMode) {
                     Config.SetPiActive(true);
                     Config.SetPiPlay(true, false);
                     if(Config.SetDspDigitalInputByPiAsSource) {
                        AddJobToJobQueue(new JobSendMessage(eTelegram.eDspSetDigitalInputActive.GetTelegram(), "activate Digital Input DSP"));
                     }
                  } else {
                     Config.SetPiActive(false);
                  }
                  break;
               }

               case eTelegram.eRadGtLcdClear_TapeModeActive: {
                  _lastMode = eMode.eTape;
                  // Same handling as aux mode, gated by ActivatePiInTapeMode.
                  if(Config.ActivatePiInTapeMode) {
                     Config.SetPiPlay(true, false);
                     Config.SetPiActive(true);
                     if(Config.SetDspDigitalInputByPiAsSource) {
                        AddJobToJobQueue(new JobSendMessage(eTelegram.eDspSetDigitalInputActive.GetTelegram(), "activate Digital Input DSP"));
                     }
                  }else {
                    Config.SetPiActive(false);
                  } 
                  break;
               }
                  
               case eTelegram.eBMButton1Pressed:
               // Buttons 1 and 2 deactivate the Pi unconditionally.
               case eTelegram.eBMButton2Pressed:
                  Config.SetPiActive(false);
                  break;

               case eTelegram.eRadGtLcdClear_PiActive:
               case eTelegram.eRadGtLcdClear_PiActiveBM24: {
                  _lastMode = eMode.ePi;
                  // _lastMode is set even without the emulator, but activation, play and the DSP
                  // input change happen only with it.
                  if(Config.CdChangerEmulatorActive) {
                     Config.SetPiActive(true);
                     Config.SetPiPlay(true, false);
                     if(Config.SetDspDigitalInputByPiAsSource) {
                        AddJobToJobQueue(new JobSendMessage(eTelegram.eDspSetDigitalInputActive.GetTelegram(), "activate Digital Input DSP"));
                     }
                  }
                  break;
               }

               case eTelegram.eBMClockPressedLong: {
                  // The clock button fires play on a long press and pause on a short press,
                  // whatever the Pi active state.
                  FireOnNewControl(new ControlEventArgs(eControls.ePlay));
                  break;
               }
               case eTelegram.eBMClockPressed: {
                  FireOnNewControl(new ControlEventArgs(eControls.ePause));
                  break;
               }
               case eTelegram.eRemoteLockPressed: {
                  // CarIsUnlocked is bound to the emulator in Start, so the emulator sees lock and
                  // unlock.
                  Config.CarIsUnlocked = false;
                  break;
               }
               case eTelegram.eRemoteUnlockPressed: {
                  Config.CarIsUnlocked = true;
                  break;
               }

               case eTelegram.eDateTime: {
                  // eDateTime is treated as navigation time, while OBC clock and date go through
                  // the OBC branch.
                  HandleDateTime(tIBusMessage);
                  break;
               }
               case eTelegram.eObcClock:
               case eTelegram.eObcDate:
                  HandleDateTime(tIBusMessage, false);
                  break;

               case eTelegram.eSpeedAndRpm:
                  // Both bytes are scaled as given: Data[1] = 50 gives Speed 100, and Data[2] = 30
                  // gives Velocity 3000.
                  Config.Speed = tIBusMessage.Data[1] * 2;
                  Config.Velocity = tIBusMessage.Data[2] * 100;
                  break;

               case eTelegram.eIgnitionOff:
                  // Ignition off also stops play. IgnitionState becomes Off here, which the
                  // eIgnitionAcc case checks before sending the welcome text.
                  Config.IgnitionState = eIgnition.Off;
                  Logger.Log(new LogMessage("Ignition Off --> Stop Play", eLogLvl.eINFO1, senderInfo));
                  Config.SetPiPlay(false, false);
                  break;
               case eTelegram.eIgnitionAcc:
                  // The welcome text is sent only on the step from ignition state 0 to 1, and only
                  // when a source that can use the player is available. The state is assigned
                  // after the check, so repeated eIgnitionAcc messages do not resend it.
                  if((CdChangerOnline || Config.ActivatePiInAuxMode || Config.ActivatePiInTapeMode || !Config.CdChangerEmulatorActive) && Config.IgnitionState == eIgnition.Off ) {
                     _messageFactory.SendStringToIke(Config.WelcomeMessage);
                  }
                  Config.IgnitionState = eIgnition.Acc;
                  break;
               case eTelegram.eIgnitionOn:
                  Config.IgnitionState = eIgnition.On;
                  break;
               case eTelegram.eIgnitionAccOn:
                  Config.IgnitionState = eIgnition.AccOn;
                  break;
               case eTelegram.eIgnitionStart:
                  Config.IgnitionState = eIgnition.Start;
                  break;

               case eTelegram.eLightDimmer: {
                  // Only on the BMWe46 car model does a dimmer message trigger a request for the
                  // light state.
                  if(Config.CarModel is BMWe46) {
                     AddJobToJobQueue(new JobSendMessage(eTelegram.eLightLszReqLight.GetTelegram(), "Got Dimmer, Car is e46 --> Ask for Lsz Light State"));
                  }
                  break;
               }
            }
           
         }

      }

      /// <summary>
      /// Drains its queue one message at a time and runs every CheckCondition call on this worker
      /// thread, in action-list order.
      /// </summary>
      private void WorkerCustomAction_DoWork(object sender, DoWorkEventArgs e) {
         while(0 < _iBusMessageFromCarForCustomActionsQueue.Count) {
            iIBusMessage tIBusMessage;
            lock (_iBusMessageFromCarForCustomActionsQueue) tIBusMessage = _iBusMessageFromCarForCustomActionsQueue.Dequeue();
            // A message dequeued while the list is still null is dropped, not put back.
            if(_actionList == null) continue;
            // Custom actions see every message, including position info. All other actions skip
            // eNoTelegram.
            foreach(CustomAction tAction in _actionList.Where(a => a is CustomAction)) {
               tAction.CheckCondition(tIBusMessage);
            }
            if(tIBusMessage.TelegramEnum == eTelegram.eNoTelegram) continue;
            foreach(iAction tAction in _actionList.Where(a => !(a is CustomAction))) {
               tAction.CheckCondition(tIBusMessage);
            }
         }
      }

      /// <summary>
      /// Parsing and SetDateAndTime run on a separate task, so the control worker moves on without
      /// waiting. The fields they write are shared with later calls.
      /// </summary>
      private void HandleDateTime(iIBusMessage iBusMessage, bool isNaviTime = true) {
         string senderInfo = this.CLASS_NAME + ".HandleDateTime";
         Logger.Log(new LogMessage(String.Format("Have to Handle DateTime isNavi: '{0}': Enum: '{1}' Message: '{2}'", isNaviTime, iBusMessage.TelegramEnum, iBusMessage.MessageString, iBusMessage), eLogLvl.eDEBUG, senderInfo));

         Task tTask = new Task(() => {
            // OBC time is ignored once navigation time has been seen.
            if(_isNaviTimeAvailable && !isNaviTime) {
               Logger.Log(new LogMessage("Got OBC Time, NaviTime is available --> return", eLogLvl.eINFO1, senderInfo));
               return;
            }
            if(isNaviTime) {
               Logger.Log(new LogMessage("DateInfo is Navi", eLogLvl.eINFO1, senderInfo));
               _isNaviTimeAvailable = true;
               // Each byte is formatted as two hex digits and that text is parsed as decimal. For
               // example 0x17 gives 17, and the year joins two bytes, so 0x12 and 0x34 give 1234.
               _year = Convert.ToInt32(String.Format("{0:x2}{1:x2}", iBusMessage.Data[7], iBusMessage.Data[8]));
               _month = Convert.ToInt32(String.Format("{0:x2}", iBusMessage.Data[6]));
               _day = Convert.ToInt32(String.Format("{0:x2}", iBusMessage.Data[4]));
               // Config.ClockHourOffset and Config.ClockMinOffset are added without wrapping: hour
               // 23 plus an offset of 2 gives 25. The DateTime constructor rejects that value, the
               // task faults, and the continuation logs the error.
               _hour = Convert.ToInt32(String.Format("{0:x2}", iBusMessage.Data[2])) + Config.ClockHourOffset;
               _min = Convert.ToInt32(String.Format("{0:x2}", iBusMessage.Data[3])) + Config.ClockMinOffset;
            } else {
               // OBC data is ASCII text, and Data[1] selects the content: 0x01 is time, with the
               // hour at offsets 3–4 and the minutes at 6–7. 0x02 is a date, with the day at 3–4,
               // the month at 6–7 and the year at 9–12. Any other value ends the task.
               switch(iBusMessage.Data[1]) {
                  case 0x01:
                     Logger.Log(new LogMessage("DateInfo is OBC", eLogLvl.eINFO1, senderInfo));
                     _hour = Convert.ToInt32(Encoding.ASCII.GetString(iBusMessage.Data.ToArray(), 3, 2));
                     _min = Convert.ToInt32(Encoding.ASCII.GetString(iBusMessage.Data.ToArray(), 6, 2)); 
                     break;
                  case 0x02: {
                     // An OBC date is taken only while _year still holds the startup value, and
                     // the task returns without setting the clock. The next time message applies
                     // it.
                     if(_year == Texts.StartUpDate) {
                        _year = Convert.ToInt32(Encoding.ASCII.GetString(iBusMessage.Data.ToArray(), 9, 4));
                        _month = Convert.ToInt32(Encoding.ASCII.GetString(iBusMessage.Data.ToArray(), 6, 2));
                        _day = Convert.ToInt32(Encoding.ASCII.GetString(iBusMessage.Data.ToArray(), 3, 2));
                     }
                     return;
                  }
                  default: 
                     return;
               }
            }

            Logger.Log(new LogMessage(String.Format("Try to Set Date to {0}.{1}.{2} {3}.{4}Uhr", _day, _month , _year , _hour , _min), eLogLvl.eINFO0, senderInfo));
            // A false result is only logged; the next date or time message tries again with the
            // stored fields.
            if(_hardwareController.SetDateAndTime(new DateTime(_year, _month, _day, _hour, _min, 0))) {
               Logger.Log(new LogMessage("DONE - Set Date", eLogLvl.eINFO1, senderInfo));
            } else {
               Logger.Log(new LogMessage("Error Set Date. --> Try next Time", eLogLvl.eERROR, senderInfo));
            }
         });

         tTask.Start();
         // Runs only when the task faults, and logs its exception.
         tTask.ContinueWith(t => { Logger.Log(new LogMessage(String.Format("Error executing date time Task: {0}", t.Exception), eLogLvl.eERROR, senderInfo)); }, TaskContinuationOptions.OnlyOnFaulted);

      }



      /// <summary>
      /// Under _sync, JobSendMessage goes to the hardware controller and JobExecuteControl is fired
      /// as a control event. Any other job type is only logged.
      /// </summary>
      private void AddJobToJobQueue(iJob tJob) {
         lock (_sync) {
            string method = String.Format("{0}.{1}", CLASS_NAME, "AddJobToJobQueue");

            Logger.Log(new LogMessage(tJob.WorkingInfo, eLogLvl.eDEBUG, method));

            if(tJob is JobSendMessage) {
               _hardwareController.AddJob(tJob as JobSendMessage);
            } else if(tJob is JobExecuteControl) {
               FireOnNewControl(new ControlEventArgs((tJob as JobExecuteControl).SurfaceControl));
            }
         }
      }

      


      #region BackgroundWorker
      /// <summary>
      /// Both workers use this handler, so each completion checks both queues. It restarts any
      /// worker that still has entries and is idle.
      /// </summary>
      public void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
         string method = CLASS_NAME + ".Worker_RunWorkerCompleted";
         
         if (true == e.Cancelled) {
            Logger.Log(new LogMessage("canceled Worker", eLogLvl.eINFO2, method));
         } else {
            if (null != e.Error) {
               Logger.Log(new LogMessage(sender + " ErrorMessage: " + e.Error.Message + " CallStack: " + e.Error.StackTrace + " Source: " + e.Error.Source + " Methode: " + e.Error.TargetSite + e.Error, eLogLvl.eERROR, method));
            } else {
               if (null != e.Result) {
                  Logger.Log(new LogMessage(e.Result.ToString(), eLogLvl.eINFO1, method));
               }
            }
         }
         lock (_iBusMessageFromCarForControlQueue) {
            if (0 < _iBusMessageFromCarForControlQueue.Count && false == _workerRecievedMessage.IsBusy) {
               _workerRecievedMessage.RunWorkerAsync();
            }
         }
         lock (_iBusMessageFromCarForCustomActionsQueue) {
            if (0 < _iBusMessageFromCarForCustomActionsQueue.Count && false == _workerCustomAction.IsBusy) {
               _workerCustomAction.RunWorkerAsync();
            }
         }
      }
      #endregion

      /// <summary>
      /// A play status change becomes a play or pause control. An active status change passes the
      /// value to the hardware controller and sends the first LED as on when active or blinking
      /// when inactive, with the second and third LEDs off.
      /// </summary>
      private void Config_OnPiStatusChanged(object tsender, PiStatusEventArgs targs) {
         switch(targs.StatusChanged) {
            case eStatusChanged.ePlayStatusChanged:
               FireOnNewControl(targs.Value ? new ControlEventArgs(eControls.ePlay) : new ControlEventArgs(eControls.ePause));
               break;

            case eStatusChanged.eActiveStatusChanged:
               _hardwareController.Activate(targs.Value);
               AddJobToJobQueue(new JobSendMessage(Converter.BMLedToIbusMessage(targs.Value ? eLedState.eOn : eLedState.eBlink, eLedState.eOff, eLedState.eOff), "Set active LED green: '" + (targs.Value ? "on'" : "blink'")));

               break;
         }
      }


      /// <summary>
      /// Only runs when ShowPiStateByBoardMonitorLed is set. The first LED is turned off and the
      /// second and third blink. Without the emulator, after 5000 ms the first LED shows the Pi
      /// state; with the emulator, OnCdChangerOnlineStateChanged sets the LEDs instead.
      /// </summary>
      private void LedStartUp() {
         string senderInfo = CLASS_NAME + ".LedStartUp";
         if(Config.ShowPiStateByBoardMonitorLed) {
            Task tTask = new Task(() => {
               AddJobToJobQueue(new JobSendMessage(Converter.BMLedToIbusMessage(eLedState.eOff, eLedState.eBlink, eLedState.eBlink ), "Set Startup LEDs blink red and yellow"));
               if(!Config.CdChangerEmulatorActive) {
                  Thread.Sleep(5000);
                  eLedState tPiState = Config.PiIsActive ? eLedState.eOn : eLedState.eBlink;
                  AddJobToJobQueue(new JobSendMessage(Converter.BMLedToIbusMessage(tPiState, eLedState.eOff, eLedState.eOff) , "Set running LED green: '" + (Config.PiIsActive ? "on'" : "blink'")));
               }
            }
            );
            tTask.Start();
            tTask.ContinueWith(t => { Logger.Log(new LogMessage(String.Format("Error executing led status task: {0}", t.Exception), eLogLvl.eERROR, senderInfo)); }, TaskContinuationOptions.OnlyOnFaulted);
         }
      }

      /// <summary>
      /// Sends the welcome text unless ignition is off. When LED display is enabled, the first LED
      /// is on or blinking by Pi active state, and the other two are off once the changer is online
      /// and blinking otherwise.
      /// </summary>
      private void OnCdChangerOnlineStateChanged() {
         if(Config.IgnitionState != eIgnition.Off) {
            _messageFactory.SendStringToIke(Config.WelcomeMessage);
         }
         if(Config.ShowPiStateByBoardMonitorLed) {
            eLedState green = Config.PiIsActive ? eLedState.eOn : eLedState.eBlink;
            eLedState red = CdChangerOnline ? eLedState.eOff : eLedState.eBlink;
           
            AddJobToJobQueue(new JobSendMessage(Converter.BMLedToIbusMessage(green ,red ,red ), "Set CdChanger LED green: '" + green + "' others: '" + red + "'"));
         }
      }



      #region EVENTS
      private void _hardwareController_OnNewIBusMessage(object sender, IBusMessageEventArgs targs) {
         // The same message goes into both queues so that control handling and custom actions
         // advance independently. Each worker is started only when idle, and a running worker
         // picks up new entries through its while loop or its restart on completion.
         lock (_iBusMessageFromCarForControlQueue) {
            _iBusMessageFromCarForControlQueue.Enqueue(targs.IBusMessage);
            if (false == _workerRecievedMessage.IsBusy) {
               _workerRecievedMessage.RunWorkerAsync();
            }
         }
         lock (_iBusMessageFromCarForCustomActionsQueue) {
            _iBusMessageFromCarForCustomActionsQueue.Enqueue(targs.IBusMessage);
            if (false == _workerCustomAction.IsBusy) {
               _workerCustomAction.RunWorkerAsync();
            }
         }
      }

      /// <summary>
      /// Raised from whichever thread calls FireOnNewControl: the control worker, a task, an action
      /// callback or a Pi status change.
      /// </summary>
      public event ControlEventHandler OnSurfaceControl;
      private void FireOnNewControl(ControlEventArgs tArgs) {
         if (OnSurfaceControl != null) {
            OnSurfaceControl(this, tArgs);
         }
         // eUserInfo controls also push their UserInfo text to the IKE display. The null check
         // covers controls that are fired before Start creates the factory.
         if (tArgs.Control == eControls.eUserInfo && _messageFactory != null) {
            _messageFactory.SendStringToIke(tArgs.UserInfo.Info);
         }
         
      }
      #endregion



      /// <summary>
      /// Only logs the artist, album and title of the new media info.
      /// </summary>
      public void TitleChanged(MediaInfo tMediaInfo) {
         String senderInfo = CLASS_NAME + ".TitleChanged";
         Logger.Log(new LogMessage("got new Title available: " + String.Format("Artist: \"{0}\" Album: \"{1}\" Title: \"{2}\"", tMediaInfo.Artist, tMediaInfo.Album , tMediaInfo.Title), eLogLvl.eINFO1, senderInfo));
      }

   }
}
