/*
 * Copies same-named properties from a source object to a new or given destination by reflection.
 * For each pair of destination and source type, the first copy matches properties on exact type
 * and a writable destination. The matched names are cached in MapDic and later copies replay that
 * list. The IQueryable overload copies each element and returns an in-memory queryable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace System
{
    public class ObjectCopyHelper
    {
        /// <summary>
        /// Key is destination full name, "_", source full name. TryAdd lets two threads copying the
        /// same pair for the first time both build a list; the first one stored is kept.
        /// </summary>
        public static ConcurrentDictionary<string, List<string>> MapDic = new ConcurrentDictionary<string, List<string>>();
        public static D Copy<S, D>(S s) where S : class, new() where D : class, new()
        {
            // A null source returns null, not an empty D.
            if (s == null) { return default(D); }
            D d = new D();
            return Copy<S, D>(s, d);
        }

        public static D Copy<S, D>(S s, D d) where S : class, new() where D : class, new()
        {
            // A null source or destination returns d unchanged, with no properties copied.
            if (s == null || d == null) { return d; }
            try
            {
                // The source uses its runtime type and the destination uses the static D, so a
                // derived source instance gets its own cache entry.
                Type sType = s.GetType();
                Type dType = typeof(D);

                string key = dType.FullName + "_" + sType.FullName;
                if (MapDic.ContainsKey(key))
                {
                    foreach (string p in MapDic[key])
                    {
                        // Replays cached names only; type and writability were checked when the
                        // list was built.
                        dType.GetProperty(p)
                         .SetValue(d, sType.GetProperty(p).GetValue(s));
                    }
                }
                else
                {
                    List<string> mapList = new List<string>();
                    Dictionary<string, TypeAndValue> sourceMap = new Dictionary<string, TypeAndValue>();
                    // Reads every source property up front, including ones that have no match in
                    // the destination.
                    foreach (var p in sType.GetProperties())
                        sourceMap.Add(p.Name, new TypeAndValue { type = p.PropertyType, value = p.GetValue(s) });

                    foreach (var p in dType.GetProperties())
                    {
                        if (sourceMap.Keys.Contains(p.Name))
                        {
                            // Types must be equal exactly: int to int? or int to long is not
                            // copied.
                            if (p.PropertyType == sourceMap[p.Name].type && p.CanWrite)
                            {
                                mapList.Add(p.Name);
                                p.SetValue(d, sourceMap[p.Name].value);
                            }
                        }
                    }
                    // An empty list is cached too, so a pair with no common properties skips
                    // matching later.
                    MapDic.TryAdd(key, mapList);

                }
            }
            catch (Exception ex) { throw ex; }
            return d;
        }

        public static IQueryable<D> Copy<S, D>(IQueryable<S> sList)
            where S : class, new() where D : class, new()
        {
            List<D> dList = new List<D>();
            // Enumerating sList runs the source query once; each element gets a fresh D.
            foreach (S s in sList) { dList.Add(Copy<S, D>(s)); }

            return dList.AsQueryable();
        }

    }

    class TypeAndValue
    {
        public Type type { get; set; }
        public object value { get; set; }
    }
}
