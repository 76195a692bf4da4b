using System;
using System.Linq;
using Example;
using Xunit;
using static TransferWarp.Tests.Jobs;

namespace TransferWarp.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class Rules
    {
        static CelestialBody Body(string name) => FlightGlobals.Bodies.Find(b => b.bodyName == name);

        /// <summary>
        /// Adds a ship to the save. Orbit arguments, as in the game's API: inclination,
        /// eccentricity, semi-major axis, ascending node, periapsis argument, mean anomaly, epoch,
        /// body.
        /// </summary>
        static Vessel AddVessel(string name, Orbit orbit)
        {
            Vessel v = new Vessel { vesselName = name, vesselType = VesselType.Ship };
            v.orbit = orbit;
            FlightGlobals.Vessels.Add(v);
            return v;
        }

        [Fact]
        public void PlanetToPlanet_DefaultsToTheShipsPlanetAndNamesALoneParent()
        {
            Save.Load();
            // A ship around Ike, so the default FROM is Ike's parent planet, Duna.
            FlightGlobals.ActiveVessel = AddVessel("Ike Probe", new Orbit(0, 0, 300000, 0, 0, 0, 0, Body("Ike")));
            Play.LoadScene("flight");
            Play.PressToolbar();
            Go("PLANET TO PLANET");
            Assert.Equal("FROM | [Duna   (Sun)     v]", Line("FROM"));
            Go("FROM/Duna", "Ike   (Duna)");
            // Duna has no other moon, so there is no destination and no window.
            Assert.Equal("TO | nothing else orbits Duna", Line("TO"));
            Assert.DoesNotContain("NEXT WINDOW", W);
            Go("FROM/Ike", "Mun   (Kerbin)");
            // From the Mun, TO offers the other moon of Kerbin.
            Assert.Equal("TO | [Minmus     v]", Line("TO"));
            Assert.Matches(@"^TRAVEL TIME \| \d+ d \d+ h$", Line("TRAVEL TIME"));
        }

        [Fact]
        public void WarpToWindow_FallsBackToTheWindowWhenTheLeadLeavesUnder30Seconds()
        {
            Play.Start("flight");
            Go("PLANET TO PLANET", "TO/Moho", "Duna", "tw_days=2", "tw_hours=0", "WARP TO WINDOW", "wait=50");
            // A day here is 21600 s, so the 2 day lead put UT 43200 s before the window.
            double window = UT + 2 * 21600;
            // A 3 day lead now lies in the past, so the warp must stop at the window itself.
            Go("tw_days=3", "WARP TO WINDOW", "wait=50");
            Assert.InRange(UT, window - 1, window + 1);
        }

        [Fact]
        public void StopWarp_EndsARunningWarp()
        {
            Play.Start("flight");
            Go("PLANET TO PLANET", "TO/Moho", "Duna", "tw_days=0", "tw_hours=6", "WARP TO WINDOW", "wait=5", "STOP WARP");
            double stopped = UT;
            Go("wait=60");
            // UT stays where the stop left it during the later wait, far short of the window.
            Assert.Equal(stopped, UT);
            Assert.InRange(UT, 1, 4e6);
            Assert.Equal(0, TimeWarp.CurrentRateIndex);
        }

        [Fact]
        public void WarpToWindow_IsBlockedWithItsReason()
        {
            Play.Start("flight");
            Go("PLANET TO PLANET", "TO/Moho", "Duna", "throttle=1");
            Assert.Contains("(WARP BLOCKED)", W);
            Assert.Contains("WARNING  Engines are firing: cut the throttle to time warp.", W);
            Go("throttle=0", "vessel=Hopper", "toolbar", "toolbar");
            Assert.Contains("WARNING  Path enters Kerbin's atmosphere", W);
            // At UT 400 Hopper is inside the atmosphere, which blocks warp outright.
            Planetarium.SetUniversalTime(400);
            Go("wait=5");
            Assert.Contains("WARNING  You're inside Kerbin's atmosphere, so time warp isn't possible. Climb above 70 km first.", W);
            // Periapsis radius 240000 × (1 − 0.3) = 168000 m, a path the test expects to hit Mun.
            AddVessel("Mun Diver", new Orbit(0, 0.3, 240000, 0, 0, 2.5, 400, Body("Mun")));
            Go("vessel=Mun Diver", "wait=5");
            Assert.Contains("WARNING  Path hits Mun", W);
            Assert.Contains("(WARP BLOCKED)", W);
        }

        [Fact]
        public void NodesTowardAPlanet_AreRefusedWithTheReason()
        {
            Play.Start("flight");
            Go("PLANET TO PLANET", "FROM/Kerbin", "Kerbin   (Sun)", "vessel=Mun Probe", "wait=5");
            Assert.Contains("(CREATE NODES TOWARD", W);
            Assert.Contains("Orbit Kerbin first (now: Mun).", W);
            Go("vessel=Hopper", "wait=5");
            Assert.Contains("Needs a stable orbit around Kerbin.", W);
            Go("vessel=Kerbal X", "wait=5");
            // With the solver removed, creating nodes must fail with the upgrade message.
            FlightGlobals.ActiveVessel.patchedConicSolver = null;
            Go("CREATE NODES TOWARD");
            Assert.Contains("Can't create nodes: upgrade the Tracking Station (patched conics).", W);
        }

        [Fact]
        public void MyOrbit_NeedsAStableOrbitAndSomethingElseAround()
        {
            Play.Start("flight");
            Go("MY ORBIT", "vessel=Hopper", "wait=6");
            Assert.Contains("Needs a stable orbit around Kerbin.", W);
            Go("vessel=Mun Probe", "wait=6");
            Assert.Contains("Nothing else orbits Mun.", W);
            Go("vessel=Sun Probe", "wait=6");
            Assert.EndsWith(" R | [MANEUVER]", Line("Moho "));
            Assert.DoesNotContain(" R ", Line("Duna "));
        }

        [Fact]
        public void MyOrbit_PagesEightBodiesAtATime()
        {
            Save.Load();
            CelestialBody sun = Body("Sun");
            for (int i = 1; i <= 3; i++)
            {
                // Three extra Sun bodies at 9° inclination with semi-major axes 1.1e11, 1.2e11 and
                // 1.3e11 m, so ten bodies are listed.
                CelestialBody b = new CelestialBody { bodyName = "Rock" + i, referenceBody = sun, Radius = 50000, gravParameter = 1e9, sphereOfInfluence = 1e6, rotationPeriod = 30000 };
                b.orbit = new Orbit(9, 0, 1.0e11 + 1e10 * i, 0, 0, i, 0, sun);
                FlightGlobals.Bodies.Add(b);
            }
            FlightGlobals.ActiveVessel = Play.Find("Sun Probe");
            Play.LoadScene("flight");
            Play.PressToolbar();
            Go("MY ORBIT");
            // Ten bodies at eight a page give two pages; back is disabled on the first.
            Assert.Contains("BODIES | (<) | PAGE 1 / 2 | [>]", W);
            Assert.Equal(8, W.Split('\n').Count(l => l.EndsWith("[MANEUVER]")));
            // The 9° rocks join Moho and Eeloo in the inclination warning.
            Assert.Contains("Moho, Eeloo, Rock1, Rock2, Rock3", Line("WARNING  inclination"));
            Go(">");
            Assert.Contains("BODIES | [<] | PAGE 2 / 2 | (>)", W);
            Assert.Equal(new[] { "Rock2", "Rock3" }, W.Split('\n').Where(l => l.EndsWith("[MANEUVER]")).Select(l => l.Split(' ')[0]));
            Assert.Matches(@"\d+\.\d° \| \d+ d \d+ h \| \d+ - \d+", Line("Rock3"));
            Go("<");
            Assert.StartsWith("Moho ", W.Split('\n').First(l => l.EndsWith("[MANEUVER]")));
        }

        [Fact]
        public void NodesTowardAMoon_GiveTheReasonWhenNoneFits()
        {
            Play.Start("flight");
            // A 90° orbit of 700 km radius: no equatorial approach to Minmus exists, so no node is
            // left.
            AddVessel("Polar", new Orbit(90, 0, 700000, 0, 0, 0, 0, Body("Kerbin")));
            Go("vessel=Polar", "MY ORBIT", "Minmus/MANEUVER");
            Assert.Contains("No equatorial approach found for the fine-tune burns.", W);
            Assert.Equal(0, Nodes);
        }

        [Fact]
        public void Rendezvous_RefusesTargetsItCantMeet()
        {
            Play.Start("flight");
            Go("RENDEZVOUS", "target=Mun");
            Assert.Contains("Your target is a body (Mun). Rendezvous only works with ships, stations, debris and asteroids. Use MY ORBIT for bodies.", W);
            Go("target=Mun Probe");
            Assert.Contains("Mun Probe is in the sphere of influence of Mun, not Kerbin.", W);
            Go("target=Hopper");
            Assert.Contains("Hopper isn't in a stable orbit (sub orbital).", W);
            Go("target=Kerbal X");
            Assert.Contains("That's your own ship.", W);
            Assert.Contains("(TRANSFER TO ACTIVE TARGET) | (FULL MANEUVER TO ACTIVE TARGET)", W);
            Go("vessel=Escaper", "wait=6");
            Assert.Contains("Needs a stable orbit around Kerbin.", W);
            Go("vessel=Kerbal X", "wait=6");
            FlightGlobals.ActiveVessel.patchedConicSolver = null;
            Go("wait=6");
            Assert.Contains("Can't create nodes: upgrade the Tracking Station (patched conics).", W);
        }

        [Fact]
        public void Rendezvous_FullManeuverToTheActiveTarget()
        {
            Play.Start("flight");
            Go("RENDEZVOUS", "target=Debris", "FULL MANEUVER TO ACTIVE TARGET");
            Assert.Equal(2, Nodes);
            Assert.Matches(@"^AFTER BRAKE \| \d+ m from Debris, \d+\.\d m/s relative", Line("AFTER BRAKE"));
        }

        [Fact]
        public void Rendezvous_PagesEightObjects()
        {
            Play.Start("flight");
            for (int i = 0; i < 8; i++)
                AddVessel("Sat " + i, new Orbit(0, 0, 900000 + 10000 * i, 0, 0, i, 0, Body("Kerbin")));
            Go("RENDEZVOUS", "wait=6");
            Assert.Contains("OBJECTS | (<) | PAGE 1 / 2 | [>]", W);
            Go(">");
            Assert.Equal(2, W.Split('\n').Count(l => l.EndsWith("[FULL]")));
        }

        [Fact]
        public void WarpTo_BeforeAndAfterMoveTheStopTimes()
        {
            Play.Start("flight");
            Go("WARP TO", "tw_set_d=0", "tw_set_h=1", "tw_set_m=0", "tw_off_d=0", "tw_off_h=0", "tw_off_m=5", "tw_off_s=0", "EXACTLY AT");
            // Exactly at gives 1 h; BEFORE takes the 5 m offset off, giving 55 m.
            Assert.Contains("| 1 h 00 m 00 s | [WARP TO]", Line("WARP A SET TIME"));
            Go("BEFORE");
            Assert.Contains("| 55 m 00 s | [WARP TO]", Line("WARP A SET TIME"));
            Go("tw_off_m=15");
            // A 15 m offset before an apoapsis about 11 m away gives a time already past.
            Assert.StartsWith("APOAPSIS | Too close, or already passed | -3 m ", Line("APOAPSIS"));
            Go("AFTER");
            // AFTER adds the offset: 1 h + 15 m = 4500 s, the UT asserted after the warp to 3
            // decimals.
            Assert.Contains("| 1 h 15 m 00 s | [WARP TO]", Line("WARP A SET TIME"));
            Go("WARP A SET TIME/WARP TO", "wait=50");
            Assert.Equal(4500, UT, 3);
        }

        [Fact]
        public void WarpTo_EmptyOrPassedInputsSayWhy()
        {
            Play.Start("flight");
            Go("WARP TO", "EXACTLY AT", "tw_set_d=0", "tw_set_h=", "tw_set_m=", "tw_date_y=", "tw_date_d=", "tw_orbits=0", "tw_met_d=", "tw_alt=");
            string[] whys = { "Enter a time", "Enter a year and a day", "Enter a number of orbits", "Enter a mission time", "Enter an altitude" };
            foreach (string why in whys) Assert.Contains("      " + why, W);
            Go("tw_date_y=1", "tw_date_d=1", "tw_met_d=1", "tw_alt=5000", "tw_orbits=1");
            // Year 1 day 1 and mission day 1 are already behind, and the orbit never reaches 5000.
            Assert.Contains("      That date has already passed", W);
            Assert.Contains("      Your mission is already past that", W);
            Assert.Contains("      You never cross that altitude", W);
            Go("tw_date_d=2", "tw_met_d=5", "tw_alt=99.95");
            Assert.Contains("| 1 d 0 h 00 m | [WARP TO]", Line("WARP TO A DATE"));
            Assert.Contains("| 2 h 13 m 20 s | [WARP TO]", Line("WARP TO MISSION TIME"));
            Assert.Matches(@"^WARP TO ALTITUDE .* \| \d+ m \d+ s \| \[WARP TO\]$", Line("WARP TO ALTITUDE"));
        }

        [Fact]
        public void WarpTo_OpenPathsLeaveTheSphereOfInfluence()
        {
            Play.Start("flight");
            Go("vessel=Escaper", "WARP TO", "EXACTLY AT");
            Assert.StartsWith("APOAPSIS | No apoapsis: open orbit | - ", Line("APOAPSIS"));
            Assert.StartsWith("PERIAPSIS | Already past periapsis | - ", Line("PERIAPSIS"));
            Assert.StartsWith("ASCENDING NODE | You leave this sphere of influence first", Line("ASCENDING NODE"));
            Assert.StartsWith("SUNRISE | Needs a closed orbit", Line("SUNRISE"));
            Assert.StartsWith("TRANSFER MIDPOINT | Halfway to Sun | ", Line("TRANSFER MIDPOINT"));
            Assert.Matches(@"^SOI CHANGE \| Leave to Sun \| 3 d 3 h \d\d m \| \[WARP TO\]$", Line("SOI CHANGE"));
            Go("SOI CHANGE/WARP TO", "wait=50", "wait=6");
            // Warping to the SOI change leaves the ship around the Sun, where it then stays.
            Assert.Equal("Sun", FlightGlobals.ActiveVessel.mainBody.bodyName);
            Assert.StartsWith("SOI CHANGE | You stay in this sphere of influence", Line("SOI CHANGE"));
        }

        [Fact]
        public void WarpTo_LandedShipsGetTheSunAndLaunchWindows()
        {
            Play.Start("flight");
            Go("vessel=Lander", "WARP TO", "EXACTLY AT");
            Assert.StartsWith("APOAPSIS | Needs a ship that's flying or in orbit | - ", Line("APOAPSIS"));
            Assert.StartsWith("LAUNCH WINDOW | Set a target first", Line("LAUNCH WINDOW"));
            Assert.Matches(@"^SUNRISE \| The sun comes up \| \d h \d\d m \d\d s \| \[WARP TO\]$", Line("SUNRISE"));
            Assert.Matches(@"^SUNSET \| The sun goes down \| \d h \d\d m \d\d s \| \[WARP TO\]$", Line("SUNSET"));
            Go("target=Mun Probe");
            Assert.StartsWith("LAUNCH WINDOW | Target must orbit Kerbin", Line("LAUNCH WINDOW"));
            Go("target=Station Alpha");
            Assert.Matches(@"^LAUNCH WINDOW \| Your site passes the orbit plane \| \d h \d\d m \d\d s \| \[WARP TO\]$", Line("LAUNCH WINDOW"));
            Go("LAUNCH WINDOW/WARP TO", "wait=50");
            Orbit station = Play.Find("Station Alpha").orbit;
            // n is the unit normal of the station's orbit plane, so the dot product is the ship's
            // distance from that plane: within 1 m.
            Vector3d n = Vector3d.Cross(station.getRelativePositionAtUT(UT), station.getOrbitalVelocityAtUT(UT)).normalized;
            Assert.InRange(Vector3d.Dot(FlightGlobals.ActiveVessel.orbit.getRelativePositionAtUT(UT), n), -1, 1);
        }

        [Fact]
        public void WarpTo_RefusesStopsPastAnAtmosphereOrTheGround()
        {
            Play.Start("flight");
            Go("vessel=Hopper", "WARP TO", "EXACTLY AT");
            Assert.Matches(@"^ATMOSPHERE ENTRY \| Kerbin \| \d m \d\d s \| \[WARP TO\]$", Line("ATMOSPHERE ENTRY"));
            // Atmosphere entry can be warped to but impact cannot, since the path meets the
            // atmosphere first.
            Assert.Matches(@"^IMPACT \| Path enters Kerbin's atmosphere \| \d m \d\d s \| \(WARP TO\)$", Line("IMPACT"));
            Go("AFTER", "tw_off_m=1");
            // A 1 m AFTER offset moves the stop past entry, so it is refused too.
            Assert.Matches(@"^ATMOSPHERE ENTRY \| Path enters Kerbin's atmosphere \| \d m \d\d s \| \(WARP TO\)$", Line("ATMOSPHERE ENTRY"));
        }

        [Fact]
        public void WarpTo_NodePlaneAndApproachPicks()
        {
            Play.Start("flight");
            Go("WARP TO", "EXACTLY AT", "target=Station Alpha");
            // OPTIONS is pressed only when its rows are hidden, so the test works from either
            // state.
            if (!W.Contains("NODE PLANE")) Go("OPTIONS");
            Go("NODE PLANE/", "AUTO (TARGET OR EQUATOR)", "APPROACH WITH/", "MY TARGET");
            Assert.StartsWith("ASCENDING NODE | vs Station Alpha | ", Line("ASCENDING NODE"));
            Assert.Matches(@"^CLOSEST APPROACH \| Station Alpha: \d+ km \| ", Line("CLOSEST APPROACH"));
            Go("NODE PLANE/", "EQUATOR");
            // The ship's orbit has 0° inclination, so it has no node against the equator.
            Assert.StartsWith("ASCENDING NODE | None on this orbit", Line("ASCENDING NODE"));
            Go("APPROACH WITH/", "Debris");
            Assert.Matches(@"^CLOSEST APPROACH \| Debris: \d+ km \| ", Line("CLOSEST APPROACH"));
            Go("target=", "APPROACH WITH/", "MY TARGET", "NODE PLANE/", "MY TARGET");
            Assert.StartsWith("CLOSEST APPROACH | Set a target, or pick one in OPTIONS", Line("CLOSEST APPROACH"));
            Assert.StartsWith("ASCENDING NODE | Set a target first", Line("ASCENDING NODE"));
        }

        [Fact]
        public void WarpTo_SunEventsEclipsesAndConjunctions()
        {
            Play.Start("flight");
            Go("WARP TO", "EXACTLY AT");
            if (!W.Contains("ECLIPSE BY MOON")) Go("OPTIONS");
            Go("ECLIPSE BY MOON/", "ANY", "CONJUNCTION OF/", "Moho");
            Assert.Matches(@"^SUNSET \| You enter the shadow \| \d+ m \d\d s \| \[WARP TO\]$", Line("SUNSET"));
            Assert.StartsWith("LOCAL NOON | You are on the sunward side | ", Line("LOCAL NOON"));
            Assert.StartsWith("MOON ECLIPSE (START) | Mun starts covering the sun | ", Line("MOON ECLIPSE"));
            Go("ECLIPSE BY MOON/", "Minmus");
            Assert.DoesNotContain("Mun starts", Line("MOON ECLIPSE"));
            Go("SUNSET/WARP TO", "wait=50");
            Vessel ship = FlightGlobals.ActiveVessel;
            // sun is the unit direction from Kerbin to the Sun; p less its part along sun gives
            // the distance from the Kerbin-Sun line, which must be 600 km within 1 km at sunset.
            Vector3d sun = -Body("Kerbin").orbit.getRelativePositionAtUT(UT).normalized, p = ship.orbit.getRelativePositionAtUT(UT);
            Assert.InRange((p - sun * Vector3d.Dot(p, sun)).magnitude, 599000, 601000);

            Go("vessel=Sun Probe", "wait=6");
            Assert.StartsWith("SUNRISE | No sunrise at the star itself", Line("SUNRISE"));
            Assert.Matches(@"^SOLAR CONJUNCTION \| Moho behind the sun \((\d+\.\d) deg off\)", Line("SOLAR CONJUNCTION"));
            double off = double.Parse(System.Text.RegularExpressions.Regex.Match(Line("SOLAR CONJUNCTION"), @"\((\d+\.\d) deg").Groups[1].Value);
            Go("SOLAR CONJUNCTION/WARP TO", "wait=50");
            Vector3d a = FlightGlobals.ActiveVessel.orbit.getRelativePositionAtUT(UT), b = Body("Moho").orbit.getRelativePositionAtUT(UT);
            // The angle between ship and Moho seen from the Sun; 180 minus it is how far off exact
            // opposition, matched to the shown one-decimal value within 0.06°.
            double apart = Math.Acos(Vector3d.Dot(a.normalized, b.normalized)) * 180 / Math.PI;
            Assert.InRange(180 - apart, off - 0.06, off + 0.06);
        }
    }
}
