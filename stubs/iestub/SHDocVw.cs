// Stand-in for Internet Explorer's SHDocVw interop types (COM, which Linux lacks): only the members that swanbrowser calls.
namespace SHDocVw {
	public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_OnQuitEventHandler();

	public interface IWebBrowser2 {
		object Document { get; }
	}

	/// <summary>
	/// Unlike the interop type, whose CoClass attribute lets `new` start Internet Explorer, this
	/// interface has none, so it can't be created.
	/// </summary>
	public interface InternetExplorer : IWebBrowser2 {
		int HWND { get; }
		int Width { get; set; }
		int Height { get; set; }
		bool AddressBar { get; set; }
		bool Visible { get; set; }
		void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
		event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
		event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		event DWebBrowserEvents2_OnQuitEventHandler OnQuit;
	}
}
