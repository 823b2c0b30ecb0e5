/*
 * Shows a software-update dialog driven entirely by an AutoUpdaterViewModel. When the view model
 * raises EventChanged, ViewModelChanged copies every text, progress, button and visibility value
 * onto the controls, and even shows or hides the window. Each button click is handed straight back
 * to the view model. Closing from the title bar never destroys the window: it is hidden and
 * reported as a Close click, so the same instance can be shown again. When the view model raises
 * EventUpdateStarted, the whole application exits with code 2.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Peldevio.Konfig
{
    public partial class UpdateWindow : Window
    {
        private readonly AutoUpdaterViewModel iViewModel;

        private readonly double iWindowHeightWithDetails;
        /// <summary>
        /// Matches the browser panel below the buttons, which is 300 high plus a 10 bottom margin.
        /// Removing it leaves 460 - 310 = 150, enough for only the message and the buttons.
        /// </summary>
        private const double kDetailsHeight = 310.0;

        /// <summary>
        /// Holds the last address given to the browser, so repeated change events with the same
        /// address do not reload the page.
        /// </summary>
        private string iWebViewUri;

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr aObject);

        public UpdateWindow(System.Drawing.Icon aIcon, System.Drawing.Bitmap aImage, AutoUpdaterViewModel aViewModel)
        {
            InitializeComponent();

            iViewModel = aViewModel;
            iViewModel.EventChanged += ViewModelChanged;
            iViewModel.EventUpdateStarted += ViewModelUpdateStarted;

            var iconStream = new System.IO.MemoryStream();
            aIcon.Save(iconStream);

            // Save leaves the stream at its end; rewinding lets BitmapFrame.Create read the icon
            // from the start.
            iconStream.Seek(0, System.IO.SeekOrigin.Begin);
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(iconStream);

            // The source is a copy, so the bitmap handle is deleted once it is made.
            IntPtr hbitmap = aImage.GetHbitmap();
            Image.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(hbitmap);

            // Records the full 460 from the layout before shrinking, so the window always opens
            // with the details pane hidden.
            iWindowHeightWithDetails = Height;
            Height -= kDetailsHeight;

            // Pulls the view model's current state once, because EventChanged only reports later
            // changes; this call may already show the window.
            ViewModelChanged(iViewModel, EventArgs.Empty);
        }

        public UpdateWindow(Window aParent, System.Drawing.Icon aIcon, System.Drawing.Bitmap aImage, AutoUpdaterViewModel aViewModel)
            : this(aIcon, aImage, aViewModel)
        {
            Owner = aParent;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private void ButtonCheckForUpdatesClick(object sender, RoutedEventArgs e)
        {
            iViewModel.ButtonCheckForUpdatesClicked();
        }

        private void ButtonDetailsClick(object sender, RoutedEventArgs e)
        {
            // Toggles between exactly two heights, 150 and 460. The window cannot be resized, so
            // Height only holds values set in this class.
            if (Height == iWindowHeightWithDetails) {
                Height = iWindowHeightWithDetails - kDetailsHeight;
            }
            else {
                Height = iWindowHeightWithDetails;
            }
        }

        private void ButtonUpdateClick(object sender, RoutedEventArgs e)
        {
            // The callback asks the user to confirm with a Yes/No box that joins the message and
            // the information with a blank line, and returns true only for Yes.
            iViewModel.ButtonUpdateClicked((aButtonUpdate, aButtonCancel, aMessage, aInformation) => MessageBox.Show(aMessage + "\n\n" + aInformation, "Compatibility Upgrade", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes);
        }

        private void ButtonCloseClick(object sender, RoutedEventArgs e)
        {
            iViewModel.ButtonCloseClicked();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window object alive so it can be shown again.
            e.Cancel = true;

            Hide();

            iViewModel.ButtonCloseClicked();
        }

        private void ViewModelChanged(object sender, EventArgs e)
        {
            TextBlock1.Text = iViewModel.Text1;
            TextBlock2.Text = iViewModel.Text2;

            ButtonClose.Content = iViewModel.ButtonCloseText;
            Progress.IsIndeterminate = iViewModel.ProgressIndeterminate;
            Progress.Value = iViewModel.ProgressValue;
            Progress.Visibility = iViewModel.ProgressHidden ? Visibility.Hidden : Visibility.Visible;
            ButtonDetails.IsEnabled = iViewModel.ButtonDetailsEnabled;
            ButtonUpdate.IsEnabled = iViewModel.ButtonUpdateEnabled;
            ButtonClose.IsEnabled = iViewModel.ButtonCloseEnabled;
            ButtonDetails.IsDefault = false;
            // Update is always the default button, so Enter triggers it whenever it is enabled.
            ButtonUpdate.IsDefault = true;
            ButtonClose.IsDefault = false;

            ButtonCheckForUpdates.Visibility = iViewModel.ButtonCheckForUpdatesHidden ? Visibility.Hidden : Visibility.Visible;
            ButtonCheckForUpdates.IsChecked = iViewModel.ButtonCheckForUpdatesChecked;

            if (iViewModel.WindowHidden) {
                Hide();
            }
            else {
                Show();
                Focus();
            }

            // Navigates only for a non-empty address that differs from the last one loaded.
            if (!String.IsNullOrEmpty(iViewModel.WebViewUri) && iViewModel.WebViewUri != iWebViewUri) {
                iWebViewUri = iViewModel.WebViewUri;
                this.WebBrowser.Navigate(iViewModel.WebViewUri);
            }
        }

        private void ViewModelUpdateStarted(object sender, EventArgs e)
        {
            Application.Current.Shutdown(2);
        }
    }
}
