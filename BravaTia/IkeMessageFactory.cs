/*
 * Turns text into IBus messages from RAD to IKE for the instrument cluster display.
 * SendStringToIke and SendStringJSON put strings on a shared queue, which is locked when strings
 * are added and taken. A single BackgroundWorker drains the queue, sending each string as one or
 * more display frames through AddJobToQueue. Text longer than the display width scrolls one
 * character per frame. When the configured car model is BMWe46 the factory is disabled and every
 * string is dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using DradeRix;
using DradeRix.Action;
using DradeRix.CarModel;
using DradeRix.Enum;
using DradeRix.Job;

namespace BravaTia
{
	public class IkeMessageFactory : ActionBase
	{
		#region fields

		/// <summary>
		/// Milliseconds between scroll frames; the last frame of a string is held five times as
		/// long, so the default 500 gives 2500 ms.
		/// </summary>
		private int _scrollTime;
		private bool _enabled;
		private Queue<string> _stringToSendQueue = new Queue<string>();
		private BackgroundWorker _worker;
		private readonly string CLASS_NAME;

		#endregion

		#region construction

		public IkeMessageFactory(Action<iJob> addJobToQueue, int scrollTime = 500) : base(addJobToQueue, typeof(IkeMessageFactory).ToString())
		{
			CLASS_NAME = typeof(IkeMessageFactory).ToString();
			string loggingIdentifierString = CLASS_NAME + ".ctor";

			if (scrollTime <= 0)
			{
				throw new ArgumentOutOfRangeException("scrollTime");
			}
			_scrollTime = scrollTime;
			Logger.Log(new LogMessage("ScrollTime: " + _scrollTime, eLogLvl.eINFO0, loggingIdentifierString));

			// The car model comes from the Config singleton, so it is fixed for the life of this
			// instance.
			_enabled = !(Config.CarModel is BMWe46);

			_worker = new BackgroundWorker();
			_worker.DoWork += _worker_DoWork;
			_worker.WorkerReportsProgress = true;
			_worker.ProgressChanged += Worker_ProgressChanged;
			_worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
			// If a string is queued after the DoWork loop has seen an empty queue but before the
			// worker reports not busy, this handler starts a new run for it.
			_worker.RunWorkerCompleted += RestartWorkerIfQueued;

			Logger.Log(new LogMessage(string.Format("CarModel is {0} --> {1} MessageFactory", Config.CarModel, (Config.CarModel is BMWe46) ? "disable" : "enable"), eLogLvl.eINFO0, loggingIdentifierString));
			Logger.Log(new LogMessage("Instance", eLogLvl.eINFO0, loggingIdentifierString));
		}

		#endregion

		#region worker

		private void _worker_DoWork(object sender, DoWorkEventArgs doWorkEventArgs)
		{
			if (sender == null)
			{
				throw new ArgumentNullException("sender");
			}

			if (!_enabled)
			{
				return;
			}

			const string METHODE_NAME = "._worker_DoWork";
			string loggingIdentifierString = CLASS_NAME + METHODE_NAME;

			// Frame width in characters; every frame carries at most this many.
			int maxLength = 19;
			(sender as BackgroundWorker).ReportProgress(0, new LogMessage("start", eLogLvl.eDEBUG, loggingIdentifierString));
			while (_stringToSendQueue.Count > 0)
			{
				string value;
				lock (_stringToSendQueue)
					value = _stringToSendQueue.Dequeue();
				List<byte> byteArray = new List<byte>();
				// Each pass sends the first 19 characters and then drops one from the front, so
				// the text scrolls left. A 21-character string gives frames at offsets 0 and 1
				// inside this loop, then the final 19 characters below.
				while (value.Count() > maxLength)
				{
					byteArray = new List<byte>() { 0x23, 0x62, 0x30, 0x07 };
					byteArray.AddRange(Encoding.ASCII.GetBytes(value.Remove(maxLength)));
					(sender as BackgroundWorker).ReportProgress(0, new LogMessage("send: '" + value.Remove(maxLength) + "'", eLogLvl.eDEBUG, loggingIdentifierString));
					AddJobToQueue(new JobSendMessage(new IBusMessage(eIbusController.RAD, eIbusController.IKE, byteArray, "send: " + value.Remove(maxLength)), "", "", ePrio.eHigh));
					value = value.Remove(0, 1);
					Thread.Sleep(_scrollTime);
				}
				(sender as BackgroundWorker).ReportProgress(0, new LogMessage("send: '" + value + "'", eLogLvl.eDEBUG, loggingIdentifierString));
				// What is left is at most 19 characters and is sent without scrolling.
				byteArray = new List<byte>() { 0x23, 0x62, 0x30, 0x07 };
				byteArray.AddRange(Encoding.ASCII.GetBytes(value));
				AddJobToQueue(new JobSendMessage(new IBusMessage(eIbusController.RAD, eIbusController.IKE, byteArray, "send: " + value), "", "", ePrio.eHigh));
				Thread.Sleep(_scrollTime * 5);
			}
			doWorkEventArgs.Result = "done --> Ready to start over";
		}

		#endregion

		public void SendStringToIke(string value)
		{
			const string METHODE_NAME = ".SendStringToIke";
			string loggingIdentifierString = CLASS_NAME + METHODE_NAME;

			if (!_enabled)
			{
				return;
			}

			// Only the empty string and a single space are rejected; other whitespace is sent.
			if (value == string.Empty || value == " ")
			{
				Logger.Log(new LogMessage(string.Format("have to send string: '{0}' --> Nothing to Send --> break", value), eLogLvl.eWARNING, loggingIdentifierString));
				return;
			}
			// A trailing space is added, so "Hello" is queued as "Hello ".
			value += " ";
			Logger.Log(new LogMessage(string.Format("have to send string: '{0}'", value), eLogLvl.eDEBUG, loggingIdentifierString));
			// Only one worker run at a time; a string queued while it runs is picked up by the
			// running while loop, or by RestartWorkerIfQueued once the loop has ended.
			lock (_stringToSendQueue)
			{
				_stringToSendQueue.Enqueue(value);
				// RunWorkerAsync throws if the worker is already busy, so it is started only when
				// idle.
				if (!_worker.IsBusy)
				{
					_worker.RunWorkerAsync();
				}
			}
		}

		private void RestartWorkerIfQueued(object sender, RunWorkerCompletedEventArgs e)
		{
			lock (_stringToSendQueue)
			{
				if (_stringToSendQueue.Count > 0 && !_worker.IsBusy)
				{
					_worker.RunWorkerAsync();
				}
			}
		}

		public string SendStringJSON(string methodeName, string paramz)
		{
			const string METHODE_NAME = ".SendStringJSON";
			string loggingIdentifierString = CLASS_NAME + METHODE_NAME;
			Logger.Log(new LogMessage(string.Format("got Methode: '{0}' param: '{1}'", methodeName, paramz), eLogLvl.eDEBUG, loggingIdentifierString));
			// Only "DisplayText" has an effect; any other method name is just logged, and an empty
			// string is always returned.
			if (methodeName == "DisplayText")
			{
				SendStringToIke(paramz);
			}
			return string.Empty;
		}
	}
}
