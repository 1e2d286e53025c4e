using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using GarravanInterface_XBMCSurfaceController;
using StandIns;
using Xunit;

namespace GarravanInterface.Tests
{
    /// <summary>
    /// Lays the shipped config where the program reads it, before any test touches Config or the
    /// Logger.
    /// </summary>
    public static class Install
    {
        public static readonly string Root = FindRoot();

        [ModuleInitializer]
        public static void Run()
        {
            // The program runs many sleeping workers at once; the test host gives them threads.
            ThreadPool.SetMinThreads(64, 64);
            Directory.CreateDirectory("/home/GarravanInterface/Config");
            Directory.CreateDirectory("/home/GarravanInterface/Log");
            File.Copy(Path.Combine(Root, "Config", "helgeinterface.xml"), "/home/GarravanInterface/Config/helgeinterface.xml", true);
            // A gateway log over 2 MiB, newest by access so that the Logger's clean-up keeps it.
            File.WriteAllBytes("/home/GarravanInterface/Log/openbm-gateway.log", new byte[2097153]);
            File.SetLastAccessTime("/home/GarravanInterface/Log/openbm-gateway.log", DateTime.Now.AddYears(1));
        }

        private static string FindRoot()
        {
            string tDir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(tDir, "Config", "helgeinterface.xml"))) tDir = Path.GetDirectoryName(tDir);
            return tDir;
        }
    }

    /// <summary>
    /// The whole program as Program.cs starts it, between the gateway and the Pi stand-ins: what
    /// goes on the bus and what the Pi is told is recorded.
    /// </summary>
    public class ProgramFixture
    {
        public readonly OpenBmGateway Gateway = new OpenBmGateway(IPAddress.Loopback);
        public readonly PiSshStandIn Pi;
        public readonly List<string> Frames = new List<string>();
        public readonly List<string> Commands = new List<string>();

        public ProgramFixture()
        {
            Gateway.OnFrame += tLine => { lock (Frames) Frames.Add(tLine); };
            Gateway.Start();
            Pi = new PiSshStandIn(StandIns.Program.UsersOf("/home/GarravanInterface/Config/helgeinterface.xml"), Path.GetTempFileName());
            Pi.OnCommand += tLine => { lock (Commands) Commands.Add(tLine); };
            new cXBMCSurfaceController();
            // The Pi's SSH comes up after the program, as when the Pi boots later than it: the
            // controller's sessions connect through their retries.
            Thread.Sleep(1500);
            Pi.StartAsync(IPAddress.Loopback);
            // Start-up: the light show, the mirrors and the forced play state settle first.
            Thread.Sleep(7000);
        }

        public int FrameMark { get { lock (Frames) return Frames.Count; } }
        public int CommandMark { get { lock (Commands) return Commands.Count; } }

        public void Bus(params string[] tFrames)
        {
            foreach (string tFrame in tFrames)
            {
                Gateway.Send(tFrame);
                Thread.Sleep(300);
            }
        }

        /// <summary>Waits until the frames sent since the mark contain all of the given ones.</summary>
        public List<string> WaitFrames(int tMark, params string[] tExpected)
        {
            return WaitFor(Frames, tMark, l => tExpected.All(e => l.Contains(e)));
        }

        public List<string> WaitCommands(int tMark, Func<List<string>, bool> tDone)
        {
            return WaitFor(Commands, tMark, tDone);
        }

        private static List<string> WaitFor(List<string> tList, int tMark, Func<List<string>, bool> tDone)
        {
            List<string> tSince = new List<string>();
            for (int i = 0; i < 100; i++)
            {
                lock (tList) tSince = tList.Skip(tMark).ToList();
                if (tDone(tSince)) break;
                Thread.Sleep(100);
            }
            return tSince;
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
