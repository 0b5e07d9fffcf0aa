/*
 * Exercises Profile saving on real folders: Update writes manifest.json, copies the images the
 * actions use and writes sub-profiles, then Clean runs over the root. Each test instance gets a
 * unique temp root, created in the constructor and deleted recursively in Dispose. Every test
 * calls Update before Clean, and the asserts expect no folder with a ".fake" suffix to remain
 * afterwards.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BrideVex.Tests
{
    using BrideVex.Models;

    public class ProfileTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "BrideVexTests_" + Guid.NewGuid().ToString("N"));

        public ProfileTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Builds a single Keypad controller holding one key. Callers add further keys or
        /// controllers to the result themselves.
        /// </summary>
        private static ProfileManifest ManifestWith(string key, Action action)
        {
            Controller c = new Controller { Type = "Keypad", Actions = new Dictionary<string, Action> { { key, action } } };
            return new ProfileManifest { Controllers = new List<Controller> { c } };
        }

        [Fact]
        public void Update_WritesKeysImagesAndSubProfiles_AndReplacesTheOldFolder()
        {
            string pageDir = Path.Combine(root, "PAGE");
            Directory.CreateDirectory(Path.Combine(pageDir, "Images"));
            File.WriteAllText(Path.Combine(pageDir, "Images", "key.png"), "png");
            File.WriteAllText(Path.Combine(pageDir, "stray.txt"), "old");
            // assetFolder is the page's own folder, so the copied image must keep its "png"
            // content even though that folder is rewritten.
            Action act = new Action { Name = "Key", UUID = "com.test.key", States = JArray.Parse("[{\"Image\":\"Images/key.png\"}]"), assetFolder = pageDir };
            ProfileManifest mani = ManifestWith("1,2", act);
            // A null action must be left out of the JSON entirely: neither its key nor the text
            // "null" may appear.
            mani.Controllers[0].Actions.Add("3,0", null);
            // hasChanged starts true, and a successful Update is expected to clear it. stray.txt
            // is referenced by nothing, and it must be gone afterwards, so the old folder is
            // replaced rather than merged.
            Profile page = new Profile("PAGE", mani, new DirectoryInfo(pageDir)) { hasChanged = true };
            // The sub-profile has no directory of its own, yet it must be written under the page's
            // Profiles folder.
            page.subProfiles.Add(new Profile("SUB.sdProfile", ManifestWith("0,0", new Action { UUID = "com.test.sub" }), null));

            page.Update();
            page.Clean(root);

            string json = File.ReadAllText(Path.Combine(pageDir, "manifest.json"));
            Assert.Contains("\"1,2\":{", json);
            Assert.DoesNotContain("3,0", json);
            Assert.DoesNotContain("null", json);
            Assert.Equal("png", File.ReadAllText(Path.Combine(pageDir, "Images", "key.png")));
            Assert.True(File.Exists(Path.Combine(pageDir, "Profiles", "SUB.sdProfile", "manifest.json")));
            Assert.False(File.Exists(Path.Combine(pageDir, "stray.txt")));
            Assert.False(Directory.Exists(pageDir + ".fake"));
            Assert.False(page.hasChanged);
        }

        [Fact]
        public void Update_SubProfileWithEmptiedKeys_AndAControllerWithoutActions_KeepsTheImages()
        {
            string pageDir = Path.Combine(root, "PAGE");
            string subDir = Path.Combine(pageDir, "Profiles", "SUB.sdProfile");
            Directory.CreateDirectory(Path.Combine(subDir, "Images"));
            File.WriteAllText(Path.Combine(subDir, "Images", "s.png"), "s");
            ProfileManifest mani = ManifestWith("0,0", new Action { UUID = "p" });
            // This controller never gets an Actions dictionary, and Update must cope with that.
            mani.Controllers.Add(new Controller { Type = "Encoder" });
            Profile page = new Profile("PAGE", mani, new DirectoryInfo(pageDir)) { hasChanged = true };
            ProfileManifest subMani = ManifestWith("0,0", null);
            // The sub-profile's key 0,0 is null, and its image lives in the same sub folder that
            // gets rewritten, so the image must still survive with its content.
            subMani.Controllers[0].Actions.Add("1,0", new Action { UUID = "s", States = JArray.Parse("[{\"Image\":\"Images/s.png\"}]"), assetFolder = subDir });
            page.subProfiles.Add(new Profile("SUB.sdProfile", subMani, new DirectoryInfo(subDir)));

            page.Update();
            page.Clean(root);

            Assert.Equal("s", File.ReadAllText(Path.Combine(subDir, "Images", "s.png")));
            Assert.DoesNotContain("null", File.ReadAllText(Path.Combine(subDir, "manifest.json")));
        }

        [Fact]
        public void Update_WhenAnImageCannotBeCopied_ThrowsAndKeepsThePageChanged()
        {
            string pageDir = Path.Combine(root, "PAGE");
            Directory.CreateDirectory(pageDir);
            // The referenced image does not exist, so Update must throw an IOException or subtype.
            Action act = new Action { UUID = "k", States = JArray.Parse("[{\"Image\":\"Images/gone.png\"}]"), assetFolder = pageDir };
            Profile page = new Profile("PAGE", ManifestWith("0,0", act), new DirectoryInfo(pageDir)) { hasChanged = true };

            Assert.ThrowsAny<IOException>(() => page.Update());
            // hasChanged must stay true, so a failed save still counts as unsaved.
            Assert.True(page.hasChanged);
        }

        [Fact]
        public void SaveNew_UnderAParentLandsInItsProfiles()
        {
            Profile parent = new Profile("PARENT", ManifestWith("0,0", new Action { UUID = "p" }), new DirectoryInfo(Path.Combine(root, "PARENT")));
            // The path passed to SaveNew is ignored because the child has a parent, and it must
            // land in the parent's Profiles folder. myPath is set to that folder and isNew is
            // cleared.
            Profile child = new Profile("CHILD.sdProfile", ManifestWith("0,0", new Action { UUID = "c" }), null) { parent = parent, isNew = true };

            child.SaveNew(Path.Combine(root, "elsewhere"));

            string childDir = Path.Combine(root, "PARENT", "Profiles", "CHILD.sdProfile");
            Assert.Equal(childDir, child.myPath.FullName);
            Assert.Contains("\"UUID\":\"c\"", File.ReadAllText(Path.Combine(childDir, "manifest.json")));
            Assert.False(child.isNew);
        }

        [Fact]
        public void UpdateThenClean_KeysSwappedBetweenPages_KeepTheirImages()
        {
            string dirA = Path.Combine(root, "A");
            string dirB = Path.Combine(root, "B");
            Directory.CreateDirectory(Path.Combine(dirA, "Images"));
            Directory.CreateDirectory(Path.Combine(dirB, "Images"));
            File.WriteAllText(Path.Combine(dirA, "Images", "a.png"), "a");
            File.WriteAllText(Path.Combine(dirB, "Images", "b.png"), "b");
            Action actA = new Action { UUID = "a", States = JArray.Parse("[{\"Image\":\"Images/a.png\"}]"), assetFolder = dirA };
            Action actB = new Action { UUID = "b", States = JArray.Parse("[{\"Image\":\"Images/b.png\"}]"), assetFolder = dirB };
            // Each page holds the other page's action, whose assetFolder points into the other
            // folder.
            Profile pageA = new Profile("A", ManifestWith("0,0", actB), new DirectoryInfo(dirA));
            Profile pageB = new Profile("B", ManifestWith("0,0", actA), new DirectoryInfo(dirB));

            // Both Updates run before either Clean, so each page copies its image from the other's
            // folder first. The test then expects the swapped images in place and the old a.png
            // gone from A.
            pageA.Update();
            pageB.Update();
            pageA.Clean(root);
            pageB.Clean(root);

            Assert.Equal("b", File.ReadAllText(Path.Combine(dirA, "Images", "b.png")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(dirB, "Images", "a.png")));
            Assert.False(File.Exists(Path.Combine(dirA, "Images", "a.png")));
            Assert.False(Directory.Exists(dirA + ".fake") || Directory.Exists(dirB + ".fake"));
        }
    }
}
