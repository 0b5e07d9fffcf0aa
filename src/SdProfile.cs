/*
 * Represents one profile folder named by a Guid, with its manifest, folder path, change and new
 * flags, and a list of top-level Profile trees. Instances sort by manifest name, then by guid, and
 * are equal by guid alone. Delete removes the matching folder from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrideVex
{
    public class SdProfile : IComparable<SdProfile>, IEquatable<SdProfile>
    {
        public SdProfileManifest manifest;
        public Guid guid;
        public DirectoryInfo myPath;

        public bool hasChanged = false;
        public bool isNew = false;

        public List<Profile> profiles = new List<Profile>();

        public SdProfile(Guid guid, SdProfileManifest mani, DirectoryInfo path)
        {
            this.guid = guid;
            this.manifest = mani;
            this.myPath = path;
        }

        public int CompareTo(SdProfile other)
        {
            // A name tie falls back to the guid, so two profiles with the same name still get a
            // fixed order.
            int result = manifest.Name.CompareTo(other.manifest.Name);
            if (result == 0)
                result = guid.CompareTo(other.guid);
            return result;
        }

        public bool Equals(SdProfile other)
        {
            // Manifest, path and flags are ignored; the guid alone decides identity.
            return guid.Equals(other.guid);
        }

        public void Delete(string profilesPath)
        {
            // ToUpper applies to the whole combined path, not only the guid, so a base of
            // "/data/p" becomes "/DATA/P/" plus the upper-cased guid and ".sdProfile".
            string profilePath = Path.Combine(profilesPath, guid.ToString()).ToUpper() + ".sdProfile";
            // Deletes recursively, and a missing folder is skipped; a failure is thrown to the
            // caller.
            if (Directory.Exists(profilePath)) Directory.Delete(profilePath, true);
        }
    }

    public class SdProfileManifest
    {
        public Device Device;
        public string Name;
        public PagesObject Pages;
        public string Version;

        public SdProfileManifest()
        {

        }
    }
}
