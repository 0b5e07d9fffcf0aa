/*
 * Checks the Action helpers that pick a main image and title from the States JSON array, the deep
 * cloning of Action and ProfileManifest, and the zero padding in Definitions.make2Digits. Each
 * test builds its objects in memory from JSON literals and asserts on the returned values, so the
 * tests share no state and touch no files.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Xunit;

namespace BrideVex.Tests
{
    using BrideVex.Models;

    public class ActionTests
    {
        [Fact]
        public void MainImageAndTitle_PreferTheCurrentStateThenTheFirstThatHasOne()
        {
            // With State 1 the second entry supplies "b.png", but it has no Title, so the title
            // falls back to the first entry that has one, "A".
            Action a = new Action { State = 1, States = JArray.Parse("[{\"Image\":\"a.png\",\"Title\":\"A\"},{\"Image\":\"b.png\"},{\"Title\":\"C\"}]") };
            Assert.Equal("b.png", a.GetMainImage());
            Assert.Equal("A", a.GetMainTitle());

            // Entry 2 has only a Title, so the image falls back to the first entry with one,
            // "a.png". An Action whose States was never set must give null, not throw.
            a.State = 2;
            Assert.Equal("a.png", a.GetMainImage());
            Assert.Equal("C", a.GetMainTitle());
            Assert.Null(new Action().GetMainImage());
        }

        [Fact]
        public void GetAllImages_SkipsStatesWithoutAnImage()
        {
            // An empty Image string counts as missing, just like an absent key, so only two of the
            // four entries are returned, in array order.
            Action a = new Action { States = JArray.Parse("[{\"Image\":\"a.png\"},{\"Image\":\"\"},{\"Title\":\"t\"},{\"Image\":\"c.png\"}]") };
            Assert.Equal(new List<string> { "a.png", "c.png" }, a.GetAllImages());
        }

        [Fact]
        public void Clone_GivesANewKeyAndDeepCopies()
        {
            Action a = new Action { actionKey = Guid.NewGuid(), UUID = "u", State = 1, Settings = JObject.Parse("{\"k\":\"v\"}"), States = JArray.Parse("[{\"Title\":\"t\"}]") };

            // The clone is changed right after copying, so the last two asserts fail if Settings
            // or States still share JToken instances with the original.
            Action c = a.Clone();
            c.Settings["k"] = "changed";
            c.States[0]["Title"] = "changed";

            // The clone must not equal its source even though UUID and State were copied.
            Assert.False(c.Equals(a));
            Assert.Equal("u", c.UUID);
            Assert.Equal(1, c.State);
            Assert.Equal("v", a.Settings["k"].ToString());
            Assert.Equal("t", a.States[0]["Title"].ToString());
        }

        [Fact]
        public void ProfileManifestClone_KeepsNullControllersNull_AndCopiesTheRestDeeply()
        {
            // A manifest whose Controllers is null must clone to null, not to an empty list.
            Assert.Null(new ProfileManifest().Clone().Controllers);
            Action act = new Action { actionKey = Guid.NewGuid(), UUID = "u", Settings = JObject.Parse("{\"k\":\"v\"}") };
            Controller controller = new Controller { Type = "Keypad", Actions = new Dictionary<string, Action> { { "0,0", act } } };
            ProfileManifest mani = new ProfileManifest { Controllers = new List<Controller> { controller } };

            ProfileManifest copy = mani.Clone();
            Action copied = copy.Controllers[0].Actions["0,0"];
            // Changing the copy reached through Controllers and Actions shows the deep copy goes
            // all the way down to each Action's Settings.
            copied.Settings["k"] = "changed";

            Assert.Equal("Keypad", copy.Controllers[0].Type);
            Assert.False(copied.Equals(act));
            Assert.Equal("u", copied.UUID);
            Assert.Equal("v", act.Settings["k"].ToString());
        }

        [Fact]
        public void Make2Digits_PadsSingleDigitsBehindTheSign()
        {
            // The padding goes after the sign, so -5 gives "-05", while two-digit values pass
            // through unchanged.
            Assert.Equal("05", Definitions.make2Digits(5));
            Assert.Equal("12", Definitions.make2Digits(12));
            Assert.Equal("-05", Definitions.make2Digits(-5));
            Assert.Equal("-12", Definitions.make2Digits(-12));
        }
    }
}
