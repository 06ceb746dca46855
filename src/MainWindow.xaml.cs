/*
 * Groups the files under a parent folder (filesPath) into named nodes, shows them in two grids and
 * writes the node list with BinaryFormatter on every reloadData. Files reach nodes in several
 * ways: copying chosen files or folders, extracting zips, scanning the folder for untracked items,
 * ordering against an embedded XML map, or pulling updates from a shared folder or a website. User
 * deletions go through removeFromList, which asks before touching shared or Default-node files.
 * Many actions run inside doWork, which shows a loading overlay, runs the work synchronously on
 * the UI thread, then calls hideLoad, whose reloadData rebinds the grids and saves. Assembly
 * attributes are read in a throwaway AppDomain only when the ReadPDAttributes setting is on.
 */
using Microsoft.VisualBasic;
using Node_Manager.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

namespace Node_Manager
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// File extensions left out whenever a node's LastModified is computed, together with names
        /// starting with "unins". They are matched with EndsWith on the full Location, so the case
        /// must match exactly.
        /// </summary>
        public static readonly List<String> IgnoredExtensions = new List<String> {".pdf", ".xml", ".config", ".log", ".chm" };
        public static readonly String logFile = "NodeManager.log";
        /// <summary>
        /// Shared folder tested once at startup to set intern; checkForUpdates looks under it for
        /// per-node update folders.
        /// </summary>
        public static readonly String labsharePath = "\\\\fileserver.example\\groups\\labshare\\Software\\Lab-Software\\Nodes";

        /// <summary>
        /// Both fields hold a value only between loadDomain and unloadDomain inside a single
        /// GetAssemblyData call, and are null outside that window.
        /// </summary>
        public AppDomain newDomain;
        public ProxyDomain asmLoaderProxy;

        /// <summary>
        /// Root for all node files, relative to the process working directory: ".." plus a
        /// separator, so the parent folder. Many paths are built by plain string concatenation with
        /// it, which relies on that trailing separator.
        /// </summary>
        private String filesPath;
        /// <summary>
        /// Relative file that deserialize reads at startup and serialize rewrites on every
        /// reloadData.
        /// </summary>
        private String savePath;
        /// <summary>
        /// Base name for the Save/Restore Default snapshot: a staging folder of that name, plus
        /// &lt;name&gt;.zip and &lt;name&gt;.bin, all in the working directory.
        /// </summary>
        private String saveName;

        private String PDVersion;

        private String settingsPath;
        /// <summary>
        /// True when the shared folder was reachable at startup; only then does checkForUpdates
        /// look there.
        /// </summary>
        private bool intern;
        private Color settingsBackgroundColor;
        private bool settingsReadPDAttributes;
        private bool settingsCheckForUpdates;
        private String settingsStartParameters;

        /// <summary>
        /// The node list bound to the node grid. Deserialization and restore replace it wholesale,
        /// which is why reloadData reassigns ItemsSource every time.
        /// </summary>
        private ObservableCollection<Node> Nodes { get; set; }

        public MainWindow()
        {
            Log.Info("Application started");
            InitializeComponent();
            try
            {
                // The order below matters. Nodes must exist before deserialize may replace it,
                // reloadData binds and immediately re-saves, and loadSettings must run before
                // settingsCheckForUpdates is tested. Any exception, such as a missing settings
                // file or executable, is logged and skips the remaining steps.
                filesPath = ".." + Path.DirectorySeparatorChar;
                savePath = "NodeManager.bin";
                saveName = "Default";
                settingsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "node-manager.settings");
                intern = Directory.Exists(labsharePath);
                Nodes = new ObservableCollection<Node>();
                if (File.Exists(savePath)) deserialize();
                reloadData();
                loadSettings();
                // Hooking Loaded defers the update check until the window has been shown, instead
                // of running it inside the constructor.
                if (settingsCheckForUpdates) Loaded += Button_Update;
                readPDVersion();
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Throws FileNotFoundException when the executable is absent; Button_Download recognises
        /// that case by comparing the exception message to this same path.
        /// </summary>
        private void readPDVersion()
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(filesPath, "Thermo.Discoverer.exe"));
            PDVersion = info.FileMajorPart + "." + info.FileMinorPart;
        }

        #region change colors
        /// <summary>
        /// Lightens each channel by working on its two hex digits. A high digit below C gains 4 and
        /// keeps its low digit; C to F saturates to FF. Example: R 0x3A becomes 7A, G 0x7F becomes
        /// BF and B 0xC0 becomes FF, giving "7ABFFF", which loadSettings prefixes with alpha.
        /// </summary>
        private String GetColorLighter(Color color)
        {
            String hex = String.Format("{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            String ret = "";

            for(int i=0; i<3; i++)
            {
                if (int.Parse(hex[i * 2].ToString(), System.Globalization.NumberStyles.HexNumber) < 12)
                {
                    int j = int.Parse(hex[i * 2].ToString(), System.Globalization.NumberStyles.HexNumber) + 4;
                    ret += j.ToString("X") + hex[i * 2 + 1];
                }
                else
                {
                    ret += "FF";
                }
            }

            return ret;
        }
        /// <summary>
        /// Counterpart of GetColorLighter: a high digit of 4 or more loses 4, anything lower clamps
        /// the channel to 00. Example: 0x3A becomes 00, 0x7F becomes 3F and 0xC0 becomes 80, giving
        /// "003F80".
        /// </summary>
        private String GetColorDarker(Color color)
        {
            String hex = String.Format("{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            String ret = "";

            for (int i = 0; i < 3; i++)
            {
                if(int.Parse(hex[i * 2].ToString(), System.Globalization.NumberStyles.HexNumber) >= 4)
                {
                    int j = int.Parse(hex[i * 2].ToString(), System.Globalization.NumberStyles.HexNumber) - 4;
                    ret += j.ToString("X") + hex[i * 2 + 1];
                }
                else
                {
                    ret += "00";
                }
            }

            return ret;
        }
        #endregion

        #region domain stuff
        /// <summary>
        /// Creates a new AppDomain and instantiates ProxyDomain inside it, so GetAssembly calls
        /// made through asmLoaderProxy execute there; unloadDomain discards the domain afterwards.
        /// </summary>
        private void loadDomain()
        {
            newDomain = AppDomain.CreateDomain("newDomain");
            Type type = typeof(ProxyDomain);
            asmLoaderProxy = (ProxyDomain)newDomain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName);
        }
        /// <summary>
        /// Unloading releases what the domain loaded. The collect, wait-for-finalizers, collect
        /// sequence then reclaims objects that finalizers freed, before both fields are cleared.
        /// </summary>
        private void unloadDomain()
        {
            AppDomain.Unload(newDomain);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            newDomain = null;
            asmLoaderProxy = null;
        }

        /// <summary>
        /// Batch form: one domain serves every path, and the list holds one result per path in
        /// input order. With ReadPDAttributes off it returns an empty list and loads nothing.
        /// </summary>
        public List<String[]> GetAssemblyData(List<String> assemblyPaths)
        {
            if (settingsReadPDAttributes)
            {
                loadDomain();

                List<String[]> ret = new List<string[]>();
                foreach(String assemblyPath in assemblyPaths)
                {
                    ret.Add(asmLoaderProxy.GetAssembly(assemblyPath));
                }

                unloadDomain();

                return ret;
            }

            return new List<String[]>();
        }

        /// <summary>
        /// Single-path form used by scan, add, addZipContents and findAllFilesAndDirs; each call
        /// pays for a full domain create and unload. Callers group on index 0 to find duplicates in
        /// scan and store index 1 as PDVersion. With the setting off both entries are empty
        /// strings.
        /// </summary>
        public String[] GetAssemblyData(String assemblyPath)
        {
            if (settingsReadPDAttributes)
            {
                loadDomain();

                String[] result = asmLoaderProxy.GetAssembly(assemblyPath);

                unloadDomain();

                return result;
            }

            return new String[] { "", "" };
        }
        #endregion

        #region Stuff on Main Window

        #region save stuff
        /// <summary>
        /// Snapshots every file under filesPath in four steps. It copies the files into a staging
        /// folder named saveName, zips that folder to &lt;saveName&gt;.zip, deletes the folder, and
        /// serializes the current Nodes to &lt;saveName&gt;.bin. Button_Restore_Default needs both
        /// outputs.
        /// </summary>
        private void Button_Save_Default(object sender, RoutedEventArgs args)
        {
            doWork(() =>
            {
                try
                {
                    // findAllFilesAndDirs lists all directories before all files, so each
                    // directory entry (name ending in a separator) exists in the staging folder
                    // before files are copied into it. If nothing is found, the staging folder is
                    // never created and CreateFromDirectory throws, which is logged.
                    foreach (FileDescriptor file in findAllFilesAndDirs().SelectMany(node => node.Files))
                    {
                        if (!Directory.Exists(saveName)) Directory.CreateDirectory(saveName);
                        if (file.Name.EndsWith(Path.DirectorySeparatorChar + ""))
                        {
                            if (!Directory.Exists(Path.Combine(saveName, file.Name))) Directory.CreateDirectory(Path.Combine(saveName, file.Name));
                        }
                        else
                        {
                            File.Copy(filesPath + file.Name, Path.Combine(saveName, file.Name), true);
                            // Clearing read-only and other attributes lets Directory.Delete below
                            // remove the staging copies.
                            File.SetAttributes(Path.Combine(saveName, file.Name), FileAttributes.Normal);
                        }
                    }
                    // ZipFile.CreateFromDirectory does not overwrite an existing archive, so the
                    // old zip has its attributes cleared and is deleted first.
                    if (File.Exists(saveName + ".zip"))
                    {
                        File.SetAttributes(saveName + ".zip", FileAttributes.Normal);
                        File.Delete(saveName + ".zip");
                    }
                    ZipFile.CreateFromDirectory(saveName, saveName + ".zip");
                    Directory.Delete(saveName, true);

                    using (FileStream stream = new FileStream(saveName + ".bin", FileMode.Create, FileAccess.Write))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Serialize(stream, Nodes);
                        stream.Close();
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });
        }

        /// <summary>
        /// Rolls filesPath and Nodes back to the saved snapshot. It needs both &lt;saveName&gt;.bin
        /// and &lt;saveName&gt;.zip; if either is missing it does nothing.
        /// </summary>
        private void Button_Restore_Default(object sender, RoutedEventArgs args)
        {
            doWork(() =>
            {
                try
                {
                    if (!File.Exists(saveName + ".bin") || !File.Exists(saveName + ".zip")) return;

                    // Taken with fast = true (no assembly reads) before extraction, so it lists
                    // what was on disk before the restore; this list decides what gets deleted at
                    // the end.
                    IEnumerable<FileDescriptor> allFiles = findAllFilesAndDirs(true).SelectMany(node => node.Files);

                    using (ZipArchive archive = ZipFile.OpenRead(saveName + ".zip"))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            String nameOfFile = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                            String destinationPath = Path.Combine(filesPath, nameOfFile);

                            // Entries whose resolved path falls outside filesPath, for example a
                            // name like "../x", are logged and skipped.
                            if (!IsInsideFolder(filesPath, destinationPath))
                            {
                                Log.Warning("Skipping zip entry outside of the target folder: " + entry.FullName);
                                continue;
                            }

                            // For a directory entry such as "plugins/", the destination ends in a
                            // separator, so GetDirectoryName yields the folder itself, which is
                            // created.
                            if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                entry.ExtractToFile(destinationPath, true);
                            }
                        }
                    }

                    using (FileStream stream = File.OpenRead(saveName + ".bin"))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        // The deserialized list replaces Nodes; hideLoad then rebinds the grid to
                        // the new object.
                        Nodes = (ObservableCollection<Node>) formatter.Deserialize(stream);

                        stream.Close();
                    }

                    // Everything present before the restore that no restored node references is
                    // removed: directories recursively, files after clearing their attributes.
                    // Files created by the extraction are not in the snapshot, so they are kept.
                    foreach (FileDescriptor item in allFiles.Where(item => !Nodes.SelectMany(node => node.Files).Any(file => file.Location.Equals(item.Location))))
                    {
                        if (item.Name.EndsWith(Path.DirectorySeparatorChar + ""))
                        {
                            if(Directory.Exists(filesPath + item.Name)) Directory.Delete(filesPath + item.Name, true);
                        } else if(File.Exists(filesPath + item.Name))
                        {
                            File.SetAttributes(filesPath + item.Name, FileAttributes.Normal);
                            File.Delete(filesPath + item.Name);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });
        }
        #endregion

        #region add stuff
        private void Button_Add_File(object sender, RoutedEventArgs args)
        {
            addFile();
        }

        private void Context_Node_File(object sender, RoutedEventArgs args)
        {
            // Context menu items reach their grid through ContextMenu.PlacementTarget, which
            // Context_MouseLeftButtonUp sets. With no selected row the cast yields null, and
            // addFile then asks for a new node name.
            DataGrid tableView = (DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget;
            addFile((Node)tableView.SelectedItem);
        }

        private void Button_Add_Folder(object sender, RoutedEventArgs args)
        {
            addFolder();
        }

        private void Context_Node_Folder(object sender, RoutedEventArgs args)
        {
            // Same PlacementTarget lookup; a null selection makes addFolder ask for a node name.
            DataGrid tableView = (DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget;
            addFolder((Node)tableView.SelectedItem);
        }

        private void Button_Add_Zip(object sender, RoutedEventArgs args)
        {
            addZip();
        }

        private void Context_Node_Zip(object sender, RoutedEventArgs args)
        {
            // Same PlacementTarget lookup; a null selection makes addZipContents ask for a node
            // name.
            DataGrid tableView = (DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget;
            addZip((Node)tableView.SelectedItem);
        }

        /// <summary>
        /// Copies user-chosen files into filesPath under one node. When node is null, a name is
        /// asked for, defaulting to the first file's name without extension. An existing node with
        /// that name is reused; otherwise a new one is added.
        /// </summary>
        private void addFile(Node node = null)
        {
            doWork(() =>
            {
                try
                {
                    System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog()
                    {
                        Multiselect = true
                    };
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string[] filenames = dialog.FileNames;

                        string[] stringPieces = filenames[0].Split(Path.DirectorySeparatorChar);
                        // Base folder is the first file's path minus its file name, built by
                        // dropping the pieces equal to the last piece, e.g. "C:\in\a.dll" gives
                        // "C:\in". add strips this prefix, so all selected files land directly in
                        // filesPath.
                        string baseFolder = string.Join(Path.DirectorySeparatorChar + "", stringPieces.Where(tmp => tmp != stringPieces.LastOrDefault()).ToArray());
                        
                        Node n;
                        if (node == null)
                        {
                            string newName = giveNodeName(Path.GetFileNameWithoutExtension(filenames.FirstOrDefault()));
                            
                            if (Nodes.Any(a => a.Name.Equals(newName))) n = Nodes.Where(a => a.Name.Equals(newName)).FirstOrDefault();
                            else {
                                n = new Node(newName);
                                Nodes.Add(n);
                            }
                        } else
                        {
                            n = node;
                        }
                        add(n, filenames, baseFolder);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });
        }

        /// <summary>
        /// Mirrors the chosen folder's tree into filesPath. Each subdirectory is created and
        /// recorded on the node as a directory entry (relative name plus separator); then every
        /// file is handed to add with the chosen folder as root.
        /// </summary>
        private void addFolder(Node node = null)
        {
            doWork(() =>
            {
                try
                {
                    System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        String folderPath = dialog.SelectedPath;
                        String[] directories = Directory.GetDirectories(folderPath, "*", SearchOption.AllDirectories);

                        Node n;
                        if (node == null)
                        {
                            String lastFolderName = folderPath.Split(Path.DirectorySeparatorChar).Last();
                            String newName = giveNodeName(lastFolderName);
                            if (Nodes.Any(a => a.Name.Equals(newName))) n = Nodes.Where(a => a.Name.Equals(newName)).FirstOrDefault();
                            else
                            {
                                n = new Node(newName);
                                Nodes.Add(n);
                            }
                        } else
                        {
                            n = node;
                        }

                        foreach (String directory in directories)
                        {
                            // Relative subdirectory path, e.g. folder "C:\in" and directory
                            // "C:\in\sub\x" give "sub\x"; the +1 skips the separator.
                            String directoryPath = directory.Substring(folderPath.Length + 1);

                            if (!Directory.Exists(directoryPath))
                            {
                                Directory.CreateDirectory(Path.Combine(filesPath, directoryPath));
                            }

                            n.Files.Add(new FileDescriptor(directoryPath + Path.DirectorySeparatorChar, Path.Combine(filesPath, directoryPath), ""));
                        }

                        // If the folder holds no files, allFiles[0] throws and the catch logs it,
                        // while the directory entries already recorded stay. Otherwise the prefix
                        // equals folderPath, and add strips folderPath plus one separator from
                        // each file.
                        String[] allFiles = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);
                        add(n, allFiles, allFiles[0].Substring(0, folderPath.Length));
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });
        }


        /// <summary>
        /// Lets the user pick a single zip and extracts it into filesPath through addZipContents.
        /// </summary>
        private void addZip(Node node = null)
        {
            doWork(() =>
            {
                try
                {
                    System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog
                    {
                        Multiselect = false,
                        Filter = "Zip Files|*.zip"
                    };
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        String filename = dialog.FileName;

                        addZipContents(filename, node);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });
        }

        /// <summary>
        /// Extracts a zip into filesPath and records its entries on a node chosen as addFile does;
        /// the default name is the zip's file name without extension. Existing files trigger the
        /// same two-stage overwrite prompts as add. Afterwards dll PDVersions are refreshed for the
        /// whole node and LastModified for every node. Cancel at a prompt returns at once, skipping
        /// both refreshes.
        /// </summary>
        private void addZipContents(String path, Node node = null)
        {
            Log.Info("Zip adding");
            Node n;
            if (node == null)
            {
                String fileName = Path.GetFileNameWithoutExtension(path.Split(Path.DirectorySeparatorChar).LastOrDefault());
                string newName = giveNodeName(fileName);

                if (Nodes.Any(a => a.Name.Equals(newName))) n = Nodes.Where(a => a.Name.Equals(newName)).FirstOrDefault();
                else
                {
                    n = new Node(newName);
                    Nodes.Add(n);
                }
            }
            else
            {
                n = node;
            }
            using (var archive = ZipFile.OpenRead(path))
            {
                // Answers persist across entries. YESTOALL or NOTOALL stops further prompts, while
                // YES or NO asks again at the next clash. The second variable tracks the extra
                // prompt for files that the Default node lists by the same name.
                CustomMessageBoxResult overwrite = CustomMessageBoxResult.NONE;
                CustomMessageBoxResult overwriteDefaults = CustomMessageBoxResult.NONE;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    String nameOfFile = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    String destinationPath = Path.Combine(filesPath, nameOfFile);
                    if (!IsInsideFolder(filesPath, destinationPath))
                    {
                        Log.Warning("Skipping zip entry outside of the target folder: " + entry.FullName);
                        continue;
                    }
                    // Parent folders are created for every entry, since a zip does not have to
                    // contain separate directory entries.
                    String path2 = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(path2))
                    {
                        Directory.CreateDirectory(path2);
                    }

                    // Directory entry: the destination is rewritten without its trailing segment,
                    // e.g. "..\plugins\" becomes "..\plugins". This matches the Location form used
                    // elsewhere for directories.
                    if (entry.FullName.EndsWith("/"))
                    {
                        if (!Directory.Exists(destinationPath)) Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                        string[] stringPieces = destinationPath.Split(Path.DirectorySeparatorChar);
                        destinationPath = string.Join(Path.DirectorySeparatorChar + "", stringPieces.Where(tmp => tmp != stringPieces.LastOrDefault()).ToArray());
                    }
                    else if (!File.Exists(destinationPath))
                    {
                        entry.ExtractToFile(destinationPath, true);
                    }
                    else
                    {
                        if (overwrite != CustomMessageBoxResult.YESTOALL && overwrite != CustomMessageBoxResult.NOTOALL)
                        {
                            overwrite = CustomMessageBox.Show("Overwrite", "The file \"" + nameOfFile + "\" already exists. Overwrite?");
                        }
                        if (overwrite == CustomMessageBoxResult.YES || overwrite == CustomMessageBoxResult.YESTOALL)
                        {
                            // A file counts as a default file when the Default node has a
                            // descriptor whose Name equals this entry's relative name.
                            if (Nodes.Any(a => a.Name.Equals("Default")) && Nodes.Where(a => a.Name.Equals("Default")).First().Files.Any(f => f.Name.Equals(nameOfFile)))
                            {
                                if (overwriteDefaults != CustomMessageBoxResult.YESTOALL && overwriteDefaults != CustomMessageBoxResult.NOTOALL)
                                {
                                    overwriteDefaults = CustomMessageBox.Show("Overwrite", "The file \"" + nameOfFile + "\" is a default file and probably needed in this version for the software to run properly. Still overwrite?");
                                }
                                if (overwriteDefaults == CustomMessageBoxResult.YES || overwriteDefaults == CustomMessageBoxResult.YESTOALL)
                                {
                                    entry.ExtractToFile(destinationPath, true);
                                }
                                else if (overwriteDefaults == CustomMessageBoxResult.CANCEL) return;
                            }
                            else
                            {
                                entry.ExtractToFile(destinationPath, true);
                            }
                        } else if (overwrite == CustomMessageBoxResult.CANCEL) return;
                    }
                    
                    // The entry is recorded whether or not it was extracted, so a declined
                    // overwrite still lists the existing file on the node. An entry whose Location
                    // is already on the node is not added twice.
                    if (!n.Files.Any(des => des.Location.Equals(destinationPath)))
                    {
                        n.Files.Add(new FileDescriptor(nameOfFile, destinationPath, ""));
                    }
                }
            }
            // Every dll on the node, not only the new ones, has its PDVersion re-read from index 1
            // of GetAssemblyData. Loader failures are logged once per inner exception.
            foreach (FileDescriptor item in n.Files)
            {
                if (item.Location.EndsWith(".dll"))
                {
                    try
                    {
                        String[] tmp = GetAssemblyData(item.Location);
                        if (tmp != null)
                        {
                            item.PDVersion = tmp[1];
                        }
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        foreach (Exception loaderException in ex.LoaderExceptions)
                        {
                            Log.Warning(loaderException.Message);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
            }

            foreach (Node item2 in Nodes)
            {
                // LastModified is the newest write time among the node's files, ignoring names
                // that start with "unins" and the IgnoredExtensions. DefaultIfEmpty keeps the
                // previous value when no file qualifies, so Max never sees an empty sequence.
                item2.LastModified = item2.Files.Where(file => !file.Name.StartsWith("unins") && !IgnoredExtensions.Any(ext => file.Location.EndsWith(ext))).Select(file => new FileInfo(file.Location).LastWriteTime).DefaultIfEmpty(item2.LastModified).Max();
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares them by prefix, ignoring case. The
        /// base gets a trailing separator first, so a sibling folder whose name merely starts with
        /// the base name does not count as inside. An empty base means the current directory.
        /// </summary>
        private static bool IsInsideFolder(String baseFolder, String path)
        {
            String fullBase = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString())) fullBase += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies files into filesPath, keeping their paths relative to root, and records them on
        /// node. A destination already tracked by any node prompts, showing old and new file
        /// versions; an untracked destination is overwritten silently. Cancel returns immediately,
        /// leaving later files unprocessed and LastModified untouched.
        /// </summary>
        private void add(Node node, String[] allFiles, String root)
        {
            Log.Info("Adding");
            try
            {
                CustomMessageBoxResult overwrite = CustomMessageBoxResult.NONE;
                CustomMessageBoxResult overwriteDefaults = CustomMessageBoxResult.NONE;

                foreach (String fileInDir in allFiles)
                {
                    // Example: root "C:\in" and file "C:\in\sub\a.dll" give "sub\a.dll", copied to
                    // "..\sub\a.dll". Target folders are not created here; addFolder creates them
                    // beforehand, and addFile puts everything at the top level.
                    String nameOfFile = fileInDir.Substring(root.Length + 1);
                    String destinationPath = filesPath + nameOfFile;

                    // FileVersion is null for files without version resources, hence "unknown" in
                    // the prompt text.
                    String newVersion = FileVersionInfo.GetVersionInfo(fileInDir).FileVersion ?? "unknown";

                    // Ownership is looked up across all nodes by exact Location string, so a file
                    // reached through a differently spelled path is treated as new.
                    FileDescriptor toOverwrite = Nodes.SelectMany(a => a.Files).Where(tmp => tmp.Location.Equals(destinationPath)).FirstOrDefault();
                    if (toOverwrite == null)
                    {
                        try
                        {
                            File.Copy(fileInDir, destinationPath, true);
                            File.SetAttributes(destinationPath, FileAttributes.Normal);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                    }
                    else
                    {
                        String versionOld = FileVersionInfo.GetVersionInfo(destinationPath).FileVersion ?? "unknown";
                        if (overwrite != CustomMessageBoxResult.NOTOALL && overwrite != CustomMessageBoxResult.YESTOALL)
                        {
                            overwrite = CustomMessageBox.Show("Overwrite", "The file \"" + nameOfFile + "\" already exists in (" + String.Join(", ", Nodes.Where(a => a.Files.Contains(toOverwrite))) + ") (old version: " + versionOld + ", new version: " + newVersion + "). Overwrite?");
                        }
                        if (overwrite == CustomMessageBoxResult.YES || overwrite == CustomMessageBoxResult.YESTOALL)
                        {
                            // The second prompt appears only when one of the owning nodes is named
                            // exactly "Default".
                            if (Nodes.Where(a => a.Files.Contains(toOverwrite)).Any(a => a.Name.Equals("Default")))
                            {
                                if (overwriteDefaults != CustomMessageBoxResult.YESTOALL && overwriteDefaults != CustomMessageBoxResult.NOTOALL)
                                {
                                    overwriteDefaults = CustomMessageBox.Show("Overwrite", "The file \"" + nameOfFile + "\" is a default file and probably needed in this version for the software to run properly (old version: " + versionOld + ", new version: " + newVersion + "). Still overwrite?");
                                }
                                if (overwriteDefaults == CustomMessageBoxResult.YES || overwriteDefaults == CustomMessageBoxResult.YESTOALL)
                                {
                                    try
                                    {
                                        File.Copy(fileInDir, destinationPath, true);
                                        File.SetAttributes(destinationPath, FileAttributes.Normal);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error(e);
                                    }
                                }
                                else if (overwriteDefaults == CustomMessageBoxResult.CANCEL) return;
                                
                            }
                            else
                            {
                                try
                                {
                                    File.Copy(fileInDir, destinationPath, true);
                                    File.SetAttributes(destinationPath, FileAttributes.Normal);
                                }
                                catch (Exception e)
                                {
                                    Log.Error(e);
                                }
                            }
                        } else if (overwrite == CustomMessageBoxResult.CANCEL) return;
                    }
                    // PDVersion stays empty unless the setting is on and the copied dll yields
                    // attribute data.
                    String version = "";
                    if (destinationPath.EndsWith(".dll"))
                    {
                        try
                        {
                            String[] tmp = GetAssemblyData(destinationPath);
                            if (tmp != null)
                            {
                                version = tmp[1];
                            }
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            foreach (Exception loaderException in ex.LoaderExceptions)
                            {
                                Log.Warning(loaderException.Message);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                    }
                    // A file already on this node only has its PDVersion refreshed, so adding it
                    // again creates no duplicate. Declined overwrites also end up listed here.
                    if (!node.Files.Any(des => des.Location.Equals(destinationPath)))
                    {
                        node.Files.Add(new FileDescriptor(nameOfFile, destinationPath, version));
                    }
                    else
                    {
                        node.Files.Where(des => des.Location.Equals(destinationPath)).FirstOrDefault().PDVersion = version;
                    }
                }

                foreach(Node n in Nodes)
                {
                    n.LastModified = n.Files.Where(file => !file.Name.StartsWith("unins") && !IgnoredExtensions.Any(ext => file.Location.EndsWith(ext))).Select(file => new FileInfo(file.Location).LastWriteTime).DefaultIfEmpty(n.LastModified).Max();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        #endregion

        #region delete stuff

        private void Context_Node_Delete(object sender, RoutedEventArgs e)
        {
            DataGrid tableView = (DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget;
            removeNode((Node)tableView.SelectedItem);
        }

        private void Context_File_Delete(object sender, RoutedEventArgs e)
        {
            DataGrid tableView = (DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget;

            // Selection is cell-based, so one row yields several cells; Distinct collapses them.
            // Cells whose item is not a FileDescriptor become null, which removeFromList skips.
            // The owning node is taken from the node grid's selection.
            List<FileDescriptor> descriptors = new List<FileDescriptor>(tableView.SelectedCells.Select(cell => cell.Item is FileDescriptor ? (FileDescriptor)cell.Item : null).Distinct());

            removeFromList((Node)NodeData.SelectedItem, descriptors, true, true);
        }

        /// <summary>
        /// Deletes a node and all its files from disk. The Default node needs a Yes first; the
        /// per-file Default prompt in removeFromList is switched off.
        /// </summary>
        private void removeNode(Node node)
        {
            if (node == null) return;
            doWork(() =>
            {
                if (node.Name.Equals("Default"))
                {
                    MessageBoxResult messageBoxResult = MessageBox.Show("This is the default node, containing all your important files to run the software. Do you still want to delete it?", "Delete default node", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (messageBoxResult == MessageBoxResult.No || messageBoxResult == MessageBoxResult.Cancel) return;
                }

                // Copied into a separate list because removeFromList removes from node.Files while
                // iterating toDelete; iterating the live collection would throw.
                List<FileDescriptor> toDelete = new List<FileDescriptor>();
                foreach (FileDescriptor file in node.Files)
                {
                    toDelete.Add(file);
                }
                removeFromList(node, toDelete, true, false);
                reloadData();
            });
        }

        /// <summary>
        /// Deletes descriptors from disk and from every node holding them. showWarning controls the
        /// prompt for files shared by several nodes; showDefaultWarning controls the prompt for
        /// files in a node whose name contains "Default". Nodes left without files are removed.
        /// Cancel returns straight away, skipping the LastModified pass and the closing reloadData.
        /// </summary>
        private void removeFromList(Node node, IEnumerable<FileDescriptor> toDelete, bool showWarning = true, bool showDefaultWarning = true)
        {
            Log.Info("Deleting");
            try
            {
                CustomMessageBoxResult nodeWarning = CustomMessageBoxResult.NONE;
                CustomMessageBoxResult defaultWarning = CustomMessageBoxResult.NONE;

                foreach (FileDescriptor fileDescriptor in toDelete)
                {
                    if (fileDescriptor != null)
                    {
                        // Deferred query: it is re-evaluated each time it is used, so it reflects
                        // removals made in between.
                        IEnumerable<Node> nodes = Nodes.Where(a => a.Files.Contains(fileDescriptor));

                        if (nodes.Count() > 1 && showWarning)
                        {
                            if (nodeWarning != CustomMessageBoxResult.NOTOALL && nodeWarning != CustomMessageBoxResult.YESTOALL)
                            {
                                nodeWarning = CustomMessageBox.Show("Delete all", "The file \"" + fileDescriptor.Name + "\" is used by multiple Nodes (" + String.Join(", ", nodes.Select(a => a.Name)) + "). Delete it for all the Nodes?");
                            }
                            // Declining the shared-file prompt only detaches the file from this
                            // node; the file stays on disk for the other nodes.
                            if (nodeWarning == CustomMessageBoxResult.NO || nodeWarning == CustomMessageBoxResult.NOTOALL)
                            {
                                node.Files.Remove(fileDescriptor);
                                continue;
                            }
                            else if (nodeWarning == CustomMessageBoxResult.CANCEL)
                            {
                                return;
                            }
                        }

                        // Uses Name.Contains, not Equals, so any node with "Default" anywhere in
                        // its name triggers this prompt. Declining leaves the file untouched
                        // everywhere.
                        if (nodes.Any(a => a.Name.Contains("Default")) && showDefaultWarning)
                        {
                            if (defaultWarning != CustomMessageBoxResult.NOTOALL && defaultWarning != CustomMessageBoxResult.YESTOALL)
                            {
                                defaultWarning = CustomMessageBox.Show("Delete default node", "The file \"" + fileDescriptor.Name + "\" is a default node, so probably an important file to run the software. Do you still want to delete it?");
                            }
                            if (defaultWarning == CustomMessageBoxResult.NO || defaultWarning == CustomMessageBoxResult.NOTOALL)
                            {
                                continue;
                            }
                            else if (defaultWarning == CustomMessageBoxResult.CANCEL)
                            {
                                return;
                            }
                        }

                        if (fileDescriptor.Name.EndsWith("/") || fileDescriptor.Name.EndsWith(Path.DirectorySeparatorChar + ""))
                        {
                            // Deleting a directory also drops every descriptor, in any node, whose
                            // name starts with the directory's name; e.g. "plugins\" takes
                            // "plugins\a.dll" with it. Nodes emptied this way are removed.
                            List<FileDescriptor> childDescriptors = new List<FileDescriptor>(Nodes.SelectMany(a => a.Files).Where(desc => desc.Name.StartsWith(fileDescriptor.Name) && !desc.Name.Equals(fileDescriptor.Name)));
                            foreach (FileDescriptor descript in childDescriptors)
                            {
                                // ToList is needed because Nodes.Remove inside the loop would
                                // otherwise modify the collection being enumerated.
                                foreach (Node n in Nodes.Where(a => a.Files.Contains(descript)).ToList())
                                {
                                    n.Files.Remove(descript);
                                    if (!n.Files.Any()) Nodes.Remove(n);
                                }
                            }
                            if (Directory.Exists(Path.Combine(filesPath, fileDescriptor.Name)))
                                Directory.Delete(Path.Combine(filesPath, fileDescriptor.Name), true);
                        }
                        else
                        {
                            if (File.Exists(Path.Combine(filesPath, fileDescriptor.Name)))
                            {
                                File.SetAttributes(Path.Combine(filesPath, fileDescriptor.Name), FileAttributes.Normal);
                                File.Delete(Path.Combine(filesPath, fileDescriptor.Name));
                            }
                        }

                        // Emptied nodes are collected first and removed afterwards, because nodes
                        // is a live query over Nodes and removing while enumerating it would
                        // throw.
                        List<Node> nodesToBeRemoved = new List<Node>();
                        foreach (Node n in nodes)
                        {
                            n.Files.Remove(fileDescriptor);
                            if (!n.Files.Any()) nodesToBeRemoved.Add(n);
                        }

                        foreach (Node n in nodesToBeRemoved)
                        {
                            Nodes.Remove(n);
                        }
                    }
                }

                // The node passed in is dropped when it ends up empty, including after NO answers
                // that only detached its files.
                if (!node.Files.Any()) Nodes.Remove(node);

                foreach (Node item in Nodes)
                {
                    item.LastModified = item.Files.Where(file => !file.Name.StartsWith("unins") && !IgnoredExtensions.Any(ext => file.Location.EndsWith(ext))).Select(file => new FileInfo(file.Location).LastWriteTime).DefaultIfEmpty(item.LastModified).Max();
                }
            }
            catch(Exception e)
            {
                Log.Error(e);
            }
            reloadData();
        }

        #endregion

        #region webstuff

        #region download

        /// <summary>
        /// Lets the user pick a download from DownloadList for the current version, then installs
        /// it. An .exe is run hidden and waited for, after which scan collects new files into a
        /// node named after the download. A .zip is extracted into the node of that name, which is
        /// created if missing. Finally the node's URL is set and the downloaded file deleted.
        /// </summary>
        private void Button_Download(object sender, RoutedEventArgs args)
        {
            Log.Info("Downloading");
            try
            {
                List<String> webResult;
                //Lets make the client fetch that information
                try
                {
                    // If the compatibility list cannot be fetched, the whole download is abandoned
                    // with a warning.
                    webResult = new WebClient().DownloadString("https://nodes.example/node-compatibility.txt").Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                } catch(Exception)
                {
                    Log.Warning("Webiste down, continuing without update check");
                    return;
                }
                
                // Re-read on every download; a missing executable throws FileNotFoundException,
                // which the first catch below handles.
                readPDVersion();
                DownloadList downloadNodes = new DownloadList(PDVersion, Nodes.Select(node => node.URL));

                ConnInfo result = default(ConnInfo);

                // The dialog's result is read only when ShowDialog returns false; otherwise result
                // keeps its default value. A result whose Name, URL and Location are all null ends
                // the method.
                if(downloadNodes.ShowDialog() == false)
                {
                    result = downloadNodes.result;
                } 
                if(result.Name == null && result.URL == null && result.Location == null) {
                    return;
                }
                
                doWork(() =>
                {
                    try
                    {
                        switch (Path.GetExtension(result.Location))
                        {
                            case ".exe":
                                ProcessStartInfo processStartInfo = new ProcessStartInfo
                                {
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    FileName = result.Location
                                };
                                Process process = new Process
                                {
                                    StartInfo = processStartInfo
                                };
                                process.Start();
                                process.WaitForExit();
                                // scan with a non-empty name puts every untracked item under
                                // filesPath into a new node called result.Name, without asking.
                                scan(result.Name);
                                break;
                            case ".zip":
                                if (Nodes.Any(a => a.Name.Equals(result.Name)))
                                    addZipContents(result.Location, Nodes.Where(a => a.Name.Equals(result.Name)).FirstOrDefault());
                                else
                                {
                                    Node n = new Node(result.Name);

                                    Nodes.Add(n);

                                    addZipContents(result.Location, n);

                                }
                                break;
                        }


                        // First throws when no node carries that name, e.g. when scan found
                        // nothing new or the extension was neither .exe nor .zip. The catch logs
                        // it, and the downloaded file is then not deleted.
                        Nodes.Where(node => node.Name.Equals(result.Name)).First().URL = result.URL;
                        if(result.Location != null) File.Delete(result.Location);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                });
            }
            catch (FileNotFoundException e)
            {
                // Tells a missing executable, raised by readPDVersion, apart from other missing
                // files by comparing the exception message to its path.
                if (e.Message.Equals(Path.Combine(filesPath, "Thermo.Discoverer.exe")))
                {
                    MessageBox.Show("Could not find Thermo.Discoverer.exe in folder \"" + Path.GetFullPath(filesPath) + "\" to determine Thermo Discoverer version.", "Error at download", MessageBoxButton.OK, MessageBoxImage.Error);
                } else
                {
                    MessageBox.Show("An error occured: " + e.GetType().ToString(), "Error at download", MessageBoxButton.OK, MessageBoxImage.Error);
                    Log.Error(e);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("An error occured: " + e.GetType().ToString(), "Error at download", MessageBoxButton.OK, MessageBoxImage.Error);
                Log.Error(e);
            }
        }

        #endregion

        #region rename

        private void Context_Node_Rename(object sender, RoutedEventArgs e)
        {
            // Running inside doWork means the overlay covers the input box, and the grids are
            // reloaded and saved afterwards.
            doWork(() =>
            {
                renameNode();
            });
        }

        /// <summary>
        /// Renames the selected node; the Default node cannot be renamed. Choosing another node's
        /// name merges the two: all files move into that node and the selected node is removed.
        /// </summary>
        private void renameNode()
        {
            Log.Info("Renaming");
            try
            {
                if (((Node)NodeData.SelectedItem).Name.Equals("Default"))
                {
                    MessageBox.Show("You can not rename the Default node", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                string newName = giveNodeName(((Node)NodeData.SelectedItem).Name);

                if (!newName.Equals(((Node)NodeData.SelectedItem).Name) && Nodes.Any(a => a.Name.Equals(newName)))
                {
                    Node existing = Nodes.Where(a => a.Name.Equals(newName)).First();
                    Node tomove = Nodes.Where(node => ((Node) NodeData.SelectedItem).Name.Equals(node.Name)).First();
                    foreach(FileDescriptor file in tomove.Files)
                    {
                        existing.Files.Add(file);
                    }
                    Nodes.Remove(tomove);
                    return;
                }
                Nodes.Where(node => ((Node)NodeData.SelectedItem).Name.Equals(node.Name)).First().Name = newName;
            }
            catch (Exception exception)
            {
                Log.Error(exception);
            }
        }

        /// <summary>
        /// Asks for a node name pre-filled with oldName. An existing name other than oldName needs
        /// confirmation to merge; answering No asks again recursively. An empty answer, which is
        /// also what the input box returns on cancel, falls back to oldName.
        /// </summary>
        private String giveNodeName(String oldName)
        {
            string newName = Interaction.InputBox("How would you like your Node to be called?", "Name", oldName);
            if (Nodes.Any(node => node.Name.Equals(newName)) && !newName.Equals(oldName) && MessageBox.Show("The node " + newName + " already exists. Do you want to integrate the files into " + newName + "?", "Integrate node", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return giveNodeName(oldName);
            if (!newName.Equals("")) return newName;
            return oldName;
        }

        #endregion

        #region scan
        /// <summary>
        /// Scans the Node-Manager folder for new entries
        /// </summary>
        /// <param name="sender">Where the call was called from</param>
        /// <param name="args">Additional arguments</param>
        private void Button_Scan(object sender, RoutedEventArgs args)
        {
            scan();
        }

        /// <summary>
        /// Reconciles Nodes with the disk in several passes. Untracked items go into one new node,
        /// named newNodeName or, after confirmation, by the user. Descriptors whose Location no
        /// longer exists are removed and emptied nodes dropped. Version data is copied from the
        /// fresh listing. With ReadPDAttributes on, dlls whose index-0 values collide are reported
        /// and flagged as Conflict. showMessages false hides the informational dialogs but not the
        /// create-node question or the removal notice.
        /// </summary>
        private void scan(String newNodeName = "", bool showMessages = true)
        {
            Log.Info("Scanning");
            doWork(() =>
            {
                try
                {
                    // findAllFilesAndDirs runs once here. The SelectMany is lazy but walks that
                    // same returned collection, so the corrections made in the loop below stick to
                    // these descriptor objects for every later enumeration.
                    IEnumerable<FileDescriptor> allItems = findAllFilesAndDirs().SelectMany(a => a.Files);
                    foreach(FileDescriptor fileDesc in allItems)
                    {
                        if(fileDesc.Location == null)
                        {
                            fileDesc.Location = Path.Combine(filesPath, fileDesc.Name);
                        }

                        // Names beginning with ".." are treated as paths. The version is read from
                        // them, they become the Location, and the first segment is dropped from
                        // the Name, e.g. "..\sub\a.dll" gives Name "sub\a.dll".
                        if (fileDesc.Name.StartsWith(".."))
                        {
                            String[] stringPieces = fileDesc.Name.Split(Path.DirectorySeparatorChar);
                            fileDesc.Version = FileVersionInfo.GetVersionInfo(fileDesc.Name).FileVersion ?? "unknown";
                            fileDesc.Location = fileDesc.Name;
                            fileDesc.Name = string.Join(Path.DirectorySeparatorChar + "", stringPieces.Where(tmp => tmp != stringPieces.FirstOrDefault()).ToArray());
                        }

                        // Directory entries get a Location without trailing separator; e.g.
                        // "plugins\" becomes filesPath combined with "plugins". This is the form
                        // findAllFilesAndDirs and addZipContents use, so Location comparisons
                        // match.
                        if (fileDesc.Name.EndsWith(Path.DirectorySeparatorChar + ""))
                        {
                            String[] stringPieces = fileDesc.Name.Split(Path.DirectorySeparatorChar);
                            String name = string.Join(Path.DirectorySeparatorChar + "", stringPieces.Where(tmp => tmp != stringPieces.LastOrDefault()).ToArray());
                            fileDesc.Location = Path.Combine(filesPath, name);
                        }
                    }
                    // Untracked items are those listed on disk with no descriptor of the same
                    // Location in any node. New nodes receive copies of them, not the listing
                    // objects themselves.
                    IEnumerable<FileDescriptor> items = allItems.Where(item => !Nodes.SelectMany(node => node.Files).Any(file => file.Location.Equals(item.Location)));

                    if (items.Count() > 0)
                    {
                        if(string.IsNullOrWhiteSpace(newNodeName))
                        {
                            if (MessageBox.Show(items.Count().ToString() + " new items found. Would you like to create a new Node for them?", "Create node", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                Node nn = new Node(giveNodeName(""));
                                foreach (FileDescriptor desc in items)
                                {
                                    nn.Files.Add(new FileDescriptor(desc));
                                }
                                Nodes.Add(nn);
                            }
                        } else {
                            Node nn = new Node(newNodeName);
                            foreach (FileDescriptor desc in items)
                            {
                                nn.Files.Add(new FileDescriptor(desc));
                            }
                            Nodes.Add(nn);
                        }
                    }
                    else if (showMessages)
                    {
                        MessageBox.Show("No new items could be found", "No items", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }

                    // Materialized with new List so the removals below do not change the set being
                    // iterated.
                    items = new List<FileDescriptor>(Nodes.SelectMany(a => a.Files).Where(item => !allItems.Any(file => item.Location.Equals(file.Location))));

                    if (items.Count() > 0)
                    {
                        MessageBox.Show(items.Count().ToString() + " items have been removed from nodes", "Removed nodes", MessageBoxButton.OK, MessageBoxImage.Question);

                        foreach (FileDescriptor file in items)
                        {
                            foreach (Node n in Nodes.Where(node => node.Files.Contains(file)))
                            {
                                n.Files.Remove(file);
                            }
                        }
                        List<Node> toDelete = new List<Node>();
                        foreach (Node node in Nodes)
                        {
                            if (node.Files.Count == 0) toDelete.Add(node);
                        }
                        foreach (Node node in toDelete)
                        {
                            Nodes.Remove(node);
                        }
                    }

                    // Refreshes LastModified, Version and PDVersion on every tracked descriptor
                    // from the on-disk listing, matched by Location.
                    foreach (FileDescriptor file in allItems)
                    {
                        foreach (FileDescriptor item in Nodes.SelectMany(node => node.Files).Where(f => f.Location.Equals(file.Location)))
                        {
                            item.LastModified = file.LastModified;
                            item.Version = file.Version;
                            item.PDVersion = file.PDVersion;
                        }
                    }
                    foreach(Node n in Nodes)
                    {
                        n.LastModified = n.Files.Where(file => !file.Name.StartsWith("unins") && !IgnoredExtensions.Any(ext => file.Location.EndsWith(ext))).Select(file => new FileInfo(file.Location).LastWriteTime).DefaultIfEmpty(n.LastModified).Max();
                    }

                    // Maps each dll's Location to index 0 of GetAssemblyData; a failure for one
                    // dll is logged and that dll is left out.
                    Dictionary<String, String> keyValuePairs = new Dictionary<string, string>();

                    foreach (FileDescriptor item in allItems.Where(item => item.Location.EndsWith(".dll")))
                    {
                        try
                        {
                            String[] tmp = GetAssemblyData(item.Location);
                            if (tmp != null)
                            {
                                keyValuePairs.Add(item.Location, tmp[0]);
                            }
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            foreach (Exception loaderException in ex.LoaderExceptions)
                            {
                                Log.Warning(loaderException.Message);
                            }
                        }
                        catch (Exception exc)
                        {
                            Log.Error(exc);
                        }
                    }

                    // Groups Locations by that value; a group with more than one Location means
                    // several dlls report the same value. With the setting off every value is
                    // empty, which is why the report below also requires settingsReadPDAttributes.
                    IEnumerable<IGrouping<string, KeyValuePair<string, string>>> duplicates = keyValuePairs.GroupBy(kv => kv.Value).Where(entry => entry.Count() > 1);

                    if (showMessages)
                    {
                        if (settingsReadPDAttributes && duplicates.Any())
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Possibly conflicting files found: \n");

                            foreach (var duplicate in duplicates)
                            {
                                sb.AppendLine(String.Join(" <--> ", duplicate.Select(kv => kv.Key)));
                            }

                            MessageBox.Show(sb.ToString(), "Duplicates", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                            // Flags every tracked descriptor whose Location belongs to any
                            // duplicate group.
                            foreach(FileDescriptor item in Nodes.SelectMany(node => node.Files).Where(f => duplicates.SelectMany(duplicate => duplicate.Select(kv => kv.Key)).Any(loc => f.Location.Equals(loc))))
                            {
                                item.Conflict = true;
                            }
                        }
                        MessageBox.Show("All items have been updated from all nodes", "Updated entries", MessageBoxButton.OK, MessageBoxImage.Question);
                    }
                }
                catch(Exception e)
                {
                    Log.Error(e);
                }
            });
        }

        /// <summary>
        /// Lists every directory and file under filesPath, recursively, into a single node named
        /// "Unknown", leaving out anything under the running assembly's folder. Directory entries
        /// come first and their names end with a separator. fast = true skips reading dll
        /// attributes. The returned collection is empty when nothing qualifies.
        /// </summary>
        private ObservableCollection<Node> findAllFilesAndDirs(bool fast = false)
        {
            String[] allFiles = Directory.GetFiles(filesPath, "*", SearchOption.AllDirectories);
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().Location);
            String root = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            ObservableCollection<Node> ret = new ObservableCollection<Node>();

            String[] allDirs = Directory.GetDirectories(filesPath, "*", SearchOption.AllDirectories);

            Node unknown = new Node("Unknown");

            foreach (String dir in allDirs)
            {
                // Entries whose full path starts with root, the running assembly's directory, are
                // left out.
                if (!Path.GetFullPath(dir).StartsWith(root))
                {
                    string[] stringPieces = dir.Split(Path.DirectorySeparatorChar);
                    // The name is built by dropping the pieces equal to the first piece, e.g.
                    // "..\plugins\sub" gives "plugins\sub", while the raw path stays as Location.
                    string name = string.Join(Path.DirectorySeparatorChar + "", stringPieces.Where(str => str != stringPieces.FirstOrDefault()).ToArray());
                    unknown.Files.Add(new FileDescriptor(name + Path.DirectorySeparatorChar, dir, ""));
                }
            }

            foreach (String tmpf in allFiles)
            {
                if (!Path.GetFullPath(tmpf).StartsWith(root))
                {
                    string[] stringPieces = tmpf.Split(Path.DirectorySeparatorChar);
                    string name = string.Join(Path.DirectorySeparatorChar + "", stringPieces.Where(str => str != stringPieces.FirstOrDefault()).ToArray());

                    String version = "";
                    if (tmpf.EndsWith(".dll") && !fast)
                    {
                        try
                        {
                            string[] tmp = GetAssemblyData(tmpf);
                            if (tmp != null)
                            {
                                version = tmp[1];
                            }
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            foreach (Exception loaderException in ex.LoaderExceptions)
                            {
                                Log.Warning(loaderException.Message);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                    }
                    unknown.Files.Add(new FileDescriptor(name, tmpf, version));
                }
            }

            if (unknown.Files.Any()) ret.Add(unknown);
            return ret;
        }

        #endregion

        #region order
        /// <summary>
        /// Runs the server install in a console that /k keeps open; the overlay from showLoad stays
        /// until that console exits and ProcessExited hides it.
        /// </summary>
        private void Button_Install(object sender, RoutedEventArgs args)
        {
            Log.Info("Thermo Install");
            showLoad();
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "cmd.exe";
            startInfo.WorkingDirectory = filesPath;
            startInfo.Arguments = "/k Thermo.Magellan.Server.exe -install";
            process.StartInfo = startInfo;
            process.Start();
            process.EnableRaisingEvents = true;
            // Exited fires on a thread-pool thread, so ProcessExited marshals hideLoad to the UI
            // dispatcher.
            process.Exited += new EventHandler(ProcessExited);
        }
        /// <summary>
        /// Starts the executable hidden with "-startServer" plus the StartParameters setting
        /// appended verbatim; the overlay stays until the process exits.
        /// </summary>
        private void Button_Start(object sender, RoutedEventArgs args)
        {
            Log.Info("Thermo Start");
            showLoad();
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = filesPath + "Thermo.Discoverer.exe";
            startInfo.Arguments = "-startServer " + settingsStartParameters;
            startInfo.UseShellExecute = false;
            process.StartInfo = startInfo;
            process.Start();
            process.EnableRaisingEvents = true;
            process.Exited += new EventHandler(ProcessExited);
        }

        public void ProcessExited(object sender, EventArgs args)
        {
            Dispatcher.Invoke(new Action(() => { hideLoad(); }));
        }
        /// <summary>
        /// Orders the Nodes by dependency
        /// </summary>
        /// <param name="sender">Where the invocation came from</param>
        /// <param name="args">additional arguments</param>
        public void Button_Order(object sender, RoutedEventArgs args)
        {
            Log.Info("Ordering");
            order();
        }

        /// <summary>
        /// Rebuilds nodes from the disk listing and merges them into Nodes. The embedded XML
        /// resource assigns files first. Leftovers that were in the old Default node then form a
        /// new Default, and files tracked nowhere form "unknown". URLs come from the XML webname
        /// and are then replaced by the compatibility table's entry for PDVersion. Finally each
        /// resulting node with files either updates the Files, URL and LastModified of the
        /// same-named node or is added.
        /// </summary>
        public void order()
        {
            doWork(() =>
            {
                // Attributes are read (fast = false) only when the setting is on.
                List<FileDescriptor> allFiles = findAllFilesAndDirs(!settingsReadPDAttributes).SelectMany(node => node.Files).ToList();

                ObservableCollection<Node> result = new ObservableCollection<Node>();

                XmlDocument doc = new XmlDocument();
                StringReader reader = new StringReader(Properties.Resources.Nodes);
                doc.Load(reader);

                List<FileDescriptor> dones = new List<FileDescriptor>();

                // Each child of the document element is a node with a name attribute and an
                // optional webname attribute. Each of its elements names a file by the relative
                // Name used in the listing. One file can be claimed by several XML nodes, so dones
                // may hold it twice; hence the Distinct below.
                foreach (XmlNode node in doc.DocumentElement)
                {
                    foreach (XmlElement file in node.ChildNodes)
                    {
                        if (allFiles.Where(file1 => file1.Name.Equals(file.InnerText)).Count() > 0)
                        {
                            Node n = null; // This is what the object will be filed into

                            if (!result.Any(a => a.Name.Equals(node.Attributes["name"].Value)))// we see if any obj fulfills the condition
                            {
                                // in case the entry doesn't exist
                                n = new Node(node.Attributes["name"].Value); // the relevant node object will be created
                                if (node.Attributes["webname"] != null) n.URL = node.Attributes["webname"].Value;
                                result.Add(n);
                            }
                            Node tmp = n ?? result.Where(a => a.Name.Equals(node.Attributes["name"].Value)).First(); // if the node object is null we take the first found object with the needed condition
                            FileDescriptor fileDescriptor = allFiles.Where(f => f.Name.Equals(file.InnerText)).First();
                            tmp.Files.Add(fileDescriptor);
                            dones.Add(fileDescriptor);
                        }
                    }
                }

                foreach (FileDescriptor item in dones.Distinct())
                {
                    allFiles.Remove(item);
                }

                //Loading the Node stuff from before

                Node defaultNode = new Node("Default");
                // Only files still unclaimed by the XML map can join Default, matched by Location
                // against the previous Default node.
                foreach (FileDescriptor file in Nodes.Where(node => node.Name.Equals("Default")).SelectMany(node => node.Files))
                {
                    // Go through every File in the Default Node

                    FileDescriptor toBeChanged = allFiles.Where(f => f.Location.Equals(file.Location)).FirstOrDefault();
                    if (toBeChanged != null)
                    {
                        defaultNode.Files.Add(toBeChanged);
                        allFiles.Remove(toBeChanged);
                    }

                }

                // Default goes first even when empty; empty nodes are skipped in the final merge.
                result.Insert(0, defaultNode);



                if (allFiles.Count > 0)
                {

                    // Leftovers already tracked by an existing node are not collected into
                    // "unknown".
                    IEnumerable<FileDescriptor> unknowns = allFiles.Where(f => !Nodes.SelectMany(node => node.Files).Any(file => file.Location.Equals(f.Location)));

                    if (unknowns.Count() > 0)
                    {
                        Node unknownNode = new Node("unknown");
                        unknownNode.Files = new ObservableCollection<FileDescriptor>(unknowns);
                        result.Add(unknownNode);
                    }

                }
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        string[] s = wc.DownloadString("https://nodes.example/node-compatibility.txt").Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        // Row 0 holds tab-separated headers. versionColumn is the header whose
                        // digits and dots equal PDVersion, e.g. "PD 2.4" reduces to "2.4". With no
                        // match, FirstOrDefault is null and IndexOf returns -1.
                        string[] topics = s[0].Split('\t');
                        int versionColumn = Array.IndexOf(topics, topics.Where(field => Regex.Replace(field, "[^0-9.]", "").Equals(PDVersion)).FirstOrDefault());


                        int nameColumn = Array.IndexOf(topics, "Name");

                        for (int i = 1; i < s.Length; i++)
                        {
                            String[] tabs = s[i].Split('\t');

                            // Column 0 is matched against the node URL, which at this point is
                            // still the XML webname. The URL becomes that row's cell in the
                            // version column, or empty when the cell is "-" or no column matched.
                            if (result.Any(a => a.URL == tabs[0]))
                            {
                                result.Where(a => a.URL == tabs[0]).FirstOrDefault().URL = versionColumn != -1 && !tabs[versionColumn].Equals("-") ? tabs[versionColumn] : "";
                            }

                            // Also matches by the Name column after stripping anything shaped like
                            // an HTML tag, then sets the URL only when a usable version cell
                            // exists. A row shorter than the needed column, or a missing Name
                            // header, throws and ends the loop through the catch below.
                            Node tmp = result.Where(a => a.Name.Equals(Regex.Replace(tabs[nameColumn], @"<.*?>", string.Empty))).FirstOrDefault();
                            if (tmp != null)
                            {
                                if (versionColumn != -1 && !tabs[versionColumn].Equals("-"))
                                {
                                    tmp.URL = tabs[versionColumn];
                                }
                            }

                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure here keeps the URLs assigned so far.
                    Log.Warning("Website down, continuing without update check");
                }

                foreach (Node node in result)
                {
                    if (node.Files.Any())
                    {
                        // LastModified is set only when a file passes the same filter used
                        // elsewhere; otherwise the node keeps its initial value.
                        if (node.Files.Where(file => !file.Name.StartsWith("unins") && !IgnoredExtensions.Any(ext => file.Location.EndsWith(ext))).Count() > 0)
                            node.LastModified = node.Files.Where(file => !file.Name.StartsWith("unins") && !IgnoredExtensions.Any(ext => file.Location.EndsWith(ext))).Select(file => new FileInfo(file.Location).LastWriteTime).Max();

                        Node oldNode = Nodes.Where(n => n.Name.Equals(node.Name)).FirstOrDefault();
                        if (oldNode == null)
                        {
                            Nodes.Add(node);
                        }
                        else
                        {
                            oldNode.LastModified = node.LastModified;
                            // The existing node keeps its identity but takes the new Files
                            // collection, losing any files this pass did not assign to it.
                            oldNode.Files = node.Files;
                            oldNode.URL = node.URL;
                        }
                    }
                }
            });
        }
        #endregion order

        #region update
        private void Button_Update(object sender, RoutedEventArgs args)
        {
            // Collects pending updates and lets update apply them. The "tmp" download folder is
            // removed afterwards, so update must copy from it before returning.
            doWork(() =>
            {
                Dictionary<Node, List<(FileDescriptor, bool, String)>> nodeToFile = checkForUpdates();

                if (nodeToFile.Any())
                {
                    update(nodeToFile);
                }
                else
                {
                    MessageBox.Show("Your nodes are up to date!", "Updates", MessageBoxButton.OK);
                }
                
                if (Directory.Exists("tmp")) Directory.Delete("tmp", true);
            });
        }

        /// <summary>
        /// Builds, per node, a list of (target descriptor, fromSharedFolder, source path) from two
        /// sources. One is the node's shared-folder subfolder for this version, checked only when
        /// intern is set. The other is a zip named by the node's URL on the website. A file is
        /// pending when it is new, or when its write time or parsed file version differs from the
        /// local copy.
        /// </summary>
        private Dictionary<Node, List<(FileDescriptor, bool, String)>> checkForUpdates()
        {
            Log.Info("Checking for Updates");
            Dictionary<Node, List<(FileDescriptor, bool, String)>> nodeToFile = new Dictionary<Node, List<(FileDescriptor, bool, String)>>();

            foreach (Node node in Nodes)
            {
                String folder = node.Name;
                if (intern) {
                    // Node names map to folders with '-' replaced by '.', e.g. node "A-B" with
                    // PDVersion "2.4" looks in "A.B\PD2.4" under the shared folder. Files under
                    // its "setup" subfolder are skipped.
                    String corrected = folder.Replace('-', '.');
                    String nodeLocation = Path.Combine(labsharePath, corrected, "PD" + PDVersion);
                    if (Directory.Exists(nodeLocation + Path.DirectorySeparatorChar))
                    {
                        string[] fileEntries = Directory.GetFiles(nodeLocation, "*", SearchOption.AllDirectories);
                        foreach (string file in fileEntries)
                        {
                            if (!file.StartsWith(Path.Combine(nodeLocation, "setup")))
                            {
                                String fileVersion = FileVersionInfo.GetVersionInfo(file).FileVersion;
                                DateTime fileLastModified = new FileInfo(file).LastWriteTime;

                                // Matched by bare file name only; a name that occurs twice on the
                                // node matches neither branch and is ignored.
                                IEnumerable<FileDescriptor> corr = node.Files.Where(filedesc => Path.GetFileName(filedesc.Location).Equals(Path.GetFileName(file)));
                                if (corr.Count() == 1)
                                {
                                    // It is already there
                                    FileDescriptor correlation = corr.First();

                                    bool different = false;
                                    // Versions are compared only when both parse; otherwise the
                                    // write time alone decides.
                                    if (File.Exists(correlation.Location) && Version.TryParse(FileVersionInfo.GetVersionInfo(correlation.Location).FileVersion, out Version oldVersion) && Version.TryParse(fileVersion, out Version newVersion))
                                    {
                                        different = oldVersion.CompareTo(newVersion) != 0;
                                    }

                                    if (new FileInfo(correlation.Location).LastWriteTime != fileLastModified || different)
                                    {
                                        if (!nodeToFile.ContainsKey(node)) nodeToFile.Add(node, new List<(FileDescriptor, bool, String)>());
                                        nodeToFile[node].Add((correlation, true, file));
                                    }
                                }
                                else if (corr.Count() == 0)
                                {
                                    // It is not existent
                                    String relativePath = file.Split(new String[] { nodeLocation + Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Last();
                                    FileDescriptor tmp = new FileDescriptor(Path.GetFileName(file), filesPath + relativePath, "");
                                    if (!nodeToFile.ContainsKey(node)) nodeToFile.Add(node, new List<(FileDescriptor, bool, String)>());
                                    nodeToFile[node].Add((tmp, true, file));
                                }
                            }
                        }
                    }
                }
                try
                {
                    // Only URLs whose last dot-separated part is "zip" are fetched; order sets
                    // these URLs from the compatibility table.
                    if (node.URL != null && node.URL.Split('.').Last().Equals("zip"))
                    {
                        string extension = "";
                        using (WebClient wc = new WebClient())
                        {
                            extension = node.URL.Split('.').Last();
                            // Downloaded to "tmp.zip" in the working directory, then extracted
                            // into tmp\<node name> keeping only each entry's file name.
                            wc.DownloadFile("https://nodes.example/index.php?file=" + node.URL, "tmp." + extension);
                        }
                        if (!Directory.Exists("tmp")) Directory.CreateDirectory("tmp");
                        using (ZipArchive archive = ZipFile.OpenRead("tmp." + extension))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                if (!Directory.Exists(Path.Combine("tmp", node.Name))) Directory.CreateDirectory(Path.Combine("tmp", node.Name));
                                String nameOfFile = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                                String destinationPath = Path.Combine("tmp", node.Name, nameOfFile.Split(Path.DirectorySeparatorChar).Last());

                                if (!nameOfFile.EndsWith(Path.DirectorySeparatorChar + ""))
                                {
                                    entry.ExtractToFile(destinationPath, true);
                                    String fileVersion = FileVersionInfo.GetVersionInfo(destinationPath).FileVersion;
                                    DateTime fileLastModified = new FileInfo(destinationPath).LastWriteTime;

                                    // Matched by a Location that contains ".." plus a separator
                                    // plus the entry's relative path.
                                    IEnumerable<FileDescriptor> corr = node.Files.Where(filedesc => filedesc.Location.Contains(".." + Path.DirectorySeparatorChar + nameOfFile));
                                    if (corr.Count() == 1)
                                    {
                                        // It is already there
                                        FileDescriptor correlation = corr.First();

                                        bool different = false;
                                        if (File.Exists(correlation.Location) && Version.TryParse(FileVersionInfo.GetVersionInfo(correlation.Location).FileVersion, out Version oldVersion) && Version.TryParse(fileVersion, out Version newVersion))
                                        {
                                            different = oldVersion.CompareTo(newVersion) != 0;
                                        }

                                        if (new FileInfo(correlation.Location).LastWriteTime != fileLastModified || different)
                                        {
                                            if (!nodeToFile.ContainsKey(node)) nodeToFile.Add(node, new List<(FileDescriptor, bool, String)>());
                                            nodeToFile[node].Add((correlation, false, destinationPath));
                                        }
                                        else
                                        {
                                            // Unchanged files are deleted from tmp right away; an
                                            // emptied node folder is removed below.
                                            File.Delete(destinationPath);
                                        }

                                    }
                                    else if (corr.Count() == 0)
                                    {
                                        // The new descriptor joins the node immediately, before
                                        // the user has agreed to the update. Its Location
                                        // concatenates filesPath with the entry, whose string form
                                        // is the entry's full name with forward slashes.
                                        FileDescriptor tmp = new FileDescriptor(Path.GetFileName(nameOfFile), filesPath + entry, "");
                                        node.Files.Add(tmp);
                                        // It is not existent
                                        if (!nodeToFile.ContainsKey(node)) nodeToFile.Add(node, new List<(FileDescriptor, bool, String)>());
                                        nodeToFile[node].Add((tmp, false, destinationPath));
                                    }
                                }
                            }
                            if (!Directory.EnumerateFiles(Path.Combine("tmp", node.Name)).Any())
                            {
                                Directory.Delete(Path.Combine("tmp", node.Name));
                            }
                        }
                        File.Delete("tmp." + extension);
                    }
                }
                catch (Exception)
                {
                    // Any failure in this block, whether download or extraction, is logged as the
                    // site being down and the next node is checked. Failures in the shared-folder
                    // block above are not caught here.
                    Log.Warning("Webiste down, continuing without update check");
                }
            }

            return nodeToFile;
        }

        /// <summary>
        /// Lists every pending file with its source and asks once. Yes copies all, Cancel asks per
        /// file, No copies nothing. Target folders are created as needed and existing files are
        /// overwritten. Afterwards a scan and a reload bring Nodes in line with the disk.
        /// </summary>
        private void update(Dictionary<Node, List<(FileDescriptor, bool, String)>> nodeToFile)
        {
            Log.Info("Updating");
            StringBuilder message = new StringBuilder();
            message.AppendLine("The following Nodes can be updated: ");
            message.AppendLine();
            foreach (KeyValuePair<Node, List<(FileDescriptor, bool, String)>> set in nodeToFile)
            {
                message.AppendLine(set.Key.Name);
                foreach ((FileDescriptor, bool, String) files in set.Value)
                {
                    message.Append("\t");
                    message.Append(files.Item2 ? "from labshare/Software folder: " : "from Website: ");
                    message.AppendLine(files.Item1.Location);
                }
            }
            message.AppendLine();
            message.AppendLine("Do you want to update them now? (Cancel to decide for each file seperately)");
            MessageBoxResult result = MessageBox.Show(message.ToString(), "Updates", MessageBoxButton.YesNoCancel);
            if (result == MessageBoxResult.Yes)
            {
                foreach (KeyValuePair<Node, List<(FileDescriptor, bool, String)>> set in nodeToFile)
                {
                    foreach ((FileDescriptor, bool, String) files in set.Value)
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(files.Item1.Location)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(files.Item1.Location));
                        }
                        File.Copy(files.Item3, files.Item1.Location, true);
                    }
                }
            }
            else if (result == MessageBoxResult.Cancel)
            {
                foreach (KeyValuePair<Node, List<(FileDescriptor, bool, String)>> set in nodeToFile)
                {
                    Node node = set.Key;
                    foreach ((FileDescriptor, bool, String) files in set.Value)
                    {
                        MessageBoxResult itemResult = MessageBox.Show("Do you want to update " + files.Item1.Location + " from " + node.Name + "?", "UpdateItem", MessageBoxButton.YesNo);
                        if (itemResult == MessageBoxResult.Yes)
                        {
                            if (!Directory.Exists(Path.GetDirectoryName(files.Item1.Location)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(files.Item1.Location));
                            }
                            File.Copy(files.Item3, files.Item1.Location, true);
                        }
                    }
                }
            }
            // With showMessages false, scan still asks about untracked items and reports removals.
            scan("", false);
            reloadData();
        }
        #endregion

        #endregion

        #endregion

        #region Stuff on Settings Window

        private void Button_Settings(object sender, RoutedEventArgs args)
        {
            NodeManagerSettings settings = new NodeManagerSettings();

            // When the settings dialog returns false, the settings file is re-read and the colors
            // are reapplied; hideLoad then re-enables the window and reloads the grids.
            if (settings.ShowDialog() == false)
            {
                loadSettings();
            }

            hideLoad();
        }

        /// <summary>
        /// Reads key=value lines from the settings file next to the assembly; the key is the text
        /// before the first '='. StartParameters keeps everything after the first '=', so it may
        /// itself contain '='. The other values take only the text up to any second '='. Unknown
        /// keys are ignored, missing keys keep their previous values, and a malformed boolean or
        /// color throws to the caller.
        /// </summary>
        private void loadSettings()
        {
            foreach (String line in File.ReadAllLines(settingsPath))
            {
                switch (line.Split('=')[0])
                {
                    case "ReadPDAttributes":
                        settingsReadPDAttributes = Boolean.Parse(line.Split('=')[1]);
                        break;
                    case "StartParameters":
                        settingsStartParameters = line.Substring(line.IndexOf('=') + 1);
                        break;
                    case "BackgroundColor":
                        settingsBackgroundColor = (Color) ColorConverter.ConvertFromString(line.Split('=')[1]);
                        break;
                    case "CheckForUpdates":
                        settingsCheckForUpdates = Boolean.Parse(line.Split('=')[1]);
                        break;
                    default:
                        break;
                }
            }

            // Publishes the base color and its lighter and darker variants as application
            // resources; "#FF" adds full alpha. Example: 3A7FC0 gives lighter #FF7ABFFF and darker
            // #FF003F80.
            Application.Current.Resources["Color"] = new SolidColorBrush(settingsBackgroundColor);
            Application.Current.Resources["ColorLighter"] = new SolidColorBrush((Color) ColorConverter.ConvertFromString("#FF" + GetColorLighter(settingsBackgroundColor)));
            Application.Current.Resources["ColorDarker"] = new SolidColorBrush((Color) ColorConverter.ConvertFromString("#FF" + GetColorDarker(settingsBackgroundColor)));
        }

        #endregion

        #region Stuff in Data Grids

        #region input
        /// <summary>
        /// Called if the data has been changed
        /// It just resets the item source for the (second) data grid
        /// </summary>
        /// <param name="sender">sender of invocation</param>
        /// <param name="e">additional arguments</param>
        private void NodeData_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Switching node selection rebuilds the file grid for the new node and saves; focus
            // returns to the node grid afterwards.
            reloadData();
            NodeData.Focus();
        }

        /// <summary>
        /// Cancels the editing of a cell upon entering editing mode (which is unwanted behavior)
        /// </summary>
        /// <param name="sender">sender of invocation</param>
        /// <param name="e">additional arguments</param>
        private void Data_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Cancelling every edit keeps both grids read-only.
            e.Cancel = true;
        }
        #endregion

        #region keydowns

        /// <summary>
        /// Passes a key down to a deletion event
        /// </summary>
        /// <param name="sender">sender of invocation</param>
        /// <param name="e">additional arguments</param>
        private void Data_Node_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // All keys are marked handled below, so this replaces the grid's own navigation. Up
            // and Down move the selection and stop at the ends; Delete removes the selected node.
            switch (e.Key)
            {
                case System.Windows.Input.Key.Up:
                    NodeData.SelectedIndex -= (NodeData.SelectedIndex > 0) ? 1 : 0;
                    break;
                case System.Windows.Input.Key.Down:
                    NodeData.SelectedIndex += (NodeData.SelectedIndex < NodeData.Items.Count - 1) ? 1 : 0;
                    break;
                case System.Windows.Input.Key.Delete:
                    removeNode((Node)NodeData.SelectedItem);
                    break;
            }

            e.Handled = true;
        }
        /// <summary>
        /// Passes a key down to the deletion event
        /// </summary>
        /// <param name="sender">sender of invocation</param>
        /// <param name="e">additional arguments</param>
        private void Data_File_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Index before the key is handled. Afterwards the grid scrolls to the item at that old
            // index if it still exists, otherwise to the first item.
            int tmpSelect = FileData.SelectedIndex;
            switch (e.Key)
            {
                case System.Windows.Input.Key.Up:
                    FileData.SelectedIndex -= (FileData.SelectedIndex > 0) ? 1 : 0;
                    break;
                case System.Windows.Input.Key.Down:
                    FileData.SelectedIndex += (FileData.SelectedIndex < FileData.Items.Count - 1) ? 1 : 0;
                    break;
                case System.Windows.Input.Key.Delete:
                    doWork(() =>
                    {
                        // Deletion runs inside doWork, using the same cell-to-descriptor
                        // conversion as Context_File_Delete.
                        List<FileDescriptor> descriptors = new List<FileDescriptor>(FileData.SelectedCells.Select(cell => cell.Item is FileDescriptor ? (FileDescriptor)cell.Item : null).Distinct());

                        Node n = (Node)NodeData.SelectedItem;
                        removeFromList(n, descriptors, true, true);
                    });
                    break;
            }
            if (FileData.Items.Count > 0) FileData.ScrollIntoView(FileData.Items.Count > tmpSelect && tmpSelect >= 0 ? FileData.Items[tmpSelect] : FileData.Items[0]);
            e.Handled = true;
        }

        #endregion


        #region context menue
        /// <summary>
        /// Opens the element's context menu on a left click and sets PlacementTarget to that
        /// element, which the Context_* handlers cast back to a DataGrid.
        /// </summary>
        private void Context_MouseLeftButtonUp(object sender, RoutedEventArgs args)
        {
            FrameworkElement elem = (FrameworkElement)sender;
            if (elem.ContextMenu != null)
            {
                elem.ContextMenu.PlacementTarget = elem;
                elem.ContextMenu.IsOpen = true;
            }
        }
        #endregion

        #endregion

        #region save/load
        /// <summary>
        /// Loads Nodes from savePath. On failure, Nodes stays the empty collection the constructor
        /// created.
        /// </summary>
        private void deserialize()
        {
            try
            {
                using (FileStream stream = File.OpenRead(savePath))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    Nodes = (ObservableCollection<Node>)formatter.Deserialize(stream);
                    stream.Close();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Overwrites savePath with the current Nodes; called from every reloadData.
        /// </summary>
        private void serialize()
        {
            try
            {
                using (FileStream stream = new FileStream(savePath, FileMode.Create, FileAccess.Write))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(stream, Nodes);

                    stream.Close();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
        #endregion

        #region misc

        /// <summary>
        /// Rebinds the node grid, rebuilds the file grid for the selected node and saves. A
        /// descriptor whose file or directory is missing is marked Removed but still shown.
        /// Existing files get a fresh Version and a LastModified stored as text.
        /// </summary>
        private void reloadData()
        {
            NodeData.ItemsSource = Nodes;
            if (NodeData.SelectedItem != null)
            {
                List<FileDescriptor> temp = new List<FileDescriptor>();
                foreach (FileDescriptor f in ((Node)NodeData.SelectedItem).Files)
                {
                    // Directory entries are recognised by a trailing backslash.
                    if (f.Name.EndsWith("\\") && Directory.Exists(f.Location))
                    {
                        f.Removed = false;
                        temp.Add(f);
                    }
                    else if (File.Exists(f.Location))
                    {
                        f.Removed = false;
                        string version = FileVersionInfo.GetVersionInfo(f.Location).FileVersion;
                        DateTime lastModified = new FileInfo(f.Location).LastWriteTime;
                        f.Version = version;
                        f.LastModified = lastModified.ToString();
                        temp.Add(f);
                    }
                    else
                    {
                        f.Removed = true;
                        temp.Add(f);
                    }
                }
                FileData.ItemsSource = temp;
            }
            serialize();
        }

        /// <summary>
        /// Disables the window, shows the overlay, then pumps the dispatcher. The pushed frame ends
        /// once a Render-priority callback runs, so the overlay is drawn before the synchronous
        /// work that follows blocks the UI thread. The empty Background-priority Invoke also lets
        /// pending higher-priority work run.
        /// </summary>
        private void showLoad()
        {
            Main.IsEnabled = false;
            Main.Background = Application.Current.Resources["ColorLighter"] as Brush;
            Loading.Visibility = Visibility.Visible;
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Render, new DispatcherOperationCallback(
                    delegate (object parameter)
                    {
                        frame.Continue = false;
                        return null;
                    }), null);

            Dispatcher.PushFrame(frame);
            Application.Current.Dispatcher.Invoke((Action)delegate { }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Also reloads and saves, so every doWork ends with a save.
        /// </summary>
        private void hideLoad()
        {
            Main.IsEnabled = true;
            Main.Background = Application.Current.Resources["Color"] as Brush;
            Loading.Visibility = Visibility.Collapsed;
            reloadData();
        }

        /// <summary>
        /// Runs the action synchronously on the calling UI thread between showLoad and hideLoad. An
        /// exception escaping the action propagates and skips hideLoad.
        /// </summary>
        private void doWork(Action action)
        {
            showLoad();
            action();
            hideLoad();
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for bindings on the window; nothing happens when no handler is
        /// attached.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Custom title bar: a left double click toggles maximized, and a single left press drags
        /// the window.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    AdjustWindowSize();
                } else
                {
                    Application.Current.MainWindow.DragMove();
                }
            }
        }
        /// <summary>
        /// Shuts the whole application down, not only this window.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            AdjustWindowSize();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }
        /// <summary>
        /// Toggles between Maximized and Normal; Maximize_Click and a title-bar double click both
        /// come here.
        /// </summary>
        private void AdjustWindowSize()
        {
             this.WindowState = (this.WindowState == System.Windows.WindowState.Maximized) ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
        }
    }
}
