using System;
using System.Linq;
using Example;
using KSP.UI.Screens;
using TransferWarp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransferWarp.Tests
{
    /// <summary>One test a job of ../shared/jobs.md, through the add-on as the example loads it.</summary>
    public class Jobs
    {
        /// <summary>
        /// Runs the actions in order; each acts on the state the earlier ones left.
        /// </summary>
        internal static void Go(params string[] actions) { foreach (string a in actions) Play.Act(a); }

        /// <summary>
        /// The window as the GUI stub transcribes it; empty when the window is closed.
        /// </summary>
        internal static string W => Play.Window;

        /// <summary>The window's line that starts with this text.</summary>
        internal static string Line(string start) => W.Split('\n').FirstOrDefault(l => l.StartsWith(start)) ?? "";

        internal static double UT => Planetarium.GetUniversalTime();

        /// <summary>
        /// Needs an active vessel with a patched conic solver.
        /// </summary>
        internal static int Nodes => FlightGlobals.ActiveVessel.patchedConicSolver.maneuverNodes.Count;

        [Fact]
        public void ToolbarButtonOpensTheWindowInBothScenes()
        {
            Play.Start("flight");
            Assert.Single(Engine.Behaviours.OfType<TransferWarpFlight>());
            Assert.Empty(Engine.Behaviours.OfType<TransferWarpTrackingStation>());
            ApplicationLauncherButton button = Play.Button;
            Texture2D icon = Assert.IsType<Texture2D>(button.texture);
            Assert.Equal((38, 38), (icon.width, icon.height));
            Assert.Equal(0.82f, icon.GetPixel(18, 18).g, 2);   // the sun in the middle
            Assert.Equal(ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW | ApplicationLauncher.AppScenes.TRACKSTATION,
                button.VisibleInScenes);
            Assert.StartsWith("TRANSFER WARP", W);
            Assert.Contains("[PLANET TO PLANET] | [MY ORBIT] | [RENDEZVOUS] | [WARP TO]", W);
            Assert.Contains("Bodies in save: 12", W);
            // A second toolbar press closes the window, which then draws nothing.
            Go("toolbar");
            Assert.Equal("", W);

            Play.LoadScene("tracking");
            // Changing scene must leave exactly one launcher button, not one per scene.
            Assert.Single(ApplicationLauncher.Instance.Shown);
            Assert.Single(Engine.Behaviours.OfType<TransferWarpTrackingStation>());
            Play.PressToolbar();
            Assert.StartsWith("TRANSFER WARP", W);
            Assert.DoesNotContain("MY ORBIT", W);
            Assert.Contains("ROUTE", W);
        }

        [Fact]
        public void NextTransferWindowKerbinToDuna()
        {
            Play.Start("tracking");
            Go("FROM/Kerbin");
            // The FROM list: the button lines that follow the FROM line.
            string[] from = W.Split('\n').SkipWhile(l => !l.StartsWith("FROM")).Skip(1).TakeWhile(l => l.StartsWith("[")).ToArray();
            Assert.Equal(new[] { "[Ike   (Duna)]", "[Gilly   (Eve)]", "[Mun   (Kerbin)]", "[Minmus   (Kerbin)]", "[Moho   (Sun)]",
                "[Eve   (Sun)]", "[Kerbin   (Sun)]", "[Duna   (Sun)]" }, from.Take(8));
            Go("Kerbin   (Sun)", "TO/Moho", "Duna");
            Assert.Contains("TO | [Duna     v]", W);
            // The second cell, with spaces and the degree sign trimmed, must be a number from 30
            // to 50.
            Assert.InRange(double.Parse(Line("IDEAL ANGLE").Split('|')[1].Trim(' ', '°')), 30, 50);
            Assert.Equal("TRAVEL TIME | 295 d 1 h", Line("TRAVEL TIME"));
            Assert.Equal("ANGLE NOW | 135.5°", Line("ANGLE NOW"));
            Assert.Matches(@"^WINDOW IN \| 23\d d \d+ h$", Line("WINDOW IN"));
        }

        [Fact]
        public void WarpStopsAtTheWindowLessTheLead()
        {
            Play.Start("flight");
            Go("PLANET TO PLANET", "TO/Moho", "Duna", "tw_days=2", "tw_hours=0", "WARP TO WINDOW");
            Assert.Equal(7, TimeWarp.CurrentRateIndex);
            Assert.Contains("[STOP WARP]", W);
            // With a 2 day lead, warp must end at rate 0 with exactly 2 d 0 h left before the
            // window.
            Go("wait=50");
            Assert.Equal(0, TimeWarp.CurrentRateIndex);
            Assert.InRange(UT, 5.0e6, 5.1e6);
            Assert.Equal("WINDOW IN | 2 d 0 h", Line("WINDOW IN"));
        }

        [Fact]
        public void NodesTowardDuna()
        {
            Play.Start("flight");
            Go("PLANET TO PLANET", "TO/Moho", "Duna");
            Assert.True(Engine.Click("CREATE NODES TOWARD DUNA"));
            bool searching = false;
            // At least 3 frames, then until no coroutine runs; the 10000 cap ends the loop if the
            // search never finishes.
            for (int i = 0; i < 10000 && (i < 3 || Engine.RunningCoroutines > 0); i++)
            {
                Play.Frame();
                // The searching line shows only while the search runs, so it is sampled every
                // frame.
                searching |= W.Contains("SEARCHING DUNA");
            }
            Play.Settle();
            Assert.True(searching);
            Assert.Matches(@"^NODE 1 \| \d+\.\d m/s prograde   in \d+ d \d+ h$", Line("NODE 1"));
            Assert.StartsWith("NODE 2 | ", Line("NODE 2"));
            Assert.Matches(@"^APPROACH \| periapsis \d+\.\d km (above|below) the surface, inclination \d+\.\d°$", Line("APPROACH"));
            // Every NODE line must match a maneuver node actually on the vessel.
            Assert.Equal(W.Split('\n').Count(l => l.StartsWith("NODE ")), Nodes);
        }

        [Fact]
        public void MyOrbitListsTheMoonsWithTheirWindows()
        {
            Play.Start("flight");
            Go("MY ORBIT");
            Assert.Equal("ORBITING | Kerbin", Line("ORBITING"));
            Assert.Equal("INCLINATION | 0.0°", Line("INCLINATION"));
            Assert.Matches(@"^Mun  0\.0° \| \d+\.\d° \| \d+\.\d° \| 0 d 0 h \| \d+ - \d+ \| \[MANEUVER\]$", Line("Mun "));
            Assert.StartsWith("Minmus  6.0° | ", Line("Minmus "));
            // Minmus at 6.0° is past the 5° limit; Mun at 0.0° is not.
            Assert.Equal("WARNING  inclination differs by more than 5°: Minmus", Line("WARNING"));
        }

        [Fact]
        public void NodesTowardTheMun()
        {
            Play.Start("flight");
            Go("MY ORBIT", "Mun/MANEUVER");
            Assert.Matches(@"^NODE 1 \| 8\d\d\.\d m/s prograde", Line("NODE 1"));
            Assert.Matches(@"^APPROACH \| periapsis \d+\.\d km (above|below) the surface, inclination 0\.0°$", Line("APPROACH"));
            Assert.Equal(W.Split('\n').Count(l => l.StartsWith("NODE ")), Nodes);
            ManeuverNode last = FlightGlobals.ActiveVessel.patchedConicSolver.maneuverNodes.Last();
            // Two patches past the last node the path is inside Mun's sphere of influence.
            Assert.Equal("Mun", last.nextPatch.nextPatch.referenceBody.bodyName);
        }

        [Fact]
        public void RendezvousListsTheOtherVesselsNearestFirst()
        {
            Play.Start("flight");
            Go("RENDEZVOUS");
            Assert.Equal("TARGET | none", Line("TARGET"));
            Assert.Contains("(TRANSFER TO ACTIVE TARGET)", W);
            Assert.Matches(@"^Station Alpha  Station \| \d+ km \| 2\.0° \| 250 x 250 \| ~\d+ \| \[TRANSFER\] \| \[FULL\]$", Line("Station Alpha"));
            Assert.True(W.IndexOf("Station Alpha  Station") < W.IndexOf("Debris  Debris"));
            Assert.StartsWith("Debris  Debris | ", Line("Debris"));
            Assert.DoesNotContain("Flag", W);
            Assert.Contains("3 object(s) not in a stable orbit are hidden.", W);
            Go("target=Station Alpha");
            Assert.Equal("TARGET | Station Alpha", Line("TARGET"));
            Assert.Contains("[TRANSFER TO ACTIVE TARGET] | [FULL MANEUVER TO ACTIVE TARGET]", W);
        }

        [Fact]
        public void RendezvousNodesWithAndWithoutTheBrake()
        {
            Play.Start("flight");
            Go("RENDEZVOUS", "Station Alpha/TRANSFER");
            Assert.StartsWith("NODE 1 | ", Line("NODE 1"));
            Assert.Matches(@"^ARRIVAL \| arrive in \d+ d \d+ h, brake burn about \d+ m/s \(not created\)$", Line("ARRIVAL"));
            // TRANSFER makes only the transfer node; the brake is only estimated.
            Assert.Equal(1, Nodes);
            // FULL replaces the earlier node instead of adding to it: two nodes, not three.
            Go("Station Alpha/FULL");
            Assert.StartsWith("NODE 2 | ", Line("NODE 2"));
            Assert.Matches(@"^AFTER BRAKE \| 2\d\d m from Station Alpha, 0\.\d m/s relative", Line("AFTER BRAKE"));
            Assert.Equal(2, Nodes);
        }

        [Fact]
        public void WarpToApoapsis()
        {
            Play.Start("flight");
            Go("WARP TO", "EXACTLY AT");
            Assert.Matches(@"^APOAPSIS \| altitude 100 km \| 11 m 0\d s \| \[WARP TO\]$", Line("APOAPSIS"));
            Go("APOAPSIS/WARP TO", "wait=50");
            Orbit o = FlightGlobals.ActiveVessel.orbit;
            // The ship ends within 1 m of the apoapsis radius.
            Assert.InRange(o.getRelativePositionAtUT(UT).magnitude, o.ApR - 1, o.ApR + 1);
            Assert.InRange(UT, 600, 700);
        }

        [Fact]
        public void TextFieldFocusHoldsTheInputLock()
        {
            Play.Start("tracking");
            Go("tw_days=1");
            // The lock is held while a text field has focus, and dropped when focus leaves it,
            // when the window closes and when the scene changes.
            Assert.Contains("TransferWarp_TextLock", InputLockManager.lockStack.Keys);
            Go("TO/Moho");
            Assert.Empty(InputLockManager.lockStack);
            Go("tw_hours=2");
            Assert.NotEmpty(InputLockManager.lockStack);
            Go("toolbar");
            Assert.Empty(InputLockManager.lockStack);
            Go("toolbar", "tw_hours=3");
            Assert.NotEmpty(InputLockManager.lockStack);
            Play.LoadScene("flight");
            Assert.Empty(InputLockManager.lockStack);
        }
    }
}
