using System.Xml.Serialization;

namespace SMLoggerFree.Data
{
  /// <summary>
  /// One value of a device: a holding register (two for "Float", high word first) read as
  /// "UInt16", "Int16" or "Float".
  /// </summary>
  public class ModBusParameter
  {
    public string name { get; set; }
    public int address { get; set; }
    public string type { get; set; } = "UInt16";
    public bool displayDashboard { get; set; }

    // Last value read, in the current culture.
    [XmlIgnore]
    public string stringValue { get; set; }
  }
}
