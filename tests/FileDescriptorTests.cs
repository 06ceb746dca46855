/*
 * Checks that a node's file list matches FileDescriptor entries by name alone, ignoring the path.
 */
using Xunit;

namespace Node_Manager.Tests
{
    public class FileDescriptorTests
    {
        [Fact]
        public void NodeFilesAreFoundAndRemovedByName()
        {
            Node node = new Node("EMZED");
            node.Files.Add(new FileDescriptor("emzed.jar", @"..\emzed.jar"));
            node.Files.Add(new FileDescriptor("other.dll", @"..\other.dll"));
            // Same name as the first entry but another path, so it must count as equal.
            FileDescriptor sameName = new FileDescriptor("emzed.jar", @"..\elsewhere\emzed.jar");

            Assert.Contains(sameName, node.Files);
            Assert.DoesNotContain(new FileDescriptor("emzed", @"..\emzed.jar"), node.Files);
            // A null name matches nothing, not even another null name with the same path.
            Assert.False(new FileDescriptor(null, @"..\emzed.jar").Equals(new FileDescriptor(null, @"..\emzed.jar")));

            Assert.True(node.Files.Remove(sameName));
            Assert.Equal("other.dll", Assert.Single(node.Files).Name);
        }
    }
}
