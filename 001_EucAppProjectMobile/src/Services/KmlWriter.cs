/*
 * Builds a KML document as a string: a Document and one Placemark, both named after the given name
 * or a fixed fallback when it is blank or whitespace, with a single tessellated LineString of the
 * points. Each point becomes a longitude,latitude pair, and the pairs are separated by spaces.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace EucAppProject.Mobile.Services;

// Writes a minimal KML path: one Placemark holding a LineString of the points.
public static class KmlWriter
{
    public static string Build(string name, IReadOnlyList<LocalPoint> points)
    {
        // The writer reports UTF-8, so the declaration says utf-8, the encoding the file savers write.
        var sb  = new GpxWriter.Utf8Writer();
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), OmitXmlDeclaration = false };
        using (var w = XmlWriter.Create(sb, settings))
        {
            w.WriteStartDocument();
            w.WriteStartElement("kml", "http://www.opengis.net/kml/2.2");
            w.WriteStartElement("Document");
            w.WriteElementString("name", string.IsNullOrWhiteSpace(name) ? "Поездка" : name);
            w.WriteStartElement("Placemark");
            w.WriteElementString("name", string.IsNullOrWhiteSpace(name) ? "Поездка" : name);
            w.WriteStartElement("LineString");
            w.WriteElementString("tessellate", "1");
            var coords = new StringBuilder();
            foreach (var p in points)
            {
                // KML puts longitude before latitude. The invariant culture keeps a dot as the
                // decimal mark whatever the phone's locale. "0.#######" keeps up to seven decimals
                // and drops trailing zeros, so 37.6173 stays 37.6173 and 55.0 becomes 55.
                coords.Append(p.Lon.ToString("0.#######", CultureInfo.InvariantCulture));
                coords.Append(',');
                coords.Append(p.Lat.ToString("0.#######", CultureInfo.InvariantCulture));
                coords.Append(' ');
            }
            // Trim removes the space left after the last pair. With no points, the coordinates
            // element is written empty.
            w.WriteElementString("coordinates", coords.ToString().Trim());
            w.WriteEndElement(); // LineString
            w.WriteEndElement(); // Placemark
            w.WriteEndElement(); // Document
            w.WriteEndElement(); // kml
            w.WriteEndDocument();
            // The XmlWriter buffers its output, so it is flushed before the text is read back from
            // the string writer.
            w.Flush();
            return sb.ToString();
        }
    }
}
