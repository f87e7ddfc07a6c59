/*
 * Declares localized message lookup by group and name, returning one string or TableName arrays.
 */
using RalreVel.Core;

namespace RalreVel.Core.Policy
{
    public interface ILocaleMessageManager
    {
        void InitLocale();
        string ComposeMessage(string groupName, string name);
        TableName<string>[] GetDataSource(string groupName);
        TableName<T>[] GetComposeMessages<T>(string groupName, T[] values);
    }
}
