using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using BarcodeScanning;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BarcodeScanning.Tests
{
    /// <summary>
    /// Runs the program's own start (Program.Main) on a thread until Dispose answers its Enter.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly ChannelFactory<IScanning> factory = new ChannelFactory<IScanning>(new BasicHttpBinding(), "http://localhost:8733/BarcodeScanning/ScanningService/");
        readonly ManualResetEvent enter = new ManualResetEvent(false);
        readonly Thread main;

        public ServiceFixture()
        {
            Console.SetIn(new EnterReader(enter));
            main = new Thread(() => typeof(ScanningService).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.Start();
            WaitFor(() =>
            {
                try
                {
                    bool isConnection;
                    Client.GetBucketLock(out isConnection);
                    return true;
                }
                catch (CommunicationException)
                {
                    return false;
                }
            }, 30000);
        }

        public void Dispose()
        {
            enter.Set();
            main.Join();
        }

        /// <summary>
        /// A new channel for each call, as a terminal would open one.
        /// </summary>
        public static IScanning Client => factory.CreateChannel();

        public static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The text of today's log [name_]yyyy-MM-dd.log in Log/folder, or "" when there is none.
        /// Its path is joined as Log joins it: xunit's AppDomain base under Mono has no trailing '/'.
        /// </summary>
        public static string LogText(string folder, string name)
        {
            DateTime now = DateTime.Now;
            string path = Dir + "Log/" + folder + "/" + now.ToString("yyyyMM") + "/" + name + now.ToString("yyyy-MM-dd") + ".log";
            return File.Exists(path) ? Retry(() => File.ReadAllText(path)) : "";
        }

        static string TagFile => Path.Combine(Dir, "PLCTags.txt");

        /// <summary>
        /// The value of the PLC tag in the OPC stand-in's tag file, or null when it has no line.
        /// </summary>
        public static string Tag(string itemId)
        {
            return Retry(() => File.ReadAllLines(TagFile)).Where(l => l.StartsWith(itemId + "=")).Select(l => l.Substring(itemId.Length + 1)).FirstOrDefault();
        }

        /// <summary>
        /// Sets the PLC tag's line, or removes it when value is null.
        /// </summary>
        public static void SetTag(string itemId, string value)
        {
            Retry(() =>
            {
                string[] lines = File.ReadAllLines(TagFile).Where(l => !l.StartsWith(itemId + "=")).ToArray();
                File.WriteAllLines(TagFile + ".new", value == null ? lines : lines.Concat(new[] { itemId + "=" + value }).ToArray());
                File.Replace(TagFile + ".new", TagFile, null);
                return true;
            });
        }

        /// <summary>
        /// The service writes the tag file and the logs too; a file it holds is tried again.
        /// </summary>
        static T Retry<T>(Func<T> action)
        {
            for (int n = 0; ; n++)
            {
                try
                {
                    return action();
                }
                catch (IOException) when (n < 50)
                {
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>
        /// Runs SQL with values as parameters $1, $2, ... and returns the first column of the first row.
        /// </summary>
        public static object Sql(string sql, params object[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                foreach (object value in values)
                    cmd.Parameters.Add(new NpgsqlParameter { Value = value });
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        class EnterReader : TextReader
        {
            readonly WaitHandle enter;

            public EnterReader(WaitHandle enter)
            {
                this.enter = enter;
            }

            public override string ReadLine()
            {
                enter.WaitOne();
                return "";
            }
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
