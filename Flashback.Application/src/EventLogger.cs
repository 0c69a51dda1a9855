/*
 * Writes each named event and its optional parameters as one JSON line at Info level through NLog.
 * If serializing or logging fails, it records an error instead of throwing.
 */
namespace Flashback.Application
{
  using System;

  using Newtonsoft.Json;

  public static class EventLogger
  {
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public static void Log(string eventName, object parameters = null)
    {
      try
      {
        string logEventJsonMessage = JsonConvert.SerializeObject(new { Event = eventName, Parameters = parameters });

        Logger.Info(logEventJsonMessage);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to log");
      }
    }
  }
}
