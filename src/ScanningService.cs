/*
 * Runs a single-instance WCF barcode-scanning service that links a database layer with a PLC
 * reached through an OPC server. On construction it parses OPCDeviceSettings.xml into server,
 * channel, group and item settings, connects to the server named "Scale01", and takes the channel
 * whose LineNo is "1". From that channel it creates subscription groups for bucket locks, PLC
 * connection flags and a system heartbeat, plus a write-only group for the scan flag and bucket
 * number. Data-change callbacks update the shared BucketNoLockRealTime and MachineParametersNotify
 * objects, which the service operations read back to clients. WriteBucketNo starts an asynchronous
 * write whose completion either retries on failure or arms two timers that later write both values
 * back to 0, and a gate flag lets only one write be in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BarcodeScanning.Common;
using BarcodeScanning.DAL;
using System.Data;
using System.Xml;
using DeviceOpcNetEx;
using DeviceServiceEx;
using DeviceServiceEx.Device;
using DeviceServiceEx.Handshake;
using System.Timers;
using DeviceServiceEx.NetWork.ReceiveEvent;
using System.ComponentModel;
using System.Collections;
using System.Reflection;
using System.Threading;

namespace BarcodeScanning
{
    /// <summary>
    /// With InstanceContextMode.Single and ConcurrencyMode.Single, WCF routes every client call to
    /// this one instance and dispatches one call at a time; OPC callbacks, timer events and the
    /// background write run on other threads and are not serialized by this setting.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class ScanningService : IScanning, IDisposable
    {
        /// <summary>
        /// Static, so the connection is shared by every instance of the class; Connect assigns it
        /// and DisConnect closes it.
        /// </summary>
        public static IOPCServer IOPCServer;
        /// <summary>
        /// Static settings of the server named "Scale01", chosen by Connect from
        /// listDeviceServicesEx; its channels supply IDeviceChannel.
        /// </summary>
        public static Server<Channel<Group<Item>>> IDeviceService;
        /// <summary>
        /// The channel whose LineNo is "1"; every group here except SystemState is created from it
        /// by name, so it must be set before the InitLoad methods run.
        /// </summary>
        private Channel<Group<Item>> IDeviceChannel;
        private IOPCGroup IOPCGroupRealTime;
        private IOPCGroup IOPCGroupBarcodeCodeScanning;
        /// <summary>
        /// Armed after a successful combined write; when it elapses the scan-OK flag is written
        /// back to 0.
        /// </summary>
        private System.Timers.Timer ScanBarcodeOKTimer;
        /// <summary>
        /// Armed together with ScanBarcodeOKTimer; when it elapses the bucket number is written
        /// back to 0.
        /// </summary>
        private System.Timers.Timer BucketNOTimer;
        private IOPCGroup IOPCGroupPLCConnectionState;
        private IOPCGroup IOPCGroupSystemState;
        /// <summary>
        /// Heartbeat watchdog: restarted by each good SystemState value and, if it runs out, marks
        /// the system state as lost.
        /// </summary>
        private Countdown CountdownSystemState;
        /// <summary>
        /// The configured group named "SystemState", subscribed as a group object rather than by
        /// name through IDeviceChannel.
        /// </summary>
        private Group<Item> OPCSystemGroup;
        /// <summary>
        /// Its DeviceValue is true while heartbeats arrive, and its DeviceActionComplete event
        /// recomputes isConnectionState.
        /// </summary>
        private IMonitorDevice IMonitorDeviceSystemState;

        /// <summary>
        /// Holds the PLC connection flag written by PLCStateDataChangeHandler and returned through
        /// the ISConnection out parameter of each service operation.
        /// </summary>
        MachineParameters MachineParametersNotify = new MachineParameters();
        /// <summary>
        /// Latest lock state of buckets 1 to 6, written by RealTimeDataChangeHandler and read by
        /// reflection in GetBucketLock.
        /// </summary>
        BucketNoLock BucketNoLockRealTime = new BucketNoLock();
        //OPC-网络所连接的状态
        private bool isConnectionState = false;  
        //OPC-扫描旗标写入
        private bool isBarcodeCodeScanning = true; 
        /// <summary>
        /// Guards the test-and-clear of isBarcodeCodeScanning so two callers cannot both start a
        /// write.
        /// </summary>
        private object lockBarcodeCodeScanning = new object();
        /// <summary>
        /// Static, so each construction appends the servers parsed from the XML again; Connect
        /// takes the first entry named "Scale01".
        /// </summary>
        public static List<Server<Channel<Group<Item>>>> listDeviceServicesEx = new List<Server<Channel<Group<Item>>>>();


        string id;
        /// <summary>
        /// A GUID set per instance in the constructor and written to the log, so log lines can be
        /// tied to one instance.
        /// </summary>
        public string ID
        {
            get { return id; }
            set { id = value; }
        }
       
        /// <summary>
        /// Order matters: Connect reads listDeviceServicesEx filled by InitDeviceSetting, the
        /// channel lookup needs IDeviceService from Connect, and the InitLoad methods need
        /// IDeviceChannel and IOPCServer. An exception here, such as the NullReferenceException
        /// when no "Scale01" server is configured, is logged and ends initialization, yet the
        /// constructor still returns normally with later groups uncreated.
        /// </summary>
        public ScanningService()
        {
            try
            {
                this.ID = Guid.NewGuid().ToString();
                ArrayList alist = new ArrayList();
                alist.Add(string.Format("构造函数初始化{0}", this.ID ?? "ID 为空"));
                Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Init");
                InitDeviceSetting();
                Connect();
                // Null when no channel has LineNo "1".
                IDeviceChannel = (from line in IDeviceService.ListItems where line.LineNo == "1" select line).FirstOrDefault();
                // Each InitLoad method has its own try/catch, so one failing does not stop the
                // next from running.
                InitLoadOPCRealTime();
                InitLoadBarcodeCodeScanning();
                InitLoadPLCConnectionState();
            }
            catch(Exception ex)
            {   
                 Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);   
            }
        }
      
        #region 对外服务
        /// <summary>
        /// Returns the barcode's rows from D_BarcodeScan along with the current PLC connection
        /// flag. On any exception the caller gets null and ISConnection false, even if the PLC is
        /// connected.
        /// </summary>
        public DataTable GetBarcodeInfo(string BarcodeNO, out bool ISConnection)
        {
            try
            {
                ISConnection = MachineParametersNotify.isConnection;
                DataTable dt = new D_BarcodeScan().GetBarcodeInfo(BarcodeNO);
                // A DataTable needs a non-empty TableName to be serialized as a WCF return value.
                dt.TableName = "barcode";
                return dt;
            }
            catch (Exception ex)
            {
                ISConnection = false;
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SqlError);
                return null;
            }
        }
        /// <summary>
        /// 添加工件编号到条码表
        /// </summary>
        /// <param name="Barcode"></param>
        /// <param name="BucketNo"></param>
        /// <param name="ISConnection"></param>
        public void AddBarcodeToBucket(string Barcode, string BucketNo, out bool ISConnection)
        {
            // Assigned before the try so the out parameter is set on every path; a database
            // failure is only logged, and the caller cannot tell it from success.
            ISConnection = MachineParametersNotify.isConnection;
            try
            {
                new D_BarcodeScan().AddBarcodeToBucket(Barcode, BucketNo);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SqlError);
            }
        }
        /// <summary>
        /// Builds one entry per bucket by reading the properties BucketNoLock_NO_01 to
        /// BucketNoLock_NO_06 of BucketNoLockRealTime through reflection. A missing or non-bool
        /// property is skipped, so the list can have fewer than six entries, and on exception the
        /// entries gathered so far are returned.
        /// </summary>
        public List<BucketLockType> GetBucketLock(out bool ISConnection)
        {
            ISConnection = MachineParametersNotify.isConnection;
            List<BucketLockType> lstBucketLockType = new List<BucketLockType>();
            try
            {
                Type t = BucketNoLockRealTime.GetType();
                PropertyInfo[] pis = t.GetProperties();
                if (pis != null && pis.Count() > 0)
                {
                    PropertyInfo pi = null;
                    object objBucketNolock = null;
                    // i runs from 1 to 6, so "0" + i gives the suffixes 01 to 06; the same pattern
                    // would give "010" for i = 10, not "10".
                    for (int i = 1; i < 7; i++)
                    {
                        pi = null;
                        pi=pis.FirstOrDefault(x => x.Name == "BucketNoLock_NO_0" + i.ToString());
                        if (pi != null)
                        {
                            objBucketNolock = pi.GetValue(BucketNoLockRealTime, null);
                            // The runtime type name is compared, so only System.Boolean values are
                            // added, with IntKey set to the bucket number.
                            if (objBucketNolock.GetType().Name.ToUpper() == "BOOLEAN")
                            {
                                lstBucketLockType.Add(new BucketLockType() { IntKey = i, BoolValue = (bool)(objBucketNolock) });
                            }
                        }
                    }
                }
                return lstBucketLockType;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SqlError);
                return lstBucketLockType; 
            }

        }
        /// <summary>
        /// The write starts asynchronously, so this returns before the PLC answers; ISConnection is
        /// the flag at call time, and the request is dropped if another write is still pending.
        /// </summary>
        public void WriteBucketNo(int BucketNo, out bool ISConnection)
        {
            ISConnection = MachineParametersNotify.isConnection;
            ScanBarcodeComplete(BucketNo);
        }
        #endregion

        #region 初始化（加载设备数据）
        /// <summary>
        /// 初始化设备配置参数
        /// </summary>
        private void InitDeviceSetting()
        {
            // Expected layout: OPCServer elements holding channel elements, which hold OPCGroup
            // elements, which hold OPCItem elements. An absent attribute leaves that property at
            // its default, and any parse error ends the whole load while keeping whatever was
            // added before it.
            try
            {
                XmlDocument xDoc = new XmlDocument();
                XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
                xmlReaderSettings.IgnoreComments = true;
                // IgnoreComments keeps XML comments out of the child-node lists, since the channel
                // loop below takes every child of a server without checking its name.
                using (XmlReader xReader = XmlReader.Create(AppDomain.CurrentDomain.BaseDirectory + "\\OPCDeviceSettings.xml", xmlReaderSettings))
                    xDoc.Load(xReader);
                XmlElement xRoot = xDoc.DocumentElement;
                XmlNodeList servernode = xRoot.GetElementsByTagName("OPCServer");
                xDoc = null;
                Channel<Group<Item>> channelconfig = null;
                Server<Channel<Group<Item>>> sconfig = null;
                foreach (XmlNode xn in servernode)
                {
                    sconfig = new Server<Channel<Group<Item>>>();
                    sconfig.ListItems = new List<Channel<Group<Item>>>();
                    if (xn.Attributes["ServerIP"] != null)
                        sconfig.RemoteIP = xn.Attributes["ServerIP"].Value;
                    if (xn.Attributes["ServerName"] != null)
                        sconfig.ServerName = xn.Attributes["ServerName"].Value;
                    if (xn.Attributes["DefaultGroupIsActive"] != null)
                        sconfig.DefaultGroupIsActive = Convert.ToBoolean(xn.Attributes["DefaultGroupIsActive"].Value);
                    if (xn.Attributes["DefaultGroupDeadband"] != null)
                        sconfig.DefaultGroupDeadband = Convert.ToSingle(xn.Attributes["DefaultGroupDeadband"].Value);
                    if (xn.Attributes["DefaultGroupUpdateRate"] != null)
                        sconfig.DefaultGroupUpdateRate = Convert.ToInt32(xn.Attributes["DefaultGroupUpdateRate"].Value);
                    if (xn.Attributes["Name"] != null)
                        sconfig.Name = xn.Attributes["Name"].Value;
                    // The server is added before its channels are parsed, so a failure later in
                    // this element still leaves it, partly filled, in the list.
                    listDeviceServicesEx.Add(sconfig);
                    XmlNodeList channels = ((XmlElement)xn).ChildNodes;
                    channelconfig = null;
                    foreach (XmlNode channelnode in channels)
                    {
                        channelconfig = new Channel<Group<Item>>();
                        channelconfig.ListItems = new List<Group<Item>>();
                        if (channelnode.Attributes["LineNo"] != null)
                            channelconfig.LineNo = channelnode.Attributes["LineNo"].Value;
                        if (channelnode.Attributes["Name"] != null)
                            channelconfig.Name = channelnode.Attributes["Name"].Value;
                        sconfig.ListItems.Add(channelconfig);
                        XmlNodeList groups = ((XmlElement)channelnode).ChildNodes;
                        Group<Item> groupconfig = null;
                        foreach (XmlNode item in groups)
                        {
                            // Only OPCGroup children become groups; any other child element is
                            // skipped.
                            switch (item.Name)
                            {
                                case "OPCGroup":
                                    break;
                                default:
                                    continue;
                            }
                            groupconfig = new Group<Item>();
                            groupconfig.ListItems = new List<Item>();
                            if (item.Attributes["UpdateRate"] != null)
                                groupconfig.UpdateRate = Convert.ToInt32(item.Attributes["UpdateRate"].Value);
                            if (item.Attributes["IsSubscribed"] != null)
                                groupconfig.IsSubscribed = bool.Parse(item.Attributes["IsSubscribed"].Value);
                            if (item.Attributes["DataChange"] != null)
                                groupconfig.DataChange = bool.Parse(item.Attributes["DataChange"].Value);
                            if (item.Attributes["Write"] != null)
                                groupconfig.Write = bool.Parse(item.Attributes["Write"].Value);
                            if (item.Attributes["Read"] != null)
                                groupconfig.Read = bool.Parse(item.Attributes["Read"].Value);
                            if (item.Attributes["TransactionID"] != null)
                                groupconfig.TransactionID = Convert.ToInt32(item.Attributes["TransactionID"].Value);
                            if (item.Attributes["Name"] != null)
                                groupconfig.Name = item.Attributes["Name"].Value;

                            if (sconfig != null)
                            {
                                channelconfig.ListItems.Add(groupconfig);
                            }
                            XmlNodeList items = ((XmlElement)item).ChildNodes;
                            Item itemconfig = null;
                            foreach (XmlNode itemnode in items)
                            {
                                // Likewise only OPCItem children become items.
                                switch (itemnode.Name)
                                {
                                    case "OPCItem":
                                        break;
                                    default:
                                        continue;
                                }
                                itemconfig = new Item();
                                if (itemnode.Attributes["ItemID"] != null)
                                    itemconfig.ItemID = itemnode.Attributes["ItemID"].Value;
                                if (itemnode.Attributes["ClientHandle"] != null)
                                    itemconfig.ClientHandle = Convert.ToInt32(itemnode.Attributes["ClientHandle"].Value);
                                if (itemnode.Attributes["ServerHandle"] != null)
                                    itemconfig.ServerHandle = Convert.ToInt32(itemnode.Attributes["ServerHandle"].Value);
                                if (itemnode.Attributes["DecimalDigit"] != null)
                                    itemconfig.DecimalDigit = Convert.ToInt32(itemnode.Attributes["DecimalDigit"].Value);
                                if (itemnode.Attributes["Byte"] != null)
                                    itemconfig.Byte = Convert.ToInt32(itemnode.Attributes["Byte"].Value);
                                if (itemnode.Attributes["Name"] != null)
                                    itemconfig.Name = itemnode.Attributes["Name"].Value;
                                if (itemnode.Attributes["Type"] != null)
                                    itemconfig.Type = itemnode.Attributes["Type"].Value;
                                groupconfig.ListItems.Add(itemconfig);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.System);
            }
        }
        /// <summary>
        /// 连接OPC Server
        /// </summary>
        private void Connect()
        {
            try
            {
                ArrayList alist = new ArrayList();
                alist.Add("OPC Server Connect");
                Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Init");
                // Takes the first configured server named "Scale01"; if none exists IDeviceService
                // is null and the channel lookup in the constructor throws.
                IDeviceService = (from n in listDeviceServicesEx where n.Name == "Scale01" select n).FirstOrDefault();
                IOPCServer = new Server();
                // The shutdown handler only logs; no reconnect is attempted in this class.
                IOPCServer.ServerShutDown += new ServerShutDownArgs(IOPCServer_ServerShutDown);
                bool ret = IOPCServer.ConnectRemoteServer(IDeviceService);
                // A failed connect is only logged; Connect is called only from the constructor, so
                // there is no retry and the InitLoad methods still run against the unconnected
                // server.
                if (!ret)
                {
                    ArrayList alistError = new ArrayList();
                    alistError.Add("OPC Server is shutting down,Please restart your program");
                    Log.GetIns().WriteReadmeLog(alistError, Log.LogType.System, "Init");
                }

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// OPC Server 关闭触发事件
        /// </summary>
        /// <param name="Reason"></param>
        private void IOPCServer_ServerShutDown(string Reason)
        {
            // Only logs; IOPCServer stays assigned and the groups are not rebuilt.
            try
            {
                ArrayList alistError = new ArrayList();
                alistError.Add("OPC Server is shutting down,Please restart your program");
                Log.GetIns().WriteReadmeLog(alistError, Log.LogType.System, "Init");
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// 释放OPC资源 
        /// </summary>
        public void DisConnect()
        {
            // IOPCServer is static, so disconnecting here ends the connection for any other
            // instance that shares it.
            try
            {
                if (IOPCServer != null)
                {
                    ArrayList alist = new ArrayList();
                    alist.Add("OPC Server DisConnect");
                    Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Init");
                    IOPCServer.DisConnectRemoteServer();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        #endregion

        #region 实时数据采集（桶号锁定与解锁）
        /// <summary>
        /// 实时数据组初始化
        /// </summary>
        private void InitLoadOPCRealTime()
        {
            try
            {
                // Creates the configured group named "RealTime" from IDeviceChannel, with
                // RealTimeDataChangeHandler as its data-change callback.
                IOPCGroupRealTime = IOPCServer.CreateGroup(IDeviceChannel, "RealTime", RealTimeDataChangeHandler);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// 桶号锁定与解锁状态监控
        /// </summary>
        public void RealTimeDataChangeHandler(object subscriptionHandle, object requestHandle, DeviceServiceEx.Device.Item[] values)
        {
            // Maps ClientHandle 1 to 6 onto BucketNoLock_NO_01 to BucketNoLock_NO_06. A value is
            // taken only when ResultID is true and the quality text is "good" in any letter case;
            // otherwise the bucket keeps its last value, and other handles are ignored.
            try
            {
                if (values != null)
                {
                    foreach (Item item in values)
                    {
                        switch(item.ClientHandle)
                        {
                            case 1:
                                if(item.ResultID && item.Quality.ToLower() == "good")
                                {
                                   BucketNoLockRealTime.BucketNoLock_NO_01=item.BooleanValue;                            
                                }
                                break;
                            case 2:
                                  if(item.ResultID && item.Quality.ToLower() == "good")
                                {
                                   BucketNoLockRealTime.BucketNoLock_NO_02=item.BooleanValue;                            
                                }
                                break;
                            case 3:
                                if(item.ResultID && item.Quality.ToLower() == "good")
                                {
                                   BucketNoLockRealTime.BucketNoLock_NO_03=item.BooleanValue;                            
                                }
                                break;
                            case 4:
                                  if(item.ResultID && item.Quality.ToLower() == "good")
                                {
                                   BucketNoLockRealTime.BucketNoLock_NO_04=item.BooleanValue;                            
                                }
                                break;
                            case 5:
                                if(item.ResultID && item.Quality.ToLower() == "good")
                                {
                                   BucketNoLockRealTime.BucketNoLock_NO_05=item.BooleanValue;                            
                                }
                                break;
                            case 6:
                                  if(item.ResultID && item.Quality.ToLower() == "good")
                                {
                                   BucketNoLockRealTime.BucketNoLock_NO_06=item.BooleanValue;                            
                                }
                                break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        #endregion

        #region 网络连接状态及PLC连接状态监控
        /// <summary>
        /// PLC状态初始化
        /// </summary>
        private void InitLoadPLCConnectionState()
        {
            try
            {
                // PLCState callbacks set MachineParametersNotify.isConnection.
                IOPCGroupPLCConnectionState = IOPCServer.CreateGroup(IDeviceChannel, "PLCState", PLCStateDataChangeHandler);
                OPCSystemGroup = (from n in IDeviceChannel.ListItems where n.Name == "SystemState" select n).FirstOrDefault();
                // The watchdog is constructed with 3 and started before the SystemState group
                // exists, so it runs out unless a heartbeat arrives in time after startup.
                CountdownSystemState = new Countdown(3);
                CountdownSystemState.TimeElapsedComplete += new DeviceServiceEx.NetWork.ReceiveEvent.CountdownEventArgs(CountdownSystemState_TimeElapsedComplete);
                CountdownSystemState.Start();
                // DeviceActionComplete on this monitor recomputes isConnectionState from
                // DeviceValue and the PLC flag.
                IMonitorDeviceSystemState = IOPCServer.CreateMonitor("SystemState");
                IMonitorDeviceSystemState.DeviceActionComplete += new DeviceServiceEx.NetWork.ReceiveEvent.DeviceActionEventArgs(IMonitorDeviceSystemState_DeviceActionComplete);
                // This overload takes the SystemState group object found above instead of a
                // channel and a group name.
                IOPCGroupSystemState = IOPCServer.CreateGroup(OPCSystemGroup, SystemDataChangeHandler);

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

       /// <summary>
        /// 系统状态监控
        /// </summary>
        public void SystemDataChangeHandler(object subscriptionHandle, object requestHandle, DeviceServiceEx.Device.Item[] values)
        {
            // Any good read of handle 1 counts as a heartbeat whatever its value: it marks the
            // monitor alive and restarts the countdown, so
            // CountdownSystemState_TimeElapsedComplete fires only after a gap with no good values.
            try
            {
                if (values != null)
                {
                    foreach (Item item in values)
                    {
                        switch (item.ClientHandle)
                        {
                            case 1:
                                if (item.ResultID && item.Quality.ToLower() == "good")
                                {
                                    IMonitorDeviceSystemState.DeviceValue = true;
                                    CountdownSystemState.Start();
                                }
                                break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 心跳回调触发事件
        /// </summary>
        public void PLCStateDataChangeHandler(object subscriptionHandle, object requestHandle, DeviceServiceEx.Device.Item[] values)
        {
            // Handle 1 gives the connection flag directly and handle 2 gives its inverse, so
            // whichever good value arrives last decides isConnection; for example handle 2 reading
            // false sets it true.
            try
            {
                if (values != null)
                {
                    foreach (Item item in values)
                    {
                        switch (item.ClientHandle)
                        {
                            case 1:
                                if (item.ResultID && item.Quality.ToLower() == "good")
                                {
                                    MachineParametersNotify.isConnection = item.BooleanValue;
                                }
                                break;
                            case 2:
                                if (item.ResultID && item.Quality.ToLower() == "good")
                                {
                                    MachineParametersNotify.isConnection = !item.BooleanValue;
                                }
                                break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);               
            }
        }
        /// <summary>
        /// 协议沟通倒计时完成
        /// </summary>
        private void CountdownSystemState_TimeElapsedComplete(object[] ActionEventArgs)
        {
            // Runs when no heartbeat came in time: marks the monitor down, logs a disconnect and
            // restarts the countdown, so the log line repeats each period until heartbeats resume.
            try
            {
                IMonitorDeviceSystemState.DeviceValue = false;
                ArrayList alist = new ArrayList();
                alist.Add("OPC连接断线");
                Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Connection");
                CountdownSystemState.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// 协议沟通状态改变触发事件
        /// </summary>
        private void IMonitorDeviceSystemState_DeviceActionComplete(object ActionEventArgs)
        {
            // isConnectionState is true only when both the heartbeat monitor and the PLC flag are
            // true; either one being false gives false.
            try
            {
                if (IMonitorDeviceSystemState.DeviceValue && MachineParametersNotify.isConnection)
                {
                    ArrayList alist = new ArrayList();
                    alist.Add("OPC 连接状态改变:True");
                    Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Connection");
                    isConnectionState = true;
                }
                else
                {
                    ArrayList alist = new ArrayList();
                    alist.Add("OPC 连接状态改变:False");
                    Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Connection");
                    isConnectionState = false;
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);          
            }
        }
        #endregion

        #region 桶号锁定与解锁 / 条码扫描成功/桶号
        private void InitLoadBarcodeCodeScanning()
        {
            try
            {
                // No data-change callback is given, since this group is used only for writes;
                // results arrive through AsyncWriteComplete.
                IOPCGroupBarcodeCodeScanning = IOPCServer.CreateGroup(IDeviceChannel, "BarcodeCodeScanning", null);
                IOPCGroupBarcodeCodeScanning.AsyncWriteComplete += IOPCGroupBarcodeCodeScanning_AsyncWriteComplete;
                // System.Timers.Timer raises Elapsed on a thread-pool thread and, with the default
                // AutoReset, repeatedly; the Elapsed handlers stop each timer to make every run
                // one-shot.
                BucketNOTimer = new System.Timers.Timer();
                BucketNOTimer.Enabled = false;
                // The bucket number is cleared 8000 ms after a successful combined write, later
                // than the scan-OK flag at 2000 ms.
                BucketNOTimer.Interval = 8000;  
                BucketNOTimer.Elapsed += BucketNOTimer_Elapsed;
                ScanBarcodeOKTimer = new System.Timers.Timer();
                ScanBarcodeOKTimer.Enabled = false;
                ScanBarcodeOKTimer.Interval = 2000;  
                ScanBarcodeOKTimer.Elapsed += ScanBarcodeOKTimer_Elapsed;

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
       
        /// <summary>
        /// 扫描成功后写旗标和桶号
        /// </summary>
        /// <param name="BucketNO"></param>
        private void ScanBarcodeComplete(int BucketNO)
        {
            try
            {
                // Two keys make a combined "Scan Bucket" write; if it fails, the completion
                // handler recovers BucketNO from the transaction ID to retry.
                Dictionary<string, int> dicValue = new Dictionary<string, int>();
                dicValue.Add("BarcodeScanningOK",1);
                dicValue.Add("BucketNo", BucketNO);
                ArrayList alist = new ArrayList();
                alist.Add(string.Format("扫描完成写入旗标和桶号{0}", BucketNO));
                Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                BarcodeCodeScanningWrite(dicValue);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// 写入扫描成功旗标/桶号控制
        /// </summary>
        /// <param name="dicValue"></param>
        public void BarcodeCodeScanningWrite(Dictionary<string, int> dicValue)
        {
            // Only one write can be pending: a request made while isBarcodeCodeScanning is false
            // is logged and dropped rather than queued, so a timer reset that fires during another
            // write is lost.
            try
            {
                lock (lockBarcodeCodeScanning)
                {
                    if(!isBarcodeCodeScanning)
                    {
                        ArrayList alist = new ArrayList();
                        alist.Add("获写入扫描旗标过程中........");
                        Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                        return;
                    }
                    isBarcodeCodeScanning = false;
                }
                // RunWorkerAsync returns at once, so the caller returns before the OPC write is
                // even issued.
                using (BackgroundWorker bw = new BackgroundWorker())
                {
                    bw.DoWork += (send, args) =>
                    {
                        try
                        {
                            // Items are built in the dictionary's key order, each matched by name
                            // to a configured item of the group to get its ClientHandle; a key
                            // with no matching item leaves a null slot in the array.
                            Item[] items = new Item[dicValue.Count];
                            for (int n = 0; n < dicValue.Keys.Count; n++)
                            {
                                foreach (Item item in IOPCGroupBarcodeCodeScanning.DeviceGroup.ListItems)
                                {
                                    if (dicValue.Keys.ElementAt(n) == item.Name)
                                    {
                                        items[n] = new Item();
                                        items[n].ClientHandle = item.ClientHandle;
                                        items[n].Value = dicValue.Values.ElementAt(n);
                                        break;
                                    }
                                }
                            }
                            string strText = "";
                            // The transaction ID records what was written so the completion
                            // handler can tell writes apart. With a group TransactionID of 100, a
                            // bucket-only write uses 101, a scan-only write uses 102, and a
                            // combined write for bucket 3 uses 100 + 3 + 10 = 113.
                            int trHandle = IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID;
                            if (dicValue.Count > 1)
                            {
                                strText = "Scan Bucket";
                                if (dicValue.ContainsKey("BucketNo"))
                                {
                                    trHandle = IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID + dicValue["BucketNo"] + 10;
                                }
                                else
                                {
                                    trHandle = IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID;
                                }
                            }
                            else if (dicValue.ContainsKey("BucketNo"))
                            {
                                strText = "Bucket";
                                trHandle = IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID + 1;
                            }
                            else if (dicValue.ContainsKey("BarcodeScanningOK"))
                            {
                                strText = "Scan";
                                trHandle = IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID + 2;
                            }
                            ArrayList alist = new ArrayList();
                            alist.Add(string.Format("开始写入扫描旗标{0}", strText));
                            Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                            // The flag was cleared at the gate. It is set back in the
                            // completion handler or in the catch blocks, so a write that throws
                            // does not leave the gate closed.
                            IOPCGroupBarcodeCodeScanning.AsyncWrite(items, trHandle);
                            ArrayList alist1 = new ArrayList();
                            alist1.Add(string.Format("写入扫描旗标{0}结束", strText));
                            Log.GetIns().WriteReadmeLog(alist1, Log.LogType.System, "Barcode");
                        }
                        catch (Exception ex)
                        {
                            isBarcodeCodeScanning = true;
                            Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                        }
                    };
                    bw.RunWorkerCompleted += (send, args) =>
                    {
                        bw.Dispose();
                    };
                    bw.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                isBarcodeCodeScanning = true;
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// 异步写入完成触发事件
        /// </summary>
        private void IOPCGroupBarcodeCodeScanning_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            // The gate is reopened first so the retry writes below are not dropped by it.
            try
            {
                isBarcodeCodeScanning = true;
                int trHandle = 0;
                // If the handle is not numeric, trHandle stays 0 and the combined "Scan Bucket"
                // branch handles it.
                int.TryParse(requestHandle.ToString(), out trHandle);
                // Success means a non-null result with no item whose ResultID is false; an empty
                // array also counts as success.
                if (ItemValues != null && ItemValues.Where(v => v.ResultID == false).Count() == 0)
                {
                    //01-成功
                    ArrayList alist1 = new ArrayList();
                    alist1.Add("写入扫描旗标成功");
                    Log.GetIns().WriteReadmeLog(alist1, Log.LogType.System, "Barcode");
                    // The two reset handles (TransactionID + 1 and + 2) only log; any other handle
                    // is taken as a combined write and arms both reset timers.
                    if (trHandle == IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID + 1)
                    {
                        ArrayList alist = new ArrayList();
                        alist.Add("桶号复位成功  Bucket");
                        Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                    }
                    else if (trHandle == IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID + 2)
                    {
                        ArrayList alist = new ArrayList();
                        alist.Add("扫描完成旗标复位成功 Scan");
                        Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                    }
                    else
                    {
                        ArrayList alist = new ArrayList();
                        alist.Add("扫描成功，写入桶号和扫描完成旗标成功 Scan Bucket");
                        Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                        ScanBarcodeOKCountdown();
                        BucketNOTimerCountdown();
                    }
                }
                else
                {
                    //02-失败
                    ArrayList alist = new ArrayList();
                    alist.Add("写入扫描旗标失败");
                    Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                    // A failed write is resent with the values decoded from the transaction ID:
                    // single-key writes made by this class are always resets to 0, and a combined
                    // write recovers its bucket, for example 113 - 10 - 100 = 3.
                    if (trHandle == IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID + 1)
                    {
                        //写桶号失败重写
                        Dictionary<string, int> dicValue = new Dictionary<string, int>();
                        dicValue.Add("BucketNo", 0);
                        BarcodeCodeScanningWrite(dicValue);

                    }
                    else if (trHandle == IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID + 2)
                    {
                        //写扫描OK失败，重写设置为0
                        Dictionary<string, int> dicValue = new Dictionary<string, int>();
                        dicValue.Add("BarcodeScanningOK", 0);
                        BarcodeCodeScanningWrite(dicValue);

                    }
                    else
                    {
                        //写桶号和扫描OK失败，重写OK置1和桶号
                        Dictionary<string, int> dicValue = new Dictionary<string, int>();
                        dicValue.Add("BarcodeScanningOK", 1);
                        dicValue.Add("BucketNo", trHandle - 10 - IOPCGroupBarcodeCodeScanning.DeviceGroup.TransactionID);
                        BarcodeCodeScanningWrite(dicValue);

                    }
                }
            }
            catch (Exception ex)
            {
                isBarcodeCodeScanning = true;
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// 扫描成功旗标倒计时启动
        /// </summary>
        private void ScanBarcodeOKCountdown()
        {

            try
            {
                ArrayList alist = new ArrayList();
                alist.Add("扫描旗标倒计时开始 Scan");
                Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                // Stop then Start restarts the full 2000 ms interval, so a new scan during a
                // pending countdown postpones the reset.
                ScanBarcodeOKTimer.Stop();
                ScanBarcodeOKTimer.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// 扫描成功旗标于指定时间后置0
        /// </summary>
        private void ScanBarcodeOKTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {

                // Stopped first because with AutoReset it would otherwise fire again every 2000
                // ms.
                ScanBarcodeOKTimer.Stop();
                ArrayList alist = new ArrayList();
                alist.Add("扫描旗标倒计时结束 Scan ");
                Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                Dictionary<string, int> dicValue = new Dictionary<string, int>();
                dicValue.Add("BarcodeScanningOK", 0);
                BarcodeCodeScanningWrite(dicValue);

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }


        /// <summary>
        /// 桶号写入倒计时启动
        /// </summary>
        private void BucketNOTimerCountdown()
        {
            try
            {
                ArrayList alist = new ArrayList();
                alist.Add("扫描桶号倒计时开始 Bucket");
                Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                // Restarting works as for the scan timer, postponing the bucket reset by a full
                // 8000 ms.
                BucketNOTimer.Stop();
                BucketNOTimer.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        private void BucketNOTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stopped to make the run one-shot; the reset write below is dropped if another
                // write is still pending at that moment.
                BucketNOTimer.Stop();
                ArrayList alist = new ArrayList();
                alist.Add("扫描桶号倒计时结束 Bucket");
                Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Barcode");
                Dictionary<string, int> dicValue = new Dictionary<string, int>();
                dicValue.Add("BucketNo", 0);
                BarcodeCodeScanningWrite(dicValue);       
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        #endregion
        
        #region IDisposable 成员和Destory
        /// <summary>
        /// 释放OPCServer 资源
        /// </summary>
        public void Dispose()
        {
            // Dispose logs and disconnects; the finalizer below only logs, so the OPC connection
            // is closed only when Dispose is called.
            ArrayList alist = new ArrayList();
            alist.Add("执行了Dispose");
            Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Init");
            DisConnect();
        }
        ~ScanningService()
        {
            ArrayList alist = new ArrayList();
            alist.Add("执行了析构");
            Log.GetIns().WriteReadmeLog(alist, Log.LogType.System, "Init");
        }
        #endregion
    }
}
