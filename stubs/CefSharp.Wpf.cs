/*
 * Stand-in for CefSharp.Wpf: ChromiumWebBrowser is a plain WPF control that hands on to the WebView2
 * control of Microsoft.Web.WebView2 (a current Chromium engine; CEF itself is not rebuilt); setting
 * Address navigates it.
 */
using System;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl
    {
        readonly WebView2 iBrowser = new WebView2();
        string iAddress;

        public ChromiumWebBrowser() { Content = iBrowser; }

        public string Address
        {
            get { return iAddress; }
            set
            {
                iAddress = value;
                if (!string.IsNullOrEmpty(value))
                    iBrowser.Source = new Uri(value);
            }
        }
    }
}
