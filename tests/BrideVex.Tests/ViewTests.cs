/*
 * Reads every key from the assembly's compiled WPF resource bundle and checks that it holds the
 * BAML entries for the listed views.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using Xunit;

namespace BrideVex.Tests
{
    public class ViewTests
    {
        [Fact]
        public void AppAssembly_HoldsEveryViewThatAClassLoadsByUri()
        {
            List<string> names = new List<string>();
            using (Stream stream = typeof(Profile).Assembly.GetManifestResourceStream("BrideVex.g.resources"))
            using (ResourceReader reader = new ResourceReader(stream))
            {
                IDictionaryEnumerator entries = reader.GetEnumerator();
                while (entries.MoveNext())
                {
                    names.Add((string)entries.Key);
                }
            }

            // WPF stores compiled XAML under lower-case paths with a ".baml" extension, so the
            // names are compared in that form.
            Assert.Contains("guielements/actiontile.baml", names);
            Assert.Contains("guielements/profilepanel.baml", names);
            Assert.Contains("actioneditor.baml", names);
            Assert.Contains("mainwindow.baml", names);
        }
    }
}
