using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALVENIX.Tests
{
    // Each test runs on its own copy of the sample bench, named by RALVENIX_PORTS.
    public class BenchTest : IDisposable
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public BenchTest()
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ports")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            Environment.SetEnvironmentVariable("RALVENIX_PORTS", folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // The ECU on PORT1, as an image or calibration stream, with text replaced as given.
        protected System.IO.Stream Image(params string[] replacements)
        {
            string text = File.ReadAllText(Path.Combine(folder, "PORT1.xml"));
            for (int i = 0; i < replacements.Length; i += 2)
            {
                text = text.Replace(replacements[i], replacements[i + 1]);
            }
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        }
    }
}
