/*
 * Starts the application: it takes a named mutex, loads settings into public static fields, looks
 * up the default gateway's IPv4 and MAC address, then builds App and runs it. Settings start as
 * the defaults in setInitialSetting. ReadConfig then overwrites them key by key, first from the
 * file in the program folder and then from the per-user file under local application data. Log
 * appends timestamped lines to a desktop file under a lock, and only while debug logging is on.
 * The "option" value passes through passDecrypt before it is stored.
 */
using System;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace swanbrowser
{
    static class Program
    {
        /// <summary>
        /// Null until getConfigFileName sets it to the desktop folder with a trailing backslash;
        /// Log puts it in front of LOG_FILE.
        /// </summary>
        public static string logDir = null;
        public const string LOG_FILE = "swanbrowser.txt";
        public const string CFG_FILE = "swanbrowser.cfg";
        /// <summary>
        /// Public settings filled in by Main before App is constructed; setInitialSetting gives the
        /// defaults and ReadConfig overrides them.
        /// </summary>
        public static string startPage;
        public static string eaPage;
        public static string exeCommand;
        public static string commandOption;
        public static string autoRdpAddress;
        public static int windowWidth;
        public static int windowHeight;
        public static bool useAddressBar;
        public static bool startRemoteDesktop;
        public static bool wolRemoteDesktop;
        /// <summary>
        /// Not reset by setInitialSetting, so it stays at the bool default false unless a config
        /// sets it.
        /// </summary>
        public static bool javaConsoleRedirect;
        public static string javaConsoleFileName;
        /// <summary>
        /// Filled by SetGatewayAddress after the configs are read; the MAC is "unknown" when no
        /// IPv4 gateway or no arp entry is found.
        /// </summary>
        public static string gatewayIPAddress = null;
        public static string gatewayMacAddress = null;
        public static bool useDebugLog;
        public static bool setRDPWindowFocus;

        public const string MUTEX_NAME = "prilerio_smpclient_check";

        /// <summary>
        /// Held for the whole of Main and closed only after app.Run returns.
        /// </summary>
        public static Mutex smpClientCheck = null;
        /// <summary>
        /// Created at the start of Main; Log locks on it, so Log must not run with debug logging on
        /// before that point.
        /// </summary>
        private static object logLockObj = null;

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The mutex is owned only when this instance created it (another instance may hold it);
            // Main releases it only after app.Run returns, so an exception in between leaves it unreleased.
            bool mutexOwned;
            smpClientCheck = new Mutex(true, MUTEX_NAME, out mutexOwned);
            logLockObj = new object();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            setInitialSetting();
            // Settings are applied in order, so a key in the profile config overrides the same key
            // in the config beside the program, which overrides the defaults; a missing file
            // leaves earlier values untouched.
            // getConfigFileName also sets logDir, so it is called before the first config is read.
            string profileConfig = getConfigFileName();
            ReadConfig(Application.StartupPath + "\\" + CFG_FILE);
            ReadConfig(profileConfig);

            // Runs after both configs are read; when a gateway exists this starts arp and blocks
            // until it exits.
            SetGatewayAddress();

            Log("new App");
            App app = new App();

            Log("app.Run");
            app.Run();

            Log("app.Main finished");
            if (mutexOwned)
                smpClientCheck.ReleaseMutex();
            smpClientCheck.Close();
        }

        public static void Log(string mes)
        {
            // Both configs can turn debugging on, so messages before that point are dropped.
            if (useDebugLog == false)
                return;

            // The lock keeps lines from concurrent callers whole; each append opens and closes the
            // file.
            lock (logLockObj)
            {
                string s = DateTime.Now.ToString() + " " + mes;
                try
                {
                    File.AppendAllText(logDir + LOG_FILE, s + Environment.NewLine);
                }
                catch (Exception e)
                {
                    // Logging is switched off before the message box, so a failing log file
                    // reports once instead of on every call.
                    useDebugLog = false;
                    MessageBox.Show("ログファイルに書き込みできません"+"\r\n"+e.Message, "ERROR");
                }
            }
        }

        private static string GetMacAddress(string ipaddr)
        {

            // Runs "arp -a" through the command interpreter with no window and captures its text
            // output.
            Process p = new Process()
            {
                StartInfo =
                {
                    FileName = Environment.GetEnvironmentVariable( "ComSpec" ),// CMDプロンプトのパス
                    UseShellExecute = false,// シェル機能を使用しない
                    RedirectStandardOutput = true,// 標準出力をリダイレクト
                    RedirectStandardInput = false,// 標準入力はリダイレクトしない
                    CreateNoWindow = true,// コンソール・ウィンドウを開かない
                    Arguments = "/c arp -a"   // 引数
                }
            };
            p.Start();

            // Reading all output before WaitForExit keeps the child from stalling on a full output
            // pipe.
            string result = p.StandardOutput.ReadToEnd();

            p.WaitForExit();
            p.Close();

            int pos = result.IndexOf(ipaddr);
            string mac = "unknown";

            if (0 <= pos)
            {
                pos += ipaddr.Length;
                mac = result.Substring(pos + 1).Trim();
                pos = mac.IndexOf(" ");
                if (0 <= pos)
                    mac = mac.Substring(0, pos);
            }
            return mac;
        }


        private static void SetGatewayAddress()
        {
            gatewayIPAddress = null;
            gatewayMacAddress = null;
            // Picks the first non-IPv6 gateway in interface order; the inner break ends the
            // address loop and the check below ends the interface loop.
            foreach (NetworkInterface f in NetworkInterface.GetAllNetworkInterfaces())
            {
                GatewayIPAddressInformationCollection a = f.GetIPProperties().GatewayAddresses;
                if (0 < a.Count)
                {
                    foreach (GatewayIPAddressInformation g in a)
                    {
                        if (g.Address.AddressFamily != AddressFamily.InterNetworkV6)
                        {
                            gatewayIPAddress = g.Address.ToString();
                            break;
                        }
                    }
                }
                if (gatewayIPAddress != null)
                    break;
            }

            // Without a gateway no arp lookup is run.
            if (gatewayIPAddress == null)
            {
                gatewayMacAddress = "unknown";
                return;
            }

            gatewayMacAddress = GetMacAddress(gatewayIPAddress);
        }

        static private string getConfigFileName()
        {
            // Creates the per-user folder if needed, so the returned path's directory exists even
            // when the file does not.
            string config_dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            config_dir += "\\prilerio";
            if (Directory.Exists(config_dir) == false)
                Directory.CreateDirectory(config_dir);

            // Sets logDir as a side effect, which is why Main calls this before any config is
            // read.
            logDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            logDir+="\\";

            config_dir += "\\"+CFG_FILE;
            return config_dir;

        }

        static private void setInitialSetting()
        {
            startPage = "https://portal.example/";
            eaPage = "ea-exclient.html";
            exeCommand = "javaw.exe";
            commandOption = "-m com.prilerio.smpclient/com.prilerio.smpclient.SMPClient";
            windowWidth = 800;
            windowHeight = 700;
            useAddressBar = true;
            startRemoteDesktop = false;
            wolRemoteDesktop = false;
            autoRdpAddress = null;
            javaConsoleFileName = "";
            setRDPWindowFocus = true;
            useDebugLog = false;
        }

        /// <summary>
        /// passDecrypt cycles these eight bytes over the decoded data.
        /// </summary>
        private static byte[] cryptKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        private static string passDecrypt(string enc_str)
        {
            // Config values use '*' in place of Base64 '=' padding, so it is put back before
            // decoding.
            string e_mod =  enc_str.Replace('*', '=');

            string dec_str;

            try
            {
                byte[] Ary = System.Convert.FromBase64String(e_mod);
                for (int i = 0; i < Ary.Length; i++)
                {
                    // Each byte is XORed with key byte i & 7, so the key repeats every eight
                    // bytes.
                    Ary[i] = (byte)(Ary[i] ^ cryptKey[i & 7]);
                }
                dec_str = System.Text.Encoding.ASCII.GetString(Ary);
            }
            catch (Exception e)
            {
                // On a Base64 error the raw config text is used unchanged and the error is logged.
                dec_str = enc_str;
                Log("passDecrypt exception: " + e.Message);
            }

            return dec_str ;

        }


        static private void ReadConfig(string conf_file)
        {
            StreamReader sr = null;
            try
            {
                // Read as Shift_JIS. Any exception stops reading at that line, but values already
                // set are kept. Such exceptions include a missing file, a known key without '=',
                // and a non-numeric width. Unknown keys are ignored, and a repeated key keeps its
                // last value.
                sr = new StreamReader(conf_file, System.Text.Encoding.GetEncoding("Shift_JIS"));
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // The key ends at the first '='; the value is the whole remainder.
                    string[] s = line.Split(new Char[] { '=' }, 2);

                    string id = s[0].Trim();
                    switch (id)
                    {
                        case "startpage":
                            startPage = s[1].Trim();
                            break;

                        case "eapage":
                            eaPage = s[1].Trim();
                            break;

                        case "command":
                            exeCommand = s[1].Trim();
                            break;

                        case "option":
                            // Gives the same trimmed remainder as s[1], which then goes through
                            // passDecrypt.
                            int os = line.IndexOf('=');
                            commandOption = passDecrypt( line.Substring(os + 1).Trim() ) ;
                            break;

                        case "width":
                            windowWidth = int.Parse(s[1].Trim());
                            break;

                        case "height":
                            windowHeight = int.Parse(s[1].Trim());
                            break;

                        case "addrbar":
                            // Case-sensitive substring test: any value without "false" enables the
                            // bar, so "False" or "no" both give true.
                            useAddressBar = s[1].Trim().IndexOf("false") < 0;
                            break;

                        case "startrdp":
                            // True only if the value contains lowercase "true", so "True" or "yes"
                            // give false; the same test is used for the other flags below.
                            startRemoteDesktop = 0 <= s[1].Trim().IndexOf("true");
                            break;

                        case "wolrdp":
                            wolRemoteDesktop = 0 <= s[1].Trim().IndexOf("true");
                            break;

                        case "autordp":
                            autoRdpAddress = s[1].Trim();
                            break;

                        case "rdpwinfocus":
                            setRDPWindowFocus = 0 <= s[1].Trim().IndexOf("true");
                            break;

                        case "debug":
                            useDebugLog = 0 <= s[1].Trim().IndexOf("true");
                            break;

                        case "consoleredirect":
                            javaConsoleRedirect = 0 <= s[1].Trim().IndexOf("true");
                            break;

                        case "consolefile":
                            javaConsoleFileName = s[1].Trim();
                            // An empty value becomes sb_console.txt on the desktop.
                            if ( 0 >= javaConsoleFileName.Length )
                                javaConsoleFileName = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\" + "sb_console.txt";

                            // The exact value "OnDemand" selects an OnDemand subfolder of the
                            // desktop instead; any other text is used as the path.
                            if (javaConsoleFileName.Equals("OnDemand"))
                                javaConsoleFileName = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\OnDemand\" + "sb_console.txt";

                            break;
                    }

                }

            }
            catch (Exception e) 
            {
                // This message is logged for every exception, not only a missing file.
                Log("ReadConfig: " + conf_file + " not found");
                Log("Exception: " + e.Message);
                Console.WriteLine("ReadConfig  no file");
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }

        }
    }

}
