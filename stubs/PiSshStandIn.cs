// Stand-in for the Raspberry Pi's SSH server. It is not the Pi: it accepts the users of the
// config, writes every command it is given as one line ("user: command") to its record file
// and runs none of them; each command ends with exit status 0.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;

namespace StandIns
{
    public class PiSshStandIn
    {
        private readonly Dictionary<string, string> _users;
        private readonly string _recordFile;
        private readonly SshServer _server;

        /// <summary>Raised with each recorded line.</summary>
        public event Action<string> OnCommand;

        public PiSshStandIn(Dictionary<string, string> tUsers, string tRecordFile)
        {
            _users = tUsers;
            _recordFile = tRecordFile;
            _server = new SshServer(new SshSessionConfiguration(), new TraceSource("pi"));
            // A new host key is made at every start, unlike a real SSH server, whose host key
            // stays the same across restarts.
            _server.Credentials = new SshServerCredentials(SshAlgorithms.PublicKey.ECDsaSha2Nistp384.GenerateKeyPair());
            _server.SessionAuthenticating += (tSender, tArgs) =>
            {
                string tPassword;
                if (tArgs.AuthenticationType == SshAuthenticationType.ClientPassword
                    && _users.TryGetValue(tArgs.Username, out tPassword) && tPassword == tArgs.Password)
                {
                    tArgs.AuthenticationTask = Task.FromResult(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, tArgs.Username) }, "password")));
                }
            };
            _server.ChannelOpening += (tSender, tArgs) =>
            {
                SshChannel tChannel = tArgs.Channel;
                tChannel.Request += (tChannelSender, tRequest) =>
                {
                    if (tRequest.RequestType != "exec") return;
                    Record(tChannel.Session.Principal.Identity.Name + ": " + tRequest.Request.ConvertTo<CommandRequestMessage>().Command);
                    tRequest.IsAuthorized = true;
                    tRequest.ResponseTask = Task.FromResult<SshMessage>(new ChannelSuccessMessage());
                    tRequest.ResponseContinuation = tResponse => tChannel.CloseAsync(0);
                };
            };
        }

        public Task StartAsync(IPAddress tAddress, int tPort = 22)
        {
            return _server.AcceptSessionsAsync(tPort, tAddress);
        }

        private void Record(string tLine)
        {
            lock (_users)
            {
                File.AppendAllText(_recordFile, tLine + Environment.NewLine);
            }
            Console.WriteLine("pi> " + tLine);
            OnCommand?.Invoke(tLine);
        }
    }
}
