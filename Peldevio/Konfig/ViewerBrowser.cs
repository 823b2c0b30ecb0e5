/*
 * A viewer that shows pages in the given Chromium control: navigating sets its address, and the
 * constructor starts the first navigation.
 */
using System;
using CefSharp.Wpf;

namespace Peldevio.Konfig
{
    class ViewerBrowser : CyreTro.Xapp.Viewer
    {
        private readonly ChromiumWebBrowser iWebView;

        public ViewerBrowser(ChromiumWebBrowser aWebView, String aUri)
            : base(aUri)
        {
            iWebView = aWebView;
            Navigate();
        }

        protected override void Navigate(String aUri)
        {
            iWebView.Address = aUri;
        }

    }
}
