using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace swanbrowser.Tests {
	public class StartTests {
		[Fact]
		public void SettingsComeFromDefaultsThenBesideFileThenProfileFile() {
			Encoding sjis = Encoding.GetEncoding("Shift_JIS");
			string beside = Path.GetTempFileName(), profile = Path.GetTempFileName();
			// option is stored as Base64 with '=' turned into '*': "ab" gives YWI=, written as
			// YWI*, and is expected back decoded as ab.
			File.WriteAllText(beside, "startpage=https://host/page?id=3\nwidth=1000\neapage=ea1.html\noption=" + Convert.ToBase64String(Encoding.ASCII.GetBytes("ab")).Replace('=', '*') + "\n", sjis);
			File.WriteAllText(profile, "width=1200\naddrbar=false\nconsolefile=C:\\コンソール.txt\n", sjis);
			Reach.InitialSetting();
			Reach.Call(typeof(Program), "ReadConfig", beside);
			Reach.Call(typeof(Program), "ReadConfig", profile);
			Assert.Equal("https://host/page?id=3", Program.startPage);
			Assert.Equal("ea1.html", Program.eaPage);
			Assert.Equal("ab", Program.commandOption);
			Assert.Equal(1200, Program.windowWidth);
			// The later file wins: width goes from 1000 to 1200. Height is set in neither file, so
			// it keeps its default of 700.
			Assert.Equal(700, Program.windowHeight);
			Assert.False(Program.useAddressBar);
			Assert.Equal("C:\\コンソール.txt", Program.javaConsoleFileName);
		}

		[Fact]
		public void StartEndsCleanlyWhileAnotherInstanceHoldsTheMutex() {
			Environment.SetEnvironmentVariable("ComSpec", Path.Combine(Reach.Root, "stubs/cmd"));
			ManualResetEvent held = new ManualResetEvent(false), done = new ManualResetEvent(false);
			// A mutex must be released by the thread that owns it, so this thread holds it and
			// waits on done before it releases.
			new Thread(() => { Mutex other = new Mutex(true, Program.MUTEX_NAME); held.Set(); done.WaitOne(); other.ReleaseMutex(); }).Start();
			held.WaitOne();
			Exception error = null;
			// Main runs on an STA thread, as Windows Forms requires. Reflection wraps any
			// exception in a TargetInvocationException, so the inner one is kept.
			Thread main = new Thread(() => { try { Reach.Call(typeof(Program), "Main"); } catch (Exception e) { error = e.InnerException; } });
			main.SetApartmentState(ApartmentState.STA);
			main.Start();
			// IE can't be created here, so after its 180 tries (3 minutes) the program shows its error, closed here as a user would.
			while (!main.Join(1000)) {
				foreach (Form f in Application.OpenForms.Cast<Form>().ToArray().Where(f => f.Text == "ERROR"))
					f.BeginInvoke(new Action(f.Close));
			}
			done.Set();
			Assert.Null(error);
		}

		[Fact]
		public void GatewayMacComesFromArp() {
			Environment.SetEnvironmentVariable("ComSpec", Path.Combine(Reach.Root, "stubs/cmd"));
			Reach.Call(typeof(Program), "SetGatewayAddress");
			string expected = "unknown";
			// The columns of /proc/net/arp are IP, hardware type, flags and MAC. The MAC's colons
			// become dashes, and a gateway that isn't listed is expected as "unknown".
			foreach (string line in File.ReadAllLines("/proc/net/arp")) {
				string[] f = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (f[0] == Program.gatewayIPAddress)
					expected = f[3].Replace(':', '-');
			}
			Assert.Equal(expected, Program.gatewayMacAddress);
		}

		[Fact]
		public void WaitingDialogClosesOnceIEInitialisationHasFinished() {
			App app = new App();
			Form1 dlg = new Form1();
			Reach.Set(app, "waitingDlg", dlg);
			// The flag is set only 500 ms after the dialog shows. The Forms timer ticks on the
			// dialog's own message loop, and after ten seconds it closes the dialog and marks a
			// timeout, so a failure ends the test instead of hanging it.
			app.checkIEInitialize();
			bool timedOut = false;
			Timer watchdog = new Timer { Interval = 10000 };
			watchdog.Tick += (s, e) => { timedOut = true; dlg.Close(); };
			dlg.Shown += (s, e) => { watchdog.Start(); Task.Delay(500).ContinueWith(t => Reach.Set(app, "ieInitialized", true)); };
			dlg.ShowDialog();
			watchdog.Dispose();
			Assert.False(timedOut);
		}
	}
}
