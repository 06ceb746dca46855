/*
 * Shows a non-modal window with a title and text and returns it at once, so the caller keeps
 * running and can close it later.
 */
using System.Windows;
using System.Windows.Controls;

namespace Node_Manager.Windows
{
    public partial class CustomNotification : Window
    {

        public CustomNotification()
        {
            InitializeComponent();
        }

        public static CustomNotification Show(string title, string description)
        {
            CustomNotification mb = new CustomNotification();

            mb.Text_Box.Text = description;
            mb.Title = title;

            mb.Show();

            return mb;
        }
    }
}
