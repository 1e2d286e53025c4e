// Starts the stand-ins (see README): "gateway [address]" or "pi [config] [record file]".
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Xml;

namespace StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "gateway")
            {
                OpenBmGateway tGateway = new OpenBmGateway(IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1"));
                tGateway.Start();
                Console.WriteLine("gateway on port " + OpenBmGateway.HandshakePort + "; type a frame as hex bytes: SRC DST DATA...");
                string tLine;
                while ((tLine = Console.ReadLine()) != null)
                {
                    if (tLine.Trim().Length > 0) tGateway.Send(tLine);
                }
                Thread.Sleep(Timeout.Infinite);
            }
            else if (args.Length > 0 && args[0] == "pi")
            {
                PiSshStandIn tPi = new PiSshStandIn(UsersOf(args.Length > 1 ? args[1] : "Config/helgeinterface.xml"), args.Length > 2 ? args[2] : "pi-commands.txt");
                tPi.StartAsync(IPAddress.Loopback).Wait();
                Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                Console.WriteLine("usage: StandIns gateway [address] | pi [config] [record file]");
            }
        }

        /// <summary>The SSH users and passwords that the config gives the program.</summary>
        public static Dictionary<string, string> UsersOf(string tConfigFile)
        {
            XmlDocument tConfig = new XmlDocument();
            tConfig.Load(tConfigFile);
            Dictionary<string, string> tUsers = new Dictionary<string, string>();
            foreach (string tSection in new[] { "PiUser", "PiRoot" })
            {
                XmlNode tNode = tConfig.SelectSingleNode("//garravan.interface.Repository.RaspBerryController/" + tSection);
                tUsers[tNode.SelectSingleNode("user").InnerText] = tNode.SelectSingleNode("password").InnerText;
            }
            return tUsers;
        }
    }
}
