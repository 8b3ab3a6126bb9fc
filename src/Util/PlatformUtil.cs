/*
 * Holds the process-wide region code that DeviceModel.IsSupportCurrentRegion compares against,
 * defaulting to the system's current region.
 */
using System.Globalization;

namespace brireria.Core.Device.Util;

public static class PlatformUtil
{
    /// <summary>
    /// 应用当前所在地区代码；语言切换时由应用设置，再调用 DeviceManager.UpdateLoginStateFromLanguage()。
    /// </summary>
    public static string CurrentRegion { get; set; } = RegionInfo.CurrentRegion.TwoLetterISORegionName;
}
