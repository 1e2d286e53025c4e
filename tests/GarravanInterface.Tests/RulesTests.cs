/*
 * Checks each decoding, building and parsing rule that the jobs depend on, one at a time and apart
 * from any running bus. Most tests build a raw frame with the Frame helper, pass it to a helper or
 * action, and compare the result with a fixed expectation. The action tests use a lambda in place
 * of the job queue, which records each queued job under a lock so the test thread can poll it with
 * SpinWait. Those tests depend on wall-clock timing, so their Sleep and timeout lengths must stay
 * longer than the jobs' own waits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using BravaTia;
using DortaTix;
using DradeRix;
using DradeRix.Action;
using DradeRix.CarModel;
using DradeRix.Enum;
using DradeRix.JSON;
using DradeRix.Job;
using DradeRix.Message;
using DradeRix.Sensors;
using Xunit;

namespace GarravanInterface.Tests
{
    /// <summary>
    /// The rules the jobs rest on, each on its own.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Turns space-separated hex such as "F0 3B 48 10" into a message whose Src is F0, Dst is
        /// 3B and Data is [48, 10]. Tokens must be split by single spaces, and the input needs at
        /// least two bytes or the indexing throws.
        /// </summary>
        private static IBusMessage Frame(string tHex)
        {
            // Each token is parsed as base-16, so a token that is not valid hex throws
            // FormatException before any message is built.
            byte[] tBytes = tHex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
            return new IBusMessage(tBytes[0], tBytes[1], tBytes.Skip(2).ToList());
        }

        /// <summary>
        /// Each row shows which telegram a frame should decode to. Neighbouring rows differ in one
        /// detail to show what the match depends on: a missing trailing byte, a different last
        /// byte, or one extra zero byte. Each of those changes turns a hit into eNoTelegram. "AA
        /// AA" has empty Data and still decodes as a ping.
        /// </summary>
        [Theory]
        [InlineData("F0 3B 48 10", eTelegram.eBMArrowLeftPressed)]
        [InlineData("F0 3B 49 09", eTelegram.eBMRotatorKnobTurnedLeft)]
        [InlineData("F0 3B 49 81", eTelegram.eBMRotatorKnobTurnedRight)]
        [InlineData("F0 3B 49 0A", eTelegram.eNoTelegram)]
        [InlineData("F0 3B 48", eTelegram.eNoTelegram)]
        [InlineData("F0 3B 47 00", eTelegram.eNoTelegram)]
        [InlineData("00 BF 72 22", eTelegram.eRemoteUnlockPressed)]
        [InlineData("68 18 01", eTelegram.eRadCdRegAlive)]
        [InlineData("68 18 38 0A 01", eTelegram.eRadCdPrev)]
        [InlineData("68 18 38 0A", eTelegram.eNoTelegram)]
        [InlineData("68 3B 46 04", eTelegram.eRadGtLcdClear_SelectOff)]
        [InlineData("68 3B A5 62 01 41 20 46 4D 44 20", eTelegram.eRadGtLcdClear_RadioModeActive)]
        [InlineData("68 3B A5 62 01 41 20 20 20 20 41", eTelegram.eRadGtLcdClear_MenuActive)]
        [InlineData("68 3B 21 60 00 60 06 50 31 3A 20 4E 4F 20 44 49 53 43", eTelegram.eNoTelegram)]
        [InlineData("80 BF 11 04", eTelegram.eIgnitionStart)]
        [InlineData("80 BF 11 05", eTelegram.eNoTelegram)]
        [InlineData("80 BF 18 0F 1E", eTelegram.eSpeedAndRpm)]
        [InlineData("80 E7 24 0E", eTelegram.eObcStopWatch)]
        [InlineData("7F 68 1F 40", eTelegram.eNoTelegram)]
        [InlineData("D0 BF 5B 3E", eTelegram.eLightBlinkLeft)]
        [InlineData("D0 BF 5B 5F", eTelegram.eNoTelegram)]
        [InlineData("D0 3F A0 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", eTelegram.eNoTelegram)]
        [InlineData("D0 3F A0 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", eTelegram.eLightLsz)]
        [InlineData("AA AA", eTelegram.ePingMessage)]
        public void GetEnum_DecodesByFirstMatchingRuleAndLength(string tFrame, eTelegram tExpected)
        {
            Assert.Equal(tExpected, IBusMessageHelper.GetEnum(Frame(tFrame)));
        }

        [Fact]
        public void GetTelegram_BuildsFramesThatDecodeBack_AndNullForUnbuilt()
        {
            // A built telegram must carry its own enum, so building and then decoding gives back
            // the same value.
            Assert.Equal(eTelegram.eRemoteLockPressed, eTelegram.eRemoteLockPressed.GetTelegram().TelegramEnum);
            Assert.Equal(eTelegram.eLightLszReqLight, eTelegram.eLightLszReqLight.GetTelegram().TelegramEnum);
            foreach (eTelegram tTelegram in new[] { eTelegram.eBMArrowRightPressed, eTelegram.eBMRotatorKnobTurnedLeft, eTelegram.eBMRotatorKnobTurnedRight, eTelegram.eBMClockPressed, eTelegram.eBMButton3Pressed })
            {
                Assert.Equal(tTelegram, tTelegram.GetTelegram().TelegramEnum);
            }
            // The timer reset frame must carry exactly these four data bytes.
            Assert.Equal(new byte[] { 0x40, 0x10, 0xFF, 0xFF }, eTelegram.eObcResetTimer2.GetTelegram().Data);
            // Telegrams that have no builder return null rather than a frame.
            Assert.Null(eTelegram.eSpeedAndRpm.GetTelegram());
            // A control message such as a disconnect decodes as eControlMessage, without any byte
            // rule being tried.
            Assert.Equal(eTelegram.eControlMessage, IBusMessageHelper.GetEnum(new DisconnectMessage()));
        }

        [Fact]
        public void OpenBmHeader_IsBuiltAndReadBack()
        {
            // The header is eight bytes: Src, Dst, the data length (3), a zero, the second
            // argument (1), and three zeros. The data bytes follow it unchanged.
            Assert.Equal(new byte[] { 0x68, 0x18, 3, 0, 1, 0, 0, 0, 0x38, 0x0A, 0x00 },
                IBusOpenBMConverter.ToOpenBMMessage(Frame("68 18 38 0A 00"), 1));
            Assert.IsType<HiMessage>(IBusOpenBMConverter.GetMessageFromOpenHeader(new byte[] { 0x68, 0x69, 0, 0, 0, 0, 0, 0 }));
            Assert.IsType<PingMessage>(IBusOpenBMConverter.GetMessageFromOpenHeader(new byte[] { 0xAA, 0xAA, 0, 0, 0, 0, 0, 0 }));
            Assert.IsType<DisconnectMessage>(IBusOpenBMConverter.GetMessageFromOpenHeader(new byte[] { 0x63, 0x74, 0, 0, 0, 0, 0, 0 }));
            // The header gives two data bytes but none follow. The test expects a plain
            // IBusMessage with empty Data, not a ping.
            iIBusMessage tData = IBusOpenBMConverter.GetMessageFromOpenHeader(new byte[] { 0xAA, 0xAA, 2, 0, 0, 0, 0, 0 });
            Assert.IsType<IBusMessage>(tData);
            Assert.Empty(tData.Data);
            // The test expects this header to be rejected, even though it has the same bytes the
            // builder put at the front of its frame above.
            Assert.False(IBusOpenBMConverter.HeaderIsWellFormed(new byte[] { 0x68, 0x18, 3, 0, 1, 0, 0, 0 }));
        }

        [Fact]
        public void XmlHelper_ReadsByItsParsingRules_AndRemovesAChild()
        {
            XmlDocument tDoc = new XmlDocument();
            tDoc.LoadXml("<r><a>true</a><b>not true</b><c>nope</c><d><eDEBUG/></d><e>12x</e><f>0x1F</f><g>IKE</g><h>1F</h><i><RAD/></i><j>text</j></r>");
            XmlNode tRoot = tDoc.DocumentElement;
            // The bool overload succeeds for "true" and for "not true", and sets the flag in both
            // cases. For "nope" it returns false and clears the flag.
            bool tFlag = false;
            Assert.True(XMLHelper.FirstChild(tRoot, "a", ref tFlag) && tFlag);
            Assert.True(XMLHelper.FirstChild(tRoot, "b", ref tFlag) && tFlag);
            Assert.False(XMLHelper.FirstChild(tRoot, "c", ref tFlag) || tFlag);
            // The enum overload reads the name of the first child element, so <eDEBUG/> gives
            // eDEBUG.
            eLogLvl tLevel = eLogLvl.eERROR;
            Assert.True(XMLHelper.FirstChild(tRoot, "d", ref tLevel));
            Assert.Equal(eLogLvl.eDEBUG, tLevel);
            // The string overload returns the first child node's name, and for text content that
            // name is "#text".
            string tName = null;
            Assert.True(XMLHelper.FirstChild(tRoot, "j", ref tName));
            Assert.Equal("#text", tName);
            // "12x" is not an integer, yet Read reports success and leaves the earlier 5 in place.
            // Only a missing element makes it return false.
            int tNumber = 5;
            Assert.True(XMLHelper.Read(tRoot, "e", ref tNumber));
            Assert.Equal(5, tNumber);
            Assert.False(XMLHelper.Read(tRoot, "missing", ref tNumber));
            // A BYTE value must be written with a 0x prefix or as a name. "0x1F" gives 0x1F, "IKE"
            // gives 0x80, and a bare "1F" fails.
            byte tByte = 0;
            Assert.True(XMLHelper.ReadInnerXml(tRoot.SelectSingleNode("f"), "BYTE", ref tByte));
            Assert.Equal(0x1F, tByte);
            Assert.True(XMLHelper.ReadInnerXml(tRoot.SelectSingleNode("g"), "BYTE", ref tByte));
            Assert.Equal(0x80, tByte);
            Assert.False(XMLHelper.ReadInnerXml(tRoot.SelectSingleNode("h"), "BYTE", ref tByte));
            // A child element's name is mapped to a byte, so <RAD/> gives 0x68.
            Assert.True(XMLHelper.FirstChild(tRoot, "i", ref tByte));
            Assert.Equal(0x68, tByte);
            XmlNode tD = tRoot.SelectSingleNode("d");
            // The child is removed in place, and the parent node stays the same object in the
            // document.
            XMLHelper.RemoveElement(tD, tD.FirstChild);
            Assert.False(tD.HasChildNodes);
            Assert.Same(tD, tRoot.SelectSingleNode("d"));
        }

        [Fact]
        public void ActionMarkler_RefusesARawMessageWithoutData()
        {
            XmlDocument tDoc = new XmlDocument();
            tDoc.LoadXml("<IBusMessage><RawData><Src><BYTE>0xF0</BYTE></Src><Dst><BYTE>0x3B</BYTE></Dst><CustomName>no data</CustomName></RawData></IBusMessage>");
            object[] tArgs = { tDoc.DocumentElement, null };
            // The method is private, so reflection is used to call it. Invoke writes the out
            // parameter back into tArgs[1].
            MethodInfo tRead = typeof(ActionMarkler).GetMethod("GetIBusMessageFromXMLNode", BindingFlags.NonPublic | BindingFlags.Instance);
            // A RawData block with Src and Dst but no data must be refused, and it must produce no
            // message.
            Assert.False((bool)tRead.Invoke(ActionMarkler.Instance, tArgs));
            Assert.Null(tArgs[1]);
        }

        [Fact]
        public void CustomAction_RunsOnEnable_AndADisableStopsItUntilTheNextEnable()
        {
            List<iJob> tQueued = new List<iJob>();
            Condition tEnable = new Condition(Frame("F0 3B 48 33"));
            Condition tDisable = new Condition(Frame("00 BF 72 16"));
            // The job list is a 500 ms wait followed by a Play control. A disable that arrives
            // within those 500 ms should stop the run before Play is queued.
            CustomAction tAction = new CustomAction("Test", j => { lock (tQueued) tQueued.Add(j); },
                new List<iJob> { new JobWait("", 500), new JobExecuteControl(eControls.ePlay) }, new List<Condition> { tEnable }, new List<Condition> { tDisable });

            // The test expects this frame to start a run even though it lacks the 48 byte of the
            // enable frame.
            tAction.CheckCondition(Frame("F0 3B 33"));
            SpinWait.SpinUntil(() => { lock (tQueued) return tQueued.Count == 1; }, 3000);
            Assert.Single(tQueued);
            // Only the control job reaches the queue. The wait is carried out inside the action.
            Assert.Equal(eControls.ePlay, ((JobExecuteControl)tQueued[0]).SurfaceControl);
            // The first run ends before the next enable, so that enable starts a run of its own.
            Thread.Sleep(300);

            // A disable during the wait stops the run before its control.
            tAction.CheckCondition(Frame("F0 3B 48 33"));
            // The disable comes right after the enable, well inside the 500 ms wait. After the 1 s
            // sleep the count is still one, and both the action and its enable condition are
            // cleared.
            tAction.CheckCondition(Frame("00 BF 72 16"));
            Thread.Sleep(1000);
            Assert.Single(tQueued);
            Assert.False(tAction.Enabled);
            Assert.False(tEnable.ConditionIsTrue);

            // The next enable runs the jobs again.
            tAction.CheckCondition(Frame("F0 3B 48 33"));
            // A third enable after the disable must start a new run, so the count rises to two.
            SpinWait.SpinUntil(() => { lock (tQueued) return tQueued.Count == 2; }, 3000);
            Assert.Equal(2, tQueued.Count);
        }

        [Fact]
        public void cAction_ADisableMessageClearsEnabled()
        {
            Condition tEnable = new Condition(Frame("F0 3B 48 33"));
            Condition tDisable = new Condition(Frame("00 BF 72 16"));
            // The lambdas do nothing, so only the flags that CheckCondition sets are observed.
            cAction tAction = new cAction("Test", (t, l, s) => { }, j => { }, new Queue<iJob>(), new List<Condition> { tEnable }, new List<Condition> { tDisable });
            tAction.CheckCondition(Frame("F0 3B 48 33"));
            Assert.True(tEnable.ConditionIsTrue);
            // Enabled is set by hand, so the test checks that a disable clears it whatever set it.
            tAction.Enabled = true;
            tAction.CheckCondition(Frame("00 BF 72 16"));
            Assert.True(tDisable.ConditionIsTrue);
            Assert.False(tAction.Enabled);
        }

        [Fact]
        public void LockUnlockAtSpeed_AnUnlockWhileTheLockRuns_RunsAfterIt()
        {
            List<string> tSent = new List<string>();
            // Each send takes 500 ms, so the unlock arrives while the lock is still sending. The
            // limits are 30 and 5. Speed 40 is above 30 with the car unlocked, which should lock
            // it. Speed 0 is below 5, which should unlock it afterwards.
            ActionLockUnlockCarAtSpeed tAction = new ActionLockUnlockCarAtSpeed(j => { Thread.Sleep(500); lock (tSent) tSent.Add(((JobSendMessage)j).IBusMessage.CustomName); }, new BMWe39(), 30, 5);
            tAction.CarIsUnlocked = true;
            tAction.Speed = 40;
            tAction.Speed = 0;
            SpinWait.SpinUntil(() => { lock (tSent) return tSent.Count == 2; }, 3000);
            // The expected order shows that the unlock is queued behind the lock and is not
            // dropped.
            Assert.Equal(new[] { "Lock Doors", "UnLock Doors" }, tSent);
        }

        [Fact]
        public void JsonHelper_ReadsClassMethodParamsAndId()
        {
            // The params object repeats the "Property" key. Both values must come back, in order.
            string tBody = "{\"jsonrpc\":\"2.0\",\"method\":\"OBC.Refresh\",\"params\":{\"Property\":\"OBC_CONS1\",\"Property\":\"OBC_RANGE\"},\"id\":12}";
            Assert.True(JSONHelper.TryClassAndMethodeName(tBody, out string tClass, out string tMethod));
            Assert.Equal(("OBC", "Refresh"), (tClass, tMethod));
            // The method name is split at the first dot, so "a.b.c" gives "a" and "b.c". A name
            // with no dot fails.
            Assert.True(JSONHelper.TryClassAndMethodeName("\"method\":\"a.b.c\"", out tClass, out tMethod));
            Assert.Equal(("a", "b.c"), (tClass, tMethod));
            Assert.False(JSONHelper.TryClassAndMethodeName("\"method\":\"nodot\"", out tClass, out tMethod));
            Assert.True(JSONHelper.TryParamsList(tBody, out List<string> tParams));
            Assert.Equal(new[] { "OBC_CONS1", "OBC_RANGE" }, tParams);
            Assert.True(JSONHelper.TryID(tBody, out int tId));
            Assert.Equal(12, tId);
            // A string id fails. An id placed before method and params is still found.
            Assert.False(JSONHelper.TryID("{\"id\":\"x\"}", out tId));
            Assert.True(JSONHelper.TryID("{\"id\":3,\"method\":\"OBC.Refresh\",\"params\":{\"Property\":\"OBC_RANGE\"}}", out tId));
            Assert.Equal(3, tId);
        }

        [Fact]
        public void RpcJsonHelper_ReadsCompactRequestsWithTheIdAnywhere()
        {
            string tBody = "{\"id\":4,\"method\":\"IKE.DisplayText\",\"params\":{\"Property\":\"Hi\"}}";
            // This JSONHelper is a separate class in the BravaTia namespace. It must handle
            // compact text with the id first.
            Assert.True(BravaTia.JSON_RPC.JSONHelper.TryClassAndMethodeName(tBody, out string tClass, out string tMethod));
            Assert.Equal(("IKE", "DisplayText"), (tClass, tMethod));
            Assert.True(BravaTia.JSON_RPC.JSONHelper.TryID(tBody, out int tId));
            Assert.Equal(4, tId);
        }

        [Fact]
        public void IkeMessageFactory_ScrollsLongTextAndRefusesEmptyText()
        {
            List<string> tSent = new List<string>();
            // Each entry records a message's Data as spaced hex, so the expected strings can be
            // built from the text.
            IkeMessageFactory tFactory = new IkeMessageFactory(j => { lock (tSent) tSent.Add(string.Join(" ", ((JobSendMessage)j).IBusMessage.Data.Select(b => b.ToString("X2")))); }, 1);
            tFactory.SendStringToIke("");
            tFactory.SendStringToIke(" ");
            // Empty text and a single space queue nothing. The 21-character string is shown in a
            // 19-character window moved one character per message. The last window runs past the
            // end and is padded with a space, giving four messages.
            tFactory.SendStringToIke("ABCDEFGHIJKLMNOPQRSTU");
            SpinWait.SpinUntil(() => { lock (tSent) return tSent.Count >= 4; }, 3000);
            Thread.Sleep(100);
            // Builds the expected Data: the four fixed bytes 23 62 30 07 followed by each
            // character's ASCII code in hex.
            string Text(string t) => "23 62 30 07 " + string.Join(" ", t.Select(c => ((byte)c).ToString("X2")));
            Assert.Equal(new[] { Text("ABCDEFGHIJKLMNOPQRS"), Text("BCDEFGHIJKLMNOPQRST"), Text("CDEFGHIJKLMNOPQRSTU"), Text("DEFGHIJKLMNOPQRSTU ") }, tSent);
            // The test expects a second argument of zero to throw ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new IkeMessageFactory(j => { }, 0));
        }

        [Theory]
        [InlineData(eLedState.eOn, eLedState.eOff, eLedState.eOff, 0x10)]
        [InlineData(eLedState.eBlink, eLedState.eOff, eLedState.eOff, 0x30)]
        [InlineData(eLedState.eOff, eLedState.eBlink, eLedState.eOn, 0x0D)]
        public void LedByte_HasAnOnAndABlinkBitPerLed(eLedState tGreen, eLedState tYellow, eLedState tRed, byte tExpected)
        {
            // Green on gives 0x10, and green blink gives 0x30, which adds 0x20. The third row
            // shows the yellow and red states combined in one byte, 0x0D.
            iIBusMessage tLed = Converter.BMLedToIbusMessage(tGreen, tYellow, tRed);
            Assert.Equal(new byte[] { 0xC8, 0xE7, 0x2B, tExpected }, new[] { tLed.Src, tLed.Dst }.Concat(tLed.Data));
        }

        [Theory]
        [InlineData(0x0E, 20)]
        [InlineData(0x0F, 20)]
        [InlineData(0x4A, 1)]
        [InlineData(0x4B, 0)]
        public void PdcPictureValue_FollowsTheDistance(byte tValue, int tPicture)
        {
            // 0x0E and 0x0F both give picture 20. At the other end, 0x4A gives 1 and 0x4B gives 0.
            Assert.Equal(tPicture, new PdcSensor("IBUS_PDC_RLS", "cm", 2, tValue).PicValue);
        }
    }
}
