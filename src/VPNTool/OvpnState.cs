/*
 * Holds one VPN state record: a time, name, description and two IP strings. Parse builds it from a
 * comma-separated line.
 */
using System;
using System.Globalization;

namespace ZenmeVan.VPNTool
{
	public class OvpnState
    {
        public DateTime Time { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalIp { get; set; }
        public string RemoteIp { get; set; }

        public OvpnState(DateTime time, string name, string description, string localIp, string remoteIp)
        {
            Time = time;
            Name = name;
            Description = description;
            LocalIp = localIp;
            RemoteIp = remoteIp;
        }
        
        /// <summary>
        /// Splits on commas and reads the first five fields; any fields after the fifth are
        /// ignored. Fewer than five fields throws IndexOutOfRangeException, and a non-integer first
        /// field throws FormatException. For example, "10, CONNECTED,SUCCESS,a,b" gives a Time of
        /// 1970-01-01 00:00:10 with Kind Unspecified, and the Name "CONNECTED". Trim removes only
        /// spaces, not tabs or line endings.
        /// </summary>
        public static OvpnState Parse(string line)
        {
            if (line == null)
                throw new ArgumentNullException("line");

            string[] s = line.Split(',');

            return new OvpnState(
                new DateTime(1970, 1, 1).AddSeconds(int.Parse(s[0], CultureInfo.InvariantCulture)),
                s[1].Trim(' '),
                s[2].Trim(' '),
                s[3].Trim(' '),
                s[4].Trim(' '));
        }
    }
}
