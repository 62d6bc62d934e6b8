/*
 * Checks the shared logging and file helpers directly, outside the running service. Each test
 * works on unique text or fresh temporary folders built from new GUIDs, so earlier log content or
 * leftovers from other runs cannot make an assertion pass by accident.
 */
using System;
using System.Collections;
using System.IO;
using BarcodeScanning.Common;
using Xunit;
using static BarcodeScanning.Tests.ServiceFixture;

namespace BarcodeScanning.Tests
{
    public class CommonTests
    {
        [Fact]
        public void LogWritesIntoTodaysFileOfItsType()
        {
            string message = "readme " + Guid.NewGuid();
            // The last argument picks the Init_ file prefix inside the System log, and the GUID in
            // the message proves that this run's line landed there.
            Log.GetIns().WriteReadmeLog(new ArrayList { message }, Log.LogType.System, "Init");
            Assert.Contains(message, LogText("System", "Init_"));

            string error = "error " + Guid.NewGuid();
            // An exception's message is expected in the Error log, which is read here with an
            // empty prefix.
            Log.GetIns().WriteErrorLog(new InvalidOperationException(error), Log.LogType.Error);
            Assert.Contains(error, LogText("Error", ""));
        }

        [Fact]
        public void SaveFileTellsWhetherItSaved()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Assert.True(new FilesOperation().SaveFile(dir, "a.txt", "content"));
            Assert.Equal("content", File.ReadAllText(dir + "a.txt"));
            // The save path runs through the file just written as if it were a folder, so SaveFile
            // must report false rather than throw.
            Assert.False(new FilesOperation().SaveFile(dir + "a.txt/", "b.txt", "content"));
        }

        [Fact]
        public void CopyDirectoryCopiesFilesAndSubfolders()
        {
            string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string dest = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");

            // The destination does not exist yet, so copyDirectory must create it and the nested
            // sub folder.
            FilesOperation.copyDirectory(source, dest);

            Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));
        }
    }
}
