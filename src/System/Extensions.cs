namespace System;

public static class Extensions
{
    /// <summary>
    /// 取出子陣列
    /// </summary>
    public static T[] sub<T>    (this T[] arr, int start, int count)
    {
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
}
