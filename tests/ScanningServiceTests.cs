/*
 * Drives the running service's jobs through Client as a terminal would. It then checks their
 * effects in the database through Sql, in the PLC tags through Tag and SetTag, and in the logs
 * through LogText. Effects driven by timers are awaited with WaitFor rather than asserted at once.
 * Each log check reads only the text appended after a length taken at the start. Barcodes and
 * materials are fresh GUIDs, so tests in the shared Service collection never see each other's
 * rows.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static BarcodeScanning.Tests.ServiceFixture;

namespace BarcodeScanning.Tests
{
    /// <summary>
    /// The jobs of the running service, called as a scanning terminal calls them, against
    /// PostgreSQL and the OPC stand-in's tag file.
    /// </summary>
    [Collection("Service")]
    public class ScanningServiceTests
    {
        /// <summary>
        /// Both tags are set by a bucket-number write and later reset to "0" by the service's
        /// timers.
        /// </summary>
        const string ScanningOK = "PLC.Scan.BarcodeScanningOK";
        const string BucketNo = "PLC.Scan.BucketNo";

        /// <summary>
        /// Creates one unused barcode whose material lies in two buckets, A1 and A2, with PLC
        /// numbers 1 and 2 and a unit weight of 25.
        /// </summary>
        static string NewBarcodeInTwoBuckets()
        {
            string barcode = "B" + Guid.NewGuid().ToString("N");
            string material = "M" + Guid.NewGuid().ToString("N");
            Sql("insert into t_BAS_MaterialBarcode(Barcode, MaterialNo, BeUsed, ExpirationDate, UnitBarcodeWeight) values ($1, $2, 0, $3, 25)", barcode, material, new DateTime(2027, 6, 30));
            Sql("insert into t_BAS_Buckets(MaterialNo, BucketNo, PlcBucketNo) values ($1, 'A1', 1), ($1, 'A2', 2)", material);
            return barcode;
        }

        /// <summary>
        /// Keeps only the connection flag that GetBucketLock reports and discards the bucket list.
        /// </summary>
        static bool IsConnection()
        {
            bool isConnection;
            Client.GetBucketLock(out isConnection);
            return isConnection;
        }

        [Fact]
        public void GetBarcodeInfoGivesTheBucketsOfTheBarcodesMaterial()
        {
            bool isConnection;
            DataTable dt = Client.GetBarcodeInfo(NewBarcodeInTwoBuckets(), out isConnection);

            Assert.Equal("barcode", dt.TableName);
            // One row per bucket of the material is expected, each carrying the barcode's BeUsed.
            // Sorting the joined strings makes the check independent of the order the query
            // returns rows in.
            Assert.Equal(new[] { "0 A1 1", "0 A2 2" }, dt.Rows.Cast<DataRow>().Select(r => r["BeUsed"] + " " + r["BucketNo"] + " " + r["PlcBucketNo"]).OrderBy(s => s));
            Assert.Equal(new DateTime(2027, 6, 30), ((DateTime)dt.Rows[0]["ExpirationDate"]).Date);
            Assert.True(isConnection);
            // An unknown barcode gives an empty table, while null is reserved for a failed query.
            Assert.Empty(Client.GetBarcodeInfo("unknown " + Guid.NewGuid(), out isConnection).Rows);
        }

        [Fact]
        public void GetBarcodeInfoGivesNullAndNoConnectionWhenTheQueryFails()
        {
            int before = LogText("SqlError", "").Length;
            // Renaming the table makes the service's query fail. The finally block renames it back
            // so the other tests still find it.
            Sql("alter table t_BAS_Buckets rename to t_BAS_Buckets_away");
            try
            {
                bool isConnection;
                Assert.Null(Client.GetBarcodeInfo("B1", out isConnection));
                Assert.False(isConnection);
            }
            finally
            {
                Sql("alter table t_BAS_Buckets_away rename to t_BAS_Buckets");
            }
            // PostgreSQL folds unquoted names to lower case, so the logged error names
            // t_bas_buckets.
            Assert.Contains("t_bas_buckets", LogText("SqlError", "").Substring(before));
        }

        [Fact]
        public void AddBarcodeToBucketBooksTheBarcodeOnce()
        {
            string barcode = NewBarcodeInTwoBuckets();
            bool isConnection;
            Client.AddBarcodeToBucket(barcode, "A2", out isConnection);
            // Booking the same barcode twice must leave a single stock row holding the unit weight
            // of 25 and must mark the barcode used.
            Client.AddBarcodeToBucket(barcode, "A2", out isConnection);

            Assert.Equal(1L, Sql("select count(*) from t_BAS_BucketStock where Barcode = $1 and BucketNo = 'A2' and Qty = 25", barcode));
            Assert.Equal(1, Sql("select BeUsed from t_BAS_MaterialBarcode where Barcode = $1", barcode));
        }

        [Fact]
        public void GetBucketLockFollowsTheLockTags()
        {
            bool isConnection;
            SetTag("PLC.Bucket03.Lock", "True");
            // The tag change shows up only after a delay, so the test first waits for bucket 3 to
            // report locked and then asserts that it is the only locked bucket.
            WaitFor(() => Client.GetBucketLock(out isConnection).Single(b => b.IntKey == 3).BoolValue);
            Assert.Equal(new[] { 3 }, Client.GetBucketLock(out isConnection).Where(b => b.BoolValue).Select(b => b.IntKey));

            SetTag("PLC.Bucket03.Lock", "False");
            WaitFor(() => !Client.GetBucketLock(out isConnection).Any(b => b.BoolValue));
        }

        [Fact]
        public void WriteBucketNoSetsTheScanFlagAndBucketAndTheTimersResetThem()
        {
            Stopwatch watch = Stopwatch.StartNew();
            bool isConnection;
            Client.WriteBucketNo(4, out isConnection);

            WaitFor(() => Tag(ScanningOK) == "1" && Tag(BucketNo) == "4");
            WaitFor(() => Tag(ScanningOK) == "0");
            Assert.Equal("4", Tag(BucketNo));
            // ScanningOK must fall back to 0 about two seconds after the write, and the 1900 to
            // 5000 ms range leaves room for scheduling.
            Assert.InRange(watch.ElapsedMilliseconds, 1900, 5000);
            WaitFor(() => Tag(BucketNo) == "0", 10000);
            // BucketNo keeps 4 until roughly eight seconds after the write, well after the scan
            // flag was cleared.
            Assert.True(watch.ElapsedMilliseconds >= 7900);
        }

        [Fact]
        public void AFailedWriteIsSentAgain()
        {
            int before = LogText("System", "Barcode_").Length;
            // With BucketNo set to null the write fails, and the service logs that failure in the
            // Barcode_ file.
            SetTag(BucketNo, null);
            bool isConnection;
            Client.WriteBucketNo(5, out isConnection);
            WaitFor(() => LogText("System", "Barcode_").Substring(before).Contains("写入扫描旗标失败"));

            // The PLC's BucketNo comes back: the retry that follows writes the same bucket.
            WaitFor(() =>
            {
                // The tag is restored only while it is still null, so the retry can succeed.
                // Returning true only on 5 proves that the retried write carried the same bucket.
                if (Tag(BucketNo) == null)
                    SetTag(BucketNo, "0");
                return Tag(BucketNo) == "5";
            });
            WaitFor(() => Tag(BucketNo) == "0", 10000);
        }

        [Fact]
        public void ISConnectionFollowsPlcStateHandleOneAndTheInverseOfHandleTwo()
        {
            // Connected drives the flag directly and Disconnected drives it inversely. Each tag is
            // put back to its healthy value so later tests see a live link.
            SetTag("PLC.State.Connected", "False");
            WaitFor(() => !IsConnection());
            SetTag("PLC.State.Connected", "True");
            WaitFor(IsConnection);

            SetTag("PLC.State.Disconnected", "True");
            WaitFor(() => !IsConnection());
            SetTag("PLC.State.Disconnected", "False");
            WaitFor(IsConnection);
        }

        [Fact]
        public void AHeartbeatMarksTheLinkUpAndThreeSecondsWithoutOneMarkItDown()
        {
            // The heartbeat comes right after a timeout, so the countdown's next timeout is 3 s away.
            int before = LogText("System", "Connection_").Length;
            // Waiting for a fresh drop message lines the test up with the countdown before the
            // heartbeat is sent.
            WaitFor(() => LogText("System", "Connection_").Substring(before).Contains("OPC连接断线"));
            before = LogText("System", "Connection_").Length;
            // Ticks give a value that differs from every earlier heartbeat.
            SetTag("PLC.System.Heartbeat", DateTime.Now.Ticks.ToString());
            WaitFor(() => LogText("System", "Connection_").Substring(before).Contains("OPC 连接状态改变:True"));

            // The start test's stopped service may still count down into the same log: only this
            // service's monitor, which is up, can log the change to False.
            Stopwatch watch = Stopwatch.StartNew();
            before = LogText("System", "Connection_").Length;
            WaitFor(() => LogText("System", "Connection_").Substring(before).Contains("OPC 连接状态改变:False"));
            // Three seconds without a heartbeat, measured from just after the True message, must
            // fall between 2500 and 4000 ms.
            Assert.InRange(watch.ElapsedMilliseconds, 2500, 4000);
            // Splitting on the False message and looking only after it checks that the drop is
            // logged after the state change, not before it.
            WaitFor(() => LogText("System", "Connection_").Substring(before).Split(new[] { "OPC 连接状态改变:False" }, StringSplitOptions.None)[1].Contains("OPC连接断线"));
        }

        [Fact]
        public void TheOpcServerShuttingDownIsLogged()
        {
            int before = LogText("System", "Init_").Length;
            string tagFile = Path.Combine(Dir, "PLCTags.txt");
            // Moving the tag file away must make the OPC side report a shutdown. The finally block
            // moves it back so later tests keep their tags.
            File.Move(tagFile, tagFile + ".away");
            try
            {
                WaitFor(() => LogText("System", "Init_").Substring(before).Contains("OPC Server is shutting down"));
            }
            finally
            {
                File.Move(tagFile + ".away", tagFile);
            }
        }
    }
}
