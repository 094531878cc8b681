using System;
using System.Globalization;
using System.IO;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Engine;
using Xunit;

// The reference index of every engine shares one all.index file, and the service manager is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Studio.Metadata.Tests
{
    /// <summary>The sample folder example/metadata, and fresh copies of it for tests that change it.</summary>
    static class Sample
    {
        public const string Namespace = "Demo";

        public static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en-US");

        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "example", "metadata"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "example", "metadata");
            }
        }

        public static string Copy()
        {
            var target = Path.Combine(Path.GetTempPath(), "metadata-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
            {
                var copy = target + file.Substring(Root.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        /// <summary>An engine with a reference index over a sample folder, as the studio opens one.</summary>
        public static IMetadataDesigntimeEngine Open(string root)
        {
            return MetadataDesigntimeEngineFactory.GetEngine(root, new MetadataFileStorage(root, Namespace));
        }

        public static string English(this IMultilingualField field)
        {
            return field.GetValue(EnglishCulture);
        }
    }
}
