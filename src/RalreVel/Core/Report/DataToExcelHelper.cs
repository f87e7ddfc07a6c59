/*
 * Builds ClosedXML worksheets from arrays of T. PackWorksheet does the core work: it sets column
 * formats and widths, writes a merged title, optional merged subtitles, a header row and one row
 * per item, then applies fills, borders and auto-fit. ToExcel(T[]) builds its headers from
 * attributes and returns the workbook from memory. The other ToExcel and PrintExcel overloads fill
 * missing callbacks with null and go through ToExcelFile, which saves an .xlsx to disk; ToExcel
 * then streams that file, while PrintExcel opens it through the shell.
 */
using ClosedXML.Excel;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.Extensions;
using RalreVel.Core.Policy;
using RalreVel.Core.Service;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RalreVel.Core.Report
{
    /// <summary>
    /// 將某些 List range data, 產生 excel 檔案
    /// </summary>
    public class DataToExcelHelper<T>
    {
        /// <summary>
        /// Receives a header's DataValueFormatName and a non-null raw value. Its return value
        /// becomes the cell content, bypassing the date checks and mappings.
        /// </summary>
        public delegate object DataValueFormatOperation(string functionName, object value);
        /// <summary>
        /// Called after the data is inserted, once per item for each header with a
        /// CellTypeFormatName. The item itself arrives as cellValue, with 1-based row and column
        /// numbers.
        /// </summary>
        public delegate void CellTypeFormatOperation(IXLWorksheet xLWorksheet, string functionName, object cellValue, int rowIndex, int ColIndex, T[] datas);
        /// <summary>
        /// Runs last, after all styling, with the finished sheet and the source items.
        /// </summary>
        public delegate void XLWorksheetOperation(IXLWorksheet xLWorksheet, T[] datas);
        /// <summary>
        /// When it is not null, it supplies the configured output directory that ToExcelFile uses.
        /// </summary>
        IApplicationService service;
        public DataToExcelHelper(IApplicationService service)
        {
            this.service = service;
        }
        /// <summary>
        /// Saves into one stream, then copies the bytes into a fresh MemoryStream, so the returned
        /// result does not depend on the stream the using block disposes.
        /// </summary>
        public IActionResult ToExcel(T[] datas)
        {
            using (var excel = new XLWorkbook())
            {
                var worksheet = GetExcelWorksheet(excel, datas);

                using (MemoryStream ms = new MemoryStream())
                {
                    excel.SaveAs(ms);
                    return new FileStreamResult(new MemoryStream(ms.ToArray()), @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                }
            }
        }
        /// <summary>
        /// Picks a format from each property's lowercased type FullName, with the first match
        /// winning: "datetime", then "int", then "decimal". For example, a Nullable&lt;int&gt;
        /// property has a full name containing System.Int32, so it gets IntFormat1. Every column is
        /// set to auto-fit.
        /// </summary>
        public IXLWorksheet GetExcelWorksheet(XLWorkbook excel, T[] datas)
        {
            string title = typeof(T).GetCustomAttributeValue<TableAttribute, string>(x => x.Name);
            List<TemplateHeader> headers = new List<TemplateHeader>();
            PropertyInfo[] pis = typeof(T).GetProperties();
            string format = null;
            foreach (var pi in pis)
            {
                format = string.Empty;
                if (pi.PropertyType.FullName.ToLower().Contains("datetime"))
                {
                    format = TemplateHeader.DateTimeFormat1;
                }
                else if (pi.PropertyType.FullName.ToLower().Contains("int"))
                {
                    format = TemplateHeader.IntFormat1;
                }
                else if (pi.PropertyType.FullName.ToLower().Contains("decimal"))
                {
                    format = TemplateHeader.DecimalFormat1;
                }

                //列屬性(忽略不需要的欄位)
                var displayName = typeof(T).GetCustomAttributeValue<ColumnAttribute, string>(x => x.Name, pi.Name);
                // A property with an empty display name gets no column.
                if (string.IsNullOrEmpty(displayName)) continue;

                headers.Add(new TemplateHeader
                {
                    DisplayName = displayName,
                    BindingName = pi.Name,
                    Format = format,
                    Width = TemplateHeader.WidthAutoFit,
                });
            }

            // The table name serves as both the worksheet name and the title row; no subtitles or
            // mappings are passed.
            return this.PackWorksheet(excel, title, title, null, headers.ToArray(), datas, null);
        }
        public IActionResult ToExcel(string worksheetName, string title, TemplateHeader[] headers, T[] datas)
        {
            return ToExcel(worksheetName, title, null, headers, datas, null);
        }
        public IActionResult ToExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas)
        {
            return ToExcel(worksheetName, title, subTitle, headers, datas, null);
        }
        public IActionResult ToExcel(string worksheetName, string title, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings)
        {
            return ToExcel(worksheetName, title, null, headers, datas, mappings);
        }
        public IActionResult ToExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings)
        {//mappings: 為將上面欄位對應字典會翻譯例: <"Status", {"Gray","灰色"},{"Blue", "藍色"}>
            return ToExcel(worksheetName, title, subTitle, headers, datas, mappings, null, null, null);
        }
        public IActionResult ToExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation)
        {
            return ToExcel(worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, null, null);
        }
        public IActionResult ToExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation, CellTypeFormatOperation cellOperation)
        {
            return ToExcel(worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, cellOperation, null);
        }
        /// <summary>
        /// The saved file is opened for reading and the stream is handed to the result; the file
        /// stays on disk.
        /// </summary>
        public IActionResult ToExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation, CellTypeFormatOperation cellOperation, XLWorksheetOperation xLWorksheetOperation)
        {
            string file = ToExcelFile(worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, cellOperation, xLWorksheetOperation);
            var stream = File.OpenRead(file);
            return new FileStreamResult(stream, @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }
        public void PrintExcel(string worksheetName, string title, TemplateHeader[] headers, T[] datas)
        {
            PrintExcel(worksheetName, title, null, headers, datas);
        }
        public void PrintExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas)
        {
            PrintExcel(worksheetName, title, subTitle, headers, datas, null);
        }
        public void PrintExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings)
        {
            PrintExcel(worksheetName, title, subTitle, headers, datas, mappings, null, null, null);
        }
        public void PrintExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation)
        {
            PrintExcel(worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, null, null);
        }
        public void PrintExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation, CellTypeFormatOperation cellOperation)
        {
            PrintExcel(worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, cellOperation, null);
        }
        /// <summary>
        /// Saves the file, then opens it with the operating system's default handler for .xlsx. The
        /// process handle is disposed at once, so this call does not wait for the program.
        /// </summary>
        public void PrintExcel(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation, CellTypeFormatOperation cellOperation, XLWorksheetOperation xLWorksheetOperation)
        {
            string file = ToExcelFile(worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, cellOperation, xLWorksheetOperation);
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = file,
                UseShellExecute = true
            };
            Process.Start(startInfo)?.Dispose();
        }
        public string ToExcelFile(string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation, CellTypeFormatOperation cellOperation, XLWorksheetOperation xLWorksheetOperation)
        {
            // Default path: the temp folder (GetTempPath ends with a separator), then a yyyyMMdd
            // folder, then the worksheet name without spaces plus a timestamp down to
            // ten-thousandths of a second.
            var dayDirectory = Path.GetTempPath() + DateTime.Now.ToString("yyyyMMdd");
            if (!Directory.Exists(dayDirectory)) Directory.CreateDirectory(dayDirectory);
            var file = Path.Combine(dayDirectory, worksheetName?.Replace(" ", "") + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".xlsx");
            // With a service, the path becomes the configured ExcelOutputDirectory, a yyyyMMdd
            // folder, and the type name plus a timestamp; the worksheet name then plays no part in
            // the file name.
            if (service != null)
            {
                file = Path.Combine(service.Configuration[AppsettingsPolicy.ExcelOutputDirectory], DateTime.Now.ToString("yyyyMMdd"), typeof(T).Name + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".xlsx");
            }

            using (var excel = new XLWorkbook())
            {
                // The "Report" default is applied after the path is built. In the temp case, a
                // null or empty name leaves a file name of the timestamp alone.
                if (string.IsNullOrEmpty(worksheetName)) worksheetName = "Report";
                PackWorksheet(excel, worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, cellOperation, xLWorksheetOperation);

                excel.SaveAs(file);
            }

            return file;
        }
        public IXLWorksheet PackWorksheet(XLWorkbook excel, string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings)
        {
            return PackWorksheet(excel, worksheetName, title, subTitle, headers, datas, mappings, null, null, null);
        }
        public IXLWorksheet PackWorksheet(XLWorkbook excel, string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation)
        {
            return PackWorksheet(excel, worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, null, null);
        }
        public IXLWorksheet PackWorksheet(XLWorkbook excel, string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation, CellTypeFormatOperation cellOperation)
        {
            return PackWorksheet(excel, worksheetName, title, subTitle, headers, datas, mappings, dataValueOperation, cellOperation, null);
        }
        /// <summary>
        /// Row layout: row 1 holds the title and row 2 is blank. Subtitles start at row 3, one per
        /// row, followed by a blank row. Then comes the header row and the data. For example, with
        /// no subtitles the header is row 3 and data starts at row 4; with two subtitles they fill
        /// rows 3–4, row 5 is blank and the header is row 6.
        /// </summary>
        public IXLWorksheet PackWorksheet(XLWorkbook excel, string worksheetName, string title, List<string> subTitle, TemplateHeader[] headers, T[] datas, Dictionary<string, Dictionary<string, object>> mappings, DataValueFormatOperation dataValueOperation, CellTypeFormatOperation cellOperation, XLWorksheetOperation xLWorksheetOperation)
        {
            object[] rowData;
            List<ExportRow> templateDatas = new List<ExportRow>();
            int rowIndex = 1;
            IXLWorksheet sheet = excel.Worksheets.Add(worksheetName);
            List<string> displayHeaders = new List<string>();
            //設置Header
            int colIndex = 1;
            foreach (var header in headers)
            {
                if (!string.IsNullOrEmpty(header.Format)) sheet.Column(colIndex).Style.NumberFormat.Format = header.Format;
                // The default width is 1.5 times the display name's length; a positive Width
                // replaces it.
                sheet.Column(colIndex).Width = header.DisplayName.Length * 1.5;
                if (header.Width > 0) sheet.Column(colIndex).Width = header.Width;
                displayHeaders.Add(header.DisplayName);
                colIndex++;
            }

            //設置Title
            sheet.Row(rowIndex).Style.Font.FontSize = 20;
            sheet.Row(rowIndex).Height = 30;
            // Title and subtitle rows are merged across as many columns as there are headers.
            sheet.Range(rowIndex, 1, rowIndex, headers.Length).Merge();
            // The post-increment here plus the next line skip one row, leaving row 2 blank.
            sheet.Cell(rowIndex++, 1).Value = title;
            rowIndex++;
            //設置sub-Title
            sheet.Row(rowIndex).Height = 20;
            if (subTitle != null && subTitle.Count > 0)
            {
                foreach (var item in subTitle)
                {
                    sheet.Range(rowIndex, 1, rowIndex, headers.Length).Merge();
                    sheet.Cell(rowIndex++, 1).Value = item;
                }
                rowIndex++;
            }
            List<List<string>> wsHeaders = new List<List<string>>();
            wsHeaders.Add(displayHeaders);
            // A list holding one list writes the display names across a single row.
            sheet.Cell(rowIndex++, 1).InsertData(wsHeaders);

            //設置column data
            int cellIndex = rowIndex;
            List<object[]> cellDatas = new List<object[]>();
            if (datas != null && datas.Length > 0)
            {
                // Properties come from the first item's runtime type and are reused for every
                // item.
                var type = datas[0].GetType();
                var properties = type.GetProperties();
                foreach (var data in datas)
                {
                    rowData = new object[headers.Length];
                    colIndex = 0;
                    foreach (var header in headers)
                    {
                        rowData[colIndex] = null;
                        // Each header scans all properties for a matching name; a header with no
                        // match leaves null. Checks run in this order: null or DBNull gives null;
                        // then the value callback is used if both it and DataValueFormatName are
                        // set; then a DateTime or SqlDateTime is kept only when its year is after
                        // 1900, otherwise it stays null; otherwise a mapping lookup by
                        // value.ToString() is tried, falling back to the raw value. For example,
                        // an int 2 matches a mapping key "2".
                        Array.ForEach(properties, p =>
                        {
                            if (header.BindingName == p.Name)
                            {
                                Object value = p.GetValue(data);
                                if (value == null || value == DBNull.Value)
                                {
                                    rowData[colIndex] = null;
                                }
                                else if (header.DataValueFormatName != null && dataValueOperation != null)
                                {//複雜的轉換
                                    rowData[colIndex] = dataValueOperation(header.DataValueFormatName, value);
                                }
                                else if (value is DateTime date)
                                {//日期
                                    if (value == DBNull.Value) rowData[colIndex] = null;
                                    else if (date.Year > 1900) rowData[colIndex] = date;
                                }
                                else if (value is System.Data.SqlTypes.SqlDateTime sqlDateTime)
                                {//日期
                                    if (!sqlDateTime.IsNull)
                                    {
                                        if (sqlDateTime.Value.Year > 1900) rowData[colIndex] = sqlDateTime.Value;
                                    }
                                    else
                                    {
                                        rowData[colIndex] = null;
                                    }
                                }
                                else
                                {//一般狀況
                                    if (mappings != null && mappings.ContainsKey(header.BindingName))
                                    {
                                        if (mappings[header.BindingName].ContainsKey(value.ToString()))
                                            rowData[colIndex] = mappings[header.BindingName][value.ToString()];
                                        else
                                            rowData[colIndex] = value;
                                    }
                                    else rowData[colIndex] = value;
                                }
                            }
                        });
                        colIndex++;
                    }
                    cellDatas.Add(rowData);
                }
            }

            // Writes each object[] as one row, starting at column 1 of the first data row.
            sheet.Cell(rowIndex++, 1).InsertData(cellDatas);
            #region
            if (datas != null && datas.Length > 0)
            {
                foreach (var data in datas)
                {
                    colIndex = 1;
                    foreach (var header in headers)
                    {
                        // cellOperation is called without a null check, so it must be supplied
                        // whenever any header has a CellTypeFormatName.
                        if (header.CellTypeFormatName != null) cellOperation(sheet, header.CellTypeFormatName, data, cellIndex, colIndex, datas);
                        colIndex++;
                    }
                    cellIndex++;
                }
            }
            #endregion
            rowIndex = rowIndex + cellDatas.Count();

            // Recomputes the header row from the layout: 3, plus the subtitle count plus one blank
            // row when there are subtitles.
            int tableHeaderRowIndex = (3 + ((subTitle != null && subTitle.Any()) ? subTitle.Count + 1 : 0));
            sheet.Range(tableHeaderRowIndex, 1, tableHeaderRowIndex, headers.Length).Style.Fill.PatternType = XLFillPatternValues.Solid;
            sheet.Range(tableHeaderRowIndex, 1, tableHeaderRowIndex, headers.Length).Style.Fill.SetBackgroundColor(XLColor.Silver);

            // The range spans the header row plus one row per item, and gets thin borders, wrapped
            // text and top alignment.
            var tableRange = sheet.Range(tableHeaderRowIndex, 1, tableHeaderRowIndex + (datas?.Length ?? 0), headers.Length);
            tableRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            tableRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            tableRange.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            tableRange.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            tableRange.Style.Alignment.WrapText = true;
            tableRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

            colIndex = 1;
            foreach (var header in headers)
            {
                // Auto-fit measures only the table rows, clamped between widths 10 and 100, so the
                // merged title does not widen columns.
                if (header.Width == TemplateHeader.WidthAutoFit) sheet.Column(colIndex).AdjustToContents(tableHeaderRowIndex, tableHeaderRowIndex + (datas?.Length ?? 0), 10, 100);
                colIndex++;
            }
            if (xLWorksheetOperation != null) xLWorksheetOperation(sheet, datas);
            return sheet;
        }
        /// <summary>
        /// Tags a row's role as header, subtotal, detail or total.
        /// </summary>
        private enum ExportDisplayStyle
        {
            Header = 0,
            Subtotal = 1,
            Detail = 2,
            Total = 3
        }
        /// <summary>
        /// Pairs one row's cell values with its display style.
        /// </summary>
        private class ExportRow
        {
            public object[] values;
            public ExportDisplayStyle displayStyle;
            public ExportRow(object[] values, ExportDisplayStyle displayStyle)
            {
                this.values = values;
                this.displayStyle = displayStyle;
            }
        }
    }
}
