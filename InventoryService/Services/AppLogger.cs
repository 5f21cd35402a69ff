using Serilog;

namespace InventoryService.Services;

/// <summary>
/// The program's log. Until Initialize runs, Serilog's default logger drops every entry, so code
/// that logs before start-up (or in tests) needs no setup.
/// </summary>
public static class AppLogger
{
    public static void Initialize()
    {
        // One file per day beside the database, in the folder App uses when no Database:Path is
        // configured.
        var logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZenbeVo", "EstimateService", "logs");
        Directory.CreateDirectory(logFolder);

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(logFolder, "estimate-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30)
            .CreateLogger();
    }

    // Messages are passed as a value, not as the template, so braces in them (JSON bodies) are
    // written as they are.
    public static void Info(string message) => Log.Information("{Message:l}", message);

    public static void Warning(string message) => Log.Warning("{Message:l}", message);

    public static void Error(string message, Exception? exception = null) => Log.Error(exception, "{Message:l}", message);
}
