/*
 * Builds the Serilog logger from an optional logconfig.json in the base directory. Its Path entry
 * picks the log folder, and its Debug entry picks Debug or Information as the minimum level.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Serilog;


namespace TransferAgentService
{
  class LoggerConfig
  {
    public ILogger GetLogger()
    {
      var configuration = ReadLoggerConfiguration();

      string logPath = GetLogPath(configuration);

      bool debugEnabled = GetLogDebugFlag(configuration);

      LoggerConfiguration config = new LoggerConfiguration()
        .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
        .Enrich.FromLogContext()
        .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
        .WriteTo.File(logPath + "/V300UsbService.txt", outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
        fileSizeLimitBytes: 1 * 1024 * 1024 * 1024, // 1GiB
        rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 31)
        .WriteTo.Sink(new DebugLoggerSink());

      if (debugEnabled)
      {
        config = config.MinimumLevel.Debug();
      }
      else
      {
        config = config.MinimumLevel.Information();
      }
      return config.CreateLogger();
    }

    private string GetLogPath(IConfiguration configuration)
    {
      var logPathSection = configuration.GetSection("Path");
      var path = AppDomain.CurrentDomain.BaseDirectory + @"/Logs";
      if (logPathSection.Exists())
      {
        // A configured path is used only if the folder already exists; otherwise logs go to Logs
        // under the base directory.
        if (Directory.Exists(logPathSection.Value))
        {
          path = logPathSection.Value;
        }
      }
      return path;
    }

    private bool GetLogDebugFlag(IConfiguration configuration)
    {
      var debugSection = configuration.GetSection("Debug");
      var debugFlag = false;
      if (debugSection.Exists())
      {
        try
        {
          // Text that is not true or false is ignored, and debug stays off.
          debugFlag = Boolean.Parse(debugSection.Value);
        }
        catch
        {
        }
      }
      return debugFlag;
    }

    private IConfiguration ReadLoggerConfiguration()
    {
      var builder = new ConfigurationBuilder()
      .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
      .AddJsonFile("logconfig.json");
      try
      {
        // The JSON file is not marked optional, so a missing file throws here, and the empty
        // configuration that replaces it gives all defaults.
        return builder.Build();
      }
      catch (FileNotFoundException)
      {
        return new ConfigurationBuilder().Build();
      }
    }
  }
}
