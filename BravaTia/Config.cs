using System;
using System.Reflection;
using DradeRix;
using DradeRix.CarModel;
using DradeRix.Enum;
using DradeRix.Interface;
using DortaTix;
using CommonStrings = DradeRix.CommonStrings;

namespace BravaTia
{
	/// <summary>
	/// Configuration. Singleton, read on first call
	/// </summary>
	internal class Config : ConfigBase
	{
		#region fields

		private readonly string CLASS_NAME;

		#region fields from configfile

		private iCarModel _carModel;
		/// <summary>
		/// Controlls, if informations of the Pi should be proceeded by this program.
		/// </summary>
		private bool _piIsPlay;
		/// <summary>
		/// velocity from abs
		/// </summary>
		private int _velocity;
		/// <summary>
		/// speed from invers car controller
		/// </summary>
		private int _speed;
		private bool _carIsUnlocked;
		private eIgnition _ignitionState;
		private eLogLvl _logLvl = eLogLvl.eINFO0;
		/// <summary>
		/// Controlles, if the Pi should be marked as active
		/// </summary>
		private bool _piIsActive;
		/// <summary>
		/// Controlles, if the Pi should be activatet if the tape module is played
		/// </summary>
		private bool _activatePiInTapeMode;
		/// <summary>
		/// Controlles, if the Pi should be activatet if the aux module is played
		/// </summary>
		private bool _activatePiInAuxMode;
		/// <summary>
		/// Controlles, if the cd changer emulator should be used
		/// </summary>
		private bool _cdChangerEmulatorActive;
		/// <summary>
		/// Controlles, if the programm should set the new digital input to the pi if the source is changed on the dsp device
		/// </summary>
		private bool _setDspDigitalInputByPiAsSource;
		/// <summary>
		/// Controlles, if the pi state (charge, drive) should be shown by the board monitor leds
		/// </summary>
		private bool _showPiStateByBoardMonitorLed;
		/// <summary>
		/// Offset to minutes how they shoul be added to the clock event
		/// </summary>
		private int _clockMinOffset;
		/// <summary>
		/// Offset to hours how they shoul be added to the clock event
		/// </summary>
		private int _clockHourOffset;

		private string _piUser = "osmc";
		private string _piPassword = "password";
		private string _SSHAddress = "127.0.0.1";
		private string _welcomeMessage = "";

		#endregion

		#region fields incl properties

		/// <summary>
		/// Created eagerly with the type, so the config file is read once, on the first touch of
		/// any static member of Config, before any caller can reach a setter.
		/// </summary>
		private static readonly Config _instance = new Config();
		public static readonly string Version = "V" + Assembly.GetExecutingAssembly().GetName().Version;
		public static Config Instance { get { return _instance; } }
		public static iCarModel CarModel { get { return Instance._carModel; } }
		public static string PiUser { get { return Instance._piUser; } set { Instance._piUser = value; } }
		public static string PiPassword { get { return Instance._piPassword; } set { Instance._piPassword = value; } }
		public static string SSHAddress { get { return Instance._SSHAddress; } set { Instance._SSHAddress = value; } }
		/// <summary>
		/// defines, if this is a test on work PC
		/// </summary>
		public bool Test { get; set; }
		/// <summary>
		/// Controlls, if informations (Media Player) should be proceeded by this program. Raises an event on value change
		/// </summary>
		public static bool PiIsPlay { get { return Instance._piIsPlay; } set { SetPiPlay(value, false); } }
		/// <summary>
		/// Each of these setters returns early on an equal value, so PropertyChanged fires only on
		/// a real change.
		/// </summary>
		public static int Velocity { get { return Instance._velocity; } set { if (Instance._velocity == value) { return; } Instance._velocity = value; Instance.RaiseOnPropertyChanged("Velocity"); } }
		public static int Speed { get { return Instance._speed; } set { if (Instance._speed == value) { return; } Instance._speed = value; Instance.RaiseOnPropertyChanged("Speed"); } }
		public static bool CarIsUnlocked { get { return Instance._carIsUnlocked; } set { if (Instance._carIsUnlocked == value) { return; } Instance._carIsUnlocked = value; Instance.RaiseOnPropertyChanged("CarIsUnlocked"); } }
		public static eIgnition IgnitionState { get { return Instance._ignitionState; } set { if (Instance._ignitionState == value) { return; } Instance._ignitionState = value; Instance.RaiseOnPropertyChanged("IgnitionState"); } }
		/// <summary>
		/// Controlls, if the Pi is running
		/// </summary>
		public static bool PiIsActive { get { return Instance._piIsActive; } set { SetPiActive(value); } }
		public static bool ActivatePiInTapeMode { get { return Instance._activatePiInTapeMode; } }
		public static bool ActivatePiInAuxMode { get { return Instance._activatePiInAuxMode; } }
		public static bool CdChangerEmulatorActive { get { return Instance._cdChangerEmulatorActive; } }
		public static bool SetDspDigitalInputByPiAsSource { get { return Instance._setDspDigitalInputByPiAsSource; } }
		public static eLogLvl LogLvl { get { return Instance._logLvl; } }
		public static bool ShowPiStateByBoardMonitorLed { get { return Instance._showPiStateByBoardMonitorLed; } }
		/// <summary>
		/// sets the value and raises an event
		/// </summary>
		/// <param name="value">the value to set</param>
		/// <param name="force">raise the event even if the value is unchanged</param>
		public static void SetPiPlay(bool value = true, bool force = false)
		{
			const string METHODE_NAME = ".SetPiPlay";
			string loggingIdentifierString = Instance.CLASS_NAME + METHODE_NAME;

			// With force set, the status event and the property change are raised even when the
			// value is unchanged, so a subscriber that joined late can still get the current
			// state.
			if (Instance._piIsPlay == value && !force)
			{
				Logger.Log(new LogMessage(string.Format("PiPlay already has value: '{0}' --> nothing to do", value), eLogLvl.eDEBUG, loggingIdentifierString));
				return;
			}
			Instance._piIsPlay = value;
			//also raise event, if instance was initialized just now and no event was raised yet or it is forced
			Instance.FireOnStatusChanged(new PiStatusEventArgs(eStatusChanged.ePlayStatusChanged, value));

			Instance.RaiseOnPropertyChanged("PiIsPlay");
		}
		/// <summary>
		/// sets the value and raises an event
		/// </summary>
		/// <param name="tValue">the value to set</param>
		public static void SetPiActive(bool tValue = true)
		{
			const string METHODE_NAME = ".SetPiActive";
			string loggingIdentifierString = Instance.CLASS_NAME + METHODE_NAME;

			// Unlike SetPiPlay there is no force option here, so setting the same value never
			// raises an event.
			if (Instance._piIsActive == tValue)
			{
				Logger.Log(new LogMessage(string.Format("PiActive already has value: '{0}' --> nothing to do", tValue), eLogLvl.eDEBUG, loggingIdentifierString));
				return;
			}

			Instance._piIsActive = tValue;
			//also raise event, if instance was initialized just now and no event was raised yet
			Instance.FireOnStatusChanged(new PiStatusEventArgs(eStatusChanged.eActiveStatusChanged, tValue));

			Instance.RaiseOnPropertyChanged("PiIsActive");
		}

		/// <summary>
		/// Offset to minutes how they shoul be added to the clock event
		/// </summary>
		public static int ClockMinOffset { get { return Instance._clockMinOffset; } }
		/// <summary>
		/// Offset to hours how they shoul be added to the clock event
		/// </summary>
		public static int ClockHourOffset { get { return Instance._clockHourOffset; } }
		public static string WelcomeMessage { get { return Instance._welcomeMessage; } }
		#endregion

		#endregion

		#region construction

		private Config()
		{
			CLASS_NAME = typeof(Config).ToString();
			_piIsPlay = false;
			// ReadConfig returns early if the file cannot be loaded, with the default car model
			// BMWe39 and every option at its field default.
			ReadConfig();

			//setting car is unlocked true by default
			_carIsUnlocked = true;
		}

		/// <summary>
		/// Reads the config file and sets all fields. for simpleness all configxml are readin in this class
		/// </summary>
		private void ReadConfig()
		{
			// Logging identifier built from the runtime type name plus "ReadConfig".
			string config = GetType() + "." + MethodBase.GetCurrentMethod().Name;
			Logger.Log(new LogMessage("Start loading Config", eLogLvl.eINFO0, config));

			System.Xml.XmlDocument genericConfigDoc = new System.Xml.XmlDocument();
			try
			{
				genericConfigDoc.Load(CommonStrings.Texts.ConfigFilePath);
			}
			catch (Exception)
			{
				Logger.Log(new LogMessage("cant find config file @ " + CommonStrings.Texts.ConfigFilePath, eLogLvl.eERROR, config));
				_carModel = new BMWe39();
				return;
			}
			// Only the first "garravan.interface.logic" element is read; further ones are ignored.
			var node = genericConfigDoc.GetElementsByTagName("garravan.interface.logic").Item(0);
			System.Xml.XmlNode temp = null;
			// The hour and minute offsets are read only when a Clock child exists; otherwise both
			// stay 0.
			HandleConfig(XMLHelper.FirstChild(node, "Clock", ref temp), "Clock", temp);
			if (temp != null)
			{
				HandleConfig(XMLHelper.Read(temp, "HourOffset", ref _clockHourOffset), "HourOffset", _clockHourOffset);
				HandleConfig(XMLHelper.Read(temp, "MinuteOffset", ref _clockMinOffset), "MinuteOffset", _clockMinOffset);
				// Reset so the same variable can be reused for a later lookup without holding the
				// Clock node.
				temp = null;
			}
			HandleConfig(XMLHelper.FirstChild(node, "CdChangerEmulatorActive", ref _cdChangerEmulatorActive), "CdChangerEmulatorActive", _cdChangerEmulatorActive);
			HandleConfig(XMLHelper.FirstChild(node, "ActivatePiInTapeMode", ref _activatePiInTapeMode), "ActivatePiInTapeMode", _activatePiInTapeMode);
			HandleConfig(XMLHelper.FirstChild(node, "ActivatePiInAuxMode", ref _activatePiInAuxMode), "ActivatePiInAuxMode", _activatePiInAuxMode);
			HandleConfig(XMLHelper.FirstChild(node, "SetDspDigitalInputByPiAsSource", ref _setDspDigitalInputByPiAsSource), "SetDspDigitalInputByPiAsSource", _setDspDigitalInputByPiAsSource);
			HandleConfig(XMLHelper.FirstChild(node, "ShowPiStateByBoardMonitorLed", ref _showPiStateByBoardMonitorLed), "ShowPiStateByBoardMonitorLed", _showPiStateByBoardMonitorLed);
			HandleConfig(XMLHelper.FirstChild(node, "LogLvl", ref _logLvl), "LogLvl", _logLvl);
			// WelcomeMessage is read with XMLHelper.Read rather than FirstChild, like the clock
			// offsets, so it keeps "" when absent.
			HandleConfig(XMLHelper.Read(node, "WelcomeMessage", ref _welcomeMessage), "WelcomeMessage", _welcomeMessage);

			eCarModel carModel;
			string readCarModel = string.Empty;
			HandleConfig(XMLHelper.FirstChild(node, "CarModel", ref readCarModel), "CarModel", readCarModel);
			// Parsing ignores case, so "E39" and "e39" give the same model.
			if (Enum.TryParse(readCarModel, true, out carModel))
			{
				// Several configured models share one implementation here: e39, e38 and
				// e53 all get BMWe39.
				switch (carModel)
				{
					case eCarModel.e39:
					case eCarModel.e38:
					case eCarModel.e53:
						_carModel = new BMWe39();
						break;
					case eCarModel.e83:
						_carModel = new BMWe83();
						break;
					case eCarModel.e46:
						_carModel = new BMWe46();
						break;
					default:
						_carModel = new BMWe39();
						break;
				}
				// A value that parses but matches no case, such as a number, gets BMWe39 like an
				// unparsable one.
				Logger.Log(new LogMessage("Created Instance of " + _carModel, eLogLvl.eDEBUG, config));
			}
			else
			{
				// A missing or unparsable CarModel falls back to BMWe39 and is logged as Fatal,
				// yet loading goes on.
				_carModel = new BMWe39();
				Logger.Log(new LogMessage("Cant convert CarModel --> Created Default Instance: " + _carModel, eLogLvl.eERROR, config));
			}
		}

		#endregion

		#region Implementation of iPiStatusReceivers

		/// <summary>
		/// Event raised if one of the player states changes
		/// </summary>
		public event PiStatusEventHandler OnPiStatusChanged;

		/// <summary>
		/// raises the OnPlayerChanged event
		/// </summary>
		/// <param name="tArgs">the arg of the event</param>
		private void FireOnStatusChanged(PiStatusEventArgs tArgs)
		{
			// Reading the delegate inside the if lets a handler removed on another thread between
			// the check and the call cause a NullReferenceException.
			if (OnPiStatusChanged != null)
			{
				OnPiStatusChanged(this, tArgs);
			}
		}

		#endregion
	}
}
