/*
 * Runs integration tests against a live host from TestApp.StartHost. IdentityController reports
 * the caller's identity, locale, claims and token, while ClientController echoes requests and
 * serves uploads, downloads and error responses. The tests reach these endpoints either through
 * plain HttpClients or through the library's IServiceRequest, resolved from a separate client
 * scope whose base address points at the host's client route. Together they cover JWT validation,
 * global authorization, the per-request static context, how request errors become exceptions,
 * LoginContext defaults and permission checks, and the WebAuthn relying-party settings.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Fido2NetLib;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Options;
using RalreVel.Core.Authorization;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.DependencyInjection.Form;
using RalreVel.Core.DependencyInjection.Request;
using RalreVel.Core.Policy;
using RalreVel.Core.Request;
using RalreVel.Core.Service;
using Xunit;

namespace RalreVel.Tests;

[ApiController]
[Route("identity")]
public class IdentityController : ControllerBase
{
    private readonly IApplicationService service;
    private readonly IHttpContextAccessor accessor;

    public IdentityController(IApplicationService service, IHttpContextAccessor accessor)
    {
        this.service = service;
        this.accessor = accessor;
    }

    /// <summary>
    /// Guarded by the PERMISSION policy; the tests expect a valid token to pass and missing,
    /// wrongly signed, wrong-audience, wrong-issuer or expired tokens to get 401.
    /// </summary>
    [HttpGet("secured")]
    [Authorize(AuthorizePolicy.PERMISSION)]
    public string Secured() => service.UserId;

    [HttpGet("anonymous")]
    [AllowAnonymous]
    public string Anonymous() => "anonymous";

    /// <summary>
    /// The order is fixed: user id, locale, role claim, locale header, bearer token.
    /// RequestIdentityComesFromTheTokenAndTheLocaleHeader compares the whole array by position.
    /// </summary>
    [HttpGet("who")]
    public string[] Who() => new[]
    {
        service.UserId, service.Locale, ClaimPolicy.GetClaimValue(accessor, ClaimPolicy.ROLE),
        ClaimPolicy.GetHeaderKeyValue(accessor, ClaimPolicy.HEADER_LOCALE), ClaimPolicy.GetJwtBearerToken(accessor.HttpContext),
    };

    /// <summary>
    /// Static and shared across hosts and requests; only the first two calls to OwnContext in the
    /// process wait for each other, and later calls find the gate already open.
    /// </summary>
    private static int arrivals;
    /// <summary>
    /// RunContinuationsAsynchronously keeps SetResult from running the first request's continuation
    /// inline on the second request's thread.
    /// </summary>
    private static readonly TaskCompletionSource bothArrived = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Resolves ApplicationServiceContext, waits for a second request to do the same, then tells
    /// whether the static Context is still this request's own.
    /// </summary>
    [HttpGet("context")]
    public async Task<bool> OwnContext()
    {
        // Resolved only for its side effect; the instance is discarded.
        HttpContext.RequestServices.GetRequiredService<ApplicationServiceContext>();
        // The second arrival opens the gate, which releases both waiting requests.
        if (Interlocked.Increment(ref arrivals) == 2)
            bothArrived.SetResult();
        // Throws TimeoutException if a second request does not arrive within 10 seconds.
        await bothArrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // True only when the static Context seen after the wait is this request's own scoped
        // IContext, meaning the other request's resolution did not replace it here.
        return ApplicationServiceContext.Context == HttpContext.RequestServices.GetRequiredService<IContext>();
    }

    [HttpGet("who/{userId}")]
    public string WhoAs(string userId)
    {
        // Sets UserId and then reads it back, so for example "who/set" returns "set".
        service.UserId = userId;
        return service.UserId;
    }
}

[ApiController]
[Route("client")]
public class ClientController : ControllerBase
{
    /// <summary>
    /// Reflects three request headers, the raw query string and the body; a header that was not
    /// sent comes back null, and the body is null for GET.
    /// </summary>
    private Dictionary<string, string> Echo(string body = null) => new()
    {
        ["Authorization"] = Request.Headers.Authorization, ["locale"] = Request.Headers["locale"], ["X-Extra"] = Request.Headers["X-Extra"],
        ["Query"] = Request.QueryString.Value, ["Body"] = body,
    };

    [HttpGet("echo")]
    public Dictionary<string, string> GetEcho() => Echo();

    [HttpPost("echo")]
    public async Task<Dictionary<string, string>> PostEcho() => Echo(await new StreamReader(Request.Body).ReadToEndAsync());

    [HttpPost("upload")]
    public Dictionary<string, string> Upload(IFormFile file) => new() { ["Name"] = file.FileName, ["Length"] = file.Length.ToString() };

    /// <summary>
    /// Sends 20000 bytes where each byte is its index cast to byte, so the pattern 0–255 repeats
    /// (index 256 gives 0).
    /// </summary>
    [HttpPost("download")]
    public FileContentResult Download() => File(Enumerable.Range(0, 20000).Select(x => (byte)x).ToArray(), "application/octet-stream");

    [HttpGet("forbidden")]
    public IActionResult Forbidden() => StatusCode(403);

    /// <summary>
    /// Returns a 400 whose JSON body has the validation-error shape that the client turns into an
    /// exception message.
    /// </summary>
    [HttpGet("errors")]
    public ContentResult Errors() => new() { StatusCode = 400, ContentType = "application/json", Content = "{\"errors\":{\"Name\":[\"Name is required\"]}}" };

    /// <summary>
    /// Sends a serialized exception as normal content with status 200; the test expects
    /// IServiceRequest to throw it again as a ValidatedException.
    /// </summary>
    [HttpGet("validated")]
    public ContentResult Validated() => Content(JsonConvert.SerializeObject(new ValidatedException("bad input")), "application/json");

    [HttpGet("service-error")]
    public ContentResult ServiceError() => Content(JsonConvert.SerializeObject(new ServiceErrorException("service down")), "application/json");
}

public class WebTests
{
    /// <summary>
    /// Starting the app here also runs the one-time database and log setup before any test in this
    /// class.
    /// </summary>
    private readonly JwtGenerate jwt = TestApp.Start().GetRequiredService<JwtGenerate>();

    private static HttpClient Client(WebApplication app, string token = null)
    {
        // Uses the first address the host bound, so requests go to the live Kestrel server.
        var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        if (token != null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// A client app's scope whose service requests go to the host.
    /// </summary>
    private static IServiceScope ClientScope(WebApplication app)
    {
        // Lays the base address over the library's configuration. The trailing slash matters:
        // "echo" resolves to ".../client/echo", but without the slash it would replace "client"
        // and give ".../echo".
        var configuration = new ConfigurationBuilder().AddConfiguration(ServiceExtensions.GetConfiguration())
            .AddInMemoryCollection(new Dictionary<string, string> { ["RalreVel:ServiceRequest:BaseAddress"] = app.Urls.First() + "/client/" }).Build();
        // Registered after Initialize, so this configuration wins when IConfiguration is resolved.
        return TestApp.Start(services => services.AddSingleton<IConfiguration>(configuration)).CreateScope();
    }

    /// <summary>
    /// Starts from valid options, changes one field, then signs a token for user u1; each bad token
    /// below differs from a good one in only that field.
    /// </summary>
    private static string Token(Action<JwtOptions> change)
    {
        var options = new JwtOptions { Secret = "ralrevel-tests-secret-0123456789abcdef", Issuer = "RalreVel", Audience = "RalreVel.Tests", AccessExpireMins = 30 };
        change(options);
        return new JwtGenerate(options).Generate(new() { ["UserId"] = "u1" });
    }

    [Fact]
    public async Task BearerTokenOpensPermissionActionsAndBadTokensAreRefused()
    {
        await using var app = await TestApp.StartHost();
        var token = jwt.Generate(new() { ["UserId"] = "u1", ["Role"] = "admin" });
        Assert.Equal("u1", await Client(app, token).GetStringAsync("identity/secured"));

        // 1/60 of a minute is one second; the 1.5-second delay makes sure the token has expired
        // before it is used.
        var expired = Token(x => x.AccessExpireMins = 1 / 60.0);
        await Task.Delay(1500);
        // A null token sends no Authorization header, so all five cases, including no token at
        // all, must come back 401.
        foreach (var bad in new[] { null, Token(x => x.Secret = "another-secret-0123456789abcdefghij"), Token(x => x.Audience = "Other"), Token(x => x.Issuer = "Other"), expired })
            Assert.Equal(HttpStatusCode.Unauthorized, (await Client(app, bad).GetAsync("identity/secured")).StatusCode);
        // Without global authorize, an action with no attribute is open to anonymous callers.
        Assert.Equal(HttpStatusCode.OK, (await Client(app).GetAsync("identity/who")).StatusCode);

        // A refresh token is 32 random bytes in Base64, and two calls give different values.
        Assert.Equal(32, Convert.FromBase64String(jwt.GenerateRefreshToken()).Length);
        Assert.NotEqual(jwt.GenerateRefreshToken(), jwt.GenerateRefreshToken());
    }

    [Fact]
    public async Task GlobalAuthorizeNeedsAUserUnlessAnonymousIsAllowed()
    {
        // This JSON becomes override.json for this host only.
        await using var app = await TestApp.StartHost("{\"RalreVel\":{\"EnableGlobalAuthorize\":true}}");
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(app).GetAsync("identity/who")).StatusCode);
        Assert.Equal("anonymous", await Client(app).GetStringAsync("identity/anonymous"));
        Assert.Equal(HttpStatusCode.OK, (await Client(app, jwt.Generate(new() { ["UserId"] = "u1" })).GetAsync("identity/who")).StatusCode);
    }

    [Fact]
    public void WithoutAJwtSectionNoAuthenticationIsRegistered()
    {
        var services = new ServiceCollection();
        // A configuration holding only Culture, with no JWT section, is enough to check that no
        // JWT generator, authentication service or authorization handler gets registered.
        new RalreVelBuilder(services, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["RalreVel:Culture"] = "en" }).Build()).AddPack();
        Assert.DoesNotContain(services, x => x.ServiceType == typeof(JwtGenerate) || x.ServiceType == typeof(IAuthenticationService) || x.ServiceType == typeof(IAuthorizationHandler));
    }

    [Fact]
    public async Task RequestIdentityComesFromTheTokenAndTheLocaleHeader()
    {
        await using var app = await TestApp.StartHost();
        var token = jwt.Generate(new() { ["UserId"] = "u9", ["Role"] = "clerk" });
        var client = Client(app, token);
        client.DefaultRequestHeaders.Add("locale", "en");
        // Locale "en" comes back both from the service and from the raw header, and the last entry
        // echoes the token exactly as it was sent.
        Assert.Equal(new[] { "u9", "en", "clerk", "en", token }, await client.GetFromJsonAsync<string[]>("identity/who"));
        Assert.Equal("set", await client.GetStringAsync("identity/who/set"));
        // A token without UserId or Role claims gives an empty user id and role, and the locale
        // falls back to "zh-cn".
        Assert.Equal(new[] { "", "zh-cn", "" }, (await Client(app, jwt.Generate(new() { ["Name"] = "nobody" })).GetFromJsonAsync<string[]>("identity/who"))[..3]);
        // With no token and no header, the header value comes back empty and the bearer token
        // comes back null.
        Assert.Equal(new[] { "", "zh-cn", "", "", null }, await Client(app).GetFromJsonAsync<string[]>("identity/who"));

        using var scope = app.Services.CreateScope();
        var outside = scope.ServiceProvider.GetRequiredService<IApplicationService>();
        // A scope outside any request sees the same defaults.
        Assert.Equal(("", "zh-cn"), (outside.UserId, outside.Locale));
    }

    [Fact]
    public async Task ConcurrentRequestsKeepTheirOwnStaticContext()
    {
        await using var app = await TestApp.StartHost();
        using var client = Client(app);
        // Both calls share one client and run at the same time, so each request resolves its
        // context while the other one is in flight.
        Assert.Equal(new[] { "true", "true" }, await Task.WhenAll(client.GetStringAsync("identity/context"), client.GetStringAsync("identity/context")));
    }

    [Fact]
    public async Task ServiceRequestCallsTheServerWithTokenAndLocale()
    {
        await using var app = await TestApp.StartHost();
        using var scope = ClientScope(app);
        var request = scope.ServiceProvider.GetRequiredService<IServiceRequest>();

        var echo = await request.GetAsync<Dictionary<string, string>>("echo");
        // Before any token is set, the Authorization header carries only the scheme, and the
        // locale defaults to "zh-cn".
        Assert.Equal(("zh-cn", "Bearer"), (echo["locale"], echo["Authorization"].Trim()));
        request.SetToken("t1");
        request.SetCulture("en");
        var query = new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" };
        var headers = new Dictionary<string, string> { ["X-Extra"] = "h" };
        // The query dictionary is sent as "?a=1&b=2", together with the token and culture set just
        // before.
        Assert.Equal(("Bearer t1", "en", "?a=1&b=2"), ((await request.GetWithQueryAsync<Dictionary<string, string>>("echo", query)) is var q ? (q["Authorization"], q["locale"], q["Query"]) : default));
        Assert.Equal("h", (await request.GetWithHeadersAsync<Dictionary<string, string>>("echo", headers))["X-Extra"]);
        Assert.Equal("?a=1&b=2", (await request.GetWithHeadersAndQueryAsync<Dictionary<string, string>>("echo", headers, query))["Query"]);

        // A LoginContext with its own token and culture, once handed to SetContext, supplies the
        // values for the calls that follow.
        var context = new LoginContext(scope.ServiceProvider.GetRequiredService<IConfiguration>());
        context.SetToken("t2");
        context.SetCulture("zh-cn");
        request.SetContext(context);
        // The dictionary is serialized as the JSON body; the echo hands it back unchanged.
        Assert.Equal("{\"a\":\"1\",\"b\":\"2\"}", (await request.PostAsJsonAsync<Dictionary<string, string>, Dictionary<string, string>>("echo", query))["Body"]);
        var posted = await request.PostAsJsonAsync<Dictionary<string, string>, Dictionary<string, string>>("echo", new Dictionary<string, string> { ["X-Extra"] = "p" }, query);
        Assert.Equal(("Bearer t2", "zh-cn", "p"), (posted["Authorization"], posted["locale"], posted["X-Extra"]));
        // When only headers are given, the POST body arrives empty.
        Assert.Equal("", (await request.PostAsJsonAsync<Dictionary<string, string>>("echo", headers))["Body"]);
        Assert.Equal("Bearer t2", (await request.PostAsJsonAsync<Dictionary<string, string>>("echo"))["Authorization"]);
        await request.PostAsync("echo");
        scope.ServiceProvider.GetRequiredService<IContext>().SetToken("t3");
        // Called with no argument, SetToken picks up the token from the scoped IContext ("t3"), as
        // the next assertion shows.
        request.SetToken();
        request.AddHeaders("X-Trace", "1");
        Assert.Equal("Bearer t3", request.GetHttpClient().DefaultRequestHeaders.Authorization.ToString());
        Assert.Equal("1", request.GetHttpClient().DefaultRequestHeaders.GetValues("X-Trace").Single());

        using var stream = await request.PostStreamAsync("echo", headers, query);
        // The raw stream is the echo's JSON, whose Body value is itself JSON; that is why the
        // quotes appear escaped.
        Assert.Contains("{\\\"a\\\":\\\"1\\\"", await new StreamReader(stream).ReadToEndAsync());
        // Sends 123 zero bytes as the part named "file", which binds to Upload's IFormFile
        // parameter.
        var upload = new MultipartFormDataContent { { new ByteArrayContent(new byte[123]), "file", "notes.txt" } };
        Assert.Equal(new Dictionary<string, string> { ["Name"] = "notes.txt", ["Length"] = "123" }, await request.PostAsync<Dictionary<string, string>>("upload", upload));

        var totals = new List<long>();
        var completed = new TaskCompletionSource<string>();
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        // The progress callback receives running byte totals, and the completion callback receives
        // the target path.
        await request.DownloadFile("download", target, totals.Add, completed.SetResult);
        Assert.Equal(target, await completed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(20000, totals.Last());
        // The totals must never decrease, and the last one must equal the full 20000 bytes.
        Assert.Equal(totals.Order(), totals);
        Assert.Equal(Enumerable.Range(0, 20000).Select(x => (byte)x), File.ReadAllBytes(target));
    }

    [Fact]
    public async Task ServiceRequestTurnsErrorsIntoExceptions()
    {
        await using var app = await TestApp.StartHost();
        using var scope = ClientScope(app);
        var request = scope.ServiceProvider.GetRequiredService<IServiceRequest>();

        // A 403 becomes a plain Exception whose message is localized for the current culture;
        // after SetCulture("en") it is the English text.
        Assert.Equal("没有权限", (await Assert.ThrowsAsync<Exception>(() => request.GetAsync<string>("forbidden"))).Message);
        request.SetCulture("en");
        Assert.Equal("No permission", (await Assert.ThrowsAsync<Exception>(() => request.GetAsync<string>("forbidden"))).Message);
        // A 400 validation response becomes the reason phrase, a CRLF, then the content of the
        // errors object.
        Assert.Equal("Bad Request\r\n\"Name\":[\"Name is required\"]", (await Assert.ThrowsAsync<Exception>(() => request.GetAsync<string>("errors"))).Message);
        // A serialized exception in the body is thrown again as its own type, carrying its own
        // message.
        Assert.Equal("bad input", (await Assert.ThrowsAsync<ValidatedException>(() => request.GetAsync<string>("validated"))).Message);
        Assert.Equal("service down", (await Assert.ThrowsAsync<ServiceErrorException>(() => request.GetAsync<string>("service-error"))).Message);
        // A missing download raises an exception with the reason phrase; null callbacks are
        // acceptable here.
        Assert.Equal("Not Found", (await Assert.ThrowsAsync<Exception>(() => request.DownloadFile("missing", Path.GetTempFileName(), null, null))).Message);
    }

    [Fact]
    public void LoginContextTakesConfigAndHandsAssertionsToTheCaller()
    {
        var configured = new LoginContext(ServiceExtensions.GetConfiguration());
        Assert.Equal(("zh-cn", "Ver.1.2.3", "Copyright RalreVel Tests"), (configured.GetCulture(), configured.DefaultVersion, configured.DefaultCopyright));
        var bare = new LoginContext(new ConfigurationBuilder().Build());
        Assert.Equal((null, "Ver.0.0.0.1", "版权所有 © 2025 示例公司"), (bare.GetCulture(), bare.DefaultVersion, bare.DefaultCopyright));
        bare.SetPermissionInfo(new[] { "NOTE" });
        Assert.Equal(new[] { "NOTE" }, bare.GetPermissionInfo());

        // Each Assert overload passes its arguments to the caller's delegate and returns what the
        // delegate returns.
        Assert.True(bare.Assert(name => name == "NOTE", "NOTE"));
        Assert.False(bare.Assert((name, operate) => operate == "Update", "NOTE", "Find"));
        Assert.True(bare.Assert((name, operate) => operate == Operate.Approval, "NOTE", Operate.Approval));
        Assert.Equal("NOTE>ITEM", bare.AssertDependents((name, dependents) => name + ">" + dependents == "NOTE>ITEM", "NOTE", "ITEM") ? "NOTE>ITEM" : null);
        Assert.True(bare.AssertDependents((name, dependents, operate) => dependents == "ITEM" && operate == Operate.Delete, "NOTE", "ITEM", Operate.Delete));

        // With the one-argument constructor Operate stays null; Operate constants are plain
        // strings, for example Operate.Submit is "Submit".
        Assert.Equal(("NOTE", null), (new PermissionOperateAttribute("NOTE").Name, new PermissionOperateAttribute("NOTE").Operate));
        Assert.Equal("Print", new PermissionOperateAttribute("NOTE", "Print").Operate);
        Assert.Equal("Submit", new PermissionOperateAttribute("NOTE", Operate.Submit).Operate);
    }

    [Fact]
    public void Fido2CarriesTheWebAuthnRelyingParty()
    {
        var user = new Fido2User { Id = new byte[] { 1, 2, 3 }, Name = "ann", DisplayName = "Ann" };
        using var scope = TestApp.Start().CreateScope();
        var defaults = scope.ServiceProvider.GetRequiredService<IFido2>().RequestNewCredential(new RequestNewCredentialParams { User = user });
        // With no WebAuthn settings, the relying party defaults to id "localhost" and name
        // "RalreVel".
        Assert.Equal(("localhost", "RalreVel"), (defaults.Rp.Id, defaults.Rp.Name));
        Assert.Equal("ann", defaults.User.Name);

        var services = new ServiceCollection();
        // A separate collection with its own WebAuthn section checks that RpId, RpName and Origin
        // are carried through.
        new RalreVelBuilder(services, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["RalreVel:WebAuthn:RpId"] = "notes.test", ["RalreVel:WebAuthn:RpName"] = "Notes", ["RalreVel:WebAuthn:Origin"] = "https://notes.test",
        }).Build()).AddPack();
        var provider = services.BuildServiceProvider();
        Assert.Equal(("notes.test", "Notes"), (provider.GetRequiredService<IFido2>().RequestNewCredential(new RequestNewCredentialParams { User = user }) is var o ? (o.Rp.Id, o.Rp.Name) : default));
        // The single configured Origin becomes the only entry in Origins.
        Assert.Equal(new[] { "https://notes.test" }, provider.GetRequiredService<Fido2Configuration>().Origins);
    }
}
