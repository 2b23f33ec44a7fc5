using System;
using System.Drawing;
using System.Windows.Forms;

namespace swanbrowser {
	/// <summary>
	/// The waiting dialog shown while Internet Explorer starts.
	/// </summary>
	public class Form1 : Form {

		private volatile bool closeRequested = false;

		public Form1() {
			Label label = new Label();
			label.Text = "ブラウザを起動しています。しばらくお待ちください。";
			label.Dock = DockStyle.Fill;
			label.TextAlign = ContentAlignment.MiddleCenter;
			this.Controls.Add(label);
			this.Text = "SWANBrowser";
			this.ClientSize = new Size(360, 80);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.ControlBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
		}

		// Callable from any thread, also before the dialog is shown: the request is kept and carried out once it shows.
		public void setClose() {
			this.closeRequested = true;
			if (this.IsHandleCreated) {
				this.BeginInvoke(new Action(this.Close));
			}
		}

		protected override void OnShown(EventArgs e) {
			base.OnShown(e);
			if (this.closeRequested) {
				this.BeginInvoke(new Action(this.Close));
			}
		}
	}
}
