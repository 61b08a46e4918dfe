/*
 * Adds an "Import KML..." submenu to the host's File menu and turns the placemarks of a chosen
 * .kml or .kmz file into mission items: waypoints, geofences, survey areas or corridor areas. Each
 * menu handler opens a file picker and passes the chosen path to the shared KmlReader. KmlReader
 * unpacks a KMZ into the temp folder and walks placemarks recursively through containers. It
 * flattens polygons, line strings, points and multi-geometries into one dictionary of coordinate
 * lists keyed by de-duplicated names. Each handler then adds one mission item per entry and calls
 * ForceMissionUpdate so the mission view reflects the additions.
 */
using gdGCS.MissionStorage;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DarkUI.Docking;
using System.IO;
using System.IO.Compression;
using GDPlugin;
using Utilities;


namespace KmlImportPlugin
{
    public partial class KmlImport : IPlugin
    {
        public DarkToolWindow pluginUI { get; set; }
        public string Name => "KML Import Tool";

        public string InsertAfter => "";

        public string MenuPath => "";

        public string gcsVersion => "1.8.11.0";

        public bool isWidget => false;

        public bool isLicenseValidated { get; set; }
        /// <summary>
        /// Menu captions are resolved by passing their English text to GetResourceValue, with the
        /// provider scoped to the KmlImport type.
        /// </summary>
        LanguageProvider L = new LanguageProvider(typeof(KmlImport));

        public void Run()
        {

        }

        public void RunOnClose()
        {
           
        }

        public void RunOnStart()
        {
            // The menu entries are created only here, so the import commands do not exist until
            // the host calls RunOnStart.
            InitializeMenu();
        }

        /// <summary>
        /// Initializes our menu entries on the top ToolStripMenu
        /// </summary>
        private void InitializeMenu()
        {
            // Passing false limits the search to the top-level strip items; if no item named
            // "Menu_File" is found, no menu entries are added at all.
            ToolStripItem[] items = gdGCS.MainView.GetInstance().TopMenuToolStrip.Items.Find("Menu_File", false);

            // The first match is cast to ToolStripDropDownButton, so the File item must be of that
            // type for the submenu to be attached.
            if (items.Length > 0)
            {
                // The parent entry has no Click handler; it only serves as the drop-down that
                // holds the four import commands.
                var cmdImportKML = new ToolStripMenuItem
                {
                    ForeColor = System.Drawing.Color.FromArgb(220, 220, 220),
                    Name = "importKML",
                    Text =  L.GetResourceValue("Import KML..."),
                    Size = new System.Drawing.Size(180, 22),
                };

                var cmdKmlGeofence = new ToolStripMenuItem
                {
                    ForeColor = System.Drawing.Color.FromArgb(220, 220, 220),
                    Name = "importKMLGeofence",
                    Text = L.GetResourceValue("Import geofence area"),
                    Size = new System.Drawing.Size(180, 22)
                };
                cmdKmlGeofence.Click += ImportKMLGeofence_Click;

                var cmdKmlSurveyPolygon = new ToolStripMenuItem
                {
                    ForeColor = System.Drawing.Color.FromArgb(220, 220, 220),
                    Name = "importKMLSurveyPolygon",
                    Text = L.GetResourceValue("Import survey area"),
                    Size = new System.Drawing.Size(180, 22)
                };
                cmdKmlSurveyPolygon.Click += ImportKMLSurveyPolygon_Click;

                var cmdKmlCorridorPolygon = new ToolStripMenuItem
                {
                    ForeColor = System.Drawing.Color.FromArgb(220, 220, 220),
                    Name = "importKMLCorridorPolygon",
                    Text = L.GetResourceValue("Import corridor area"),
                    Size = new System.Drawing.Size(180, 22)
                };
                cmdKmlCorridorPolygon.Click += ImportKMLCorridorPolygon_Click;

                var cmdKmlFlightPath = new ToolStripMenuItem
                {
                    ForeColor = System.Drawing.Color.FromArgb(220, 220, 220),
                    Name = "importKMLFlightPath",
                    Text = L.GetResourceValue("Import fligh path"),
                    Size = new System.Drawing.Size(180, 22)
                };
                cmdKmlFlightPath.Click += ImportKMLFlightPath_Click;

                cmdImportKML.DropDownItems.Add(cmdKmlGeofence);
                cmdImportKML.DropDownItems.Add(cmdKmlSurveyPolygon);
                cmdImportKML.DropDownItems.Add(cmdKmlCorridorPolygon);
                cmdImportKML.DropDownItems.Add(cmdKmlFlightPath);

                ((ToolStripDropDownButton)items[0]).DropDownItems.AddRange(new ToolStripItem[] {
                    new ToolStripSeparator(),
                    cmdImportKML
                });
            }
        }

        /// <summary>
        /// Turns every point of every non-empty entry into a waypoint with the fixed id and frame
        /// values set below; altitude is narrowed to float while latitude and longitude are passed
        /// as they are.
        /// </summary>
        private void ImportKMLFlightPath_Click(object sender, EventArgs e)
        {
            using (var fileDialog = new OpenFileDialog())
            {
                fileDialog.Filter = "KML File|*.kml;*.kmz";
                // The dialog result is not checked; on cancel FileName is empty, ParseKmlFile
                // returns an empty dictionary, and only the mission refresh runs.
                fileDialog.ShowDialog();

                string fname = fileDialog.FileName;

                // Entries are visited in dictionary order, so each placemark's points stay
                // together as one block of waypoints.
                foreach (var item in KmlReader.GetInstance().ParseKmlFile(fname))
                {
                    if (item.Value.Count != 0)
                    {
                        List<Locationwp> list = new List<Locationwp>();

                        foreach (var point in item.Value)
                        {
                            list.Add(new Locationwp
                            {
                                id = 16,
                                lat = point.Lat,
                                lng = point.Lng,
                                alt = (float)point.Alt,
                                frame = 3
                            });
                        }
                        
                        // Each entry is added with its own AddWPRange call, one range per
                        // placemark, or a single range for all gathered points.
                        gdGCS.MainView.Mission.AddWPRange(list, true);
                        
                    }
                }

                gdGCS.MainView.Mission.ForceMissionUpdate();
            }
        }

        private void ImportKMLGeofence_Click(object sender, EventArgs e)
        {
            using (var fileDialog = new OpenFileDialog())
            {
                fileDialog.Filter = "KML File|*.kml;*.kmz";
                fileDialog.ShowDialog();

                string fname = fileDialog.FileName;

                // Each dictionary entry becomes one fence, named by its key, so names follow the
                // de-duplication rules in ParseGeometry. Entries with no coordinates are skipped.
                Dictionary<string, List<PointLatLngAlt>> fenceKeyValuePairs = KmlReader.GetInstance().ParseKmlFile(fname);

                // This check only skips the loop; the mission refresh below still runs when the
                // file produced no entries.
                if (fenceKeyValuePairs.Count > 0)
                {
                    foreach (var entry in fenceKeyValuePairs)
                    {
                        var bounds = entry.Value;
                        if (bounds.Count == 0)
                            continue;
                        GeoFence geoFence = new GeoFence();
                        geoFence.Bounds = bounds;
                        geoFence.Name = entry.Key;
                        // The fence's waypoint sits on the first vertex of its bounds, narrowed to
                        // float. For example, bounds starting at (47.1, 8.5, 0) place the waypoint
                        // there with the fixed id shown.
                        geoFence.Waypoint = new Locationwp
                        {
                            lat = (float)bounds.First().Lat,
                            lng = (float)bounds.First().Lng,
                            alt = (float)bounds.First().Alt,
                            id = 5002
                        };
                        gdGCS.MainView.Mission.AddFence(geoFence);
                    }
                }
                gdGCS.MainView.Mission.ForceMissionUpdate();
            }
        }

        private void ImportKMLSurveyPolygon_Click(object sender, EventArgs e)
        {
            // The survey and corridor handlers differ only in which mission collection receives
            // the area.
            ImportKMLAreas((name, bounds) => gdGCS.MainView.Mission.AddSurvey(new Survey { Name = name, Bounds = bounds }));
        }

        private void ImportKMLCorridorPolygon_Click(object sender, EventArgs e)
        {
            ImportKMLAreas((name, bounds) => gdGCS.MainView.Mission.AddCorridor(new Corridor { Name = name, Bounds = bounds }));
        }

        /// <summary>
        /// Hands each entry of the picked file to addArea, named by its key, then refreshes the
        /// mission whether or not any area was added.
        /// </summary>
        private void ImportKMLAreas(Action<string, List<PointLatLngAlt>> addArea)
        {
            using (var fileDialog = new OpenFileDialog())
            {
                fileDialog.Filter = "KML File|*.kml;*.kmz";
                fileDialog.ShowDialog();

                // Unlike the geofence and flight-path handlers, entries are handed over even when
                // their coordinate list is empty.
                foreach (var item in KmlReader.GetInstance().ParseKmlFile(fileDialog.FileName))
                {
                    addArea(item.Key, item.Value);
                }
                gdGCS.MainView.Mission.ForceMissionUpdate();
            }
        }
    }

    /// <summary>
    /// Reads KML or KMZ files into named coordinate lists; GetInstance lazily creates one shared
    /// reader, though the public constructor still allows separate instances.
    /// </summary>
    public class KmlReader
    {
        /// <summary>
        /// Holds the shared reader, created on the first GetInstance call and reused afterwards.
        /// </summary>
        private static KmlReader _instance;

        public KmlReader()
        {
        }

        /// <summary>
        /// Extracts the placemarks from a feature, adding it as an element doesn't suffice as we're not deserializing a specific KML block.
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="placemarks"></param>
        private void ExtractPlacemarks(SharpKml.Dom.Feature feature, List<SharpKml.Dom.Placemark> placemarks)
        {
            // Placemarks are collected in document order; containers such as documents and folders
            // are descended into recursively, and any other feature kind is ignored.
            if (feature is SharpKml.Dom.Placemark placemark)
            {
                placemarks.Add(placemark);
            }
            else if (feature is SharpKml.Dom.Container container)
            {
                foreach (var subFeature in container.Features)
                {
                    ExtractPlacemarks(subFeature, placemarks);
                }
            }
        }

        public static KmlReader GetInstance()
        {
            if (_instance == null)
            {
                _instance = new KmlReader();
            }
            return _instance;
        }

        /// <summary>
        /// Checks whether the KMZ actually contains a KML file and extracts it for parsing.
        /// </summary>
        /// <param name="filePath"></param>
        private void ProcessKmz(ref string filePath)
        {
            // KMZ detection is a case-insensitive search for ".kmz" anywhere in the path, not a
            // check of the file contents; any other path is left unchanged.
            if (filePath.ToLower().Contains(".kmz"))
            {
                using (var zip = ZipFile.OpenRead(filePath))
                {
                    // With no entry whose name contains "kml", filePath is set to null, so the
                    // caller reads nothing.
                    if (!zip.Entries.Any(x => x.Name.ToLower().Contains("kml")))
                    {
                        filePath = null;
                        return;
                    }
                    // The first entry whose name contains "kml" is used. It is extracted into the
                    // temp folder under its own entry name, replacing any earlier file of that
                    // name, and the caller's path is redirected to it through the ref parameter.
                    var kmlfile = zip.Entries.First(x => x.Name.ToLower().Contains("kml"));
                    filePath = Path.GetTempPath() + kmlfile.Name;
                    kmlfile.ExtractToFile(filePath, overwrite:true);
                }
            }
        }

        /// <summary>
        /// Parses a KML file and returns a dictionary of all items deemed as a placemark and its corresponding coordinates.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public Dictionary<string, List<PointLatLngAlt>> ParseKmlFile(string filePath)
        {
            var ret = new Dictionary<string, List<PointLatLngAlt>>();
            // A missing or empty path, or a KMZ holding no KML, returns an empty dictionary, so
            // callers add nothing.
            if (File.Exists(filePath))
            {
                ProcessKmz(ref filePath);
                if (filePath == null)
                    return ret;
                string kmlrawstring;
                // The whole file is read into memory as text before being handed to the SharpKml
                // parser.
                using (var stream = new StreamReader(File.OpenRead(filePath)))
                {
                    kmlrawstring = stream.ReadToEnd();
                }
                SharpKml.Base.Parser parser = new SharpKml.Base.Parser();
                parser.ParseString(kmlrawstring, true);

                List<SharpKml.Dom.Placemark> placemarks = new List<SharpKml.Dom.Placemark>();
                // Only a document whose root element is kml is walked; any other root leaves the
                // result empty.
                if (parser.Root is SharpKml.Dom.Kml kmlRoot)
                {
                    ExtractPlacemarks(kmlRoot.Feature, placemarks);

                    // Placemarks are parsed in document order, so when names clash the earlier
                    // placemark keeps the plain name.
                    foreach (var kmlplacemark in placemarks)
                    {
                        ParseGeometry(kmlplacemark.Geometry, kmlplacemark.Name, ret);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Parses the geometry.
        /// </summary>
        /// <param name="geo"></param>
        /// <param name="name"></param>
        /// <param name="ret"></param>
        private void ParseGeometry(SharpKml.Dom.Geometry geo, string name, Dictionary<string, List<PointLatLngAlt>> ret)
        {
            // A fresh list is built on each call, including each recursive call for a child
            // geometry.
            var list = new List<PointLatLngAlt>();

            // A placemark without a geometry adds nothing.
            if (geo == null)
                return;

            // A placemark without a name falls back to its geometry's Id, or "", and ret is keyed by this
            // name, so it must be unique. Clashes are resolved first by appending the geometry Id,
            // then its ToString text. For example, a second "Area" whose geometry Id is "p2"
            // becomes "Areap2".
            if (string.IsNullOrEmpty(name))
            {
                name = geo.Id ?? string.Empty;
            }

            if (ret.ContainsKey(name))
            {
                name = name + geo.Id;
            }

            if (ret.ContainsKey(name))
            {
                name = name + geo.ToString();
            }

            if (ret.ContainsKey(name))
                return;

            // Matching is on the exact runtime type, so only polygons, line strings, points and
            // multi-geometries yield coordinates; any other geometry adds nothing.
            Type type = geo.GetType();

            if (type == typeof(SharpKml.Dom.Polygon))
            {
                var poly = (SharpKml.Dom.Polygon)geo;
                // Only the outer ring is read, so inner boundaries (holes) are dropped; a missing
                // altitude becomes 0, as in the other branches.
                if (poly.OuterBoundary?.LinearRing?.Coordinates == null)
                    return;

                foreach (var item in poly.OuterBoundary.LinearRing.Coordinates)
                {
                    list.Add(new PointLatLngAlt(item.Latitude, item.Longitude, item.Altitude ?? 0));

                }
                // The ring's points are stored in file order, including a closing point if the
                // file repeats the first vertex.
                ret.Add(name, list);
                return;
            }
            if (type == typeof(SharpKml.Dom.LineString))
            {
                var line = (SharpKml.Dom.LineString)geo;

                if (line.Coordinates == null)
                    return;

                foreach (var item in line.Coordinates)
                {
                    list.Add(new PointLatLngAlt(item.Latitude, item.Longitude, item.Altitude ?? 0));
                }

                ret.Add(name, list);

                return;
            }

            if (type == typeof(SharpKml.Dom.Point))
            {
                var point = (SharpKml.Dom.Point)geo;

                if (point.Coordinate == null)
                    return;

                // All points across the file are merged under the single key "PointList", whatever
                // their own names, and the name resolved above only decides whether a point is
                // skipped. For example, point placemarks "A", "B" and "C" produce one entry,
                // "PointList", holding three points in document order.
                if (ret.ContainsKey("PointList"))
                {
                    list = ret["PointList"];
                    ret.Remove("PointList");
                }

                list.Add(new PointLatLngAlt(point.Coordinate.Latitude, point.Coordinate.Longitude, point.Coordinate.Altitude ?? 0d));

                ret.Add("PointList", list);

                return;
            }

            // Each child geometry is parsed under the parent name plus the child's Id, or its
            // position when it has none, so that children do not collide with each other or with
            // the parent.
            if (type == typeof(SharpKml.Dom.MultipleGeometry))
            {
                // The index advances for every child, including children that have an Id. For
                // example, a multi-geometry named "Field" with two children and no Ids yields
                // entries "Field0" and "Field1", which then go through the same clash checks; the
                // parent name itself never becomes a key.
                var index = 0;
                foreach (var item in ((SharpKml.Dom.MultipleGeometry)geo).Geometry)
                {
                    ParseGeometry(item, name + (item.Id ?? index.ToString()), ret);
                    index++;
                }
            }
        }
    }
}
