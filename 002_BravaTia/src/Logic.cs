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
   public class Logic: ConfigBase, iLogic {
      #region ATTRIBUTES
      public String CLASS_NAME = "";
      private bool _rotatorKnowPressedLong = false;
      private readonly iHardwareController _hardwareController;
      private readonly CdChangerEmulator _cdChangerEmulator;
      private LogicTest _logicTest;
      private IkeMessageFactory _messageFactory;
      private readonly Queue<iIBusMessage> _iBusMessageFromCarForControlQueue;
      private readonly Queue<iIBusMessage> _iBusMessageFromCarForCustomActionsQueue;
      private readonly BackgroundWorker _workerRecievedMessage;
      private readonly BackgroundWorker _workerCustomAction;
      private List<iAction> _actionList;
      private bool _playFlag = false;
      private eMode _lastMode = eMode.TAPE;
      private bool _cdChangerOnline = false;
      private bool _isNaviTimeAvailable = false;

      public bool CdChangerOnline {
         get {
            return _cdChangerOnline;
         }

         set {
            // The handler only fires on a real change, so rebinding the same value does not resend
            // the welcome text or the LEDs.
            if (_cdChangerOnline == value) return;
            _cdChangerOnline = value;
            Logger.Log(new LogMessage("CdChanger says 'Im ready' -->", eLogLvl.MAXIMUM, CLASS_NAME + ".PROPCdChangerOnline"));
            OnCdChangerOnlineStateChanged();
         }
      }

      private object _sync = new object();

      private int _year = Texts.StartUpDate;
      private int _month = 10;
      private int _day = 9;
      private int _hour = 10;
      private int _min = 10;
      #endregion

      #region CONSTRUCTOR
      public Logic() {

         Logger.SetLogLevel(Config.LogLvl);

         CLASS_NAME = typeof (Logic).ToString();
         String currMethod = CLASS_NAME + ".ctor";
         Logger.Log(new LogMessage("Create Logic " + Config.Version, eLogLvl.HIGH, currMethod));

         _iBusMessageFromCarForControlQueue = new Queue<iIBusMessage>();
         _workerRecievedMessage = new BackgroundWorker() { WorkerSupportsCancellation = true };
         _workerRecievedMessage.DoWork += _workerRecievedMessage_DoWork;
         _workerRecievedMessage.RunWorkerCompleted += _worker_RunWorkerCompleted;

         _iBusMessageFromCarForCustomActionsQueue = new Queue<iIBusMessage>();
         _workerCustomAction = new BackgroundWorker();
         _workerCustomAction.DoWork += WorkerCustomAction_DoWork;
         _workerCustomAction.RunWorkerCompleted += _worker_RunWorkerCompleted;


         // The SSH settings are copied from the controller so that Config exposes the ones the
         // controller uses.
         _hardwareController = new RaspBerryController();

         
         Config.PiUser = _hardwareController.SSHName;
         Config.PiPassword = _hardwareController.SSHPassword;
         Config.SSHAddress = _hardwareController.SSHIpAdress;

         _hardwareController.OnNewIBusMessage += _hardwareController_OnNewIBusMessage;
         // The emulator is left null when disabled. Start and the bindings check for that.
         if(Config.CdChangerEmulatorActive)
            _cdChangerEmulator = new CdChangerEmulator();

         Logger.Log(new LogMessage("Logic Instance", eLogLvl.HIGH, currMethod));
      }
      #endregion

      #region START
      public void Start() {
         string CLASS_METHOD = CLASS_NAME + ".start";

         Logger.Log(new LogMessage("Start Logic", eLogLvl.HIGH, CLASS_METHOD));


         Logger.Log(new LogMessage("Try to Start HardwareController", eLogLvl.MIDDLE, CLASS_METHOD));
         Logger.Log(new LogMessage("Register OnPiStatusChangedEvent", eLogLvl.MIDDLE, CLASS_METHOD));
         // The subscription comes before the hardware starts, so that status changes raised during
         // start-up already reach the LEDs and the player.
         Config.Instance.OnPiStatusChanged += Config_OnPiStatusChanged;
         _hardwareController.Start();
         Logger.Log(new LogMessage("HardwareController Online", eLogLvl.MIDDLE, CLASS_METHOD));
         if (Config.CdChangerEmulatorActive) {
            _cdChangerEmulator.Start();
         }

         // Actions must exist before the OBC JSON action is looked up, because an absent
         // ActionObcHandling leaves only the IKE handler registered.
         _actionList = ActionMarkler.GetActionList(AddJobToJobQueue);

         


         Config.CarIsUnlocked = true;

         _logicTest = new LogicTest(Logger.Log, j => AddJobToJobQueue(j), _hardwareController_OnNewIBusMessage);
         _messageFactory = new IkeMessageFactory(AddJobToJobQueue, 500);



         JSONHandler tJSONHandler = new JSONHandler();
         iAction tAction = _actionList.FirstOrDefault(x => x.GetType() ==  typeof(ActionObcHandling));
         if (tAction != null && tAction is ActionObcHandling) {
            tJSONHandler.AddJSONAction(new JSONAction(((ActionObcHandling) tAction).ExcecuteMethode, "OBC"));
         }
         tJSONHandler.AddJSONAction(new JSONAction(_messageFactory.SendStringJSON, "IKE"));

         if (_cdChangerEmulator != null) {
            // The bindings exist only with the emulator enabled. PiIsPlay is bound both ways, so
            // play changes flow in either direction.
            BindingHelper.BindOneWay(_cdChangerEmulator, "CdChangerOnline", this, "CdChangerOnline");
            BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", _cdChangerEmulator, "CarIsUnlocked");
            BindingHelper.BindOneWay(Config.Instance, "IgnitionState", _cdChangerEmulator, "IgnitionState");
            BindingHelper.Bind(Config.Instance, "PiIsPlay", _cdChangerEmulator, "PiIsPlay");
         }
         

         Logger.Log(new LogMessage("Ask for IgnitionState", eLogLvl.HIGH, CLASS_METHOD));
         // This asks for the current ignition state at start so that IgnitionState is set without
         // waiting for a change.
         AddJobToJobQueue(new JobSendMessage(eTelegram.IGNITION.GetTelegram()));



         LedStartUp();

         #region SET PIISPLAY FALSE
         // After 5 seconds, if nothing has activated the player, play is forced off so the start
         // state is consistent.
         Task tTask = new Task(() => {
            Thread.Sleep(5000);
            if (!Config.PiIsActive) Config.SetPiPlay(false, true);
         });
         tTask.Start();
         #endregion


         Logger.Log(new LogMessage("Logic Online --> start working", eLogLvl.HIGH, CLASS_METHOD));
      }

      
      #endregion




      private void _workerRecievedMessage_DoWork(object sender, DoWorkEventArgs e) {
         String senderInfo = "HI_Logic.Recieve:";

         // This drains everything queued so far. A message enqueued just as the loop ends is
         // handled when the next message restarts the worker.
         while(0 < _iBusMessageFromCarForControlQueue.Count) {
            iIBusMessage tIBusMessage = _iBusMessageFromCarForControlQueue.Dequeue();
            if(tIBusMessage == null) continue;

            // Position info arrives often, so it is logged only at the most verbose level and
            // skipped by the switch.
            Logger.Log(new LogMessage("HI new Message: " + tIBusMessage.TelegramEnum + " " + tIBusMessage.MessageString, tIBusMessage.TelegramEnum == eTelegram.IKE_NAVI_POS_INFO ? eLogLvl.MAXIMUM : eLogLvl.HIGH, senderInfo));

            switch(tIBusMessage.TelegramEnum) {
               case eTelegram.IKE_NAVI_POS_INFO:
                  continue;

               case eTelegram.BACK_BUTTON:
                  FireOnNewControl(new ControlEventArgs(Config.PiIsActive ? eControls.BACK_BUTTON : eControls.PAUSE));
                  continue;
               case eTelegram.MENU_BUTTON:
                  FireOnNewControl(new ControlEventArgs(Config.PiIsActive ? eControls.MENU_BUTTON : eControls.PLAY));
                  continue;
               case eTelegram.MODE_BUTTON:
               case eTelegram.PHONE_BUTTON:
               case eTelegram.SOURCE_BUTTON:
               case eTelegram.TAPE_BUTTON:
                  // When the player is inactive, break leaves the switch without firing, and the
                  // message is otherwise ignored. The continue and break cases behave alike
                  // because nothing follows the switch.
                  if(!Config.PiIsActive) break;
                  FireOnNewControl(new ControlEventArgs(tIBusMessage.TelegramEnum.iBusTelegrammToSurfaceControl()));
                  continue;

               case eTelegram.ROTATE_RIGHT:
                  if(!Config.PiIsActive) break;
                  // Data[1] is the number of detent steps turned right, so a value of 3 fires the
                  // control three times and 0 fires nothing.
                  for(int i = 0; i < tIBusMessage.Data[1]; i++) {
                     FireOnNewControl(new ControlEventArgs(tIBusMessage.TelegramEnum.iBusTelegrammToSurfaceControl()));
                  }
                  continue;
               case eTelegram.ROTATE_LEFT:
                  if(!Config.PiIsActive) break;
                  // Left turns arrive with the high bit set, so counting starts at 129: a Data[1]
                  // of 131 fires three controls, and anything below 129 fires none.
                  for(int i = 129; i <= tIBusMessage.Data[1]; i++) {
                     FireOnNewControl(new ControlEventArgs(tIBusMessage.TelegramEnum.iBusTelegrammToSurfaceControl()));
                  }
                  continue;

               case eTelegram.NEXT_BUTTON_LONG:
                  // The flag is set before the PiIsActive check, so the release that follows is
                  // swallowed even when the player is inactive.
                  _rotatorKnowPressedLong = true;
                  if(!Config.PiIsActive) break;
                  FireOnNewControl(new ControlEventArgs(eControls.REWIND));
                  continue;

               case eTelegram.NEXT_BUTTON_SHORT:
            
                  // A long press sets the flag and is followed by a short-press message on
                  // release. That short message is then swallowed, so a long press rewinds without
                  // also fast forwarding, and the flag is reset for the next press.
                  if(!_rotatorKnowPressedLong && Config.PiIsActive) {
                     FireOnNewControl(new ControlEventArgs(eControls.FAST_FORWARD));
                  }
                  _rotatorKnowPressedLong = false;
                  continue;
            

               case eTelegram.TEL_BUTTON:
               case eTelegram.TAPE_BUTTON_CDC:
                  _playFlag = false;
                  Config.SetPiActive(!Config.PiIsActive);
                  break;

               case eTelegram.CD_BUTTON:
               case eTelegram.CD_1_6_BUTTON:
                  _playFlag = true;
                  break;

               case eTelegram.CD_NEXT:
               case eTelegram.CD_1_6_NEXT:
                  // Play toggling through CD next is armed only after a CD button press and
                  // disarmed by TEL or TAPE_CDC.
                  if(!_playFlag) break;
                  Config.SetPiPlay(!Config.PiIsPlay, false);
                  break;

               case eTelegram.CD_NEXT_BUTTON:
               case eTelegram.CD_PREV_BUTTON:
               case eTelegram.CD_1_6_NEXT_BUTTON:
               case eTelegram.CD_1_6_PREV_BUTTON:
                  Config.SetPiActive(false);
                  break;

               case eTelegram.IGNITION_OFF:
                  Logger.Log(new LogMessage("LastMode = " + _lastMode + " PiActive: " + Config.PiIsActive, eLogLvl.MIDDLE, senderInfo));
                  // These two branches apply only when the CD changer emulator is active. Turning
                  // the ignition off either activates the player, when the last mode was radio, or
                  // deactivates it.
                  if(Config.CdChangerEmulatorActive && _lastMode == eMode.RADIO && !Config.PiIsActive) {
                     Config.SetPiActive(true);
                  } else if(Config.CdChangerEmulatorActive && Config.PiIsActive){
                     Config.SetPiActive(false);
                  }
                  break;

               case eTelegram.IGNITION_ON:
                  Logger.Log(new LogMessage("LastMode = " + _lastMode, eLogLvl.MIDDLE, senderInfo));
                  if(_lastMode == eMode.TAPE && Config.CdChangerEmulatorActive) {
                     Logger.Log(new LogMessage("Last Mode Radio --> PiActive + PiPlay", eLogLvl.MIDDLE, senderInfo));
                     Config.SetPiActive(true);
                     Config.SetPiPlay(true, false);
                  } else if(_lastMode == eMode.RADIO && Config.CdChangerEmulatorActive) {
                     Logger.Log(new LogMessage("Last Mode Pi --> deactivate Pi + Pause", eLogLvl.MIDDLE, senderInfo));
                     Config.SetPiActive(false);
                     Config.SetPiPlay(false, false);
                  }
                  break;

               case eTelegram.RADIO_MODE: {
                  // RADIO_MODE records TAPE as the last mode, and the satnav CD modes record
                  // RADIO. IGNITION_ON reads these same values to decide whether to resume or
                  // pause.
                  _lastMode = eMode.TAPE;
                   Config.SetPiActive(false);
                   if(Config.SetDspDigitalInputByPiAsSource) {
                      AddJobToJobQueue(new JobSendMessage(eTelegram.REQ_DSP_DIG_INPUT_OFF.GetTelegram(), "deactivate Digital Input DSP"));
                   }
                  break;
               }
               case eTelegram.AUX_MODE: {
                  _lastMode = eMode.AUX;
                  if(Config.ActivatePiInAuxMode) {
                     Config.SetPiActive(true);
                     Config.SetPiPlay(true, false);
                     if(Config.SetDspDigitalInputByPiAsSource) {
                        AddJobToJobQueue(new JobSendMessage(eTelegram.REQ_DSP_DIG_INPUT_ON.GetTelegram(), "activate Digital Input DSP"));
                     }
                  } else {
                     Config.SetPiActive(false);
                  }
                  break;
               }

               case eTelegram.CD_MODE_FROM_HEAD_UNIT: {
                  _lastMode = eMode.CD;
                  if(Config.ActivatePiInTapeMode) {
                     Config.SetPiPlay(true, false);
                     Config.SetPiActive(true);
                     if(Config.SetDspDigitalInputByPiAsSource) {
                        AddJobToJobQueue(new JobSendMessage(eTelegram.REQ_DSP_DIG_INPUT_ON.GetTelegram(), "activate Digital Input DSP"));
                     }
                  }else {
                    Config.SetPiActive(false);
                  } 
                  break;
               }
                  
               case eTelegram.FM:
               case eTelegram.AM:
                  Config.SetPiActive(false);
                  break;

               case eTelegram.CD_MODE_FROM_SATNAV:
               case eTelegram.CD_CHANGER_MODE_FROM_SATNAV: {
                  _lastMode = eMode.RADIO;
                  if(Config.CdChangerEmulatorActive) {
                     Config.SetPiActive(true);
                     Config.SetPiPlay(true, false);
                     if(Config.SetDspDigitalInputByPiAsSource) {
                        AddJobToJobQueue(new JobSendMessage(eTelegram.REQ_DSP_DIG_INPUT_ON.GetTelegram(), "activate Digital Input DSP"));
                     }
                  }
                  break;
               }

               case eTelegram.BACK_FROM_OBC: {
                  FireOnNewControl(new ControlEventArgs(eControls.PLAY));
                  break;
               }
               case eTelegram.ENTER_FROM_OBC: {
                  FireOnNewControl(new ControlEventArgs(eControls.PAUSE));
                  break;
               }
               case eTelegram.CAR_UNLOCKED: {
                  Config.CarIsUnlocked = false;
                  break;
               }
               case eTelegram.CAR_LOCKED: {
                  Config.CarIsUnlocked = true;
                  break;
               }

               case eTelegram.TIME_DIGITAL: {
                  HandleDateTime(tIBusMessage);
                  break;
               }
               case eTelegram.STEERIGN_WHEEL_BUTTONS_PRESSED:
               case eTelegram.STEERIGN_WHEEL_BUTTONS_RELEASED:
                  HandleDateTime(tIBusMessage, false);
                  break;

               case eTelegram.HUD:
                  // Data[1] is scaled by 2 (for example, 50 becomes 100), and Data[2] is scaled by
                  // 100 (for example, 30 becomes 3000).
                  Config.Speed = Convert.ToInt32(tIBusMessage.Data[1] * 2);
                  Config.Velocity = Convert.ToInt32(((Int16)tIBusMessage.Data[2]) * 100);
                  break;

               case eTelegram.IGNITION_0:
                  Config.IgnitionState = eIgnition.STATE_0;
                  Logger.Log(new LogMessage("Ignition Off --> Stop Play", eLogLvl.MIDDLE, senderInfo));
                  Config.SetPiPlay(false, false);
                  break;
               case eTelegram.IGNITION_1:
                  // The welcome text is sent only on the step from ignition state 0 to 1, and only
                  // when a source that can use the player is available. The state is assigned
                  // after the check, so repeated IGNITION_1 messages do not resend it.
                  if((CdChangerOnline || Config.ActivatePiInAuxMode || Config.ActivatePiInTapeMode || !Config.CdChangerEmulatorActive) && Config.IgnitionState == eIgnition.STATE_0 ) {
                     _messageFactory.SendStringToIke(Config.WelcomeMessage);
                  }
                  Config.IgnitionState = eIgnition.STATE_1;
                  break;
               case eTelegram.IGNITION_2:
                  Config.IgnitionState = eIgnition.STATE_2;
                  break;
               case eTelegram.IGNITION_3:
                  Config.IgnitionState = eIgnition.STATE_3;
                  break;
               case eTelegram.IGNITION_4:
                  Config.IgnitionState = eIgnition.STATE_4;
                  break;

               case eTelegram.GM_BRIGHTNESS: {
                  if(Config.CarModel is BMWe46) {
                     AddJobToJobQueue(new JobSendMessage(eTelegram.REQ_LSZ_LIGHT_STATUS.GetTelegram(), "Got Dimmer, Car is e46 --> Ask for Lsz Light State"));
                  }
                  break;
               }
            }
           
         }

      }

      private void WorkerCustomAction_DoWork(object sender, DoWorkEventArgs e) {
         while(0 < _iBusMessageFromCarForCustomActionsQueue.Count) {
            var tIBusMessage = _iBusMessageFromCarForCustomActionsQueue.Dequeue();
            // Messages dequeued before Start fills the action list are dropped, not kept.
            if(_actionList == null) continue;
            // Custom actions see every message, including position info. All other actions skip
            // IKE_NAVI_POS_INFO.
            foreach(CustomAction tAction in _actionList.Where(a => a is CustomAction)) {
               tAction.CheckCondition(tIBusMessage);
            }
            if(tIBusMessage.TelegramEnum == eTelegram.IKE_NAVI_POS_INFO) continue;
            foreach(iAction tAction in _actionList.Where(a => !(a is CustomAction))) {
               tAction.CheckCondition(tIBusMessage);
            }
         }
      }

      private void HandleDateTime(iIBusMessage iBusMessage, bool isNaviTime = true) {
         string senderInfo = this.CLASS_NAME + ".HandleDateTime";
         Logger.Log(new LogMessage(String.Format("Have to Handle DateTime isNavi: '{0}': Enum: '{1}' Message: '{2}'", isNaviTime, iBusMessage.TelegramEnum, iBusMessage.MessageString, iBusMessage), eLogLvl.MAXIMUM, senderInfo));

         // The parsing and clock setting run on a separate task so that setting the system time
         // does not stall the receive loop. Fields are written without locking, so two overlapping
         // tasks may mix values.
         Task tTask = new Task(() => {
            // Once a navi time has been seen, OBC times from steering wheel messages are ignored
            // for the rest of the run, because the flag is never cleared.
            if(_isNaviTimeAvailable && !isNaviTime) {
               Logger.Log(new LogMessage("Got OBC Time, NaviTime is available --> return", eLogLvl.MIDDLE, senderInfo));
               return;
            }
            if(isNaviTime) {
               Logger.Log(new LogMessage("DateInfo is Navi", eLogLvl.MIDDLE, senderInfo));
               _isNaviTimeAvailable = true;
               // Each byte is printed as two hex digits and read back as decimal, which turns
               // packed-digit bytes into their shown value: 0x12 and 0x34 give 1234, and 0x09
               // gives 9. A byte with a hex letter digit makes Convert.ToInt32 throw, which the
               // OnlyOnFaulted continuation logs.
               _year = Convert.ToInt32(String.Format("{0:x2}{1:x2}", iBusMessage.Data[7], iBusMessage.Data[8]));
               _month = Convert.ToInt32(String.Format("{0:x2}", iBusMessage.Data[6]));
               _day = Convert.ToInt32(String.Format("{0:x2}", iBusMessage.Data[4]));
               // The configured offsets are added without wrapping. An hour that lands outside
               // 0..23 or a minute outside 0..59 makes the DateTime constructor throw, and the
               // fault continuation logs it.
               _hour = Convert.ToInt32(String.Format("{0:x2}", iBusMessage.Data[2])) + Config.ClockHourOffset;
               _min = Convert.ToInt32(String.Format("{0:x2}", iBusMessage.Data[3])) + Config.ClockMinOffset;
            } else {
               switch(iBusMessage.Data[1]) {
                  case 0x01:
                     Logger.Log(new LogMessage("DateInfo is OBC", eLogLvl.MIDDLE, senderInfo));
                     // The OBC payload is ASCII text: hour digits at offsets 3..4 and minutes at
                     // 6..7 of Data. Non-digit characters make the conversion throw inside the
                     // task.
                     _hour = Convert.ToInt32(Encoding.ASCII.GetString(iBusMessage.Data.ToArray(), 3, 2));
                     _min = Convert.ToInt32(Encoding.ASCII.GetString(iBusMessage.Data.ToArray(), 6, 2)); 
                     break;
                  case 0x02: {
                     // The date from OBC text is taken only while the year still holds its
                     // start-up value, so any navi or earlier OBC date keeps precedence. This
                     // branch returns without setting the clock, and the date is applied with the
                     // next time message.
                     if(_year == 1989) {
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

            Logger.Log(new LogMessage(String.Format("Try to Set Date to {0}.{1}.{2} {3}.{4}Uhr", _day, _month , _year , _hour , _min), eLogLvl.HIGH, senderInfo));
            if(_hardwareController.SetDateAndTime(new DateTime(_year, _month, _day, _hour, _min, 0))) {
               Logger.Log(new LogMessage("DONE - Set Date", eLogLvl.MIDDLE, senderInfo));
            } else {
               Logger.Log(new LogMessage(String.Format("Error Set Date. --> Try next Time"), eLogLvl.ERROR, senderInfo));
            }
         });

         tTask.Start();
         // Only faulted tasks are logged. A failed SetDateAndTime that returns false is logged
         // inside the task itself.
         tTask.ContinueWith(t => { Logger.Log(new LogMessage(String.Format("Error executing date time Task: {0}", t.Exception), eLogLvl.ERROR, senderInfo)); }, TaskContinuationOptions.OnlyOnFaulted);

      }



      private void AddJobToJobQueue(iJob tJob) {
         // Jobs can come from the workers, the timer tasks and the actions at the same time. The
         // lock serializes handing them to the hardware controller or raising the control event.
         // Other job types are ignored.
         lock (_sync) {
            string method = String.Format("{0}.{1}", CLASS_NAME, "AddJobToJobQueue");

            Logger.Log(new LogMessage(tJob.WorkingInfo, eLogLvl.MAXIMUM, method));

            if(tJob is JobSendMessage) {
               _hardwareController.AddJob(tJob as JobSendMessage);
            } else if(tJob is JobExecuteControl) {
               FireOnNewControl(new ControlEventArgs((tJob as JobExecuteControl).SurfaceControl));
            }
         }
      }

      


      #region BackgroundWorker
      public void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
         string method = CLASS_NAME + ".Worker_RunWorkerCompleted";
         
         if (true == e.Cancelled) {
            Logger.Log(new LogMessage("canceled Worker", eLogLvl.LOW, method));
         } else {
            if (null != e.Error) {
               Logger.Log(new LogMessage(sender + " ErrorMessage: " + e.Error.Message + " CallStack: " + e.Error.StackTrace + " Source: " + e.Error.Source + " Methode: " + e.Error.TargetSite + e.Error, eLogLvl.ERROR, method));
            } else {
               if (null != e.Result) {
                  Logger.Log(new LogMessage(e.Result.ToString(), eLogLvl.MIDDLE, method));
               }
            }
         }
      }
      #endregion

      private void Config_OnPiStatusChanged(object tsender, PiStatusEventArgs targs) {
         switch(targs.StatusChanged) {
            case eStatusChanged.TAPE_PLAY:
               FireOnNewControl(targs.Value ? new ControlEventArgs(eControls.MP3TapePlay) : new ControlEventArgs(eControls.TapePause));
               break;

            case eStatusChanged.LED_ACTIVE:
               // Hardware activation and the green LED follow the same flag: the LED stays on
               // while active and blinks while inactive.
               _hardwareController.Activate(targs.Value);
               AddJobToJobQueue(new JobSendMessage(Converter.BMLedToIbusMessage(targs.Value ? eLedState.STATE_UP : eLedState.STATE_DOWN, eLedState.STATE_STANDBY, eLedState.STATE_STANDBY), "Set active LED green: '" + (targs.Value ? "on'" : "blink'")));

               break;
         }
      }


      private void LedStartUp() {
         string senderInfo = CLASS_NAME + ".LedStartUp";
         if(Config.ShowPiStateByBoardMonitorLed) {
            Task tTask = new Task(() => {
               // The red and yellow LEDs blink at start-up. Without the emulator, after 5 seconds
               // the green LED shows player activity. With the emulator,
               // OnCdChangerOnlineStateChanged sets the LEDs instead.
               AddJobToJobQueue(new JobSendMessage(Converter.BMLedToIbusMessage(eLedState.STATE_STANDBY, eLedState.STATE_DOWN, eLedState.STATE_DOWN ), "Set Startup LEDs blink red and yellow"));
               if(!Config.CdChangerEmulatorActive) {
                  Thread.Sleep(5000);
                  eLedState tPiState = Config.PiIsActive ? eLedState.STATE_UP : eLedState.STATE_DOWN;
                  AddJobToJobQueue(new JobSendMessage(Converter.BMLedToIbusMessage(tPiState, eLedState.STATE_STANDBY, eLedState.STATE_STANDBY) , "Set running LED green: '" + (Config.PiIsActive ? "on'" : "blink'")));
               }
            }
            );
            tTask.Start();
            tTask.ContinueWith(t => { Logger.Log(new LogMessage(String.Format("Error executing led status task: {0}", t.Exception), eLogLvl.ERROR, senderInfo)); }, TaskContinuationOptions.OnlyOnFaulted);
         }
      }

      private void OnCdChangerOnlineStateChanged() {
         // The welcome text is sent when the emulator comes online while the ignition is not in
         // state 0. The LEDs turn red while the changer is offline.
         if(Config.IgnitionState != eIgnition.STATE_0) {
            _messageFactory.SendStringToIke(Config.WelcomeMessage);
         }
         if(Config.ShowPiStateByBoardMonitorLed) {
            eLedState green = Config.PiIsActive ? eLedState.STATE_UP : eLedState.STATE_DOWN;
            eLedState red = CdChangerOnline ? eLedState.STATE_STANDBY : eLedState.STATE_DOWN;
           
            AddJobToJobQueue(new JobSendMessage(Converter.BMLedToIbusMessage(green ,red ,red ), "Set CdChanger LED green: '" + green + "' others: '" + red + "'"));
         }
      }



      #region EVENTS
      private void _hardwareController_OnNewIBusMessage(object sender, IBusMessageEventArgs targs) {
         // The same message goes into both queues so that control handling and custom actions
         // advance independently. Each worker is started only when idle, and a running worker
         // picks up new entries through its while loop.
         _iBusMessageFromCarForControlQueue.Enqueue(targs.IBusMessage);
         if (false == _workerRecievedMessage.IsBusy) {
            _workerRecievedMessage.RunWorkerAsync();
         }
         _iBusMessageFromCarForCustomActionsQueue.Enqueue(targs.IBusMessage);
         if (false == _workerCustomAction.IsBusy) {
            _workerCustomAction.RunWorkerAsync();
         }
      }

      public event ControlEventHandler OnSurfaceControl;
      private void FireOnNewControl(ControlEventArgs tArgs) {
         if (OnSurfaceControl != null) {
            OnSurfaceControl(this, tArgs);
         }
         // SPECIAL controls also push their UserInfo text to the IKE display. The null check
         // covers controls that are fired before Start creates the factory.
         if (tArgs.Control == eControls.SPECIAL && _messageFactory != null) {
            _messageFactory.SendStringToIke(tArgs.UserInfo.Info);
         }
         
      }
      #endregion



      public void TitleChanged(MediaInfo tMediaInfo) {
         String senderInfo = CLASS_NAME + ".TitleChanged";
         Logger.Log(new LogMessage("got new Title available: " + String.Format("Artist: \"{0}\" Album: \"{1}\" Title: \"{2}\"", tMediaInfo.Artist, tMediaInfo.Album , tMediaInfo.Title), eLogLvl.MIDDLE, senderInfo));
      }

   }
}
