/*
 * Builds a list of upcoming moments for the active ship and starts time warp to a chosen one.
 * RecalculateWarpTo fills wtRows with moments grouped as orbit, transitions, sun, launch, time and
 * position. It also fills the name lists that DrawWarpToMode shows as dropdowns, and it resets any
 * stored choice whose name no longer appears in those lists. DrawWarpToMode only reads that state;
 * its buttons and dropdowns set lastWarpToCalc to -10 so the list is rebuilt. Each row's stop time
 * is its event time plus OffsetSeconds(), and WtWarp checks that stop time again before warping.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TransferWarp
{
    public abstract partial class TransferWarpBase : MonoBehaviour
    {
        // The next time the viewer (the planet that holds the ship, or the ship itself
        // when it orbits the star) and the given planet line up across the sun.
        // offDeg is how far that line-up is from exact.
        private static bool FindConjunction(CelestialBody host, Orbit shipOrbit, CelestialBody planet, double t0,
            out double tc, out double offDeg, out string why)
        {
            tc = 0;
            offDeg = 0;
            why = null;

            // The viewer is the host planet's orbit when a host is given; with a null host it is
            // the ship's own orbit around the star.
            Orbit viewer = host != null ? host.orbit : shipOrbit;

            if (viewer == null || planet.orbit == null) { why = "No orbit data"; return false; }

            double pShip = viewer.period;
            double pTgt = planet.orbit.period;

            // The planet's eccentricity is not checked here, but a zero, negative or NaN period on
            // either orbit stops the search.
            if (viewer.eccentricity >= 1 || pShip <= 0 || pTgt <= 0 || double.IsNaN(pShip) || double.IsNaN(pTgt))
            {
                why = "Needs closed orbits"; return false;
            }

            // dOmega is the difference of the two mean motions in turns per second, and its
            // inverse is the synodic period. For example, periods of 100 s and 400 s give 0.01 -
            // 0.0025 = 0.0075, so a line-up repeats about every 133.3 s.
            double dOmega = Math.Abs(1 / pShip - 1 / pTgt);
            // Equal periods keep the angle between the two bodies fixed, and 1 / dOmega would blow
            // up.
            if (dOmega < 1e-12) { why = "Same orbital period"; return false; }

            double period = 1 / dOmega;

            // Across the sun the two unit directions point opposite ways, so the dot product is
            // smallest there. The window of 1.15 synodic periods always holds at least one such
            // minimum, and it is sampled 1440 times. The false flag asks for a minimum, as in the
            // closest-approach search.
            if (FirstExtremum(
                t => Vector3d.Dot(viewer.getRelativePositionAtUT(t).normalized,
                                  planet.orbit.getRelativePositionAtUT(t).normalized),
                t0, t0 + 1.15 * period, 1440, false, out tc, out double minDot))
            {
                // Rounding can push the dot product just past -1 or 1, and Math.Acos would then
                // return NaN.
                double c = Math.Max(-1, Math.Min(1, minDot));
                // Acos gives the angle between the two directions, and an exact line-up is 180
                // degrees. For example, minDot = -0.9962 gives about 175 degrees, so offDeg is
                // 5.0.
                offDeg = 180.0 - Math.Acos(c) * 180.0 / Math.PI;
                return true;
            }

            why = "Not found"; return false;
        }

        private void RecalculateWarpTo()
        {
            // The time of this rebuild is kept here. The draw code sets lastWarpToCalc to -10 to mark
            // the list as stale.
            lastWarpToCalc = Time.realtimeSinceStartup;
            // Every field the draw code reads is reset first, so an early return leaves no rows
            // from the last build.
            wtRows.Clear();
            wtMessage = null;
            wtGlobalWhy = null;
            // This is only a snapshot taken at rebuild time; the STOP WARP button uses it to
            // decide whether it is enabled.
            wtWarping = TimeWarp.CurrentRateIndex > 0;

            if (!InFlight) { wtMessage = "Needs an active ship in flight."; return; }

            Vessel ship = FlightGlobals.ActiveVessel;
            Orbit orbit = ship.orbit;
            CelestialBody host = ship.mainBody;

            if (orbit == null || host == null) { wtMessage = "This ship has no orbit data."; return; }

            double U0 = Planetarium.GetUniversalTime();
            bool landed = OnSurface(ship);
            // A non-null value is shown as a warning above the list but does not block the rows.
            wtGlobalWhy = WarpBlockedNow(ship);

            // An orbit counts as closed only when it is elliptic and its period is positive and a
            // real number.
            bool closed = orbit.eccentricity < 1 && orbit.period > 0 && !double.IsNaN(orbit.period);
            // Any transition other than FINAL means this patch ends at EndUT, so every search is
            // capped there.
            bool leavesSoon = orbit.patchEndTransition != Orbit.PatchTransitionType.FINAL;
            double endUT = leavesSoon ? orbit.EndUT : double.PositiveInfinity;
            // The searches start one second ahead, so a crossing happening right now is not
            // reported.
            double from = U0 + 1;
            // Closed orbits are searched for 2 percent over one period so that an event at the
            // very end of the lap is still caught. For example, a 3600 s orbit is searched up to
            // U0 + 3672. Open orbits get a fixed 3e8 s window.
            double to = closed ? U0 + orbit.period * 1.02 : U0 + 3e8;
            double span = Math.Min(endUT, to);
            // This flag is set only on open orbits, where the periapsis and node searches pass it
            // to FirstCrossing.
            bool periFromNow = !closed;

            string leavesBlocked = "You leave this sphere of influence first";
            string landedBlock = landed ? "Needs a ship that's flying or in orbit" : null;

            // The target's orbit only counts when it is around the same body as the ship.
            ITargetable tgt = ship.targetObject;

            Orbit targetOrbit = null;

            if (tgt != null)
            {
                // A target that throws here is handled the same as a target with no orbit.
                try { targetOrbit = tgt.GetOrbit(); } catch (Exception) { targetOrbit = null; }

                // Orbits around another body use a different centre, so comparing positions with
                // the ship's orbit would mean nothing.
                if (targetOrbit != null && targetOrbit.referenceBody != host) targetOrbit = null;
            }

                // Moons go into wtObjs before ships, and shipMoons gets the same bodies in the
                // same order. Index 0 of wtMoonNames is "ANY", so a moon's place in wtMoonNames is
                // one more than its place in shipMoons.
                wtObjs.Clear();
                List<CelestialBody> shipMoons = new List<CelestialBody>();
                wtMoonNames.Clear();
                wtMoonNames.Add("ANY");

                for (int i = 0; i < host.orbitingBodies.Count; i++)
                {
                    CelestialBody m = host.orbitingBodies[i];
                    if (m.orbit == null) continue;

                    WtObj o = new WtObj();
                    o.name = m.bodyName;
                    o.orbit = m.orbit;
                    wtObjs.Add(o);
                    shipMoons.Add(m);
                    wtMoonNames.Add(m.bodyName);
                }

                // The cap of 40 counts the moons too, so around a body with many moons fewer ships
                // are listed.
                for (int v = 0; v < FlightGlobals.Vessels.Count && wtObjs.Count < 40; v++)
                {
                    // Other ships around the same body; flags and landed ships are left out.
                    Vessel other = FlightGlobals.Vessels[v];
                    if (ReferenceEquals(other, ship) || other.vesselType == VesselType.Flag
                        || other.orbit == null || other.orbit.referenceBody != host || OnSurface(other))
                        continue;
                    WtObj o = new WtObj();
                    // Selections are matched by this shortened name. When two ships share a
                    // shortened name, the first one in the list is picked.
                    o.name = ShortName(other.vesselName, 26);
                    o.orbit = other.orbit;
                    wtObjs.Add(o);
                }

                // The fixed choices come before the object names. DrawWarpToMode's ANY-moon and
                // the AUTO plane default rely on this order.
                wtCloseNames.Clear();
                wtCloseNames.Add("MY TARGET");
                wtPlaneNames.Clear();
                wtPlaneNames.Add("AUTO (TARGET OR EQUATOR)");
                wtPlaneNames.Add("EQUATOR");
                wtPlaneNames.Add("MY TARGET");

                for (int i = 0; i < wtObjs.Count; i++)
                {
                    wtCloseNames.Add(wtObjs[i].name);
                    wtPlaneNames.Add(wtObjs[i].name);
                }

                // Walk up to the star, and find which of its planets holds the ship's
                // body; the other planets are the ones a conjunction can be with.
                CelestialBody top = host; int tsteps = 0;
                while (top.orbit != null && top.referenceBody != null && top.referenceBody != top && tsteps++ < 8) top = top.referenceBody;
                CelestialBody childOnShip = null;
                // childOnShip is the planet around the star whose system holds the ship. It stays
                // null when the ship orbits the star directly, and FindConjunction then uses the
                // ship's own orbit.
                if (host != top) { childOnShip = host; int ssteps = 0; while (childOnShip.referenceBody != null && childOnShip.referenceBody != top && ssteps++ < 8) childOnShip = childOnShip.referenceBody; }
                List<CelestialBody> planets = new List<CelestialBody>();
                wtPlanetNames.Clear();

                for (int i = 0; i < top.orbitingBodies.Count; i++)
                {
                    CelestialBody p = top.orbitingBodies[i];
                    // The planet that holds the ship cannot line up with itself across the sun.
                    if (p == childOnShip || p.orbit == null) continue;
                    planets.Add(p);
                    wtPlanetNames.Add(p.bodyName);
                }

            // ----------------------------------- the object to hold the ship with
            Orbit cOrb = targetOrbit;
            string cName = tgt != null ? tgt.GetName() : null;

            // A named choice that has gone from wtObjs, for example after an SOI change, is reset
            // to MY TARGET. The reset stays in closeSel for the next draw.
            if (closeSel != "MY TARGET")
            {
                bool found = false;
                for (int i = 0; i < wtObjs.Count && !found; i++) if (wtObjs[i].name == closeSel) { cOrb = wtObjs[i].orbit; cName = wtObjs[i].name; found = true; }
                if (!found) closeSel = "MY TARGET";
            }

            // refNormal serves as the equator's normal for the node rows and as the spin axis for
            // the landed-ship sun track.
            Vector3d refNormal = DetectReferenceNormal(new Orbit(), host);

            // ------------------------------------------------------- APSIDES
            {
                WtRow row;
                row = WtAddTo(wtRows, "ORBIT", "APOAPSIS");
                if (landedBlock != null) WtFail(row, landedBlock);
                else if (!closed) WtFail(row, "No apoapsis: open orbit");
                else if (FirstCrossing(t => Vector3d.Dot(orbit.getRelativePositionAtUT(t), orbit.getOrbitalVelocityAtUT(t)), from, span, 720, false, -1, out double apUT))
                    WtFound(row, apUT, "altitude " + FormatDistance(orbit.getRelativePositionAtUT(apUT).magnitude - host.Radius));
                else WtFail(row, leavesSoon && endUT < to ? leavesBlocked : "Not found");

                row = WtAddTo(wtRows, "ORBIT", "PERIAPSIS");
                if (landedBlock != null) WtFail(row, landedBlock);
                else if (FirstCrossing(t => Vector3d.Dot(orbit.getRelativePositionAtUT(t), orbit.getOrbitalVelocityAtUT(t)), from, span, 720, periFromNow, 1, out double peUT))
                    WtFound(row, peUT, "altitude " + FormatDistance(orbit.getRelativePositionAtUT(peUT).magnitude - host.Radius));
                else WtFail(row, closed ? (leavesSoon && endUT < to ? leavesBlocked : "Not found") : "Already past periapsis");
            }

            // ----------------------------------------- the plane the nodes are on
            Vector3d n = refNormal;
            string nodeName = "the equator";
            string noPlane = null;
            Orbit planeOrb = null;
            string planeWho = null;

            // EQUATOR keeps refNormal. AUTO falls back to it when there is no usable target.
            if (planeSel == "EQUATOR") { }
            else if (planeSel == "MY TARGET")
            {
                if (targetOrbit != null) { planeOrb = targetOrbit; planeWho = tgt.GetName(); }
                else noPlane = "Set a target first";
            }
            else if (planeSel.StartsWith("AUTO"))
            {
                if (targetOrbit != null) { planeOrb = targetOrbit; planeWho = tgt.GetName(); }
                // otherwise the equator.
            }
            else
            {
                bool found = false;
                for (int i = 0; i < wtObjs.Count && !found; i++) if (wtObjs[i].name == planeSel) { planeOrb = wtObjs[i].orbit; planeWho = wtObjs[i].name; found = true; }
                // A stored plane name that is no longer listed falls back to AUTO for this and
                // later builds.
                if (!found) planeSel = "AUTO (TARGET OR EQUATOR)";
            }

            // r × v gives the orbit's angular-momentum direction, which is the normal of its
            // plane, taken at the current time.
            if (planeOrb != null) { n = Vector3d.Cross(planeOrb.getRelativePositionAtUT(U0), planeOrb.getOrbitalVelocityAtUT(U0)).normalized; nodeName = planeWho; }

            // ------------------------------------------------------- WARP TO ORBIT

            for (int side = 0; side < 2; side++)
            {
                int dir = side == 0 ? 1 : -1;
                WtRow row;
                row = WtAddTo(wtRows, "ORBIT", side == 0 ? "ASCENDING NODE" : "DESCENDING NODE");
                if (landedBlock != null) WtFail(row, landedBlock); else if (noPlane != null) WtFail(row, noPlane);
                else if (FirstCrossing(t => Vector3d.Dot(orbit.getRelativePositionAtUT(t), n), from, span, 720, periFromNow, dir, out double ut)) WtFound(row, ut, "vs " + ShortName(nodeName, 24));
                else WtFail(row, leavesSoon && endUT < to ? leavesBlocked : "None on this orbit");
            }

            // ------------------------------------------------------- CHANGE WARP
            {
                WtRow row;
                row = WtAddTo(wtRows, "TRANSITIONS", "SOI CHANGE");
                if (landedBlock != null) WtFail(row, landedBlock);
                else if (leavesSoon && orbit.nextPatch != null && orbit.nextPatch.referenceBody != host)
                {
                    CelestialBody nextBody = orbit.nextPatch.referenceBody;
                    // A next body that orbits the host is a moon being entered. Any other body
                    // means the ship is leaving.
                    WtFound(row, orbit.EndUT, (nextBody.referenceBody == host ? "Enter " : "Leave to ") + nextBody.bodyName);
                }
                else WtFail(row, ship.patchedConicSolver == null ? "Needs patched conics (Tracking Station)" : "You stay in this sphere of influence");

                row = WtAddTo(wtRows, "TRANSITIONS", "TRANSFER MIDPOINT");
                if (landedBlock != null) WtFail(row, landedBlock);
                else if (leavesSoon && orbit.nextPatch != null && orbit.nextPatch.referenceBody != host) WtFound(row, 0.5 * (U0 + orbit.EndUT), "Halfway to " + orbit.nextPatch.referenceBody.bodyName);
                else WtFail(row, "No sphere-of-influence change ahead");

                row = WtAddTo(wtRows, "TRANSITIONS", "ATMOSPHERE ENTRY");
                if (landedBlock != null) WtFail(row, landedBlock);
                else if (FirstPatchCrossing(orbit, U0, -1, b => b.atmosphere ? b.Radius + b.atmosphereDepth : 0, out double atmoUT, out CelestialBody atmoBody))
                    WtFound(row, atmoUT, atmoBody.bodyName); else WtFail(row, "Your path doesn't enter an atmosphere");

                row = WtAddTo(wtRows, "TRANSITIONS", "CLOSEST APPROACH");
                if (landedBlock != null) WtFail(row, landedBlock);
                else if (cOrb == null) WtFail(row, closeSel == "MY TARGET" ? "Set a target, or pick one in OPTIONS" : "Not in this sphere of influence");
                else
                {
                    bool compOk = cOrb.eccentricity < 1 && cOrb.period > 0 && !double.IsNaN(cOrb.period);
                    // The window uses the longer of the two periods, and an open orbit counts as
                    // 0. For example, 2000 s and 5000 s periods search 6000 s, cut at the patch
                    // end. When both orbits are open, the row fails.
                    double compPeriod = Math.Max(closed ? orbit.period : 0, compOk ? cOrb.period : 0);
                    if (compPeriod <= 0) WtFail(row, "Needs a closed orbit");
                    else if (FirstExtremum(t => (orbit.getRelativePositionAtUT(t) - cOrb.getRelativePositionAtUT(t)).magnitude,
                            from, Math.Min(endUT, U0 + compPeriod * 1.2), 720, false, out double closeUT, out double closeDist))
                        WtFound(row, closeUT, ShortName(cName, 16) + ": " + FormatDistance(closeDist));
                    else WtFail(row, "Not found before you leave");
                }

                row = WtAddTo(wtRows, "TRANSITIONS", "IMPACT");
                if (landedBlock != null) WtFail(row, landedBlock);
                else if (FirstPatchCrossing(orbit, U0, -1, b => b.Radius, out double hitUT, out CelestialBody hitBody)) WtFound(row, hitUT, hitBody.bodyName + " (sea level)");
                else WtFail(row, "Your path doesn't hit anything");
            }

            // ----------------------------------------------------------- WARP TO SUN

            SunTrack spin = null; // the landed ship, carried round by the body's spin
            if (landed)
            {
                // A landed ship's orbit still reports its position and velocity, and these carry
                // the ground speed from the body's spin.
                spin = new SunTrack(); spin.body = host; spin.orbit = orbit; spin.surface = true; spin.n = refNormal;
                spin.t0 = U0;
                Vector3d px = orbit.getRelativePositionAtUT(U0), vx = orbit.getOrbitalVelocityAtUT(U0);
                spin.p0 = px;
                // ux is the position with its part along the spin axis removed, which is the
                // distance from the axis.
                Vector3d ux = px - refNormal * Vector3d.Dot(refNormal, px);
                // ω = n·(r × v) / |r⊥|². For example, a point 600 km from the axis moving at 174.5
                // m/s gives about 2.909e-4 rad/s, a 21600 s turn. Near the axis, where |r⊥|² is 1
                // or less, the division is skipped.
                double sx = ux.sqrMagnitude > 1 ? Vector3d.Dot(refNormal, Vector3d.Cross(px, vx)) / ux.sqrMagnitude : 0;
                // When the measured rate is unusable, the body's stated rotation period is used
                // instead.
                if (double.IsNaN(sx) || Math.Abs(sx) < 1e-9) sx = host.rotationPeriod > 0 ? 2 * Math.PI / host.rotationPeriod : 0;
                spin.omega = sx; // rad/s
            }

            SunTrack sun = null;
            string why = null;
            // sunEnd keeps the orbit search window unless the landed case replaces it.
            double sunEnd = span;

            if (host.orbit == null)
            {
                why = "No sunrise at the star itself";
            }
            else if (landed)
            {
                sun = spin;
                Vector3d u = SunDirection(host, U0);
                Vector3d v = SunDirection(host, U0 + 3600);
                // The two sun directions, one hour apart, are flattened onto the equator plane.
                // atan2 then gives the signed angle the sun drifts around the spin axis in that
                // hour.
                Vector3d uo = u - refNormal * Vector3d.Dot(refNormal, u);
                Vector3d uq = v - refNormal * Vector3d.Dot(refNormal, v);
                double sunRate = Math.Atan2(Vector3d.Dot(refNormal, Vector3d.Cross(uo, uq)), Vector3d.Dot(uo, uq)) / 3600.0;
                // dayRate is the rate of the local day. For example, a 21600 s spin with a slow sun
                // drift gives a day of about 21600 s, and sunEnd then lands about 45360 s ahead.
                double dayRate = Math.Abs(spin.omega - sunRate);
                // a little over two local days
                if (dayRate > 1e-12) sunEnd = U0 + 2.1 * 2 * Math.PI / dayRate; else why = "No day and night here";
            }
            else if (!closed)
            {
                why = "Needs a closed orbit";
            }
            else
            {
                // For a ship in orbit, the track follows the orbit itself and has no spin.
                sun = new SunTrack { body = host, orbit = orbit, surface = false, t0 = U0 };
            }

            {
                WtRow row;
                row = WtAddTo(wtRows, "SUN", "SUNRISE");
                // Sunrise is the upward crossing of Elev and sunset, on the next line, is the
                // downward crossing. For a ship in orbit these mean leaving and entering the
                // shadow.
                if (why != null) WtFail(row, why); else if (FirstCrossing(t => sun.Elev(t), from, sunEnd, 720, false, 1, out double riseUT)) WtFound(row, riseUT, landed ? "The sun comes up" : "You leave the shadow"); else WtFail(row, landed ? "None in the next " + FormatShort(sunEnd - U0) : "You're never in shadow");
                row = WtAddTo(wtRows, "SUN", "SUNSET");
                if (why != null) WtFail(row, why); else if (FirstCrossing(t => sun.Elev(t), from, sunEnd, 720, false, -1, out double setUT)) WtFound(row, setUT, landed ? "The sun goes down" : "You enter the shadow"); else WtFail(row, landed ? "None in the next " + FormatShort(sunEnd - U0) : "You never enter the shadow");
                row = WtAddTo(wtRows, "SUN", "LOCAL NOON");
                // Noon is the highest value of Overhead and midnight, two lines down, is the
                // lowest. Both are searched over the same window as sunrise.
                if (why != null) WtFail(row, why); else if (FirstExtremum(t => sun.Overhead(t), from, sunEnd, 720, true, out double noonUT, out _)) WtFound(row, noonUT, landed ? "The sun is highest" : "You are on the sunward side"); else WtFail(row, "Not found");
                row = WtAddTo(wtRows, "SUN", "LOCAL MIDNIGHT");
                if (why != null) WtFail(row, why); else if (FirstExtremum(t => sun.Overhead(t), from, sunEnd, 720, false, out double midUT, out _)) WtFound(row, midUT, landed ? "The sun is lowest" : "You are on the night side"); else WtFail(row, "Not found");

                row = WtAddTo(wtRows, "SUN", "MOON ECLIPSE (START)");
                if (why != null) WtFail(row, why);
                else if (shipMoons.Count == 0) WtFail(row, host.bodyName + " has no moons");
                else
                {
                    // An empty eclMoon means any moon.
                    List<CelestialBody> moons = new List<CelestialBody>();
                    for (int i = 0; i < shipMoons.Count; i++)
                        if (eclMoon == "" || shipMoons[i].bodyName == eclMoon) moons.Add(shipMoons[i]);
                    // A chosen moon that is not around this body is reset to any moon, and the
                    // reset stays in eclMoon.
                    if (moons.Count == 0) { eclMoon = ""; moons.AddRange(shipMoons); }

                    // The search is slow, so its answer is kept for a few seconds.
                    string ekey = host.bodyName + "|" + eclMoon + "|" + (landed ? "s" : "o");
                    WtCache ec = eclCache;
                    // A kept answer is reused for 4 s when it was a failure or its time is still
                    // more than one second ahead. A time that is about to pass is searched again.
                    bool keptEc = ec.key == ekey && Time.realtimeSinceStartup - ec.stamp < 4f && (ec.why != null || ec.ut > U0 + 1);
                    if (!keptEc)
                    {
                        ec.key = ekey; ec.stamp = Time.realtimeSinceStartup; ec.why = null; ec.detail = ""; ec.ut = 0;
                        double maxOrb = 0;

                        for (int i = 0; i < moons.Count; i++) maxOrb = Math.Max(maxOrb, moons[i].orbit.period);

                        // The window is 1.1 times the longest moon period. It is cut at the patch
                        // end only for a ship in orbit.
                        double ecEnd = Math.Min(landed ? double.PositiveInfinity : endUT, U0 + maxOrb * 1.1);
                        // Landed ships pass their distance from the body's centre, and ships in
                        // orbit pass their apoapsis radius.
                        double ecD = landed ? spin.p0.magnitude : orbit.ApR;
                        if (FindMoonEclipse(sun, moons, from, ecEnd, ecD, out double tx, out CelestialBody mx))
                        {
                            ec.ut = tx;
                            ec.detail = mx.bodyName + " starts covering the sun";
                        }
                        else ec.why = "None in the next " + FormatShort(ecEnd - U0);
                    }
                    if (ec.why != null) WtFail(row, ec.why); else WtFound(row, ec.ut, ec.detail);
                }

                row = WtAddTo(wtRows, "SUN", "SOLAR CONJUNCTION");
                if (planets.Count == 0) WtFail(row, "No other planets");
                else
                {
                    // wtPlanetNames and planets are filled in the same loop, so one index
                    // points to the same planet in both.
                    int pi = conjPlanet == "" ? 0 : FindIdx(wtPlanetNames, conjPlanet);
                    if (pi < 0 || pi >= planets.Count) pi = 0;
                    CelestialBody planet = planets[pi];
                    // Writing the name back lets the dropdown show the planet that was actually
                    // used.
                    conjPlanet = planet.bodyName;
                    string key = (childOnShip != null ? childOnShip.bodyName : "ship") + "|" + planet.bodyName;
                    WtCache cj = conjCache;
                    // Conjunction answers are kept for 10 s, under the same rule as the eclipse
                    // cache.
                    bool keptCj = cj.key == key && Time.realtimeSinceStartup - cj.stamp < 10f && (cj.why != null || cj.ut > U0 + 1);
                    if (!keptCj)
                    {
                        cj.key = key; cj.stamp = Time.realtimeSinceStartup; cj.why = null; cj.detail = ""; cj.ut = 0;
                        if (FindConjunction(childOnShip, orbit, planet, from, out double conjUT, out double off, out string w))
                        {
                            cj.ut = conjUT;
                            cj.detail = planet.bodyName + " behind the sun (" + off.ToString("0.0") + " deg off)";
                        }
                        else cj.why = w;
                    }
                    if (cj.why != null) WtFail(row, cj.why); else WtFound(row, cj.ut, cj.detail);
                }

                // The body's spin carries the landed ship's site through the target's orbit plane.
                row = WtAddTo(wtRows, "LAUNCH", "LAUNCH WINDOW");
                if (!landed) WtFail(row, "Needs a landed ship");
                else if (tgt == null) WtFail(row, "Set a target first");
                else if (targetOrbit == null) WtFail(row, "Target must orbit " + host.bodyName);
                else if (Math.Abs(spin.omega) < 1e-9) WtFail(row, "This body doesn't turn");
                else
                {
                    Vector3d nT = Vector3d.Cross(targetOrbit.getRelativePositionAtUT(U0), targetOrbit.getOrbitalVelocityAtUT(U0)).normalized;
                    // The window is 1.1 turns of the body. For example, ω = 2.909e-4 rad/s gives
                    // about 23760 s.
                    double launchEnd = U0 + 1.1 * 2 * Math.PI / Math.Abs(spin.omega);

                    // Direction 0 accepts a crossing either way, since both the northbound and
                    // southbound passes are launch chances.
                    if (FirstCrossing(t => Vector3d.Dot(spin.Pos(t), nT), from, launchEnd, 720, false, 0, out double launchUT))
                        WtFound(row, launchUT, "Your site passes the orbit plane");
                    else WtFail(row, "Your site never lines up with it");
                }
            }

            // ------------------------------------------------------------- WARP TO TIME

            {
                WtRow row;
                row = WtAddTo(wtRows, "TIME", "WARP A SET TIME");
                row.input = "set";
                // Empty or unreadable fields are left to ParseNum. A total of zero or less fails
                // the row.
                double setSeconds = ParseNum(setD) * DayLength + ParseNum(setH) * 3600 + ParseNum(setM) * 60;
                if (setSeconds <= 0) WtFail(row, "Enter a time"); else WtFound(row, U0 + setSeconds, "");

                row = WtAddTo(wtRows, "TIME", "WARP TO A DATE");
                row.input = "date";
                if (dateY.Trim().Length == 0 || dateD.Trim().Length == 0) WtFail(row, "Enter a year and a day");
                else
                {
                    // Year 1, day 1 is UT 0, so one is taken off the year and the day. For
                    // example, year 2, day 3 at 10:00 is one YearLength plus two DayLengths plus
                    // 36000 s.
                    double dateUT = (ParseNum(dateY) - 1) * YearLength + (ParseNum(dateD) - 1) * DayLength + ParseNum(dateH) * 3600 + ParseNum(dateM) * 60;
                    if (dateUT <= U0) WtFail(row, "That date has already passed"); else WtFound(row, dateUT, DateText(dateUT));
                }

                row = WtAddTo(wtRows, "TIME", "WARP N ORBITS");
                row.input = "orbits";
                double orbitCount = ParseNum(orbitsN);

                if (landedBlock != null) WtFail(row, landedBlock);
                else if (!closed) WtFail(row, "Needs a closed orbit");
                else if (orbitCount <= 0) WtFail(row, "Enter a number of orbits");
                else if (leavesSoon && U0 + orbitCount * orbit.period > endUT) WtFail(row, leavesBlocked);
                else WtFound(row, U0 + orbitCount * orbit.period, "One orbit = " + FormatShort(orbit.period));

                row = WtAddTo(wtRows, "TIME", "WARP TO MISSION TIME");
                row.input = "met";
                double metSeconds = ParseNum(missionDays) * DayLength + ParseNum(missionHours) * 3600 + ParseNum(missionMinutes) * 60;
                // The mission started at U0 - missionTime, and the wanted moment is that start
                // plus metSeconds.
                double t = U0 - ship.missionTime + metSeconds;
                if (metSeconds <= 0) WtFail(row, "Enter a mission time");
                else if (t <= U0) WtFail(row, "Your mission is already past that");
                else WtFound(row, t, "");

                row = WtAddTo(wtRows, "POSITION", "WARP TO ALTITUDE");
                row.input = "alt";
                // The field is in kilometres, and the search takes the crossing either going up or
                // coming down.
                double altM = ParseNum(altitudeKm) * 1000;
                if (landedBlock != null) WtFail(row, landedBlock);
                else if (altM <= 0) WtFail(row, "Enter an altitude");
                else if (FirstPatchCrossing(orbit, U0, 0, b => b.Radius + altM, out double altUT, out CelestialBody altBody))
                    WtFound(row, altUT, altBody.bodyName);
                else WtFail(row, "You never cross that altitude");
            }

            // The same offset is added to every row, so changing the offset moves all stop times
            // together.
            double offs = OffsetSeconds();

            foreach (WtRow row in wtRows)
            {
                // Rows without an event time, stored as NaN, get no stop time.
                if (double.IsNaN(row.eventUT)) continue;
                row.stopUT = row.eventUT + offs;
                if (row.why != null) continue; // the row itself says why.
                // The test uses the stop time, not the event. For example, an event 120 s ahead
                // with a 5 minute lead gives a stop time 180 s in the past.
                if (row.stopUT < U0 + MinWarpAhead) row.why = "Too close, or already passed";
                else row.why = PathProblem(ship, row.stopUT);
            }
        }

        private void WtWarp(double stopUT)
        {
            wtStatus = "";
            if (!InFlight) return;
            Vessel ship = FlightGlobals.ActiveVessel;
            // The path and state are checked again at click time, since they may have changed
            // after the list was built.
            string why = WarpProblem(ship, stopUT);
            if (why != null) { wtStatus = why; return; }

            double U0 = Planetarium.GetUniversalTime();

            // Time has moved on since the rebuild, so a stop time that was far enough ahead then
            // may be too close now.
            if (stopUT <= U0 + MinWarpAhead) { wtStatus = "That moment is too close or already passed."; return; }

            TimeWarp.fetch.WarpTo(stopUT, 8, 2.50);
            wtStatus = "Warping. It stops in " + FormatShort(stopUT - U0) + ".";
        }

        private void DrawWarpToMode()
        {
            // With no ship to work on, the message replaces the whole panel.
            if (wtMessage != null)
            {
                GUILayout.Space(6);
                GUILayout.Label(wtMessage, Ui.Note);
                return;
            }

            Ui.Header("WARP ENDS");
            GUILayout.BeginHorizontal();

            // Setting lastWarpToCalc to -10 marks the list as stale, so the stop times are rebuilt with
            // the new side.
            if (GUILayout.Button("EXACTLY AT", wtSide == 0 ? Ui.TabOn : Ui.Tab)) Defer(() => { wtSide = 0; lastWarpToCalc = -10f; });
            if (GUILayout.Button("BEFORE", wtSide == 1 ? Ui.TabOn : Ui.Tab)) Defer(() => { wtSide = 1; lastWarpToCalc = -10f; });
            if (GUILayout.Button("AFTER", wtSide == 2 ? Ui.TabOn : Ui.Tab)) Defer(() => { wtSide = 2; lastWarpToCalc = -10f; });
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("BY", Ui.DimLabel, GUILayout.Width(40));
            offD = NumBox("tw_off_d", offD, 50); GUILayout.Label("d", Ui.DimLabel, GUILayout.Width(14));
            offH = NumBox("tw_off_h", offH, 50); GUILayout.Label("h", Ui.DimLabel, GUILayout.Width(14));
            offM = NumBox("tw_off_m", offM, 50); GUILayout.Label("m", Ui.DimLabel, GUILayout.Width(14));
            offS = NumBox("tw_off_s", offS, 50); GUILayout.Label("s", Ui.DimLabel, GUILayout.Width(14));
            GUILayout.FlexibleSpace();

            // The enabled state comes from the last rebuild's warp check.
            GUI.enabled = wtWarping;
            if (GUILayout.Button("STOP WARP", Ui.Button, GUILayout.Width(120)))
                Defer(() => { TimeWarp.fetch.CancelAutoWarp(-1, false); TimeWarp.SetRate(0, true, true); });
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            if (wtGlobalWhy != null) GUILayout.Label("WARNING  " + wtGlobalWhy, Ui.Warn);
            if (wtStatus.Length > 0) GUILayout.Label(wtStatus, Ui.Note);

            // The selections are folded away behind this button.
            if (GUILayout.Button(wtOptions ? "OPTIONS (moon, planet, approach, plane)     ^" : "OPTIONS (moon, planet, approach, plane)     v", Ui.Button))
                Defer(() => { wtOptions = !wtOptions; openDrop = ""; lastWarpToCalc = -10f; });

            if (wtOptions)
            {
                // Index 0 of wtMoonNames is ANY, which is stored as an empty eclMoon.
                DropdownRow("ECLIPSE BY MOON", "w_moon", eclMoon == "" ? "ANY" : eclMoon, wtMoonNames, eclMoon == "" ? 0 : FindIdx(wtMoonNames, eclMoon), i =>
                { if (i >= 0 && i < wtMoonNames.Count) eclMoon = i == 0 ? "" : wtMoonNames[i]; lastWarpToCalc = -10f; });

                // An empty choice shows the first planet, the same planet RecalculateWarpTo falls
                // back to.
                DropdownRow("CONJUNCTION OF", "w_planet", conjPlanet == "" && wtPlanetNames.Count > 0 ? wtPlanetNames[0] : conjPlanet, wtPlanetNames, FindIdx(wtPlanetNames, conjPlanet), i =>
                { if (i >= 0 && i < wtPlanetNames.Count) conjPlanet = wtPlanetNames[i];  lastWarpToCalc = -10f; });

                DropdownRow("APPROACH WITH", "w_close", closeSel, wtCloseNames, FindIdx(wtCloseNames, closeSel), i =>
                { if (i >= 0 && i < wtCloseNames.Count) closeSel = wtCloseNames[i];  lastWarpToCalc = -10f; });

                DropdownRow("NODE PLANE", "w_plane", planeSel, wtPlaneNames, FindIdx(wtPlaneNames, planeSel), i =>
                { if (i >= 0 && i < wtPlaneNames.Count) planeSel = wtPlaneNames[i];  lastWarpToCalc = -10f; });
            }

            // The list scrolls, so a long list does not push the window off the screen.
            float viewH = Mathf.Clamp(Screen.height - 430, 240, 560);
            // For example, a 1080 px screen gives 650, clamped to 560. A 600 px screen gives 170,
            // raised to 240.
            wtScroll = GUILayout.BeginScrollView(wtScroll, false, false, GUILayout.Height(viewH));

            string lastGroup = null;

            foreach (WtRow row in wtRows)
            {
                // Rows are added group by group, so each header is drawn once, when its group
                // starts.
                if (row.group != lastGroup) { lastGroup = row.group; Ui.Header(row.group == "TIME" ? "TIME   (now: " + DateText(nowUT) + ")" : row.group); }
                DrawWtRow(row);
            }

            GUILayout.EndScrollView();
        }
    }
}
