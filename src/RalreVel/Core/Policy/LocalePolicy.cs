/*
 * Turns a list of keys into localized text through ILocaleMessageManager, always looked up under
 * the policy's Name. GetMessages, GetBindOptions, GetSelectOptions and GetComposeMessages map each
 * entry of values through ComposeMessage. GetDataSource and GetDictionary instead return the
 * manager's full list for Name. The protected values field starts as null and is filled only by a
 * derived type; while it is null or empty, the key-based methods return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreVel.Core.DependencyInjection.Policy;
using RalreVel.Core.DependencyInjection.Request;
using RalreVel.Core.Service;

namespace RalreVel.Core.Policy
{
    public class LocalePolicy : IPolicy
    {
        public const string ZH_CN = "zh-cn";
        public const string EN = "en";
        /// <summary>
        /// Name is the group key passed to the manager, so changing it changes which messages every
        /// method finds.
        /// </summary>
        public string Name { get; set; } = typeof(LocalePolicy).Name;
        private readonly IContext context;
        private readonly ILocaleMessageManager localeMessageManager;
        protected object[] values = null;

        public LocalePolicy(IContext context, ILocaleMessageManager localeMessageManager)
        {
            this.context = context;
            this.localeMessageManager = localeMessageManager;
        }

        /// <summary>
        /// Returns null when values is null; otherwise it returns each element's ToString.
        /// </summary>
        public string[] GetValues() => values?.Select(x => x.ToString()).ToArray();

        /// <summary>(key)
        /// 設定當地語系key	
        /// </summary>
        public string[] GetMessages()
        {
            if (values == null || values.Length == 0) return null;
            List<string> result = new List<string>();
            // The foreach casts each object to string, so a non-string element throws
            // InvalidCastException.
            foreach (string item in values)
            {
                result.Add(ComposeMessage(item));
            }
            return result.ToArray();
        }

        public BindOption[] GetBindOptions()
        {
            if (values == null || values.Length == 0) return null;
            List<BindOption> bds = new List<BindOption>();
            foreach (string item in values)
            {
                bds.Add(new BindOption() { BindValue = item, DisplayName = this.ComposeMessage(item) });
            }
            return bds.ToArray();
        }
        public SelectOption[] GetSelectOptions()
        {
            if (values == null || values.Length == 0) return null;
            List<SelectOption> bds = new List<SelectOption>();
            foreach (string item in values)
            {
                bds.Add(new SelectOption() { BindValue = item, DisplayName = this.ComposeMessage(item) });
            }
            return bds.ToArray();
        }
        /// <summary>
        /// A null or empty msgId gives null. A key with no message throws ValidatedException
        /// carrying "locale:{Name}-{msgId}". The message found is used as a format string: for
        /// example, "Total {0}" with p = [5] gives "Total 5".
        /// </summary>
        public string ComposeMessage(string msgId, params object[] p)
        {
            if (string.IsNullOrEmpty(msgId)) return null;
            var msg = localeMessageManager.ComposeMessage(Name, msgId);
            if (string.IsNullOrEmpty(msg))
                throw new ValidatedException(string.Format("locale:{0}-{1}", Name, msgId));
            return string.Format(msg, p);
        }
        /// <summary>
        /// ex: var dds = this.localePolicy.GetDataSource();
        /// @for (int i = 0; i < dds.Length; i++) {
        /// <option value="@dds[i].Value">@dds[i].DisplayName</option>
        /// }
        /// @helper.DropDownListFromDataSource4Display("Status", dds, "-請選擇-", "Sequence", "startDate");
        /// </summary>
        public TableName<string>[] GetDataSource()
        {
            return localeMessageManager.GetDataSource(this.Name);
        }
        /// <summary>
        /// Maps each entry's Value to its DisplayName. A Value that appears twice makes
        /// Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, object> GetDictionary()
        {
            var result = new Dictionary<string, object>();
            var datas = localeMessageManager.GetDataSource(this.Name);
            foreach (var item in datas)
            {
                result.Add(item.Value, item.DisplayName);
            }
            return result;
        }
        /// <summary>
        /// The action runs on the same array that is returned, so it can change entries in place
        /// before the caller sees them.
        /// </summary>
        public TableName<string>[] GetDataSource(Action<TableName<string>[]> action)
        {
            var datas = localeMessageManager.GetDataSource(this.Name);
            if (action != null)
            {
                action(datas);
            }
            return datas;
        }
        /// <summary>([key], msg)
        /// </summary>
        public TableName<T>[] GetComposeMessages<T>()
        {
            if (values == null || values.Length == 0) return null;
            TableName<T> tableName = null;
            List<TableName<T>> tableNames = new List<TableName<T>>();
            foreach (T item in values)
            {
                tableName = new TableName<T>();
                tableName.DisplayName = this.ComposeMessage(item.ToString(), context.GetCulture());
                tableName.Value = item;
                tableNames.Add(tableName);
            }
            return tableNames.ToArray();
        }
    }
}
