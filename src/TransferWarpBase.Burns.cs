using System;
using System.Globalization;
using UnityEngine;
using KSP.UI.Screens;

namespace TransferWarp
{
    /// <summary>
    /// Base for the transfer planner: lists the bodies orbiting the vessel's parent with their
    /// departure window, inclination and Δv range, and solves the node burns that reach them.
    /// </summary>
    public abstract partial class TransferWarpBase : MonoBehaviour
    {
        void RecalculateOrbitMode()
        {
            lastOrbitCalc = Time.realtimeSinceStartup;
            rows.Clear();
            orbitMessage = null;

            if (!InFlight)
            {
                orbitMessage = "Needs an active ship in flight.";
                return;
            }

            Vessel v = FlightGlobals.ActiveVessel;
            CelestialBody main = v.mainBody;

            if (v.situation != Vessel.Situations.ORBITING || v.orbit == null || v.orbit.eccentricity >= 1)
            {
                orbitMessage = "Needs a stable orbit around " + main.bodyName + ".";
                return;
            }

            yourMain = main.bodyName;
            yourInc = v.orbit.inclination;
            yourEcc = v.orbit.eccentricity;

            // Every body travelling around the frame of your current orbit: its moons and other satellites.
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                if (b == main || b.referenceBody != main || b.orbit == null) continue;
                BodyRow row = new BodyRow();
                row.body = b;
                row.incWarn = Math.Abs(v.orbit.inclination - b.orbit.inclination) > IncWarnDiff;
                row.eccWarn = v.orbit.eccentricity - b.orbit.eccentricity > EccWarnThreshold;
                rows.Add(row);
            }
            // Nearest and smallest orbits first; the far moons come last.
            rows.Sort((a, b) => a.body.orbit.semiMajorAxis.CompareTo(b.body.orbit.semiMajorAxis));

            if (rows.Count == 0)
            {
                orbitMessage = "Nothing else orbits " + main.bodyName + ".";
                return;
            }

            page = Mathf.Clamp(page, 0, PageCount - 1);

            double mu = main.gravParameter;
            double t  = Planetarium.GetUniversalTime();

            int start = page * BodiesPerPage;
            int end = Math.Min(rows.Count, start + BodiesPerPage);

            for (int i = start; i < end; i++)
            {
                BodyRow row = rows[i];

                if (FindWindow(v.orbit, row.body.orbit, mu, t, out double depart, out double arrive, out double idealInc, out double nowInc))
                {
                    row.available = true;
                    row.idealDeg = idealInc;
                    row.nowDeg = nowInc;
                    row.windowIn = depart - t;
                    ComputeDvRange(v.orbit, row.body.orbit, main, mu, depart, out row.dvMin, out row.dvMax, out row.dvRetro);
                }
            }
        }

        private static double DayLength
        {
            get
            {
                try
                {
                    int d = KSPUtil.dateTimeFormatter.Day;
                    if (d > 0) return d;
                }
                catch (Exception) { }
                return GameSettings.KERBIN_TIME ? 21600 : 86400;
            }
        }

        /// <summary>
        /// Parses a number from the settings, accepting either "." or "," as the
        /// decimal separator, so the mod behaves the same whatever the system locale.
        /// </summary>
        private static double ParseNum(string text)
        {
            if (text == null) return 0;
            text = text.Trim().Replace(',', '.');
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return 0;
            return value < 0 ? 0 : value;
        }

        /// <summary>
        /// The configured lead time (days + hours), in seconds.
        /// </summary>
        private static double LeadSeconds
        {
            get
            {
                double day = DayLength;
                return ParseNum(leadDays) * day + ParseNum(leadHours) * 3600;
            }
        }

        /// <summary>While a numeric settings field is focused, stops input from slipping through
        /// to the game's own hotkeys.</summary>
        private void SetTextLock(bool want)
        {
            if (want && !textLocked)
            {
                InputLockManager.SetControlLock((ControlTypes)319882983748136957L, LockId);
                textLocked = true;
            }
            else if (!want && textLocked)
            {
                InputLockManager.RemoveControlLock(LockId);
                textLocked = false;
            }
        }

        /// <summary>
        /// Applies a prograde burn of dv at tb and follows the resulting orbit for part of a period.
        /// True when it enters the target's SOI (rp is the arrival periapsis) or passes within
        /// twelve SOI radii (rp is a large marker plus the closest distance).
        /// </summary>
        private static bool EvaluateBurn(Orbit scratch, Vector3d r, Vector3d vel, double speed,
            double tb, double dv, CelestialBody main, CelestialBody target, out double rp)
        {
            rp = double.MaxValue;
            // Scaling the whole velocity vector by (1 + dv/speed) adds exactly dv along the
            // current velocity, so this models a pure prograde burn of dv; a negative dv gives a
            // retrograde burn.
            scratch.UpdateFromStateVectors(r, vel * (1 + dv / speed), main, tb);
            if (scratch.eccentricity >= 1 || scratch.period <= 0 || double.IsNaN(scratch.period)) return false;
            if (scratch.PeR < main.Radius + 1000) return false;           // must miss the atmosphere/surface

            // Only about the first 62% of the new period is searched, enough to cover the outbound
            // half where a Hohmann-style arrival happens without counting a second lap.
            double horizon = scratch.period * 0.62;
            double soi = target.sphereOfInfluence;
            Orbit tO = target.orbit;
            double prevT = tb;
            double minD = double.MaxValue;

            for (int k = 0; k < 64; k++)
            {
                // 64 samples over the horizon, so the step is horizon/63 and the last sample lands
                // exactly on tb + horizon.
                double tk = tb + k * horizon / 63;
                double d = (scratch.getRelativePositionAtUT(tk) - tO.getRelativePositionAtUT(tk)).magnitude;
                if (d < minD) minD = d;
                if (d >= soi) { prevT = tk; continue; }
                // A first sample already inside the SOI means the craft starts there, so no entry
                // can be measured from this burn.
                if (k == 0) return false;                                  // already inside the SOI

                // The SOI boundary lies between the last sample outside (prevT) and this one
                // inside; 18 halvings shrink that bracket by about 2^18, roughly 260000 times.
                double lo = prevT, hi = tk;
                for (int i = 0; i < 18; i++)
                {
                    double mid = 0.5 * (lo + hi);
                    double dm = (scratch.getRelativePositionAtUT(mid) - tO.getRelativePositionAtUT(mid)).magnitude;
                    if (dm < soi) hi = mid; else lo = mid;
                }

                Vector3d pos = scratch.getRelativePositionAtUT(hi) - tO.getRelativePositionAtUT(hi);
                Vector3d vpost = scratch.getOrbitalVelocityAtUT(hi) - tO.getOrbitalVelocityAtUT(hi);
                double rm = pos.magnitude;
                double h = Vector3d.Cross(pos, vpost).magnitude;
                double muT = target.gravParameter;
                // Specific orbital energy relative to the target; positive means a hyperbolic
                // flyby.
                double en = 0.5 * vpost.sqrMagnitude - muT / rm;
                double disc = 1 + 2 * en * h * h / (muT * muT);
                // Periapsis from angular momentum and energy: rp = p / (1 + e), with p = h²/μ and
                // e = sqrt(1 + 2εh²/μ²). Clamping the root at zero keeps rounding from producing
                // NaN when e is near zero.
                rp = h * h / muT / (1 + Math.Sqrt(Math.Max(0, disc)));
                return true;                                               // it enters along this course
            }

            // It reaches near the conjunction but this burn does not take it into the SOI.
            if (minD < 12 * soi)
            {
                // A near miss is marked with 1e13 plus the closest distance, so any real arrival
                // periapsis ranks ahead of it, and closer misses still rank ahead of farther ones.
                rp = 1e13 + minD;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Δv limits for a departure at UT depart.
        /// dvMin is the size of the Hohmann departure burn. For a prograde burn dvMax stays
        /// just inside escape speed; for a retrograde burn it lowers the periapsis to the top of
        /// the atmosphere (or 10 km). retro indicates the burn is anti-prograde.
        /// </summary>
        private static void ComputeDvRange(Orbit o, Orbit t, CelestialBody main, double mu,
            double depart, out double dvMin, out double dvMax, out bool retro)
        {
            // TransferDeltaV returns a signed value, positive to raise the orbit and negative to
            // lower it toward an inner target.
            double signed = TransferDeltaV(o, t, mu, depart); // either sign
            retro = signed < 0;                                 // we record whether this is a prograde or retro burn
            dvMin = Math.Abs(signed);                           // thus the max and min Δv values must both be positive, and we'll record retro by the boolean

            Vector3d pos = Pos(o, depart);
            double radius = pos.magnitude;
            double currentSpeed = o.getOrbitalVelocityAtUT(depart).magnitude;

            if (!retro)
            {
                double esc = Math.Sqrt(2 * mu / radius);                 // escape speed at the departure point
                // A factor of 0.9995 keeps the top of the range just short of escape. For example,
                // with an escape speed of 3000 m/s the ceiling is 2998.5 m/s minus the current
                // speed.
                dvMax = esc * 0.9995 - currentSpeed;                            // cling to (but stay inside) the escape boundary
            }
            else
            {
                // Bodies without an atmosphere use a 10 km margin above the surface as the lowest
                // safe periapsis.
                double floor = main.Radius + (main.atmosphere ? main.atmosphereDepth : 10000); // skim the safe perigee
                double aTarget = (radius + floor) / 2;                           // candidate retrograde orbit with its perigee at that floor
                // Vis-viva at the departure radius for an ellipse running from that radius down to
                // the floor. Clamping at zero avoids taking the square root of a negative number.
                double vTarget = Math.Sqrt(Math.Max(0, mu * (2 / radius - 1 / aTarget))); // speed there
                dvMax = currentSpeed - vTarget;                     // most retrograde burn (a positive number)
            }
            // The range is never inverted: when the limit is below the Hohmann burn, both ends are
            // equal.
            if (dvMax < dvMin) dvMax = dvMin;
        }

        /// <summary>
        /// Signed Hohmann departure Δv from o towards t at UT d; positive = past o's speed, negative = retrograde.
        /// The arrival radius is refined from where the target will be after the transfer time.
        /// </summary>
        private static double TransferDeltaV(Orbit o, Orbit t, double mu, double d)
        {
            double r1 = Pos(o, d).magnitude;
            double b  = t.semiMajorAxis;
            // The target's distance at arrival depends on the transfer time, which in turn depends
            // on that distance. Four fixed-point passes usually settle it for low-eccentricity
            // moons.
            for (int i = 0; i < 4; i++)
            {
                double ah = (r1 + b) / 2;
                // Half the period of the transfer ellipse, π·sqrt(a³/μ), is the Hohmann flight
                // time.
                double tof = Math.PI * Math.Sqrt(ah * ah * ah / mu);
                b = Pos(t, d + tof).magnitude;           // where the target will be when we arrive
            }
            double at = (r1 + b) / 2;
            double v1 = Math.Sqrt(mu * (2 / r1 - 1 / at));
            // The burn is measured against the actual speed at d, so on an eccentric orbit it
            // depends on where the departure falls.
            return v1 - o.getOrbitalVelocityAtUT(d).magnitude;
        }

        /// <summary>
        /// Applies a prograde burn of dv at tb around origin, follows the escape to the edge of
        /// origin's SOI and continues on the resulting orbit around parent. Returns the in-plane
        /// and out-of-plane miss distances at the closest approach to target within horizon.
        /// </summary>
        private static bool EjectionMiss(Orbit scratch, Orbit helio, Vector3d r, Vector3d vel, double speed,
            double tb, double dv, CelestialBody origin, CelestialBody target, CelestialBody parent,
            double horizon, out double mIn, out double mOut)
        {
            mIn = 0; mOut = 0;
            scratch.UpdateFromStateVectors(r, vel * (1 + dv / speed), origin, tb);
            double soi = origin.sphereOfInfluence;
            // A closed orbit whose apoapsis stays inside the origin's SOI can never escape, so
            // there is no exit to search for.
            if (scratch.eccentricity < 1 && scratch.ApR <= soi) return false;
            double t = tb, step = 600, tOut = 0;
            bool escapes = false;
            // The search doubles its step from 600 s over 16 tries, reaching about 600·(2^16−1) s,
            // roughly 455 days, before giving up.
            for (int i = 0; i < 16; i++)
            {
                double tk = t + step;
                Vector3d rk = scratch.getRelativePositionAtUT(tk);
                if (rk.magnitude > soi) { tOut = tk; escapes = true; break; }
                t = tk; step *= 2;
            }
            if (!escapes) return false;
            for (int i = 0; i < 30; i++)
            { double mid = 0.5 * (t + tOut); if (scratch.getRelativePositionAtUT(mid).magnitude > soi) tOut = mid; else t = mid; }
            double edge = tOut;
            // The origin's state relative to the parent is added to the craft's state relative to
            // the origin, which gives the parent-frame state at the SOI edge.
            Vector3d rEdge = origin.orbit.getRelativePositionAtUT(edge) + scratch.getRelativePositionAtUT(edge);
            Vector3d vEdge = origin.orbit.getOrbitalVelocityAtUT(edge) + scratch.getOrbitalVelocityAtUT(edge);
            helio.UpdateFromStateVectors(rEdge, vEdge, parent, edge);
            if (helio.eccentricity >= 1) return false;

            // Locate the close approach: a coarse scan over the horizon, then refinement.
            Orbit tO = target.orbit;
            int SCAN = 160;
            double best = double.MaxValue;
            int bestIdx = 0;
            for (int k = 0; k < SCAN; k++)
            {
                double tk = edge + horizon * k / (SCAN - 1);
                double d = Dist(helio, tO, tk);
                if (d < best) { best = d; bestIdx = k; }
            }
            // The golden-section search is bracketed by the samples on either side of the coarse
            // minimum, clamped to the scan range.
            double a = edge + horizon * Math.Max(0, bestIdx - 1) / (SCAN - 1);
            double b = edge + horizon * Math.Min(SCAN - 1, bestIdx + 1) / (SCAN - 1);
            // Golden-section refinement of the bracketed close approach.
            const double phi = 0.6180339887498949;
            double x1 = b - phi * (b - a), x2 = a + phi * (b - a);
            double f1 = Dist(helio, tO, x1), f2 = Dist(helio, tO, x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 < f2) { b = x2; x2 = x1; f2 = f1; x1 = b - phi * (b - a); f1 = Dist(helio, tO, x1); }
                else         { a = x1; x1 = x2; f1 = f2; x2 = a + phi * (b - a); f2 = Dist(helio, tO, x2); }
            }
            double tca = 0.5 * (a + b);

            // Signed miss components at that approach.
            Vector3d hp = helio.getRelativePositionAtUT(tca);
            Vector3d hv = helio.getOrbitalVelocityAtUT(tca);
            Vector3d tp = tO.getRelativePositionAtUT(tca);
            Vector3d tv = tO.getOrbitalVelocityAtUT(tca);
            Vector3d miss = hp - tp;                     // miss vector path − target at the approach
            Vector3d full = Vector3d.Cross(tp, tv);       // target angular momentum
            Vector3d up = full.normalized;                // normal of the target's orbital plane
            Vector3d hvn = hv - tv;                       // path velocity relative to the target at the approach
            // This axis lies in the target's plane and is perpendicular to the relative velocity,
            // so the in-plane miss is measured across the track rather than along it.
            Vector3d outward = Vector3d.Cross(up, hvn.normalized).normalized;
            mIn = Vector3d.Dot(miss, outward);            // in-plane miss, across the relative velocity
            mOut = Vector3d.Dot(miss, up);                // out-of-plane miss
            lastTExit = edge; lastTCa = tca;   // diagnostic
            return true;
        }

        /// <summary>
        /// True once the current slice has used its real-time budget; the slice then restarts.
        /// Throttle long churn loops so the game stays responsive.
        /// </summary>
        private bool SliceDue()
        {
            // A Stopwatch budget is used: once SliceMs has passed, the timer restarts and the
            // caller yields a frame.
            if (slice.ElapsedMilliseconds > SliceMs)
            {
                slice.Reset();
                slice.Start();
                return true;
            }
            return false;
        }

        private static double Dist(Orbit a, Orbit b, double t)
        {
            return (a.getRelativePositionAtUT(t) - b.getRelativePositionAtUT(t)).magnitude;
        }

        /// <summary>
        /// The world axis normal to body's equatorial plane: the first of the six axis directions
        /// whose circular probe orbit comes out with an inclination below one degree.
        /// </summary>
        private static Vector3d DetectReferenceNormal(Orbit probe, CelestialBody body)
        {
            Vector3d[] axes = new Vector3d[]
            {
                new Vector3d(1, 0, 0), new Vector3d(-1, 0, 0), new Vector3d(0, 1, 0),
                new Vector3d(0, -1, 0), new Vector3d(0, 0, 1), new Vector3d(0, 0, -1)
            };
            // A circular probe 200 km above the surface. Only its plane matters, not its altitude.
            double r = body.Radius + 200000;
            double v = Math.Sqrt(body.gravParameter / r);
            double now = Planetarium.GetUniversalTime();
            foreach (Vector3d p in axes)
            {
                // The helper axis q is picked so that it is never parallel to p, which keeps the
                // cross product non-zero.
                Vector3d q = Math.Abs(p.x) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
                Vector3d tangent = Vector3d.Cross(p, q).normalized;       // a direction in the plane normal to p
                Vector3d along = Vector3d.Cross(p, tangent).normalized;   // orthogonal direction in the same plane
                // The position and velocity both lie in the plane normal to p, so the probe's
                // orbit normal is ±p. An inclination under 1° means p is the equatorial normal.
                probe.UpdateFromStateVectors(tangent * r, along * v, body, now);
                if (probe.inclination < 1) return p;                       // compare resultant orbital plane with the celestial equator
            }
            // Falls back to +Y if no axis matches.
            return new Vector3d(0, 1, 0);
        }

        /// <summary>
        /// Time of the smallest separation between two orbital paths over [t0, t1]: a narrow scan
        /// around hint when it lies inside, otherwise a coarse grid, then golden-section refinement.
        /// dmin receives the separation at that time.
        /// </summary>
        private static double ClosestApproach(Orbit a, Orbit b, double t0, double t1, double hint, out double dmin)
        {
            double lo = 0, hi = 0;
            bool haveHint = false;
            if (hint > t0 && hint < t1)
            {
                // The window around the hint is at least one hour wide, or 15% of the time from t0
                // to the hint.
                double span = Math.Max(3600, 0.15 * (hint - t0));
                double a0 = Math.Max(t0, hint - span), a1 = Math.Min(t1, hint + span);
                double dMin = double.MaxValue; int dIdx = 0;
                for (int k = 0; k < 30; k++)
                {
                    double d = Dist(a, b, a0 + (a1 - a0) * k / 29);
                    if (d < dMin) { dMin = d; dIdx = k; }
                }
                // A minimum at either end of the window means the true minimum may lie outside it,
                // so the hint is dropped and the full coarse grid is scanned instead.
                if (dIdx > 0 && dIdx < 29) { lo = a0 + (a1 - a0) * (dIdx - 1) / 29; hi = a0 + (a1 - a0) * (dIdx + 1) / 29; haveHint = true; }
            }
            if (!haveHint)
            {
                double dCoarse = double.MaxValue; int coarse = 0;
                for (int k = 0; k < 240; k++)
                {
                    double d = Dist(a, b, t0 + (t1 - t0) * k / 239);
                    if (d < dCoarse) { dCoarse = d; coarse = k; }
                }
                lo = t0 + (t1 - t0) * Math.Max(0, coarse - 1) / 239;
                hi = t0 + (t1 - t0) * Math.Min(239, coarse + 1) / 239;
            }
            const double phi = 0.6180339887498949;
            double x1 = hi - phi * (hi - lo), x2 = lo + phi * (hi - lo);
            double f1 = Dist(a, b, x1), f2 = Dist(a, b, x2);
            // Each golden-section step keeps 0.618 of the bracket, so 34 steps shrink it by about
            // 1.3e7.
            for (int i = 0; i < 34; i++)
            {
                if (f1 < f2)
                {
                    hi = x2; x2 = x1; f2 = f1;
                    x1 = hi - phi * (hi - lo);
                    f1 = Dist(a, b, x1);
                }
                else
                {
                    lo = x1; x1 = x2; f1 = f2;
                    x2 = lo + phi * (hi - lo);
                    f2 = Dist(a, b, x2);
                }
            }
            double ca = 0.5 * (lo + hi);
            dmin = Dist(a, b, ca);
            return ca;
        }

        private static Approach AnalyzeApproach(Orbit path, CelestialBody target, double t0, double t1, Orbit hyp)
        {
            return AnalyzeApproach(path, target, t0, t1, hyp, 0);
        }

        /// <summary>
        /// Closest approach of path to target over [t0,t1]; when it comes inside the target's SOI,
        /// also the entry time, the arrival periapsis and the inclination of the arrival leg.
        /// </summary>
        private static Approach AnalyzeApproach(Orbit path, CelestialBody target, double t0, double t1, Orbit hyp, double hint)
        {
            Orbit tOrbit = target.orbit;
            Approach result = new Approach();
            result.tCa = ClosestApproach(path, tOrbit, t0, t1, hint, out result.dCa);
            double soi = target.sphereOfInfluence;
            // Outside the SOI only tCa and dCa are filled in, and enters stays false.
            if (result.dCa >= soi) return result;

            // SOI entry: walk back from the close approach, growing the step, until the
            // separation clears the boundary, then refine by bisection.
            double tIn = result.tCa, tOut = result.tCa, step = 300;
            bool mark = false;
            for (int k = 0; k < 30; k++)
            {
                // Stepping back stops at t0. If the path is still inside the SOI there, tEntry is
                // reported as t0 without bisection.
                double tk = Math.Max(t0, tIn - step);
                if (Dist(path, tOrbit, tk) > soi) { tOut = tk; mark = true; break; }
                tIn = tk;
                if (tk <= t0) break;
                // Each step is 1.6 times the last, starting at 300 s, so thirty steps reach far
                // back while early steps stay fine near the approach.
                step *= 1.6;
            }
            if (mark)
            {
                for (int i = 0; i < 40; i++)
                {
                    double mid = 0.5 * (tIn + tOut);
                    if (Dist(path, tOrbit, mid) > soi) tOut = mid; else tIn = mid;
                }
            }
            result.tEntry = tIn;                                 // SOI entry
            result.enters = true;

            Vector3d p = path.getRelativePositionAtUT(result.tEntry) - tOrbit.getRelativePositionAtUT(result.tEntry);
            Vector3d v = path.getOrbitalVelocityAtUT(result.tEntry) - tOrbit.getOrbitalVelocityAtUT(result.tEntry);
            double r = p.magnitude;
            double h = Vector3d.Cross(p, v).magnitude;
            double mu = target.gravParameter;
            double e = v.sqrMagnitude / 2 - mu / r;
            double disc = 1 + 2 * e * h * h / (mu * mu);
            result.rp = h * h / mu / (1 + Math.Sqrt(Math.Max(0, disc)));   // arrival periapsis from the leg's own model

            // Inclination of the arrival leg around the target (hyp is scratch; supplied per call).
            hyp.UpdateFromStateVectors(p, v, target, result.tEntry);
            result.incl = hyp.inclination;
            return result;
        }

        /// <summary>Smallest separation between two paths over [t0, t1]: a scan that returns early once
        /// below limit, otherwise each local minimum is refined until one drops below limit.</summary>
        private static double MinDistanceBelow(Orbit path, Orbit other, double t0, double t1, double limit)
        {
            if (t1 <= t0) return double.MaxValue;
            const int STEPS = 300;
            double[] d = new double[STEPS];
            double min = double.MaxValue;
            for (int k = 0; k < STEPS; k++)
            {
                d[k] = Dist(path, other, t0 + (t1 - t0) * k / (STEPS - 1));
                if (d[k] < min) min = d[k];
            }
            // Any sample already below the limit settles the question, so the costlier refinement
            // is skipped.
            if (min < limit) return min;                                     // already below limit
            for (int k = 0; k < STEPS; k++)
            {
                // Plateaus count as local minima because the comparisons use <=. Each candidate is
                // refined, since a narrow pass can fall between samples.
                bool localMin = (k == 0 || d[k] <= d[k - 1]) && (k == STEPS - 1 || d[k] <= d[k + 1]);
                if (!localMin) continue;
                double lo = t0 + (t1 - t0) * Math.Max(0, k - 1) / (STEPS - 1);
                double hi = t0 + (t1 - t0) * Math.Min(STEPS - 1, k + 1) / (STEPS - 1);
                const double phi = 0.6180339887498949;
                double x1 = hi - phi * (hi - lo), x2 = lo + phi * (hi - lo);
                double g1 = Dist(path, other, x1), g2 = Dist(path, other, x2);
                for (int i = 0; i < 26; i++)
                {
                    if (g1 < g2) { hi = x2; x2 = x1; g2 = g1; x1 = hi - phi * (hi - lo); g1 = Dist(path, other, x1); }
                    else { lo = x1; x1 = x2; g1 = g2; x2 = lo + phi * (hi - lo); g2 = Dist(path, other, x2); }
                }
                double m = Math.Min(g1, g2);
                if (m < min) min = m;
                if (min < limit) return min;   // found a pass below limit
            }
            return min;
        }

        private static CelestialBody SoiConflict(Orbit path, CelestialBody frame,
            double t0, double t1, CelestialBody ignoreA, CelestialBody ignoreB)
        {
            if (t1 <= t0) return null;
            foreach (CelestialBody x in FlightGlobals.Bodies)
            {
                // The departure and target bodies are passed in as ignoreA and ignoreB, since
                // meeting them is intended.
                if (x == null || x == frame || x == ignoreA || x == ignoreB) continue;
                if (x.referenceBody != frame || x.orbit == null) continue;
                // The 2% margin counts a path that grazes the SOI as a conflict.
                double soi = x.sphereOfInfluence * 1.02;
                if (MinDistanceBelow(path, x.orbit, t0, t1, soi) < soi) return x;
            }
            return null;
        }

        /// <summary>
        /// Closest approach of a post-burn trajectory to target, geometric search only.
        /// On (rn, vn): state of the pre-node path in parent frame; returns m = vector
        /// from target to the post-node conic at the refined closest approach tCa, vrel = relative velocity, and that UT.
        /// </summary>
        private static bool NodeMiss(Orbit scratch, Orbit tOrbit, CelestialBody parent, Vector3d rn, Vector3d vn,
            Vector3d dvec, double tn, double horizon, double hint, out Vector3d m, out Vector3d vrel, out double tCaOut)
        {
            m = Vector3d.zero;
            vrel = Vector3d.zero;
            tCaOut = tn;
            scratch.UpdateFromStateVectors(rn, vn + dvec, parent, tn);
            // Only closed post-burn orbits are searched, because the closest-approach search
            // samples an ellipse.
            if (scratch.eccentricity >= 1) return false;

            double lo = 0, hi = 0;
            bool haveHint = false;
            if (hint > tn)
            {
                // The hinted window is at least one hour wide, or 12% of the lead to the hint, and
                // is clipped to [tn, tn+horizon].
                double span = Math.Max(3600, 0.12 * (hint - tn));
                double a0 = Math.Max(tn, hint - span), a1 = Math.Min(tn + horizon, hint + span);
                double d = double.MaxValue; int idx = 0;
                for (int k = 0; k < 24; k++)
                {
                    double v = Dist(scratch, tOrbit, a0 + (a1 - a0) * k / 23);
                    if (v < d) { d = v; idx = k; }
                }
                if (idx > 0 && idx < 23) { lo = a0 + (a1 - a0) * (idx - 1) / 23; hi = a0 + (a1 - a0) * (idx + 1) / 23; haveHint = true; }
            }
            if (!haveHint)
            {
                double dCoarse = double.MaxValue; int coarse = 0;
                for (int k = 0; k < 120; k++)
                {
                    double d = Dist(scratch, tOrbit, tn + horizon * k / 119);
                    if (d < dCoarse) { dCoarse = d; coarse = k; }
                }
                lo = tn + horizon * Math.Max(0, coarse - 1) / 119;
                hi = tn + horizon * Math.Min(119, coarse + 1) / 119;
            }
            const double phi = 0.6180339887498949;
            double x1 = hi - phi * (hi - lo), x2 = lo + phi * (hi - lo);
            double f1 = Dist(scratch, tOrbit, x1), f2 = Dist(scratch, tOrbit, x2);
            for (int i = 0; i < 28; i++)
            {
                if (f1 < f2)
                {
                    hi = x2; x2 = x1; f2 = f1;
                    x1 = hi - phi * (hi - lo);
                    f1 = Dist(scratch, tOrbit, x1);
                }
                else
                {
                    lo = x1; x1 = x2; f1 = f2;
                    x2 = lo + phi * (hi - lo);
                    f2 = Dist(scratch, tOrbit, x2);
                }
            }
            double ca = 0.5 * (lo + hi);
            tCaOut = ca;
            m = scratch.getRelativePositionAtUT(ca) - tOrbit.getRelativePositionAtUT(ca);
            vrel = scratch.getOrbitalVelocityAtUT(ca) - tOrbit.getOrbitalVelocityAtUT(ca);
            return true;
        }

        /// <summary>
        /// Aiming frame for a geometric periapsis/inclination solve: eH is normal to both vrel and
        /// the reference normal nRef, and eV is nRef with its component along vrel removed.
        /// When nRef ∥ vrel no safe frame exists.
        /// </summary>
        private static bool BPlaneAxes(Vector3d vrel, Vector3d nRef, out Vector3d eH, out Vector3d eV)
        {
            eH = Vector3d.zero;
            eV = Vector3d.zero;
            double vmag = vrel.magnitude;
            // Below 1 m/s of relative velocity the frame is left unset, because normalising it
            // would amplify noise.
            if (vmag < 1) return false;
            Vector3d unit = vrel / vmag;
            Vector3d rim = Vector3d.Cross(unit, nRef);
            // A sine of the angle below 0.05, about 2.9°, means the approach runs almost along the
            // normal, so the frame flips from one iteration to the next.
            if (rim.magnitude < 0.05) return false; // approach nearly along the reference normal → degenerate frame
            eH = rim.normalized;
            // eV is nRef projected onto the B-plane, so aiming for b = 0 puts the periapsis in the
            // reference plane.
            eV = (nRef - unit * Vector3d.Dot(nRef, unit)).normalized;
            return true;
        }

        /// <summary>Coroutine: Newton solve for a node burn along dirN=(r×v)/|r×v| and dirP=v/|v| that puts the
        /// closest approach at the B-plane offset for a periapsis of 98% of the target's radius, in the reference
        /// plane. The offset is rescaled from the measured periapsis up to four times.</summary>
        private System.Collections.IEnumerator SolveAimBurn(AimJob j)
        {
            j.ok = false;
            j.rp = 0;
            j.incl = 0;
            j.xN = 0;
            j.xP = 0;
            Orbit tO = j.target.orbit;
            Vector3d rn = j.path.getRelativePositionAtUT(j.tn);
            Vector3d vn = j.path.getOrbitalVelocityAtUT(j.tn);
            j.dirN = Vector3d.Cross(rn, vn).normalized;
            j.dirP = vn.normalized;
            double horizon = Math.Max(3600, (j.tCa - j.tn) * 1.5);

            if (!NodeMiss(j.scratch, tO, j.parent, rn, vn, Vector3d.zero, j.tn, horizon, j.tCa, out Vector3d m0, out Vector3d vr0, out double tc0)) yield break;
            double v0 = vr0.magnitude;
            if (!BPlaneAxes(vr0, j.nRef, out Vector3d eH0, out Vector3d eV0)) yield break;
            double muT = j.target.gravParameter;
            double radT = j.target.Radius;
            double rpAim = radT * 0.98;
            // The B-plane offset for periapsis rp is b = rp·sqrt(1 + 2μ/(rp·v∞²)), which accounts
            // for gravitational focusing.
            double bA = rpAim * Math.Sqrt(1 + 2 * muT / (rpAim * v0 * v0));

            double xN = 0, xP = 0;
            double hintT = tc0;
            // The Jacobian is estimated by finite differences, nudging each burn component by 0.25
            // m/s.
            const double eps = 0.25;
            bool haveJ = false;
            double j11 = 0, j12 = 0, j21 = 0, j22 = 0;
            double lastF = -1;

            for (int outer = 0; outer < 4; outer++)
            {
                lastF = -1;
                for (int it = 0; it < 12; it++)
                {
                    if (!NodeMiss(j.scratch, tO, j.parent, rn, vn, j.dirN * xN + j.dirP * xP, j.tn, horizon, hintT,
                        out Vector3d m, out Vector3d vr, out double tc)) yield break;
                    hintT = tc;
                    if (!BPlaneAxes(vr, j.nRef, out Vector3d eH, out Vector3d eV)) yield break;
                    double a = Vector3d.Dot(m, eH);
                    double b = Vector3d.Dot(m, eV);
                    double f1 = a - bA;
                    double f2 = b;
                    double fn = Math.Sqrt(f1 * f1 + f2 * f2);
                    // Converged once the miss vector is within 2% of the aim offset.
                    if (fn < 0.02 * bA) break;
                    // The Jacobian is reused while each step cuts the error below 70% of the last,
                    // and rebuilt when progress stalls.
                    bool needJ = !haveJ || (lastF >= 0 && fn > 0.7 * lastF);
                    if (needJ)
                    {
                        if (!NodeMiss(j.scratch, tO, j.parent, rn, vn, j.dirN * (xN + eps) + j.dirP * xP, j.tn, horizon, hintT,
                            out Vector3d m1, out Vector3d v1, out double t1)) yield break;
                        if (!NodeMiss(j.scratch, tO, j.parent, rn, vn, j.dirN * xN + j.dirP * (xP + eps), j.tn, horizon, hintT,
                            out Vector3d m2, out Vector3d v2, out double t2)) yield break;
                        if (!BPlaneAxes(v1, j.nRef, out Vector3d e1H, out Vector3d e1V)) yield break;
                        if (!BPlaneAxes(v2, j.nRef, out Vector3d e2H, out Vector3d e2V)) yield break;
                        j11 = (Vector3d.Dot(m1, e1H) - a) / eps;
                        j21 = (Vector3d.Dot(m1, e1V) - b) / eps;
                        j12 = (Vector3d.Dot(m2, e2H) - a) / eps;
                        j22 = (Vector3d.Dot(m2, e2V) - b) / eps;
                        haveJ = true;
                    }
                    lastF = fn;
                    double det = j11 * j22 - j12 * j21;
                    if (Math.Abs(det) < 1e-9) yield break;
                    // These lines solve J·Δx = −f by Cramer's rule for the 2×2 system.
                    xN += (-f1 * j22 + f2 * j12) / det;
                    xP += (-j11 * f2 + j21 * f1) / det;
                    // A burn component above 2000 m/s is treated as divergence, and the job ends
                    // with ok still false.
                    if (Math.Abs(xN) > 2000 || Math.Abs(xP) > 2000) yield break;
                    if (SliceDue()) yield return null;
                }
                j.post.UpdateFromStateVectors(rn, vn + j.dirN * xN + j.dirP * xP, j.parent, j.tn);
                if (j.post.eccentricity >= 1) yield break;
                Approach ap = AnalyzeApproach(j.post, j.target, j.tn, j.tn + horizon, j.hyp, hintT);
                if (!ap.enters) yield break;
                j.xN = xN;
                j.xP = xP;
                j.rp = ap.rp;
                j.incl = ap.incl;
                // The plan is accepted as ok when the periapsis is at most 104% of the radius,
                // even if the narrower 90–99.5% band below is not reached.
                j.ok = ap.rp <= radT * 1.04;
                if (ap.rp <= radT * 0.995 && ap.rp >= radT * 0.9) break;
                double fac = Math.Sqrt(rpAim / Math.Max(ap.rp, 1));
                // The offset is rescaled by sqrt(aim/measured), and each step is clamped to
                // between half and double so one bad measurement cannot throw the aim far off.
                bA *= Math.Max(0.5, Math.Min(2.0, fac));
                if (SliceDue()) yield return null;
            }
        }

        /// <summary>Plane burn at tA along the orbit normal, sized by secant steps so that the relative velocity
        /// at the closest approach leaves the reference plane by 0.8° on its current side. Skipped when it is
        /// already within 1°. mid receives the orbit after the plane burn.</summary>
        private static bool PlaneStage(AimJob job, double tA, Orbit mid, out double xPlane, out Vector3d dirPlane, out double tcNew)
        {
            xPlane = 0;
            dirPlane = Vector3d.zero;
            tcNew = job.tCa;
            Vector3d rn = job.path.getRelativePositionAtUT(tA);
            Vector3d vn = job.path.getOrbitalVelocityAtUT(tA);
            Vector3d nDir = Vector3d.Cross(rn, vn).normalized;
            double horizon = Math.Max(3600, (job.tCa - tA) * 1.5);
            Orbit tOrbit = job.target.orbit;

            if (!NodeMiss(job.scratch, tOrbit, job.parent, rn, vn, Vector3d.zero, tA, horizon, job.tCa,
                out _, out Vector3d vrBase, out double tca0)) return false;
            double mNowDir = Vector3d.Dot(vrBase.normalized, job.nRef);
            // The relative velocity's component along nRef is the sine of its angle to the
            // reference plane. Under 1° no plane burn is needed.
            if (Math.Abs(mNowDir) <= Math.Sin(1 * Math.PI / 180)) return false;
            // The aim is 0.8° on the side the approach already has, so the burn only reduces the
            // tilt and never flips it.
            double aimSign = (mNowDir >= 0 ? 1.0 : -1.0) * Math.Sin(0.8 * Math.PI / 180);

            if (!NodeMiss(job.scratch, tOrbit, job.parent, rn, vn, nDir, tA, horizon, tca0,
                out _, out Vector3d vrTest, out _)) return false;
            // A 1 m/s probe burn along the normal gives the slope for the first secant guess.
            double dtca = Vector3d.Dot(vrTest.normalized, job.nRef) - mNowDir;
            if (Math.Abs(dtca) < 1e-9) return false;
            double t = (aimSign - mNowDir) / dtca;
            double hintP = tca0;

            for (int it = 0; it < 3; it++)
            {
                // A plane burn beyond 800 m/s is rejected as unreasonable.
                if (Math.Abs(t) > 800) return false;
                if (!NodeMiss(job.scratch, tOrbit, job.parent, rn, vn, nDir * t, tA, horizon, hintP,
                    out _, out Vector3d vr, out double tcP)) return false;
                hintP = tcP;
                tcNew = tcP;
                double mN = Vector3d.Dot(vr.normalized, job.nRef);
                // A tolerance of 0.003 in sine is about 0.17°.
                if (Math.Abs(mN - aimSign) < 0.003) break;
                if (!NodeMiss(job.scratch, tOrbit, job.parent, rn, vn, nDir * (t + 1), tA, horizon, hintP,
                    out _, out Vector3d vr2, out _)) return false;
                double dd = Vector3d.Dot(vr2.normalized, job.nRef) - mN;
                if (Math.Abs(dd) < 1e-9) return false;
                t -= (mN - aimSign) / dd;
            }
            if (Math.Abs(t) > 800 || double.IsNaN(t)) return false;
            mid.UpdateFromStateVectors(rn, vn + nDir * t, job.parent, tA);
            if (mid.eccentricity >= 1) return false;
            xPlane = t;
            dirPlane = nDir;
            return true;
        }

        /// <summary>Applies a solved plan to a pre-node copy: optional plane burn at its UT, then the node.</summary>
        private static void BuildPostOrbits(Orbit pre, TunePlan p, CelestialBody frame, Orbit mid, Orbit post)
        {
            // The plane burn is applied before the node, so the node's state is read from the mid
            // orbit when one exists.
            Orbit source = pre;
            if (p.hasPlane)
            {
                Vector3d rn0 = pre.getRelativePositionAtUT(p.tPlane);
                Vector3d vn0 = pre.getOrbitalVelocityAtUT(p.tPlane);
                mid.UpdateFromStateVectors(rn0, vn0 + p.dirPlane * p.xPlane, frame, p.tPlane);
                source = mid;
            }
            Vector3d rn = source.getRelativePositionAtUT(p.tn);
            Vector3d vn = source.getOrbitalVelocityAtUT(p.tn);
            post.UpdateFromStateVectors(rn, vn + p.dirN * p.xN + p.dirP * p.xP, frame, p.tn);
        }

        /// <summary>Scores a converged single-burn or two-stage plan: total burn plus a heavy inclination bill.</summary>
        private static TunePlan MakePlan(AimJob job, bool plane, double tA, double xA, Vector3d dA)
        {
            TunePlan p = new TunePlan();
            double cost = Math.Sqrt(job.xN * job.xN + job.xP * job.xP) + (plane ? Math.Abs(xA) : 0);
            p.hasPlane = plane;
            p.tPlane = tA;
            p.xPlane = xA;
            p.dirPlane = dA;
            p.tn = job.tn;
            p.xN = job.xN;
            p.xP = job.xP;
            p.dirN = job.dirN;
            p.dirP = job.dirP;
            p.rp = job.rp;
            p.incl = job.incl;
            // Each degree of arrival inclination costs 8 m/s, and each degree above 1.9° costs a
            // further 400, which strongly favours plans near the plane.
            p.score = cost + 8 * job.incl + (job.incl > 1.9 ? 400 * (job.incl - 1.9) : 0);
            return p;
        }

        /// <summary>Unsigned angle in radians between two vectors; zero when either is zero.</summary>
        private static double AngleBetween(Vector3d a, Vector3d b)
        {
            double m = a.magnitude * b.magnitude;
            if (m < 1e-9) return 0;
            // The cosine is clamped to [-1, 1], because rounding can push it just outside and make
            // Acos return NaN.
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(a, b) / m)));
        }
    }
}
