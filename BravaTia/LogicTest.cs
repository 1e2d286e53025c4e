/*
 * Feeds made-up IBus messages into the program through the injected SetRecievedMessage delegate,
 * with null as the sender, as if they had been received. Each test method hooks a
 * System.Timers.Timer and starts it. Its Elapsed handler stops the timer and injects the messages,
 * so the PDC, mirror and TestFunction tests fire once, while the OBC handler restarts its timer
 * and keeps sending every five seconds. DateTimeTest uses a task with sleeps instead. Handlers run
 * on thread-pool threads, and logging goes through the injected WriteLogFile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using DradeRix;
using DradeRix.Events;
using DradeRix.Message;
using DradeRix.Job;
using DradeRix.Enum;
using System.Reflection;
using System.Timers;

namespace BravaTia
{
    internal class LogicTest : ConfigBase
    {
        #region Fields
        private readonly Action<LogMessage> WriteLogFile;
        private readonly Action<JobSendMessage> SendMessage;
        private readonly Action<object, IBusMessageEventArgs> SetRecievedMessage;
        /// <summary>
        /// Fires one second after TestFunction starts it; mTestTimer_Elapsed stops it, so it fires
        /// only once per start.
        /// </summary>
        private readonly Timer _testTimer = new Timer(1000);
        private int _zaehler;
        private readonly Timer mObcNewObcValueTimer = new Timer(5000);
        /// <summary>
        /// These counters each rise by one on every OBC tick, but only mCons1 and mCons2 are put
        /// into a message.
        /// </summary>
        private int mTemp = 23;
        private int mCons1 = 14;
        private int mCons2 = 17;
        private int mArrival = 1445;
        private int mAvgSpeed = 100;
        private readonly Timer mPdcTestTimer = new Timer(3000);
        private readonly Timer mMirrorTimer = new Timer(3000);
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the LogicTest class.
        /// </summary>
        public LogicTest(Action<LogMessage> tWriteLogFile, Action<JobSendMessage> tSendMessage,
            Action<object, IBusMessageEventArgs> tSetRecievedMessage)
        {
            WriteLogFile = tWriteLogFile;
            SendMessage = tSendMessage;
            SetRecievedMessage = tSetRecievedMessage;
        }
        #endregion

        #region Functions
        private void DateTimeTest()
        {
            // Runs on a thread-pool thread, so the six five-second sleeps, thirty seconds in all,
            // block that thread and not the caller.
            Task task = new Task(() =>
                    {
                        System.Threading.Thread.Sleep(5000);
                        // All eight messages pass 128 and 231 as their first two arguments and
                        // alternate between two payload lengths, ten and thirteen bytes.
                        SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 231, new List<byte> { 0x24, 0x01, 0x00, 0x31, 0x38, 0x3A, 0x34, 0x31, 0x20, 0x20 }, "")));
                        System.Threading.Thread.Sleep(5000);
                        SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 231, new List<byte> { 0x24, 0x02, 0x00, 0x32, 0x33, 0x2E, 0x31, 0x31, 0x2E, 0x32, 0x30, 0x31, 0x35 }, "")));
                        // Sent right after the previous message, with no pause between them.
                        SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 231, new List<byte> { 0x24, 0x01, 0x00, 0x31, 0x38, 0x3A, 0x34, 0x33, 0x20, 0x20 }, "")));
                        System.Threading.Thread.Sleep(5000);
                        SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 231, new List<byte> { 0x24, 0x02, 0x00, 0x32, 0x34, 0x2E, 0x31, 0x31, 0x2E, 0x32, 0x30, 0x31, 0x35 }, "")));
                        SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 231, new List<byte> { 0x24, 0x01, 0x00, 0x31, 0x38, 0x3A, 0x34, 0x31, 0x20, 0x20 }, "")));
                        System.Threading.Thread.Sleep(5000);
                        SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 231, new List<byte> { 0x24, 0x02, 0x00, 0x32, 0x33, 0x2E, 0x31, 0x31, 0x2E, 0x32, 0x30, 0x31, 0x35 }, "")));
                        System.Threading.Thread.Sleep(5000);
                        SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 231, new List<byte> { 0x24, 0x01, 0x00, 0x31, 0x38, 0x3A, 0x34, 0x33, 0x20, 0x20 }, "")));
                        System.Threading.Thread.Sleep(5000);
                        SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 231, new List<byte> { 0x24, 0x02, 0x00, 0x32, 0x34, 0x2E, 0x31, 0x31, 0x2E, 0x32, 0x30, 0x31, 0x35 }, "")));
                    }
                    );
            task.Start();
        }

        private void TestFunction()
        {
            WriteLogFile(new LogMessage("Zaehler: " + _zaehler, eLogLvl.eDEBUG, "TestFunc"));
            _testTimer.Elapsed += mTestTimer_Elapsed;
            _testTimer.Start();
        }

        void mTestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first makes this a one-shot: one message, one second after TestFunction
            // started the timer.
            _testTimer.Stop();
            SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(208, 0xbf, new List<byte> { 0x5b, 0x3F }, "")));
        }

        private void OBCTest()
        {
            // tPath joins the runtime type name and the current method name, so the log entry ends
            // in .OBCTest.
            var tPath = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;
            WriteLogFile(new LogMessage("Start OBC Test", eLogLvl.eDEBUG, tPath));
            mObcNewObcValueTimer.Elapsed += mObcNewObcValueTimer_Elapsed;
            mObcNewObcValueTimer.Start();
        }

        void mObcNewObcValueTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var tPath = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;
            // Stop followed by Start restarts the five-second interval, counted from now.
            mObcNewObcValueTimer.Stop();
            mObcNewObcValueTimer.Start();
            WriteLogFile(new LogMessage("Time for new Values", eLogLvl.eDEBUG, tPath));
            mTemp++;
            mCons1++;
            mCons2++;
            mArrival++;
            mAvgSpeed++;
            // Only the consumption counters are sent, cast to byte. mCons1 starts at 14 and is 15
            // in the first message; after 242 ticks it reaches 256, which the default unchecked
            // cast turns into 0.
            SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(128, 0xbf, new List<byte> { 0x18, (byte)mCons1, (byte)mCons2 }, "")));
        }

        /// <summary>
        /// Builds 0x24, then the telegram's code from GetByteFromTelegram, then the ASCII digits of
        /// tValue, then ten 0x00 bytes. For example, eObcOutsideTemp with 23 gives 0x24, 0x03,
        /// 0x32, 0x33 and ten zeros, fourteen bytes in all.
        /// </summary>
        private List<byte> GetObcValue(eTelegram tObcTelegram, int tValue)
        {
            List<byte> tTelegram = new List<byte>();
            tTelegram.Add(0x24);
            tTelegram.Add(GetByteFromTelegram(tObcTelegram));
            byte[] tConstPart = Encoding.ASCII.GetBytes(tValue.ToString());
            tTelegram.AddRange(tConstPart);
            for (int i = 0; i < 10; i++)
                tTelegram.Add(0x00);
            return tTelegram;
        }

        private byte GetByteFromTelegram(eTelegram tTelegram)
        {
            // The codes do not follow enum order; for example, eObcAvgSpeed is 0x0A while
            // eObcRange is 0x06. Any telegram not listed maps to 0x00.
            switch (tTelegram)
            {
                case eTelegram.eObcOutsideTemp: return 0x03;
                case eTelegram.eObcCons1: return 0x04;
                case eTelegram.eObcCons2: return 0x05;
                case eTelegram.eObcRange: return 0x06;
                case eTelegram.eObcAvgSpeed: return 0x0A;
                case eTelegram.eObcDistance: return 0x07;
                case eTelegram.eObcArrival: return 0x08;
                case eTelegram.eObcLimit: return 0x09;
                case eTelegram.eObcStopWatch: return 0x0E;
                case eTelegram.eObcTimer1: return 0x0F;
                case eTelegram.eObcTimer2: return 0x10;
                case eTelegram.eObcClock: return 0x01;
                case eTelegram.eObcDate: return 0x02;
                default: return 0x00;


            }
        }

        private void PdcTest()
        {
            var tPath = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;
            WriteLogFile(new LogMessage("Start Pdc Test", eLogLvl.eDEBUG, tPath));
            mPdcTestTimer.Elapsed += mPdcTestTimer_Elapsed;
            mPdcTestTimer.Start();
        }

        void mPdcTestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var tPath = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;
            // One-shot: the timer is stopped before the two messages, both with 96 as their first
            // argument, are injected in order.
            mPdcTestTimer.Stop();
            WriteLogFile(new LogMessage("Time for new Values", eLogLvl.eDEBUG, tPath));
            SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(96, 0xd0, new List<byte> { 0x5a }, "")));
            SetRecievedMessage(null, new IBusMessageEventArgs(new IBusMessage(96, 0x3f, new List<byte> { 0xa0, 0x24, 0x25, 0x26, 0x27, 0x28, 0x29, 0x30, 0x24, 0x25, 0x26, 0x27, 0x28, 0x29, 0x30 }, "")));
        }

        private void MirrorTest()
        {
            var tPath = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;
            WriteLogFile(new LogMessage("Start Mirror Test", eLogLvl.eDEBUG, tPath));
            mMirrorTimer.Elapsed += mMirrorTimer_Elapsed;
            mMirrorTimer.Start();
        }

        void mMirrorTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var tPath = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;
            mMirrorTimer.Stop();
            WriteLogFile(new LogMessage("Time for new Values", eLogLvl.eDEBUG, tPath));
            // Unlike the other tests, this message comes from IBusMessageHelper.GetTelegram
            // instead of literal bytes.
            SetRecievedMessage(null, new IBusMessageEventArgs(IBusMessageHelper.GetTelegram(eTelegram.eRemoteLockPressed)));
        }
        #endregion


    }
}
