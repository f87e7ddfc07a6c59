/*
 * Tests the Excel export helper and a set of utility classes: AES and MD5 helpers, quoted-list
 * helpers, object copying, DataTable conversion, XML serialization, Base64 and array helpers, and
 * the rolling file log. OrderRow supplies sheet and column names through Table and Column
 * attributes. Headers and Double show a header's DataValueFormatName routing each cell value
 * through a callback before it is written. Exports land either in the configured Excel output
 * directory or under the temp directory, in a folder named by the current day.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.Report;
using RalreVel.Core.Service;
using RalreVel.Core.Utility;
using RalreVel.Util;
using Xunit;

namespace RalreVel.Tests;

/// <summary>
/// The Table name becomes both the sheet name and the title in the first cell, and the Column names
/// become the header texts. The test expects no header text for Internal, which has no Column
/// attribute.
/// </summary>
[Table("Order report")]
public class OrderRow
{
    [Column("Order title")]
    public string Title { get; set; }

    [Column("State")]
    public string State { get; set; }

    [Column("Amount")]
    public decimal Amount { get; set; }

    public string Internal { get; set; }
}

public class ReportAndUtilityTests
{
    /// <summary>
    /// The second row's State "Z" has no mapping in the tests, so it shows how unmapped values pass
    /// through unchanged.
    /// </summary>
    private static readonly OrderRow[] Orders = { new() { Title = "First", State = "A", Amount = 12.5m, Internal = "x" }, new() { Title = "Second", State = "Z", Amount = 3m } };

    private static readonly TemplateHeader[] Headers =
    {
        new() { DisplayName = "Title", BindingName = "Title" }, new() { DisplayName = "State", BindingName = "State" },
        new() { DisplayName = "Amount", BindingName = "Amount", DataValueFormatName = "double", Format = "0.00" },
    };

    /// <summary>
    /// The callback gets the header's DataValueFormatName and the cell value, and it doubles only
    /// when the name is "double". The cast needs a boxed decimal, which Amount supplies: 12.5
    /// becomes 25 and 3 becomes 6.
    /// </summary>
    private static object Double(string functionName, object value) => functionName == "double" ? (decimal)value * 2 : value;

    [Fact]
    public void ToExcelNamesSheetAndColumnsFromTableAndColumnAttributes()
    {
        // With a null service, ToExcel returns a FileStreamResult. The layout puts the title in
        // A1, the headers in row 3 and the data from row 4.
        var result = Assert.IsType<FileStreamResult>(new DataToExcelHelper<OrderRow>(null).ToExcel(Orders));
        using var workbook = new XLWorkbook(result.FileStream);
        var sheet = workbook.Worksheet("Order report");
        Assert.Equal("Order report", sheet.Cell(1, 1).GetString());
        Assert.Equal(new[] { "Order title", "State", "Amount" }, sheet.Row(3).Cells(1, 4).Select(x => x.GetString()).Where(x => x != ""));
        // Amount is stored as a number, so it reads back with GetDouble.
        Assert.Equal(("First", 12.5), (sheet.Cell(4, 1).GetString(), sheet.Cell(4, 3).GetDouble()));
        Assert.Equal("Second", sheet.Cell(5, 1).GetString());

        var amounts = new[] { new TemplateHeader { DisplayName = "Amount", BindingName = "Amount" } };
        // Mapping keys are the values' string forms, so 3m matches "3" and shows "three", while
        // 12.5 has no key and stays "12.5".
        var mapped = Assert.IsType<FileStreamResult>(new DataToExcelHelper<OrderRow>(null).ToExcel("Amounts", "Amounts", amounts, Orders, new() { ["Amount"] = new() { ["3"] = "three" } }));
        using var mappedBook = new XLWorkbook(mapped.FileStream);
        Assert.Equal(new[] { "12.5", "three" }, mappedBook.Worksheet("Amounts").Column(1).Cells(4, 5).Select(x => x.GetString()));
    }

    [Fact]
    public void ToExcelFileWritesTitleSubtitlesMappingsAndOperations()
    {
        using var scope = TestApp.Start().CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IApplicationService>();
        var mappings = new Dictionary<string, Dictionary<string, object>> { ["State"] = new() { ["A"] = "Active" } };
        var subtitles = new List<string> { "Criteria: all", "By: tests" };

        // With a service, the file goes into the configured ExcelOutputDirectory under a yyyyMMdd
        // folder, and its name starts with the row type's name.
        var configured = new DataToExcelHelper<OrderRow>(service).ToExcelFile("Orders", "Order list", subtitles, Headers, Orders, mappings, Double, null, null);
        var outputDirectory = Path.Combine(service.Configuration["FileServiceSettings:ExcelOutputDirectory"], DateTime.Now.ToString("yyyyMMdd"));
        Assert.Equal(Path.GetFullPath(outputDirectory), Path.GetDirectoryName(Path.GetFullPath(configured)));
        Assert.StartsWith(nameof(OrderRow), Path.GetFileName(configured));

        // With a null service, the file goes under the temp path and a yyyyMMdd folder. The file
        // name comes from the sheet name with its space removed ("My Orders" becomes "MyOrders"),
        // while the sheet itself keeps the space.
        var temporary = new DataToExcelHelper<OrderRow>(null).ToExcelFile("My Orders", "Order list", subtitles, Headers, Orders, mappings, Double, null, null);
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), DateTime.Now.ToString("yyyyMMdd"), "MyOrders"), temporary);

        foreach (var file in new[] { configured, temporary })
        {
            using var workbook = new XLWorkbook(file);
            var sheet = workbook.Worksheet(file == configured ? "Orders" : "My Orders");
            // The layout is the title, a blank row, one row per subtitle, another blank row and
            // then the headers. With two subtitles the headers land in row 6 and the data starts
            // in row 7.
            Assert.Equal(new[] { "Order list", "", "Criteria: all", "By: tests", "", "Title" }, Enumerable.Range(1, 6).Select(x => sheet.Cell(x, 1).GetString()));
            // State A is mapped to "Active", and Amount passes through Double, so 12.5 is written
            // as 25.
            Assert.Equal(new[] { "First", "Active", "25" }, sheet.Row(7).Cells(1, 3).Select(x => x.GetString()));
            Assert.Equal(new[] { "Second", "Z", "6" }, sheet.Row(8).Cells(1, 3).Select(x => x.GetString()));
            // A header's Format becomes the number format of its whole column.
            Assert.Equal("0.00", sheet.Column(3).Style.NumberFormat.Format);
        }
    }

    [Fact]
    public void EncryptHelperMatchesAesCbcAndMd5()
    {
        Assert.Equal("kLHNGG9j6k5BzaHVmK+TqA==", EncryptHelper.AesEncrypt("RalreVel 你好"));
        Assert.Equal("RalreVel 你好", EncryptHelper.AesDecrpt("kLHNGG9j6k5BzaHVmK+TqA=="));
        Assert.Equal("e+3OsGVfOJQQaXifNkYgkQ==", "hello".AesEncrypt("0123456789abcdef", "fedcba9876543210"));
        Assert.Equal("hello", "e+3OsGVfOJQQaXifNkYgkQ==".AesDecrpt("0123456789abcdef", "fedcba9876543210"));
        // UrlEncode gives the same ciphertext as AesEncrypt, with +, / and = percent-escaped.
        // Decode reverses that.
        Assert.Equal("kLHNGG9j6k5BzaHVmK%2bTqA%3d%3d", EncryptHelper.UrlEncode("RalreVel 你好"));
        Assert.Equal("RalreVel 你好", EncryptHelper.Decode("kLHNGG9j6k5BzaHVmK%2bTqA%3d%3d"));
        // UrlDecode also accepts the unescaped Base64 form.
        Assert.Equal("RalreVel 你好", EncryptHelper.UrlDecode("kLHNGG9j6k5BzaHVmK+TqA=="));
        // Empty input gives null rather than an encrypted empty string, and GetMd5 does the same
        // below.
        Assert.Null(EncryptHelper.UrlEncode(""));
        // GetMd5 returns 32 lower-case hex digits.
        Assert.Equal("5d41402abc4b2a76b9719d911017c592", "hello".GetMd5());
        Assert.Null("".GetMd5());
    }

    [Fact]
    public void QuotedStringJoinsSplitsAndDrawsDigits()
    {
        // Each item is wrapped in single quotes and the items are joined by commas; numbers are
        // quoted the same way.
        Assert.Equal("'a','b'", QuotedString.ToQuotedString(new[] { "a", "b" }));
        Assert.Equal("'1','2'", QuotedString.ToQuotedString(new[] { 1, 2 }));
        // An empty sequence gives null, as does an empty string passed to DelimiteredListToList.
        Assert.Null(QuotedString.ToQuotedString(Array.Empty<string>()));
        // The separator defaults to a comma and can be given as a char.
        Assert.Equal(new[] { "a", "b" }, QuotedString.DelimiteredListToArray("a,b"));
        Assert.Equal(new List<string> { "a", "b" }, QuotedString.DelimiteredListToList("a|b", '|'));
        Assert.Null(QuotedString.DelimiteredListToList(""));
        Assert.Equal("a,b", QuotedString.ToDelimiteredList(new[] { "a", "b" }));
        var digits = QuotedString.CreateRandomNumber(8);
        Assert.Matches("^[0-9]{8}$", digits);
        // Besides being exactly eight digits, the result never repeats a digit in two adjacent
        // places.
        Assert.DoesNotContain(digits.Zip(digits.Skip(1)), x => x.First == x.Second);
    }

    public class Source
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public string Shared { get; set; }
    }

    /// <summary>
    /// Count differs in type from Source, Extra has no counterpart and Shared has no setter, so
    /// each of these covers a case where copying stops.
    /// </summary>
    public class Target
    {
        public string Name { get; set; }
        public long Count { get; set; }
        public string Extra { get; set; }
        public string Shared { get; } = "own";
    }

    [Fact]
    public void ObjectCopyAndDataTableConversion()
    {
        var copy = ObjectCopyHelper.Copy<Source, Target>(new Source { Name = "n", Count = 3 });
        // Name is copied. Count, which is int on Source and long on Target, is not copied and
        // stays 0. Shared keeps its initializer value "own".
        Assert.Equal(("n", 0L, "own"), (copy.Name, copy.Count, copy.Shared));
        Assert.Equal("m", ObjectCopyHelper.Copy<Source, Target>(new Source { Name = "m" }).Name);
        // A null source gives null, and the IQueryable overload maps each element in order.
        Assert.Null(ObjectCopyHelper.Copy<Source, Target>((Source)null));
        Assert.Equal(new[] { "a", "b" }, ObjectCopyHelper.Copy<Source, Target>(new[] { new Source { Name = "a" }, new Source { Name = "b" } }.AsQueryable()).Select(x => x.Name));

        // Passing true makes the table one row longer than the list: two items give three rows.
        var table = DataTableConvertor.ToDataTable(new List<Source> { new() { Name = "a", Count = 1 }, new() { Count = 2 } }, true);
        Assert.Equal(3, table.Rows.Count);
        // Each column keeps its property type, so Count is int.
        Assert.Equal(typeof(int), table.Columns["Count"].DataType);
        var back = DataTableConvertor.ConvertToList<Source>(table);
        // Reading back shows the extra row first, with a null Name and Count 0, followed by the
        // items in order.
        Assert.Equal(new[] { null, "a", null }, back.Select(x => x.Name));
        Assert.Equal(new[] { 0, 1, 2 }, back.Select(x => x.Count));
        Assert.Equal(2, DataTableConvertor.ToDataTable(new[] { new Source(), new Source() }).Rows.Count);
        // A null table converts to an empty list, not to null.
        Assert.Empty(DataTableConvertor.ConvertToList<Source>(null));
    }

    [Fact]
    public void XmlSerializationRoundTripsThroughAFile()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        SerializeHelper.WriteAllText(file, new Source { Name = "xml", Count = 4 });
        // The file text can start with U+FEFF, which is trimmed before Deserialize.
        var loaded = DeserializeHelper<Source>.Deserialize(DeserializeHelper<Source>.LoadXml(file).TrimStart('\uFEFF'));
        Assert.Equal(("xml", 4), (loaded.Name, loaded.Count));
        // A missing file gives null instead of throwing, and serializing null gives null as well.
        Assert.Null(DeserializeHelper<Source>.LoadXml(file + ".missing"));
        Assert.Null(SerializeHelper.Serialize(null));
    }

    [Fact]
    public void Base64ArraysStreamsAndColumnNames()
    {
        Assert.Equal("AQID", RSA_Unit.Base64EncodeBytes(new byte[] { 1, 2, 3 }));
        Assert.Equal(new byte[] { 1, 2, 3 }, RSA_Unit.Base64DecodeBytes("AQID"));
        // Input that is not valid Base64 decodes to null.
        Assert.Null(RSA_Unit.Base64DecodeBytes("not base64!"));
        // TextBreak cuts the text into lines of the given width joined by "\n", and the last line
        // can be shorter.
        Assert.Equal("abc\ndef\ng", RSA_Unit.TextBreak("abcdefg", 3));
        // sub takes a start index and a count, so sub(1, 2) on 1, 2, 3, 4 gives 2 and 3.
        Assert.Equal(new[] { 2, 3 }, new[] { 1, 2, 3, 4 }.sub(1, 2));
        using var stream = new MemoryStream();
        stream.writeAll(new byte[] { 7, 8 });
        Assert.Equal(new byte[] { 7, 8 }, stream.ToArray());
        // StringToProerty drops an alias prefix before the dot and turns underscore-separated
        // words of either case into PascalCase. A name already in PascalCase, such as Title, is
        // kept.
        Assert.Equal("UserName", "a.USER_NAME".StringToProerty());
        Assert.Equal("UserName", "user_name".StringToProerty());
        Assert.Equal("Title", "n.Title".StringToProerty());
    }

    [Fact]
    public void FileLogRollsToANumberedFileWhenFull()
    {
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // The log size limit is 1 MB, and each test uses its own new directory, so no older log
        // files affect the result.
        var log = new FileLog(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Logging:LogFileDirectory"] = directory, ["Logging:MaxFileSizeMB"] = "1",
        }).Build());
        var baseName = Path.Combine(directory, "log-" + DateTime.Now.ToString("yyyyMMdd"));
        log.WriteToFile("first");
        // This write still lands in the base file even though it carries it past the limit. Only
        // the next write sees the full file and moves to the "-1" file.
        log.WriteToFile(new string('x', 1024 * 1024));
        log.WriteToFile("rolled");
        Assert.StartsWith("first" + Environment.NewLine + "xxx", File.ReadAllText(baseName + ".log"));
        // Every entry is followed by a newline.
        Assert.Equal("rolled" + Environment.NewLine, File.ReadAllText(baseName + "-1.log"));
        Directory.Delete(directory, true);
    }
}
