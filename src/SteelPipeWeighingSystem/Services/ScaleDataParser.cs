/*
 * Parses one raw scale message into a decimal weight, a unit and a stability flag. The message
 * counts as stable if it contains "ST" or "稳定" anywhere, ignoring case. The weight comes from
 * group 1 of the configured pattern when that pattern matches and the group parses. Otherwise it
 * comes from the first signed number in the text, with the unit read from the characters after it.
 * The unit stays "kg" on the pattern path, and 0 is returned when no number is found.
 */
using System;
using System.Text.RegularExpressions;

namespace SteelPipeWeighingSystem.Services;

/// <summary>
/// 地磅数据解析：支持自定义正则解析重量
/// </summary>
public static class ScaleDataParser
{
    /// <summary>
    /// 解析原始数据中的重量值
    /// </summary>
    /// <param name="data">原始报文</param>
    /// <param name="weightParsePattern">正则表达式，Group1 为重量数字</param>
    /// <param name="unit">解析出的单位</param>
    /// <param name="isStable">是否稳定帧</param>
    /// <returns>解析后的重量</returns>
    public static decimal Parse(string data, string? weightParsePattern, out string unit, out bool isStable)
    {
        unit = "kg";
        isStable = false;
        data = (data ?? "").Trim();

        // 检查常见的稳定标记（仅仅判断，不管正则）
        if (data.Contains("ST", StringComparison.OrdinalIgnoreCase) ||
            data.Contains("稳定", StringComparison.OrdinalIgnoreCase))
        {
            isStable = true;
        }

        // 如果配置了正则表达式，优先用它提取重量数字
        if (!string.IsNullOrWhiteSpace(weightParsePattern))
        {
            try
            {
                // An invalid pattern throws and is caught below. A match without group 1, or a
                // group value that decimal.TryParse rejects under the current culture, falls
                // through to the fallback.
                var match = Regex.Match(data, weightParsePattern);
                if (match.Success && match.Groups.Count > 1)
                {
                    if (decimal.TryParse(match.Groups[1].Value, out decimal val))
                    {
                        return val;
                    }
                }
            }
            catch
            {
                // 正则写错时忽略，走兜底策略
            }
        }

        // 兜底策略：正则抓取第一个浮点数字（带符号）
        var numMatch = Regex.Match(data, @"[+-]?\d+(\.\d+)?");
        // For example, "GS,+0012.50 kg" matches "+0012.50", which gives 12.50, and the rest of the
        // text, "kg", sets the unit.
        if (numMatch.Success && decimal.TryParse(numMatch.Value, out decimal weight))
        {
            // 简单检测单位
            string afterNum = data.Substring(numMatch.Index + numMatch.Length).TrimStart();
            // "kg" is tested before "g" so that a kilogram reading is not labelled as grams.
            if (afterNum.StartsWith("kg", StringComparison.OrdinalIgnoreCase)) unit = "kg";
            else if (afterNum.StartsWith("t", StringComparison.OrdinalIgnoreCase)) unit = "t";
            else if (afterNum.StartsWith("g", StringComparison.OrdinalIgnoreCase)) unit = "g";
            else unit = "kg"; // 默认
            return weight;
        }

        // When the text has no digits, the caller cannot tell this result from a real zero
        // reading.
        return 0m;
    }
}
