/*
 * Helpers for Base64 text and fixed-width line breaking.
 */
namespace System;

public class RSA_Unit
{
    /// <summary>
    /// Base64 進行編碼
    /// </summary>
    /// <param name="byts"></param>
    /// <returns></returns>
    public static string Base64EncodeBytes(byte[] byts)
    {
        return Convert.ToBase64String(byts);
    }
    /// <summary>
    /// 轉成 byte 陣列
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static byte[] Base64DecodeBytes(string str)
    {
        // Invalid Base64 returns null instead of throwing, so callers must check for null.
        try
        {
            return Convert.FromBase64String(str);
        }
        catch
        { 
            return null;
        }
    }
    /// <summary>
    /// 處理換行
    /// </summary>
    /// <param name="text"></param>
    /// <param name="line"></param>
    /// <returns></returns>
    public static string TextBreak(string text, int line)
    {
        var index = 0;
        var length = text.Length;
        var result = new System.Text.StringBuilder();
        while (index < length)
        {
            if (index > 0)
            {
                result.Append('\n');
            }

            if (index + line >= length)
            {
                result.Append(text.Substring(index));
            }
            else
            {
                result.Append(text.Substring(index, line));
            }

            index = index + line;
        }

        return result.ToString();
    }

}
