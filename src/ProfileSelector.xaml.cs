/*
 * Shows a window listing each device from MainWindow.allDevices, ordered by its key, as a tree
 * node. Each device's profiles, and their sub-profiles recursively, become child nodes. Each
 * profile node stores its Profile in Tag. Double-clicking a selected profile node raises
 * OnItemSelected with that profile and then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace BrideVex
{
    /// <summary>
    /// Interaction logic for ProfileSelector.xaml
    /// </summary>
    public partial class ProfileSelector : Window
    {
        public delegate void ItemSelected(Profile _args);

        public event ItemSelected OnItemSelected;
        public ProfileSelector()
        {
            InitializeComponent();
            // The tree is built once the window has loaded, not in the constructor.
            Loaded += ProfileSelector_Loaded;
        }

        private void ProfileSelector_Loaded(object sender, RoutedEventArgs e)
        {
            PopulateTreeView();
        }

        void PopulateTreeView ()
        {
            // Clearing first means calling this again rebuilds the tree rather than adding
            // duplicate nodes.
            tvProfiles.Items.Clear();
            List<string> allDeviceUuidsSorted = new List<string>();
            allDeviceUuidsSorted.AddRange(MainWindow.allDevices.Keys);
            allDeviceUuidsSorted.Sort();
            foreach (string devUuid in allDeviceUuidsSorted)
            {
                // Add Device Node
                SDDevice dev = MainWindow.allDevices[devUuid];
                TreeViewItem groupItem = new TreeViewItem();
                groupItem.Header = dev;
                foreach (SdProfile sdProf in dev.profiles)
                {
                    AddProfileToNode(groupItem, sdProf.profiles);
                }

                tvProfiles.Items.Add(groupItem);
            }
        }

        void AddProfileToNode(TreeViewItem groupItem, List<Profile> profs)
        {
            // Sorts the caller's list in place, so the profile order stays changed after the
            // window closes.
            profs.Sort();
            foreach (Profile prof in profs)
            {
                TreeViewItem ite = new TreeViewItem();
                SetTreeViewItemHeader(ite, prof);
                // The double-click handler reads the profile back from Tag.
                ite.Tag = prof;
                if (prof.subProfiles.Count > 0)
                {
                    // Recursion nests sub-profiles to any depth, stopping at profiles with an
                    // empty subProfiles list.
                    AddProfileToNode(ite, prof.subProfiles);
                }
                groupItem.Items.Add(ite);
            }
        }

        void SetTreeViewItemHeader(TreeViewItem ite, Profile prof)
        {
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;

            // Uuid
            TextBlock tbUuid = new TextBlock();
            tbUuid.Inlines.Add(prof.uuid);
            sp.Children.Add(tbUuid);

            // Preview
            sp.Children.Add(prof.GetMiniPanel(16));

            // Carriage Return
            TextBlock tbCR = new TextBlock();
            tbCR.FontSize = 5;
            // The empty, 5-point text block only adds a small gap below each profile's preview.
            tbCR.Inlines.Add("");
            sp.Children.Add(tbCR);

            ite.MouseDoubleClick += Ite_MouseDoubleClick;
            ite.Header = sp;
        }

        private void Ite_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TreeViewItem ite = sender as TreeViewItem;
            // Ancestor profile nodes also receive the double-click, so this check lets only the
            // selected node act on it.
            if (!ite.IsSelected)
                return;

            Profile profSelected = (Profile)ite.Tag;
            if (OnItemSelected != null)
                OnItemSelected(profSelected);

            Close();
        }
    }
}
