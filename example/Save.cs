/*
 * Rebuilds the whole world from scratch. Load resets Engine, the clock, warp, input locks, the
 * scene and the toolbar, empties the body and vessel lists, and then refills them through Body and
 * Ship. Body needs its parent made first, because it orbits the parent and joins the parent's
 * orbitingBodies, where Orbit.Predict looks for encounters. Ship gives each vessel one engine part
 * for Play's throttle action.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace Example
{
    /// <summary>The save the example plays: the bodies and vessels of design.md, at UT 0.</summary>
    public static class Save
    {
        public static void Load()
        {
            Engine.Reset();
            TimeWarp.fetch.CancelAutoWarp();
            TimeWarp.SetRate(0, true);
            Planetarium.SetUniversalTime(0);
            InputLockManager.lockStack.Clear();
            HighLogic.LoadedScene = GameScenes.LOADING;
            // A fresh toolbar drops buttons from an earlier run, since HighLogic.LoadScene keeps
            // an existing one.
            ApplicationLauncher.Instance = new ApplicationLauncher();
            FlightGlobals.Bodies = new List<CelestialBody>();
            FlightGlobals.Vessels = new List<Vessel>();

            // After the parent come a, e, i, LAN, argPe, mean anomaly at epoch, radius, gm, sphere
            // of influence, day and atmosphere depth; the Sun's infinite sphere means Predict
            // never ends a patch there by escape.
            CelestialBody sun = Body("Sun", null, 0, 0, 0, 0, 0, 0, 261600000, 1.1723328e18, double.PositiveInfinity, 432000, 600000);
            CelestialBody moho = Body("Moho", sun, 5263138304, 0.2, 7, 70, 15, 3.14, 250000, 1.6860938e11, 9646663, 1210000, 0);
            CelestialBody eve = Body("Eve", sun, 9832684544, 0.01, 2.1, 15, 0, 3.14, 700000, 8.1717302e12, 85109365, 80500, 90000);
            Body("Gilly", eve, 31500000, 0.55, 12, 80, 10, 0.9, 13000, 8289449.8, 126123, 28255, 0);
            CelestialBody kerbin = Body("Kerbin", sun, 13599840256, 0, 0, 0, 0, 3.14, 600000, 3.5316e12, 84159286, 21549.425, 70000);
            kerbin.isHomeWorld = true;
            CelestialBody mun = Body("Mun", kerbin, 12000000, 0, 0, 0, 0, 1.7, 200000, 6.5138398e10, 2429559, 138984.38, 0);
            Body("Minmus", kerbin, 47000000, 0, 6, 78, 38, 0.9, 60000, 1.7658e9, 2247428, 40400, 0);
            CelestialBody duna = Body("Duna", sun, 20726155264, 0.051, 0.06, 135.5, 0, 3.14, 320000, 3.0136321e11, 47921949, 65517.859, 50000);
            Body("Ike", duna, 3200000, 0.03, 0.2, 0, 0, 1.7, 130000, 1.8568369e10, 1049599, 65517.862, 0);
            Body("Dres", sun, 40839348203, 0.145, 5, 280, 90, 3.14, 138000, 2.1484489e10, 32832840, 34800, 0);
            Body("Jool", sun, 68773560320, 0.05, 1.304, 52, 0, 0.1, 6000000, 2.82528e14, 2455985200, 36000, 200000);
            Body("Eeloo", sun, 90118820000, 0.26, 6.15, 50, 260, 3.14, 210000, 7.4410815e10, 119082940, 19460, 0);

            // As in a real save, no orbit is exactly round: Kerbal X's apsides are 140 m either side of 100 km.
            FlightGlobals.ActiveVessel = Ship("Kerbal X", VesselType.Ship, new Orbit(0, 0.0002, 700000, 0, 0, 1.0, 0, kerbin));
            // Circular at 850000 m, which is 250 km above Kerbin's 600000 m radius.
            Ship("Station Alpha", VesselType.Station, new Orbit(2, 0, 850000, 0, 0, 2.0, 0, kerbin));
            // e = 90000/810000 puts periapsis at 720000 m and apoapsis at 900000 m, which are 120
            // km and 300 km up.
            Ship("Debris", VesselType.Debris, new Orbit(1, 90000.0 / 810000, 810000, 0, 0, 2.5, 0, kerbin));
            Ship("Mun Probe", VesselType.Probe, new Orbit(0, 0, 230000, 0, 0, 0, 0, mun));
            Ship("Sun Probe", VesselType.Probe, new Orbit(0, 0, 1.7e10, 0, 0, 0, 0, sun));
            // launchTime -3600 gives a mission time of 3600 s at UT 0, and landed makes the
            // situation LANDED.
            Vessel lander = Ship("Lander", VesselType.Ship, Orbit.OnSurface(kerbin, 0, 0), true);
            lander.launchTime = -3600;
            Ship("Flag", VesselType.Flag, Orbit.OnSurface(kerbin, 0.002, 0), true).parts.Clear();
            // sma = 800000/(1 - 1.2) = -4000000, so periapsis is -4000000 × (1 - 1.2) = 800000 m,
            // 200 km up, on a hyperbola, which reads as ESCAPING.
            Ship("Escaper", VesselType.Ship, new Orbit(0, 1.2, 800000 / (1 - 1.2), 0, 0, 0.3, 0, kerbin));
            // e = 280000/1080000 gives periapsis 400000 m, under the surface, and apoapsis 680000
            // m, 80 km up; starting 0.1 rad before apoapsis, above the 70000 m atmosphere, the
            // vessel reads as SUB_ORBITAL.
            Ship("Hopper", VesselType.Ship, new Orbit(0, 280000.0 / 1080000, 540000, 0, 0, Math.PI - 0.1, 0, kerbin));
        }

        /// <summary>
        /// Takes a, e, i in that order but passes them to Orbit as i, e, a with epoch 0; any depth
        /// above zero turns the atmosphere on.
        /// </summary>
        static CelestialBody Body(string name, CelestialBody parent, double a, double e, double i, double lan, double argPe, double m0,
            double radius, double gm, double soi, double day, double atmosphere)
        {
            CelestialBody b = new CelestialBody
            {
                bodyName = name, referenceBody = parent, Radius = radius, gravParameter = gm, sphereOfInfluence = soi,
                rotationPeriod = day, atmosphere = atmosphere > 0, atmosphereDepth = atmosphere
            };
            if (parent != null)
            {
                b.orbit = new Orbit(i, e, a, lan, argPe, m0, 0, parent);
                parent.orbitingBodies.Add(b);
            }
            FlightGlobals.Bodies.Add(b);
            return b;
        }

        static Vessel Ship(string name, VesselType type, Orbit orbit, bool landed = false)
        {
            Vessel v = new Vessel { vesselName = name, vesselType = type, landed = landed, launchTime = -100000 };
            v.orbit = orbit;
            v.parts.Add(new Part { Modules = { new ModuleEngines() } });
            FlightGlobals.Vessels.Add(v);
            return v;
        }
    }
}
