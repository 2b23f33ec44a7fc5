/*
 * These tests hand App's navigation handlers HtmlPage documents and check what the program does
 * with them: it rewrites page scripts, starts the SMP client and passes it settings, handles the
 * WOL page, and sends the setsmp setting by UDP. Each test first sets the static Program fields it
 * depends on, mostly after Reach.InitialSetting has reset the defaults. Tests don't run in
 * parallel, so these shared fields and the fixed UDP ports are never contended.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using mshtml;
using Xunit;

namespace swanbrowser.Tests {
	public class PageTests {
		/// <summary>
		/// Three pieces are expected to change: the cookie value ie becomes swanbrowser,
		/// writelogparam=param-orig-string becomes macaddr= followed by the gateway MAC, and
		/// areabe_smp_wait_off becomes areabe_smp_wait_on.
		/// </summary>
		const string SCRIPT = "document.cookie = \"SwanstorBrowser=ie\";\nxhr.open(\"GET\", \"/http://localhost:4443/?writelogparam=param-orig-string\", true);\nvar waitSmpClientConnection = \"areabe_smp_wait_off\";";

		/// <summary>
		/// The handlers take the URL as a ref object, as the browser event delegates do, so the
		/// string is first copied into a local that can be passed by ref.
		/// </summary>
		static void Navigated(App app, HtmlPage page, string url) {
			object u = url;
			app.NavigateComplete(page, ref u);
		}

		static void Completed(App app, HtmlPage page, string url) {
			object u = url;
			app.DocumentComplete(page, ref u);
		}

		[Fact]
		public void ScriptIsRewrittenForThisBrowserAndWaitMode() {
			Program.gatewayMacAddress = "02-00-00-00-00-01";
			App app = new App();
			// HtmlPage lists elements in document order, so item(0) is the head script that holds
			// SCRIPT, and the body script is not checked.
			HtmlPage page = new HtmlPage("<html><head><script>" + SCRIPT + "</script></head><body><script>var x = 1;</script></body></html>");
			Navigated(app, page, "https://host/top.html");
			string s = page.getElementsByTagName("script").item(0).innerHTML;
			Assert.Equal(SCRIPT.Replace("SwanstorBrowser=ie", "SwanstorBrowser=swanbrowser").Replace("writelogparam=param-orig-string", "macaddr=02-00-00-00-00-01").Replace("_off", "_on"), s);
			Assert.True((bool)Reach.Get(app, "smpClientWaitMode"));
			Assert.Equal("https://host/top.html", Reach.Get(app, "navigatePage"));

			// With a fresh App, a page that carries none of the three markers keeps its script
			// unchanged and leaves wait mode off; a cookie value other than ie is not rewritten.
			App plain = new App();
			page = new HtmlPage("<script>var x = \"SwanstorBrowser=chrome\";</script>");
			Navigated(plain, page, "https://host/other.html");
			Assert.Equal("var x = \"SwanstorBrowser=chrome\";", page.getElementsByTagName("script").item(0).innerHTML);
			Assert.False((bool)Reach.Get(plain, "smpClientWaitMode"));
		}

		[Fact]
		public void EaPageStartsSmpClientWhichTakesStatusAndSettings() {
			Reach.InitialSetting();
			Uri startup = new Uri(Application.StartupPath + "/");
			Program.exeCommand = Uri.UnescapeDataString(startup.MakeRelativeUri(new Uri(Path.Combine(Reach.Root, "stubs/smpclient/bin/Debug/net48/smpclient.exe"))).ToString());
			Program.commandOption = "-opt";
			Program.startRemoteDesktop = true;
			Program.autoRdpAddress = "rdphost";
			Program.javaConsoleRedirect = true;
			App app = new App();
			try {
				// A page with no config_string element must not start a process.
				Completed(app, new HtmlPage("<p>no config</p>"), "https://host/ea-exclient.html");
				Assert.Null(Reach.Get(app, "smpclientProcess"));

				// No consolefile line: the default leaves the output unwritten.
				HtmlPage ea = new HtmlPage("<span id=\"config_string\"> cfg1 </span>");
				Completed(app, ea, "https://host/ea-exclient.html");
				Reach.Set(app, "udpReceive", new UdpClient(new IPEndPoint(IPAddress.Loopback, 4447)));
				// Asked again until the stand-in listens, as App.Run's loop does.
				Assert.Contains(true, Enumerable.Range(0, 5).Select(ix => (bool)Reach.Call(app, "CheckSmpStatus")));

				Program.javaConsoleFileName = Path.GetTempFileName();
				Completed(app, ea, "https://host/ea-exclient.html");
				// Each line in the console file starts with a timestamp and two spaces. The config
				// text " cfg1 " shows up trimmed after rdp: and is followed by autoRdpAddress.
				// DateTime.Parse throws, and the test fails, when that prefix isn't a date.
				string args = WaitForLine(Program.javaConsoleFileName, "args: ");
				Assert.EndsWith("  args: -opt rdp:cfg1 rdphost", args);
				DateTime.Parse(args.Substring(0, args.IndexOf("  args: ")));

				Completed(app, new HtmlPage("<b id=dest>dest1</b><b id=lpbk>127.0.0.2</b><b id=port>5900</b>"), "file://swanstor/ssroot/setsmp.cgi");
				Assert.EndsWith("  setting: TCP:127.0.0.2:5900:dest1:", WaitForLine(Program.javaConsoleFileName, "setting: "));
			} finally {
				Reach.Call(app, "StopSmpProcess");
				app.Dispose();
			}
		}

		/// <summary>
		/// Polls up to 100 times, 100 ms apart, for about ten seconds. On timeout it returns an
		/// empty string, so the caller's assertion fails and the test doesn't hang.
		/// </summary>
		static string WaitForLine(string file, string text) {
			for (int ix = 0; ix < 100; ix++) {
				// Shared for writing: otherwise Mono refuses the program's own append while this process reads the file.
				using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
					string line;
					while ((line = reader.ReadLine()) != null) {
						if (0 <= line.IndexOf(text))
							return line;
					}
				}
				Thread.Sleep(100);
			}
			return "";
		}

		[Fact]
		public void WolPageRefusesHostWithBlankAndIsLeftAloneWithoutWolrdp() {
			Reach.InitialSetting();
			Program.useDebugLog = true;
			// logDir serves as a file-name prefix: LOG_FILE is appended after the GUID and dash,
			// so each run writes its own log in the temp folder.
			Program.logDir = Path.GetTempPath() + Guid.NewGuid() + "-";
			string log = Program.logDir + Program.LOG_FILE;
			HtmlPage page = new HtmlPage("<div id=\"wol_data\">host name</div>");
			Completed(new App(), page, "https://host/wolboot.html");
			// Without wolRemoteDesktop the page is not handled at all, so nothing about it is
			// logged.
			Assert.DoesNotContain("wolboot page", File.ReadAllText(log));

			Program.wolRemoteDesktop = true;
			Completed(new App(), page, "https://host/wolboot.html");
			Assert.Contains("ConnectRemoteDesktop invalid host: host name", File.ReadAllText(log));
			// Reset because Program's fields are static and stay set for the tests that run after
			// this one.
			Program.useDebugLog = false;
		}

		[Fact]
		public void SetsmpPageSendsSettingUnlessAFieldIsError() {
			Reach.InitialSetting();
			// Binds the address the SMP client would use, so App's sends arrive here. The timeout
			// makes Receive throw after 5 s instead of blocking.
			using (UdpClient smp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.255.255.254"), 4446))) {
				smp.Client.ReceiveTimeout = 5000;
				Completed(new App(), new HtmlPage("<b id=dest>ERROR</b><b id=lpbk>127.0.0.2</b><b id=port>5900</b>"), "file://swanstor/ssroot/setsmp.cgi");
				Completed(new App(), new HtmlPage("<b id=dest>dest1</b><b id=lpbk>127.0.0.2</b><b id=port>5900</b>"), "file://swanstor/ssroot/setsmp.cgi");
				IPEndPoint ep = null;
				// The ERROR page sent nothing, so the first message is from the second page.
				// Available being 0 after 300 ms shows that only one message came.
				Assert.Equal("TCP:127.0.0.2:5900:dest1:", Encoding.ASCII.GetString(smp.Receive(ref ep)));
				Thread.Sleep(300);
				Assert.Equal(0, smp.Available);
			}
		}
	}
}
