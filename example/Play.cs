using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace Example
{
    /// <summary>The game's part: scenes, the toolbar, the player's actions and the frames between them.</summary>
    public static class Play
    {
        /// <summary>Loads the save and the scene ("flight" or "tracking") and presses the toolbar button.</summary>
        public static void Start(string scene = "flight")
        {
            Save.Load();
            LoadScene(scene);
            PressToolbar();
        }

        public static void LoadScene(string scene)
        {
            // The game loads the add-on's assembly, as it would from its plug-in folder.
            Assembly.Load("TransferWarp");
            // HighLogic.LoadScene scans only assemblies already loaded in the AppDomain, hence the
            // load above; any name but "tracking" gives FLIGHT.
            HighLogic.LoadScene(scene == "tracking" ? GameScenes.TRACKSTATION : GameScenes.FLIGHT);
            Settle();
        }

        public static ApplicationLauncherButton Button => ApplicationLauncher.Instance.Shown.FirstOrDefault();

        public static void PressToolbar()
        {
            ApplicationLauncherButton b = Button ?? throw new InvalidOperationException("no toolbar button");
            if (b.IsOn) b.SetFalse(); else b.SetTrue();
            Settle();
        }

        /// <summary>The game's frame: a step of any auto warp, then the engine's frame.</summary>
        public static void Frame()
        {
            TimeWarp.fetch.Step();
            Engine.Frame();
        }

        /// <summary>Runs frames until the clicks are handled, the window has recalculated (it does so
        /// at most twice a second) and no search runs.</summary>
        public static void Settle()
        {
            // Six frames always run, then more while Engine reports running coroutines, capped at
            // a million so an endless one cannot hang the run.
            for (int i = 0; i < 6; i++) Frame();
            for (int i = 0; i < 1000000 && Engine.RunningCoroutines > 0; i++) Frame();
            Frame();
        }

        public static string Window => string.Join("\n", Engine.Lines);

        public static Vessel Find(string name) => FlightGlobals.Vessels.Find(v => v.vesselName == name);

        /// <summary>Carries out one action; see README.md.</summary>
        public static void Act(string action)
        {
            int eq = action.IndexOf('=');
            // Only an '=' after the first character splits: "wait=40" gives key "wait" and value
            // "40", while "toolbar" or "=x" leave both empty.
            string key = eq > 0 ? action.Substring(0, eq) : "", value = eq > 0 ? action.Substring(eq + 1) : "";
            if (action == "toolbar") { PressToolbar(); return; }
            // wait runs exactly its count of frames without Settle, and none if the count is
            // negative; a non-number throws FormatException, which Main does not catch.
            if (key == "wait") { for (int i = int.Parse(value); i > 0; i--) Frame(); return; }
            // An empty target= clears the target; otherwise a vessel wins over a body of the same
            // name, and finding neither throws.
            if (key == "vessel") FlightGlobals.ActiveVessel = Find(value) ?? throw new ArgumentException("no vessel " + value);
            else if (key == "target")
                FlightGlobals.ActiveVessel.targetObject = value.Length == 0 ? null
                    : (ITargetable)Find(value) ?? FlightGlobals.Bodies.Find(b => b.bodyName == value) ?? throw new ArgumentException("no target " + value);
            else if (key == "throttle")
                foreach (ModuleEngines e in FlightGlobals.ActiveVessel.parts.SelectMany(p => p.Modules).OfType<ModuleEngines>())
                {
                    // Any value but "0", even an empty one, ignites every engine of the active
                    // vessel at a thrust of 215.
                    e.EngineIgnited = value != "0";
                    e.finalThrust = value != "0" ? 215f : 0f;
                }
            else if (key.StartsWith("tw_"))
            {
                if (!Engine.Type(key, value)) throw new ArgumentException("no text field " + key);
            }
            else
            {
                int slash = action.IndexOf('/');
                // Anything else is a click, an unknown key=value included: "Stats/Go" calls Click
                // with text "Go" and row "Stats", while "/Go" keeps the whole text and no row.
                string row = slash > 0 ? action.Substring(0, slash) : null, text = slash > 0 ? action.Substring(slash + 1) : action;
                if (!Engine.Click(text, row)) throw new ArgumentException("no button " + action);
            }
            Settle();
        }

        public static string Date(double ut)
        {
            long s = (long)Math.Floor(ut);
            // Only whole seconds count: ut 30000.7 gives s 30000, year 30000/9201600+1 = 1, day
            // 30000/21600+1 = 2 and 8400 s into the day, so "Y1 D2 02:20:00".
            return "Y" + (s / 9201600 + 1) + " D" + (s % 9201600 / 21600 + 1) + " "
                + TimeSpan.FromSeconds(s % 21600).ToString(@"hh\:mm\:ss");
        }

        public static string Report()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            List<string> lines = new List<string> { "== window", Window, "== clock",
                "UT " + Planetarium.GetUniversalTime().ToString("0.0") + "  (" + Date(Planetarium.GetUniversalTime()) + ")",
                "warp: " + (TimeWarp.fetch.AutoWarping ? "auto warp running" : "none") + ", rate index " + TimeWarp.CurrentRateIndex,
                "== active vessel", v.vesselName + ", " + v.situation + " around " + v.mainBody.bodyName
                    + ", target " + (v.targetObject != null ? v.targetObject.GetName() : "none") };
            if (v.patchedConicSolver != null)
                foreach (ManeuverNode n in v.patchedConicSolver.maneuverNodes)
                    lines.Add("node at UT " + n.UT.ToString("0.0") + " (in " + (n.UT - Planetarium.GetUniversalTime()).ToString("0") + " s): dV radial "
                        + n.DeltaV.x.ToString("0.0") + ", normal " + n.DeltaV.y.ToString("0.0") + ", prograde " + n.DeltaV.z.ToString("0.0") + " m/s");
            lines.Add("== input locks: " + (InputLockManager.lockStack.Count > 0 ? string.Join(", ", InputLockManager.lockStack.Keys) : "none"));
            return string.Join("\n", lines);
        }
    }
}
