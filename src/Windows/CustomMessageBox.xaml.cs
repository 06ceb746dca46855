/*
 * A modal yes/no dialog with to-all options whose close button cannot end it, so a choice must be
 * made with one of its buttons. A window hook greys the system close item when the window is shown
 * and swallows WM_CLOSE while allowClosing is false. Each button handler stores its
 * CustomMessageBoxResult, sets allowClosing, then closes. The static Show returns that stored
 * result after ShowDialog ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace Node_Manager.Windows
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Defaults to YES, the enum's first member, until a button sets it.
        /// </summary>
        public CustomMessageBoxResult result;
        /// <summary>
        /// Gate read by hwndSourceHook; only the button handlers set it.
        /// </summary>
        private bool allowClosing = false;

        #region Disable X

        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// Win32 values for the menu flags, the close system command, and the show and close window
        /// messages.
        /// </summary>
        const uint MF_BYCOMMAND = 0x00000000;
        const uint MF_GRAYED = 0x00000001;
        const uint SC_CLOSE = 0xF060;
        const int WM_SHOWWINDOW = 0x00000018;
        const int WM_CLOSE = 0x00000010;

        /// <summary>
        /// The hook needs the native window handle, which exists once the source is initialized.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
                source.AddHook(hwndSourceHook);
        }

        IntPtr hwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_SHOWWINDOW:
                    {
                        IntPtr sysMenuHandle = GetSystemMenu(hwnd, false);
                        if (sysMenuHandle != IntPtr.Zero)
                        {
                            // Greys the close command, disabling the title bar X and the system
                            // menu entry.
                            EnableMenuItem(sysMenuHandle, SC_CLOSE, MF_GRAYED);
                        }
                        break;
                    }

                case WM_CLOSE:
                    {
                        // Marking the message handled stops the window from closing until a button
                        // has set allowClosing.
                        if (!allowClosing)
                            handled = true;
                        break;
                    }
            }
            return IntPtr.Zero;
        }

        #endregion

        public CustomMessageBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Show a message box, but with the option to select "Yes to All" to apply to further questions.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        public static CustomMessageBoxResult Show(string title, string description)
        {
            CustomMessageBox mb = new CustomMessageBox();

            mb.Text_Box.Text = description;
            mb.Title = title;

            // Show will cause the program to continue, whereas ShowDialog waits until closed
            mb.ShowDialog();

            return mb.result;
        }

        private void Button_YesToAll(object sender, RoutedEventArgs e)
        {
            result = CustomMessageBoxResult.YESTOALL;
            // Set before Close so the hook lets the resulting close through; the other buttons
            // follow the same order.
            allowClosing = true;
            this.Close();
        }

        private void Button_Yes(object sender, RoutedEventArgs e)
        {
            result = CustomMessageBoxResult.YES;
            allowClosing = true;
            this.Close();
        }
        private void Button_No(object sender, RoutedEventArgs e)
        {
            result = CustomMessageBoxResult.NO;
            allowClosing = true;
            this.Close();
        }

        private void Button_NoToAll(object sender, RoutedEventArgs e)
        {
            result = CustomMessageBoxResult.NOTOALL;
            allowClosing = true;
            this.Close();
        }

        private void Button_Cancel(object sender, RoutedEventArgs e)
        {
            result = CustomMessageBoxResult.CANCEL;
            allowClosing = true;
            this.Close();
        }

    }

    public enum CustomMessageBoxResult { YES, YESTOALL, NO, NOTOALL, CANCEL, NONE };

}
