/*
 * Indexes a plugin's manifest so images can be looked up by action UUID. Initialize must run once,
 * after path and manifest are set. It walks the manifest's Actions array, resolves each image path
 * against the plugin folder, and fills two maps: one from UUID to the action's main image and one
 * from "UUID_index" to each state's image. GetIconForAction and GetStateImageForAction only read
 * those maps and return null on a miss.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;

namespace BrideVex
{
    public class Plugin
    {
        public string path;
        public JObject manifest;
        /// <summary>
        /// UUID to the resolved path of the action's main image; Add throws on a repeated UUID,
        /// including when Initialize runs a second time.
        /// </summary>
        Dictionary<string, string> icons = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by UUID, an underscore and the state's position in States, e.g. "abc_1" for the
        /// second state of action abc.
        /// </summary>
        Dictionary<string, string> stateicons = new Dictionary<string, string>();

        public void Initialize()
        {
            //build lists of actions and icons
            foreach (JProperty p in manifest.Properties())
            {
                if (p.Name.Equals("Actions"))
                {
                    // Each element must be a JSON object, or the cast throws.
                    foreach (JObject jo in p.Value)
                    {
                        string uuid = null;
                        string actionImage = null;
                        string stateImage = null;
                        foreach (JProperty p2 in jo.Properties())
                        {
                            if (p2.Name.Equals("UUID"))
                                uuid = p2.Value.ToString();
                            // The first state carrying an Image wins and overwrites any Icon seen
                            // earlier, while Icon below is taken only if no image is set yet, so a
                            // state image beats Icon in either property order.
                            if (p2.Name.Equals("States"))
                            {
                                bool found = false;
                                foreach (JObject jo2 in p2.Value)
                                {
                                    foreach (JProperty p3 in jo2.Properties())
                                    {
                                        if (p3.Name.Equals("Image"))
                                        {
                                            // Manifest paths use forward slashes, converted here
                                            // to the platform separator before joining to the
                                            // plugin folder.
                                            actionImage = Path.Combine(this.path, p3.Value.ToString().Replace("/", Path.DirectorySeparatorChar.ToString()));
                                            //check for extension
                                            DirectoryInfo di = new DirectoryInfo(actionImage.Substring(0, actionImage.LastIndexOf(Path.DirectorySeparatorChar)));
                                            // The file name is searched for as name.* and the
                                            // first match replaces the path; with no match the
                                            // extension-less path stays. Example: Images/play
                                            // under C:\p searches C:\p\Images for play.* and may
                                            // pick play.png. GetFiles throws if the folder is
                                            // missing.
                                            string name = actionImage.Substring(actionImage.LastIndexOf(Path.DirectorySeparatorChar) + 1) + ".*";
                                            FileInfo[] files = di.GetFiles(name);
                                            foreach (FileInfo fi in files)
                                            {
                                                actionImage = fi.FullName;
                                                break;
                                            }
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (found)
                                        break;
                                }
                            }
                            if (p2.Name.Equals("Icon") && actionImage == null )
                            {
                                actionImage = Path.Combine(this.path, p2.Value.ToString().Replace("/", Path.DirectorySeparatorChar.ToString()));
                                //check for extension
                                DirectoryInfo di = new DirectoryInfo(actionImage.Substring(0, actionImage.LastIndexOf(Path.DirectorySeparatorChar)));
                                string name = actionImage.Substring(actionImage.LastIndexOf(Path.DirectorySeparatorChar) + 1) + ".*";
                                FileInfo[] files = di.GetFiles(name);
                                foreach (FileInfo fi in files)
                                {
                                    actionImage = fi.FullName;
                                    break;
                                }
                            }
                        }
                        // An action without a UUID gets neither entry, since both maps are keyed
                        // by it.
                        if (uuid != null)
                        {                            
                            // Actions with neither a state image nor an Icon get no icon entry.
                            if (actionImage != null)
                                this.icons.Add(uuid, actionImage);
                            //get images for each state
                            foreach (JProperty p2 in jo.Properties())
                            {
                                if (p2.Name.Equals("States"))
                                {
                                    int i = 0;
                                    // The index i counts every state, so a state without an Image
                                    // leaves its index free.
                                    foreach (JObject jo2 in p2.Value)
                                    {
                                        foreach (JProperty p3 in jo2.Properties())
                                        {
                                            if (p3.Name.Equals("Image"))
                                            {
                                                stateImage = Path.Combine(this.path, p3.Value.ToString().Replace("/", Path.DirectorySeparatorChar.ToString()));
                                                // Same extension lookup as above, applied to every
                                                // state rather than just the first.
                                                DirectoryInfo di = new DirectoryInfo(stateImage.Substring(0, stateImage.LastIndexOf(Path.DirectorySeparatorChar)));
                                                string name = stateImage.Substring(stateImage.LastIndexOf(Path.DirectorySeparatorChar) + 1) + ".*";
                                                FileInfo[] files = di.GetFiles(name);
                                                foreach (FileInfo fi in files)
                                                {
                                                    stateImage = fi.FullName;
                                                    break;
                                                }
                                                // Only the first Image property of a state is used;
                                                // the break leaves the property loop.
                                                this.stateicons.Add(uuid + "_" + i, stateImage);
                                                break;
                                            }
                                        }
                                        i++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null uuid throws ArgumentNullException, as Dictionary lookups do; unknown UUIDs give
        /// null.
        /// </summary>
        public string GetIconForAction(string uuid)
        {
            if (this.icons.TryGetValue(uuid, out string value))
            {
                return value;
            }
            return null;
        }
        /// <summary>
        /// state is the zero-based position in the manifest's States array, the same index counted
        /// during Initialize.
        /// </summary>
        public string GetStateImageForAction(string uuid, int state)
        {
            if (this.stateicons.TryGetValue(uuid + "_" + state, out string value))
            {
                return value;
            }
            return null;
        }
    }
}
