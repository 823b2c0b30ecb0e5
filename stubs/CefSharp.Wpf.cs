/*
 * Stand-in for CefSharp.Wpf: ChromiumWebBrowser is a plain WPF control hosting the system
 * WebBrowser (the Chromium engine is not rebuilt); setting Address navigates it.
 */
using System;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl
    {
        readonly WebBrowser iBrowser = new WebBrowser();
        string iAddress;

        public ChromiumWebBrowser() { Content = iBrowser; }

        public string Address
        {
            get { return iAddress; }
            set
            {
                iAddress = value;
                if (!string.IsNullOrEmpty(value))
                    iBrowser.Navigate(new Uri(value));
            }
        }
    }
}
