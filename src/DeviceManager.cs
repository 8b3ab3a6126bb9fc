/*
 * Keeps one process-wide in-memory cache of devices keyed by serial number. It merges discovery
 * results and status updates into that cache, writes them to the device, capability and
 * group-index tables, and announces each change. Discovery results arrive through
 * DeviceDiscoveryCallback and UpdateDeviceModel. A 5-second timer marks devices that have not been
 * seen as Offline, and TCP connection events and outside callers go through
 * UpdateDeviceStatusInfo. Changes go out as "DeviceStatusChanged" messages and to the callback
 * given to StartSearch. Cache changes are serialized by _updateDeviceModelLock, while restart
 * tracking uses _restartLock and a one-shot 120-second timer per device. Subnet monitoring moves
 * devices that sit outside every local subnet into, and back out of, the discovery IP search list.
 */
using Brireria.Base.Log;
using Base.MessageCenter;
using Brireria.Base.Network;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Discovery;
using Brireria.Core.Device.DAL.DbAccess;
using Brireria.Core.Device.DAL.DBModel;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Util;
using Brireria.Core.Device.Util;
using static brireria.Core.Device.Util.PlatformUtil;

namespace brireria.Core.Device;

/// <summary>
/// Singleton reached through Instance. The private constructor starts DHCP tracking and subscribes
/// to TCP completion events and the "Restarting" message, so these subscriptions exist as soon as
/// Instance is first read.
/// </summary>
public class DeviceManager
{
    //搜索接口 状态更新
    private static DeviceManager _instance;
    /// <summary>
    /// Guards the one-time creation in Instance.
    /// </summary>
    private static readonly object InstanceLock = new object();

    private readonly DhcpManager _dhcpManager = new DhcpManager();
    private readonly SubnetHelper _subnetHelper = new SubnetHelper();
    /// <summary>
    /// Timer interval in milliseconds for DeviceOfflineCheck.
    /// </summary>
    private const double DEVICESTATUSREFRESH = 5000;
    /// <summary>
    /// A device unseen for at least 15 000 ms counts as offline, but only once searching has also
    /// run that long.
    /// </summary>
    private const double DISCONNECTTIME = 15000;
    /// <summary>
    /// A token is dropped when the previous sighting is more than 45 000 ms old.
    /// </summary>
    private const double AUTO_LOGIN_TIME = 45000;
    /// <summary>
    /// Set by StartSearch and cleared by StopSearch. While it is null, DeviceOfflineCheck does
    /// nothing, so offline detection only runs during a search.
    /// </summary>
    private DeviceModelChangeCallback _deviceModelChangeCallback;
    private DeviceActionChangeCallback _deviceActionChangeCallback;
    private readonly DeviceDiscovery _deviceDiscovery = DeviceDiscovery.Instance;
    private readonly DeviceModelDBAccess _deviceModelDBAccess = DeviceModelDBAccess.Instance;
    private readonly DeviceCapabilitiesDBAccess _deviceCapabilitiesDBAccess = DeviceCapabilitiesDBAccess.Instance;
    private readonly DeviceGroupModelDBAccess _deviceGroupModelDBAccess = DeviceGroupModelDBAccess.Instance;


    /// <summary>
    /// Keyed by Sn. Its values are the same mutable objects returned by the query methods, so
    /// in-place updates in UpdateDeviceModel are seen by every holder of a reference.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceModel> _deviceModelDic =
        new ConcurrentDictionary<string, DeviceModel>();

    /// <summary>
    /// Per-serial current action. A serial that is absent reads as DeviceAction.None through
    /// GetDeviceAction.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceAction> _deviceActionDic =
        new ConcurrentDictionary<string, DeviceAction>();

    /// <summary>
    /// Created on the first StartSearch and reused afterwards. StopSearch only stops it.
    /// </summary>
    private System.Timers.Timer _deviceStatusRefreshTimer;
    /// <summary>
    /// UTC start of the current search. It gives a 15-second grace period, so devices loaded from
    /// the database are not marked offline before discovery has had time to see them.
    /// </summary>
    private DateTime? _startSearchTime;

    // 设备重启状态跟踪
    private readonly Dictionary<string, DateTime> _restartingDevices = new Dictionary<string, DateTime>();
    private readonly Dictionary<string, System.Timers.Timer> _deviceRestartTimers = new Dictionary<string, System.Timers.Timer>();
    private readonly object _restartLock = new object();
    private readonly object _updateDeviceModelLock = new object();
    /// <summary>
    /// Restart wait in seconds. After this the device leaves the restart list even if it never
    /// comes back online.
    /// </summary>
    private const int RestartWaitTimeoutSeconds = 120;

    //环境搜索接口 状态更新 登录接口 登录数据维护 分组数据
    private DeviceManager()
    {
        _dhcpManager.StartTracking();

        //tcp连接情况
        TcpConnectManager.Instance.CompleteEvent += TcpConnectStatusRefresh;

        // 订阅设备重启消息
        MessageCenter.Instance.Subscribe("Restarting", OnDeviceRestarting);
    }

    ~DeviceManager()
    {
        _dhcpManager.StopTracking();
        
        // 释放网段监听资源
        _subnetHelper.StopMonitoring();
        _subnetHelper.OnSubnetChanged -= OnSubnetChanged;
        _subnetHelper.Dispose();
        
        // 清理所有重启状态和计时器
        ClearAllRestartingDevices();
        
        // 取消订阅设备重启消息
        MessageCenter.Instance.Unsubscribe("Restarting", OnDeviceRestarting);
    }

    public static DeviceManager Instance
    {
        get
        {
            // Fast path without taking the lock once the instance exists.
            if (_instance != null) return _instance;
            lock (InstanceLock)
            {
                // Checked again inside the lock so two threads that both saw null still create
                // only one instance.
                if (_instance == null)
                {
                    _instance = new DeviceManager();
                }
            }

            return _instance;
        }
    }

    public bool GetUseDefaultUdpSearchListenerPort()
    {
        return _deviceDiscovery.GetUseDefaultUdpSearchListenerPort();
    }

    public void RestartUdpListener(int port)
    {
        _deviceDiscovery.RestartUdpListener(port);
    }

    #region 设备开始搜索时启动监听设备状态是否变化线程

    public void StartSearch(DeviceModelChangeCallback deviceModelChangeCallback)
    {
        // Recorded before the timers start so the offline grace period counts from this call.
        _startSearchTime = DateTime.UtcNow;

        NLogHelper.LogInfo($"设备搜索启动{_deviceModelDic.Count}");

        // Works on a snapshot. Devices flagged IsAppointIp are put back into the discovery IP
        // list, since that list is not restored from the cache otherwise.
        foreach (var deviceModel in _deviceModelDic.Values.ToList())
        {
            if (deviceModel.IsAppointIp)
            {
                AddSearchIps([deviceModel.IpAddress]);
            }
        }

        _deviceModelChangeCallback = deviceModelChangeCallback;
        // Discovery runs with a 3000 ms interval and reports each found device to
        // DeviceDiscoveryCallback.
        _deviceDiscovery.StartSearchTimer(DeviceDiscoveryCallback, 3000);
        if (_deviceStatusRefreshTimer == null)
        {
            _deviceStatusRefreshTimer = new System.Timers.Timer(DEVICESTATUSREFRESH);
            _deviceStatusRefreshTimer.Elapsed += DeviceStatusRefresh;
        }

        _deviceStatusRefreshTimer.Start();
        
        // 订阅网段变化事件
        _subnetHelper.OnSubnetChanged -= OnSubnetChanged;//避免重复订阅
        _subnetHelper.OnSubnetChanged += OnSubnetChanged;
        _subnetHelper.StartMonitoring();
        
        //第一次初始化处理，根据当前网段更新指定IP搜索列表
        _ = Task.Run(async () =>
        {
            try
            {
                await UpdateSearchIpsBySubnetAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"异步更新指定IP搜索列表失败", ex);
            }
        });
    }

    public void StopSearch()
    {
        // Subnet monitoring started by StartSearch keeps running here; only the finalizer stops
        // it.
        _deviceStatusRefreshTimer?.Stop();
        _deviceModelChangeCallback = null;
        _deviceDiscovery.StopSearchTimer();
    }

    public void AddSearchIps(List<string> ips)
    {
        _deviceDiscovery.AddSearchIps(ips);
    }

    public void AddSearchIpRange(string startIp, string endIp)
    {
        _deviceDiscovery.AddSearchIpRange(startIp, endIp);
    }

    public void RemoveSearchIps(List<string> ips)
    {
        _deviceDiscovery.RemoveSearchIps(ips);
    }

    public void StartSearchByIps(DeviceDiscoveryListener deviceDiscoveryListener, string startIp, string endIp)
    {
        _deviceDiscovery.StartSearchByIps(deviceDiscoveryListener, startIp, endIp);
    }

    /// <summary>
    /// 异步版本的根据网段更新指定IP搜索列表
    /// 检测所有不在当前网段的设备，将它们添加到指定IP搜索列表中
    /// </summary>
    private async Task UpdateSearchIpsBySubnetAsync()
    {
        try
        {
            // Both the adapter list and the device list are snapshots taken once per pass.
            var networkInterfaceInfo = SubnetHelper.GetNetworkInterfaceInfo();
            var deviceModels = _deviceModelDic.Values.ToList();
            
            // 没有可用的网卡时跳过网段检测
            if (networkInterfaceInfo.Count == 0)
            {
                NLogHelper.LogInfo("UpdateSearchIpsBySubnet: 没有可用的网卡，跳过网段检测");
                return;
            }
            
            NLogHelper.LogInfo($"UpdateSearchIpsBySubnet: 当前网卡数量: {networkInterfaceInfo.Count}");
            
            List<string> ipsToAdd = new List<string>();
            List<string> ipsToRemove = new List<string>();
            foreach (var device in deviceModels)
            {
                // Devices with a blank IP are skipped entirely.
                if (!string.IsNullOrWhiteSpace(device.IpAddress))
                {
                    bool bIsDeviceInAnySubnet = SubnetHelper.IsDeviceInAnySubnet(device.IpAddress, networkInterfaceInfo);
                    bool deviceInList = _deviceDiscovery.ContainsIp(device.IpAddress);
                    if (!bIsDeviceInAnySubnet)
                    {
                        // 设备不在当前网段，添加到指定IP搜索列表
                        if (!deviceInList)
                        {
                            ipsToAdd.Add(device.IpAddress);
                            NLogHelper.LogInfo(
                                $"设备 {device.AliasName}({device.IpAddress}) 不在当前网段，添加到指定IP搜索");
                        }
                    }
                    else if(!device.IsAppointIp && deviceInList)//回到同网段的设备，从指定IP列表中移除
                    {
                        ipsToRemove.Add(device.IpAddress);
                        NLogHelper.LogInfo($"设备 {device.AliasName}({device.IpAddress}) 回到同网段，从指定IP搜索移除");
                    }
                }
            }

            // 批量添加不在当前网段的设备IP
            if (ipsToAdd.Count > 0)
            {
                AddSearchIps(ipsToAdd);
                NLogHelper.LogInfo($"UpdateSearchIpsBySubnet: 共添加 {ipsToAdd.Count} 个跨网段设备到指定IP搜索，列表如下: {string.Join(", ", ipsToAdd)}");
            }
            
            // 批量移除回到当前网段的设备IP
            if (ipsToRemove.Count > 0)
            {
                RemoveSearchIps(ipsToRemove);
                NLogHelper.LogInfo($"UpdateSearchIpsBySubnet: 共移除 {ipsToRemove.Count} 个回到同网段的设备，列表如下: {string.Join(", ", ipsToRemove)}");
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"UpdateSearchIpsBySubnet失败", ex);
        }
    }

    /// <summary>
    /// 处理网段变化事件
    /// </summary>
    private void OnSubnetChanged(object sender, EventArgs e)
    {
        // Moves the work off the thread that raised the event. Exceptions are logged, not
        // rethrown.
        _ = Task.Run(async () =>
        {
            try
            {
                NLogHelper.LogInfo($"DeviceManager收到网段变化事件，更新指定IP搜索列表");
                await UpdateSearchIpsBySubnetAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"OnSubnetChanged处理失败", ex);
            }
        });
    }

    #endregion

    #region 设备分组数据处理

    public bool AddOrUpdateDeviceGroupModel(DeviceGroupModel deviceGroupModel)
    {
        // 1: 异步线程处理 DeviceGroupIndexEntity 表
        Task.Factory.StartNew(() =>
        {
            DeviceGroupIndexDBAccess.Instance.AddOrUpdate(new DeviceGroupIndexEntity()
            {
                Id = deviceGroupModel.Id,
                OrderIndex = deviceGroupModel.OrderIndex,
            });
        });
        // 2：同步处理 DeviceGroupModelEntity 表
        return _deviceGroupModelDBAccess.AddOrUpdate(DeviceGroupModelConvert.DeviceGroupModelToDB(deviceGroupModel));
    }

    public bool UpdateDeviceGroupModel(List<DeviceGroupModel> deviceGroupModel)
    {
        return _deviceGroupModelDBAccess.Update(DeviceGroupModelConvert.DeviceGroupModelToDB(deviceGroupModel));
    }

    public bool RemoveDeviceGroupModel(string id)
    {
        // 1: 异步线程处理 DeviceGroupIndexEntity 表
        Task.Factory.StartNew(() =>
        {
            DeviceGroupIndexDBAccess.Instance.Delete(x => x.Id == id);
        });
        // 2：同步处理 DeviceGroupModelEntity 表
        return _deviceGroupModelDBAccess.Delete(x => x.Id == id);
    }

    public IEnumerable<DeviceGroupModel> QueryDeviceGroupModels(Func<DeviceGroupModel, bool> predicate)
    {
        var entities = _deviceGroupModelDBAccess.Entities;
        if (entities != null && entities.Any())
        {
            // The index table is read once and then searched linearly per entity to attach each
            // stored order.
            var entityGroups = DeviceGroupIndexDBAccess.Instance.Entities;
            NLogHelper.LogDebug($"Drop 初始化 获取顺序更新分组；数量：{entityGroups.Count()}");
            var info = new List<DeviceGroupModel>();
            foreach (var entity in entities)
            {
                // A group with no index row gets the default value of OrderIndex's type.
                entity.OrderIndex =
                    entityGroups.FirstOrDefault(x => x.Id == entity.Id)?.OrderIndex ?? default;
                info.Add(DeviceGroupModelConvert.DeviceGroupModelByDB(entity));
            }

            // The predicate runs after every stored group has been converted.
            return info.Where(predicate);
        }

        // Returns null, not an empty sequence, when no groups are stored, so callers must check
        // for null.
        return null;
    }

    public IEnumerable<DeviceGroupModel> GetDeviceGroupModels(GroupType groupType)
    {
        // Same as QueryDeviceGroupModels but filtered by GroupType in the query, with no
        // predicate.
        var entities = _deviceGroupModelDBAccess.Select(x => x.GroupType == groupType);
        if (entities != null && entities.Any())
        {
            var entityGroups = DeviceGroupIndexDBAccess.Instance.Entities;
            NLogHelper.LogDebug($"Drop 初始化 获取顺序更新分组；数量：{entityGroups.Count()}");
            var info = new List<DeviceGroupModel>();
            foreach (var entity in entities)
            {
                entity.OrderIndex =
                    entityGroups.FirstOrDefault(x => x.Id == entity.Id)?.OrderIndex ?? default;
                info.Add(DeviceGroupModelConvert.DeviceGroupModelByDB(entity));
            }

            return info;
        }

        return null;
    }

    #endregion
    
    public bool CheckGroupNameExists(DeviceGroupModel deviceGroupModel)
    {
        // A name conflicts only with another Id under the same parent and of the same type, so
        // saving a group under its own name is not a conflict.
        var entities = _deviceGroupModelDBAccess.Select(s =>
            s.Id != deviceGroupModel.Id &&
            s.Pid == deviceGroupModel.Pid &&
            s.Name == deviceGroupModel.Name &&
            s.GroupType == deviceGroupModel.GroupType);
        if (entities.Any())
        {
            return true;
        }

        return false;
    }

    #region 设备数据处理

    public bool AddOrUpdateDeviceModel(DeviceModel deviceModel)
    {
        lock (_updateDeviceModelLock)
        {
            if (deviceModel == null) return false;
            // TryAdd followed by the indexer means the incoming object replaces any cached one and
            // becomes the shared instance.
            if (!_deviceModelDic.TryAdd(deviceModel.Sn, deviceModel))
            {
                _deviceModelDic[deviceModel.Sn] = deviceModel;
            }

            // Persists from the cache, not from the argument, while still holding the lock.
            return SaveDeviceModelBySn(deviceModel.Sn);
        }
    }

    public bool UpdateDeviceModel(List<DeviceModel> deviceModels)
    {
        // A null or empty list returns false without touching the cache or the database.
        if (deviceModels == null || deviceModels.Count == 0) return false;

        lock (_updateDeviceModelLock)
        {
            foreach (var deviceModel in deviceModels)
            {
                if (!_deviceModelDic.TryAdd(deviceModel.Sn, deviceModel))
                {
                    _deviceModelDic[deviceModel.Sn] = deviceModel;
                }
            }

            // Writes only the device table; group-index rows are not updated. Returns false if the
            // access object is null.
            return _deviceModelDBAccess?.Update(DeviceModelConvert.DeviceModelToDB(deviceModels)) ?? false;
        }
    }
    
    public bool AddOrUpdateDeviceModelAndSupportedConfig(DeviceModel deviceModel)
    {
        lock (_updateDeviceModelLock)
        {
            if (deviceModel == null) return false;
            if (!_deviceModelDic.TryAdd(deviceModel.Sn, deviceModel))
            {
                _deviceModelDic[deviceModel.Sn] = deviceModel;
            }

            // The capabilities row is written first, and its result does not affect the return
            // value.
            _deviceCapabilitiesDBAccess.AddOrUpdate(DeviceCapabilitiesModelConvert.ToDbEntity(
                deviceModel.Sn,
                deviceModel.Version,
                deviceModel.SFConfig));
            return SaveDeviceModelBySn(deviceModel.Sn);
        }
    }

    /// <summary>
    /// Not locked by itself, though the locked callers hold _updateDeviceModelLock. Returns false
    /// when the serial is not cached. The background task captures the cached object, so it writes
    /// whatever OrderIndex that object holds when the task runs.
    /// </summary>
    public bool SaveDeviceModelBySn(string sn)
    {
        if (_deviceModelDic.TryGetValue(sn, out var deviceModel))
        {
            //1: 异步处理
            Task.Factory.StartNew(() =>
            {
                DeviceGroupIndexDBAccess.Instance.AddOrUpdate(new DeviceGroupIndexEntity()
                {
                    Id = deviceModel.Sn,
                    OrderIndex = deviceModel.OrderIndex,
                });
            });
            //2：同步处理
            return _deviceModelDBAccess?.AddOrUpdate(DeviceModelConvert.DeviceModelToDB(deviceModel)) ?? false;
        }

        return false;
    }

    public bool RemoveDeviceModelBySn(string sn)
    {
        lock (_updateDeviceModelLock)
        {
            // 1: 异步线程处理 DeviceGroupIndexEntity 表
            Task.Factory.StartNew(() =>
            {
                DeviceGroupIndexDBAccess.Instance.Delete(x => x.Id == sn);
            });
            // 2：同步处理 DeviceModelEntity 表
            _deviceModelDBAccess.Delete(x => x.Sn == sn);

            return _deviceModelDic.TryRemove(sn, out _);
        }
    }

    public List<DeviceModel> InitDeviceModels(List<DeviceType> deviceTypes)
    {
        // Clearing first drops devices that were only in memory, such as discovered but unsaved
        // ones, so the result mirrors the database.
        _deviceModelDic.Clear();
        GetDeviceModelsByDB(deviceTypes);
        // ConcurrentDictionary.Values returns a snapshot, so its Count matches the number of items
        // the loop enumerates.
        var entries = _deviceModelDic.Values; // 字典值的集合
        var result = new List<DeviceModel>(); // 新列表（无旧数据）
        // SetCount makes the list's Count equal to the entry count, so the span covers exactly
        // that many slots, which the loop fills one by one.
        CollectionsMarshal.SetCount(result, entries.Count); // 预分配长度
        var span = CollectionsMarshal.AsSpan(result); // 获取 Span<DeviceModel> 写入视图
        int index = 0;
        foreach (var entry in entries)
        {
            span[index] = entry; // 直接写入预分配的数组
            index++;
        }
        return result;
    }
    
    private void GetDeviceModelsByDB(List<DeviceType> deviceTypes)
    {
        // A null access object leaves everything null and the cache stays empty.
        var deviceModelEntities =
            _deviceModelDBAccess?.Select(x => deviceTypes.Contains(x.DeviceType)).ToList();
        var snList = deviceModelEntities?.Select(x => x.Sn).ToList();
        var deviceCapabilitiesEntityList =
            snList != null ? _deviceCapabilitiesDBAccess.Select(x => snList.Contains(x.Sn)).ToList() : null;

        if (deviceModelEntities != null)
        {
            var entityGroups = DeviceGroupIndexDBAccess.Instance.Entities;
            NLogHelper.LogDebug($"Drop 初始化 获取顺序更新设备；数量：{deviceModelEntities.Count}");
            foreach (var deviceModelEntity in deviceModelEntities)
            {
                deviceModelEntity.OrderIndex =
                    entityGroups.FirstOrDefault(x => x.Id == deviceModelEntity.Sn)?.OrderIndex ?? default;
                var deviceModel = DeviceModelConvert.DeviceModelByDB(deviceModelEntity);
                var deviceCapabilitiesEntity =
                    deviceCapabilitiesEntityList?.FirstOrDefault(x => x.Sn == deviceModel.Sn);

                if (deviceCapabilitiesEntity is not null)
                {
                    // Stored JSON overrides the converted values only when it deserializes to a
                    // non-null object.
                    var sfConfig =
                        iJsonConvert.DeserializeObject<SupportedFunctionConfig>(deviceCapabilitiesEntity.CapabilitiesJson);
                    var version = iJsonConvert
                        .DeserializeObject<FirmwareVersionInfo>(deviceCapabilitiesEntity.VersionJson);
                    if (sfConfig != null) deviceModel.SFConfig = sfConfig;
                    if (version != null) deviceModel.Version = version;
                }

                // TryAdd keeps the first row if two rows share a serial.
                _deviceModelDic.TryAdd(deviceModel.Sn, deviceModel);
            }
        }
    }

    public IEnumerable<DeviceModel> QueryDeviceModels(Func<DeviceModel, bool> predicate)
    {
        // The snapshot of Values is taken at call time, but the predicate runs when the result is
        // enumerated.
        return _deviceModelDic.Values?.Where(predicate);
    }

    public bool QueryDeviceModelsBySn(string sn, out DeviceModel deviceModel)
    {
        return _deviceModelDic.TryGetValue(sn, out deviceModel);
    }

    /**
     * 如果引用类型，例如class，changed为false,则引用，不会触发setter
     * 如果值类型，例如struct，changed为false,如果引用一个地方还会触发setter
     * 只有不加ref，值类型需要设置后才会触发setter
     */
    public void UpdateDeviceStatusInfo(string sn, DeviceUpdateModel updateModel, bool updateDb = true, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
    {
        DeviceModel deviceModel = null;
        DeviceModel oldDeviceModel = null;
        bool storedFieldsChanged = false;
        bool statusChanged = false;
        bool anythingChanged = false;
        bool updateCurrentSelectedDevice = false;
        lock (_updateDeviceModelLock)
        {
            // An unknown serial is ignored without any notification.
            if (!_deviceModelDic.TryGetValue(sn, out deviceModel))
            {
                return;
            }
            NLogHelper.LogDebug("设备更新状态手动：" + sn + " 开始");
            // The copy is taken before any change so subscribers receive a before-and-after pair.
            oldDeviceModel = deviceModel.Copy();
            // A status change is tracked apart from stored fields. A change to status alone is
            // never written to the database here.
            if (updateModel.DeviceStatus.HasValue && updateModel.DeviceStatus != deviceModel.Status)
            {
                deviceModel.Status = updateModel.DeviceStatus.Value;
                statusChanged = true;
            }
           
            if (updateModel.Token != null && updateModel.Token != deviceModel.Token)
            {
                deviceModel.Token = updateModel.Token;
                storedFieldsChanged = true;
            }

            if (updateModel.User != null && updateModel.User != deviceModel.user)
            {
                deviceModel.user = updateModel.User;
                storedFieldsChanged = true;
            }

            if (updateModel.Password != null && updateModel.Password != deviceModel.Password)
            {
                deviceModel.Password = updateModel.Password;
                storedFieldsChanged = true;
            }
            if (updateModel.AutoLogin.HasValue && updateModel.AutoLogin != deviceModel.AutoLogin)
            {
                deviceModel.AutoLogin = updateModel.AutoLogin.Value;
                storedFieldsChanged = true;
                NLogHelper.LogDebug($"设备更新状态手动，自动登录设置ok：{deviceModel.Sn};{deviceModel.AutoLogin} ");
            }
            else
            {
                NLogHelper.LogDebug($"设备更新状态手动，自动登录设置：{deviceModel.Sn};{deviceModel.AutoLogin} ");
            }
            
            
            // Version and SFConfig count as changed whenever supplied, even if equal to the
            // current values, so they always trigger persistence and notifications.
            if (updateModel.FirmwareVersionInfo != null)
            {
                deviceModel.Version = updateModel.FirmwareVersionInfo;
                storedFieldsChanged = true;
            }

            if (updateModel.SfConfigInfo != null)
            {
                deviceModel.SFConfig = updateModel.SfConfigInfo;
                storedFieldsChanged = true;
            }

            // Connection flags count as stored fields. The TCP path passes updateDb false, so they
            // are not written from there.
            if (updateModel.IsSyssetConnected.HasValue && updateModel.IsSyssetConnected != deviceModel.IsSyssetConnected)
            {
                deviceModel.IsSyssetConnected = updateModel.IsSyssetConnected.Value;
                storedFieldsChanged = true;
            }

            if (updateModel.IsBizLogicConnected.HasValue && updateModel.IsBizLogicConnected != deviceModel.IsBizLogicConnected)
            {
                deviceModel.IsBizLogicConnected = updateModel.IsBizLogicConnected.Value;
                storedFieldsChanged = true;
            }

            anythingChanged = storedFieldsChanged || statusChanged;
            updateCurrentSelectedDevice = statusChanged;
            // Example: with updateDb true, a new Token and a new Status are both set. The token
            // causes a database write, while the status only affects notifications.
            if (storedFieldsChanged && updateDb)
            {
                if (statusChanged)
                {
                    NLogHelper.LogDebug($"设备更新状态手动：{deviceModel.Sn};状态{deviceModel.Status}{deviceModel.AutoLogin} [{sourceFilePath}${memberName}:{sourceLineNumber}]");
                }
                // The background writes read the shared object when they run, so they may include
                // changes made after this call.
                TaskAsyncHelper.RunAsync(() => {
                    _deviceModelDBAccess.AddOrUpdate(DeviceModelConvert.DeviceModelToDB(deviceModel));
                    _deviceCapabilitiesDBAccess.AddOrUpdate(DeviceCapabilitiesModelConvert.ToDbEntity(
                        deviceModel.Sn,
                        deviceModel.Version,
                        deviceModel.SFConfig));
                });
            }
            else if (statusChanged)
            {
                NLogHelper.LogDebug($"设备更新状态手动：{deviceModel.Sn};状态{deviceModel.Status}{deviceModel.AutoLogin} [{sourceFilePath}${memberName}:{sourceLineNumber}]");
            }
        }
        // Runs after the lock is released. Restart handling comes first, then both topics are
        // published on the UI dispatcher at Background priority, the per-serial topic before the
        // general one.
        if (anythingChanged && deviceModel != null && oldDeviceModel!= null)
        {
            HandleRestartStatusOnDeviceStatusChanged(deviceModel, oldDeviceModel);
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStatusChanged" + deviceModel.Sn, deviceModel, oldDeviceModel));
                MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStatusChanged", deviceModel, oldDeviceModel));
            }, DispatcherPriority.Background);
        }

        // The search callback fires only for status changes, not for stored-field changes.
        if (updateCurrentSelectedDevice && deviceModel != null)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _deviceModelChangeCallback?.Invoke(deviceModel);
            }, DispatcherPriority.Background);
        }
    }

    #endregion

    #region 设备连接异常

    /// <summary>
    /// One connection result sets only the flag for its login type: true for Success, false for any
    /// other code. Nothing is written to the database.
    /// </summary>
    private void TcpConnectStatusRefresh(string sn, TcpConnectErrorCode tcpConnectError, LoginType loginType)
    {
        DeviceUpdateModel deviceUpdateModel = new DeviceUpdateModel();
        if (loginType == LoginType.BizLogic)
            deviceUpdateModel.IsBizLogicConnected = tcpConnectError == TcpConnectErrorCode.Success;
        else
            deviceUpdateModel.IsSyssetConnected = tcpConnectError == TcpConnectErrorCode.Success;
        UpdateDeviceStatusInfo(sn, deviceUpdateModel, false);
    }

    #endregion

    #region 设备离线

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread.
    /// </summary>
    private void DeviceStatusRefresh(object sender, ElapsedEventArgs e)
    {
        DeviceOfflineCheck();
    }

    private void DeviceOfflineCheck()
    {
        if (_deviceModelChangeCallback == null) return;
        var deviceModels = _deviceModelDic.Values.ToList();
        if (deviceModels.Count == 0) return;
        lock (_updateDeviceModelLock)
        {
            // Example: search began 20 s ago and the device was last seen 16 s ago, so it becomes
            // Offline. If search began only 10 s ago, it stays as it is despite the stale sighting
            // time.
            var needUpdateOffline = deviceModels
                .Where(deviceModel =>
                {
                    if (deviceModel.Status != DeviceStatus.Offline)
                    {
                        //超15s未发现设备，且开始搜索也已超过15s
                        if ((DateTime.UtcNow - deviceModel.TimeOfDiscovery).TotalMilliseconds >= DISCONNECTTIME)
                        {
                            return _startSearchTime != null &&
                                   (DateTime.UtcNow - _startSearchTime.Value).TotalMilliseconds >= DISCONNECTTIME;
                        }
                    }

                    return false;
                }).ToList();
            if (needUpdateOffline.Count == 0) return;

            foreach (var offlineDeviceModel in needUpdateOffline)
            {
                NLogHelper.LogInfo(
                    $"设备离线(超时没有搜到时) {offlineDeviceModel.AliasName} offline {(DateTime.UtcNow - offlineDeviceModel.TimeOfDiscovery).TotalMilliseconds}ms");
                // UpdateDeviceStatusInfo takes the same lock again. This works because Monitor
                // locks are re-entrant on the same thread.
                UpdateDeviceStatusInfo(offlineDeviceModel.Sn,new DeviceUpdateModel(DeviceStatus.Offline), false);
            }
        }
    }

    #endregion

    #region 设备发现

    private void DeviceDiscoveryCallback(DeviceModel deviceModel)
    {
        if (UpdateDeviceModel(deviceModel))
        {
            NLogHelper.LogInfo($"设备更新，对外通知  {deviceModel.Sn} {deviceModel.Status}");
            // Reads the cache rather than the argument, so the callback gets the cached instance,
            // which for a known device is the merged old object.
            _deviceModelChangeCallback?.Invoke(_deviceModelDic[deviceModel.Sn]);
        }
    }

    private bool UpdateDeviceModel(DeviceModel newdeviceModel)
    {
        lock (_updateDeviceModelLock)
        {
            // A known serial is merged into its cached object; the new object itself is then
            // dropped.
            if (_deviceModelDic.TryGetValue(newdeviceModel.Sn, out var deviceModel))
            {
                return UpdateDeviceModel(deviceModel,newdeviceModel);
            }

            // A newly seen device whose address is already in the discovery list is marked
            // IsAppointIp, so StartSearch re-adds it later.
            if (_deviceDiscovery.ContainsIp(newdeviceModel.IpAddress))
            {
                newdeviceModel.IsAppointIp = true;
            }
            
            _deviceModelDic.TryAdd(newdeviceModel.Sn, newdeviceModel);
            // A new device always counts as a change.
            newdeviceModel.TimeOfDiscovery = DateTime.UtcNow;
            return true;
        }
    }

    /// <summary>
    /// Merges discovery data into the cached object in place and returns whether anything changed.
    /// TimeOfDiscovery is refreshed on every call, even when nothing changed.
    /// </summary>
    private bool UpdateDeviceModel(DeviceModel oldDeviceModel, DeviceModel newdeviceModel)
    {
        lock (_updateDeviceModelLock)
        {
            var oldDeviceModelCopy = oldDeviceModel.Copy();
            bool changed = false;

            // IsAppointIp is only ever set here, never cleared.
            if (!oldDeviceModel.IsAppointIp && _deviceDiscovery.ContainsIp(newdeviceModel.IpAddress))
            {
                oldDeviceModel.IsAppointIp = true;
                changed = true;
            }

            if (oldDeviceModel.DisplayHeight != newdeviceModel.DisplayHeight)
            {
                oldDeviceModel.DisplayHeight = newdeviceModel.DisplayHeight;
                changed = true;
            }

            if (oldDeviceModel.DisplayWidth != newdeviceModel.DisplayWidth)
            {
                oldDeviceModel.DisplayWidth = newdeviceModel.DisplayWidth;
                changed = true;
            }

            // MaxWidth and ModelId ignore zero or negative reports, so a packet without them keeps
            // the known values.
            if (oldDeviceModel.MaxWidth != newdeviceModel.MaxWidth && newdeviceModel.MaxWidth > 0)
            {
                oldDeviceModel.MaxWidth = newdeviceModel.MaxWidth;
                changed = true;
            }

            if (newdeviceModel.IpBeans != null && newdeviceModel.IpBeans.Count > 0)
            {
                oldDeviceModel.IpBeans = newdeviceModel.IpBeans;
                var cur = newdeviceModel.IpBeans.FirstOrDefault(x => x.ip == oldDeviceModel.IpAddress);
                var newIp = newdeviceModel.IpBeans.FirstOrDefault(x => x.ip == newdeviceModel.IpAddress);
                if (newIp != null)
                {
                    if (null == cur || (cur.priority > newIp.priority && oldDeviceModel.IpAddress != newdeviceModel.IpAddress))
                    {
                        oldDeviceModel.IpAddress = newdeviceModel.IpAddress;
                        changed = true;
                    }
                }
                else
                {
                    // The reported address is missing from its own list. It is adopted only when
                    // the cached address is missing too, and the list is logged.
                    if (cur == null && oldDeviceModel.IpAddress != newdeviceModel.IpAddress)
                    {
                        oldDeviceModel.IpAddress = newdeviceModel.IpAddress;
                        changed = true;
                    }
                    NLogHelper.LogInfo($"设备更新状态：{newdeviceModel.Sn} 数据中ipList 数据异常 {iJsonConvert.SerializeObject(newdeviceModel.IpBeans)}  curIp {newdeviceModel.IpAddress}");
                }
            }
            else
            {
                NLogHelper.LogDebug($"ipBeans为空，走老逻辑");
                if (oldDeviceModel.IpAddress != newdeviceModel.IpAddress)
                {
                    oldDeviceModel.IpAddress = newdeviceModel.IpAddress;
                    changed = true;
                }
            }

            if (oldDeviceModel.AliasName != newdeviceModel.AliasName)
            {
                oldDeviceModel.AliasName = newdeviceModel.AliasName;
                changed = true;
            }

            // A device that was Offline and is seen again always takes the reported address, even
            // over the priority choice above, and becomes OnlineNotLogged.
            if (oldDeviceModel.Status == DeviceStatus.Offline)
            {
                //设备重新上线
                oldDeviceModel.IpAddress = newdeviceModel.IpAddress;
                oldDeviceModel.Status = DeviceStatus.OnlineNotLogged;
                NLogHelper.LogDebug("设备更新状态：" + oldDeviceModel.Sn + " 离线>>在线未登录");
                changed = true;
            }

            // TimeOfDiscovery still holds the previous sighting here. Example: last seen 50 s ago,
            // 50000 > 45000, so the token is cleared. A pending reboot or reset action clears it
            // regardless of time.
            if (!string.IsNullOrWhiteSpace(oldDeviceModel.Token))
            {
                // 发现当前搜到的token也可能出现异常，过期操作后状态不对。
                if (IsNeedReLogin(oldDeviceModel.Sn)
                    || (Math.Round((DateTime.UtcNow - oldDeviceModel.TimeOfDiscovery).TotalMilliseconds) >
                        AUTO_LOGIN_TIME))
                {
                    oldDeviceModel.Token = null;
                    if (oldDeviceModel.Status != DeviceStatus.OnlineNotLogged)
                    {
                        oldDeviceModel.Status = DeviceStatus.OnlineNotLogged;
                        NLogHelper.LogDebug("设备更新状态：" + oldDeviceModel.Sn + " 离线超过45s>>在线未登录");
                        changed = true;
                    }
                }
            }

            // Promotion needs every condition: HTTPS port 16674, a token, a password,
            // capabilities, a version, no pending action, and support for the current region.
            if (oldDeviceModel.Status == DeviceStatus.OnlineNotLogged
                && oldDeviceModel.TerminalEntrancePortHttps == 16674
                && !string.IsNullOrWhiteSpace(oldDeviceModel.Token)
                && !string.IsNullOrWhiteSpace(oldDeviceModel.Password)
                && oldDeviceModel.SFConfig != null
                && oldDeviceModel.Version != null
                && GetDeviceAction(oldDeviceModel.Sn) == DeviceAction.None 
                && oldDeviceModel.IsSupportCurrentRegion())
            {
                oldDeviceModel.Status = DeviceStatus.OnlineLogged;
                NLogHelper.LogDebug("设备更新状态：" + oldDeviceModel.Sn + " 在线未登录>>在线已登录");
                changed = true;
            }

            // Only logged.
            if (oldDeviceModel.Status == DeviceStatus.OnlineNotLogged
                && !string.IsNullOrWhiteSpace(oldDeviceModel.Password) && oldDeviceModel.AutoLogin)
            {
                NLogHelper.LogInfo("设备更新状态 " + oldDeviceModel.Sn + " will auto login");
            }

            if (oldDeviceModel.TerminalEntrancePortHttps != newdeviceModel.TerminalEntrancePortHttps)
            {
                oldDeviceModel.TerminalEntrancePortHttps = newdeviceModel.TerminalEntrancePortHttps;
                changed = true;
            }

            if (oldDeviceModel.TcpPort != newdeviceModel.TcpPort)
            {
                oldDeviceModel.TcpPort = newdeviceModel.TcpPort;
                changed = true;
            }

            if (oldDeviceModel.SyssetTcpPort != newdeviceModel.SyssetTcpPort)
            {
                oldDeviceModel.SyssetTcpPort = newdeviceModel.SyssetTcpPort;
                changed = true;
            }

            if (oldDeviceModel.FtpPort != newdeviceModel.FtpPort)
            {
                oldDeviceModel.FtpPort = newdeviceModel.FtpPort;
                changed = true;
            }

            if (oldDeviceModel.SyssetFtpPort != newdeviceModel.SyssetFtpPort)
            {
                oldDeviceModel.SyssetFtpPort = newdeviceModel.SyssetFtpPort;
                changed = true;
            }

            if (oldDeviceModel.Privacy != newdeviceModel.Privacy)
            {
                oldDeviceModel.Privacy = newdeviceModel.Privacy;
                changed = true;
            }

            if (oldDeviceModel.Platform != newdeviceModel.Platform)
            {
                oldDeviceModel.Platform = newdeviceModel.Platform;
                changed = true;
            }

            if (oldDeviceModel.ProductName != newdeviceModel.ProductName)
            {
                oldDeviceModel.ProductName = newdeviceModel.ProductName;
                changed = true;
            }

            if (oldDeviceModel.ModelId != newdeviceModel.ModelId && newdeviceModel.ModelId > 0)
            {
                oldDeviceModel.ModelId = newdeviceModel.ModelId;
                changed = true;
            }

            // Refreshed after the token check so the 45-second comparison uses the earlier
            // sighting.
            oldDeviceModel.TimeOfDiscovery = DateTime.UtcNow;
            if (changed)
            {
                NLogHelper.LogInfo("设备更新状态：" + oldDeviceModel.Sn + " 检测到变化发布设备状态变更");

                // Publishes synchronously on the discovery thread while the lock is held, unlike
                // UpdateDeviceStatusInfo, and sends the general topic before the per-serial one.
                _deviceModelDBAccess.UpdateIfExist(DeviceModelConvert.DeviceModelToDB(oldDeviceModel));
                HandleRestartStatusOnDeviceStatusChanged(oldDeviceModel, oldDeviceModelCopy);
                MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStatusChanged",
                    oldDeviceModel, oldDeviceModelCopy));
                MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStatusChanged" + oldDeviceModel.Sn,
                    oldDeviceModel, oldDeviceModelCopy));
            }

            return changed;
        }
    }

    #endregion

    #region 设备行为

    public void UpdateDeviceActionChangeListener(DeviceActionChangeCallback deviceActionChange)
    {
        _deviceActionChangeCallback = deviceActionChange;
    }

    /// <summary>
    /// The action is stored before the UI-thread callback is queued, so GetDeviceAction already
    /// sees it.
    /// </summary>
    public void UpdateDeviceAction(string sn, DeviceAction deviceAction)
    {
        _deviceActionDic[sn] = deviceAction;
        TaskAsyncHelper.ToUiDispatcher(() => { _deviceActionChangeCallback?.Invoke(sn, deviceAction); },
            priority: DispatcherPriority.Normal);
    }

    public DeviceAction GetDeviceAction(string sn)
    {
        return _deviceActionDic.GetValueOrDefault(sn, DeviceAction.None);
    }

    private bool IsNeedReLogin(string sn)
    {
        // These actions mean the device's token must be discarded on the next sighting.
        List<DeviceAction> reLoginActions =
        [
            DeviceAction.Reboot,
            DeviceAction.UpgradeReboot,
            DeviceAction.ScreenReboot,
            DeviceAction.Reset
        ];
        return reLoginActions.Contains(GetDeviceAction(sn));
    }

    #endregion

    #region 设备重启状态管理

    /// <summary>
    /// 处理设备销毁广播，将设备添加到重启监控
    /// </summary>
    private void OnDeviceRestarting(object sender, MessageEventArgs message)
    {
        // Only a non-empty string payload is treated as a serial; anything else is ignored. The
        // device enters the restart list before its action becomes Reboot.
        var deviceSn = message.Data as string;
        if (!string.IsNullOrEmpty(deviceSn))
        {
            AddRestartingDevice(deviceSn);
            // 设置设备操作状态为重启
            UpdateDeviceAction(deviceSn, DeviceAction.Reboot);
        }
    }

    /// <summary>
    /// 处理设备状态变化，检查是否是重启期间的设备上线
    /// </summary>
    private void HandleRestartStatusOnDeviceStatusChanged(DeviceModel deviceModel, DeviceModel oldDeviceModel)
    {
        bool isRestarting = false;
        
        // The lock covers only the lookup; the removal below takes it again.
        lock (_restartLock)
        {
            isRestarting = _restartingDevices.ContainsKey(deviceModel.Sn);
        }

        // 如果设备正在重启且变成可用状态
        if (isRestarting &&
            (deviceModel.Status == DeviceStatus.OnlineLogged || deviceModel.Status == DeviceStatus.OnlineNotLogged))
        {
            NLogHelper.LogInfo($"设备{deviceModel.Sn}重启完成并已上线，从重启列表中移除");
            RemoveRestartingDevice(deviceModel.Sn);
            // 重置设备操作状态为正常
            UpdateDeviceAction(deviceModel.Sn, DeviceAction.None);
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                MessageCenter.Instance.Publish(this, new MessageEventArgs("MainRouterMessage", "", null));
            }, DispatcherPriority.Background);
        }
        // 如果是重启操作且设备离线，将设备添加到重启列表
        else if (GetDeviceAction(deviceModel.Sn) == DeviceAction.Reboot &&
                 deviceModel.Status == DeviceStatus.Offline && 
                 oldDeviceModel.Status != DeviceStatus.Offline)
        {
            NLogHelper.LogInfo($"设备{deviceModel.Sn}重启离线，添加到重启列表中");
            AddRestartingDevice(deviceModel.Sn);
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                MessageCenter.Instance.Publish(this, new MessageEventArgs("MainRouterMessage", "", null));
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// 添加设备到重启监控列表
    /// </summary>
    private void AddRestartingDevice(string deviceSn)
    {
        lock (_restartLock)
        {
            // A serial already listed is ignored, so its 120-second timer is not restarted.
            if (!_restartingDevices.ContainsKey(deviceSn))
            {
                _restartingDevices[deviceSn] = DateTime.Now;
                NLogHelper.LogInfo($"设备{deviceSn}添加到重启列表，启动120秒计时器。当前重启设备数：{_restartingDevices.Count}");
                
                // 启动120秒计时器
                StartDeviceRestartTimer(deviceSn);
            }
        }
    }

    /// <summary>
    /// 从重启监控列表中移除设备
    /// </summary>
    private void RemoveRestartingDevice(string deviceSn)
    {
        lock (_restartLock)
        {
            // The timer is stopped only when the serial was actually listed.
            if (_restartingDevices.Remove(deviceSn))
            {
                // 停止对应的计时器
                StopDeviceRestartTimer(deviceSn);
                NLogHelper.LogInfo($"设备{deviceSn}从重启列表中移除。剩余重启设备数：{_restartingDevices.Count}");
            }
        }
    }

    /// <summary>
    /// 清除所有设备的重启状态和计时器
    /// </summary>
    private void ClearAllRestartingDevices()
    {
        lock (_restartLock)
        {
            // 停止所有计时器
            var timers = new List<System.Timers.Timer>(_deviceRestartTimers.Values);
            foreach (var timer in timers)
            {
                timer.Stop();
                timer.Dispose();
            }

            // 清除状态字典和计时器字典
            _deviceRestartTimers.Clear();
            _restartingDevices.Clear();
            NLogHelper.LogInfo($"已清除所有设备的重启状态和计时器");
        }
    }

    /// <summary>
    /// 启动设备重启计时器
    /// </summary>
    private void StartDeviceRestartTimer(string deviceSn)
    {
        // Re-enters _restartLock when called from AddRestartingDevice, which Monitor allows on the
        // same thread.
        lock (_restartLock)
        {
            // 停止可能已存在的计时器
            if (_deviceRestartTimers.TryGetValue(deviceSn, out var existingTimer))
            {
                existingTimer.Stop();
                existingTimer.Dispose();
            }

            // 使用 System.Timers.Timer，在后台线程池执行，不依赖UI线程（保证前台最小化也能走）
            var timer = new System.Timers.Timer(TimeSpan.FromSeconds(RestartWaitTimeoutSeconds).TotalMilliseconds)
            {
                AutoReset = false
            };

            // Checks membership again because the device may already have come back online.
            // RemoveRestartingDevice then stops and disposes this same timer from inside its
            // handler.
            timer.Elapsed += (s, e) =>
            {
                lock (_restartLock)
                {
                    // 检查设备是否仍在重启列表中
                    if (_restartingDevices.ContainsKey(deviceSn))
                    {
                        NLogHelper.LogInfo($"设备{deviceSn}重启等待120秒超时，从重启列表中移除");
                        RemoveRestartingDevice(deviceSn);
                        // 重置设备操作状态为正常
                        UpdateDeviceAction(deviceSn, DeviceAction.None);
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            MessageCenter.Instance.Publish(this, new MessageEventArgs("MainRouterMessage", "", null));
                        }, DispatcherPriority.Background);
                    }
                }
            };

            // Replaces any earlier entry for the serial, which was disposed above.
            _deviceRestartTimers[deviceSn] = timer;
            timer.Start();
            NLogHelper.LogInfo($"设备{deviceSn}的120秒重启计时器已启动（使用后台线程定时器，不依赖UI线程）");
        }
    }

    /// <summary>
    /// 停止设备重启计时器
    /// </summary>
    private void StopDeviceRestartTimer(string deviceSn)
    {
        lock (_restartLock)
        {
            if (_deviceRestartTimers.TryGetValue(deviceSn, out var timer))
            {
                timer.Stop();
                timer.Dispose();
                _deviceRestartTimers.Remove(deviceSn);
                NLogHelper.LogInfo($"设备{deviceSn}的重启计时器已停止");
            }
        }
    }

    /// <summary>
    /// 检查设备是否正在重启中
    /// </summary>
    public bool IsDeviceRestarting(string deviceSn)
    {
        // Null or empty serials are never considered restarting.
        if (string.IsNullOrEmpty(deviceSn))
            return false;

        lock (_restartLock)
        {
            return _restartingDevices.ContainsKey(deviceSn);
        }
    }
    #endregion
    #region 设备节目关联
    private readonly DeviceRelatedProgramsDataAccess deviceRelatedProgramsDataAccess = DeviceRelatedProgramsDataAccess.Instance;
    /// <summary>
    /// programType defaults to 0. The outcome is only logged and not returned.
    /// </summary>
    public void UpdateDeviceRelatedPrograms(string sn, string programId, int programType = 0)
    {
        var entity = new DeviceRelatedProgramsEntity
        {
            Sn = sn,
            ProgramId = programId,
            ProgramType = programType
        };
        if (deviceRelatedProgramsDataAccess.AddOrUpdateDeviceRelatedProgram(entity))
        {
            NLogHelper.LogInfo("设备关联成功sn:" + sn + ",programId:" + programId);
        }
        else
        {
            NLogHelper.LogInfo("设备关联失败sn:" + sn + ",programId:" + programId);
        }
           
    }

    public DeviceRelatedProgramsEntity QueryDeviceRelatedPrograms(string sn)
    {
        return deviceRelatedProgramsDataAccess.QueryDeviceRelatedProgram(sn);
    }
    #endregion

    #region 语言切换后更新登录状态
    /// <summary>
    /// 语言切换后更新登录状态
    /// </summary>
    public void UpdateLoginStateFromLanguage()
    {
        // Only OnlineLogged devices that fail the region check are moved to OnlineNotLogged. A
        // status-only change is not written to the database by UpdateDeviceStatusInfo, so this
        // updates the cache and sends notifications.
        foreach (var deviceModel in _deviceModelDic.Values)
        {
            if (deviceModel.Status == DeviceStatus.OnlineLogged)
            {
                if (!deviceModel.IsSupportCurrentRegion())
                {
                    UpdateDeviceStatusInfo(deviceModel.Sn, new DeviceUpdateModel(DeviceStatus.OnlineNotLogged),true);
                }
            }
        }
    }
    #endregion
   
}
