/*
 * Runs ProxyDomain.GetAssembly on three files: this test assembly, which holds a class carrying a
 * local ProcessingNodeAttribute; the xUnit assertion assembly, which has none; and a text file. A
 * node assembly yields its Guid and version, and anything else yields null.
 */
using System;
using System.IO;
using Xunit;

namespace Node_Manager.Tests
{
    /// <summary>
    /// Stands for the attribute that the host's node DLLs carry; ProxyDomain finds it by its name alone.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public string Guid { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    [ProcessingNode(Guid = "8d1f3c2a-0b7e-4c55-9a61-2f0e6d4b7a10", MainVersion = 2, MinorVersion = 4)]
    public class SampleNode
    {
    }

    /// <summary>
    /// In the Log collection because one test swaps the shared Log.LogPath.
    /// </summary>
    [Collection("Log")]
    public class ProxyDomainTests
    {
        [Fact]
        public void NodeAssemblyGivesGuidAndPDVersion()
        {
            string[] result = new ProxyDomain().GetAssembly(typeof(SampleNode).Assembly.Location);

            // The version string joins MainVersion and MinorVersion with a dot, so 2 and 4 give
            // "2.4".
            Assert.Equal(new[] { "8d1f3c2a-0b7e-4c55-9a61-2f0e6d4b7a10", "2.4" }, result);
        }

        [Fact]
        public void AssemblyWithoutNodeAttributeGivesNull()
        {
            Assert.Null(new ProxyDomain().GetAssembly(typeof(Assert).Assembly.Location));
        }

        [Fact]
        public void FileThatIsNoAssemblyGivesNullAndWarning()
        {
            string dll = Path.GetTempFileName();
            File.WriteAllText(dll, "not an assembly");
            string oldLog = Log.LogPath;
            Log.LogPath = Path.GetTempFileName();
            try
            {
                Assert.Null(new ProxyDomain().GetAssembly(dll));
                // A file that fails to load as an assembly must leave a WARNING line in the log.
                Assert.Contains(" WARNING - ", File.ReadAllText(Log.LogPath));
            }
            finally
            {
                File.Delete(Log.LogPath);
                Log.LogPath = oldLog;
                File.Delete(dll);
            }
        }
    }
}
