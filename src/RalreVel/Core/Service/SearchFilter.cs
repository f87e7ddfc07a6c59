/*
 * Models search options for the UI and turns submitted filters into SQL conditions. SearchCriteria
 * collects Selection groups, each a key with its BindOption list. The two constructors seed the
 * groups with the operator and type options from their policies. SearchFilter holds one submitted
 * condition. ComposeWhereClause joins the filters into " and ..." fragments, using the static
 * quoting helpers to escape text, list and number values before they are inlined into the SQL
 * text.
 */
using RalreVel.Core.DependencyInjection.Form;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RalreVel.Core.Service
{
    public class SearchCriteria
    {
        public SearchCriteria(IServiceProvider serviceProvider)
        {

            // Each policy's options are added only if non-empty, since Add ignores empty arrays.
            Add(KEY_FILTER_OPERATOR, SearchFilterOperatorPolicy.GetInstance(serviceProvider).GetBindOptions());
            Add(KEY_FILTER_TYPE, SearchFilterTypePolicy.GetInstance(serviceProvider).GetBindOptions());
        }

        public SearchCriteria(IServiceProvider serviceProvider, Selection[] selections)
        {
            // Caller-supplied selections come first; the operator and type groups are appended
            // after them.
            Selections = selections;
            Add(KEY_FILTER_OPERATOR, SearchFilterOperatorPolicy.GetInstance(serviceProvider).GetBindOptions());
            Add(KEY_FILTER_TYPE, SearchFilterTypePolicy.GetInstance(serviceProvider).GetBindOptions());
        }
        public const String KEY_FILTER_COLUMN = "filter_column";
        public const String KEY_FILTER_OPERATOR = "filter_operator";
        public const String KEY_FILTER_TYPE = "filter_type";
        public Selection[] Selections { get; set; }

        /// <summary>
        /// Copies the current array, appends one Selection and replaces the array, so earlier
        /// references to Selections keep the old contents. Keys are not checked for duplicates, so
        /// adding the same key twice gives two groups. Null or empty bindOptions leave Selections
        /// untouched.
        /// </summary>
        public void Add(String key, BindOption[] bindOptions)
        {
            if (bindOptions == null || bindOptions.Length == 0) return;
            List<Selection> selections = new List<Selection>();
            if (Selections != null)
            {
                selections.AddRange(Selections);
            }
            selections.Add(new Selection() { Key = key, BindOptions = bindOptions });
            Selections = selections.ToArray();
        }

    }

    public class Selection
    {
        public Selection()
        {

        }
        public Selection(String key, BindOption[] bindOptions)
        {
            Key = key;
            BindOptions = bindOptions;
        }

        public String Key { get; set; }
        public BindOption[] BindOptions { get; set; }
    }


    public class BindOption
    {
        public BindOption()
        {

        }
        public BindOption(String value, String name, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            SelectOptions = selectOptions;
        }
        public BindOption(String value, String name, String type, String opt)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
        }
        public BindOption(String value, String name, String type, String opt, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
            // This overload starts Values as an empty array, while the (value, name, type, opt)
            // overload leaves it null.
            Values = new String[] { };
            SelectOptions = selectOptions;
        }
        public BindOption(String value, String name, String type, String opt, String defaultValue, String defaultValue1, String[] defaultValues, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
            Values = new String[] { };
            Value1 = defaultValue1;
            Value = defaultValue;
            // The empty array set above is replaced, so Values ends up null when defaultValues is
            // null.
            Values = defaultValues;
            SelectOptions = selectOptions;
        }
        public BindOption(String value, String name, String type, String opt, String defaultValue, String defaultValue1, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
            Values = new String[] { };
            Value1 = defaultValue1;
            Value = defaultValue;
            SelectOptions = selectOptions;
        }
        public BindOption(String value, String name, String type, String opt, String[] defaultValues, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
            Values = new String[] { };
            Values = defaultValues;
            SelectOptions = selectOptions;
        }
        /// <summary>
        /// DisplayName
        /// </summary>
        public String DisplayName { get; set; }

        public String BindValue { get; set; }

        public String Type { get; set; }

        public String Operator { get; set; }

        public String[] Values { get; set; }

        public String Value { get; set; }

        public String Value1 { get; set; }

        public SelectOption[] SelectOptions { get; set; }
    }
    public class SelectOption
    {
        public String DisplayName { get; set; }
        public String BindValue { get; set; }
    }

    public class SearchFilter
    {
        public SearchFilter() { }

        public SearchFilter(string column, string opt, string value)
        {
            this.Column = column;
            this.Operator = opt;
            this.Value = value;
        }

        /// <summary>
        /// 要进行比较的列名称
        /// </summary>
        public string Column { get; set; }

        /// <summary>
        /// 类型: int, string, date, decimal
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 操作符
        /// equal_to: =
        /// contain: like '%%'
        /// start_contain: like 'xx%'
        /// end_contain: like '%xx'
        /// cn_contain: 支持中文的 like
        /// cn_start_contain: 支持中文的 like
        /// cn_end_contain: 支持中文的 like
        /// multiple: in('','')
        /// cn_multiple: in (N'',N'')，支持中文
        /// in_range: in(x,x)
        /// not_in_range: not in(x,x)
        /// number_greater_than: >
        /// number_greater_than_or_equal_to: >=
        /// number_less_than: <
        /// number_less_than_or_equal_to: <=
        /// number_equal_to: =
        /// between: column between xx and yy
        /// date_between: between xx and (yy 加 1 天)
        /// date_greater_than: >
        /// date_greater_than_or_equal_to: >=
        /// date_less_than: < (xx 加 1 天)
        /// date_less_than_or_equal_to: <=
        /// date_equal_to: = 单天
        /// </summary>
        public string Operator { get; set; }

        /// <summary>
        /// 要比较的值
        /// </summary>
        public string? Value { get; set; }

        /// <summary>
        /// for between 的比较值
        /// </summary>
        public string? Value1 { get; set; }
        
        /// <summary>
        /// for in，需要比较的值数组
        /// </summary>
        public string?[]? Values { get; set; }

        /// <summary>
        /// Returns null for a null or empty array. Otherwise it returns the concatenated fragments,
        /// which may be an empty string when every filter is skipped. Each fragment starts with "
        /// and ", so the result has to follow an existing condition. An operator not listed in the
        /// switch adds nothing.
        /// </summary>
        public static string ComposeWhereClause(SearchFilter[] searchFilters)
        {
            StringBuilder sb = new StringBuilder();
            if (searchFilters == null || searchFilters.Length == 0)
                return null;

            foreach (SearchFilter f in searchFilters)
            {
                // A filter with no Value and no Values is skipped, except for the range operators.
                // Those still reach the switch, where an empty pair also adds nothing.
                if (string.IsNullOrEmpty(f.Value) &&
                    (f.Values == null || f.Values.Length == 0) &&
                    f.Operator != "date_between" &&
                    f.Operator != "between" &&
                    f.Operator != "datetime_between")
                {
                    continue;
                }

                // The column is inlined unquoted, so it must be word characters in dot-separated
                // parts. "a.USER_NAME" passes; "name;x" throws ValidatedException.
                if (!Regex.IsMatch(f.Column ?? string.Empty, @"^\w+(\.\w+)*$"))
                    throw new ValidatedException(string.Format("column:{0}", f.Column));

                switch (f.Operator)
                {
                    case "equal_to":
                    case "single":
                        // String values go through QuoteString, which doubles single quotes, so
                        // O'Brien becomes O''Brien inside the literal.
                        sb.Append(string.Format(" and {0} = '{1}' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "contain":
                        sb.Append(string.Format(" and {0} like '%{1}%' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "start_contain":
                        sb.Append(string.Format(" and {0} like '{1}%' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "end_contain":
                        sb.Append(string.Format(" and {0} like '%{1}' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "cn_contain":
                        // The N'' prefix makes SQL Server treat the literal as Unicode text.
                        sb.Append(string.Format(" and {0} like N'%{1}%' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "cn_start_contain":
                        sb.Append(string.Format(" and {0} like N'{1}%' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "cn_end_contain":
                        sb.Append(string.Format(" and {0} like N'%{1}' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "cn_multiple":
                    case "cn_in_range":
                        sb.Append(string.Format(" and {0} in ({1}) ", f.Column, QuoteStringCNInRange(f.Values)));
                        break;
                    case "multiple":
                    case "in_range":
                        sb.Append(string.Format(" and {0} in ({1}) ", f.Column, QuoteStringInRange(f.Values)));
                        break;
                    case "not_in_range":
                        sb.Append(string.Format(" and {0} not in ({1}) ", f.Column, QuoteStringInRange(f.Values)));
                        break;
                    case "number_greater_than":
                        // QuoteNumber replaces unparseable input with 0, so Value "abc" produces "
                        // and col > 0 ".
                        sb.Append(string.Format(" and {0} > {1} ", f.Column, QuoteNumber(f.Value)));
                        break;
                    case "number_greater_than_or_equal_to":
                        sb.Append(string.Format(" and {0} >= {1} ", f.Column, QuoteNumber(f.Value)));
                        break;
                    case "number_less_than":
                        sb.Append(string.Format(" and {0} < {1} ", f.Column, QuoteNumber(f.Value)));
                        break;
                    case "number_less_than_or_equal_to":
                        sb.Append(string.Format(" and {0} <= {1} ", f.Column, QuoteNumber(f.Value)));
                        break;
                    case "number_equal_to":
                        sb.Append(string.Format(" and {0} = {1} ", f.Column, QuoteNumber(f.Value)));
                        break;
                    case "between":
                        // With both bounds it is inclusive BETWEEN. A single bound falls back to
                        // >= or <=, and no bound adds nothing.
                        if (!string.IsNullOrEmpty(f.Value) && !string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} between {1} and {2}  ", f.Column, QuoteNumber(f.Value), QuoteNumber(f.Value1)));
                        if (!string.IsNullOrEmpty(f.Value) && string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} >= {1} ", f.Column, QuoteNumber(f.Value)));
                        if (string.IsNullOrEmpty(f.Value) && !string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} <= {1} ", f.Column, QuoteNumber(f.Value1)));
                        break;
                    case "date_between":
                        if (!string.IsNullOrEmpty(f.Value) && !string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} between '{1}' and '{2}'  ", f.Column, QuoteString(f.Value), Convert.ToDateTime(QuoteString(f.Value1)).AddDays(1).ToString("yyyy-MM-dd")));
                        if (!string.IsNullOrEmpty(f.Value) && string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} >= '{1}' ", f.Column, QuoteString(f.Value)));
                        if (string.IsNullOrEmpty(f.Value) && !string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} <= '{1}' ", f.Column, Convert.ToDateTime(QuoteString(f.Value1)).AddDays(1).ToString("yyyy-MM-dd")));
                        break;
                    case "datetime_between":
                        if (!string.IsNullOrEmpty(f.Value) && !string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} between '{1}' and '{2}'  ", f.Column, QuoteString(f.Value), Convert.ToDateTime(QuoteString(f.Value1)).AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss")));
                        if (!string.IsNullOrEmpty(f.Value) && string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} >= '{1}' ", f.Column, QuoteString(f.Value)));
                        if (string.IsNullOrEmpty(f.Value) && !string.IsNullOrEmpty(f.Value1))
                            sb.Append(string.Format(" and {0} <= '{1}' ", f.Column, Convert.ToDateTime(QuoteString(f.Value1)).AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss")));
                        break;
                    case "date_greater_than":
                        sb.Append(string.Format(" and {0} > '{1}' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "date_greater_than_or_equal_to":
                        sb.Append(string.Format(" and {0} >= '{1}' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "date_less_than":
                        // Adding a day with a strict "<" makes the condition include every time on
                        // the given day itself.
                        sb.Append(string.Format(" and {0} < '{1}' ", f.Column, Convert.ToDateTime(QuoteString(f.Value)).AddDays(1).ToString("yyyy-MM-dd")));
                        break;
                    case "date_less_than_or_equal_to":
                        sb.Append(string.Format(" and {0} <= '{1}' ", f.Column, QuoteString(f.Value)));
                        break;
                    case "date_equal_to":
                        sb.Append(string.Format(" and {0} = '{1}' ", f.Column, QuoteString(f.Value)));
                        break;
                }
            }

            return sb.ToString();
        }

        public static string QuoteStringCNInRange(string?[] values)
        {
            if (values == null || values.Length == 0)
                return string.Empty;

            var sb = new StringBuilder();
            foreach (var s in values)
            {
                sb.Append(string.Format(" N'{0}', ", QuoteString(s)));
            }
            // Each entry is written as " N'x', ", and the last two characters drop the trailing
            // comma and space. Values ["a","b"] give " N'a',  N'b'".
            return sb.ToString()[..(sb.Length - 2)];
        }

        public static string QuoteStringInRange(string?[]? values)
        {
            // An empty list returns an empty string, so the caller's "in (...)" gets nothing
            // between the parentheses.
            if (values == null || values.Length == 0)
                return string.Empty;

            var sb = new StringBuilder();
            foreach (var s in values)
            {
                sb.Append(string.Format(" '{0}', ", QuoteString(s)));
            }
            return sb.ToString()[..(sb.Length - 2)];
        }

        public static string QuoteNumber(string? s)
        {
            // NumberStyles.Float in the invariant culture accepts forms like "-2", "1.5" and
            // "1e3", but rejects "1,000". Accepted input is returned unchanged, not reformatted.
            if (!decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return "0";
            return s;
        }

        public static string QuoteString(string? s)
        {
            // Null is treated as an empty string, so it becomes '' in the SQL.
            if (s == null)
                s = string.Empty;

            return s.Replace("'", "''");
        }
    }
}
