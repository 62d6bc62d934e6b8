// Stand-in for DeviceOpcNetEx, the maker's OPC client, and for the OPC DA server and PLC behind
// it, which need COM and a device. It plays the server and the PLC: the PLC's memory is a text file
// of tags, one ItemID=value a line, named by the server's ServerName setting in the program's folder.
// A person can read and edit it while the service runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceServiceEx;
using DeviceServiceEx.Device;
using DeviceServiceEx.Handshake;

namespace DeviceOpcNetEx
{
    public delegate void ServerShutDownArgs(string Reason);

    public delegate void DataChangeEventArgs(object subscriptionHandle, object requestHandle, Item[] values);

    public delegate void AsyncWriteCompleteEventArgs(Item[] ItemValues, object requestHandle);

    public interface IOPCServer
    {
        event ServerShutDownArgs ServerShutDown;

        bool ConnectRemoteServer(Server<Channel<Group<Item>>> server);

        void DisConnectRemoteServer();

        IOPCGroup CreateGroup(Channel<Group<Item>> channel, string groupName, DataChangeEventArgs dataChange);

        IOPCGroup CreateGroup(Group<Item> group, DataChangeEventArgs dataChange);

        IMonitorDevice CreateMonitor(string name);
    }

    public interface IOPCGroup
    {
        Group<Item> DeviceGroup { get; }

        void AsyncWrite(Item[] items, int transactionId);

        event AsyncWriteCompleteEventArgs AsyncWriteComplete;
    }

    public class Server : IOPCServer
    {
        private readonly object fileLock = new object();
        private readonly List<Timer> timers = new List<Timer>();
        private string tagFile;
        private int updateRate = 1000;
        private bool fileSeen;

        public event ServerShutDownArgs ServerShutDown;

        public bool ConnectRemoteServer(Server<Channel<Group<Item>>> server)
        {
            string file = server == null ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, server.ServerName);
            if (file == null || !File.Exists(file))
                return false;
            tagFile = file;
            if (server.DefaultGroupUpdateRate > 0)
                updateRate = server.DefaultGroupUpdateRate;
            fileSeen = true;
            StartTimer(state =>
            {
                bool exists = File.Exists(tagFile);
                if (fileSeen && !exists)
                    ServerShutDown?.Invoke("The tag file " + tagFile + " is gone");
                fileSeen = exists;
            }, updateRate);
            return true;
        }

        public void DisConnectRemoteServer()
        {
            lock (timers)
            {
                timers.ForEach(t => t.Dispose());
                timers.Clear();
            }
        }

        public IOPCGroup CreateGroup(Channel<Group<Item>> channel, string groupName, DataChangeEventArgs dataChange)
        {
            return CreateGroup(channel.ListItems.First(g => g.Name == groupName), dataChange);
        }

        public IOPCGroup CreateGroup(Group<Item> group, DataChangeEventArgs dataChange)
        {
            OPCGroup opcGroup = new OPCGroup(this, group);
            if (dataChange != null)
            {
                // The first read reports every item, before the group is handed back.
                opcGroup.Read(dataChange);
                StartTimer(state => opcGroup.Read(dataChange), group.UpdateRate > 0 ? group.UpdateRate : updateRate);
            }
            return opcGroup;
        }

        public IMonitorDevice CreateMonitor(string name)
        {
            return new MonitorDevice();
        }

        private void StartTimer(TimerCallback callback, int period)
        {
            lock (timers)
            {
                timers.Add(new Timer(callback, null, period, period));
            }
        }

        /// <summary>
        /// The PLC's memory: every line of the tag file, or null when the file is missing or held.
        /// </summary>
        internal string[] ReadLines()
        {
            lock (fileLock)
            {
                try
                {
                    return tagFile != null && File.Exists(tagFile) ? File.ReadAllLines(tagFile) : null;
                }
                catch (IOException)
                {
                    // Held by another writer: read again next time.
                    return null;
                }
            }
        }

        /// <summary>
        /// Sets the line of each item's ItemID, found in the group by ClientHandle, to the item's value;
        /// an item with no ItemID or no line comes back with ResultID false.
        /// </summary>
        internal Item[] Write(Group<Item> group, Item[] items)
        {
            lock (fileLock)
            {
                string[] lines = ReadLines() ?? new string[0];
                Item[] results = new Item[items.Length];
                for (int i = 0; i < items.Length; i++)
                {
                    Item item = items[i];
                    Item target = item == null ? null : group.ListItems.FirstOrDefault(g => g.ClientHandle == item.ClientHandle);
                    int n = target == null ? -1 : Array.FindIndex(lines, line => TagName(line) == target.ItemID);
                    if (n >= 0)
                        lines[n] = target.ItemID + "=" + item.Value;
                    results[i] = new Item
                    {
                        ClientHandle = item == null ? 0 : item.ClientHandle,
                        ItemID = target == null ? null : target.ItemID,
                        Name = target == null ? null : target.Name,
                        Value = item == null ? null : item.Value,
                        ResultID = n >= 0,
                        Quality = n >= 0 ? "Good" : "Bad"
                    };
                }
                if (lines.Length > 0)
                {
                    // Written aside and renamed over the file, so no reader sees it half written.
                    File.WriteAllLines(tagFile + ".tmp", lines);
                    File.Replace(tagFile + ".tmp", tagFile, null);
                }
                return results;
            }
        }

        internal static string TagName(string line)
        {
            int n = line.IndexOf('=');
            return n < 0 ? null : line.Substring(0, n).Trim();
        }
    }

    internal class OPCGroup : IOPCGroup
    {
        private readonly Server server;
        private readonly Dictionary<string, string> lastValues = new Dictionary<string, string>();

        public Group<Item> DeviceGroup { get; private set; }

        public event AsyncWriteCompleteEventArgs AsyncWriteComplete;

        public OPCGroup(Server server, Group<Item> group)
        {
            this.server = server;
            DeviceGroup = group;
        }

        /// <summary>
        /// Reads the group's items and hands on those whose value changed since the last read.
        /// </summary>
        public void Read(DataChangeEventArgs dataChange)
        {
            lock (lastValues)
            {
                string[] lines = server.ReadLines();
                if (lines == null)
                    return;
                List<Item> changed = new List<Item>();
                foreach (Item item in DeviceGroup.ListItems)
                {
                    string line = lines.FirstOrDefault(l => Server.TagName(l) == item.ItemID);
                    string value = line == null ? null : line.Substring(line.IndexOf('=') + 1).Trim();
                    string lastValue;
                    if (lastValues.TryGetValue(item.ItemID, out lastValue) && lastValue == value)
                        continue;
                    lastValues[item.ItemID] = value;
                    changed.Add(new Item
                    {
                        ClientHandle = item.ClientHandle,
                        Name = item.Name,
                        ItemID = item.ItemID,
                        Value = value,
                        BooleanValue = value == "1" || string.Equals(value, "True", StringComparison.OrdinalIgnoreCase),
                        ResultID = line != null,
                        Quality = line != null ? "Good" : "Bad"
                    });
                }
                if (changed.Count > 0)
                    dataChange(this, DeviceGroup.Name, changed.ToArray());
            }
        }

        public void AsyncWrite(Item[] items, int transactionId)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                // A tag file that another writer holds fails the whole write: no results.
                Item[] results = null;
                try
                {
                    results = server.Write(DeviceGroup, items);
                }
                catch (IOException)
                {
                }
                AsyncWriteComplete?.Invoke(results, transactionId);
            });
        }
    }
}
