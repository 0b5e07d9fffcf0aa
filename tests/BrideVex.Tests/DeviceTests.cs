/*
 * Checks SDDevice model naming and equality, and profile lookups and removals across a tree of
 * profiles, then SdProfile ordering and folder deletion. xUnit makes a new SDDeviceTests instance
 * for every test, so each one gets its own tree: device, one SdProfile, page, nested, deepest.
 * Removals in one test therefore never reach another. The Delete test works on real folders under
 * the working directory and always removes them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BrideVex.Tests
{
    public class SDDeviceTests
    {
        private readonly SDDevice device = new SDDevice("dev", "20GAT9901");
        private readonly SdProfile sdProfile = new SdProfile(Guid.NewGuid(), new SdProfileManifest { Name = "A" }, null);
        private readonly Profile page = new Profile("PAGE", new ProfileManifest(), null);
        private readonly Profile nested = new Profile("NESTED.sdProfile", new ProfileManifest(), null);
        private readonly Profile deepest = new Profile("DEEPEST.sdProfile", new ProfileManifest(), null);

        /// <summary>
        /// The tree is linked from the bottom up. Every Profile gets a null directory, so nothing
        /// in these tests reads or writes disk.
        /// </summary>
        public SDDeviceTests()
        {
            nested.subProfiles.Add(deepest);
            page.subProfiles.Add(nested);
            sdProfile.profiles.Add(page);
            device.profiles.Add(sdProfile);
        }

        [Fact]
        public void Model_NamesDeviceCodesWithTheIndexSuffix_AndEqualityUsesTheKey()
        {
            // The second case expects the index value appended to the model name. A code the model
            // table does not know gives "Unknown model" rather than null.
            Assert.Equal("Stream Deck Mini", new SDDevice("u", "20GAI9901").model);
            Assert.Equal("Stream Deck 2", new SDDevice("u", "20GAA9902") { index = 2 }.model);
            Assert.Equal("Unknown model", new SDDevice("u", "20ZZZ0000").model);
            // Equality ignores index and the model code and compares only the first constructor
            // argument: a different index is still equal, but a different first argument is not.
            Assert.Equal(new SDDevice("u", "m") { index = 3 }, new SDDevice("u", "m"));
            Assert.NotEqual(new SDDevice("u", "m"), new SDDevice("v", "m"));
        }

        [Fact]
        public void Lookups_FindProfilesThroughNestedSubProfiles()
        {
            // GetProfile searches nested subProfiles and returns the same instance, even two
            // levels below the page.
            Assert.Same(page, device.GetProfile("PAGE"));
            Assert.Same(deepest, device.GetProfile("DEEPEST.sdProfile"));
            Assert.Null(device.GetProfile("MISSING"));
            Assert.True(device.CheckForProfile("NESTED.sdProfile"));
            Assert.False(device.CheckForProfile("MISSING"));
            Assert.Same(nested, device.GetParentProfile(deepest));
            // A top-level page has no Profile parent, because it sits directly under the
            // SdProfile, so the result is null.
            Assert.Null(device.GetParentProfile(page));
        }

        [Fact]
        public void RemoveProfile_TakesOutAPageOrANestedProfile_AndRefusesAnUnknownUuid()
        {
            // An unknown UUID gives false and changes nothing. Removing the deepest profile leaves
            // its parent in place, and removing the page empties the SdProfile's list.
            Assert.False(device.RemoveProfile("MISSING"));
            Assert.True(device.RemoveProfile("DEEPEST.sdProfile"));
            Assert.Null(device.GetProfile("DEEPEST.sdProfile"));
            Assert.Same(nested, device.GetProfile("NESTED.sdProfile"));
            Assert.True(device.RemoveProfile("PAGE"));
            Assert.Null(device.GetProfile("PAGE"));
            Assert.Empty(sdProfile.profiles);
        }

        [Fact]
        public void RemoveSdProfile_TakesOutOnlyAKnownGuid()
        {
            // A Guid that is not in the list gives false and leaves the single entry in place.
            Assert.False(device.RemoveSdProfile(Guid.NewGuid()));
            Assert.Single(device.profiles);
            Assert.True(device.RemoveSdProfile(sdProfile.guid));
            Assert.Empty(device.profiles);
        }
    }

    public class SdProfileTests
    {
        [Fact]
        public void Sort_OrdersByNameThenGuid()
        {
            // Names are compared first, so both "A" profiles come before b even though b has the
            // lowest Guid. Equal names then order by ascending Guid, so a2 comes before a3.
            SdProfile b = new SdProfile(Guid.Parse("00000000-0000-0000-0000-000000000001"), new SdProfileManifest { Name = "B" }, null);
            SdProfile a2 = new SdProfile(Guid.Parse("00000000-0000-0000-0000-000000000002"), new SdProfileManifest { Name = "A" }, null);
            SdProfile a3 = new SdProfile(Guid.Parse("00000000-0000-0000-0000-000000000003"), new SdProfileManifest { Name = "A" }, null);
            List<SdProfile> list = new List<SdProfile> { b, a3, a2 };

            list.Sort();

            Assert.Equal(new[] { a2, a3, b }, list);
        }

        [Fact]
        public void Delete_RemovesTheGuidsSdProfileFolder()
        {
            // Delete upper-cases the whole path, so the base folder is relative and upper-case.
            string baseDir = "SDPROFILETEST" + Guid.NewGuid().ToString("N").ToUpper();
            Guid guid = Guid.NewGuid();
            string profileDir = Path.Combine(baseDir, guid.ToString().ToUpper() + ".sdProfile");
            string otherDir = Path.Combine(baseDir, Guid.NewGuid().ToString().ToUpper() + ".sdProfile");
            // The Profiles subfolder makes the target non-empty, so Delete must remove it
            // recursively. The sibling folder must survive, showing that only the folder for the
            // given guid is removed.
            Directory.CreateDirectory(Path.Combine(profileDir, "Profiles"));
            Directory.CreateDirectory(otherDir);
            try
            {
                new SdProfile(guid, new SdProfileManifest(), null).Delete(baseDir);

                Assert.False(Directory.Exists(profileDir));
                Assert.True(Directory.Exists(otherDir));
            }
            finally
            {
                // Cleanup must be recursive because the sibling folder is still there, and it runs
                // even when an assert fails.
                Directory.Delete(baseDir, true);
            }
        }
    }
}
