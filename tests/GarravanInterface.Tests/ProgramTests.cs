using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using BravaTia;
using DradeRix.CarModel;
using DradeRix.Job;
using Xunit;

namespace GarravanInterface.Tests
{
    /// <summary>
    /// One test a job: frames go onto the gateway stand-in's bus, and the frames the program puts
    /// back and the commands the Pi stand-in gets are checked.
    /// </summary>
    [Collection("Program")]
    public class ProgramTests
    {
        /// <summary>
        /// Aux puts the program into the state where the Pi is active, as the knob and OBC tests
        /// that send it first show; Radio leaves that state.
        /// </summary>
        private const string Aux = "68 3B 23 62 10 41 55 58 20 20 20 20 20 20 20 20 20 20";
        private const string Radio = "68 3B A5 62 01 04 20 54 20 20";
        private const string Lock = "00 BF 72 16";
        private const string Unlock = "00 BF 72 26";
        private readonly ProgramFixture _car;

        public ProgramTests(ProgramFixture tCar)
        {
            _car = tCar;
        }

        private static string Line(iJob tJob)
        {
            var tMessage = ((JobSendMessage)tJob).IBusMessage;
            return string.Join(" ", new[] { tMessage.Src, tMessage.Dst }.Concat(tMessage.Data).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// For example, Hex("Hi") gives "48 69".
        /// </summary>
        private static string Hex(string tText)
        {
            return string.Join(" ", Encoding.ASCII.GetBytes(tText).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Holds once each part appears in at least one command, not necessarily the same one;
        /// Has("a","b") is true for ["xa","yb"].
        /// </summary>
        private static Func<List<string>, bool> Has(params string[] tParts)
        {
            return l => tParts.All(p => l.Any(c => c.Contains(p)));
        }

        [Fact]
        public void Start_AsksTheIkeForTheIgnitionState()
        {
            // With mark 0 every frame since start-up counts, so the request sent at start is still
            // found.
            Assert.Contains("5B 80 10", _car.WaitFrames(0, "5B 80 10"));
        }

        [Fact]
        public void KnobTurn_WithThePiActive_SendsThreeDownsToKodi()
        {
            _car.Bus(Aux);
            // The mark is taken after Aux, so commands that Aux itself causes are not counted.
            int tMark = _car.CommandMark;
            _car.Bus("F0 3B 49 03", "F0 3B 48 34");
            // WaitFor gives up after 100 polls of 100 ms, about 10 s, and returns what it has; the
            // asserts then fail on that list.
            List<string> tCommands = _car.WaitCommands(tMark, l => l.Count(c => c.Contains("Action(Down)")) >= 3 && Has("ActivateWindow(Home)")(l));
            Assert.Equal(3, tCommands.Count(c => c == "osmc: xbmc-send --host=127.0.0.1 --port=9777 --action=\"Action(Down)\""));
            Assert.Contains(tCommands, c => c.Contains("--action=\"ActivateWindow(Home)\""));
        }

        [Fact]
        public void KnobLongPress_GivesTheContextMenuAndSwallowsItsRelease()
        {
            _car.Bus(Aux);
            int tMark = _car.CommandMark;
            _car.Bus("F0 3B 48 45", "F0 3B 48 85");
            // Exactly one ContextMenu and one Select are allowed below, so the release sent after
            // the pause must cause no further action.
            Thread.Sleep(1000);
            _car.Bus("F0 3B 48 85");
            List<string> tCommands = _car.WaitCommands(tMark, Has("Action(ContextMenu)", "Action(Select)"));
            Assert.Equal(1, tCommands.Count(c => c.Contains("Action(ContextMenu)")));
            Assert.Equal(1, tCommands.Count(c => c.Contains("Action(Select)")));
        }

        [Fact]
        public void Displays_AndTheChangeButton_SwitchThePiWithGpioAndGreenLed()
        {
            // Radio goes first so that Aux is a change of display.
            _car.Bus(Radio);
            int tFrames = _car.FrameMark, tCommands = _car.CommandMark;
            _car.Bus(Aux);
            Assert.Contains("C8 E7 2B 10", _car.WaitFrames(tFrames, "C8 E7 2B 10", "68 6A 36 A0"));
            Assert.Contains(_car.WaitCommands(tCommands, Has("gpio7")), c => c == "osmc: echo '0' > /sys/class/gpio/gpio7/value");

            // Fresh marks at each step keep a gpio line from an earlier step from satisfying the
            // next wait.
            tFrames = _car.FrameMark; tCommands = _car.CommandMark;
            _car.Bus(Radio);
            Assert.Contains("68 6A 36 A1", _car.WaitFrames(tFrames, "C8 E7 2B 30", "68 6A 36 A1"));
            Assert.Contains(_car.WaitCommands(tCommands, Has("gpio7")), c => c == "osmc: echo '1' > /sys/class/gpio/gpio7/value");

            tFrames = _car.FrameMark; tCommands = _car.CommandMark;
            _car.Bus("F0 3B 48 30");
            Assert.Contains("C8 E7 2B 10", _car.WaitFrames(tFrames, "C8 E7 2B 10"));
            Assert.Contains(_car.WaitCommands(tCommands, Has("gpio7")), c => c.EndsWith("echo '0' > /sys/class/gpio/gpio7/value"));
        }

        [Fact]
        public void CdButtonThenNext_TogglesPlay_ToKodiAndTheChanger()
        {
            _car.Bus(Aux);
            Thread.Sleep(500);
            // PiIsPlay is read straight from the program's static Config, set by the start-up play
            // state the fixture waits for.
            Assert.True(Config.PiIsPlay);
            int tFrames = _car.FrameMark, tCommands = _car.CommandMark;
            _car.Bus("F0 68 48 03", "F0 3B 48 40");
            Assert.Contains(_car.WaitCommands(tCommands, Has("Action(Pause)")), c => c.Contains("Action(Pause)"));
            Assert.Contains(_car.WaitFrames(tFrames, "18 68 39 00 02"), f => f.StartsWith("18 68 39 00 02"));
            Assert.False(Config.PiIsPlay);
        }

        [Fact]
        public void IgnitionFromOffToAcc_SendsTheWelcomeTextToTheIke()
        {
            string tWelcome = "68 80 23 62 30 07 " + Hex("Welcome ");
            // Ignition off goes first so that the next frame is a change from off to Acc.
            _car.Bus("80 BF 11 00");
            int tMark = _car.FrameMark;
            _car.Bus("80 BF 11 01");
            Assert.Contains(tWelcome, _car.WaitFrames(tMark, tWelcome));
            Assert.Equal(DradeRix.Enum.eIgnition.Acc, Config.IgnitionState);
        }

        [Fact]
        public void ObcDateAndClock_ThenNaviTime_SetThePiClockAsRoot()
        {
            int tMark = _car.CommandMark;
            _car.Bus("80 E7 24 02 00 " + Hex("13.12.2026"), "80 E7 24 01 00 " + Hex("18:41  "));
            // The date 13.12.2026 and the clock 18:41 give month 12, day 13, 18:41 and 2026, in
            // the date command's MMDDhhmmYYYY form.
            Assert.Contains("root: date 121318412026", _car.WaitCommands(tMark, Has("date 1213184")));
            _car.Bus("7F 80 1F 40 12 34 13 00 12 20 26");
            Assert.Contains("root: date 121312342026", _car.WaitCommands(tMark, Has("date 1213123")));
            // Once the navi gave the time, the OBC clock is no longer taken.
            _car.Bus("80 E7 24 01 00 " + Hex("07:15  "));
            Thread.Sleep(1000);
            // With a condition that never holds, WaitCommands polls its whole 10 s, so the assert
            // sees every command sent since the mark.
            Assert.DoesNotContain(_car.WaitCommands(tMark, l => false), c => c.Contains("date 1213071"));
        }

        [Fact]
        public void Speed_ReachesConfig_AndLocksAndUnlocksTheDoors()
        {
            // The same frame is expected when the speed rises and when it falls to zero; only
            // Config.CarIsUnlocked tells the two apart.
            string tDoors = Line(new BMWe39().LockDoors()[0]);
            _car.Bus(Unlock);
            Thread.Sleep(1500);
            int tMark = _car.FrameMark;
            _car.Bus("80 BF 18 0F 1E");
            Assert.Contains(tDoors, _car.WaitFrames(tMark, tDoors));
            Assert.Equal(30, Config.Speed);
            Assert.Equal(3000, Config.Velocity);
            Assert.False(Config.CarIsUnlocked);
            Thread.Sleep(1000);
            tMark = _car.FrameMark;
            _car.Bus("80 BF 18 00 00");
            Assert.Contains(tDoors, _car.WaitFrames(tMark, tDoors));
            Assert.True(Config.CarIsUnlocked);
        }

        [Fact]
        public void CdChangerEmulator_RunsItsSessionWithTheRadio()
        {
            // Locked with the ignition off, the changer leaves the session: the LEDs go red.
            _car.Bus("80 BF 11 00", Lock);
            Thread.Sleep(1500);
            int tMark = _car.FrameMark;
            _car.Bus("68 18 01", Unlock);
            List<string> tFrames = _car.WaitFrames(tMark, "18 18 02 00", "18 68 02 01");
            Assert.Contains("18 18 02 00", tFrames);
            Assert.Contains("18 68 02 01", tFrames);

            tMark = _car.FrameMark;
            _car.Bus("68 18 38 00 00");
            tFrames = _car.WaitFrames(tMark, "18 68 39", "C8 E7 2B");
            Assert.True(BravaTia.Config.CdChangerEmulatorActive);
            // Either LED frame is accepted, since earlier tests leave the Pi in either state.
            Assert.Contains(tFrames, f => f == "C8 E7 2B 10" || f == "C8 E7 2B 30");

            tMark = _car.FrameMark;
            _car.Bus("68 18 38 03 00");
            string tPlaying = _car.WaitFrames(tMark, "18 68 39 02 09").Last(f => f.StartsWith("18 68 39 02 09"));
            Assert.True(Config.PiIsPlay);
            tMark = _car.FrameMark;
            _car.Bus("68 18 38 0A 00");
            string tNext = _car.WaitFrames(tMark, "18 68 39 02 09").Last(f => f.StartsWith("18 68 39 02 09"));
            // The last byte of the newest state frame must rise by one. The sum is an int, so a
            // track byte of FF followed by 00 would not count as a rise.
            Assert.Equal(Convert.ToByte(tPlaying.Split(' ').Last(), 16) + 1, Convert.ToByte(tNext.Split(' ').Last(), 16));
            _car.Bus("68 18 38 01 00");
            Thread.Sleep(500);
            Assert.False(Config.PiIsPlay);
        }

        [Fact]
        public void Pdc_ShowsTheDisplayAndItsDistancesOnKodi_AndHidesItWithTheIgnitionOff()
        {
            _car.Bus("80 BF 11 01");
            int tFrames = _car.FrameMark, tCommands = _car.CommandMark;
            _car.Bus("60 D0 5A");
            Assert.Contains(_car.WaitCommands(tCommands, Has("IBUS_PDC_SHOW")), c => c.Contains("--action=\"SetProperty(IBUS_PDC_SHOW,1,10000)\""));
            Assert.Contains("3F 60 1B", _car.WaitFrames(tFrames, "3F 60 1B"));
            _car.Bus("60 3F A0 24 25 26 27 28 29 30 31 FF FF");
            string tData = _car.WaitCommands(tCommands, Has("IBUS_PDC_RLS,")).First(c => c.Contains("IBUS_PDC_RLS,"));
            // Both properties go in one xbmc-send command as two --action arguments, so the whole
            // line is matched.
            Assert.Contains("--action=\"SetProperty(IBUS_PDC_RLS,37,10000)\" --action=\"SetProperty(IBUS_PDC_RLS_IMG,13,10000)\"", tData);
            _car.Bus("80 BF 11 00");
            Assert.Contains(_car.WaitCommands(tCommands, Has("IBUS_PDC_SHOW,0")), c => c.Contains("--action=\"SetProperty(IBUS_PDC_SHOW,0,10000)\""));
        }

        [Fact]
        public void ComfortBlink_BlinksWithTheDimmerAndStopsItself()
        {
            string tBlink = Line(new BMWe39().Blink(true, 0x80));
            _car.Bus("D0 BF 5C 80");
            int tMark = _car.FrameMark;
            _car.Bus("D0 BF 5B 20");
            Assert.Contains(tBlink, _car.WaitFrames(tMark, tBlink, "3F D0 9F"));
            // This second wait returns at once, since the first one already saw both frames; each
            // frame is asserted on its own.
            Assert.Contains("3F D0 9F", _car.WaitFrames(tMark, tBlink, "3F D0 9F"));
        }

        [Fact]
        public void LockingAndUnlocking_RunLightShowAndMirrors()
        {
            var tCar = new BMWe39();
            string tLight = Line(tCar.LightShow(1)[0]);
            string tCollapse = Line(tCar.CollapseMirrors()[1]), tExpand = Line(tCar.ExpandMirrors()[1]);
            // The actions and the lock state in Config are handled by two workers at once, so a
            // press is now and then taken after the state changed: a few tries are given.
            int tLockHits = 0, tUnlockHits = 0, tLightHits = 0;
            // Up to four rounds are run, stopping once a lock, an unlock and a light show have
            // each been seen at least once.
            for (int i = 0; i < 4 && (tLockHits == 0 || tUnlockHits == 0 || tLightHits == 0); i++)
            {
                _car.Bus(Unlock);
                Thread.Sleep(2500);
                int tMark = _car.FrameMark;
                _car.Bus(Lock);
                List<string> tFrames = _car.WaitFrames(tMark, tLight, tCollapse);
                tLockHits += tFrames.Contains(tCollapse) ? 1 : 0;
                tLightHits += tFrames.Contains(tLight) ? 1 : 0;
                tMark = _car.FrameMark;
                _car.Bus(Unlock);
                tFrames = _car.WaitFrames(tMark, tLight, tExpand);
                tUnlockHits += tFrames.Contains(tExpand) ? 1 : 0;
                tLightHits += tFrames.Contains(tLight) ? 1 : 0;
            }
            Assert.True(tLockHits > 0 && tUnlockHits > 0 && tLightHits > 0, tLockHits + " " + tUnlockHits + " " + tLightHits);
        }

        [Fact]
        public void LockPressedTwice_StartsThePreHeater()
        {
            _car.Bus(Unlock);
            Thread.Sleep(1000);
            int tMark = _car.FrameMark;
            _car.Bus(Lock);
            Thread.Sleep(700);
            // With Bus's own 300 ms after each frame, the lock frames reach the bus about a second
            // apart.
            _car.Bus(Lock);
            Thread.Sleep(700);
            _car.Bus(Lock);
            Assert.Contains("3B 80 41 12", _car.WaitFrames(tMark, "3B 80 41 12", "00 BF 76 02"));
        }

        [Fact]
        public void ObcValue_GoesToKodi_WhileThePiIsActive()
        {
            _car.Bus(Aux);
            int tMark = _car.CommandMark;
            _car.Bus("80 E7 24 03 00 " + Hex("+20.5 C"));
            Assert.Contains(_car.WaitCommands(tMark, Has("IBUS_OBC_TEMP,")), c => c.Contains("--action=\"SetProperty(IBUS_OBC_TEMP,+20.5 C,10000)\""));
            // A telegram longer than the sensor's field is read up to the field's length.
            _car.Bus("80 E7 24 03 00 " + Hex("-01.5 C") + " 00");
            Assert.Contains(_car.WaitCommands(tMark, Has("IBUS_OBC_TEMP,-")), c => c.Contains("--action=\"SetProperty(IBUS_OBC_TEMP,-01.5 C,10000)\""));
        }

        [Fact]
        public void CustomActionFromTheConfig_PlaysOnTheDolbyButton()
        {
            int tMark = _car.CommandMark;
            _car.Bus("F0 3B 48 33");
            // The Dolby button frame has no control of its own here; Action(Play) shows the action
            // set in the shipped config was used.
            Assert.Contains(_car.WaitCommands(tMark, Has("Action(Play)")), c => c.Contains("--action=\"Action(Play)\""));
        }

        [Fact]
        public void JsonRpc_DisplaysText_RefreshesAndResetsObcValues()
        {
            using (HttpClient tClient = new HttpClient())
            {
                int tMark = _car.FrameMark;
                string tAnswer = Post(tClient, "{\"jsonrpc\": \"2.0\", \"method\": \"IKE.DisplayText\", \"params\": {\"Property\": \"Hello\"}, \"id\": 7}");
                // The id is sent as the number 7 but answered as the string "7", and the answer is
                // matched in full.
                Assert.Equal("{\"jsonrpc\": \"2.0\", \"result\": [\"Hello\", \"no Result\"], \"id\": \"7\"}", tAnswer);
                string tHello = "68 80 23 62 30 07 " + Hex("Hello ");
                Assert.Contains(tHello, _car.WaitFrames(tMark, tHello));

                tAnswer = Post(tClient, "{\"jsonrpc\": \"2.0\", \"method\": \"OBC.Refresh\", \"params\": {\"Property\": \"OBC_RANGE\"}, \"id\": 8}");
                // Only the start is matched, since the range value that follows is not fixed.
                Assert.StartsWith("{\"jsonrpc\": \"2.0\", \"result\": [\"OBC_RANGE\", ", tAnswer);
                tAnswer = Post(tClient, "{\"jsonrpc\": \"2.0\", \"method\": \"OBC.Reset\", \"params\": {\"Property\": \"OBC_CONS1\"}, \"id\": 9}");
                Assert.Equal("{\"jsonrpc\": \"2.0\", \"result\": [\"OBC_CONS1\", \"OK\"], \"id\": \"9\"}", tAnswer);
                List<string> tFrames = _car.WaitFrames(tMark, "BF 80 41 06 01", "3B 80 41 04 10");
                Assert.Contains("BF 80 41 06 01", tFrames);
                Assert.Contains("3B 80 41 04 10", tFrames);
            }
        }

        private static string Post(HttpClient tClient, string tBody)
        {
            // Blocks on .Result for both the post and the body; the program's JSON-RPC endpoint
            // listens on port 44000.
            return tClient.PostAsync("http://127.0.0.1:44000/jsonrpc/", new StringContent(tBody)).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void GatewaySessionsLost_TheGatewayIsRestartedAndBothClientsConnectAgain_AndReadWhatComesInPieces()
        {
            int tMark = _car.CommandMark;
            // From here on the handshake reply and the frames reach the clients in pieces.
            _car.Gateway.InPieces = true;
            try
            {
                _car.Gateway.DropSessions();
                // Losing the sessions makes the program kill the gateway and start it again, both
                // through the osmc user's SSH session.
                List<string> tCommands = _car.WaitCommands(tMark, Has("pkill openbm-gateway", "nohup"));
                Assert.Contains("osmc: pkill openbm-gateway", tCommands);
                Assert.Contains("osmc: nohup /home/GarravanInterface/OpenBmServer/openbm-gateway-run > /dev/null 2>&1 &", tCommands);
                // Waits up to about 10 s for both of the program's clients to finish the handshake
                // and open their sessions again.
                for (int i = 0; i < 100 && _car.Gateway.SessionCount < 2; i++) Thread.Sleep(100);
                Assert.Equal(2, _car.Gateway.SessionCount);
                tMark = _car.CommandMark;
                int tFrames = _car.FrameMark;
                _car.Bus("F0 3B 48 33", "68 18 38 00 00");
                Assert.Contains(_car.WaitCommands(tMark, Has("Action(Play)")), c => c.Contains("--action=\"Action(Play)\""));
                Assert.Contains(_car.WaitFrames(tFrames, "18 68 39"), f => f.StartsWith("18 68 39"));
            }
            finally
            {
                // Resets piecewise sending so that later tests in the shared collection get whole
                // frames.
                _car.Gateway.InPieces = false;
            }
        }

        [Fact]
        public void GatewayClientStopped_PingsNoMoreAndStaysDisconnected()
        {
            // The count before this client starts lets the test tell its session apart from the
            // program's own.
            int tRestarts = 0, tSessions = _car.Gateway.SessionCount;
            DortaTix.TCPIPClient tClient = new DortaTix.TCPIPClient();
            tClient.Start(() => Interlocked.Increment(ref tRestarts));
            for (int i = 0; i < 50 && _car.Gateway.SessionCount <= tSessions; i++) Thread.Sleep(100);
            Assert.Equal(tSessions + 1, _car.Gateway.SessionCount);
            tClient.Stop();
            Thread.Sleep(4000);
            Assert.Equal(0, tRestarts);
            Assert.Equal(tSessions, _car.Gateway.SessionCount);
        }

        [Fact]
        public void CdChangerEmulator_WithTheIgnitionOff_StopsItsTimedStateResponses()
        {
            // The state request restarts the 20 s response timer; with the ignition off it
            // sends one more state and then stops.
            _car.Bus("80 BF 11 00", "68 18 38 00 00");
            // 22 s covers the 20 s timer and the one more state it sends; the next 20 s must then
            // bring no state frame.
            Thread.Sleep(22000);
            int tMark = _car.FrameMark;
            Thread.Sleep(20000);
            // With no expected frames, the All check is true at once, so WaitFrames returns
            // without polling.
            Assert.DoesNotContain(_car.WaitFrames(tMark), f => f.StartsWith("18 68 39"));
        }

        [Fact]
        public void LogFile_GetsTheMessagesOfThisRun()
        {
            // Six random bytes make a frame that only this run can have logged.
            string tFrame = "F0 3B 48 7F " + string.Join(" ", Guid.NewGuid().ToByteArray().Take(6).Select(b => b.ToString("X2")));
            _car.Bus(tFrame);
            // The log puts the length between SRC and DST: 0A is ten, the eight data bytes plus
            // two.
            string tLogged = "F0 0A 3B " + tFrame.Substring(6);
            bool tFound = false;
            for (int i = 0; i < 150 && !tFound; i++)
            {
                Thread.Sleep(100);
                // Polls up to 150 times at 100 ms, about 15 s, reading every .log file in the
                // folder each time.
                tFound = Directory.GetFiles("/home/GarravanInterface/Log", "*.log").Any(f => File.ReadAllText(f).Contains(tLogged));
            }
            Assert.True(tFound);
            // The gateway's log over 2 MiB, laid by Install, was emptied when the Logger started.
            Assert.Equal(0, new FileInfo("/home/GarravanInterface/Log/openbm-gateway.log").Length);
        }
    }
}
