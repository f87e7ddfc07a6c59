/*
 * Tests application start-up through TestApp: options bound from configuration, the static
 * ApplicationServiceContext filled during build, and app classes registered by convention. The
 * first fact puts one TestMasters singleton behind both manager interfaces and checks that the
 * context holds that same instance. The second calls TestApp.Start only for its effect and then
 * resolves everything through the static ServiceHelper. That includes tasks, event handlers, pages
 * and authorization handlers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Authorization;
using RalreVel.Core.DatabaseAccessor;
using RalreVel.Core.DependencyInjection.EventBuses;
using RalreVel.Core.DependencyInjection.Form;
using RalreVel.Core.DependencyInjection.Task;
using RalreVel.Core.Policy;
using RalreVel.Core.Request;
using Xunit;

namespace RalreVel.Tests;

public class StartupTests
{
    [Fact]
    public void InitializeBindsOptionsRunsPacksAndBuildFillsTheContext()
    {
        // The factory registrations hand out the TestMasters singleton for both interfaces, which
        // the Assert.Same checks below rely on.
        var provider = TestApp.Start(services => services.AddSingleton<TestMasters>()
            .AddSingleton<ILocaleMessageManager>(p => p.GetRequiredService<TestMasters>())
            .AddSingleton<ISecurityMasterManager>(p => p.GetRequiredService<TestMasters>()));

        var options = provider.GetRequiredService<RalreVelBuilder>().RalreVelOptions;
        // The secondary context's connection string is parsed with MySqlConnectionStringBuilder to
        // read its database name.
        Assert.Equal("ralrevel_test2", new MySqlConnector.MySqlConnectionStringBuilder(options.GetDbContextOptions("SecondaryDbContext").ConnectionString).Database);
        Assert.Equal("RalreVel.Tests", options.Jwt.Audience);
        Assert.Null(options.MailSender);
        Assert.Equal("localhost", options.WebAuthn.RpId);
        Assert.False(options.EnableGlobalAuthorize);

        Assert.Equal("Ver.1.2.3", ApplicationServiceContext.Context.DefaultVersion);
        Assert.Equal("Copyright RalreVel Tests", ApplicationServiceContext.Context.DefaultCopyright);
        Assert.Equal("RalreVel Tests", ApplicationServiceContext.Context.DefaultTitle);
        Assert.Equal("zh-cn", ApplicationServiceContext.Configuration["RalreVel:Culture"]);
        Assert.Equal("logs", ApplicationServiceContext.Configuration["Logging:LogFileDirectory"]);
        Assert.Same(provider.GetRequiredService<TestMasters>(), ApplicationServiceContext.localeMessageManager);
        Assert.Same(provider.GetRequiredService<TestMasters>(), ApplicationServiceContext.securityMasterManager);
        Assert.NotNull(provider.GetService<JwtGenerate>());
        Assert.NotNull(provider.GetService<UnitOfWorkAttribute>());
    }

    [Fact]
    public void PacksRegisterTheAppClassesByConvention()
    {
        TestApp.Start();

        Assert.Equal("Hello Ann", ServiceHelper.GetInterfaceService<IGreetingService>().Greet("Ann"));
        Assert.IsType<TidyService>(ServiceHelper.GetInterfaceService<ITidyService>());
        Assert.IsType<TidyRequest>(ServiceHelper.GetInterfaceService<ITidyRequest>());
        Assert.True(YesNoPolicy.IsYes(ServiceHelper.GetTypeService<YesNoPolicy>().GetValues()[0]));
        Assert.IsType<ServiceRequest>(ServiceHelper.GetInterfaceService<IServiceRequest>());
        Assert.NotNull(ServiceHelper.GetTypeService<HttpRequest>().GetHttpClient());

        var body = new Dictionary<string, string>();
        // Each schedule task adds its own key to the shared dictionary. Sorting the keys makes the
        // check independent of registration order.
        foreach (var task in ServiceHelper.GetService<IEnumerable<IScheduleTask>>())
            task.Run(body);
        Assert.Equal(new[] { "cleanup", "report" }, body.Keys.Order());

        // Every INoteEvents handler gets the same published event for "7" and returns its own
        // text.
        var handled = ServiceHelper.GetService<IEnumerable<INoteEvents>>().Select(x => x.Handle(ServiceHelper.GetService<INotePublisher>().Publish("7")));
        Assert.Equal(new[] { "archive 7", "index 7", "mail 7" }, handled.Order());

        Assert.NotNull(ServiceHelper.GetTypeService<NoteForm>());
        Assert.NotNull(ServiceHelper.GetTypeService<NoteGrid>());
        // Base-type services are found by class name, and the plain lookup and the scoped lookup
        // both return NotePage.
        var page = ServiceHelper.GetBaseTypeService<AbstractPage>(nameof(NotePage));
        Assert.IsType<NotePage>(page);
        var scopedPage = Assert.IsType<NotePage>(ServiceHelper.GetBaseTypeScopeService<AbstractPage>(nameof(NotePage)));
        // The two lookups give different Instance values, so the scoped lookup does not reuse the
        // earlier object.
        Assert.NotEqual(page.Instance, scopedPage.Instance);
        // The page's Notes accessor reaches the database named ralrevel_test.
        Assert.Equal("ralrevel_test", scopedPage.Notes.ExecuteScalar("SELECT DATABASE()"));

        // The built-in AuthorizationHandler and the app's TidyAuthorizer are both registered as
        // IAuthorizationHandler.
        Assert.Contains(ServiceHelper.GetService<IEnumerable<IAuthorizationHandler>>(), x => x is AuthorizationHandler);
        Assert.Contains(ServiceHelper.GetService<IEnumerable<IAuthorizationHandler>>(), x => x is TidyAuthorizer);
    }
}
