/*
 * Drives an Internet Explorer COM window and reacts to its page events to start a helper process,
 * open remote desktop sessions and send UDP settings. Run shows a waiting dialog while createIE
 * builds the browser object on a worker thread and checkIEInitialize closes the dialog once that
 * attempt ends. Run then wires the browser events, opens the start page and pumps messages until
 * endFlag is set. NavigateComplete rewrites the first script block of pages, and DocumentComplete
 * acts on the page URL. smpClientWaitMode, smpClientWaitFinished and navigatePage carry a one-time
 * wait request from NavigateComplete to Run's loop, which reloads that page once the helper
 * reports ready.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace swanbrowser {
	public class App : IDisposable {

		/// <summary>
		/// Holds the last exception text from creating the browser object; Run shows it if every
		/// attempt failed.
		/// </summary>
		string exceptionMessage = "";
		/// <summary>
		/// Set by OnQuit or by a failed helper start; Run's loop exits when it becomes true.
		/// </summary>
		private bool endFlag = false;
		private Process smpclientProcess = null;
		private int ieExceptionCount = 0;
		/// <summary>
		/// Becomes true when createIEMain's retry loop ends, whether or not ieObject was created,
		/// so the waiting dialog always closes.
		/// </summary>
		private bool ieInitialized = false;
		private SHDocVw.InternetExplorer ieObject = null;
		private IntPtr ieWindowHandle = IntPtr.Zero;
		private Form1 waitingDlg = null;
		private System.Net.Sockets.UdpClient udpReceive = null;
		/// <summary>
		/// Set when a page asks to wait for the helper; Run polls the helper while it is true.
		/// </summary>
		private bool smpClientWaitMode = false;
		/// <summary>
		/// Once true, NavigateComplete no longer turns the wait on and DocumentComplete no longer
		/// restarts the helper, so the wait happens at most once.
		/// </summary>
		private bool smpClientWaitFinished = false;
		private string navigatePage = "";
		/// <summary>
		/// Serializes ConsoleLog, because OutputDataReceived can be raised on thread-pool threads.
		/// </summary>
		private object logLockObj = new object();
		// The loopback port that the SMP client answers the status request (GET) to.
		private const int SMP_STATUS_PORT = 4447;

		/// <summary>
		/// Closing the Process here only releases its handle; StopSmpProcess is what ends the
		/// helper.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				if (this.smpclientProcess != null) {
					this.smpclientProcess.Close();
					this.smpclientProcess = null;
				}
				if (this.waitingDlg != null) {
					this.waitingDlg.Dispose();
				}
				if (this.udpReceive != null) {
					this.udpReceive.Close();
				}
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Waits up to 50 × 50 ms = 2.5 s for the helper to get a main window. It then asks that
		/// window to close, or kills the process if there is none, and waits up to 5 s for it to
		/// exit. The field is cleared even when a step throws, so the next start gets a fresh
		/// Process.
		/// </summary>
		private void StopSmpProcess() {
			if (this.smpclientProcess == null) {
				return;
			}

			try {
				for (int ix = 0; ix < 50; ix++) {
					// Reading MainWindowHandle can throw, for example once the process has exited;
					// the inner catch keeps the polling loop going.
					try {
						if (this.smpclientProcess.MainWindowHandle != IntPtr.Zero) {
							break;
						}
						Thread.Sleep(50);
					}
					catch (System.Exception) {

					}
				}
				if (this.smpclientProcess.MainWindowHandle == IntPtr.Zero) {
					this.smpclientProcess.Kill();
				} else {
					this.smpclientProcess.CloseMainWindow();
				}
				this.smpclientProcess.WaitForExit(5000);
				this.smpclientProcess.Close();
			} catch (System.Exception) {}
			this.smpclientProcess = null;
			Program.Log("app.StopSmpProcess finished");
		}


		/// <summary>
		/// Tries up to 180 times, sleeping one second after each failure, so it gives up after
		/// roughly three minutes. The window handle is kept so later message boxes can be owned by
		/// the browser window.
		/// </summary>
		public void createIEMain() {
			for (int ix = 0; 180 > ix; ix++) {
				try {
					Type type = Marshal.GetTypeFromCLSID(new Guid("0002DF01-0000-0000-C000-000000000046"));
					this.ieObject = (SHDocVw.InternetExplorer)Activator.CreateInstance(type);
				}
				catch (System.Exception e) {
					this.ieExceptionCount++;
					this.exceptionMessage = e.Message;
					Program.Log(String.Format("IE Initialize error {0}: {1}", this.ieExceptionCount, this.exceptionMessage));
					Thread.Sleep(1000);
					continue;
				}
				if (this.ieObject != null) {
					this.ieWindowHandle = (IntPtr)this.ieObject.HWND;
					break;
				}
			}
			ieInitialized = true;
		}

		/// <summary>
		/// As an async void method it returns at the first await, so Run goes on to show the dialog
		/// while creation continues.
		/// </summary>
		public async void createIE() {
			await Task.Run(() =>
				createIEMain()
			);
			Program.Log("createIEMain finished");
		}


		/// <summary>
		/// Polls every millisecond until createIEMain sets ieInitialized, then closes the waiting
		/// dialog, which lets ShowDialog in Run return.
		/// </summary>
		public int checkWaiting() {
			while (ieInitialized == false) {
				Thread.Sleep(1);
			}

			if (this.waitingDlg != null) {
				this.waitingDlg.setClose();
			}
			return 0;
		}


		public async void checkIEInitialize() {
			await Task.Run(() =>
				checkWaiting()
			);
			Program.Log("checkWaiting finished");
		}


		public void OnQuit() {
			Console.WriteLine("OnQuit");
			Program.Log("OnQuit");
			this.endFlag = true;
		}


		/// <summary>
		/// Appends each redirected output line with a timestamp, adding a newline only when the
		/// line lacks one. On the first write failure it shows an error and clears the file name,
		/// so later lines are dropped instead of raising repeated errors.
		/// </summary>
		private void ConsoleLog(object sender, DataReceivedEventArgs dat) {
			lock (this.logLockObj) {
				if (0 < Program.javaConsoleFileName.Length) {
					string s = System.DateTime.Now.ToString() + "  " + dat.Data;
					if (s.EndsWith(Environment.NewLine)) {
						try {
							System.IO.File.AppendAllText(Program.javaConsoleFileName, s);
						} catch (System.Exception e) {
							System.Windows.Forms.MessageBox.Show("コンソール出力をファイルに書き込めません" + Environment.NewLine + e.Message, "ERROR");
							Program.javaConsoleFileName = "";
						}
					} else {
						try {
							System.IO.File.AppendAllText(Program.javaConsoleFileName, s + Environment.NewLine);
						} catch (System.Exception e) {
							System.Windows.Forms.MessageBox.Show("コンソール出力をファイルに書き込めません" + Environment.NewLine + e.Message, "ERROR");
							Program.javaConsoleFileName = "";
						}
					}
				}
			}
		}


		/// <summary>
		/// Matches only processes named java or javaw, ignoring case, whose main window title
		/// equals the fixed status title.
		/// </summary>
		public bool SearchSMPWindow() {
			Program.Log("SearchSMPWindow");
			foreach (Process ps in Process.GetProcesses())
			{
				String wname = ps.MainWindowTitle;
				String filename = ps.ProcessName;
				if (0 == string.Compare(filename, "java", true) || 0 == string.Compare(filename, "javaw", true)) {
					if (0 == string.Compare(wname, "SWANBrowser status", true)) {
						Program.Log("SearchSMPWindow --- return true");
						return true;
					}
				}
			}
			return false;
		}


		/// <summary>
		/// Only logs the URL; Cancel is left unchanged, so the navigation always proceeds.
		/// </summary>
		public void BeforeNavigate(
			object pDisp, ref object URL, ref object Flags, ref object TargetFrameName,
			ref object PostData, ref object Headers, ref bool Cancel) {
			try {
				Program.Log("BeforeNavigate: " + URL);
			} catch (System.Exception e) {
				Program.Log("BeforeNavigate exception: " + e.Message);
			}
		}


		/// <summary>
		/// Edits only the first script element of the page with up to three text replacements and
		/// writes it back only if one matched.
		/// </summary>
		public void NavigateComplete(object pDisp, ref object URL) {
			try {
				Program.Log("NavigateComplete: " + URL);
				SHDocVw.IWebBrowser2 wb = (SHDocVw.IWebBrowser2)pDisp;
				mshtml.IHTMLDocument3 document = (mshtml.IHTMLDocument3)wb.Document;
				mshtml.IHTMLElementCollection els = document.getElementsByTagName("script");
				if (els != null) {
					Program.Log("found scripts: " + els.length);
				}
				if (els != null && 0 < els.length) {
					bool modifiedFlag = false;
					string s = els.item(0).innerHTML;
					if (0 <= s.IndexOf("document.cookie = \"SwanstorBrowser=ie\"")) {
						Program.Log("found cookie: SwanstorBrowser=ie");
						s = s.Replace("SwanstorBrowser=ie", "SwanstorBrowser=swanbrowser");
						modifiedFlag = true;
					}
					// Swaps the placeholder query for the gateway MAC address from
					// Program.gatewayMacAddress.
					if (0 <= s.IndexOf("xhr.open(\"GET\", \"/http://localhost:4443/?writelogparam=param-orig-string\", true);")) {
						s = s.Replace("writelogparam=param-orig-string", "macaddr=" + Program.gatewayMacAddress);
						modifiedFlag = true;
					}
					// Turns the page's wait flag on and remembers this URL so Run can reload it
					// once the helper is ready.
					if (0 <= s.IndexOf("var waitSmpClientConnection = \"areabe_smp_wait_off\";") && this.smpClientWaitFinished == false) {
						s = s.Replace("areabe_smp_wait_off", "areabe_smp_wait_on");
						this.smpClientWaitMode = true;
						this.navigatePage = (string)URL;
						modifiedFlag = true;
					}
					if (modifiedFlag) {
						els.item(0).innerHTML = s;
					}
				}


			} catch (System.Exception e) {
				Program.Log("NavigateComplete exception: " + e.Message);
			}
		}


		/// <summary>
		/// Starts the helper off the UI thread. On failure it shows an error owned by the browser
		/// window and sets endFlag, which ends Run. BeginOutputReadLine is called only under the
		/// flag that made DocumentComplete enable redirection.
		/// </summary>
		private async void ExecuteProcess() {
			Program.Log("ExecuteProcess start");
			await Task.Run(() => {
				try {
					Program.Log("smpclient start check1");
					smpclientProcess.Start();
					Program.Log("smpclient start check2");
					if (Program.javaConsoleRedirect) {
						smpclientProcess.BeginOutputReadLine();
					}
				} catch (System.Exception e) {
					MessageBox.Show(new DummyWindow() {Handle = this.ieWindowHandle}, "SWANBrowser status が実行できません" + System.Environment.NewLine + e.Message, "ERROR");
					this.endFlag = true;
				}
				return;
			});
			Program.Log("ExecuteProcess finished");
		}


		/// <summary>
		/// Rejects hosts containing whitespace, control characters or a double quote, so the value
		/// stays a single /v: argument for mstsc. It waits one second on a worker thread before
		/// launching.
		/// </summary>
		private async void ConnectRemoteDesktop(string rdp_host) {
			Program.Log("ConnectRemoteDesktop start");
			foreach (char c in rdp_host) {
				if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '"') {
					Program.Log("ConnectRemoteDesktop invalid host: " + rdp_host);
					return;
				}
			}
			await Task.Run(() => {
				Thread.Sleep(1000);

				ProcessStartInfo psInfo = new ProcessStartInfo();
				psInfo.FileName = @"C:\Windows\system32\mstsc.exe";
				psInfo.UseShellExecute = true;
				psInfo.Arguments = "/v:" + rdp_host;

				try {
					Process.Start(psInfo);
				} catch (System.Exception e) {
					MessageBox.Show(new DummyWindow() {Handle = this.ieWindowHandle}, "リモートデスクトップ接続が実行できません" + Environment.NewLine + e.Message, "ERROR");
				}
				return;
			});
			Program.Log("ConnectRemoteDesktop finished");
		}



		private void SendSmpConfig(String dest, String lpbk, String port) {
			String udpMsg = String.Format("TCP:{0}:{1}:{2}:", lpbk, port, dest);
			System.Net.Sockets.UdpClient udpClient = new System.Net.Sockets.UdpClient();
			byte[] contents = Encoding.ASCII.GetBytes(udpMsg);
			udpClient.Send(contents, contents.Length, "127.255.255.254", 4446);
			udpClient.Close();
		}


		/// <summary>
		/// Sends "GET", then checks udpReceive ten times at 100 ms intervals, about one second in
		/// all. A reply "GWSTAT:1" gives st = 1 and true; "GWSTAT:0" or no reply gives false. A
		/// later reply overwrites an earlier one.
		/// </summary>
		private bool CheckSmpStatus() {
			System.Net.Sockets.UdpClient udpClient = new System.Net.Sockets.UdpClient();
			byte[] contents = Encoding.ASCII.GetBytes("GET");
			udpClient.Send(contents, contents.Length, "127.255.255.254", 4446);
			udpClient.Close();
			Program.Log("CheckSmpStatus --- send");
			int st = 0;
			for (int ix = 0; 10 > ix; ix++) {
				// Checking Available first keeps Receive from blocking when no datagram is
				// waiting.
				if (0 < this.udpReceive.Available) {
					Program.Log("CheckSmpStatus --- recv");
					System.Net.IPEndPoint ep = null;
					byte[] buf = this.udpReceive.Receive(ref ep);
					string rep = Encoding.ASCII.GetString(buf);
					if (0 == rep.IndexOf("GWSTAT:")) {
						st = System.Convert.ToInt32(rep.Split(':')[1]);
						Program.Log("CheckSmpStatus --- status: " + st);
					}
				}
				Thread.Sleep(100);
			}
			return st != 0;
		}


		public void DocumentComplete(object pDisp, ref object URL) {
			try {
				string pageUrl = (string)URL;
				if (null == pageUrl) return;
				Program.Log("DocumentComplete: " + URL);
				// A missing config_string element returns before the running helper is touched.
				if ((!this.smpClientWaitFinished) && 0 <= pageUrl.IndexOf(Program.eaPage)) {
					SHDocVw.IWebBrowser2 wb = (SHDocVw.IWebBrowser2)pDisp;
					mshtml.IHTMLDocument3 document = (mshtml.IHTMLDocument3)wb.Document;
					mshtml.IHTMLElement el = document.getElementById("config_string");
					string confStr = null;
					if (el != null) {
						confStr = el.innerText.Trim();
					}
					if (confStr == null) {
						return;
					}
					Program.Log("StopSMPProcess");
					// Stops any earlier helper first, so this object owns at most one helper
					// process.
					StopSmpProcess();

					Program.Log("conf_str: " + confStr);
					// Arguments are commandOption, a space, an optional "rdp:" prefix and the
					// config text; for example, "-x" and "abc" with startRemoteDesktop give "-x
					// rdp:abc". autoRdpAddress is appended after a space when set.
					string swoption = Program.commandOption + " ";
					if (Program.startRemoteDesktop) {
						swoption += "rdp:" + el.innerText.Trim();
					} else {
						swoption += el.innerText.Trim();
					}
					string command = Application.StartupPath + "\\" + Program.exeCommand;
					this.smpclientProcess = new Process();
					this.smpclientProcess.StartInfo.FileName = command;
					this.smpclientProcess.StartInfo.Arguments = swoption;
					if (Program.javaConsoleRedirect) {
						// Output redirection needs UseShellExecute set to false.
						this.smpclientProcess.StartInfo.RedirectStandardOutput = true;
						this.smpclientProcess.StartInfo.UseShellExecute = false;
						this.smpclientProcess.OutputDataReceived += new DataReceivedEventHandler(this.ConsoleLog);
					}
					if (Program.autoRdpAddress != null) {
						this.smpclientProcess.StartInfo.Arguments += " " + Program.autoRdpAddress;
					}
					Program.Log("ExecuteProcess");
					ExecuteProcess();
				}
				if (0 <= pageUrl.IndexOf("wolboot") && Program.wolRemoteDesktop) {
					Program.Log("wolboot page");
					SHDocVw.IWebBrowser2 wb = (SHDocVw.IWebBrowser2)pDisp;
					mshtml.IHTMLDocument3 document = (mshtml.IHTMLDocument3)wb.Document;
					mshtml.IHTMLElement el = document.getElementById("wol_data");
					string rdpHost = null;
					if (el != null) {
						rdpHost = el.innerText.Trim();
						Program.Log("wol_data: " + rdpHost);
					} else {
						Program.Log("wol_data null");
					}
					// Returning here ends the whole handler, so the setsmp check below is skipped
					// for this page.
					if (rdpHost == null) {
						return;
					}

					ConnectRemoteDesktop(rdpHost);
				}
				if (0 <= pageUrl.IndexOf("file://swanstor/ssroot/setsmp.cgi")) {
					SHDocVw.IWebBrowser2 wb = (SHDocVw.IWebBrowser2)pDisp;
					mshtml.IHTMLDocument3 document = (mshtml.IHTMLDocument3)wb.Document;
					mshtml.IHTMLElement el_dest = document.getElementById("dest");
					mshtml.IHTMLElement el_lpbk = document.getElementById("lpbk");
					mshtml.IHTMLElement el_port = document.getElementById("port");
					if (null == el_dest || null == el_lpbk || null == el_port) {
						return;
					}
					string dest = el_dest.innerText.Trim();
					string lpbk = el_lpbk.innerText.Trim();
					string port = el_port.innerText.Trim();
					Program.Log("setsmp: " + dest + ", " + lpbk + ", " + port);
					// If any of the three values is "ERROR", nothing is sent. Port 3389 also opens
					// remote desktop to the loopback address.
					if (dest.Equals("ERROR") == false && lpbk.Equals("ERROR") == false && port.Equals("ERROR") == false) {
						SendSmpConfig(dest, lpbk, port);

						if (port.Equals("3389")) {
							ConnectRemoteDesktop(lpbk);
						}
					}
				}
			} catch (System.Exception e) {
				Program.Log("DocumentComplete exception: " + e.Message);
			}
		}


		public void Run() {
			this.waitingDlg = new Form1();
			createIE();
			checkIEInitialize();
			// Blocks until checkWaiting closes the dialog, so ieObject is settled by the time it
			// is checked below.
			this.waitingDlg.ShowDialog();
			if (this.ieObject == null) {
				MessageBox.Show("Internet Explorer を起動できません" + Environment.NewLine + this.exceptionMessage, "ERROR");
				return;
			}

			// Bound before the first navigation so status replies are already received when
			// CheckSmpStatus runs.
			this.udpReceive = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, SMP_STATUS_PORT));
			this.ieObject.BeforeNavigate2 += new SHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler(this.BeforeNavigate);
			this.ieObject.NavigateComplete2 += new SHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(this.NavigateComplete);
			this.ieObject.DocumentComplete += new SHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler(this.DocumentComplete);
			this.ieObject.OnQuit += new SHDocVw.DWebBrowserEvents2_OnQuitEventHandler(this.OnQuit);
			this.ieObject.Width = Program.windowWidth;
			this.ieObject.Height = Program.windowHeight;
			this.ieObject.AddressBar = Program.useAddressBar;
			this.ieObject.Visible = true;
			object empty = null;
			this.ieObject.Navigate(Program.startPage, ref empty, ref empty, ref empty, ref empty);

			// Pumps messages every 50 ms. Because of short-circuit evaluation, CheckSmpStatus,
			// which blocks for about one second, runs only after the helper's window has been
			// found.
			while (this.endFlag == false) {
				Application.DoEvents();
				if (this.smpClientWaitMode && SearchSMPWindow() && CheckSmpStatus()) {
					this.smpClientWaitMode = false;
					this.smpClientWaitFinished = true;
					this.ieObject.Navigate(this.navigatePage, ref empty, ref empty, ref empty, ref empty);
				}
				Thread.Sleep(50);
			}
			// Ends the helper when the browser quits or the helper fails to start.
			StopSmpProcess();
		}


		private const uint SWP_NOSIZE = 0x0001;
		private const uint SWP_NOMOVE = 0x0002;
		private const uint SWP_NOACTIVATE = 0x0010;
		private const uint SWP_SHOWWINDOW = 0x0040;
		private const uint SWP_HIDEWINDOW = 0x0080;
		/// <summary>
		/// Hides a window without moving, resizing or activating it; WINPOS_FLAGSA uses the same
		/// flags but shows it.
		/// </summary>
		private const uint WINPOS_FLAGSN = SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_HIDEWINDOW;
		private const uint WINPOS_FLAGSA = SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW;

	}
}
