using System.Globalization;
using System.Text;
using System.Xml;

namespace EucAppProject.Mobile.Services;

// Writes a minimal GPX 1.1 track: one trk with one trkseg of trkpt (time, and speed in m/s under
// extensions), the shape TrackImporter.ParseGpx reads back.
public static class GpxWriter
{
    private const string Ns = "http://www.topografix.com/GPX/1/1";

    public static string Build(string name, IReadOnlyList<LocalPoint> points)
    {
        var sb = new Utf8Writer();
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), OmitXmlDeclaration = false };
        using (var w = XmlWriter.Create(sb, settings))
        {
            var title = string.IsNullOrWhiteSpace(name) ? "Поездка" : name;
            w.WriteStartDocument();
            w.WriteStartElement("gpx", Ns);
            w.WriteAttributeString("version", "1.1");
            w.WriteAttributeString("creator", "EucAppProject");
            w.WriteStartElement("trk", Ns);
            w.WriteElementString("name", Ns, title);
            w.WriteStartElement("trkseg", Ns);
            foreach (var p in points)
            {
                w.WriteStartElement("trkpt", Ns);
                w.WriteAttributeString("lat", p.Lat.ToString("0.#######", CultureInfo.InvariantCulture));
                w.WriteAttributeString("lon", p.Lon.ToString("0.#######", CultureInfo.InvariantCulture));
                // A point without a known time (MinValue) is written without <time>.
                if (p.TsUtc != DateTime.MinValue)
                    w.WriteElementString("time", Ns, DateTime.SpecifyKind(p.TsUtc, DateTimeKind.Utc)
                        .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                if (p.SpeedKmh is float kmh)
                {
                    w.WriteStartElement("extensions", Ns);
                    w.WriteElementString("speed", Ns, (kmh / 3.6).ToString("0.###", CultureInfo.InvariantCulture));
                    w.WriteEndElement();
                }
                w.WriteEndElement(); // trkpt
            }
            w.WriteEndElement(); // trkseg
            w.WriteEndElement(); // trk
            w.WriteEndElement(); // gpx
            w.WriteEndDocument();
            w.Flush();
            return sb.ToString();
        }
    }

    // A StringWriter that reports UTF-8, so the declaration names the encoding the file savers write.
    internal sealed class Utf8Writer : StringWriter
    {
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
