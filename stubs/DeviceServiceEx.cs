// Stand-in for DeviceServiceEx, the maker's device library, which cannot be had here: the device
// settings read from OPCDeviceSettings.xml (server, channel, group, item), the heartbeat countdown
// and the link monitor, with only the members that the service calls.
using System.Collections.Generic;
using System.Threading;
using DeviceServiceEx.NetWork.ReceiveEvent;

namespace DeviceServiceEx
{
    public class Server<T>
    {
        public List<T> ListItems { get; set; }
        public string RemoteIP { get; set; }
        public string ServerName { get; set; }
        public bool DefaultGroupIsActive { get; set; }
        public float DefaultGroupDeadband { get; set; }
        public int DefaultGroupUpdateRate { get; set; }
        public string Name { get; set; }
    }

    public class Channel<T>
    {
        public List<T> ListItems { get; set; }
        public string LineNo { get; set; }
        public string Name { get; set; }
    }

    public class Group<T>
    {
        public List<T> ListItems { get; set; }
        public int UpdateRate { get; set; }
        public bool IsSubscribed { get; set; }
        public bool DataChange { get; set; }
        public bool Write { get; set; }
        public bool Read { get; set; }
        public int TransactionID { get; set; }
        public string Name { get; set; }
    }
}

namespace DeviceServiceEx.Device
{
    public class Item
    {
        public string ItemID { get; set; }
        public int ClientHandle { get; set; }
        public int ServerHandle { get; set; }
        public int DecimalDigit { get; set; }
        public int Byte { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public object Value { get; set; }
        public bool BooleanValue { get; set; }
        public bool ResultID { get; set; }
        public string Quality { get; set; }
    }
}

namespace DeviceServiceEx.NetWork.ReceiveEvent
{
    public delegate void CountdownEventArgs(object[] ActionEventArgs);

    public delegate void DeviceActionEventArgs(object ActionEventArgs);
}

namespace DeviceServiceEx.Handshake
{
    /// <summary>
    /// Countdown: Start starts it, or starts it again from the full time when it is running. When
    /// the time runs out it raises TimeElapsedComplete once.
    /// </summary>
    public class Countdown
    {
        private readonly int seconds;
        private readonly Timer timer;

        public event CountdownEventArgs TimeElapsedComplete;

        public Countdown(int seconds)
        {
            this.seconds = seconds;
            timer = new Timer(state => TimeElapsedComplete?.Invoke(new object[] { this.seconds }));
        }

        public void Start()
        {
            timer.Change(seconds * 1000, Timeout.Infinite);
        }
    }

    public interface IMonitorDevice
    {
        bool DeviceValue { get; set; }

        event DeviceActionEventArgs DeviceActionComplete;
    }

    /// <summary>
    /// Watches one device value and raises DeviceActionComplete when it changes.
    /// </summary>
    public class MonitorDevice : IMonitorDevice
    {
        private bool deviceValue;

        public event DeviceActionEventArgs DeviceActionComplete;

        public bool DeviceValue
        {
            get { return deviceValue; }
            set
            {
                if (deviceValue == value)
                    return;
                deviceValue = value;
                DeviceActionComplete?.Invoke(value);
            }
        }
    }
}
