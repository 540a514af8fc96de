// Stand-in for DotRas (NuGet does not serve it here). Windows RAS is the operating system's
// dialer, so this holds only the members ObmeVio uses: the phone book is a real file, and a dial
// is a TCP connection to the entry's server on the PPTP port 1723, held while the "tunnel" stands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DotRas
{
    public enum RasConnectionState
    {
        OpenPort, PortOpened, ConnectDevice, DeviceConnected, AllDevicesConnected, Authenticate,
        AuthNotify, AuthRetry, AuthCallback, AuthChangePassword, AuthProject, AuthLinkSpeed, AuthAck,
        ReAuthenticate, Authenticated, PrepareForCallback, WaitForModemReset, WaitForCallback, Projected,
        StartAuthentication, CallbackComplete, LogonNetwork, SubEntryConnected, SubEntryDisconnected,
        ApplySettings, Interactive, RetryAuthentication, CallbackSetByCaller, PasswordExpired,
        Connected, Disconnected
    }

    public enum RasVpnStrategy { Default, PptpOnly, L2tpOnly, IkeV2Only }

    public enum RasDeviceType { Vpn }

    public enum RasEncryptionType { None, Optional, Require }

    public enum RasPreSharedKey { Client }

    public enum RasProjectionType { IP }

    public class RasException : Exception
    {
        public RasException(string message) : base(message) { }
    }

    public class RasDialException : RasException
    {
        public RasDialException(string message) : base(message) { }
    }

    public class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        public static RasDevice Create(string name, RasDeviceType deviceType)
        {
            return new RasDevice { Name = name, DeviceType = deviceType };
        }
    }

    public class RasEntryOptions
    {
        public bool RemoteDefaultGateway { get; set; }
        public bool RequireChap { get; set; }
        public bool RequireMSChap { get; set; }
        public bool RequireMSChap2 { get; set; }
        public bool SecureLocalFiles { get; set; }
        public bool UsePreSharedKey { get; set; }
    }

    public class RasEntry
    {
        public string Name { get; private set; }
        public string PhoneNumber { get; set; }
        public RasVpnStrategy VpnStrategy { get; private set; }
        public RasDevice Device { get; private set; }
        public RasEncryptionType EncryptionType { get; set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device, bool useRemoteDefaultGateway)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            var entry = new RasEntry { Name = name, PhoneNumber = serverAddress, VpnStrategy = strategy, Device = device };
            entry.Options.RemoteDefaultGateway = useRemoteDefaultGateway;
            return entry;
        }

        /// <summary>
        /// The stand-in dials no IPSec, so the key is not kept.
        /// </summary>
        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            return true;
        }
    }

    public class RasPhoneBook
    {
        public string Path { get; private set; }
        public RasEntryCollection Entries { get; private set; }

        public void Open(string phoneBookPath)
        {
            Path = phoneBookPath;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(phoneBookPath));
            if (!File.Exists(phoneBookPath))
            {
                File.WriteAllText(phoneBookPath, "");
            }
            Entries = new RasEntryCollection(this);
        }

        /// <summary>
        /// The entry's server, read back from the phone book file.
        /// </summary>
        internal static string PhoneNumberOf(string phoneBookPath, string entryName)
        {
            string section = null;
            foreach (string line in File.ReadAllLines(phoneBookPath))
            {
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (section == entryName && line.StartsWith("PhoneNumber="))
                    return line.Substring("PhoneNumber=".Length);
            }
            throw new RasException("The phone book has no entry " + entryName);
        }
    }

    public class RasEntryCollection : System.Collections.ObjectModel.Collection<RasEntry>
    {
        private readonly RasPhoneBook phoneBook;

        internal RasEntryCollection(RasPhoneBook phoneBook)
        {
            this.phoneBook = phoneBook;
        }

        protected override void InsertItem(int index, RasEntry item)
        {
            base.InsertItem(index, item);
            File.AppendAllText(phoneBook.Path, string.Format("[{0}]\nPhoneNumber={1}\nVpnStrategy={2}\nDevice={3}\n",
                item.Name, item.PhoneNumber, item.VpnStrategy, item.Device?.Name));
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public RasConnectionState State { get; internal set; }
        public int ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class DialCompletedEventArgs : EventArgs
    {
        public bool Cancelled { get; internal set; }
        public bool TimedOut { get; internal set; }
        public Exception Error { get; internal set; }
        public bool Connected { get; internal set; }
    }

    public class RasDialer : IDisposable
    {
        /// <summary>
        /// The PPTP port that a dial connects to.
        /// </summary>
        public const int PptpPort = 1723;

        private CancellationTokenSource cancel;

        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }
        public int Timeout { get; set; } = 60000;
        public bool IsBusy { get; private set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public void DialAsync()
        {
            string server = RasPhoneBook.PhoneNumberOf(PhoneBookPath, EntryName);
            IsBusy = true;
            cancel = new CancellationTokenSource();
            CancellationToken token = cancel.Token;
            Task.Run(async () =>
            {
                var result = new DialCompletedEventArgs();
                var client = new TcpClient();
                OnStateChanged(RasConnectionState.OpenPort, 0, null);
                Task connect = client.ConnectAsync(server, PptpPort);
                Task finished = await Task.WhenAny(connect, Task.Delay(Timeout, token));
                if (token.IsCancellationRequested)
                {
                    result.Cancelled = true;
                }
                else if (finished != connect)
                {
                    result.TimedOut = true;
                }
                else if (connect.IsFaulted)
                {
                    OnStateChanged(RasConnectionState.Disconnected, 800, connect.Exception.GetBaseException().Message);
                    result.Error = new RasDialException(connect.Exception.GetBaseException().Message);
                }
                else
                {
                    OnStateChanged(RasConnectionState.PortOpened, 0, null);
                    OnStateChanged(RasConnectionState.Authenticate, 0, null);
                    OnStateChanged(RasConnectionState.Authenticated, 0, null);
                    RasConnection.Add(new RasConnection(EntryName, client));
                    OnStateChanged(RasConnectionState.Connected, 0, null);
                    result.Connected = true;
                }
                if (!result.Connected)
                {
                    client.Close();
                }
                IsBusy = false;
                DialCompleted?.Invoke(this, result);
            });
        }

        public void DialAsyncCancel()
        {
            cancel?.Cancel();
        }

        private void OnStateChanged(RasConnectionState state, int errorCode, string errorMessage)
        {
            StateChanged?.Invoke(this, new StateChangedEventArgs { State = state, ErrorCode = errorCode, ErrorMessage = errorMessage });
        }

        public void Dispose()
        {
            cancel?.Cancel();
        }
    }

    public class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    public class RasIPInfo
    {
        public IPAddress IPAddress { get; internal set; }
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> active = new List<RasConnection>();
        private readonly TcpClient client;

        public string EntryName { get; private set; }

        internal RasConnection(string entryName, TcpClient client)
        {
            EntryName = entryName;
            this.client = client;
        }

        internal static void Add(RasConnection connection)
        {
            lock (active) active.Add(connection);
        }

        /// <summary>
        /// Connections that the server closed are dropped from the list.
        /// </summary>
        public static IEnumerable<RasConnection> GetActiveConnections()
        {
            lock (active)
            {
                foreach (RasConnection dropped in active.Where(c => c.client.Client.Poll(0, SelectMode.SelectRead) && c.client.Available == 0).ToList())
                {
                    dropped.HangUp();
                }
                return active.ToList();
            }
        }

        public RasConnectionStatus GetConnectionStatus()
        {
            // This stub always reports Connected. DotRas asks Windows RAS for the connection's
            // live state.
            return new RasConnectionStatus { ConnectionState = RasConnectionState.Connected };
        }

        public object GetProjectionInfo(RasProjectionType projectionType)
        {
            // This stub ignores projectionType and returns the socket's local address. DotRas
            // returns the projection data for the requested protocol, holding the address assigned
            // over the tunnel.
            return new RasIPInfo { IPAddress = ((IPEndPoint)client.Client.LocalEndPoint).Address };
        }

        public void HangUp()
        {
            lock (active) active.Remove(this);
            client.Close();
        }
    }
}
