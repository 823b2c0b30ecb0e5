/*
 * The main window refuses to close while product software is updating. A close attempt becomes a
 * close request that the constructor's listener answers. On the response, the window either closes
 * for real or resets so that a later attempt asks again. Closing shuts down the whole application.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Peldevio.Konfig
{
    public partial class MainWindow : Window
    {
        private IInvoker iInvoker;
        private ICloseRequest iCloseRequest;

        public MainWindow(String aProduct, String aTitle, IUpdatingManager aUpdatingManager, IInvoker aInvoker)
            : base()
        {
            iInvoker = aInvoker;
            InitializeComponent();

            Title = aProduct;
            Model.Instance.CloseRequester.AddListener((ICloseRequest req) =>
            {
                bool updating = aUpdatingManager.IsUpdating;
                if (updating)
                {
                    MessageBox.Show(this, String.Format("{0} cannot be closed in the process of updating product software", aTitle), aTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                req.SetResponse(updating ? Peldevio.Konfig.CloseResponse.Cancel : Peldevio.Konfig.CloseResponse.Allow);
            });
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (iCloseRequest == null)
            {
                iCloseRequest = Model.Instance.CloseRequester.Request(CloseResponse, iInvoker);
            }
            // The close is cancelled unless the request has already completed. When CloseResponse
            // calls Close, this handler runs again with the completed request, so the close goes
            // through.
            e.Cancel = !iCloseRequest.IsComplete;
        }

        private void CloseResponse()
        {
            Assert.Check(iCloseRequest != null);

            switch (iCloseRequest.Response)
            {
                case Peldevio.Konfig.CloseResponse.Allow:
                    Close();
                    break;
                case Peldevio.Konfig.CloseResponse.Cancel:
                    // Clearing the request makes the next close attempt start a new one.
                    iCloseRequest = null;
                    break;
            }
        }
    }
}
