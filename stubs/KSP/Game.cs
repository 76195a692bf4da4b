// Stand-in for the game's API (global namespace): bodies, vessels and their parts, maneuver nodes,
// the clock, time warp, events, input locks and add-on loading. HighLogic.LoadScene,
// TimeWarp.Step and Planetarium.SetUniversalTime are the host's part.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public delegate void Callback();

public interface ITargetable
{
    string GetName();
    Vessel GetVessel();
    Orbit GetOrbit();
}

public class CelestialBody : ITargetable
{
    public string bodyName;
    public CelestialBody referenceBody;
    public Orbit orbit;
    public double gravParameter, Radius, atmosphereDepth, rotationPeriod;
    public double sphereOfInfluence = double.PositiveInfinity;
    public bool atmosphere, isHomeWorld;
    public List<CelestialBody> orbitingBodies = new List<CelestialBody>();

    public string GetName() => bodyName;
    public Vessel GetVessel() => null;
    public Orbit GetOrbit() => orbit;
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }

public class PartModule { }

public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public float finalThrust;
}

public class Part
{
    public List<PartModule> Modules = new List<PartModule>();
}

public class Vessel : ITargetable
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }

    public string vesselName;
    public VesselType vesselType;
    public List<Part> parts = new List<Part>();
    public ITargetable targetObject;
    public PatchedConicSolver patchedConicSolver;
    public bool landed;
    public double launchTime;
    Orbit path;

    public Vessel() { patchedConicSolver = new PatchedConicSolver(this); }

    /// <summary>The patch the vessel is on now: past a patch's end it goes on along the next one.</summary>
    public Orbit orbit
    {
        get
        {
            double now = Planetarium.GetUniversalTime();
            while (path != null && path.nextPatch != null && now >= path.EndUT)
            {
                path = path.nextPatch;
                path.Predict(4);
            }
            return path;
        }
        set { path = value; path.Predict(4); }
    }

    public CelestialBody mainBody => orbit.referenceBody;
    public double altitude => orbit.getRelativePositionAtUT(Planetarium.GetUniversalTime()).magnitude - mainBody.Radius;
    public double missionTime => Planetarium.GetUniversalTime() - launchTime;

    public Situations situation
    {
        get
        {
            // This stub works the situation out from the orbit on each read and never gives
            // SPLASHED or PRELAUNCH, which the game reports for vessels in water or on the launch
            // site.
            if (landed) return Situations.LANDED;
            Orbit o = orbit;
            CelestialBody b = o.referenceBody;
            double air = b.atmosphere ? b.atmosphereDepth : 0;
            if (altitude < air) return Situations.FLYING;
            if (o.eccentricity >= 1 || o.ApR > b.sphereOfInfluence) return Situations.ESCAPING;
            return o.PeA < air ? Situations.SUB_ORBITAL : Situations.ORBITING;
        }
    }

    public string GetName() => vesselName;
    public Vessel GetVessel() => this;
    public Orbit GetOrbit() => orbit;
}

public class ManeuverNode
{
    public double UT;
    public Vector3d DeltaV;
    public Orbit patch, nextPatch;
    internal PatchedConicSolver solver;

    public void RemoveSelf()
    {
        solver.maneuverNodes.Remove(this);
        solver.UpdateFlightPlan();
    }
}

public class PatchedConicSolver
{
    public readonly List<ManeuverNode> maneuverNodes = new List<ManeuverNode>();
    readonly Vessel vessel;

    public PatchedConicSolver(Vessel vessel) { this.vessel = vessel; }

    public ManeuverNode AddManeuverNode(double UT)
    {
        ManeuverNode node = new ManeuverNode { UT = UT, solver = this };
        maneuverNodes.Add(node);
        UpdateFlightPlan();
        return node;
    }

    /// <summary>Each node, in time order, sits on the patch holding its time; its next patch adds
    /// DeltaV (x radial out, y normal, z prograde) there and is predicted onward.</summary>
    public void UpdateFlightPlan()
    {
        maneuverNodes.Sort((a, b) => a.UT.CompareTo(b.UT));
        Orbit p = vessel.orbit;
        foreach (ManeuverNode node in maneuverNodes)
        {
            while (p != null && p.nextPatch != null && node.UT > p.EndUT) p = p.nextPatch;
            node.patch = p;
            node.nextPatch = null;
            if (p == null) continue;
            Vector3d r = p.getRelativePositionAtUT(node.UT), v = p.getOrbitalVelocityAtUT(node.UT);
            Vector3d pro = v.normalized, nrm = Vector3d.Cross(r, v).normalized, rad = Vector3d.Cross(nrm, pro);
            Vector3d dv = rad * node.DeltaV.x + nrm * node.DeltaV.y + pro * node.DeltaV.z;
            node.nextPatch = new Orbit();
            node.nextPatch.UpdateFromStateVectors(r, v + dv, p.referenceBody, node.UT);
            node.nextPatch.Predict(4);
            p = node.nextPatch;
        }
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static List<Vessel> Vessels = new List<Vessel>();
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8 }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static GUISkin Skin = new GUISkin();
    static readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();

    /// <summary>The host loads a scene: the last scene's add-ons go, every [KSPAddon] class of the
    /// loaded assemblies whose startup fits this scene is created, and the toolbar becomes ready.</summary>
    public static void LoadScene(GameScenes scene)
    {
        KSP.UI.Screens.ApplicationLauncher.Ready = false;
        foreach (MonoBehaviour b in addons) Engine.Destroy(b);
        addons.Clear();
        LoadedScene = scene;
        KSPAddon.Startup fits = scene == GameScenes.FLIGHT ? KSPAddon.Startup.Flight
            : scene == GameScenes.TRACKSTATION ? KSPAddon.Startup.TrackingStation : KSPAddon.Startup.MainMenu;
        foreach (Type t in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()))
        {
            KSPAddon at = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
            // once is ignored here, so a fitting add-on is made again on every load, and Instantly
            // add-ons are never made; the game makes a once add-on only the first time and
            // Instantly ones as soon as it starts.
            if (at != null && !t.IsAbstract && typeof(MonoBehaviour).IsAssignableFrom(t)
                && (at.startup == fits || at.startup == KSPAddon.Startup.EveryScene))
                addons.Add(Engine.Create(t));
        }
        if (KSP.UI.Screens.ApplicationLauncher.Instance == null)
            KSP.UI.Screens.ApplicationLauncher.Instance = new KSP.UI.Screens.ApplicationLauncher();
        KSP.UI.Screens.ApplicationLauncher.Ready = true;
        GameEvents.onGUIApplicationLauncherReady.Fire();
    }
}

public static class Planetarium
{
    static double ut;
    public static double GetUniversalTime() => ut;
    public static void SetUniversalTime(double t) => ut = t;
}

public class DateTimeFormatter
{
    /// <summary>
    /// Day and Year are fixed here whatever GameSettings.KERBIN_TIME holds; the game's formatter
    /// switches to Earth lengths when it is false.
    /// </summary>
    public int Day => 21600;
    public int Year => 9201600;
}

public static class KSPUtil
{
    public static DateTimeFormatter dateTimeFormatter = new DateTimeFormatter();
}

public static class GameSettings
{
    public static bool KERBIN_TIME = true;
}

/// <summary>Auto warp moves the clock to its time over Frames frames, then drops the rate to 0.</summary>
public class TimeWarp
{
    public const int Frames = 40;
    public static TimeWarp fetch = new TimeWarp();
    public static int CurrentRateIndex { get; private set; }
    double from, to = double.NaN;
    int frame;

    public bool AutoWarping => !double.IsNaN(to);

    /// <summary>
    /// maxTimeWarping and minTimeWarping are ignored in this stub, which moves the clock in equal
    /// steps; the game's auto warp changes warp rates as it goes.
    /// </summary>
    public void WarpTo(double UT, double maxTimeWarping = 8, double minTimeWarping = 2.5)
    {
        from = Planetarium.GetUniversalTime();
        if (UT <= from) return;
        to = UT;
        frame = 0;
    }

    public void CancelAutoWarp(int lerpRate = -1, bool playerCanceled = false) => to = double.NaN;

    /// <summary>
    /// Only the index is stored here: instant and postScreenMessage are ignored and no screen
    /// message is shown, unlike the game.
    /// </summary>
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage = true) => CurrentRateIndex = rateIndex;

    /// <summary>The host's frame: one step of a running auto warp.</summary>
    public void Step()
    {
        if (double.IsNaN(to)) return;
        frame++;
        CurrentRateIndex = 7;
        Planetarium.SetUniversalTime(frame >= Frames ? to : from + (to - from) * frame / Frames);
        if (frame < Frames) return;
        to = double.NaN;
        CurrentRateIndex = 0;
    }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire() { foreach (OnEvent h in handlers.ToArray()) h(); }
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
}

[Flags]
public enum ControlTypes : ulong { None = 0, All = ulong.MaxValue }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) => lockStack[lockID] = locks;
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
}
