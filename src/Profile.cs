/*
 * Represents one saved profile folder and its tree of sub-profiles, and turns its manifest into
 * WPF tile grids. GetPanel and GetMiniPanel build a TilePanel with one ActionTile per grid cell
 * and attach the action found under the "column,row" key. Saving comes in two forms: SaveNew
 * writes a profile and its sub-profiles to their own folders, while Update writes the whole tree
 * into a ".fake" sibling that Clean then swaps in. Every save path first drops null action entries
 * and then calls SaveNewProfile, and sub-profiles are stored under a "Profiles" folder inside
 * their parent.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BrideVex
{
    using BrideVex.Models;
    public class Profile : IComparable<Profile>, IEquatable<Profile>
    {
        public ProfileManifest manifest;
        public string uuid;
        /// <summary>
        /// Device tile count: 6 and 15 select 3x2 and 5x3 grids in GetPanel, anything else 8x4;
        /// GetMiniPanel may rewrite it.
        /// </summary>
        public int numTiles;
        /// <summary>
        /// Compared as zero-based indices in GetMiniPanel, so maxX below 3 fits columns 0 to 2.
        /// </summary>
        public int maxX;
        public int maxY;
        public SdProfile topProfile;
        /// <summary>
        /// When set, SaveNew places this profile in the Profiles folder under the parent's myPath
        /// instead of the given root.
        /// </summary>
        public Profile parent;
        public List<Profile> subProfiles = new List<Profile>();
        public DirectoryInfo myPath;
        /// <summary>
        /// Cleared by Update and SaveSubProfile once the profile has been written.
        /// </summary>
        public bool hasChanged = false;
        /// <summary>
        /// Set by Clone and cleared by SaveNew only after the whole subtree is saved.
        /// </summary>
        public bool isNew = false;

        public Profile(string uuid, ProfileManifest mani, DirectoryInfo path)
        {
            this.uuid = uuid;
            this.manifest = mani;
            this.myPath = path;
        }

        /// <summary>
        /// Ordering and equality go by uuid alone; a null other throws NullReferenceException.
        /// </summary>
        public int CompareTo(Profile other)
        {
            return this.uuid.CompareTo(other.uuid);
        }

        public ProfilePanel GetPanel(int tileSize)
        {
            int tilesX = 0;
            int tilesY = 0;
            if (this.numTiles == 6)
            {
                tilesX = 3;
                tilesY = 2;
            }
            else if (this.numTiles == 15)
            {
                tilesX = 5;
                tilesY = 3;
            }
            else
            {
                tilesX = 8;
                tilesY = 4;
            }
            //boundary
            ProfilePanel panel = new ProfilePanel(this);
            panel.MinWidth = 0;
            panel.MinHeight = 30;
            panel.tbTitle.Text = this.uuid;
            panel.tbTitle.ToolTip = this.uuid;
            //actual tiles
            TilePanel tPanel = new TilePanel();
            tPanel.MinWidth = 0;
            tPanel.MinHeight = 0;
            int rowOffset = 0;
            foreach (Controller c in this.manifest.Controllers)
            {
                // The full 8x4 grid is always built and cells outside the tilesX by tilesY area
                // are dimmed, so the device's usable region stands out.
                for (int col = 0; col < 8; col++)
                {
                    ColumnDefinition cd = new ColumnDefinition();
                    cd.Width = new GridLength(tileSize, GridUnitType.Star);
                    tPanel.MinWidth += tileSize;
                    tPanel.actionPanel.ColumnDefinitions.Add(cd);
                    for (int row = 0; row < 4; row++)
                    {
                        // Rows are shared by all controllers and capped at four, while columns are
                        // added for each controller.
                        if (tPanel.actionPanel.RowDefinitions.Count < 4)
                        {
                            RowDefinition rd = new RowDefinition();
                            rd.Height = new GridLength(tileSize, GridUnitType.Star);
                            tPanel.MinHeight += tileSize;
                            tPanel.actionPanel.RowDefinitions.Add(rd);
                        }
                        ActionTile tile = new ActionTile(c, col, row);
                        tile.SetValue(Grid.ColumnProperty, col);
                        tile.SetValue(Grid.RowProperty, row);
                        tile.Padding = new Thickness(0, 0, 4, 4);
                        tile.Width = tileSize;
                        tile.Height = tileSize;
                        // Integer division sizes margins, borders and fonts from tileSize.
                        // Example: tileSize 60 gives a margin of 6 on each side, a border of 2
                        // and, below, a label font of 10.
                        tile.Margin = new Thickness(tileSize / 10, tileSize / 10, tileSize / 10, tileSize / 10);
                        tile.mainBorder.BorderThickness = new Thickness(tileSize / 25);
                        // With numTiles 6 (a 3x2 grid), columns 3 to 7 and rows 2 and 3 are dimmed
                        // to 0.25 opacity.
                        if (col >= tilesX || row >= tilesY)
                        {
                            tile.Opacity = 0.25;
                        }
                        if (c.Actions != null )
                        {
                            // With one controller rowOffset is 0, so the cell at column 2, row 1
                            // looks up the key "2,1".
                            string tileAct = col.ToString() + "," + (row - rowOffset);

                            if (c.Actions.TryGetValue(tileAct, out Action val))
                            {
                                tile.SetAction(val);
                                if (tile.lbl != null && tile.lbl.Content != null)
                                {
                                    tile.lbl.FontSize = tileSize / 6;
                                }
                            }
                        }
                        tPanel.actionPanel.Children.Add(tile);
                    }
                }
                rowOffset += tilesY;
                tilesY = rowOffset + 1;
            }
            panel.panelBorder.Child = tPanel;
            // Example: tileSize 60 with one controller gives a minimum of 480 wide and 30 + 240 =
            // 270 high, the 30 coming from the title row.
            panel.MinWidth = tPanel.MinWidth;
            panel.MinHeight += tPanel.MinHeight;
            return panel;
        }

        public TilePanel GetMiniPanel(int tileSize)
        {
            int tilesX = 0;
            int tilesY = 0;
            // Picks the smallest grid that fits both the tile count and the used coordinates, and
            // writes the matching count back into numTiles. Example: numTiles 5 with maxX 4 and
            // maxY 1 fails the first test because 4 is not below 3. It passes the second and
            // yields a 5x3 grid with numTiles 15.
            if ( this.numTiles <= 6 && this.maxY < 2 && this.maxX < 3)
            {
                tilesX = 3;
                tilesY = 2;
                numTiles = 6;
            }
            else if (this.numTiles <= 15 && this.maxY < 3 && this.maxX < 5)
            {
                tilesX = 5;
                tilesY = 3;
                numTiles = 15;
            }
            else
            {
                tilesX = 8;
                tilesY = 4;
                numTiles = 32;
            }
            // Unlike GetPanel, only the tilesX by tilesY cells are built, and Width and Height are
            // exact sums of tileSize rather than minimums.
            TilePanel tPanel = new TilePanel();
            tPanel.Width = 0;
            tPanel.Height = 0;
            int rowOffset = 0;
            foreach (Controller c in this.manifest.Controllers)
            {
                for (int col = 0; col < tilesX; col++)
                {
                    ColumnDefinition cd = new ColumnDefinition();
                    cd.Width = new GridLength(tileSize, GridUnitType.Star);
                    tPanel.Width += tileSize;
                    tPanel.actionPanel.ColumnDefinitions.Add(cd);
                    // Rows start at rowOffset, which is 0 for the first controller.
                    for (int row = rowOffset; row < tilesY; row++)
                    {
                        if (tPanel.actionPanel.RowDefinitions.Count < tilesY)
                        {
                            RowDefinition rd = new RowDefinition();
                            rd.Height = new GridLength(tileSize, GridUnitType.Star);
                            tPanel.Height += tileSize;
                            tPanel.actionPanel.RowDefinitions.Add(rd);
                        }
                        ActionTile tile = new ActionTile(c, col, row);
                        tile.SetValue(Grid.ColumnProperty, col);
                        tile.SetValue(Grid.RowProperty, row);
                        tile.Width = tileSize;
                        tile.Height = tileSize;
                        tile.Margin = new Thickness(tileSize / 10, tileSize / 10, tileSize / 10, tileSize / 10);
                        tile.mainBorder.BorderThickness = new Thickness(tileSize / 25);
                        if (c.Actions != null)
                        {
                            string tileAct = col.ToString() + "," + (row - rowOffset);

                            if (c.Actions.TryGetValue(tileAct, out Action val))
                            {
                                tile.SetAction(val);
                                if (tile.lbl != null && tile.lbl.Content != null)
                                {
                                    tile.lbl.FontSize = tileSize / 6;
                                }
                            }
                        }
                        tPanel.actionPanel.Children.Add(tile);
                    }
                }
                rowOffset += tilesY;
                tilesY = rowOffset + 1;
            }
            tPanel.HorizontalAlignment = HorizontalAlignment.Left;
            return tPanel;
        }

        public bool Equals(Profile other)
        {
            return this.uuid.Equals(other.uuid);
        }

        public override string ToString()
        {
            return " tbd ";
        }

        public void Delete( string profilesPath )
        {
            // Any exception is swallowed, so a folder that is missing or cannot be deleted is left
            // as it is without notice.
            try
            {
                string dirPath = Path.Combine(profilesPath, this.uuid).ToUpper();
                if (Directory.Exists(dirPath))
                {
                    Directory.Delete(dirPath, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the profile folder and promotes a leftover ".fake" folder in its place; a
        /// failure is thrown to the caller.
        /// </summary>
        public void Clean(string profilesPath)
        {
            string dirPath = this.myPath.FullName;
            string dirPathFake = this.myPath.FullName + ".fake";
            // Deleting first is required because Directory.Move fails when the destination exists,
            // so the fake folder can only take the real name once it is gone.
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, true);
            }
            if (Directory.Exists(dirPathFake))
            {
                Directory.Move(dirPathFake, dirPath);
            }
        }

        /// <summary>
        /// Writes everything to a ".fake" sibling; Clean later replaces the real folder with it, so
        /// the saved tree fully replaces the old one.
        /// </summary>
        public void Update()
        {
            // Null entries are gathered first and removed in a second loop because removing keys
            // while enumerating the dictionary's Keys throws InvalidOperationException.
            foreach (Controller c in this.manifest.Controllers) //for now there should only be 1
            {
                if (c.Actions == null)
                    continue;
                List<string> noAction = new List<string>();
                //clean up obsolete actions
                foreach (string key in c.Actions.Keys )
                {
                    if (c.Actions[key] == null)
                        noAction.Add(key);
                }
                foreach (string key in noAction)
                {
                    c.Actions.Remove(key);
                }
            }

            // Neither myPath nor the real folder changes here.
            string fakePath = this.myPath.FullName + ".fake";
            this.SaveNewProfile(fakePath);
            //save subprofiles
            if ( this.subProfiles != null && this.subProfiles.Count > 0 )
            {
                // Sub-profiles go into the fake folder's Profiles subfolder, named by uuid,
                // whatever their own myPath says.
                string subProfilesPath = Path.Combine(fakePath, "Profiles");
                foreach( Profile prof in this.subProfiles )
                {
                    this.SaveSubProfile(prof, subProfilesPath);
                }
            }
            this.hasChanged = false;
        }

        /// <summary>
        /// Cleans the subprofile's controllers, then saves the subprofile and recurses under
        /// "Profiles".
        /// </summary>
        private void SaveSubProfile( Profile subProf, string newBasePath )
        {
            foreach (Controller c in subProf.manifest.Controllers) //for now there should only be 1
            {
                if (c.Actions == null)
                    continue;
                List<string> noAction = new List<string>();
                //clean up obsolete actions
                foreach (string key in c.Actions.Keys)
                {
                    if (c.Actions[key] == null)
                        noAction.Add(key);
                }
                foreach (string key in noAction)
                {
                    c.Actions.Remove(key);
                }
            }

            // The sub-profile's myPath and isNew are left as they were; only hasChanged is
            // cleared.
            string newPath = Path.Combine(newBasePath, subProf.uuid);
            subProf.SaveNewProfile(newPath);
            subProf.hasChanged = false;
            if (subProf.subProfiles != null && subProf.subProfiles.Count > 0)
            {
                string subProfilesPath = Path.Combine(newPath, "Profiles");
                foreach (Profile prof in subProf.subProfiles)
                {
                    // Recursion walks the sub-profile tree depth-first, each level one Profiles
                    // folder deeper.
                    this.SaveSubProfile(prof, subProfilesPath);
                }
            }
        }


        public void SaveNew( string profilesPath)
        {
            //cleanup controller
            foreach (Controller c in this.manifest.Controllers) //for now there should only be 1
            {
                if (c.Actions == null)
                    continue;
                List<string> noAction = new List<string>();
                //clean up obsolete actions
                foreach (string key in c.Actions.Keys)
                {
                    if (c.Actions[key] == null)
                        noAction.Add(key);
                }
                foreach (string key in noAction)
                {
                    c.Actions.Remove(key);
                }
            }
            //dedice subpath
            string basePath = profilesPath;
            // myPath is set before the sub-profiles are saved, so a child whose parent is this
            // profile resolves its folder under the new location.
            if (this.parent != null)
            {
                basePath = Path.Combine(this.parent.myPath.FullName, "Profiles");
            }
            this.myPath = new DirectoryInfo(Path.Combine(basePath, this.uuid));
            this.SaveNewProfile(this.myPath.FullName);
            //save subprofiles
            if (this.subProfiles != null)
            {
                string subProfilesPath = Path.Combine(this.myPath.FullName, "Profiles");
                foreach (Profile pr in this.subProfiles)
                {
                    pr.SaveNew(subProfilesPath);
                }
            }
            // An exception anywhere in the subtree leaves isNew true.
            this.isNew = false;
        }

        /// <summary>
        /// Replaces any existing folder, writes manifest.json with "\n" line endings and no nulls,
        /// then copies images from each action's assetFolder; a failure is thrown to the caller,
        /// leaving a partial folder.
        /// </summary>
        private void SaveNewProfile( string profileDir)
        {
            // Everything already in the folder is removed first, including images of actions that
            // no longer exist.
            DirectoryInfo di = new DirectoryInfo(profileDir);
            if (di.Exists)
            {
                di.Delete(true);
            }
            di.Create();
            //save the manifest
            using (StreamWriter sw = File.CreateText( Path.Combine(profileDir, "manifest.json")))
            {
                sw.NewLine = "\n";
                // Compact output with null properties omitted, so a null Encoder or Actions is
                // left out of the file, as are the JsonIgnore fields of Action.
                JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    NullValueHandling = NullValueHandling.Ignore
                });
                serializer.Serialize(sw, this.manifest);
            }
            //copy avaialble images
            if (this.manifest.Controllers != null)
            {
                // Created lazily when the first image is found, so a profile without images gets
                // no Images folder.
                DirectoryInfo imgDir = new DirectoryInfo(Path.Combine(profileDir, "Images"));
                foreach (Controller c in this.manifest.Controllers)
                {
                    if (c.Actions != null)
                    {
                        // Images come from every state of every action, through
                        // Action.GetAllImages.
                        foreach (Action a in c.Actions.Values)
                        {
                            foreach (string img in a.GetAllImages())
                            {
                                if (!imgDir.Exists)
                                {
                                    imgDir.Create();
                                }
                                // The image string is joined to the action's assetFolder for the
                                // source and to profileDir for the target, so any subfolder in it
                                // is kept. An empty assetFolder, which Clone leaves for a null
                                // one, resolves against the current directory.
                                FileInfo fi = new FileInfo(Path.Combine(a.assetFolder, img));
                                string newPath = Path.Combine( profileDir, img );
                                // Existing files are overwritten; a missing source throws
                                // FileNotFoundException, which ends the save.
                                fi.CopyTo(newPath, true);
                            }
                        }
                    }
                }
            }
        }

        private void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            if (! source.Exists )
                return;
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
                File.Copy( file.FullName, Path.Combine(target.FullName, file.Name), true);
            }
        }

        /// <summary>
        /// The manifest is copied through ProfileManifest.Clone; the new profile keeps myPath and
        /// the tile counts but has no parent or sub-profiles.
        /// </summary>
        public Profile Clone()
        {
            ProfileManifest mani = this.manifest.Clone();
            return new Profile("tbd", mani, this.myPath ) { isNew = true, numTiles = this.numTiles, maxX = this.maxX, maxY = this.maxY };
        }
    }
}
