/*
 * Tests the policy classes that turn fixed code values into messages in the request culture, and
 * the SearchFilter and search-criteria helpers that turn filter rows into SQL where clauses and
 * display lines. Each culture-dependent test builds its scope through Scope, which lays an
 * in-memory RalreVel:Culture over the shared test configuration and registers TestMasters as the
 * locale message manager. Policies resolved from that scope then compose text in that culture. The
 * three small policies declared here are resolved as keyed services under their class names. The
 * where-clause tests compare whole composed strings, so spacing is part of what they pin.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalreVel.Core.DependencyInjection.Request;
using RalreVel.Core.Policy;
using RalreVel.Core.Service;
using Xunit;

namespace RalreVel.Tests;

/// <summary>
/// App policies: one with its own resources, one without, one over the app's locale messages.
/// </summary>
public class NoteStatePolicy : AbstractPolicy
{
    /// <summary>
    /// In the en scope its one value composes as "Draft", so a message exists for it.
    /// </summary>
    public NoteStatePolicy(IContext context) : base(context)
    {
        values = new[] { "draft" };
    }
}

public class NoteKindPolicy : AbstractPolicy
{
    public NoteKindPolicy(IContext context) : base(context)
    {
        // GetMessages gives a null entry for "memo" rather than dropping it, so the message array
        // stays the same length as the values.
        values = new[] { "memo" };
    }
}

public class ReadyPolicy : LocalePolicy
{
    public ReadyPolicy(IContext context, ILocaleMessageManager localeMessageManager) : base(context, localeMessageManager)
    {
        // Messages for a LocalePolicy come from the ILocaleMessageManager. The test reads this one
        // after calling TestMasters.InitLocale and expects "ready" back unchanged.
        values = new object[] { "ready" };
    }
}

public class PolicyTests
{
    /// <summary>
    /// Later configuration sources override earlier ones, so the in-memory culture wins over
    /// whatever the shared configuration holds. Both the configuration and TestMasters go in as
    /// singletons, and the caller owns and disposes the returned scope.
    /// </summary>
    private static IServiceScope Scope(string culture)
    {
        var configuration = new ConfigurationBuilder().AddConfiguration(ServiceExtensions.GetConfiguration())
            .AddInMemoryCollection(new Dictionary<string, string> { ["RalreVel:Culture"] = culture }).Build();
        return TestApp.Start(services => services.AddSingleton<IConfiguration>(configuration).AddSingleton<ILocaleMessageManager, TestMasters>()).CreateScope();
    }

    [Fact]
    public void PoliciesComposeTheirMessagesInTheContextCulture()
    {
        using (var scope = Scope("zh-cn"))
        {
            var yesNo = YesNoPolicy.GetInstance(scope.ServiceProvider);
            // GetMessages follows the order of the policy's values, Y then N, and the bind and
            // select options below are indexed in that same order.
            Assert.Equal(new[] { "是", "否" }, yesNo.GetMessages());
            Assert.Equal(("Y", "是"), (yesNo.GetBindOptions()[0].BindValue, yesNo.GetBindOptions()[0].DisplayName));
            Assert.Equal(("N", "否"), (yesNo.GetSelectOptions()[1].BindValue, yesNo.GetSelectOptions()[1].DisplayName));
            Assert.Equal(new Dictionary<string, object> { ["Y"] = "是", ["N"] = "否" }, yesNo.GetDictionary());
            // The explicit "en" argument overrides the scope's zh-cn culture for this one call.
            // Later calls without it compose zh-cn text again.
            Assert.Equal("No", yesNo.ComposeMessage("N", "en"));
            // Given a list of values, GetComposeMessages returns option objects with one
            // DisplayName per value, in the requested culture.
            Assert.Equal(new[] { "Yes" }, yesNo.GetComposeMessages(new[] { "Y" }, "en").Select(x => x.DisplayName));
            Assert.Equal("没有权限", CoreMessagePolicy.GetInstance(scope.ServiceProvider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION));
            Assert.Equal("包含", SearchFilterOperatorPolicy.GetInstance(scope.ServiceProvider).ComposeMessage(SearchFilterOperatorPolicy.CONTAIN));
            // GetTableName takes an array of values and returns one item per value, each carrying
            // its display text.
            Assert.Equal("日期", SearchFilterTypePolicy.GetInstance(scope.ServiceProvider).GetTableName(new[] { SearchFilterTypePolicy.DATE })[0].DisplayName);
        }

        using (var scope = Scope("en"))
        {
            // The context culture is the RalreVel:Culture value that Scope layered in.
            Assert.Equal("en", scope.ServiceProvider.GetRequiredService<IContext>().GetCulture());
            Assert.Equal(new[] { "Yes", "No" }, YesNoPolicy.GetInstance(scope.ServiceProvider).GetComposeMessages().Select(x => x.DisplayName));
            Assert.Equal("The data has been modified by someone else, please reload it", CoreMessagePolicy.GetInstance(scope.ServiceProvider).ComposeMessage(CoreMessagePolicy.THE_DATA_HAS_BEEN_MODIFIED));
            var operators = SearchFilterOperatorPolicy.GetInstance(scope.ServiceProvider);
            // Counting non-empty messages checks coverage rather than text. Every operator value
            // needs an en message, and a single gap makes the two counts differ.
            Assert.Equal(operators.GetValues().Length, operators.GetMessages().Count(x => !string.IsNullOrEmpty(x)));
            var types = SearchFilterTypePolicy.GetInstance(scope.ServiceProvider);
            Assert.Equal("Number", types.GetDictionary()[SearchFilterTypePolicy.NUMBER]);
            // The same coverage check for filter types, this time through the DisplayName of the
            // bind options.
            Assert.Equal(types.GetValues().Length, types.GetBindOptions().Count(x => !string.IsNullOrEmpty(x.DisplayName)));
            Assert.Equal(new[] { "Draft" }, scope.ServiceProvider.GetRequiredKeyedService<NoteStatePolicy>(nameof(NoteStatePolicy)).GetMessages());
            Assert.Equal(new string[] { null }, scope.ServiceProvider.GetRequiredKeyedService<NoteKindPolicy>(nameof(NoteKindPolicy)).GetMessages());
        }
    }

    [Fact]
    public void YesNoRulesAndEmptyMessageIds()
    {
        // IsYes is case-sensitive: only upper-case "Y" counts as yes.
        Assert.True(YesNoPolicy.IsYes("Y"));
        Assert.False(YesNoPolicy.IsYes("y"));
        // IsChecked gives the string "checked" for Y and null for N.
        Assert.Equal("checked", YesNoPolicy.IsChecked("Y"));
        Assert.Null(YesNoPolicy.IsChecked("N"));
        using var scope = Scope("zh-cn");
        // An empty message id composes to null instead of throwing.
        Assert.Null(YesNoPolicy.GetInstance(scope.ServiceProvider).ComposeMessage(""));
        // An unknown id gives null, with or without format arguments.
        Assert.Null(CoreMessagePolicy.GetInstance(scope.ServiceProvider).ComposeMessage("no_such_message"));
        Assert.Null(CoreMessagePolicy.GetInstance(scope.ServiceProvider).ComposeMessage("no_such_message", "x"));
        // An empty value list yields null, not an empty sequence.
        Assert.Null(YesNoPolicy.GetInstance(scope.ServiceProvider).GetComposeMessages(Array.Empty<string>()));
    }

    [Fact]
    public void LocalePolicyReadsTheAppsMessagesAndThrowsForMissingOnes()
    {
        using var scope = Scope("zh-cn");
        // LocalePolicy is resolved as a keyed service under its own class name. Its messages are
        // the entries TestMasters supplies, where "greeting" holds the format "Hello {0}".
        var locale = scope.ServiceProvider.GetRequiredKeyedService<LocalePolicy>(nameof(LocalePolicy));
        // ComposeMessage fills the {0} placeholder with the extra argument, so "Ann" gives "Hello
        // Ann".
        Assert.Equal("Hello Ann", locale.ComposeMessage("greeting", "Ann"));
        // GetDictionary returns the raw format string, unformatted.
        Assert.Equal("Hello {0}", locale.GetDictionary()["greeting"]);
        // The data source has exactly one entry, whose value is the message id.
        Assert.Equal("greeting", Assert.Single(locale.GetDataSource()).Value);
        ((TestMasters)scope.ServiceProvider.GetRequiredService<ILocaleMessageManager>()).InitLocale();
        Assert.Equal(new[] { "ready" }, scope.ServiceProvider.GetRequiredKeyedService<ReadyPolicy>(nameof(ReadyPolicy)).GetMessages());
        // Unlike CoreMessagePolicy, which returns null for an unknown id, LocalePolicy throws
        // ValidatedException for an id it lacks.
        var missing = Assert.Throws<ValidatedException>(() => locale.ComposeMessage("missing"));
        // The exception message is "locale:", then the policy class name, "-", and the id. For
        // "missing" on LocalePolicy that gives "locale:LocalePolicy-missing".
        Assert.Equal("locale:LocalePolicy-missing", missing.Message);
    }

    [Fact]
    public void ComposeWhereClauseForTextAndLikeOperators()
    {
        // No filters compose to null rather than to an empty string.
        Assert.Null(SearchFilter.ComposeWhereClause(Array.Empty<SearchFilter>()));
        // Each clause is " and <column> ..." with a space at both ends, so neighbouring clauses
        // meet with two spaces. Single quotes in values are doubled, turning O'Neil into
        // 'O''Neil', and an empty equal_to value adds no clause. contain wraps the value in %,
        // start_contain appends %, and end_contain prepends it. The cn_ variants also prefix the
        // literal with N.
        Assert.Equal(" and a.NAME = 'O''Neil'  and a.NAME like '%an%'  and a.NAME like 'an%'  and a.NAME like '%an'  and a.NAME like N'%安%'  and a.NAME like N'安%'  and a.NAME like N'%安' ",
            SearchFilter.ComposeWhereClause(new[]
            {
                new SearchFilter("a.NAME", "equal_to", "O'Neil"), new SearchFilter("a.NAME", "equal_to", ""), new SearchFilter("a.NAME", "contain", "an"),
                new SearchFilter("a.NAME", "start_contain", "an"), new SearchFilter("a.NAME", "end_contain", "an"), new SearchFilter("a.NAME", "cn_contain", "安"),
                new SearchFilter("a.NAME", "cn_start_contain", "安"), new SearchFilter("a.NAME", "cn_end_contain", "安"),
            }));
        // A column name containing a space is rejected with ValidatedException instead of being
        // composed.
        Assert.Throws<ValidatedException>(() => SearchFilter.ComposeWhereClause(new[] { new SearchFilter("first name", "equal_to", "Ann") }));
    }

    [Fact]
    public void ComposeWhereClauseForValueLists()
    {
        var values = new[] { "A", "B'C" };
        // The list operators read Values and ignore Value; "multiple" still composes with a null
        // Value. Each item is quoted with its quotes doubled and preceded by a space, and items
        // are joined with commas. cn_multiple prefixes every item with N.
        Assert.Equal(" and a.CODE in ( 'A',  'B''C')  and a.CODE not in ( 'A',  'B''C')  and a.CODE in ( N'A',  N'B''C')  and a.CODE in ( 'A',  'B''C') ",
            SearchFilter.ComposeWhereClause(new[]
            {
                new SearchFilter("a.CODE", "in_range", "A") { Values = values }, new SearchFilter("a.CODE", "not_in_range", "A") { Values = values },
                new SearchFilter("a.CODE", "cn_multiple", "A") { Values = values }, new SearchFilter("a.CODE", "multiple", null) { Values = values },
            }));
    }

    [Fact]
    public void ComposeWhereClauseForNumbersAndRanges()
    {
        // A non-numeric value such as "x" composes as 0. between with both ends gives "between 1
        // and 9" followed by three spaces. With only the lower end it falls back to >=, with only
        // the upper end to <=, and with neither it adds nothing.
        Assert.Equal(" and a.QTY > 0  and a.QTY >= 2  and a.QTY < 2.5  and a.QTY <= 4  and a.QTY = 5  and a.QTY between 1 and 9   and a.QTY >= 1  and a.QTY <= 9 ",
            SearchFilter.ComposeWhereClause(new[]
            {
                new SearchFilter("a.QTY", "number_greater_than", "x"), new SearchFilter("a.QTY", "number_greater_than_or_equal_to", "2"),
                new SearchFilter("a.QTY", "number_less_than", "2.5"), new SearchFilter("a.QTY", "number_less_than_or_equal_to", "4"),
                new SearchFilter("a.QTY", "number_equal_to", "5"), new SearchFilter("a.QTY", "between", "1") { Value1 = "9" },
                new SearchFilter("a.QTY", "between", "1"), new SearchFilter("a.QTY", "between", null) { Value1 = "9" }, new SearchFilter("a.QTY", "between", null),
            }));
    }

    [Fact]
    public void ComposeWhereClauseForDatesMovesUpperEnds()
    {
        // A date_between upper end, and a date_less_than value, move one day later. A
        // datetime_between upper end moves one second later. A date_between with only the lower
        // end becomes >=. date_greater_than, date_greater_than_or_equal_to,
        // date_less_than_or_equal_to and date_equal_to keep the value as given.
        Assert.Equal(" and d between '2026-01-01' and '2026-02-01'   and d >= '2026-01-01'  and d <= '2026-02-01'  and t between '2026-01-01 08:00:00' and '2026-01-31 18:00:01'   and t <= '2026-01-31 18:00:01' "
            + " and d > '2026-01-01'  and d >= '2026-01-01'  and d < '2026-02-01'  and d <= '2026-01-31'  and d = '2026-01-31' ",
            SearchFilter.ComposeWhereClause(new[]
            {
                new SearchFilter("d", "date_between", "2026-01-01") { Value1 = "2026-01-31" }, new SearchFilter("d", "date_between", "2026-01-01"),
                new SearchFilter("d", "date_between", null) { Value1 = "2026-01-31" },
                new SearchFilter("t", "datetime_between", "2026-01-01 08:00:00") { Value1 = "2026-01-31 18:00:00" }, new SearchFilter("t", "datetime_between", null) { Value1 = "2026-01-31 18:00:00" },
                new SearchFilter("d", "date_greater_than", "2026-01-01"), new SearchFilter("d", "date_greater_than_or_equal_to", "2026-01-01"),
                new SearchFilter("d", "date_less_than", "2026-01-31"), new SearchFilter("d", "date_less_than_or_equal_to", "2026-01-31"),
                new SearchFilter("d", "date_equal_to", "2026-01-31"),
            }));
    }

    [Fact]
    public void PackSearchCriteriaDisplayListsVisibleColumnsAndTheirCriteria()
    {
        // The columns cover a visible one, a formatted one, a hidden one, the "index" column and
        // one without a title. Filter columns such as a.USER_NAME are matched to the grid column
        // whose dataIndex is UserName.
        var criteria = new AbstractSearchCriteria
        {
            GridColumns = new[]
            {
                new GridColumnInfo { title = "Name", dataIndex = "UserName", hidden = "N" }, new GridColumnInfo { title = "Qty", dataIndex = "Qty", hidden = "N", format = "#,##0" },
                new GridColumnInfo { title = "Status", dataIndex = "Status", hidden = "N" }, new GridColumnInfo { title = "Secret", dataIndex = "Secret", hidden = "Y" },
                new GridColumnInfo { title = "No.", dataIndex = "index", hidden = "N" }, new GridColumnInfo { dataIndex = "Untitled", hidden = "N" },
            },
            Filter = new[]
            {
                new SearchFilter("a.USER_NAME", "contain", "ann"), new SearchFilter("a.Qty", "between", "1"), new SearchFilter("a.Qty", "between", null) { Value1 = "9" },
                new SearchFilter("a.Qty", "between", "1") { Value1 = "9" }, new SearchFilter("a.Status", "in_range", "A") { Values = new[] { "A", "B" } },
                new SearchFilter("a.Secret", "equal_to", "s"),
            },
        };
        var headers = new List<TemplateHeader>();
        string where = null;

        // There is one display line per filter on a shown column, as "title: value". A between
        // filter shows "[ low ~ high ]" with a missing end left blank, list values are joined by
        // commas, and the filter on the hidden Secret column gets no line.
        Assert.Equal(new[] { "Name: ann", "Qty: [ 1 ~  ]", "Qty: [  ~ 9]", "Qty: [ 1 ~ 9 ]", "Status: A,B" }, criteria.PackSearchCriteriaDisplay(ref headers, ref where));
        // The headers leave out the hidden column, the "index" column and the untitled one.
        Assert.Equal(new[] { "UserName", "Qty", "Status" }, headers.Select(x => x.BindingName));
        Assert.Equal("#,##0", headers[1].Format);
        // The where clause is composed from every filter, including the one on the hidden column.
        Assert.Equal(SearchFilter.ComposeWhereClause(criteria.Filter), where);

        // The list is cleared so that each call starts from an empty header list.
        headers.Clear();
        var mappings = new Dictionary<string, Dictionary<string, object>> { ["Status"] = new() { ["A"] = "Active", ["B"] = "Blocked" } };
        // Mappings are keyed by dataIndex and replace each listed value with its display text.
        Assert.Equal("Status: Active,Blocked", criteria.PackSearchCriteriaDisplay(ref headers, ref where, mappings).Last());
        headers.Clear();
        mappings = new Dictionary<string, Dictionary<string, object>> { ["Status"] = new() { ["A"] = "Active" } };
        // A value missing from the mapping, such as B here, is shown as it is.
        Assert.Equal("Status: Active,B", criteria.PackSearchCriteriaDisplay(ref headers, ref where, mappings).Last());
    }

    [Fact]
    public void SearchCriteriaHoldsTheOperatorAndTypeSelections()
    {
        using var scope = Scope("zh-cn");
        // The selections come in a fixed order, operators first and then types, and each carries
        // bind options composed in the scope's culture.
        var selections = new SearchCriteria(scope.ServiceProvider).Selections;
        Assert.Equal(new[] { SearchCriteria.KEY_FILTER_OPERATOR, SearchCriteria.KEY_FILTER_TYPE }, selections.Select(x => x.Key));
        Assert.Equal("介于", selections[0].BindOptions.Single(x => x.BindValue == SearchFilterOperatorPolicy.BETWEEN).DisplayName);
        Assert.Equal("日期时间介于", selections[0].BindOptions.Single(x => x.BindValue == SearchFilterOperatorPolicy.DATETIME_BETWEEN).DisplayName);
        Assert.Equal("数值", selections[1].BindOptions.Single(x => x.BindValue == SearchFilterTypePolicy.NUMBER).DisplayName);
    }
}
