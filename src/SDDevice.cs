/*
 * Represents one device, known by a UUID and a model string, and owns a list of SdProfile entries
 * that each hold trees of Profile objects. Equality and hashing both use a key that joins the two
 * strings, so instances with the same UUID and model count as one. Lookup, parent search and
 * removal walk each top-level profile of each SdProfile depth-first through subProfiles and stop
 * at the first match. The display name comes from the model string's suffix, followed by the index
 * when it is above zero.
 */
using System;
using System.Collections.Generic;

namespace BrideVex
{
    public class SDDevice
    {
        public string DeviceModel { get; set; }
        public string DeviceUUID { get; set; }

        /// <summary>
        /// Added to the display name when above zero, so index 2 gives a name ending in " 2"; zero
        /// leaves the name as it is.
        /// </summary>
        public int index = 0;

        public List<SdProfile> profiles = new List<SdProfile>();

        public SDDevice(string deviceUUID, string deviceModel)
        {
            DeviceModel = deviceModel;
            DeviceUUID = deviceUUID;
        }

        public string key
        {
            get
            {
                // Null parts become empty strings, so UUID "A" with a null model gives "A|".
                // GetKey builds the same text from raw values, so a key can be made without an
                // instance.
                return (DeviceUUID ?? "") + "|" + (DeviceModel ?? "");
            }
        }

        public static string GetKey(string deviceUUID, string deviceModel)
        {
            return (deviceUUID ?? "") + "|" + (deviceModel ?? "");
        }

        public string model
        {
            get
            {
                // Suffixes are checked in order and the first match wins; a model that matches
                // none keeps this default text.
                string model = "Unknown model";
                if (DeviceModel.EndsWith("GAI9901"))
                {
                    model = "Stream Deck Mini";
                }
                else if (DeviceModel.EndsWith("GAA9901") || DeviceModel.EndsWith("GAA9902"))
                {
                    model = "Stream Deck";
                }
                else if (DeviceModel.EndsWith("GBA9901"))
                {
                    model = "Stream Deck MK.2 BL";
                }
                else if (DeviceModel.EndsWith("GBA9911"))
                {
                    model = "Stream Deck MK.2 WH";
                }
                else if (DeviceModel.EndsWith("GAT9901"))
                {
                    model = "Stream Deck XL";
                }
                else if (DeviceModel.EndsWith("GBD9901"))
                {
                    model = "Stream Deck Plus";
                }

                // With index 1 and a matching suffix, the result is the base name followed by "
                // 1".
                if (index > 0)
                {
                    model += " " + index;
                }

                return model;
            }
        }

        public override bool Equals(object other)
        {
            // A null or non-SDDevice argument fails the type test and gives false; otherwise only
            // the keys are compared.
            return other is SDDevice && key.Equals(((SDDevice)other).key);
        }

        public override int GetHashCode()
        {
            return key.GetHashCode();
        }

        public override string ToString()
        {
            return model;
        }

        /// <summary>
        /// Returns the profile whose subProfiles directly holds child, searching each tree
        /// depth-first. A child found only at the top level, or nowhere, gives null.
        /// </summary>
        public Profile GetParentProfile(Profile child)
        {
            Profile result = null;

            foreach (SdProfile sdProfile in profiles)
            {
                foreach (Profile profile in sdProfile.profiles)
                {
                    result = GetParentProfileRecursive(profile, child);
                    if (result != null)
                        return result;
                }
            }

            return result;
        }

        private Profile GetParentProfileRecursive(Profile master, Profile child)
        {
            // Direct children are checked before descending, so the nearest holder in this branch
            // is returned.
            if (master.subProfiles.Contains(child))
                return master;

            foreach (Profile profile in master.subProfiles)
            {
                Profile result = GetParentProfileRecursive(profile, child);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Returns the first profile whose uuid matches, in pre-order: each node is tested before
        /// its subProfiles. Gives null when no tree holds the uuid.
        /// </summary>
        public Profile GetProfile(string uuid)
        {
            Profile result = null;

            foreach (SdProfile sdProfile in profiles)
            {
                foreach (Profile profile in sdProfile.profiles)
                {
                    result = GetProfileRecursive(profile, uuid);
                    if (result != null)
                        return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the same search as GetProfile but reports only whether a match exists.
        /// </summary>
        public bool CheckForProfile(string uuid)
        {
            foreach (SdProfile sdProfile in profiles)
            {
                foreach (Profile profile in sdProfile.profiles)
                {
                    if (GetProfileRecursive(profile, uuid) != null)
                        return true;
                }
            }
            return false;
        }

        private Profile GetProfileRecursive(Profile master, string uuid)
        {
            // string.Equals compares ordinally and is case-sensitive, so uuids must match exactly.
            if (master.uuid.Equals(uuid))
                return master;

            foreach (Profile profile in master.subProfiles)
            {
                Profile result = GetProfileRecursive(profile, uuid);
                if (result != null)
                    return result;
            }
            return null;
        }

        public bool RemoveSdProfile(Guid guid)
        {
            foreach (SdProfile profile in profiles)
            {
                if (profile.guid.Equals(guid))
                {
                    // Returning right after Remove keeps the foreach from advancing over a changed
                    // list, which would throw InvalidOperationException.
                    profiles.Remove(profile);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the first profile with the uuid, at any depth, from the list that holds it and
        /// returns true; false when it appears nowhere.
        /// </summary>
        public bool RemoveProfile(string uuid)
        {
            foreach (SdProfile sdProfile in profiles)
            {
                foreach (Profile profile in sdProfile.profiles)
                {
                    if (profile.uuid.Equals(uuid))
                    {
                        // A top-level match is removed from its SdProfile's list; the immediate
                        // return avoids enumerating the changed list.
                        sdProfile.profiles.Remove(profile);
                        return true;
                    }
                    else
                    {
                        if (RemoveProfileRecursive(profile, uuid))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the first matching profile from the subProfiles of its direct parent, at any
        /// depth below master. The recursion returns true up the whole call chain as soon as a
        /// removal happens, so no loop continues over a modified list.
        /// </summary>
        private bool RemoveProfileRecursive(Profile master, string uuid)
        {
            foreach (Profile profile in master.subProfiles)
            {
                if (profile.uuid.Equals(uuid))
                {
                    master.subProfiles.Remove(profile);
                    return true;
                }
                else
                {
                    if (RemoveProfileRecursive(profile, uuid))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
