/*
 * Starts and stops a whole service through ServiceFixture and checks what it logs on the way. Log
 * lengths taken before the fixture opens let the assertions read only the text this run appended.
 */
using System.Linq;
using Xunit;
using static BarcodeScanning.Tests.ServiceFixture;

namespace BarcodeScanning.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartOpensTheHostAndConnectsTheOpcServerAndEnterDisconnectsIt()
        {
            int initBefore = LogText("System", "Init_").Length;
            int errorBefore = LogText("Error", "").Length;
            using (new ServiceFixture())
            {
                bool isConnection;
                // Six buckets keyed 1 to 6 in order, together with a live connection, show that
                // the host answers and the OPC side is connected.
                Assert.Equal(Enumerable.Range(1, 6), Client.GetBucketLock(out isConnection).Select(b => b.IntKey));
                Assert.True(isConnection);
                string init = LogText("System", "Init_").Substring(initBefore);
                Assert.Contains("OPC Server Connect", init);
                Assert.DoesNotContain("OPC Server is shutting down", init);
                // Reading the settings and creating the four groups logged no error.
                Assert.Equal(errorBefore, LogText("Error", "").Length);
            }
            // Disposing the fixture at the end of the using block is what must log the disconnect.
            Assert.Contains("OPC Server DisConnect", LogText("System", "Init_").Substring(initBefore));
        }
    }
}
