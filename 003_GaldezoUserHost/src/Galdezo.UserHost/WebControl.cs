using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Galdezo.UserHost
{
	public delegate void NavigateErrorEventHandler(object sender, ref object url, ref object frame, ref object statusCode, ref bool cancel);

	public delegate void ExecuteActionEventHandler(ref object result, ref bool handled, uint id, string name, string argument);

	/// <summary>
	/// The web view of the Launcher and Login windows: a WebBrowser that also reports navigation errors (the browser's
	/// DWebBrowserEvents2.NavigateError, Windows) and hands links to anything but a web page to <see cref="ExecuteAction"/>.
	/// </summary>
	public class WebControl : WebBrowser
	{
		private AxHost.ConnectionPointCookie cookie;

		public event NavigateErrorEventHandler NavigateError;

		/// <summary>Raised for a link that is no web page (e.g. a file or program): name = its scheme, argument = the link; handled cancels the navigation.</summary>
		public event ExecuteActionEventHandler ExecuteAction;

		protected override void CreateSink()
		{
			base.CreateSink();
			try
			{
				cookie = new AxHost.ConnectionPointCookie(ActiveXInstance, new EventSink(this), typeof(DWebBrowserEvents2));
			}
			catch (Exception)
			{
				cookie = null;
			}
		}

		protected override void DetachSink()
		{
			cookie?.Disconnect();
			cookie = null;
			base.DetachSink();
		}

		protected override void OnNavigating(WebBrowserNavigatingEventArgs e)
		{
			base.OnNavigating(e);
			Uri url = e.Url;
			if (url == null || !url.IsAbsoluteUri || url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps || url.Scheme == "about" || url.Scheme == "javascript")
				return;
			object result = null;
			bool handled = false;
			ExecuteAction?.Invoke(ref result, ref handled, 0, url.Scheme, url.IsFile ? url.LocalPath : url.ToString());
			if (handled)
				e.Cancel = true;
		}

		private void OnNavigateError(ref object url, ref object frame, ref object statusCode, ref bool cancel)
		{
			NavigateError?.Invoke(this, ref url, ref frame, ref statusCode, ref cancel);
		}

		[ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FHidden)]
		public interface DWebBrowserEvents2
		{
			[DispId(271)]
			void NavigateError([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object url, [In] ref object frame, [In] ref object statusCode, [In, Out] ref bool cancel);
		}

		[ClassInterface(ClassInterfaceType.None)]
		private sealed class EventSink : StandardOleMarshalObject, DWebBrowserEvents2
		{
			private readonly WebControl control;

			public EventSink(WebControl control)
			{
				this.control = control;
			}

			public void NavigateError(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel)
			{
				control.OnNavigateError(ref url, ref frame, ref statusCode, ref cancel);
			}
		}
	}
}
