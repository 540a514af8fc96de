using System.IO;
using System.Linq;
using System.Text;

namespace ZenmeVan.ViewModel
{
    /// <summary>
    /// Numbers are what the client and server exchange, so inserting or reordering members shifts
    /// every implicit value after it.
    /// </summary>
    public enum SproxyCmd
    {
        CLIENT_CMD_LOGIN = 1,
        CLIENT_CMD_LOGIN_OK,
        CLIENT_CMD_ALEADY_LOGGEDIN,
        CLIENT_CMD_LOGIN_FAIL,
        CLIENT_CMD_SESSION_START,
        CLIENT_CMD_GETSTATICIPLIST,
        CLIENT_CMD_GETDYNAMICIPLIST,
        CLIENT_CMD_SETSTATICIPLIST,
        CLIENT_CMD_SETDYNAMICIPLIST,
        CLIENT_CMD_INVALIDCONN,
        CLIENT_CMD_DYNAMIC_EXPIRE,
        /// <summary>
        /// Codes 12 and 13 are skipped.
        /// </summary>
        CLIENT_CMD_STATIC_REFRESH = 14,
        CLIENT_CMD_DYNAMIC_REFRESH = 15,
        /// <summary>
        /// Continues from 15, so SERVER_KILL is 16 and SERVER_KILL_MSG is 29.
        /// </summary>
        CLIENT_CMD_SERVER_KILL,
        CLIENT_CMD_SETSTATIC_END,
        CLIENT_CMD_SETDYNAMIC_END,
        CLIENT_CMD_STATIC_TRUNCATE,
        CLIENT_CMD_DYNAMIC_TRUNCATE,
        CLIENT_CMD_SOCKET_CHECK,
        CLIENT_CMD_SOCKET_PING,
        CLIENT_CMD_SOCKET_PONG,
        CLIENT_CMD_DYNAMIC_KILL,
        CLIENT_CMD_DEXPIRE_UPDATE,
        CLIENT_CMD_GET_MEMO,
        CLIENT_CMD_SET_MEMO,
        CLIENT_CMD_SET_MEMO_LIST,
        CLIENT_CMD_SERVER_KILL_MSG,

        // Exceptional
        CLIENT_CMD_DISCONNECTED = 50,   // disconnected from proxy server
        /// <summary>
        /// Becomes 51; FAIL_CONNECT is 52.
        /// </summary>
        CLIENT_CMD_TRY_CONNECT,
        CLIENT_CMD_FAIL_CONNECT,
    }


    /// <summary>
    /// The control service's framing, for the VPN's Svpn session and the proxy session alike:
    /// the command's number as a 32-bit integer, then its fields joined by tabs as one
    /// length-prefixed UTF-8 string.
    /// </summary>
    public static class SproxyFrame
    {
        public static void Write(Stream stream, SproxyCmd cmd, params string[] fields)
        {
            lock (stream)
            {
                var writer = new BinaryWriter(stream, Encoding.UTF8, true);
                writer.Write((int)cmd);
                writer.Write(string.Join("\t", fields));
                writer.Flush();
            }
        }

        /// <summary>
        /// Throws EndOfStreamException once the other side has closed.
        /// </summary>
        public static SproxyCmd Read(Stream stream, out string[] fields)
        {
            var reader = new BinaryReader(stream, Encoding.UTF8, true);
            var cmd = (SproxyCmd)reader.ReadInt32();
            fields = reader.ReadString().Split('\t');
            return cmd;
        }
    }
}
