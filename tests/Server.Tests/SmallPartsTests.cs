/*
 * Tests single server parts on their own. Each test builds only what it needs. That is either the
 * application container on a fresh temporary folder, or a small ServiceCollection with an
 * ApplicationBuilder pipeline. The parts are link building, request logging and its matcher,
 * legacy value mapping, and App Insights sampling. They also include the UI authentication
 * middleware, NDJSON output, file-based data protection keys, JSON console output, and a few
 * helpers. LogCapture collects each formatted log message so tests can assert on the exact text.
 */
using System.Text;
using System.Text.Encodings.Web;
using Autofac;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Ui;

public class SmallPartsTests
{
    /// <summary>
    /// The extra arguments are spread after the data and logs folders.
    /// </summary>
    private static string[] Args(string dataDir, params string[] more) =>
        ["--DataDir=" + dataDir, "--LogsDir=" + Path.Combine(dataDir, "Logs"), .. more];

    private static IServiceProvider NewContainer(string dataDir) =>
        AutofacConfiguratorFactory.Create(new GlobalAppSettings(Args(dataDir)), new ServerStartupArguments()).Configure();

    private static string NewDir() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void Links_are_absolute_under_the_path_base_and_keep_the_times()
    {
        var container = NewContainer(NewDir());
        // IUris builds absolute links from the current request's scheme, host and path base, so a
        // request is set on the accessor first.
        container.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { Request = { Scheme = "https", Host = new HostString("h:5"), PathBase = "/srv" } };
        var uris = container.GetRequiredService<IUris>();
        // An unspecified-kind time is written without an offset, as in
        // fromTime=2020-01-02T03:04:05.
        var from = new DateTime(2020, 1, 2, 3, 4, 5);
        var sequence = new RandomSequence(Guid.Empty, 7);

        // With no sequence the updatedAfterTimestamp parameter is left out; with one, it is
        // appended in the sequence's own format.
        Assert.Equal("https://h:5/srv/api/timelines/k/activities?fromTime=2020-01-02T03:04:05&toTime=2020-01-02T04:04:05",
            uris.TimelineUpdatedActivities("k", from, from.AddHours(1), null));
        Assert.EndsWith("toTime=2020-01-02T04:04:05&updatedAfterTimestamp=" + sequence.Format(),
            uris.TimelineUpdatedActivities("k", from, from.AddHours(1), sequence));
    }

    [Fact]
    public async Task Request_logging_logs_only_the_requests_the_settings_match()
    {
        var log = new LogCapture();
        // Command-line style keys bind RequestLogging settings, with Paths:0 giving the first path
        // pattern.
        var services = new ServiceCollection()
            .AddSingleton(new GlobalAppSettings(Args(NewDir(), "--RequestLogging:LogAllDebugRequests=true", "--RequestLogging:Paths:0=/api/*")))
            .AddLogging(b => b.AddProvider(log))
            .BuildServiceProvider();
        var app = new ApplicationBuilder(services);
        // Run ends the pipeline after the logger, so each request gets the default 200.
        app.UseRequestLogging().Run(c => Task.CompletedTask);
        var pipeline = app.Build();

        // Only the first request has both a matching path and an X-Request-ID header. The second
        // lacks the header and the third lacks the path, and neither is logged.
        foreach (var (path, requestId) in new[] { ("/api/x", "1"), ("/api/x", null), ("/other", "2") })
        {
            var context = new DefaultHttpContext { Request = { Method = "GET", Path = path } };
            if (requestId != null)
            {
                context.Request.Headers["X-Request-ID"] = requestId;
            }

            await pipeline(context);
        }

        // The remote address prints as (null) because DefaultHttpContext has no connection
        // address.
        Assert.StartsWith("GET /api/x from (null), request id 1: 200 in ", Assert.Single(log.Lines));
    }

    [Theory]
    [InlineData("/api/x/y", "pc1", true)]
    [InlineData("/api/", "pc1", true)]
    [InlineData("/apix", "pc1", false)]
    [InlineData("/Api/x", "pc1", false)]
    [InlineData("/exact/", "pc1", true)]
    [InlineData("/exact/sub", "pc1", false)]
    [InlineData("/api/x", null, false)]
    [InlineData("/api/x", "pc2", false)]
    public void Matcher_filters_by_path_prefix_and_header(string path, string? deviceName, bool expected)
    {
        var settings = new RequestLoggingSettings { Paths = ["/api/*", "/exact"], DeviceNames = ["pc1"] };
        var matcher = RequestMatcher.Create(() => true, settings, new LoggerFactory().CreateLogger<RequestMatcher>());
        var context = new DefaultHttpContext { Request = { Path = path } };
        if (deviceName != null)
        {
            context.Request.Headers["ManicTime-Env-DeviceSystemName"] = deviceName;
        }

        Assert.Equal(expected, matcher.IsMatch(context));
    }

    [Fact]
    public void Legacy_values_come_from_resources_and_text_data()
    {
        var start = new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // The text data carries the related activity id 5 and the note, which reappear as
        // relatedActivityId and notes.
        var textData = LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 5, "a note", null);
        var activity = new ActivityResource { DisplayName = "A", StartTime = start, EndTime = start.AddHours(1), GroupId = "g", TextData = textData };
        var groups = new Dictionary<string, Change> { ["g"] = new("e1") };

        // The group id "g" is mapped to "e1" through the groups dictionary.
        var values = LegacyEntityValueFactory.CreateActivity(activity, true, groups, [])!;

        Assert.Equal(new Dictionary<string, object>
        {
            ["relatedActivityId"] = 5, ["notes"] = "a note", ["name"] = "A", ["groupId"] = "e1", ["isActive"] = false,
            ["timeInterval"] = "2020-01-02T03:04:05.0000000+00:00/2020-01-02T04:04:05.0000000+00:00"
        }, values.ToDictionary());
        // An end before the start gives no values at all.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start, EndTime = start.AddSeconds(-1) }, true, groups, []));

        // The name comes from the text data, "kept", not from DisplayName. The leading byte-order
        // mark is tolerated, and the folder id maps from f to e2.
        var group = LegacyEntityValueFactory.CreateGroup(new GroupResource
        {
            DisplayName = "shown", FolderId = "f",
            TextData = "\uFEFF<TagGroupTextData><Name>kept</Name><IsOvernightActivity>true</IsOvernightActivity><Empty/></TagGroupTextData>"
        }, new() { ["f"] = new("e2") });
        Assert.Equal(new Dictionary<string, object> { ["name"] = "kept", ["skipColor"] = false, ["folderId"] = "e2" }, group.ToDictionary());
    }

    [Fact]
    public void Sampling_puts_the_extended_processor_ahead_of_the_sampler()
    {
        var log = new LogCapture();
        // A full WebApplication is built so that ConfigureAppInsights can resolve
        // TelemetryConfiguration from app.Services.
        var builder = WebApplication.CreateBuilder();
        builder.Logging.AddProvider(log);
        builder.Services.AddAppInsights(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AppInsightsSampling:Percentage"] = "50", ["AppInsightsSampling:ExcludedCategories:0"] = "Oblatix"
        }).Build());
        var app = builder.Build();

        app.ConfigureAppInsights();

        var configuration = app.Services.GetRequiredService<TelemetryConfiguration>();
        Assert.IsType<LocalTelemetryChannel>(configuration.TelemetryChannel);
        var processors = configuration.DefaultTelemetrySink.TelemetryProcessors.Select(p => p.GetType()).ToList();
        // The extended processor must sit directly before the standard sampler in the sink's
        // chain.
        Assert.Equal(processors.IndexOf(typeof(SamplingTelemetryProcessor)) - 1, processors.IndexOf(typeof(ExtendedSamplingTelemetryProcessor)));
        // The sampling settings are logged as JSON, with the percentage written as 50.0.
        Assert.Contains(log.Lines, l => l.StartsWith("Sampling enabled: {\"Percentage\":50.0"));
    }

    [Theory]
    [InlineData(SeverityLevel.Critical, "Other", 100.0)]
    [InlineData(SeverityLevel.Warning, "Other", 100.0)]
    [InlineData(SeverityLevel.Information, "oblatix.Server.X", 100.0)]
    [InlineData(SeverityLevel.Information, "Other.Oblatix", 50.0)]
    [InlineData(null, " ", 50.0)]
    public void Severity_and_category_exclude_from_sampling(SeverityLevel? severity, string category, double expected)
    {
        // Warning and above, or a category starting with "Oblatix" in any case, is raised to 100
        // percent and so kept. "Other.Oblatix" and a blank category keep 50.
        var trace = new TraceTelemetry("m") { SeverityLevel = severity, Properties = { ["CategoryName"] = category } };
        ISupportSampling sampling = trace;
        sampling.SamplingPercentage = 50;
        var next = new Sink();

        new ExtendedSamplingTelemetryProcessor(next, ["Oblatix"], SeverityLevel.Warning).Process(trace);

        Assert.Equal(expected, sampling.SamplingPercentage);
        // The item is passed to the next processor in every row.
        Assert.Same(trace, next.Last);
    }

    [Theory]
    [InlineData(typeof(PingRequest), true)]
    [InlineData(typeof(OpenRequest), false)]
    public async Task Ui_middleware_authenticates_requests_that_need_it(Type requestType, bool authenticated)
    {
        // The cache scans this test assembly, so the private PingRequest and OpenRequest classes
        // are the known UI requests.
        var services = new ServiceCollection()
            .AddSingleton(new RequestTypeCache(typeof(SmallPartsTests).Assembly))
            .AddLogging()
            .AddAuthorization(o => o.DefaultPolicy = new AuthorizationPolicyBuilder("Test").RequireAuthenticatedUser().Build());
        services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, TestAuthentication>("Test", null);
        var provider = services.BuildServiceProvider();
        var app = new ApplicationBuilder(provider);
        app.UseUi().Run(c => Task.CompletedTask);
        var context = new DefaultHttpContext { RequestServices = provider };
        // The request is named by the lowercased type name in the requestName route value.
        context.Request.RouteValues = new RouteValueDictionary { ["controller"] = "UiRequests", ["action"] = "Post", ["requestName"] = requestType.Name.ToLowerInvariant() };

        await app.Build()(context);

        // Only the Authenticated request runs the Test scheme, so only it ends with an
        // authenticated user.
        Assert.Equal(authenticated, context.User.Identity?.IsAuthenticated == true);
    }

    [Fact]
    public async Task Items_are_written_as_ndjson()
    {
        using var stream = new MemoryStream();

        await Items().WriteToNdJsonStreamAsync(stream);

        // Each item is written as camel-case JSON followed by a single "\n".
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n", Encoding.UTF8.GetString(stream.ToArray()));

        static async IAsyncEnumerable<Item> Items()
        {
            yield return new Item("a", 1);
            // Yielding makes the second item arrive asynchronously, so the writer must await
            // between items.
            await Task.Yield();
            yield return new Item("b", 2);
        }
    }

    [Fact]
    public void Data_protection_keys_are_encrypted_files_read_back_after_a_restart()
    {
        // The key and IV are set up before protecting, in the same order Program.Run uses.
        CipherSetup.InitializeKey();
        CipherSetup.InitializeIv();
        var dataDir = NewDir();
        var keyDir = Path.Combine(dataDir, ".DataProtectionKeys");

        var secret = Protector(dataDir).Protect("value");

        // The one key file does not contain a plain key element, so keys are stored encrypted.
        Assert.DoesNotContain("<key", File.ReadAllText(Assert.Single(Directory.GetFiles(keyDir, "*.xml"))));
        // A protector from a new container reads the key back from the folder and unprotects the
        // value.
        Assert.Equal("value", Protector(dataDir).Unprotect(secret));

        var badFile = Path.Combine(keyDir, "bad.xml");
        File.WriteAllText(badFile, "<key/>");
        // The unreadable file is skipped and deleted, leaving the one real key.
        Assert.Single(NewContainer(dataDir).GetRequiredService<FileXmlRepository>().GetAllElements());
        Assert.False(File.Exists(badFile));

        var keyFile = Assert.Single(Directory.GetFiles(keyDir, "*.xml"));
        // While the key file is opened with no sharing, reading keys throws IOException instead of
        // deleting the file.
        using (File.Open(keyFile, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Throws<IOException>(() => NewContainer(dataDir).GetRequiredService<FileXmlRepository>().GetAllElements());
        }

        // After the lock is released the same key still unprotects the value.
        Assert.Equal("value", Protector(dataDir).Unprotect(secret));

        static IDataProtector Protector(string dataDir)
        {
            var services = new ServiceCollection().AddLogging();
            // Data protection is tied to the container resolved from the application container
            // itself.
            services.ConfigureDataProtection(NewContainer(dataDir).GetRequiredService<IContainer>());
            return services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>().CreateProtector("test");
        }
    }

    [Fact]
    public void Console_writer_writes_one_json_object_a_line()
    {
        // Console.Out and the writer output are both restored in finally, so later tests see plain
        // output.
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
        try
        {
            ConsoleWriter.Info("started");
        }
        finally
        {
            ConsoleWriter.Output = new PlainConsoleWriterOutput();
            Console.SetOut(original);
        }

        // The JSON output writes one object per line with Type and Content fields.
        Assert.Contains("{\"Type\":\"Info\",\"Content\":\"started\"}" + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void Small_parts_decode_and_hash()
    {
        // Pins the bytes HexStringToBytes gives for this three-character input.
        Assert.Equal(new byte[] { 1, 10, 0 }, HexDecoder.HexStringToBytes("2a0"));
        Assert.Equal("kAHHuPzBC9QOgt10VAS/im==", LicenseKeyHashGenerator.GenerateHash("abc"));
        // IsNullOrEmpty works on a null receiver and treats null as empty.
        Assert.True(((IList<int>?)null).IsNullOrEmpty());
        Assert.False(new List<int> { 1 }.IsNullOrEmpty());
    }

    private record Item(string Name, int Count);

    /// <summary>
    /// The UiRequest attribute sets whether the UI middleware authenticates this request type.
    /// </summary>
    [UiRequest(UiRequestAccess.Authenticated)]
    private class PingRequest;

    [UiRequest(UiRequestAccess.Anonymous)]
    private class OpenRequest;

    /// <summary>
    /// Keeps the last item it is given, so a test can check the item was forwarded.
    /// </summary>
    private sealed class Sink : ITelemetryProcessor
    {
        public ITelemetry? Last { get; private set; }

        public void Process(ITelemetry item) => Last = item;
    }

    /// <summary>
    /// Every authentication succeeds with an identity of the Test type.
    /// </summary>
    private sealed class TestAuthentication(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync() =>
            Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new(new System.Security.Claims.ClaimsIdentity("Test")), "Test")));
    }

    /// <summary>
    /// Serves as both provider and logger, so all categories write into one list.
    /// </summary>
    private sealed class LogCapture : ILoggerProvider, ILogger
    {
        public List<string> Lines { get; } = [];

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Locked because requests may log from several threads at once.
            lock (Lines)
            {
                Lines.Add(formatter(state, exception));
            }
        }

        public void Dispose()
        {
        }
    }
}
