/*
 * Turns a list of code strings into localized display text read from .resources files embedded in
 * the assembly of the runtime type. Subclass constructors fill values after this constructor has
 * run. This constructor picks a ResourceManager whose resource name contains the type name plus
 * "_" plus the context culture, and otherwise one containing only the type name. Each
 * ComposeMessage call with a locale picks the resource again for that locale and overwrites rm, so
 * rm is shared state that changes from call to call. The list builders walk values in order and
 * pair each code with its ComposeMessage text.
 */
using RalreVel.Core.DependencyInjection.Policy;
using RalreVel.Core.Service;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System;
using System.IO;
using System.Reflection;
using System.Resources;

namespace System
{
    public class AbstractPolicy : IPolicy
    {
        /// <summary>
        /// Null when no embedded resource name contains the type name; every ComposeMessage
        /// overload then returns null.
        /// </summary>
        public ResourceManager rm = null;
        /// <summary>
        /// Supplies the culture string used whenever a caller gives no explicit locale.
        /// </summary>
        private readonly RalreVel.Core.DependencyInjection.Request.IContext context;
        /// <summary>
        /// Null until a subclass constructor assigns it; the list methods return null while it is
        /// null or empty.
        /// </summary>
        protected string[] values = null;
        public AbstractPolicy(RalreVel.Core.DependencyInjection.Request.IContext context)
        {
            this.context = context;
            // Resources come from the assembly that declares the runtime subclass, not this base
            // class, so each subclass reads its own embedded files.
            string[] resNames = Assembly.GetAssembly(GetType()).GetManifestResourceNames();
            if (resNames != null && resNames.Length > 0)
            {
                // With type YesNoPolicy and culture "en" this is "YesNoPolicy_en". Contains is a
                // substring test, so the first manifest name holding that text wins;
                // GetFileNameWithoutExtension drops the trailing ".resources" to give the base
                // name ResourceManager expects.
                string beginName = GetType().Name + "_" + context.GetCulture();
                if (resNames.Where(x => x.Contains(beginName)).FirstOrDefault() != null)
                    rm = new ResourceManager(Path.GetFileNameWithoutExtension(resNames.Where(x => x.Contains(beginName)).FirstOrDefault()), Assembly.GetAssembly(GetType()));
                else if (resNames.Where(x => x.Contains(GetType().Name)).FirstOrDefault() != null)
                    rm = new ResourceManager(Path.GetFileNameWithoutExtension(resNames.Where(x => x.Contains(GetType().Name)).FirstOrDefault()), Assembly.GetAssembly(GetType()));
            }
        }

        public string[] GetValues()
        {
            return values;
        }

        public string[] GetMessages()
        {
            // Returns null, not an empty array, when there are no values.
            if (values == null || values.Length == 0) return null;
            List<string> rtnList = new List<string>();
            foreach (string s in values)
            {
                // Output keeps the order of values; a code with no resource entry yields a null
                // element.
                rtnList.Add(ComposeMessage(s));
            }
            return rtnList.ToArray();
        }
        public BindOption[] GetBindOptions()
        {
            if (values == null || values.Length == 0) return null;
            List<BindOption> rtnList = new List<BindOption>();
            foreach (string s in values)
            {
                // BindValue keeps the raw code for binding and DisplayName holds the localized
                // text.
                rtnList.Add(new BindOption{BindValue = s, DisplayName = ComposeMessage(s)});
            }
            return rtnList.ToArray();
        }
        public SelectOption[] GetSelectOptions()
        {
            if (values == null || values.Length == 0) return null;
            List<SelectOption> rtnList = new List<SelectOption>();
            foreach (string s in values)
            {
                rtnList.Add(new SelectOption { BindValue = s, DisplayName = ComposeMessage(s) });
            }
            return rtnList.ToArray();
        }

        public string ComposeMessage(string msgId, params object[] p)
        {
            // Resolves to the locale overload that formats with p, using the context culture.
            return ComposeMessage(msgId, context.GetCulture(),p);
        }

        public string ComposeMessage(string msgId)
        {
            return ComposeMessage(msgId, context.GetCulture());
        }

        /// <summary>
        /// Returns null for an empty msgId, when no resource was found at construction, or when the
        /// key is missing. Otherwise placeholders such as {0} are filled from p in order;
        /// string.Format throws FormatException if the text refers to more arguments than p holds.
        /// </summary>
        public string ComposeMessage(string msgId, string locale, params object[] p)
        {
            if (string.IsNullOrEmpty(msgId)) return null;
            if (rm == null) return null;
            // A non-null rm means some name contains the type name, so the fallback branch always
            // finds a resource.
            string[] resNames = Assembly.GetAssembly(GetType()).GetManifestResourceNames();
            string beginName = GetType().Name + "_" + locale;
            if (resNames.Where(x => x.Contains(beginName)).FirstOrDefault() != null)
                rm = new ResourceManager(Path.GetFileNameWithoutExtension(resNames.Where(x => x.Contains(beginName)).FirstOrDefault()), Assembly.GetAssembly(GetType()));
            else
                rm = new ResourceManager(Path.GetFileNameWithoutExtension(resNames.Where(x => x.Contains(GetType().Name)).FirstOrDefault()), Assembly.GetAssembly(GetType()));
            // GetString returns null for a key that is not in the resource.
            var message = rm.GetString(msgId);
            return message == null ? null : string.Format(message, p);
        }

        /// <summary>
        /// Same lookup as the overload above, but formats with no arguments. Braces are still
        /// parsed, so text containing "{0}" throws FormatException.
        /// </summary>
        public string ComposeMessage(string msgId, string locale)
        {
            if (string.IsNullOrEmpty(msgId)) return null;
            if (rm == null) return null;
            string[] resNames = Assembly.GetAssembly(GetType()).GetManifestResourceNames();
            string beginName = GetType().Name + "_" + locale;
            if (resNames.Where(x => x.Contains(beginName)).FirstOrDefault() != null)
                rm = new ResourceManager(Path.GetFileNameWithoutExtension(resNames.Where(x => x.Contains(beginName)).FirstOrDefault()), Assembly.GetAssembly(GetType()));
            else
                rm = new ResourceManager(Path.GetFileNameWithoutExtension(resNames.Where(x => x.Contains(GetType().Name)).FirstOrDefault()), Assembly.GetAssembly(GetType()));
            if (rm == null)
                return null;
            var message = rm.GetString(msgId);
            return message == null ? null : string.Format(message);
        }

        /// <summary>
        /// The values parameter hides the field. Each element's ToString() is the resource key: an
        /// int 3 looks up "3". A null element throws NullReferenceException.
        /// </summary>
        public TableName<T>[] GetTableName<T>(T[] values)
        {
            if (values == null || values.Length == 0) return null;
            TableName<T> tmp = null;
            List<TableName<T>> rtnList = new List<TableName<T>>();
            foreach (T value in values)
            {
                tmp = new TableName<T>();
                tmp.DisplayName = ComposeMessage(value.ToString(), context.GetCulture());
                tmp.Value = value;
                rtnList.Add(tmp);
            }
            return rtnList.ToArray();
        }

        public Dictionary<string, object> GetDictionary()
        {
            if (values == null || values.Length == 0) return null;
            Dictionary<string, object> dicRtn = new Dictionary<string, object>();
            foreach (string s in values)
            {
                // Keys are the codes; a duplicate code in values makes Add throw
                // ArgumentException.
                dicRtn.Add(s, ComposeMessage(s, context.GetCulture()));
            }
            return dicRtn;
        }

        /// <summary>
        /// Localizes the array the caller passes in, not the field, using the context culture.
        /// </summary>
        public TableName<string>[] GetComposeMessages (string[] values)
        {
            if (values == null || values.Length == 0) return null;
            TableName<string> tmp = null;
            List<TableName<string>> rtnList = new List<TableName<string>>();
            foreach (string value in values)
            {
                tmp = new TableName<string>();
                tmp.DisplayName = ComposeMessage(value, context.GetCulture());
                tmp.Value = value;
                rtnList.Add(tmp);
            }
            return rtnList.ToArray();
        }

        /// <summary>
        /// Like the overload above, but with an explicit locale that also replaces rm for later
        /// calls.
        /// </summary>
        public TableName<string>[] GetComposeMessages(string[] values, string locale)
        {
            if (values == null || values.Length == 0) return null;
            TableName<string> tmp = null;
            List<TableName<string>> rtnList = new List<TableName<string>>();
            foreach (string value in values)
            {
                tmp = new TableName<string>();
                tmp.DisplayName = ComposeMessage(value, locale);
                tmp.Value = value;
                rtnList.Add(tmp);
            }
            return rtnList.ToArray();
        }

        /// <summary>
        /// Same as the array overload, applied to the field values.
        /// </summary>
        public TableName<string>[] GetComposeMessages()
        {
            if (values == null || values.Length == 0) return null;
            TableName<string> tmp = null;
            List<TableName<string>> rtnList = new List<TableName<string>>();
            foreach (string value in values)
            {
                tmp = new TableName<string>();
                tmp.DisplayName = ComposeMessage(value, context.GetCulture());
                tmp.Value = value;
                rtnList.Add(tmp);
            }
            return rtnList.ToArray();
        }
    }
}
