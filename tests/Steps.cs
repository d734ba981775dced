using System;
using System.IO;
using BelveNex.Plugins.Cryptography.Runtime;

namespace Tests
{
    /// <summary>Runs steps as the host does, in folders of their own.</summary>
    static class Steps
    {
        public static CryptographyPluginRuntime Run(object binder)
        {
            var host = new CryptographyPluginRuntime();
            host.Run(binder);
            return host;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "crypto-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes the files, named and filled by their names, and returns the folder.</summary>
        public static string WithFiles(params string[] names)
        {
            string folder = NewFolder();
            foreach (string name in names)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
                File.WriteAllText(Path.Combine(folder, name), "content of " + name);
            }
            return folder;
        }
    }
}
