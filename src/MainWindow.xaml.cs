/*
 * Runs a two-panel editor for device profiles that are stored as folders of JSON manifests. On
 * load it scans the plugin and profile folders, builds a tree of devices, top-level profiles and
 * nested pages, and mirrors that tree in tvProfiles. A page opens in one of two panels by
 * double-click or by drag. There its tiles can be selected, dragged (left button moves or swaps,
 * right button copies), edited in a modal editor or dropped on the delete button, and Apply writes
 * the tile grid back into the page's first controller. A hidden CheckBox is the dirty flag: edits
 * set it, it colors the save button and drives the close prompt. Save writes the changed pages,
 * then deletes queued top-level profiles, and a reload rebuilds everything from disk; backup,
 * restore and image export work directly on the folders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System.Diagnostics;
using System.Windows.Media;
using System.Drawing.Imaging;
using System.Numerics;
using System.Text;
using System.Security.Cryptography;
using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using SolidBrush = System.Drawing.SolidBrush;

namespace BrideVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Devices found by GetProfiles, keyed by SDDevice.GetKey of the device UUID and model. The
        /// field is static and is cleared and refilled on each successful profile scan. Save, image
        /// generation, deletion, new-page creation and profile lookup all walk it.
        /// </summary>
        public static Dictionary<string, SDDevice> allDevices = new Dictionary<string, SDDevice>();
        /// <summary>
        /// Plugins read from both plugin folders. ReloadProfiles clears the list first, so repeated
        /// reloads do not pile up duplicate entries.
        /// </summary>
        public static List<Plugin> allPlugins = new List<Plugin>();
        /// <summary>
        /// Digit table for ToBase36String: the character at index n stands for the digit value n, 0
        /// to 35.
        /// </summary>
        private static string basechars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Model name mapped to the highest per-model index handed out so far in GetProfiles; it is
        /// cleared on every scan.
        /// </summary>
        private Dictionary<string, int> allModels = new Dictionary<string, int>();
        private DispatcherTimer? loadTimer;
        /// <summary>
        /// Top-level profiles removed in the UI and waiting to be deleted from disk by Save.
        /// GetProfiles clears it, so a reload drops pending deletions together with the rest of the
        /// unsaved state.
        /// </summary>
        private List<SdProfile> toDelete = new List<SdProfile>();
        /// <summary>
        /// Tile whose action is open in the ActionEditor. The image-replace callback uses it to
        /// find its page, and the close handler uses it to refresh the tile.
        /// </summary>
        private ActionTile? tilBeingEdited;
        private Definitions defs;
        /// <summary>
        /// Selected tree item recorded by SaveExpandedNodes for each TreeView; RestoreExpandedNodes
        /// removes the entry again.
        /// </summary>
        private Dictionary<TreeView, TreeViewItem> lastSelected = new Dictionary<TreeView, TreeViewItem>();
        /// <summary>
        /// Expanded items recorded for each TreeView before it is cleared, so RestoreExpandedNodes
        /// can reopen the matching new root items.
        /// </summary>
        public Dictionary<TreeView, List<TreeViewItem>> expandedNodes = new Dictionary<TreeView, List<TreeViewItem>>();
        /// <summary>
        /// Never shown. Its IsChecked value is the unsaved-changes flag, and its Checked and
        /// Unchecked events recolor bSave. Those events fire only on a real change of value, so
        /// setting it to true again does nothing extra.
        /// </summary>
        private CheckBox somethingChanged;
        /// <summary>
        /// Tiles marked for a group move, copy or delete. The list is shared by both panels and is
        /// emptied whenever either panel is cleared.
        /// </summary>
        private List<ActionTile> selectedTiles = new List<ActionTile>();
        public MainWindow()
        {
            this.InitializeComponent();
            // Setup that needs Definitions and the save button is deferred to Loaded, which runs
            // after the XAML controls exist.
            this.Loaded += MainWindow_Loaded;
            Closing += new CancelEventHandler(MainWindow_Closing);
        }
        /// <summary>
        /// Treats the bytes as a signed two's-complement BigInteger and writes its magnitude in
        /// base 36, most significant digit first. With bigEndian the first byte is taken as the
        /// most significant.
        /// </summary>
        public string ToBase36String(byte[] toConvert, bool bigEndian)
        {
            if (bigEndian)
            {
                // BigInteger reads its bytes little-endian, so big-endian input is reversed first.
                // The reversal happens in the array passed in, not in a copy.
                Array.Reverse(toConvert);
            }

            // If the last byte (after any reversal) has its high bit set, the value is negative.
            // For example {0x80} reads as -128.
            BigInteger val = new BigInteger(toConvert);

            var base36 = new StringBuilder();
            // A value of zero never enters the loop, so it yields an empty string and not "0".
            while (val != 0)
            {
                BigInteger remainder;
                val = BigInteger.DivRem(val, 36, out remainder);
                // Each remainder becomes the next digit to the left. For a negative value the
                // remainders are negative, and Math.Abs picks the digit of the magnitude. Example:
                // -128 gives -3 remainder -20 ('K'), then 0 remainder -3 ('3'), so the result is
                // "3K", and 3*36+20 = 128. No minus sign is written.
                base36.Insert(0, basechars[Math.Abs((int)remainder)]);
            }
            return base36.ToString();
        }
        void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Asks only while the dirty flag is set. Answering No cancels the close; answering
            // Yes, or having no changes, lets the window close.
            if (somethingChanged.IsChecked.Value && (MessageBox.Show("There are unsaved changes - really quit?", "Warning", MessageBoxButton.YesNo) == MessageBoxResult.No))
            {
                e.Cancel = true;
                return;
            }
        }
        /// <summary>
        /// Pads single-digit values to two digits and keeps the sign in front. For example 5 gives
        /// "05", -5 gives "-05", 12 gives "12" and -12 gives "-12". Values with three or more
        /// digits are returned as they are.
        /// </summary>
        public static string make2Digits(int val)
        {
            string str = val.ToString();
            if (val >= 0)
            {
                if (val < 10)
                {
                    str = "0" + str;
                }
            }
            else
            {
                if (val > -10)
                {
                    str = "-0" + Math.Abs(val).ToString();
                }
            }
            return str;
        }
        private void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // Created in code, not in XAML, and never added to the visual tree. Its default
            // IsChecked of false means the window starts out clean.
            this.somethingChanged = new CheckBox();
            somethingChanged.Checked += SomethingChanged_Checked;
            somethingChanged.Unchecked += SomethingChanged_Unchecked;
            defs = Definitions.Instance;
            // The title carries the version read from Definitions.
            Title = "Melbetra Stream Deck Profile Editor (" + defs.AppVersion + ") (c)2022 Melbetra-SI";
            loadTimer = new DispatcherTimer();
            // The TimeSpan(long) constructor counts 100-nanosecond ticks, so 1000 ticks is 0.1 ms.
            // The load therefore starts on the first dispatcher pass after Loaded, once the window
            // has been shown.
            loadTimer.Interval = new TimeSpan(1000);
            loadTimer.Tick += LoadTimer_Tick;
            loadTimer.Start();
        }

        private void SomethingChanged_Unchecked(object sender, RoutedEventArgs e)
        {
            bSave.Background = Brushes.Black;
        }

        private void SomethingChanged_Checked(object sender, RoutedEventArgs e)
        {
            bSave.Background = Brushes.OrangeRed;
        }

        private void LoadTimer_Tick(object? sender, EventArgs e)
        {
            if (this.loadTimer != null)
            {
                // The timer is stopped at once, so the profile scan runs a single time.
                this.loadTimer.Stop();
            }
            ReloadProfiles();
        }

        private void ReloadProfiles()
        {
            // Open panels hold tiles and pages from the object tree that is about to be replaced,
            // so they are closed first, along with their tile handlers.
            ClearPanel(actionPanelBorderOne);
            ClearPanel(actionPanelBorderTwo);
            tbLoading.Visibility = Visibility.Visible;
            // Lets the loading indicator paint before the blocking disk scan starts.
            DoEvents();
            allPlugins.Clear();
            // Plugins are read from the configured plugins folder and then from a Plugins folder
            // beside the program. Both add to the same list.
            DirectoryInfo pluginDir = new DirectoryInfo(defs.pluginsDir);
            if (pluginDir.Exists)
            {
                GetPlugins(pluginDir);
            }
            pluginDir = new DirectoryInfo(Path.Combine(defs.programDir, "Plugins"));
            if (pluginDir.Exists)
            {
                GetPlugins(pluginDir);
            }

            DirectoryInfo profDir = new DirectoryInfo(defs.profilesDir);
            // When the profiles folder is missing, allDevices and the tree keep what they held
            // before.
            if (profDir.Exists)
            {
                GetProfiles(profDir, allDevices);
                // The tree is rebuilt only after GetProfiles has refilled allDevices and set the
                // device indexes.
                PopulateTreeView();
            }
            tbLoading.Visibility = Visibility.Hidden;
            DoEvents();
        }

        /// <summary>
        /// Queues an empty action at Background priority and waits for it. Work above that
        /// priority, including layout, rendering and input, runs first, so the UI catches up in the
        /// middle of a long handler.
        /// </summary>
        public static void DoEvents()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
            new Action(() => { }));
        }

        /// <summary>
        /// Every immediate subfolder that contains manifest.json becomes one Plugin; folders
        /// without it are skipped. The manifest is parsed into a JObject before Initialize is
        /// called. No exception is caught here, so a manifest that fails to parse ends the whole
        /// reload at this point.
        /// </summary>
        private void GetPlugins(DirectoryInfo pluginDir)
        {
            foreach (DirectoryInfo di in pluginDir.GetDirectories())
            {
                FileInfo fi = new FileInfo(Path.Combine(di.FullName, "manifest.json"));
                if (fi.Exists)
                {
                    Plugin plugin = new Plugin();
                    plugin.path = di.FullName;
                    plugin.manifest = JsonConvert.DeserializeObject<JObject>(System.IO.File.ReadAllText(fi.FullName));
                    plugin.Initialize();
                    allPlugins.Add(plugin);
                }
            }
        }

        /// <summary>
        /// Rebuilds profDict from the top-level "*.sdProfile" folders. Each folder becomes an
        /// SdProfile with its pages loaded, grouped under the device named in its manifest.
        /// Afterwards devices of the same model are numbered in sorted key order.
        /// </summary>
        private void GetProfiles(DirectoryInfo profilesDir, Dictionary<string, SDDevice> profDict)
        {
            // Pending deletions and model counters refer to objects that are about to be replaced,
            // so they are reset along with the device map.
            this.toDelete.Clear();
            this.allModels.Clear();
            profDict.Clear();
            DirectoryInfo[] profileDirs = profilesDir.GetDirectories("*.sdProfile");
            foreach (DirectoryInfo profile in profileDirs)
            {
                FileInfo manifest = new FileInfo(Path.Combine(profile.FullName, "manifest.json"));

                if (manifest.Exists)
                {
                    try
                    {
                        // Any failure for one folder, such as bad JSON, a missing Device or a
                        // folder name that is not a GUID, is caught below. That folder is then
                        // left out and the scan goes on.
                        SdProfileManifest? mn = JsonConvert.DeserializeObject<SdProfileManifest>(System.IO.File.ReadAllText(manifest.FullName));
                        if (mn.Device != null)
                        {
                            // sometimes there may be no UUID in profile manifest
                            // so i use the model of the device for the key of dict then
                            if (mn.Device.UUID == null)
                            {
                                mn.Device.UUID = "EMPTY";
                            }
                            // The profile's GUID is the folder name up to its first '.',
                            // lowercased and wrapped in braces before Guid.Parse. For example
                            // "<guid>.sdProfile" yields that GUID. If the prefix is not a GUID,
                            // Parse throws and the folder is skipped.
                            SdProfile sdProf = new SdProfile(Guid.Parse("{" + profile.Name.Substring(0, profile.Name.IndexOf(".")).ToLower() + "}"), mn, profile);
                            DirectoryInfo subDir = new DirectoryInfo(Path.Combine(profile.FullName, "Profiles"));
                            if (subDir.Exists)
                            {
                                // Pages are stored in a "Profiles" subfolder. A profile without it
                                // keeps an empty page list, which the tree and double-click
                                // handling treat as nothing to open.
                                GetSubProfiles(subDir, sdProf);
                            }
                            string key = SDDevice.GetKey(mn.Device.UUID, mn.Device.Model);
                            SDDevice dev;
                            if (profDict.TryGetValue(key, out dev))
                            {
                                dev.profiles.Add(sdProf);
                                // The device's list is re-sorted after every addition, so it stays
                                // ordered as profiles arrive from the folder enumeration.
                                dev.profiles.Sort();
                            }
                            else
                            {
                                dev = new SDDevice(mn.Device.UUID, mn.Device.Model);
                                dev.profiles.Add(sdProf);
                                profDict.Add(key, dev);
                            }
                        }
                    }
                    catch
                    {

                    }
                }


            }
            // set index for device
            List<string> keyStrs = new List<string>();
            // Numbers the devices of each model: the first device of a model in sorted key order
            // leaves its index untouched, and each later one gets the count so far plus one.
            // Example: two devices of model M with keys k1 < k2; k1 sets allModels[M] = 1, then k2
            // gets index 2 and allModels[M] becomes 2.
            keyStrs.AddRange(allDevices.Keys);
            keyStrs.Sort();
            foreach (string key in keyStrs)
            {
                SDDevice dev = allDevices[key];
                if (dev.DeviceModel == null)
                {
                    // A device with no model name is counted under a shared placeholder name, so
                    // it still gets a dictionary key.
                    dev.DeviceModel = "unknown model";
                }
                int ind;
                if (allModels.TryGetValue(dev.DeviceModel, out ind))
                {
                    dev.index = ind + 1;
                    allModels[dev.DeviceModel] = dev.index;
                }
                else
                {
                    allModels.Add(dev.DeviceModel, 1);
                }
            }
        }

        /// <summary>
        /// Fills the SdProfile's page list from every subfolder of subpath that contains
        /// manifest.json; unlike the Profile overload, the folder names are not filtered. For each
        /// page it records the tile count, the grid extent and the image paths, and it recurses
        /// into nested pages.
        /// </summary>
        private void GetSubProfiles(DirectoryInfo subpath, SdProfile master)
        {
            master.profiles.Clear();
            DirectoryInfo[] profileDirs = subpath.GetDirectories();
            foreach (DirectoryInfo profile in profileDirs)
            {
                FileInfo manifest = new FileInfo(Path.Combine(profile.FullName, "manifest.json"));

                if (manifest.Exists)
                {
                    try
                    {
                        ProfileManifest? mn = JsonConvert.DeserializeObject<ProfileManifest>(System.IO.File.ReadAllText(manifest.FullName));
                        // One Profile is created for each entry in Controllers. Each is built from
                        // the whole manifest but counts only that controller's Actions.
                        foreach (var contr in mn.Controllers)
                        {
                            Profile prof = new Profile(profile.Name, mn, profile);
                            // topProfile links a first-level page to its top-level profile.
                            // Delete-by-drag climbs to this link to find which profile to remove.
                            prof.topProfile = master;
                            DirectoryInfo subDir = new DirectoryInfo(Path.Combine(profile.FullName, "Profiles"));
                            if (subDir.Exists)
                            {
                                GetSubProfiles(subDir, prof);
                            }
                            if (contr.Actions != null)
                            {
                                foreach (KeyValuePair<string, Models.Action> pair in contr.Actions)
                                {
                                    prof.numTiles++;
                                    // Action keys have the form "column,row". For example "3,1"
                                    // gives col 3 and row 1, which raise maxX and maxY to at least
                                    // 3 and 1. A key that does not parse throws, and the catch
                                    // below then skips the rest of this folder, including the page
                                    // being built.
                                    string[] parts = pair.Key.Split(',');
                                    int col = int.Parse(parts[0]);
                                    int row = int.Parse(parts[1]);
                                    if (col > prof.maxX)
                                    {
                                        prof.maxX = col;
                                    }
                                    if (row > prof.maxY)
                                    {
                                        prof.maxY = row;
                                    }
                                    string? mainImg = pair.Value.GetMainImage();
                                    if (mainImg != null && mainImg.Length > 0)
                                    {
                                        // Image paths in the manifest are relative to the page
                                        // folder, so they are resolved against it here.
                                        pair.Value.imagePath = Path.Combine(profile.FullName, mainImg);
                                    }
                                    pair.Value.assetFolder = profile.FullName;
                                }
                            }
                            // The page is added only after all of its actions were read, so a page
                            // that fails halfway never reaches the list.
                            master.profiles.Add(prof);
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Loads nested pages under a page. It does the same per-action work as the SdProfile
        /// overload, but it reads only "*.sdProfile" subfolders and links each child through parent
        /// instead of topProfile.
        /// </summary>
        private void GetSubProfiles(DirectoryInfo subpath, Profile master)
        {
            master.subProfiles.Clear();
            DirectoryInfo[] profileDirs = subpath.GetDirectories("*.sdProfile");
            foreach (DirectoryInfo profile in profileDirs)
            {
                FileInfo manifest = new FileInfo(Path.Combine(profile.FullName, "manifest.json"));

                if (manifest.Exists)
                {
                    try
                    {
                        ProfileManifest? mn = JsonConvert.DeserializeObject<ProfileManifest>(System.IO.File.ReadAllText(manifest.FullName));
                        foreach (var contr in mn.Controllers)
                        {
                            Profile prof = new Profile(profile.Name, mn, profile);
                            DirectoryInfo subDir = new DirectoryInfo(Path.Combine(profile.FullName, "Profiles"));
                            if (subDir.Exists)
                            {
                                GetSubProfiles(subDir, prof);
                            }
                            if (contr.Actions != null)
                            {
                                foreach (KeyValuePair<string, Models.Action> pair in contr.Actions)
                                {
                                    prof.numTiles++;
                                    string[] parts = pair.Key.Split(',');
                                    int col = int.Parse(parts[0]);
                                    int row = int.Parse(parts[1]);
                                    if (col > prof.maxX)
                                    {
                                        prof.maxX = col;
                                    }
                                    if (row > prof.maxY)
                                    {
                                        prof.maxY = row;
                                    }
                                    string? mainImg = pair.Value.GetMainImage();
                                    if (mainImg != null && mainImg.Length > 0)
                                    {
                                        pair.Value.imagePath = Path.Combine(profile.FullName, mainImg);
                                    }
                                    pair.Value.assetFolder = profile.FullName;
                                }
                            }
                            // parent is the link BDelete_Drop climbs to reach a page that carries
                            // a topProfile.
                            prof.parent = master;
                            master.subProfiles.Add(prof);
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole tree from allDevices. The expanded state of the old root items is
        /// carried over by name, and the dirty flag is recomputed from pending deletions and from
        /// any new or changed profile found while building.
        /// </summary>
        private void PopulateTreeView()
        {
            // The flag is reset first; AddProfileToNode can only raise it again below.
            if (this.toDelete.Count == 0)
            {
                somethingChanged.IsChecked = false;
            }
            else
            {
                somethingChanged.IsChecked = true;
            }
            // Must run before Items.Clear, while the old items are still attached and show their
            // IsExpanded state.
            SaveExpandedNodes(tvProfiles);
            tvProfiles.Items.Clear();
            List<string> keyStrs = new List<string>();
            keyStrs.AddRange(allDevices.Keys);
            keyStrs.Sort();
            foreach (string key in keyStrs)
            {
                SDDevice dev = allDevices[key];
                TreeViewItem ite = new TreeViewItem();
                // A root node shows the device object itself as its header, and the same object is
                // its Tag. NewProfileOnPanel and RestoreExpandedNodes depend on this.
                ite.Header = dev;
                ite.Tag = dev;
                ite.MouseMove += ChildItem_MouseMove;
                AddProfileToNode(ite, dev.profiles);
                tvProfiles.Items.Add(ite);
            }
            RestoreExpandedNodes(tvProfiles);
        }

        /// <summary>
        /// Rebuilds the headers (name and mini preview) of the node for prof and of all its nested
        /// pages, each found anew from the roots by uuid. Only a match sets the dirty flag; if no
        /// node exists, nothing happens.
        /// </summary>
        private void UpdateTreeView(Profile prof)
        {
            foreach (TreeViewItem root in tvProfiles.Items)
            {
                TreeViewItem? ite = GetNodeForProfile(root, prof);
                if (ite != null)
                {
                    SetTreeViewItemHeader(ite, prof);
                    foreach (var subProf in prof.subProfiles)
                    {
                        UpdateTreeView(subProf);
                    }
                    DoEvents();
                    somethingChanged.IsChecked = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the first node tagged with a top-level profile of the same guid, whether it sits
        /// at the root or under a device, and marks the window dirty.
        /// </summary>
        private void RemoveFromTreeView(SdProfile prof)
        {
            foreach (TreeViewItem root in tvProfiles.Items)
            {
                TreeViewItem? ite = GetNodeForProfile(root, prof);
                if (ite != null)
                {
                    // Root items belong to the TreeView itself, so they have to be removed from
                    // its Items and not from a parent item.
                    if (ite.Parent is TreeView)
                    {
                        tvProfiles.Items.Remove(ite);
                    }
                    else
                    {
                        ((TreeViewItem)ite.Parent).Items.Remove(ite);
                    }
                    DoEvents();
                    somethingChanged.IsChecked = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Page version of the removal above; the node is matched by uuid.
        /// </summary>
        private void RemoveFromTreeView(Profile prof)
        {
            foreach (TreeViewItem root in tvProfiles.Items)
            {
                TreeViewItem? ite = GetNodeForProfile(root, prof);
                if (ite != null)
                {
                    if (ite.Parent is TreeView)
                    {
                        tvProfiles.Items.Remove(ite);
                    }
                    else
                    {
                        ((TreeViewItem)ite.Parent).Items.Remove(ite);
                    }
                    DoEvents();
                    somethingChanged.IsChecked = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Selects and scrolls to the node of the given page, if there is one. A null page, or one
        /// missing from the tree, leaves the selection as it was.
        /// </summary>
        private void FindInTreeView(Profile? prof)
        {
            if (prof != null)
            {
                foreach (TreeViewItem root in tvProfiles.Items)
                {
                    TreeViewItem? ite = GetNodeForProfile(root, prof);
                    if (ite != null)
                    {
                        ite.IsSelected = true;
                        ite.BringIntoView();
                        DoEvents();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The header of a top-level profile stacks its name, its GUID in upper-case hyphenated
        /// form and a 16-unit preview of its first page.
        /// </summary>
        private void SetTreeViewItemHeader(TreeViewItem ite, SdProfile prof)
        {
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Vertical;
            TextBlock tb1 = new TextBlock();
            tb1.Inlines.Add(prof.manifest.Name);
            TextBlock tb2 = new TextBlock();
            tb2.Inlines.Add(prof.guid.ToString("D").ToUpper());
            panel.Children.Add(tb1);
            panel.Children.Add(tb2);
            // The preview shows the first page; a profile without pages gets none.
            if (prof.profiles.Count > 0)
            {
                panel.Children.Add(prof.profiles[0].GetMiniPanel(16));
            }
            // The empty 5-point text line adds a small gap below each header.
            TextBlock tb = new TextBlock();
            tb.FontSize = 5;
            tb.Inlines.Add("");
            panel.Children.Add(tb);
            // Headers are rebuilt on the same item by UpdateTreeView. Removing the handler before
            // adding it keeps exactly one subscription.
            ite.MouseDoubleClick -= Ite_MouseDoubleClick;
            ite.MouseDoubleClick += Ite_MouseDoubleClick;
            ite.Header = panel;
        }

        /// <summary>
        /// The header of a page shows its uuid and a preview of its own tiles.
        /// </summary>
        private void SetTreeViewItemHeader(TreeViewItem ite, Profile prof)
        {
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Vertical;
            TextBlock tb1 = new TextBlock();
            tb1.Inlines.Add(prof.uuid);
            panel.Children.Add(tb1);
            panel.Children.Add(prof.GetMiniPanel(16));
            TextBlock tb = new TextBlock();
            tb.FontSize = 5;
            tb.Inlines.Add("");
            panel.Children.Add(tb);
            ite.MouseDoubleClick -= Ite_MouseDoubleClick;
            ite.MouseDoubleClick += Ite_MouseDoubleClick;
            ite.Header = panel;
        }

        private void Ite_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem item = (sender as TreeViewItem)!;
            // A double-click bubbles up through every ancestor TreeViewItem. Only the item that is
            // actually selected reacts, so a single double-click loads one profile and not its
            // whole ancestor chain. A top-level profile without pages has nothing to load.
            if (!item.IsSelected || (item.Tag is SdProfile && ((SdProfile)item.Tag).profiles.Count == 0))
            {
                return;
            }
            // The profile opens in panel one if it is empty, otherwise in panel two. When both
            // panels hold a page, the double-click is ignored.
            if (actionPanelBorderOne.Child == null)
            {
                if (item.Tag is SdProfile)
                {
                    LoadProfileOnBorder(actionPanelBorderOne, ((SdProfile)item.Tag).profiles[0]);
                }
                else
                {
                    LoadProfileOnBorder(actionPanelBorderOne, (Profile)item.Tag!);
                }
            }
            else if (actionPanelBorderTwo.Child == null)
            {
                if (item.Tag is SdProfile)
                {
                    LoadProfileOnBorder(actionPanelBorderTwo, ((SdProfile)item.Tag).profiles[0]);
                }
                else
                {
                    LoadProfileOnBorder(actionPanelBorderTwo, (Profile)item.Tag!);
                }
            }
        }

        /// <summary>
        /// Depth-first search for the first node whose Tag is a Profile with the same uuid string.
        /// Nodes tagged with devices or top-level profiles are searched through but never match.
        /// </summary>
        private TreeViewItem? GetNodeForProfile(TreeViewItem root, Profile prof)
        {
            if (root.Tag != null && root.Tag is Profile && ((Profile)root.Tag).uuid.Equals(prof.uuid))
            {
                return root;
            }
            if (root.Items != null)
            {
                foreach (TreeViewItem child in root.Items)
                {
                    TreeViewItem? ite = GetNodeForProfile(child, prof);
                    if (ite != null)
                    {
                        return ite;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search for top-level profiles, matched on guid.
        /// </summary>
        private TreeViewItem? GetNodeForProfile(TreeViewItem root, SdProfile prof)
        {
            if (root.Tag != null && root.Tag is SdProfile && ((SdProfile)root.Tag).guid.Equals(prof.guid))
            {
                return root;
            }
            if (root.Items != null)
            {
                foreach (TreeViewItem child in root.Items)
                {
                    TreeViewItem? ite = GetNodeForProfile(child, prof);
                    if (ite != null)
                    {
                        return ite;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds one node per top-level profile, in sorted order. Nested page nodes appear only when
        /// a profile has two or more pages; with a single page, the profile node stands for it and
        /// opens profiles[0].
        /// </summary>
        private void AddProfileToNode(TreeViewItem groupItem, List<SdProfile> profs)
        {
            // Sorts the model's own list in place, so its order afterwards matches the tree.
            profs.Sort();
            foreach (SdProfile pr in profs)
            {
                // Unsaved new or changed profiles found while building mark the window dirty.
                if (pr.isNew || pr.hasChanged)
                {
                    somethingChanged.IsChecked = true;
                }
                TreeViewItem ite = new TreeViewItem();
                SetTreeViewItemHeader(ite, pr);

                ite.Tag = pr;
                ite.MouseMove += ChildItem_MouseMove;
                if (pr.profiles.Count > 1)
                {
                    AddProfileToNode(ite, pr.profiles);
                }
                groupItem.Items.Add(ite);
            }
        }

        /// <summary>
        /// Adds one node per page in sorted order and recurses through all nested pages. An item
        /// can be dragged from every level.
        /// </summary>
        private void AddProfileToNode(TreeViewItem groupItem, List<Profile> profs)
        {
            profs.Sort();
            foreach (Profile pro in profs)
            {
                if (pro.isNew || pro.hasChanged)
                {
                    somethingChanged.IsChecked = true;
                }
                TreeViewItem ite = new TreeViewItem();
                SetTreeViewItemHeader(ite, pro);
                ite.Tag = pro;
                ite.MouseMove += ChildItem_MouseMove;
                if (pro.subProfiles.Count > 0)
                {
                    AddProfileToNode(ite, pro.subProfiles);
                }
                groupItem.Items.Add(ite);
            }
        }

        /// <summary>
        /// Detaches every tile handler that LoadProfileOnBorder attached and empties the panel.
        /// pendingChanges is reset, so edits not yet applied are dropped without a prompt.
        /// </summary>
        private void ClearPanel(Border actionBorder)
        {
            // The selection spans both panels, so clearing either panel drops all of it.
            selectedTiles.Clear();
            Console.WriteLine("Panel cleared");
            if (actionBorder.Child != null)
            {
                ProfilePanel pan = (ProfilePanel)actionBorder.Child;
                pan.pendingChanges = false;
                pan.tbTitle.PreviewMouseRightButtonUp -= TbTitle_PreviewMouseRightButtonUp;
                TilePanel tpanel = (TilePanel)pan.panelBorder.Child;
                // The casts assume the layout built by Profile.GetPanel: a ProfilePanel whose
                // panelBorder holds a TilePanel with the tiles.
                foreach (ActionTile til in tpanel.actionPanel.Children)
                {
                    til.AllowDrop = true;
                    til.MouseMove -= Til_MouseMove;
                    til.Drop -= Til_Drop;
                    til.DragEnter -= Til_DragEnter;
                    til.DragLeave -= Til_DragLeave;
                    til.PreviewMouseDoubleClick -= Til_MouseDoubleClick;
                    til.PreviewMouseLeftButtonDown -= Til_PreviewMouseLeftButtonDown;
                    til.MouseRightButtonUp -= Til_MouseRightButtonUp;
                }
                actionBorder.Child = null;
            }
        }

        /// <summary>
        /// Previews a drop while the pointer is over a tile. The target shows the dragged action;
        /// in move mode the dragged tile shows the target's action as a swap. Each other selected
        /// tile is previewed the same way at the same offset.
        /// </summary>
        private void Til_DragEnter(object sender, DragEventArgs e)
        {
            ActionTile? target = sender as ActionTile;
            if (target != null)
            {
                // Selected tiles are moving themselves, so entering one of them shows no preview.
                if (selectedTiles.Contains(target))
                {
                    return;
                }
                if (e.Data != null && e.Data.GetData("Object") != null)
                {
                    if (e.Data.GetData("Object") is ActionTile)
                    {
                        ActionTile drag = (ActionTile)e.Data.GetData("Object");
                        if (!target.Equals(drag))
                        {
                            target.ShowAction(drag.myAction);
                            target.mainBorder.BorderBrush = Brushes.Aquamarine;
                            drag.mainBorder.BorderBrush = Brushes.Aquamarine;
                            // AllowedEffects equals what Til_MouseMove passed to DoDragDrop: Move
                            // for a left-button drag and Copy for a right-button drag. Only a move
                            // previews the reverse half of the swap.
                            if (e.AllowedEffects == DragDropEffects.Move)
                            {
                                drag.ShowAction(target.myAction);
                            }
                            int dragCol = (int)drag.GetValue(Grid.ColumnProperty);
                            int dragRow = (int)drag.GetValue(Grid.RowProperty);
                            int targCol = (int)target.GetValue(Grid.ColumnProperty);
                            int targRow = (int)target.GetValue(Grid.RowProperty);
                            foreach (ActionTile til in selectedTiles)
                            {

                                Console.WriteLine("selectedTiles: " + selectedTiles.Count.ToString());
                                if (!til.Equals(drag))
                                {
                                    int tilCol = (int)til.GetValue(Grid.ColumnProperty);
                                    int tilRow = (int)til.GetValue(Grid.RowProperty);
                                    // The drag-to-target offset is applied to each selected tile.
                                    // Example: drag at (1,1), target at (3,2), selected tile at
                                    // (2,1); the offset is (+2,+1), so the preview lands at (4,2).
                                    // Positions outside 8 columns by 4 rows are skipped.
                                    int newCol = targCol + (tilCol - dragCol);
                                    int newRow = targRow + (tilRow - dragRow);
                                    if (newCol >= 0 && newCol < 8 && newRow >= 0 && newRow < 4)
                                    {
                                        // The tile's third logical parent is its TilePanel, which
                                        // looks up the tile at the new grid position.
                                        ActionTile tilTarget = ((TilePanel)LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(target)))).GetTileAtCoordinates(newCol, newRow)!;
                                        if (tilTarget != null)
                                        {
                                            tilTarget.ShowAction(til.myAction);
                                            tilTarget.mainBorder.BorderBrush = Brushes.Aquamarine;
                                            til.mainBorder.BorderBrush = Brushes.Aquamarine;
                                            if (e.AllowedEffects == DragDropEffects.Move)
                                            {
                                                til.ShowAction(tilTarget.myAction);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Marked handled so containers further up do not also treat the enter.
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Undoes exactly what Til_DragEnter showed, using the same offsets, and resets borders to
        /// the idle color.
        /// </summary>
        private void Til_DragLeave(object sender, DragEventArgs e)
        {
            ActionTile target = (sender as ActionTile)!;
            if (target != null)
            {
                if (selectedTiles.Contains(target))
                {
                    return;
                }
                if (e.Data != null && e.Data.GetData("Object") != null)
                {
                    if (e.Data.GetData("Object") is ActionTile)
                    {
                        ActionTile drag = (ActionTile)e.Data.GetData("Object");
                        if (!target.Equals(drag))
                        {
                            target.RevertShowAction();
                            target.mainBorder.BorderBrush = Brushes.DarkGray;
                            // The dragged tile changed its display only in move mode, so only then
                            // is it reverted.
                            if (e.AllowedEffects == DragDropEffects.Move)
                            {
                                drag.RevertShowAction();
                            }
                            int dragCol = (int)drag.GetValue(Grid.ColumnProperty);
                            int dragRow = (int)drag.GetValue(Grid.RowProperty);
                            int targCol = (int)target.GetValue(Grid.ColumnProperty);
                            int targRow = (int)target.GetValue(Grid.RowProperty);
                            foreach (ActionTile til in selectedTiles)
                            {
                                if (!til.Equals(drag))
                                {
                                    int tilCol = (int)til.GetValue(Grid.ColumnProperty);
                                    int tilRow = (int)til.GetValue(Grid.RowProperty);
                                    int newCol = targCol + (tilCol - dragCol);
                                    int newRow = targRow + (tilRow - dragRow);
                                    if (newCol >= 0 && newCol < 8 && newRow >= 0 && newRow < 4)
                                    {
                                        ActionTile tilTarget = ((TilePanel)LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(target)))).GetTileAtCoordinates(newCol, newRow)!;
                                        if (tilTarget != null)
                                        {
                                            tilTarget.RevertShowAction();
                                            tilTarget.mainBorder.BorderBrush = Brushes.DarkGray;
                                            if (e.AllowedEffects == DragDropEffects.Move)
                                            {
                                                til.RevertShowAction();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        e.Handled = true;
                    }
                }
            }
        }

        private void Til_Drop(object sender, DragEventArgs e)
        {
            ActionTile target = (sender as ActionTile)!;
            if (target != null)
            {
                if (e.Data != null && e.Data.GetData("Object") != null)
                {
                    if (e.Data.GetData("Object") is ActionTile)
                    {
                        ActionTile drag = (ActionTile)e.Data.GetData("Object");
                        if (!target.Equals(drag))
                        {
                            // The dragged tile and every other selected tile move by the same
                            // offset, the tiles furthest along it first, so no tile is moved on
                            // after another has landed on it. The grid positions belong to the
                            // tiles, not to the actions, so they are unaffected by the swap.
                            int dragCol = (int)drag.GetValue(Grid.ColumnProperty);
                            int dragRow = (int)drag.GetValue(Grid.RowProperty);
                            int targCol = (int)target.GetValue(Grid.ColumnProperty);
                            int targRow = (int)target.GetValue(Grid.RowProperty);
                            // The dragged tile is taken out and added again, so it appears exactly
                            // once whether or not it was selected.
                            List<ActionTile> tiles = new List<ActionTile>(selectedTiles);
                            tiles.Remove(drag);
                            tiles.Add(drag);
                            // Orders tiles by how far each lies along the move offset, furthest
                            // first. Example: offset (+1,0) and tiles in columns 2 and 3; the
                            // comparison gives (colB - colA) * 1, so the column 3 tile moves first
                            // and column 2 then lands in the spot just emptied.
                            tiles.Sort((a, b) => (Grid.GetColumn(b) - Grid.GetColumn(a)) * (targCol - dragCol) + (Grid.GetRow(b) - Grid.GetRow(a)) * (targRow - dragRow));
                            foreach (ActionTile til in tiles)
                            {
                                if (!til.Equals(drag))
                                {
                                    int tilCol = (int)til.GetValue(Grid.ColumnProperty);
                                    int tilRow = (int)til.GetValue(Grid.RowProperty);
                                    int newCol = targCol + (tilCol - dragCol);
                                    int newRow = targRow + (tilRow - dragRow);
                                    // Selected tiles that would leave the 8 by 4 grid are not
                                    // moved and keep their actions.
                                    if (newCol >= 0 && newCol < 8 && newRow >= 0 && newRow < 4)
                                    {
                                        ActionTile tilTarget = ((TilePanel)LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(target)))).GetTileAtCoordinates(newCol, newRow)!;
                                        if (tilTarget != null)
                                        {
                                            DropActionTile(til, tilTarget, e.AllowedEffects);
                                        }
                                    }
                                }
                                else
                                {
                                    DropActionTile(drag, target, e.AllowedEffects);
                                }
                            }
                            ((ProfilePanel)LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(target))))))).pendingChanges = true;
                            // By this point the enclosing ProfilePanel, six logical parents above
                            // the target, has been flagged with pendingChanges, so loading another
                            // page over it will ask first. The selection is then dropped and its
                            // borders reset.
                            ClearSelection();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets every selected tile's border to the idle color before emptying the list.
        /// </summary>
        private void ClearSelection()
        {
            foreach (ActionTile til in selectedTiles)
            {
                til.mainBorder.BorderBrush = Brushes.DarkGray;
            }
            Console.WriteLine("SelectedTiles cleared");
            selectedTiles.Clear();
        }

        /// <summary>
        /// Applies one tile's drop. Move swaps the two actions, and Copy puts a clone on the target
        /// so the tiles never share one action object. Any other effect, or a source tile without
        /// an action, changes nothing.
        /// </summary>
        private void DropActionTile(ActionTile dragTil, ActionTile targetTil, DragDropEffects allowedEffects)
        {
            Models.Action? drop = dragTil.myAction;
            if (drop == null)
            {
                return;
            }
            if (allowedEffects == DragDropEffects.Move)
            {
                Models.Action? old = targetTil.myAction;
                targetTil.SetAction(drop);
                targetTil.mainBorder.BorderBrush = Brushes.DarkGray;
                // old may be null, in which case the source tile is left empty.
                dragTil.SetAction(old);
                dragTil.mainBorder.BorderBrush = Brushes.Gray;
            }
            else if (allowedEffects == DragDropEffects.Copy)
            {
                drop = drop.Clone();
                targetTil.SetAction(drop);
                targetTil.mainBorder.BorderBrush = Brushes.DarkGray;
                dragTil.mainBorder.BorderBrush = Brushes.Gray;
            }
        }

        private Profile? FindProfile(Guid guid)
        {
            return null;
        }

        /// <summary>
        /// Depth-first search by uuid through the nested pages of master, not master itself. It
        /// returns the first match or null.
        /// </summary>
        private Profile? FindProfileInProfile(string uuid, Profile master)
        {
            foreach (Profile p in master.subProfiles)
            {
                if (p.uuid.Equals(uuid))
                {
                    return p;
                }
                Profile? rslt = FindProfileInProfile(uuid, p);
                if (rslt != null)
                {
                    return rslt;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts a drag only from a tile that holds an action. The right button copies and the
        /// left button moves; with both pressed, the right button wins.
        /// </summary>
        private void Til_MouseMove(object sender, MouseEventArgs e)
        {
            ActionTile? til = sender as ActionTile;
            if (til != null)
            {
                if (til.myAction != null)
                {
                    if (e.RightButton == MouseButtonState.Pressed)
                    {
                        DataObject dragData = new DataObject();
                        dragData.SetData("Object", til);
                        til.mainBorder.BorderBrush = Brushes.Aquamarine;
                        // DoDragDrop blocks until the drop finishes or is cancelled, and runs the
                        // tile DragEnter, DragLeave and Drop handlers meanwhile.
                        DragDrop.DoDragDrop(til, dragData, DragDropEffects.Copy);
                    }
                    else if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        DataObject dragData = new DataObject();
                        dragData.SetData("Object", til);
                        til.mainBorder.BorderBrush = Brushes.Aquamarine;
                        DragDrop.DoDragDrop(til, dragData, DragDropEffects.Move);
                    }
                }
            }
        }

        /// <summary>
        /// Drags the node's Tag, which may be a device, a top-level profile or a page. The drop
        /// panels and the delete button tell these apart by type.
        /// </summary>
        private void ChildItem_MouseMove(object sender, MouseEventArgs e)
        {
            TreeViewItem? ti = sender as TreeViewItem;
            if (ti != null && e.LeftButton == MouseButtonState.Pressed)
            {
                DataObject dragData = new DataObject();
                dragData.SetData("Object", ti.Tag);
                DragDrop.DoDragDrop(ti, dragData, DragDropEffects.Move);
            }
        }

        private void actionPanelBorder_Drop(object sender, DragEventArgs e)
        {
            if (sender != null)
            {
                if (e.Data != null && e.Data.GetData("Object") != null)
                {
                    // The border that received the drop is the panel the page opens in.
                    Border? actionBorder = sender as Border;
                    object? obj = e.Data.GetData("Object");
                    // A top-level profile dropped on a panel opens its first page. Other payloads,
                    // such as a device or a profile without pages, are ignored.
                    if (obj is SdProfile && ((SdProfile)obj).profiles.Count > 0)
                    {
                        LoadProfileOnBorder(actionBorder!, ((SdProfile)obj).profiles[0]);
                    }

                    else if (obj is Profile)
                    {
                        LoadProfileOnBorder(actionBorder!, (Profile)obj);
                    }
                }
            }
        }

        /// <summary>
        /// Applies only when panel one holds a page. It then closes the panel and marks the window
        /// dirty.
        /// </summary>
        private void bApplyOne_Click(object sender, RoutedEventArgs e)
        {
            if (actionPanelBorderOne.Child != null)
            {
                ApplyPanelToProfile(actionPanelBorderOne);
                ClearPanel(actionPanelBorderOne);
                somethingChanged.IsChecked = true;
            }
        }

        /// <summary>
        /// Discards the panel without a prompt, because ClearPanel resets pendingChanges.
        /// </summary>
        private void bCancelOne_Click(object sender, RoutedEventArgs e)
        {
            ClearPanel(actionPanelBorderOne);
        }

        private void bNewOne_Click(object sender, RoutedEventArgs e)
        {
            NewProfileOnPanel(actionPanelBorderOne);
        }

        private void bApplyTwo_Click(object sender, RoutedEventArgs e)
        {
            if (actionPanelBorderTwo.Child != null)
            {
                ApplyPanelToProfile(actionPanelBorderTwo);
                ClearPanel(actionPanelBorderTwo);
                somethingChanged.IsChecked = true;
            }
        }

        private void bCancelTwo_Click(object sender, RoutedEventArgs e)
        {
            ClearPanel(actionPanelBorderTwo);
        }

        private void bNewTwo_Click(object sender, RoutedEventArgs e)
        {
            NewProfileOnPanel(actionPanelBorderTwo);
        }

        /// <summary>
        /// Writes the panel's tiles back into the page. The first controller's Actions are rebuilt
        /// from scratch, and the page is marked changed and its tree header refreshed. Tile
        /// handlers are detached on the way, since the panel is closed right after.
        /// </summary>
        private void ApplyPanelToProfile(Border actionBorder)
        {
            ProfilePanel pan = (ProfilePanel)actionBorder.Child!;
            pan.pendingChanges = false;
            Profile? prof = pan.myProfile;
            if (prof != null)
            {
                if (prof.manifest.Controllers != null)
                {
                    // Only the first controller is rewritten; any further controllers keep their
                    // actions.
                    Controller cont = prof.manifest.Controllers[0];
                    if (cont.Actions != null)
                    {
                        // Clearing first means a tile emptied in the panel also disappears from
                        // the manifest.
                        cont.Actions.Clear();
                    }
                    else
                    {
                        cont.Actions = new Dictionary<string, Models.Action>();
                    }
                    pan.tbTitle.PreviewMouseRightButtonUp -= TbTitle_PreviewMouseRightButtonUp;
                    foreach (ActionTile til in ((TilePanel)pan.panelBorder.Child).actionPanel.Children)
                    {

                        til.MouseMove -= Til_MouseMove;
                        til.Drop -= Til_Drop;
                        til.DragEnter -= Til_DragEnter;
                        til.DragLeave -= Til_DragLeave;
                        til.PreviewMouseDoubleClick -= Til_MouseDoubleClick;
                        til.PreviewMouseLeftButtonDown -= Til_PreviewMouseLeftButtonDown;
                        til.MouseRightButtonUp -= Til_MouseRightButtonUp;
                        int column = Grid.GetColumn(til);
                        int row = Grid.GetRow(til);
                        if (til.myAction != null)
                        {
                            // Keys use the same "column,row" form the loader parses. A tile in
                            // grid column 4, row 2 is stored as "4,2"; empty tiles are left out.
                            cont.Actions.Add(column.ToString() + "," + row.ToString(), til.myAction);
                        }
                    }


                    prof.hasChanged = true;
                }
                // A page not yet shown in the tree, such as a new one, has no node, so the refresh
                // changes nothing.
                UpdateTreeView(prof);
            }
        }

        private void NewProfileOnPanel(Border actionBorder)
        {
            // MessageBox.Show with only an OK button returns OK, so with nothing selected the
            // message is shown and the method returns.
            if (tvProfiles.SelectedItem == null && MessageBox.Show("Please select device in the treelist first", "No device specified", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                return;
            }
            TreeViewItem current = (TreeViewItem)tvProfiles.SelectedItem!;
            // Climbs from the selected item to its root, which is the device node whatever level
            // was selected.
            while (current.Parent is TreeViewItem)
            {
                current = (TreeViewItem)current.Parent;
            }
            SDDevice? dev = null;
            foreach (SDDevice mydev in MainWindow.allDevices.Values)
            {
                // The root header is the SDDevice itself (see PopulateTreeView), so it is looked
                // up among the known devices.
                if (mydev.Equals(current.Header))
                {
                    dev = mydev;
                    break;
                }
            }
            if (dev != null)
            {
                ProfileManifest mani = new ProfileManifest();
                mani.Controllers = new List<Controller> { new Controller() };
                // A new page starts with one empty controller and a full 32-tile layout.
                // pendingChanges is set right after loading, so replacing it asks first.
                Profile prof = new Profile("tbd", mani, null!);
                prof.isNew = true;
                prof.numTiles = 32;
                LoadProfileOnBorder(actionBorder, prof);
                ((ProfilePanel)actionBorder.Child!).pendingChanges = true;
            }
        }

#pragma warning disable CS8602 // Deferenzierung eines möglichen Nullverweises.
        /// <summary>
        /// Records the tree's current selection and the expanded items of its top two levels,
        /// before PopulateTreeView clears the items.
        /// </summary>
        private void SaveExpandedNodes(TreeView tView)
        {
            List<TreeViewItem>? tree;
            if (!expandedNodes.TryGetValue(tView, out tree))
            {
                tree = new List<TreeViewItem>();
                expandedNodes.Add(tView, tree);
            }
            else
            {
                // Reuses the list stored for this tree, so tree and the dictionary entry are the
                // same object.
                expandedNodes[tView].Clear();
            }
            if (!lastSelected.ContainsKey(tView))
            {
                lastSelected.Add(tView, (TreeViewItem)tView.SelectedItem);
            }
            else
            {
                lastSelected[tView] = (TreeViewItem)tView.SelectedItem;
            }
            foreach (TreeViewItem item in tView.Items)
            {
                if (item.IsExpanded)
                {
                    tree.Add(item);
                }
                foreach (TreeViewItem child in item.Items)
                {
                    if (child.IsExpanded)
                    {
                        tree.Add(child);
                    }
                }
            }
        }
#pragma warning restore CS8602 // Deferenzierung eines möglichen Nullverweises.

        /// <summary>
        /// Reopens new root items whose header equals that of a recorded expanded item. The
        /// recorded lists are consumed, so each save is restored only once.
        /// </summary>
        private void RestoreExpandedNodes(TreeView tView)
        {
            TreeViewItem? old = null;
            if (lastSelected.TryGetValue(tView, out old))
            {
                lastSelected.Remove(tView);
            }
            List<TreeViewItem>? tree;
            if (expandedNodes.TryGetValue(tView, out tree))
            {
                foreach (TreeViewItem item in tree)
                {
                    foreach (TreeViewItem child in tView.Items)
                    {
                        // After Items.Clear only the old root items are detached and have no
                        // Parent; recorded second-level items still belong to their old root, so
                        // they are never matched. Matching relies on header equality, which for
                        // roots means SDDevice.Equals.
                        if (item.Parent == null && child.Header.Equals(item.Header))
                        {
                            child.IsExpanded = true;
                        }
                    }
                }
                expandedNodes.Remove(tView);
            }
        }

        /// <summary>
        /// The wheel steps the layout through 6, 15 and 32 tiles: up goes 6 to 15 to 32, down goes
        /// 32 to 15 to 6, and the ends stay put. Other counts are not changed. The count is copied
        /// to the page so it persists.
        /// </summary>
        private void actionPanelBorder_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Border? panBord = sender as Border;
            if (panBord!.Child != null)
            {
                ProfilePanel pan = (ProfilePanel)panBord.Child;
                if (e.Delta > 0)
                {
                    if (pan.numTiles == 6)
                    {
                        pan.numTiles = 15;
                    }
                    else if (pan.numTiles == 15)
                    {
                        pan.numTiles = 32;
                    }
                }
                else
                {
                    if (pan.numTiles == 32)
                    {
                        pan.numTiles = 15;
                    }
                    else if (pan.numTiles == 15)
                    {
                        pan.numTiles = 6;
                    }
                }
                if (pan.myProfile != null)
                {
                    pan.myProfile.numTiles = pan.numTiles;
                }
                pan.SetSize();
            }
        }

        /// <summary>
        /// Opens a page in the given panel. Unapplied edits on the current page ask for
        /// confirmation first. Then the old panel is cleared, a new ProfilePanel is built and every
        /// tile is wired for selection, dragging, editing and dropping.
        /// </summary>
        private void LoadProfileOnBorder(Border actionBorder, Profile profile)
        {
            if (actionBorder.Child != null && ((ProfilePanel)actionBorder.Child!).pendingChanges && MessageBox.Show("Pending changes on this profile!\nReally load a new one?", "Warning", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }
            ClearPanel(actionBorder);
            // The size passed to GetPanel is one fifteenth of the window height; at 900 px that is
            // 60.
            ProfilePanel pan = profile.GetPanel(Convert.ToInt32(this.ActualHeight / 15));
            TilePanel tpanel = (TilePanel)pan.panelBorder.Child;
            pan.tbTitle.PreviewMouseRightButtonUp += TbTitle_PreviewMouseRightButtonUp;
            // These subscriptions mirror the removals in ClearPanel and ApplyPanelToProfile. A new
            // handler added here also has to be removed there.
            foreach (ActionTile til in tpanel.actionPanel.Children)
            {
                til.AllowDrop = true;
                til.MouseMove += Til_MouseMove;
                til.Drop += Til_Drop;
                til.DragEnter += Til_DragEnter;
                til.DragLeave += Til_DragLeave;
                til.PreviewMouseDoubleClick += Til_MouseDoubleClick;
                til.PreviewMouseLeftButtonDown += Til_PreviewMouseLeftButtonDown;
                til.MouseRightButtonUp += Til_MouseRightButtonUp;
            }
            actionBorder.Child = pan;
            pan.SetSize();
        }

        /// <summary>
        /// Right-clicking a panel title selects that page in the tree.
        /// </summary>
        private void TbTitle_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            object? par = LogicalTreeHelper.GetParent((DependencyObject)sender);
            par = LogicalTreeHelper.GetParent((DependencyObject)par);
            // Two logical parents up from the title is its ProfilePanel. The page is looked up
            // again by uuid across all devices, so a page in no device is simply not found.
            Profile? prof = GetProfile(((ProfilePanel)par).myProfile.uuid);
            FindInTreeView(prof);
            e.Handled = true;
        }

        /// <summary>
        /// A right-button release only deselects; on a tile that is not selected it does nothing.
        /// </summary>
        private void Til_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ActionTile til = (sender as ActionTile)!;
            if (selectedTiles.Contains(til))
            {
                selectedTiles.Remove(til);
                til.mainBorder.BorderBrush = Brushes.DarkGray;
            }
        }

        /// <summary>
        /// Each left press toggles the tile's selection and its border color. The press is marked
        /// handled, so the tile's own left-button handling below this preview event does not run.
        /// </summary>
        private void Til_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ActionTile til = (sender as ActionTile)!;
            if (!selectedTiles.Contains(til))
            {
                selectedTiles.Add(til);
                til.mainBorder.BorderBrush = Brushes.Aquamarine;
            }
            else if (selectedTiles.Contains(til))
            {
                selectedTiles.Remove(til);
                til.mainBorder.BorderBrush = Brushes.DarkGray;
            }
            // A double-click delivers two presses, so the selection ends as it was before the
            // double-click.
            e.Handled = true;
        }

        /// <summary>
        /// Asks each device in turn for the page with this uuid and returns the first match.
        /// </summary>
        private Profile? GetProfile(string uuid)
        {
            foreach (SDDevice dev in allDevices.Values)
            {
                Profile? rslt = dev.GetProfile(uuid);
                if (rslt != null)
                {
                    return rslt;
                }
            }
            return null;
        }

        /// <summary>
        /// A left double-click on a tile with an action opens the ActionEditor as a modal dialog
        /// over this window.
        /// </summary>
        private void Til_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ActionTile til = (sender as ActionTile)!;
            if (til.myAction != null && e.ChangedButton == MouseButton.Left)
            {
                // Remembered before the dialog opens, because the editor's callbacks run while
                // ShowDialog blocks and need this tile.
                tilBeingEdited = til;
                ActionEditor ae = new ActionEditor(til.myAction);
                ae.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ae.Closed += Ae_Closed;
                ae.OnReplaceImages += Ae_OnReplaceImages;
                ae.Owner = this;
                ae.ShowDialog();
            }
        }

        /// <summary>
        /// Applies an image swap from the editor to the whole page. Any action setting whose value
        /// equals oldBase64 exactly is replaced with newBase64, both at the top level of Settings
        /// and one level down inside array elements, and the page is marked changed. All tiles then
        /// redraw.
        /// </summary>
        private void Ae_OnReplaceImages(ImageReplace _args)
        {
            // Climbs the logical layout from the tile: Grid, Border, TilePanel, Border, Grid, then
            // the ProfilePanel that owns the page.
            ProfilePanel pp = (ProfilePanel)((Grid)((Border)((TilePanel)((Border)((Grid)tilBeingEdited.Parent).Parent).Parent).Parent).Parent).Parent;
            foreach (var contr in pp.myProfile.manifest.Controllers)
            {
                if (contr.Actions == null)
                {
                    continue;
                }
                foreach (Models.Action act in contr.Actions.Values)
                {
                    if (act.Settings != null)
                    {
                        // for multiactions we need to go over each action!
                        foreach (var set in act.Settings.Properties())
                        {
                            if (set.Value is JArray)
                            {
                                foreach (JToken child in set.Value)
                                {
                                    foreach (var setp in child.Children<JProperty>())
                                    {
                                        // Only exact matches are replaced. Since the whole value
                                        // equals oldBase64, the Replace yields newBase64.
                                        if (setp.Value != null && setp.Value.ToString().Equals(_args.oldBase64))
                                        {
                                            setp.Value = setp.Value.ToString().Replace(_args.oldBase64, _args.newBase64);
                                            pp.myProfile.hasChanged = true;
                                        }
                                    }
                                }
                                continue;
                            }
                            if (set.Value != null && set.Value.ToString().Equals(_args.oldBase64))
                            {
                                set.Value = set.Value.ToString().Replace(_args.oldBase64, _args.newBase64);
                                pp.myProfile.hasChanged = true;
                            }
                        }
                    }
                }
            }
            // Every tile redraws, because the swapped image may belong to actions other than the
            // edited one.
            foreach (var child in ((TilePanel)pp.panelBorder.Child).actionPanel.Children)
            {
                    ((ActionTile)child).RevertShowAction();
            }
        }

        /// <summary>
        /// Redraws the edited tile from its possibly changed action and forgets it.
        /// </summary>
        private void Ae_Closed(object? sender, EventArgs e)
        {
            if (tilBeingEdited != null)
            {
                tilBeingEdited.RevertShowAction();
                tilBeingEdited = null;
            }
        }

        /// <summary>
        /// Walks a page and its nested pages in pre-order. Each changed page is written through
        /// Update and collected so Save can run Clean on it afterwards.
        /// </summary>
        private void SaveRecursively(Profile prof, List<Profile> updated)
        {
            if (prof.hasChanged)
            {
                prof.Update();
                updated.Add(prof);
            }
            foreach (Profile pr in prof.subProfiles)
            {
                SaveRecursively(pr, updated);
            }
        }

        /// <summary>
        /// Deletes whatever was dropped on the delete button. A tile clears itself and every
        /// selected tile. A top-level profile is removed from its device and queued for deletion. A
        /// page asks before deleting its whole top-level profile. A device asks before queuing all
        /// of its profiles.
        /// </summary>
        private void BDelete_Drop(object sender, DragEventArgs e)
        {
            object? obj = e.Data != null ? e.Data.GetData("Object") : null;
            if (obj != null)
            {
                if (obj is ActionTile)
                {
                    ActionTile dragTil = (ActionTile)obj;
                    // The dragged tile is cleared even if it was not selected; the loop then skips
                    // it so no tile is cleared twice.
                    dragTil.ClearAction();
                    foreach (ActionTile til in selectedTiles)
                    {
                        if (!til.Equals(dragTil))
                        {
                            til.ClearAction();
                        }
                    }
                    ClearSelection();
                    return;
                }
                if (obj is SdProfile)
                {
                    foreach (SDDevice dev in allDevices.Values)
                    {
                        // Only the first device that actually holds the guid removes it; the queue
                        // and tree update happen once.
                        if (dev.RemoveSdProfile(((SdProfile)obj).guid))
                        {
                            toDelete.Add((SdProfile)obj);
                            RemoveFromTreeView((SdProfile)obj);
                            somethingChanged.IsChecked = true;
                            return;
                        }
                    }
                }
                else if (obj is Profile)
                {
                    Profile currProf = (Profile)obj;
                    SdProfile? delProf = currProf.topProfile;
                    // Climbs the parent chain until some page carries a topProfile. Example: page
                    // Q has a parent P1 whose topProfile is S, so the first step gives currProf =
                    // P1 and delProf = S. If the chain ends without one, nothing is deleted.
                    while (delProf == null && currProf != null)
                    {
                        currProf = currProf.parent!;
                        delProf = currProf?.topProfile;
                    }
                    if (delProf != null)
                    {
                        if (MessageBox.Show("This will delete the entire profile <" + delProf.manifest.Name + ">!\nDo you want to proceed?", "Warning", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            foreach (SDDevice dev in allDevices.Values)
                            {
                                if (dev.RemoveSdProfile(delProf.guid))
                                {
                                    toDelete.Add(delProf);
                                    RemoveFromTreeView(delProf);
                                    somethingChanged.IsChecked = true;
                                    return;
                                }
                            }
                        }
                    }
                }
                else if (obj is SDDevice)
                {
                    if (MessageBox.Show("This will delete all profile from the device <" + ((SDDevice)obj).ToString() + ">!\nDo you want to proceed?", "Warning", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        // The flag is set once the user agrees, before the profiles are queued and
                        // their nodes removed.
                        somethingChanged.IsChecked = true;
                        foreach (SdProfile prof in ((SDDevice)obj).profiles)
                        {
                            toDelete.Add(prof);
                            RemoveFromTreeView(prof);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While a tile hovers over the delete button it shows as empty, and leaving restores it.
        /// Only the dragged tile is previewed, not the rest of the selection.
        /// </summary>
        private void bDelete_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data != null && e.Data.GetData("Object") != null)
            {
                if (e.Data.GetData("Object") is ActionTile)
                {
                    ((ActionTile)e.Data.GetData("Object")).ShowEmpty();
                    return;
                }
            }
        }

        private void bDelete_DragLeave(object sender, DragEventArgs e)
        {
            if (e.Data != null && e.Data.GetData("Object") != null)
            {
                if (e.Data.GetData("Object") is ActionTile)
                {
                    ((ActionTile)e.Data.GetData("Object")).RevertShowAction();
                    return;
                }
            }
        }

        private void bReload_Click(object sender, RoutedEventArgs e)
        {
            // A reload rebuilds everything from disk, so unsaved changes and queued deletions are
            // dropped.
            ReloadProfiles();
        }

        /// <summary>
        /// Returns true if at least one process has this name. Any error while listing processes
        /// counts as not running.
        /// </summary>
        private bool isProcessRunning(string name)
        {
            try
            {
                Process[] pname = Process.GetProcessesByName(name);
                if (pname.Length > 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Replaces the single backup folder with a fresh copy of the profiles folder. The old
        /// backup is deleted first, so only one backup ever exists.
        /// </summary>
        private void bBackup_Click(object sender, RoutedEventArgs e)
        {
            DirectoryInfo origin = new DirectoryInfo(defs.profilesDir);
            DirectoryInfo backup = new DirectoryInfo(Path.Combine(defs.elgatoDir, "ProfilesV2_Backup"));
            if (backup.Exists)
            {
                backup.Delete(true);
            }
            this.Cursor = Cursors.Wait;
            DoEvents();
            // CopyFilesRecursively does not create the target root itself.
            // Directory.CreateDirectory creates missing parents, so the root comes into being with
            // its first subfolder.
            CopyFilesRecursively(origin, backup);
            this.Cursor = Cursors.Arrow;
            MessageBox.Show("Backup complete", "Success", MessageBoxButton.OK);
        }

        /// <summary>
        /// Restores the profiles folder from the backup. It refuses while the device software
        /// process is running, asks for confirmation, deletes the live folder, copies the backup in
        /// and reloads.
        /// </summary>
        private void bRestore_Click(object sender, RoutedEventArgs e)
        {
            // With only an OK button the message box returns OK, so this shows the error and
            // stops.
            if (isProcessRunning("StreamDeck") && MessageBox.Show("StreamDeck software is running, restore is not possible", "Error", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                return;
            }
            if (MessageBox.Show("This will overwrite all profiles!\nDo you want to proceed?", "Warning", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }
            DirectoryInfo backup = new DirectoryInfo(Path.Combine(defs.elgatoDir, "ProfilesV2_Backup"));
            if (!backup.Exists && MessageBox.Show("No backup found!", "Error", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                return;
            }
            DirectoryInfo origin = new DirectoryInfo(defs.profilesDir);
            if (origin.Exists)
            {
                // The live folder is deleted before copying, so profiles created after the backup
                // do not survive the restore.
                origin.Delete(true);
            }
            this.Cursor = Cursors.Wait;
            DoEvents();
            CopyFilesRecursively(backup, origin);
            this.Cursor = Cursors.Arrow;
            if (MessageBox.Show("Restore complete", "Success", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                ReloadProfiles();
            }
        }

        /// <summary>
        /// Copies subfolders depth-first, then the files at this level, and overwrites files that
        /// already exist in the target.
        /// </summary>
        private void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                string newDir = Path.Combine(target.FullName, dir.Name);
                if (!Directory.Exists(newDir))
                {
                    Directory.CreateDirectory(newDir);
                }
                CopyFilesRecursively(dir, new DirectoryInfo(newDir));
            }
            foreach (FileInfo file in source.GetFiles())
            {
                File.Copy(file.FullName, Path.Combine(target.FullName, file.Name), true);
            }
        }

        /// <summary>
        /// Exports preview images for every page of every device. The output folder under the
        /// user's Documents is created if missing, and its images subfolder is emptied and
        /// recreated. Any error is reported in a message, and the cursor is restored either way.
        /// </summary>
        private void bGen_Click(object sender, RoutedEventArgs e)
        {
            Cursor oldCursor = this.Cursor;
            try
            {
                this.Cursor = Cursors.Wait;
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MelbetraAxisAndOhs Files", "WebPages");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string imgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MelbetraAxisAndOhs Files", "WebPages", "aaostreamdeck", "images");
                if (Directory.Exists(imgPath))
                {
                    // The images folder is wiped, so files from an earlier export never mix with
                    // this one.
                    Directory.Delete(imgPath, true);
                }
                Directory.CreateDirectory(imgPath);
                foreach (SDDevice dev in allDevices.Values)
                {
                    foreach (SdProfile sdProf in dev.profiles)
                    {
                        foreach (Profile prof in sdProf.profiles)
                        {
                            GenerateProfileImages(prof, imgPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Generating images failed: " + ex.Message, "Error", MessageBoxButton.OK);
            }
            this.Cursor = oldCursor;
        }

        /// <summary>
        /// Writes images for a page's nested pages first, then for each controller of the page
        /// itself. Any exception ends this page quietly, including controllers not yet handled,
        /// while the caller goes on with the next page.
        /// </summary>
        private void GenerateProfileImages(Profile prof, string dirname)
        {
            try
            {
                foreach (Profile child in prof.subProfiles)
                {
                    GenerateProfileImages(child, dirname);
                }
                foreach (Controller contr in prof.manifest.Controllers)
                {
                    if (contr.Actions == null)
                    {
                        continue;
                    }
                    // new id for each profile!
                    string profID = Guid.NewGuid().ToString();
                    // Actions whose UUID starts with the prefix checked here and which carry
                    // settings get the new profileID. The page counts as changed and the window as
                    // dirty, so an export is only kept on disk after a save.
                    foreach (string key in contr.Actions.Keys)
                    {
                        Models.Action action = contr.Actions[key];
                        if (action.UUID.StartsWith("com.melbetra-si.aao") && action.Settings!=null)
                        {
                            action.Settings["profileID"] = profID;
                            prof.hasChanged = true;
                            somethingChanged.IsChecked = true;
                        }
                    }
                    foreach (string key in contr.Actions.Keys)
                    {
                        Models.Action action = contr.Actions[key];
                        if (profID != null)
                        {
                            // The file base name is profID followed by the action key with the
                            // comma replaced; key "2,1" becomes profID + "2_1". The state number
                            // is appended where states exist, and the whole string is passed
                            // through CreateMD5.
                            string hashName = profID + key.Replace(",", "_");
                            //toggle
                            if (action.UUID.Equals("com.melbetra-si.aao.toggle") || action.UUID.Equals("com.melbetra-si.aao.event") || action.UUID.Equals("com.melbetra-si.aao.onoff") || action.UUID.Equals("com.melbetra-si.aao.dualevent") || action.UUID.Equals("com.melbetra-si.aao.button"))
                            {
                                // These multi-state action types get one image per entry in
                                // States, named with the state's index.
                                for (int i = 0; i < action.States!.Count; i++)
                                {
                                    JToken token = action.States[i];
                                    bool saveButtonImage = true;
                                    if (token["Image"] != null)
                                    {
                                        // Manifest image paths use forward slashes, which are
                                        // turned into backslashes before the file is resolved
                                        // against the page folder.
                                        string fromFile = Path.Combine(prof.myPath.FullName, token["Image"].ToString().Replace("/", "\\"));
                                        if (File.Exists(fromFile))
                                        {
                                            string hash = hashName + i.ToString();
                                            string saveFileName = Path.Combine(dirname, CreateMD5(hash) + ".png");
                                            bool nativ = true;
                                            Bitmap? bitmap = null;
                                            FileInfo fi = new FileInfo(fromFile);
                                            using (FileStream stream = fi.OpenRead())
                                            {
                                                bitmap = new Bitmap(stream);
                                                // An image 144 pixels wide is copied unchanged. Any
                                                // other width is redrawn at 144 by 144 with
                                                // high-quality scaling, even if the source is not
                                                // square.
                                                if (bitmap.Width != 144)
                                                {
                                                    Bitmap resized = new Bitmap(144, 144);
                                                    using (Graphics g = Graphics.FromImage(resized))
                                                    {
                                                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                                                        g.DrawImage(bitmap, 0, 0, 144, 144);
                                                    }
                                                    resized.Save(saveFileName, ImageFormat.Png);
                                                    resized.Dispose();
                                                    nativ = false;
                                                }
                                                bitmap.Dispose();
                                            }
                                            if (nativ)
                                            {
                                                File.Copy(fromFile, saveFileName, true);
                                            }
                                            // A state with a usable image skips the fallback
                                            // below.
                                            saveButtonImage = false;
                                        }
                                    }
                                    if (saveButtonImage)
                                    {
                                        // dirty hack for missing images from ELGATO plugins
                                        if (action.States.Count == 1)
                                        {
                                            // The fallback images are relative paths, resolved
                                            // against the process's current directory.
                                            string fromFile = "button.png";
                                            string hash = hashName + "0";
                                            string saveButton = Path.Combine(dirname, CreateMD5(hash) + ".png");
                                            File.Copy(fromFile, saveButton, true);
                                        }
                                        else
                                        {
                                            // With several states, state 1 gets the green image
                                            // and every other state gets the off image.
                                            string fromFile = "buttonOff.png";
                                            if (i == 1)
                                            {
                                                fromFile = "buttonOnGreen.png";
                                            }
                                            string hash = hashName + i.ToString();
                                            string saveButton = Path.Combine(dirname, CreateMD5(hash) + ".png");
                                            File.Copy(fromFile, saveButton, true);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Every other action gets a single image named from the key alone,
                                // drawn with its title.
                                string saveActionFileName = Path.Combine(dirname, CreateMD5(hashName) + ".png");
                                SaveImageForAction(action, prof.myPath.FullName, saveActionFileName);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scales the action's main image to 144 by 144, draws its title in white bold 12-point
        /// Arial centered at (72,72), and saves the result as PNG. An action without a main image,
        /// or any error while loading or drawing, writes nothing.
        /// </summary>
        private void SaveImageForAction(Models.Action act, string profPath, string newName)
        {
            try
            {
                string? oldName = act.GetMainImage();
                string? title = act.GetMainTitle();
                if (oldName != null && oldName != string.Empty)
                {
                    string fileName = Path.Combine(profPath, oldName.Replace("/", "\\"));
                    Bitmap? bitmap = null;
                    FileInfo fi = new FileInfo(fileName);
                    using (FileStream stream = fi.OpenRead())
                    {
                        bitmap = new Bitmap(stream);
                        Bitmap resized = new Bitmap(144, 144);
                        using (Graphics g = Graphics.FromImage(resized))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.DrawImage(bitmap, 0, 0, 144, 144);
                            System.Drawing.StringFormat drawFormat = new System.Drawing.StringFormat();
                            drawFormat.LineAlignment = System.Drawing.StringAlignment.Center;
                            drawFormat.Alignment = System.Drawing.StringAlignment.Center;
                            System.Drawing.Brush drawBrush = new SolidBrush(System.Drawing.Color.White);
                            System.Drawing.Font drawFont = new System.Drawing.Font("Arial", 12, System.Drawing.FontStyle.Bold);
                            g.DrawString(title, drawFont, drawBrush, 144 / 2, 144 / 2, drawFormat);
                            drawFont.Dispose();
                            drawBrush.Dispose();
                            drawFormat.Dispose();
                        }
                        resized.Save(newName, ImageFormat.Png);
                        resized.Dispose();
                        bitmap.Dispose();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the MD5 of the ASCII bytes of input as 32 lowercase hex digits without
        /// separators. Characters outside ASCII are encoded as '?' first, so strings that differ
        /// only in such characters get the same name.
        /// </summary>
        public static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                return BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLower();
            }
        }

        /// <summary>
        /// Writes all changes to disk and reports success. It refuses while the device software
        /// process is running. Otherwise it updates every changed page, calls Clean for each
        /// updated page, and then deletes the queued top-level profiles.
        /// </summary>
        private bool Save()
        {
            if (isProcessRunning("StreamDeck") && MessageBox.Show("StreamDeck software is running, saving is not possible", "Error", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                return false;
            }
            List<Profile> updated = new List<Profile>();
            try
            {
                tbSaving.Visibility = Visibility.Visible;
                DoEvents();
                // Changed pages at any depth are collected by SaveRecursively. Each has been
                // updated before any Clean or Delete runs.
                foreach (SDDevice dev in allDevices.Values)
                {
                    foreach (SdProfile sdProf in dev.profiles)
                    {
                        foreach (Profile prof in sdProf.profiles)
                        {
                            SaveRecursively(prof, updated);
                        }
                    }
                }
                foreach (Profile prof in updated)
                {
                    prof.Clean(defs.profilesDir);
                }
                // Queued profiles are deleted only after all updates; toDelete is emptied later by
                // the reload in GetProfiles.
                foreach (SdProfile prof in toDelete)
                {
                    prof.Delete(defs.profilesDir);
                }
                // The dirty flag is cleared only when the whole save finishes. An exception leaves
                // the flag set.
                somethingChanged.IsChecked = false;
                tbSaving.Visibility = Visibility.Hidden;
                DoEvents();
            }
            catch (Exception ex)
            {
                // The pages written in this run are marked changed again, so the next Save
                // writes them anew.
                foreach (Profile prof in updated)
                {
                    prof.hasChanged = true;
                }
                tbSaving.Visibility = Visibility.Hidden;
                MessageBox.Show("Saving failed: " + ex.Message, "Error", MessageBoxButton.OK);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Left-click saves only when something is dirty. After a successful save it reloads from
        /// disk, so the tree reflects the saved state.
        /// </summary>
        private void bSave_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (somethingChanged.IsChecked.Value)
            {
                if (Save())
                {
                    ReloadProfiles();
                }
            }
        }

        /// <summary>
        /// Right-click saves and then closes the window. When nothing is dirty it does nothing at
        /// all, the window included.
        /// </summary>
        private void bSave_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.tbSaving.Text = " SAVING PROFILES - SHUTTING DOWN ";
            if (somethingChanged.IsChecked.Value)
            {
                if (Save())
                {
                    // Save cleared the dirty flag, so MainWindow_Closing lets the window close
                    // without a prompt.
                    this.Close();
                }
            }
        }
    }
}
