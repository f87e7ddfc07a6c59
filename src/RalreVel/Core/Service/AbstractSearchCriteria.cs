/*
 * Describes one search request: paging, sorting, filters and the grid's column setup.
 * PackSearchCriteriaDisplay turns the visible grid columns into report headers, builds the SQL
 * where-clause through SearchFilter.ComposeWhereClause, and renders each filter as a readable line
 * for the report. TemplateHeader carries one report column's name, binding and Excel-style format.
 * ExceptionData pairs a status code with an error message.
 */
namespace RalreVel.Core.Service
{
	using System;
	using System.Collections.Generic;
    using System.Linq;
    public class AbstractSearchCriteria
    {
        /// <summary>
        /// 分頁
        /// </summary>
        public Int32 page { get; set; }

        /// <summary>
        /// 清除集合
        /// </summary>
        public Int32 clear { get; set; }

        /// <summary>
        /// 每頁資料數
        /// </summary>
        public Int32 limit { get; set; } = 20;
        /// <summary>
        /// 排序欄位
        /// </summary>
        public String orderby { get; set; } = String.Empty;

        /// <summary>
        /// 排序 ASC,DESC
        /// </summary>
        public String orderbytag { get; set; } = String.Empty;
        /// <summary>
        /// 過濾條件
        /// </summary>
        public SearchFilter[] Filter { get; set; }

        /// <summary>
        /// 報表名稱
        /// </summary>
        public String ReportName { get; set; }
        /// <summary>
        ///  Grid 欄位設定
        /// </summary>
        public GridColumnInfo[] GridColumns { get; set; }

        /// <summary>
        /// 是否為Modal
        /// </summary>
        public bool IsModal { get; set; } = false;

        public SelectOption[] SelectOptions { get; set; }

        #region Method
        /// <summary>
        /// Passes no value mappings, so list values are shown as they were sent.
        /// </summary>
        public List<String> PackSearchCriteriaDisplay(ref List<TemplateHeader> headers, ref String sqlWhere)
        {
            return PackSearchCriteriaDisplay(ref headers, ref sqlWhere, null);
        }
        /// <summary>
        /// Headers are appended to the caller's list, not replacing it. sqlWhere is overwritten
        /// only when Filter has entries and is otherwise left as the caller set it. The result
        /// holds one "Title: value" line per filter whose column matches a visible header.
        /// </summary>
        public List<String> PackSearchCriteriaDisplay(ref List<TemplateHeader> headers, ref String sqlWhere, Dictionary<string, Dictionary<string, Object>> mappings)
        {
            List<String> criteria = new List<String>();

            if (GridColumns != null && GridColumns.Length > 0)
            {
                foreach (var col in GridColumns)
                {
                    if (String.IsNullOrEmpty(col.title)) continue;

                    // Only columns whose hidden flag is exactly "N" become headers; null or any
                    // other value hides the column.
                    if (col.hidden != "N") continue;

                    if (String.IsNullOrEmpty(col.dataIndex) || String.IsNullOrEmpty(col.title)) continue;

                    // The "index" column is left out of the report.
                    if (col.dataIndex == "index") continue;

                    headers.Add(new TemplateHeader()
                    {
                        DisplayName = col.title,
                        BindingName = col.dataIndex,
                        Format = col.format,
                        Width = TemplateHeader.WidthAutoFit

                    });
                }
            }
            if (Filter != null && Filter.Length > 0)
            {
                // ComposeWhereClause throws ValidatedException for a malformed column name, before
                // any display line is built.
                sqlWhere = SearchFilter.ComposeWhereClause(this.Filter);

                foreach (SearchFilter filter in Filter)
                {
                    if (String.IsNullOrEmpty(filter.Column)) continue;

                    // Filter columns are matched through StringToProerty, so "a.USER_NAME" matches
                    // the binding "UserName". Filters without a visible column still reach the SQL
                    // but get no display line.
                    if (headers.Where(x => filter.Column.StringToProerty() == x.BindingName).Count() <= 0) continue;

                    var header = headers.Where(x => filter.Column.StringToProerty() == x.BindingName).FirstOrDefault();

                    String theValue = filter.Value;

                    switch (filter.Operator)
                    {
                        case "between":
                        case "date_between":
                        case "datetime_between":
                            // A range with only a lower bound, such as Value "5", is shown as "[ 5
                            // ~  ]".
                            if (!String.IsNullOrEmpty(filter.Value) && String.IsNullOrEmpty(filter.Value1)) theValue = String.Format("[ {0} ~  ]", filter.Value);
                            break;
                    }
                    // These two checks run for every operator, not only ranges. Value "5" with
                    // Value1 "9" shows "[ 5 ~ 9 ]", and Value1 alone shows "[  ~ 9]".
                    if (!String.IsNullOrEmpty(filter.Value) && !String.IsNullOrEmpty(filter.Value1)) theValue = String.Format("[ {0} ~ {1} ]", filter.Value, filter.Value1);
                    if (String.IsNullOrEmpty(filter.Value) && !String.IsNullOrEmpty(filter.Value1)) theValue = String.Format("[  ~ {0}]", filter.Value1);

                    // A non-empty Values list replaces any single-value text chosen above.
                    if (filter.Values != null && filter.Values.Length > 0)
                    {
                        theValue = QuotedString.ToDelimiteredList(filter.Values);
                        if (mappings != null && mappings.Count() > 0)
                        {
                            List<string> mappedValues = new List<string>();
                            foreach (var value in filter.Values)
                            {
                                // The mappings are keyed first by the header's binding name, then
                                // by the raw value. A value with no mapping entry is shown
                                // unchanged.
                                mappedValues.Add(mappings.TryGetValue(header.BindingName, out var mapping) && mapping.TryGetValue(value, out var text) ? text.ToString() : value);
                            }
                            theValue = QuotedString.ToDelimiteredList(mappedValues.ToArray());
                        }
                    }


                    criteria.Add(String.Format("{0}: {1}", header.DisplayName, theValue));
                }
            }

            return criteria;
        }
        #endregion
    }

    /// <summary>
    ///  Template For Report Excel
    /// </summary>
    public class TemplateHeader
    {
        public TemplateHeader()
        {
            // WidthAutoFit (-1) is a sentinel, not a real width.
            Width = WidthAutoFit;
        }
        public const string DateFormat1 = "yyyy-MM-dd";
        public const string DateTimeFormat1 = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// The part after ';' formats negatives, so -1234 is shown as (1,234).
        /// </summary>
        public const string IntFormat1 = "#,##0;(#,##0)";

        public const string DecimalFormat1 = "#,##0.00;(#,##0.00)";

        /// <summary>
        /// The value is a fraction: 0.125 is shown as 12.5%.
        /// </summary>
        public const string PercentageFormat1 = "0.0%";

        public const double WidthAutoFit = -1;

        public string Format { get; set; }
        public string DisplayName { get; set; }

        public string BindingName { get; set; }

        public string CellTypeFormatName { get; set; }


        public string DataValueFormatName { get; set; }

        public double Width { get; set; }
        /// <summary>
        /// DisplayIndex
        /// </summary>
        public int? DisplayIndex { get; set; }

    }

    public class ExceptionData
    {
        public String StatusCode { get; set; }
        public String ErrMsg { get; set; }

    }
}
