// Stand-in for Internet Explorer's mshtml interop types (COM, which Linux lacks): only the members that swanbrowser
// calls, and HtmlPage, a plain browser whose document is built from an HTML text, to hand to App's event handlers.
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace mshtml {
	public interface IHTMLElement {
		string innerText { get; }
		string innerHTML { get; set; }
	}

	public interface IHTMLElementCollection {
		int length { get; }
		IHTMLElement item(object name);
	}

	public interface IHTMLDocument3 {
		IHTMLElement getElementById(string v);
		IHTMLElementCollection getElementsByTagName(string v);
	}

	public class HtmlPage : SHDocVw.IWebBrowser2, IHTMLDocument3 {
		private class Element : IHTMLElement {
			public string Tag, Id;
			public string innerHTML { get; set; }
			public string innerText { get { return WebUtility.HtmlDecode(Regex.Replace(innerHTML, "<[^>]*>", "")); } }
		}

		private class Collection : List<IHTMLElement>, IHTMLElementCollection {
			public int length { get { return Count; } }
			public IHTMLElement item(object name) { return this[(int)name]; }
		}

		private readonly List<Element> elements = new List<Element>();

		public HtmlPage(string html) {
			Parse(html);
		}

		// Elements in document order; an element is one whose end tag is present, found again inside its parent.
		private void Parse(string html) {
			foreach (Match m in Regex.Matches(html, @"<(\w+)([^>]*)>(.*?)</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)) {
				Match id = Regex.Match(m.Groups[2].Value, @"\bid\s*=\s*[""']?([^""'\s>]+)");
				elements.Add(new Element { Tag = m.Groups[1].Value, Id = id.Success ? id.Groups[1].Value : null, innerHTML = m.Groups[3].Value });
				Parse(m.Groups[3].Value);
			}
		}

		public object Document { get { return this; } }

		public IHTMLElement getElementById(string v) {
			return elements.Find(e => e.Id == v);
		}

		public IHTMLElementCollection getElementsByTagName(string v) {
			Collection c = new Collection();
			c.AddRange(elements.FindAll(e => string.Compare(e.Tag, v, true) == 0));
			return c;
		}
	}
}
