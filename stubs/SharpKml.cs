// Small replacement for the SharpKml.Core library, which NuGet does not serve here: the parser
// and the SharpKml.Dom types that the plug-in reads, with only the members it calls. Elements
// are read with System.Xml.Linq by their local name; others are passed over.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Dom;

namespace SharpKml.Base
{
    public class Parser
    {
        public Element Root { get; private set; }

        /// <summary>
        /// The namespaces argument is ignored, and elements always match by local name whatever
        /// their namespace; in SharpKml, passing false is what makes the parser ignore namespaces.
        /// </summary>
        public void ParseString(string xml, bool namespaces)
        {
            Root = Read(XDocument.Parse(xml).Root);
        }

        private static Element Read(XElement x)
        {
            var kids = x.Elements().Select(Read).Where(k => k != null).ToList();
            var coordinates = Coordinates(x.Elements().FirstOrDefault(c => c.Name.LocalName == "coordinates")?.Value);
            Element e;
            switch (x.Name.LocalName)
            {
                case "kml": e = new Kml { Feature = kids.OfType<Feature>().FirstOrDefault() }; break;
                case "Document": e = new Document { Features = kids.OfType<Feature>().ToList() }; break;
                case "Folder": e = new Folder { Features = kids.OfType<Feature>().ToList() }; break;
                case "Placemark": e = new Placemark { Geometry = kids.OfType<Geometry>().FirstOrDefault() }; break;
                case "Point": e = new Point { Coordinate = coordinates?.FirstOrDefault() }; break;
                case "LineString": e = new LineString { Coordinates = coordinates }; break;
                case "LinearRing": e = new LinearRing { Coordinates = coordinates }; break;
                case "outerBoundaryIs": e = new OuterBoundary { LinearRing = kids.OfType<LinearRing>().FirstOrDefault() }; break;
                case "Polygon": e = new Polygon { OuterBoundary = kids.OfType<OuterBoundary>().FirstOrDefault() }; break;
                case "MultiGeometry": e = new MultipleGeometry { Geometry = kids.OfType<Geometry>().ToList() }; break;
                // Any element not listed here gives null, and it is dropped together with
                // everything under it, whereas SharpKml keeps unknown elements rather than
                // discarding them.
                default: return null;
            }
            if (e is Feature feature)
            {
                feature.Name = x.Elements().FirstOrDefault(c => c.Name.LocalName == "name")?.Value;
            }
            if (e is Geometry geometry)
            {
                // Only geometries read their id attribute here, whereas in SharpKml every
                // KmlObject does, features included.
                geometry.Id = (string)x.Attribute("id");
            }
            return e;
        }

        /// <summary>
        /// Reads "lon,lat[,alt]" tuples separated by whitespace.
        /// </summary>
        private static List<Vector> Coordinates(string text)
        {
            return text?.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Select(v => new Vector { Longitude = v[0], Latitude = v[1], Altitude = v.Length > 2 ? v[2] : (double?)null })
                .ToList();
        }
    }
}

namespace SharpKml.Dom
{
    public class Element
    {
    }

    public class Kml : Element
    {
        public Feature Feature { get; set; }
    }

    public class Feature : Element
    {
        public string Name { get; set; }
    }

    public class Container : Feature
    {
        public IEnumerable<Feature> Features { get; set; }
    }

    public class Document : Container
    {
    }

    public class Folder : Container
    {
    }

    public class Placemark : Feature
    {
        public Geometry Geometry { get; set; }
    }

    public class Geometry : Element
    {
        public string Id { get; set; }
    }

    public class Point : Geometry
    {
        public Vector Coordinate { get; set; }
    }

    public class LineString : Geometry
    {
        public IEnumerable<Vector> Coordinates { get; set; }
    }

    public class LinearRing : Geometry
    {
        public IEnumerable<Vector> Coordinates { get; set; }
    }

    public class OuterBoundary : Element
    {
        public LinearRing LinearRing { get; set; }
    }

    public class Polygon : Geometry
    {
        public OuterBoundary OuterBoundary { get; set; }
    }

    public class MultipleGeometry : Geometry
    {
        public IEnumerable<Geometry> Geometry { get; set; }
    }

    public class Vector
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
    }
}
