/*
 * Shows a read-only grid of the nodes offered for a given PD version and downloads the one that is
 * picked. The constructor calls readNodes, which fetches a tab-separated compatibility table and
 * fills two collections: the urls map from display name to file URL, and the urlContained rows
 * bound to the grid. Ok_Click looks up the selected name in urls, downloads that file through
 * download, and stores the name, local path and URL in result before closing. result keeps its
 * default value when the window is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Node_Manager
{
    /// <summary>
    /// Interaction logic for DownloadList.xaml
    /// </summary>
    public partial class DownloadList : Window
    {

        /// <summary>
        /// URLs of nodes that are already installed, compared against table cells to mark rows as
        /// installed.
        /// </summary>
        private IEnumerable<string> nodes;
        private string pdVersion = "";
        public ConnInfo result;
        Dictionary<string,string> urls = new Dictionary<string, string>();
        List<URLContained> urlContained = new List<URLContained>();
        public DownloadList(String pdVersion, IEnumerable<string> nodes)
        {
            this.pdVersion = pdVersion;
            this.nodes = nodes;
            InitializeComponent();
            readNodes();
            this.Available.ItemsSource = urlContained;
        }

        public struct URLContained
        {
            public string Name { get; set; }
            public string Installed { get; set; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!(Available.SelectedItem is URLContained))
                return;
            URLContained data = (URLContained)Available.SelectedItem;
            string Name = data.Name;
            string loc = download(urls[Name]);
            result = new ConnInfo()
            {
                Name = Name,
                Location = loc,
                URL = urls[Name],
            };
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Available_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Cancels every edit, so the grid stays read-only.
            e.Cancel = true;
        }

        private string download(string url)
        {
            using (WebClient wc = new WebClient())
            {
                // Keeps the text after the last dot, so "x.zip" is saved as "tmp.zip" in the
                // working directory, replacing any earlier download.
                var extension = url.Split('.').Last();
                wc.DownloadFile("https://nodes.example/index.php?file=" + url, "tmp."+extension);
                return "tmp." + extension;
            }
        }

        private void readNodes()
        {
            using (WebClient wc = new WebClient())
            {
                string[] entries = wc.DownloadString("https://nodes.example/node-compatibility.txt").Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                // Get correct index
                string[] fields = entries[0].Split('\t');
                // The version column is the header field whose digits and dots alone equal
                // pdVersion, so "PD 2.5" becomes "2.5". With no match, FirstOrDefault yields null
                // and IndexOf gives -1.
                int index = Array.IndexOf(fields, fields.Where(field => Regex.Replace(field, "[^0-9.]", "").Equals(pdVersion)).FirstOrDefault());
                int name_index = Array.IndexOf(fields, "Name");

                for (int i = 1; i < entries.Length; i++)
                {
                    string[] entry = entries[i].Split('\t');

                    // Skip incompatible elements, all of them if the PD version has no column
                    if (index == -1 || entry[index].Equals("-") || entry[0].StartsWith("ms2go") || entry[0].StartsWith("node-manager")) continue;

                    // Tags are stripped from the name, so "<b>Foo</b>" becomes "Foo". Add throws
                    // if two rows reduce to the same name.
                    string Name = Regex.Replace(entry[name_index], "<.*?>", String.Empty);
                    urls.Add(Name, entry[index]);
                    if (!nodes.Contains(entry[index]))
                    {
                        urlContained.Add(new URLContained() { Name = Name, Installed = "No" });
                    }
                    else
                    {
                        urlContained.Add(new URLContained() { Name = Name, Installed = "Yes" });
                    }
                }
            }
        }
    }
}
