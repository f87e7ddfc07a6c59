/*
 * Converts between DataTable rows and lists of plain objects by matching column names to property
 * names through reflection. ConvertToList reads each row into a new T. The ToDataTable overloads
 * build one column per public property and one row per item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace RalreVel.Core.Utility
{
    /// <summary>
    /// DataTable 轉換器
    /// </summary>
    public class DataTableConvertor
    {
        /// <summary>
        /// DataTable 轉 List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static List<T> ConvertToList<T>(DataTable dt) where T : new()
        {
            var temp = new List<T>();

            // Null or row-less tables give an empty list, not null.
            if (dt == null || dt.Rows.Count == 0)
            {
                return temp;
            }

            // Read-only properties are dropped here, since SetValue on them would fail.
            IEnumerable<PropertyInfo> properties = typeof(T).GetProperties().Where(u => u.CanWrite);
            temp = ConvertToEntity<T>(dt, properties);

            return temp;
        }

        private static List<T> ConvertToEntity<T>(DataTable dt, IEnumerable<PropertyInfo> properties) where T : new()
        {
            var temp = new List<T>();

            foreach (DataRow row in dt.Rows)
            {
                // Reading a deleted row's values throws, so such rows are skipped.
                if (row.RowState == DataRowState.Deleted)
                    continue;

                T item = new T();
                foreach (PropertyInfo property in properties)
                {
                    string key = property.Name;
                    // DataColumnCollection.Contains ignores case, so a property Name also matches
                    // a column "NAME". Properties with no matching column keep their default
                    // value.
                    if (!dt.Columns.Contains(key))
                        continue;

                    object value = row[key];
                    if (value != DBNull.Value)
                    {
                        // The value is assigned without conversion, so the column's type must be
                        // assignable to the property. An Int64 column cannot fill an Int32
                        // property.
                        property.SetValue(item, value);
                    }
                }
                temp.Add(item);
            }

            return temp;
        }
        /// <summary>
        /// IList 轉 DataTable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public static DataTable ToDataTable<T>(IList<T> list)
        {
            return ToDataTable<T>(list, false);
        }

        public static DataTable ToDataTable<T>(IList<T> list, bool blankOption)
        {
            var tb = typeof(T);
            var dt = new DataTable();
            tb.GetProperties()
                .ToList()
                .ForEach(propInfo => dt.Columns.Add(propInfo.Name, Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType));

            // When set, an empty row is placed before all data rows.
            if (blankOption)
            {
                var row = dt.NewRow();
                dt.Rows.Add(row);
            }

            foreach (var item in list)
            {
                var row = dt.NewRow();

                tb.GetProperties()
                    .ToList()
                    .ForEach(propInfo => row[propInfo.Name] = propInfo.GetValue(item, null) ?? DBNull.Value);

                dt.Rows.Add(row);
            }
            return dt;
        }
        /// <summary>
        /// 轉換陣列為 DataTable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public static DataTable ToDataTable<T>(T[] list)
        {
            Type tb = typeof(T);
            DataTable dt = new DataTable();
            tb.GetProperties().ToList().ForEach(propInfo => dt.Columns.Add(propInfo.Name, Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType));

            // Unlike the IList overload this one has no blank-row option; a null array throws
            // here.
            foreach (var item in list)
            {
                DataRow row = dt.NewRow();

                tb.GetProperties()
                    .ToList()
                    .ForEach(propInfo => row[propInfo.Name] = propInfo.GetValue(item, null) ?? DBNull.Value);

                dt.Rows.Add(row);
            }
            return dt;
        }
    }
}
