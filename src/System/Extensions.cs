/*
 * Small extension helpers for arrays, streams and SQL column names.
 */
namespace System;

public static class Extensions
{
    /// <summary>
    /// 取出子陣列
    /// </summary>
    public static T[] sub<T>    (this T[] arr, int start, int count)
    {
        // Copies count items starting at start. Indexes past the source end throw
        // IndexOutOfRangeException.
        var sub = new T[count];
        for (int i = 0; i < count; i++)
        {
            sub[i] = arr[start + i];
        }
        return sub;
    }
    /// <summary>
    /// 往串流寫入陣列
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="byts"></param>
    public static void writeAll(this IO.Stream stream, byte[] byts)
    {
        stream.Write(byts, 0, byts.Length);
    }

    /// <summary>
    /// SQL 欄位名稱轉屬性名稱：取最後一個 '.' 之後，底線命名轉為大駝峰（a.USER_NAME -> UserName）
    /// </summary>
    public static string StringToProerty(this string column)
    {
        var name = column.Substring(column.LastIndexOf('.') + 1);
        // Names without an underscore are returned with their case untouched: "a.userName" gives
        // "userName".
        if (!name.Contains('_'))
            return name;
        // Empty parts are dropped, so "A__B" gives "AB".
        return string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => char.ToUpperInvariant(x[0]) + x.Substring(1).ToLowerInvariant()));
    }
}
