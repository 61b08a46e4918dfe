/*
 * Drives the KML import plug-in through the stub host: the menu it builds in RunOnStart, the
 * reader's parsing of .kml and .kmz files, and each of the four import commands. Import ties these
 * together: it builds the plug-in's menu, swaps in an empty MainView.Mission and clicks one menu
 * item while a timer answers the dialog that the click opens. MainView is a process-wide
 * singleton, so every test first clears the File drop-down and then reads its results from the
 * static Mission or from standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using gdGCS;
using gdGCS.MissionStorage;
using KmlImportPlugin;
using Utilities;
using Xunit;

public class KmlImportTests
{
    // A Folder in a Document, two polygons of one name, an unnamed line string with an id, two
    // points, a MultiGeometry holding a line string and a point, an unnamed line string with no id
    // and a MultiGeometry holding three line strings with no ids.
    const string Kml = @"<kml xmlns='http://www.opengis.net/kml/2.2'><Document><Folder>
<Placemark><name>Area</name><Polygon id='p1'><outerBoundaryIs><LinearRing><coordinates>1,2,3 4,5,6 1,2,3</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
<Placemark><name>Area</name><Polygon id='p2'><outerBoundaryIs><LinearRing><coordinates>7,8 9,10 7,8</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
</Folder>
<Placemark><LineString id='l1'><coordinates>11,12,13
 14,15,16</coordinates></LineString></Placemark>
<Placemark><name>P1</name><Point><coordinates>17,18,19</coordinates></Point></Placemark>
<Placemark><name>P2</name><Point><coordinates>20,21</coordinates></Point></Placemark>
<Placemark><name>M</name><MultiGeometry><LineString id='a'><coordinates>22,23 24,25</coordinates></LineString><Point id='b'><coordinates>26,27,28</coordinates></Point></MultiGeometry></Placemark>
<Placemark><LineString><coordinates>29,30</coordinates></LineString></Placemark>
<Placemark><name>N</name><MultiGeometry><LineString><coordinates>31,32</coordinates></LineString><LineString><coordinates>33,34</coordinates></LineString><LineString><coordinates>35,36</coordinates></LineString></MultiGeometry></Placemark>
</Document></kml>";

    /// <summary>
    /// The expected keys follow the naming rules. A repeated name gets the geometry id appended
    /// (Areap2), and an unnamed shape takes its id (l1) or the empty key. Every point, including
    /// the one inside MultiGeometry M, lands in PointList. MultiGeometry parts get the name plus
    /// their id (Ma) or the name plus their index (N0 to N2). Each lon,lat becomes lat,lng and a
    /// missing altitude becomes 0, so 7,8 reads 8,7,0.
    /// </summary>
    const string Parsed = "Area: 2,1,3 5,4,6 2,1,3 | Areap2: 8,7,0 10,9,0 8,7,0 | l1: 12,11,13 15,14,16 | "
        + "PointList: 18,17,19 21,20,0 27,26,28 | Ma: 23,22,0 25,24,0 | : 30,29,0 | N0: 32,31,0 | N1: 34,33,0 | N2: 36,35,0";

    // Two shapes, as a user picks them from the File menu.
    const string Shapes = @"<kml><Document>
<Placemark><name>A</name><Polygon><outerBoundaryIs><LinearRing><coordinates>8.5,47.25,400 8.75,47.5,410 8.5,47.25,400</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
<Placemark><name>B</name><LineString><coordinates>9.25,46.5,500 9.5,46.75</coordinates></LineString></Placemark>
</Document></kml>";

    /// <summary>
    /// KML's lon,lat order is swapped, so 8.5,47.25,400 becomes 47.25,8.5,400, and B's second tuple
    /// has no altitude, so it reads 0.
    /// </summary>
    static readonly string[] ShapesBounds = { "47.25,8.5,400 47.5,8.75,410 47.25,8.5,400", "46.5,9.25,500 46.75,9.5,0" };

    static string Text(IEnumerable<PointLatLngAlt> points) => string.Join(" ", points.Select(p => $"{p.Lat},{p.Lng},{p.Alt}"));

    /// <summary>
    /// Entries are joined in the dictionary's enumeration order, so comparing with Parsed also
    /// checks the order in which shapes are added.
    /// </summary>
    static string Text(Dictionary<string, List<PointLatLngAlt>> parsed) => string.Join(" | ", parsed.Select(kv => kv.Key + ": " + Text(kv.Value)));

    static string Write(string content, string extension)
    {
        // A GUID name gives every call its own file in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        File.WriteAllText(path, content);
        return path;
    }

    static ToolStripDropDownButton FileMenu()
    {
        var file = (ToolStripDropDownButton)MainView.GetInstance().TopMenuToolStrip.Items["Menu_File"];
        // The File button belongs to the singleton MainView and outlives each test; clearing it
        // removes items that an earlier RunOnStart added, so the index checks see only this run's
        // items.
        file.DropDownItems.Clear();
        return file;
    }

    /// <summary>
    /// Starts the plug-in on the host stand-in, clicks a File > Import KML... item and answers
    /// its file dialog with path, or cancels it when path is null.
    /// </summary>
    static void Import(string item, string path)
    {
        var file = FileMenu();
        new KmlImport().RunOnStart();
        // Set after RunOnStart so that each import starts from an empty mission, whatever earlier
        // tests left in the static field.
        MainView.Mission = new Mission();
        // The answer is scheduled before the click, because the click opens a dialog and only
        // returns once it closes; the tick runs on that dialog's message loop 100 ms later.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            // The dialog is taken to be the last form in Application.OpenForms, and only its
            // direct controls are searched.
            var controls = Application.OpenForms.Cast<Form>().Last().Controls.Cast<Control>().ToList();
            // The path goes into the first combo box with empty text and Open is clicked; with a
            // null path, Cancel is clicked instead.
            if (path != null)
            {
                controls.OfType<ComboBox>().First(c => c.Text == "").Text = path;
            }
            controls.OfType<Button>().First(b => b.Text == (path == null ? "Cancel" : "Open")).PerformClick();
        };
        timer.Start();
        ((ToolStripMenuItem)file.DropDownItems["importKML"]).DropDownItems[item].PerformClick();
    }

    [Fact]
    public void RunOnStart_AddsImportMenuUnderFileOnly()
    {
        var file = FileMenu();
        // Renamed so that RunOnStart finds no Menu_File item; the empty drop-down then shows that
        // nothing is added under any other menu.
        file.Name = "Menu_Other";
        new KmlImport().RunOnStart();
        file.Name = "Menu_File";
        Assert.Empty(file.DropDownItems);

        new KmlImport().RunOnStart();

        Assert.IsType<ToolStripSeparator>(file.DropDownItems[0]);
        var import = (ToolStripMenuItem)file.DropDownItems[1];
        Assert.Equal("Import KML...", import.Text);
        Assert.Equal(new[] { "Import geofence area", "Import survey area", "Import corridor area", "Import fligh path" },
            import.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
    }

    [Fact]
    public void ParseKmlFile_FollowsNamingPointListAndMultiGeometryRules()
    {
        Assert.Equal(Parsed, Text(KmlReader.GetInstance().ParseKmlFile(Write(Kml, ".kml"))));
    }

    [Fact]
    public void ParseKmlFile_ReadsKmlInsideKmz()
    {
        // A .kmz is a zip archive, and a single doc.kml entry holding the same text must parse
        // exactly like the plain file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".kmz");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("doc.kml").Open()))
        {
            writer.Write(Kml);
        }
        Assert.Equal(Parsed, Text(KmlReader.GetInstance().ParseKmlFile(path)));
    }

    [Fact]
    public void ParseKmlFile_GivesNothingForMissingPathOrOtherRoot()
    {
        Assert.Empty(KmlReader.GetInstance().ParseKmlFile(Path.Combine(Path.GetTempPath(), "missing.kml")));
        // Replace turns both <kml> and </kml> into root tags, which leaves a well-formed document
        // whose root is not kml.
        Assert.Empty(KmlReader.GetInstance().ParseKmlFile(Write(Shapes.Replace("kml>", "root>"), ".kml")));
    }

    [Fact]
    public void ImportGeofence_AddsAFenceWithWaypointAtFirstPointForEachShape()
    {
        Import("importKMLGeofence", Write(Shapes, ".kml"));
        var fences = MainView.Mission.Fences;
        Assert.Equal(new[] { "A", "B" }, fences.Select(f => f.Name));
        Assert.Equal(ShapesBounds, fences.Select(f => Text(f.Bounds)));
        // Each fence holds a waypoint with id 5002 at its first bound point: 47.25,8.5,400 for A
        // and 46.5,9.25,500 for B.
        Assert.Equal(new[] { "5002: 47.25,8.5,400", "5002: 46.5,9.25,500" },
            fences.Select(f => $"{f.Waypoint.id}: {f.Waypoint.lat},{f.Waypoint.lng},{f.Waypoint.alt}"));
    }

    [Fact]
    public void ImportSurvey_AddsASurveyAreaForEachShape()
    {
        Import("importKMLSurveyPolygon", Write(Shapes, ".kml"));
        Assert.Equal(new[] { "A", "B" }, MainView.Mission.Surveys.Select(s => s.Name));
        Assert.Equal(ShapesBounds, MainView.Mission.Surveys.Select(s => Text(s.Bounds)));
    }

    [Fact]
    public void ImportCorridor_AddsACorridorForEachShape()
    {
        Import("importKMLCorridorPolygon", Write(Shapes, ".kml"));
        Assert.Equal(new[] { "A", "B" }, MainView.Mission.Corridors.Select(c => c.Name));
        Assert.Equal(ShapesBounds, MainView.Mission.Corridors.Select(c => Text(c.Bounds)));
    }

    [Fact]
    public void ImportFlightPath_AppendsWaypointsForEachShape()
    {
        Import("importKMLFlightPath", Write(Shapes, ".kml"));
        // All five points, A's first and then B's, become waypoints in order, each with id 16 and
        // frame 3; the expected list splits the joined ShapesBounds into one entry per point.
        Assert.Equal(string.Join(" ", ShapesBounds).Split(' ').Select(p => "16/3: " + p),
            MainView.Mission.Waypoints.Select(w => $"{w.id}/{w.frame}: {w.lat},{w.lng},{w.alt}"));
    }

    [Theory]
    [InlineData("importKMLGeofence")]
    [InlineData("importKMLSurveyPolygon")]
    [InlineData("importKMLCorridorPolygon")]
    [InlineData("importKMLFlightPath")]
    public void Import_CancelledAddsNothingAndStillRefreshes(string item)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Import(item, null);
        }
        finally
        {
            Console.SetOut(console);
        }
        // A cancelled import adds nothing, so the captured output is checked instead: a lone
        // Mission: header means ForceMissionUpdate ran exactly once, on an empty mission.
        Assert.Equal("Mission:" + Environment.NewLine, output.ToString());
    }
}
