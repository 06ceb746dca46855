/*
 * Edits the node-manager.settings file beside the executable, stored as key=value lines. The
 * constructor reads the file into the controls. Button_Click writes all four keys back, replacing
 * the file, and then closes. Typing a color code updates the preview square, and the square's
 * color is what gets saved.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Reflection;

namespace Node_Manager.Windows
{
    /// <summary>
    /// Interaction logic for AddonManagerSettings.xaml
    /// </summary>
    public partial class NodeManagerSettings : Window
    {
        private String settingsPath;
        public NodeManagerSettings()
        {
            InitializeComponent();
            settingsPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "node-manager.settings");
            // Reading throws if the file is absent; lines with unknown keys are skipped.
            String[] lines = File.ReadAllLines(settingsPath);
            foreach (String line in lines)
            {
                // For most keys, only the text between the first and second '=' is used.
                var field = line.Split('=')[0];
                switch (field)
                {
                    case "ReadPDAttributes":
                        this.ReadPDAttributes.IsChecked = bool.Parse(line.Split('=')[1]);
                        break;

                    case "StartParameters":
                        // Everything after the first '=' is kept, so "StartParameters=-a=1" yields
                        // "-a=1".
                        StartParametersBox.Text = line.Substring(line.IndexOf('=') + 1);
                        break;
                    case "BackgroundColor":
                        ColorPickerText.Text = line.Split('=')[1];
                        // The stored string is parsed into a brush for the preview square, such as
                        // "#FF336699".
                        this.ColorPickerSquare.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(line.Split('=')[1]));
                        break;
                    case "CheckForUpdates":
                        this.CheckForUpdates.IsChecked = bool.Parse(line.Split('=')[1]);
                        break;
                    default:
                        break;
                }
            }
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            //Also Save Settings
            StringBuilder settings = new StringBuilder();
            // Saves the preview square's color, falling back to the typed text only when the
            // background is not a SolidColorBrush.
            settings.AppendLine("BackgroundColor=" + ((ColorPickerSquare.Background as SolidColorBrush)?.Color.ToString() ?? ColorPickerText.Text));
            settings.AppendLine("StartParameters=" + StartParametersBox.Text);
            settings.AppendLine("CheckForUpdates=" + CheckForUpdates.IsChecked.ToString());
            settings.AppendLine("ReadPDAttributes=" + ReadPDAttributes.IsChecked.ToString());
            File.WriteAllText(settingsPath, settings.ToString());
            this.Close();
        }

        private void ColorPickerText_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Nine characters fit the "#AARRGGBB" form; shorter, partial input is not parsed.
            if (ColorPickerText.Text.Length == 9)
            {
                try
                {
                    this.ColorPickerSquare.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorPickerText.Text));
                }
                catch (FormatException)
                {
                    // not a color code: the square keeps the last valid color, which is what gets saved
                }
            }
        }
    }
}
