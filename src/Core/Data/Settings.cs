/*
 * Keeps the program settings as one instance, read from settings.xml beside the executable when
 * the class is first used and written back by Save. With no file, the property defaults apply. A
 * file that exists is read with XmlSerializer, so any property missing from it keeps its default.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace SMLoggerFree.Data
{
  /// <summary>
  /// Program settings, kept in settings.xml beside the executable.
  /// </summary>
  public class Settings
  {
    private static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml");
    public static Settings Instance { get; } = Load();

    public string lastFileName { get; set; } = "";
    public string DefaultParametersPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "basic_config.xml");
    public int reconnectionInterval { get; set; } = 5000;
    public int maxReconnectionTimes { get; set; } = 10;
    public bool sendToRemoteServer { get; set; }
    public string remoteServerUrl { get; set; } = "";
    public string remoteServerLogin { get; set; } = "";
    public string remoteServerPassword { get; set; } = "";

    private static Settings Load()
    {
      if (!File.Exists(path))
      {
        return new Settings();
      }
      using (FileStream stream = File.OpenRead(path))
      {
        return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
      }
    }

    public void Save()
    {
      // The StreamWriter replaces the whole file.
      using (StreamWriter writer = new StreamWriter(path))
      {
        new XmlSerializer(typeof(Settings)).Serialize(writer, this);
      }
    }
  }
}
