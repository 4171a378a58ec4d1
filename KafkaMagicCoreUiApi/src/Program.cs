/*
 * Starts the web host. It picks a content root and log file path for each operating system, sets
 * up Serilog console and file logging, applies prefixed environment variables, and can bind
 * Kestrel to a configured loopback port. Startup then registers services and, once the host is
 * built, the request pipeline. Configuration failures are logged before the exception is rethrown;
 * otherwise locations are logged, a browser may be opened, and the app runs until shutdown.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System;
using System.Net;
using KafkaMagic.Core.UiApi;
using KafkaMagic.Core.UiApi.Model;
using Microsoft.Extensions.Configuration;
using System.Runtime.InteropServices;
using System.IO;
using Serilog;

// Only builds the browser URL; it stays 5000 unless a configured port parses, in which case
// Kestrel is bound to that port as well.
int port = 5000;
var options = new WebApplicationOptions();
string logFile;

// On macOS the content root is the executable's base directory, and the log file goes under
// Library/Logs in the parent of the ApplicationData folder.
if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
{
    string contentRootPath = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName;
    options = new WebApplicationOptions
    {
        ContentRootPath = contentRootPath,
        Args = args
    };
    string pathToUserAppDataFolder = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
    logFile = Path.Combine(pathToUserAppDataFolder, "Library/Logs/KafkaMagicLogs/KafkaMagicLogs.log");
}
else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
{
    options = new WebApplicationOptions
    {
        Args = args
    };
    // Relative path, so the log folder is resolved against the current working directory.
    logFile = "KafkaMagicLogs\\KafkaMagicLogs.log";
}
else
{
    options = new WebApplicationOptions
    {
        Args = args
    };
    // Null makes the Serilog callback skip the file sink, leaving console output only.
    logFile = null;
}

// Initialize ASPNetCore Host.
var builder = WebApplication.CreateBuilder(options);

var startup = new Startup(builder.Configuration);

try
{
    builder.Host
        .UseSerilog((ctx, lc) =>
        {
            lc.ReadFrom.Configuration(builder.Configuration)
              .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

            // add log file if path specified
            if (!string.IsNullOrWhiteSpace(logFile))
            {
                // Rolls to a new file each month and when a file reaches 1 GiB (1024 × 1024 × 1024
                // bytes), keeping 31 files.
                lc.WriteTo.File(logFile,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    retainedFileCountLimit: 31,
                    rollingInterval: RollingInterval.Month,
                    fileSizeLimitBytes: 1024 * 1024 * 1024);
            }
        });

    // Must run before the port lookup below, or a port supplied through a prefixed environment
    // variable would not be seen.
    builder.Configuration.AddEnvironmentVariables(prefix: EnvironmentVariables.PREFIX);

    if (int.TryParse(builder.Configuration[EnvironmentVariables.ConfigPortNumber], out int configPort))
    {
        port = configPort;
        // Listens on the loopback address only, so the UI is reachable just from this machine; a
        // non-numeric value leaves Kestrel's default binding.
        builder.WebHost.UseKestrel((context, options) =>
        {
            options.Listen(IPAddress.Loopback, configPort);
        });
    }

    // Kept inside the try so errors thrown while registering services, such as an unknown store
    // type, reach the diagnostic logging below.
    startup.ConfigureServices(builder.Services);
}
catch (Exception exception)
{
    // Built here only to obtain a logger for the failure; the rethrow then ends startup.
    var appWithErrors = builder.Build();
    var loggerWithErrors = (ILogger<Startup>)appWithErrors.Services.GetService(typeof(ILogger<Startup>));

    loggerWithErrors.LogInformation("KafkaMagic Version: {version}", BranchConfig.Version);
    loggerWithErrors.LogInformation("KafkaMagic config errors: {ex}", exception.ToString());
    loggerWithErrors.LogInformation("KafkaMagic WebRootPath {path}", builder.Environment.WebRootPath);
    loggerWithErrors.LogInformation("KafkaMagic Physical location {path}", AppDomain.CurrentDomain.BaseDirectory);
    loggerWithErrors.LogInformation("KafkaMagic AppContext.BaseDir {path}", AppContext.BaseDirectory);
    loggerWithErrors.LogInformation("KafkaMagic Launched from {path}", Environment.CurrentDirectory);
    throw;
}

var app = builder.Build();
var logger = (ILogger<Startup>)app.Services.GetService(typeof(ILogger<Startup>));
logger.LogInformation("KafkaMagic Version: {version}", BranchConfig.Version);
logger.LogInformation("KafkaMagic WebRootPath {path}", builder.Environment.WebRootPath);
logger.LogInformation("KafkaMagic Physical location {path}", AppDomain.CurrentDomain.BaseDirectory);
logger.LogInformation("KafkaMagic AppContext.BaseDir {path}", AppContext.BaseDirectory);
logger.LogInformation("KafkaMagic Launched from {path}", Environment.CurrentDirectory);

//Configure application request pipeline
startup.Configure(app, builder.Environment);

string startBrowser = builder.Configuration[EnvironmentVariables.StartBrowser];

if ("true".Equals(startBrowser, StringComparison.OrdinalIgnoreCase))
{
    // The random 32-hex-digit query string makes each launch URL unique.
    var url = $"http://localhost:{port}/?{Guid.NewGuid():N}";
    logger.LogInformation("KafkaMagic starting web browser on '{url}'", url);
    // Shell execution hands the URL to the operating system, which opens it in the default
    // browser.
    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
}

// Run
app.Run();
