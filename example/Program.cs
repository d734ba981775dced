using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BelveNex.Plugins.Cryptography;
using BelveNex.Plugins.Cryptography.Runtime;

namespace Example
{
    /// <summary>
    /// The host's part: loads one step from an XML file whose root element is the binder class,
    /// runs it through the plug-in and prints the log lines and the result datasets.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            object binder;
            using (XmlReader reader = XmlReader.Create(args[0]))
            {
                reader.MoveToContent();
                Type binderType = typeof(CryptographyPlugin).Assembly.GetTypes()
                    .Single(t => t.Name == reader.LocalName && t.Namespace == "BelveNex.Plugins.Cryptography.Binders.Cryptography");
                binder = new XmlSerializer(binderType).Deserialize(reader);
            }

            var host = new CryptographyPluginRuntime();
            Exception error = null;
            try
            {
                host.Run(binder);
            }
            catch (Exception e)
            {
                error = e;
            }
            foreach (string line in host.LogLines)
                Console.WriteLine(line);
            foreach (var dataset in host.Datasets)
            {
                Console.WriteLine("Dataset " + dataset.Key + ": " + string.Join(" | ", dataset.Value.Columns));
                foreach (object[] row in dataset.Value.Rows)
                    Console.WriteLine("  " + string.Join(" | ", row));
            }
            if (error == null)
                return 0;
            Console.Error.WriteLine("Error: " + error.Message);
            return 1;
        }
    }
}
