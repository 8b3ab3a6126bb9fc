/*
 * Wraps Newtonsoft.Json with default settings: serialization passes straight through, and
 * deserialization never throws.
 */
using Brireria.Base.Log;
using Newtonsoft.Json;

namespace Brireria.Base.Utils.Helper;

public static class iJsonConvert
{
    public static string SerializeObject(object value)
    {
        return JsonConvert.SerializeObject(value);
    }

    /// <summary>
    /// 空文本或无法解析的文本返回 default 并记录日志，不抛异常。
    /// </summary>
    public static T DeserializeObject<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            NLogHelper.LogDebug($"JSON 为空，无法解析为 {typeof(T).Name}");
            return default;
        }

        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"JSON 解析为 {typeof(T).Name} 失败: {json}", ex);
            // For a value type T this is its zero value, which callers cannot tell apart from a
            // genuinely parsed zero.
            return default;
        }
    }
}
