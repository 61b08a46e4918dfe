// Stand-in for the ground control station that loads the plug-in (namespaces gdGCS, GDPlugin,
// Localization and Utilities) and for the DarkUI docking library it draws with. It is not the
// host: it holds only the members the plug-in calls, so that the plug-in can run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DarkUI.Docking;
using gdGCS.MissionStorage;
using Utilities;

namespace gdGCS
{
    public class MainView : Form
    {
        private static MainView _instance;

        public static Mission Mission = new Mission();

        public ToolStrip TopMenuToolStrip { get; } = new ToolStrip();

        private MainView()
        {
            Text = "Ground control station (stand-in)";
            TopMenuToolStrip.Items.Add(new ToolStripDropDownButton("File") { Name = "Menu_File" });
            Controls.Add(TopMenuToolStrip);
        }

        public static MainView GetInstance()
        {
            if (_instance == null)
            {
                _instance = new MainView();
            }
            return _instance;
        }
    }
}

namespace gdGCS.MissionStorage
{
    public class Locationwp
    {
        public int id;
        public double lat;
        public double lng;
        public float alt;
        public int frame;
    }

    public class GeoFence
    {
        public string Name { get; set; }
        public List<PointLatLngAlt> Bounds { get; set; }
        public Locationwp Waypoint { get; set; }
    }

    public class Survey
    {
        public string Name { get; set; }
        public List<PointLatLngAlt> Bounds { get; set; }
    }

    public class Corridor
    {
        public string Name { get; set; }
        public List<PointLatLngAlt> Bounds { get; set; }
    }

    /// <summary>
    /// Keeps what it is given; ForceMissionUpdate stands for the host's redraw.
    /// </summary>
    public class Mission
    {
        public List<Locationwp> Waypoints = new List<Locationwp>();
        public List<GeoFence> Fences = new List<GeoFence>();
        public List<Survey> Surveys = new List<Survey>();
        public List<Corridor> Corridors = new List<Corridor>();

        public void AddWPRange(List<Locationwp> list, bool append)
        {
            if (!append)
            {
                Waypoints.Clear();
            }
            Waypoints.AddRange(list);
        }

        public void AddFence(GeoFence fence) => Fences.Add(fence);

        public void AddSurvey(Survey survey) => Surveys.Add(survey);

        public void AddCorridor(Corridor corridor) => Corridors.Add(corridor);

        /// <summary>
        /// Writes the whole mission to standard output, one line an item.
        /// </summary>
        public void ForceMissionUpdate()
        {
            Console.WriteLine("Mission:");
            foreach (var wp in Waypoints)
            {
                Console.WriteLine($"  Waypoint {wp.id} frame {wp.frame}: {wp.lat},{wp.lng},{wp.alt}");
            }
            foreach (var fence in Fences)
            {
                Print("Geofence", fence.Name, fence.Bounds);
            }
            foreach (var survey in Surveys)
            {
                Print("Survey", survey.Name, survey.Bounds);
            }
            foreach (var corridor in Corridors)
            {
                Print("Corridor", corridor.Name, corridor.Bounds);
            }
        }

        private static void Print(string kind, string name, List<PointLatLngAlt> bounds)
        {
            Console.WriteLine($"  {kind} {name}: " + string.Join(" ", bounds.Select(p => $"{p.Lat},{p.Lng},{p.Alt}")));
        }
    }
}

namespace GDPlugin
{
    public interface IPlugin
    {
        DarkToolWindow pluginUI { get; set; }
        string Name { get; }
        string InsertAfter { get; }
        string MenuPath { get; }
        string gcsVersion { get; }
        bool isWidget { get; }
        bool isLicenseValidated { get; set; }
        void Run();
        void RunOnClose();
        void RunOnStart();
    }
}

namespace Localization
{
    public class LanguageProvider
    {
        public LanguageProvider(Type owner)
        {
        }

        /// <summary>
        /// The host's default language: a text is its own translation.
        /// </summary>
        public string GetResourceValue(string text) => text;
    }
}

namespace Utilities
{
    public class PointLatLngAlt
    {
        public PointLatLngAlt(double lat, double lng, double alt)
        {
            Lat = lat;
            Lng = lng;
            Alt = alt;
        }

        public double Lat { get; }
        public double Lng { get; }
        public double Alt { get; }
    }
}

namespace DarkUI.Docking
{
    /// <summary>
    /// Derives straight from UserControl and adds nothing in this stub, whereas DarkUI's
    /// DarkToolWindow derives from DarkDockContent, which gives it docking members such as DockText
    /// and DockArea.
    /// </summary>
    public class DarkToolWindow : UserControl
    {
    }
}
