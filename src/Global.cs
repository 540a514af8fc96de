using ZenmeVan.DialogControls;
using ZenmeVan.Util;
using ZenmeVan.Util.Ini;
using ZenmeVan.VPNTool;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace ZenmeVan
{
    public class Global
    {
        public static string TASK_NAME = "ObmeVio_Logon_START";
        public static string INIFILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\ObmeVio.ini";
        public static string CHECKED_IP_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\CheckedIpList.json";
        public static string USED_IP_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\UsedIpList.json";
        public static string WEBVIEW_INSTALL_FILE = Path.GetTempPath() + "MicrosoftEdgeWebview2Setup.exe";
        public static string PAY_ACTION_URL = "https://www.vpn-portal.example/service/myip/pay_gate.php";
        public static string CHAT_ACTION_URL = "https://www.vpn-portal.example/app_channeltalk.php";
        public static string JOIN_ACTION_URL = "https://www.vpn-portal.example/service/myip/myip_register.php";
        public static string FINDPASS_ACTION_URL = "https://www.vpn-portal.example/service/myip/myip_password_lost.php";
        public static string REMOTE_365_ACTION_URL = "https://remote-support.example";
        public static string BOTTOM_BANNER_IMAGE_URL = "pack://application:,,,/ObmeVio;component/Resources/obmevio_cs_banner.jpg";
        public static string BOTTOM_BANNER_ACTION_URL = "https://www.vpn-portal.example";
        public static JObject PRODUCT_INFO = new JObject();
        public static JArray STATIC_SERVER_LIST = new JArray();
        public static JArray PREMIUM_SERVER_LIST = new JArray();        
        public static IniFile CONFIG = new IniFile();
        public static string HostKey = "OBMEVIO";
        public static VPN vpn = null;
        public static ViewModel.SproxyConnect sproxy = null;
        public static string appGuid = "";
        public static Logger log = null;
        
        public static RestApiClient restApi = new RestApiClient();
        public static ViewModel.MainViewModel mainViewModel = null;

        public static void WriteDefaultConfig()
        {
            CONFIG["Entry"]["AccessToken"] = "";
            CONFIG["Entry"]["RefreshToken"] = "";
            CONFIG["Option"]["VPN"] = "PPTP";
            CONFIG["Option"]["IsMulti"] = false; //멀티IP 상태 값 
            CONFIG["Option"]["ProxySortMethod"] = "랜덤"; //프록시 IP 정렬 방식
            CONFIG["Option"]["VPNSortMethod"] = "랜덤"; //VPN IP 정렬 방식
            CONFIG["Option"]["VPNAutoChange"] = false; //VPN 자동변경
            CONFIG["Option"]["VPNAutoChangeMin"] = 1; //VPN 자동변경 시간(분)
            CONFIG["Option"]["BootStart"] = false; //OS 부팅시 자동 실행
            CONFIG["Option"]["UseIpChangeHotKey"] = false; //IP 변경 단축키 사용 
            CONFIG["Option"]["IpChangeHotKey"] = "C"; //IP 변경 단축키 

            CONFIG.Save(INIFILE, FileMode.Create);
        }

        public static void ReadConfig()
        {
            CONFIG.Load(INIFILE, false);            
        }

        public static void SaveConfig()
        {
            CONFIG.Save(INIFILE, FileMode.Create);            
        }

        public static async Task<bool> ChkWebViewRuntimeDownload(String file_path)
        {
            bool webview_install_result = false;

            if (!CheckInstallWebview2Runtime())
            {                
                Global.log.Information("웹뷰 런타임 다운로드 및 설치 시작");
                await MainWindow._Dispatcher.Invoke(async () =>
                {
                    var result = await DialogHost.Show(new WebViewDownloadControl("웹뷰 런타임 다운로드", file_path), "MainWindow");

                    if (result != null)
                    {
                        webview_install_result = (Boolean)result;
                    }
                });
            }

            return webview_install_result;
        }

        public static bool CheckInstallWebview2Runtime()
        {
            bool install_yn = false;
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {                
                return install_yn;
            }
            string clientsKey;

            if (Environment.Is64BitOperatingSystem)
            {
                clientsKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(clientsKey))
                {
                    if (key != null && key.GetValue("pv") != null)
                    {
                        install_yn = true;
                    }
                }
            }
            else
            {
                clientsKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(clientsKey))
                {
                    if (key != null && key.GetValue("pv") != null)
                    {
                        install_yn = true;
                    }
                }
            }

            return install_yn;
        }

        public static bool CertInstall()
        {
            string CertString = "-----BEGIN CERTIFICATE-----\n" +
"MIIDKjCCAhKgAwIBAgIIeVixNeiE+WEwDQYJKoZIhvcNAQELBQAwMzELMAkGA1UE\n" +
"BhMCS1IxDjAMBgNVBAoTBWhhaWlwMRQwEgYDVQQDEwtoYWlvbm5ldCBDQTAeFw0x\n" +
"ODEwMTIwMTQxNDlaFw0zODEwMDcwMTQxNDlaMDMxCzAJBgNVBAYTAktSMQ4wDAYD\n" +
"VQQKEwVoYWlpcDEUMBIGA1UEAxMLaGFpb25uZXQgQ0EwggEiMA0GCSqGSIb3DQEB\n" +
"AQUAA4IBDwAwggEKAoIBAQCrlivsmmGWli+Tnsl7GpFrxEpi2QhIZAvA1ANhuPi2\n" +
"jzBjed3qHP5PSo9/Jwfhz4FERI6i/I9Pvc+gM4iJVdUNKWrQqyO2YxpIpo5QMCSQ\n" +
"pZebgEEMk8GvMDLFI1l1Fd/H7I9vp/mKVLWVmN47SZOQ8KmdWuXVx9BLE9AzBZOn\n" +
"1ndZ2uJpUF6TSrzA9pLPx7voC9i1prI0QBNbXZ1q/hLi2gP9IcFboHMR2ynkmo5I\n" +
"YXMzkuGffkJJP0gQZ8jz/FNJYr5Y0LGriI7uy2BFEs1E+7QbZHYlXftm4NA/pRZz\n" +
"falvMZ4umo9eKiXqqIxbXr6pTLHj2TKBRmv2ovoPn/WFAgMBAAGjQjBAMA8GA1Ud\n" +
"EwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgEGMB0GA1UdDgQWBBT4TILACXPlh9Qb\n" +
"10D2M3gQnTyjqDANBgkqhkiG9w0BAQsFAAOCAQEAIXHO0/hbjcSvlyMioZ0MLfhZ\n" +
"GB6tPc9YIMxvpR5KwLU61HSAgrF7S3/fw1bCxHcuKILOjrhyFLv1vWVlv+Ok+CgO\n" +
"RD18ZbgDb4+sOwQfu7mz5XSNHMMbLbzmxpwgCrqOAcVoH/JRt/rDXWwj7VQJxw/Q\n" +
"ButdeimmXhKD4gdXI3MDBmE7tmpZjkbNLuGXGqSCs8S5vhkCIt7nSRz1xeVVFOBX\n" +
"QpKr1BlelcbYMX4a6xZ8f36HHcOxzoFwwKH6PMruHNsacpYGI48ZgB8xQKUPk6My\n" +
"0YJeOGKw+jhfluVcGTV4vHSmubQJYeI8dLnuCNPEx2he0rIeJMDXg0IImCQ/iQ==\n" +
"-----END CERTIFICATE-----" + "\n";

            try
            {
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2 cert = new X509Certificate2(Encoding.UTF8.GetBytes(CertString));
                store.Add(cert);
            }
            catch (Exception e)
            {
                log.Information(e.ToString());
                return false;
            }

            return true;
        }

        public static string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    return rk == null ? "" : (string)rk.GetValue(key);
                }
            }
            catch
            {
                return "";
            }
        }

        public static string FriendlyName()
        {
            return HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        }

        public static bool TapInstall()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            if (!interfaces.Any(x => x.Description.StartsWith("TAP-Windows Adapter V9")))
            {
                string cmdLine = "";
                string cmdArgs = "";
                if (Environment.Is64BitOperatingSystem)
                {
                    cmdLine = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\openvpn64\tapinstall.exe" + "\"";
                    cmdArgs = "install";
                    cmdArgs += " " + "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\openvpn64\OemVista.inf" + "\"";
                    cmdArgs += " tap0901";
                    Console.WriteLine(cmdLine + " " + cmdArgs);
                }
                else
                {
                    cmdLine = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\openvpn32\tapinstall.exe" + "\"";
                    cmdArgs = "install";
                    cmdArgs += " " + "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\openvpn32\OemVista.inf" + "\"";
                    cmdArgs += " tap0901";
                }

                try
                {
                    using (var process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo()
                        {
                            FileName = cmdLine.Replace(@"\", @"\\"),
                            Arguments = cmdArgs.Replace(@"\", @"\\"),
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Verb = "runas"
                        };
                        process.Start();
                        process.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    log.Information(ex.ToString());
                }

                if (!NetworkInterface.GetAllNetworkInterfaces().Any(x => x.Description.StartsWith("TAP-Windows Adapter V9")))
                {
                    return false;
                }
            }
            else
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("select * from Win32_SystemDriver" + " where Name='tap0901'");
                ManagementObjectCollection queryCollection = query.Get();

                foreach (ManagementObject m in queryCollection)
                {
                    if ((m["Description"] != null && m["Description"].ToString().StartsWith("TAP-Windows Adapter V9"))
                        && !FileVersionInfo.GetVersionInfo(m["PathName"].ToString().Replace(@"\system32\", @"\Sysnative\")).FileVersion.Contains("9.24.2")
                        )
                    {
                        string cmdLine = "";
                        string cmdArgs = "";
                        if (Environment.Is64BitOperatingSystem)
                        {
                            cmdLine = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\openvpn64\tapinstall.exe" + "\"";
                            cmdArgs = "update";
                            cmdArgs += " " + "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\openvpn64\OemVista.inf" + "\"";
                            cmdArgs += " tap0901";
                        }
                        else
                        {
                            cmdLine = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\openvpn32\tapinstall.exe" + "\"";
                            cmdArgs = "update";
                            cmdArgs += " " + "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\openvpn32\OemVista.inf" + "\"";
                            cmdArgs += " tap0901";
                        }

                        using (var process = new Process())
                        {
                            process.StartInfo = new ProcessStartInfo()
                            {
                                FileName = cmdLine.Replace(@"\", @"\\"),
                                Arguments = cmdArgs.Replace(@"\", @"\\"),
                                WindowStyle = ProcessWindowStyle.Hidden,
                                Verb = "runas"
                            };
                            process.Start();
                            process.WaitForExit();
                        }

                        queryCollection = query.Get();
                        foreach (ManagementObject x in queryCollection)
                        {
                            if ((x["Description"] != null && x["Description"].ToString().StartsWith("TAP-Windows Adapter V9"))
                    && !FileVersionInfo.GetVersionInfo(x["PathName"].ToString().Replace(@"\system32\", @"\Sysnative\")).FileVersion.Contains("9.24.2")
                    )
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        public static string SHA256Hash(string data)
        {
            SHA256Managed crypt = new SHA256Managed();
            String hash = String.Empty;
            byte[] hashBytes = crypt.ComputeHash(Encoding.ASCII.GetBytes(data), 0, Encoding.ASCII.GetByteCount(data));
            foreach (byte hashByte in hashBytes)
                hash += hashByte.ToString("x2");
            return hash;
        }

        public static string HumanReadableTraffic(long traffic)
        {
            int divider = 1024;
            int depth = Math.Max(0, Math.Min((int)(Math.Log(traffic) / Math.Log(divider)), 3));
            double display_traffic = traffic / Math.Pow(divider, depth);
            switch (depth)
            {
                case 0: //BYTE
                    return String.Format("{0:N0} B", display_traffic);
                case 1: //KB
                    return String.Format("{0:N1} KB", display_traffic);
                case 2: //MB
                    return String.Format("{0:N1} MB", display_traffic);
                default: //GB
                    return String.Format("{0:N1} GB", display_traffic);
            }
        }

        public static void LogInit()
        {
            log = new LoggerConfiguration()
                        .MinimumLevel.Information()
                        .WriteTo.File(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\logs\log.txt", rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true)
                        .CreateLogger();
        }

        public static string getRegistryString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    return rk == null ? "" : (string)rk.GetValue(key);
                }
            }
            catch
            {
                return "";
            }
        }

        public static void setRegistryString(string path, string key, string val)
        {
            try
            {
                using (var regKey = Registry.LocalMachine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    regKey.SetValue(key, val, RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                log.Information(e.ToString());
            }
        }

        public static string getGuid()
        {
            string guid = getRegistryString("SOFTWARE\\ObmeVio", "GUID");
            if (guid == null || guid.Length == 0)
            {
                try
                {
                    guid = Guid.NewGuid().ToString();
                    setRegistryString("SOFTWARE\\ObmeVio", "GUID", guid);
                }
                catch (Exception e)
                {
                    log.Information(e.ToString());
                }
            }
            return guid;
        }

        public static async Task ChkProgramUpdate()
        {
            try
            {
                JObject version = await restApi.getLastVersion();

                if (version != null)
                {
                    JToken result;
                    string server_version = (version.TryGetValue("version", out result) ? result.ToString() : "");
                    string download_url = (version.TryGetValue("download_url", out result) ? result.ToString() : "https://www.vpn-portal.example/service/myip/ProxyInstall.exe");
                    string current_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    if (server_version.Length > 0)
                    {
                        Version parsed_server_version;
                        bool is_newer = Version.TryParse(server_version, out parsed_server_version)
                            ? parsed_server_version > Assembly.GetExecutingAssembly().GetName().Version
                            : server_version.CompareTo(current_version) > 0;
                        if (is_newer)
                        {
                            log.Information("프로그램 업데이트");                            
                            await MainWindow._Dispatcher.Invoke(async () =>
                            {
                                var exeCmd = Environment.GetCommandLineArgs();
                                String argsOfMyApp = "";
                                for (int i = 1; i < exeCmd.Length; i++)
                                {
                                    if (i > 1)
                                    {
                                        argsOfMyApp += " ";
                                    }
                                    argsOfMyApp += exeCmd[i];
                                }

                                await DialogHost.Show(
                                        new UpdateDownloadControl("설치파일 다운로드", download_url, argsOfMyApp),
                                        "MainWindow");
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Information(e.ToString());
            }
        }
    }
}
