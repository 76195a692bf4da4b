/*
 * Plans a rendezvous burn pair and turns it into maneuver nodes, and supplies the time,
 * warp-safety, root-finding and eclipse helpers used around it. RendezvousSearch runs as a
 * coroutine over several frames. It grid-searches burn time and flight time, scores each Lambert
 * arc with RvEvaluate, refines the cheapest distinct candidates, and writes the result into an
 * RvPlan. CreateRendezvousNodes then reads that plan's tb, tof, dv1, dv2 and rp and places nodes
 * through PlaceVectorNode. These share madeNodes, nodeRows, nodeWarning, nodeStatus, searching and
 * searchProgress. The remaining static helpers scan predicted patches with FirstCrossing and
 * FirstExtremum, and locate moon shadows along a SunTrack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TransferWarp
{
    // Generic "time warp to the next interesting thing" planner.
    public abstract partial class TransferWarpBase : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // Lambert solver: the velocities at both ends of the conic that
        // reaches position r2 from position r1 in "tof" seconds. "nref"
        // decides which way round the transfer plane is oriented. Returns
        // false when the geometry has no solution this way.
        // ---------------------------------------------------------------
        static bool Lambert(double mu, Vector3d r1, Vector3d r2, double tof,
                            Vector3d nref, int M, int branch, bool prograde,
                            out Vector3d v1, out Vector3d v2)
        {
            v1 = v2 = Vector3d.zero;
            Vector3d chord = r2 - r1;
            double c = chord.magnitude;
            double r1m = r1.magnitude, r2m = r2.magnitude;
            // A chord under 1 m or a non-positive flight time fails at once, leaving both
            // velocities zero.
            if (c < 1.0 || tof <= 0.0) return false;

            double s, ll;
            // LamGeometry supplies s, which scales the time below, and ll, which must end up
            // strictly inside (-1, 1).
            LamGeometry(r1, r2, out s, out ll);

            Vector3d ih = r1 / r1m, jh = r2 / r2m;
            Vector3d h = Vector3d.Cross(ih, jh);
            double hn = h.magnitude;
            // When r1 and r2 are nearly parallel the cross product vanishes, so nref's direction
            // becomes the plane normal instead.
            h = hn < 1e-9 ? nref.normalized : h / hn;
            Vector3d it1, it2;
            if (Vector3d.Dot(h, nref) < 0.0)
            {
                // Reversing the sign of ll here and for retrograde below makes the solver take
                // the other-way-round transfer; applying both flips cancels out.
                ll = -ll;                 // plane flip: count the long way round
                it1 = Vector3d.Cross(ih, h);
                it2 = Vector3d.Cross(jh, h);
            }
            else
            {
                // With h and ih both unit and perpendicular, it1 and it2 are unit tangents in the
                // transfer plane, perpendicular to each radius.
                it1 = Vector3d.Cross(h, ih);
                it2 = Vector3d.Cross(h, jh);
            }
            if (!prograde)
            {
                ll = -ll;
                it1 = -it1;
                it2 = -it2;
            }
            // ll of exactly plus or minus one means r1 and r2 are collinear with the focus, where
            // the transfer plane is undefined.
            if (Math.Abs(ll) >= 1.0) return false;

            // Nondimensional time: tof scaled by sqrt(2 mu / s^3), the same quantity LamBisect and
            // LamTmin work in.
            double T = Math.Sqrt(2.0 * mu / (s * s * s)) * tof;
            double x;
            if (M == 0)
            {
                // Bisection only covers x in (-1, 1), so times at or below the x = 1 value (2/3)(1
                // - ll^3) cannot be solved here and are rejected; for ll = 0.5 that limit is
                // (2/3)(0.875) = 0.583.
                double Tmax = (2.0 / 3.0) * (1.0 - ll * ll * ll);
                if (T <= Tmax) return false;
                x = LamBisect(ll, 0, T, -1.0 + 1e-12, 1.0 - 1e-12, true);
            }
            else
            {
                double xt;
                // For M revolutions, LamTmin gives the least reachable time and its x (xt); two
                // solutions straddle xt, and branch 0 searches the side below xt, any other branch
                // the side above.
                double Tmin = LamTmin(ll, M, out xt);
                if (T < Tmin) return false;
                x = branch == 0 ? LamBisect(ll, M, T, -1.0 + 1e-12, xt, true)
                                : LamBisect(ll, M, T, xt, 1.0 - 1e-12, false);
            }

            // Radial (A) and tangential (B) speeds at each end come from x, y, ll and the radius
            // ratio term q; qs is floored at zero so rounding in q*q cannot produce NaN.
            double y = Math.Sqrt(1.0 - ll * ll * (1.0 - x * x));
            double vr = Math.Sqrt(mu * s / 2.0);
            double q = (r1m - r2m) / c;
            double qs = Math.Sqrt(Math.Max(0.0, 1.0 - q * q));
            double A1 = vr * (ll * y - x - q * (ll * y + x)) / r1m;
            double A2 = -vr * (ll * y - x + q * (ll * y + x)) / r2m;
            double B1 = vr * qs * (y + ll * x) / r1m;
            double B2 = vr * qs * (y + ll * x) / r2m;
            v1 = ih * A1 + it1 * B1;
            v2 = jh * A2 + it2 * B2;
            return true;
        }

        // Cost of one rendezvous candidate: both burns, a penalty for dipping
        // below rpMin, and a small one for how long it takes to get there.
        static bool RvEvaluate(Orbit so, Orbit to, CelestialBody main, double now,
                               double tb, double tof, int dir, int M, int br,
                               double rpMin, double soiLimit,
                               out double cost, out Vector3d dv1, out Vector3d dv2, out double rpOut)
        {
            cost = 0.0; dv1 = dv2 = Vector3d.zero; rpOut = 0.0;
            double mu = main.gravParameter;
            double tI = tb + tof;
            Vector3d ri = so.getRelativePositionAtUT(tb), vi = so.getOrbitalVelocityAtUT(tb);
            Vector3d rt = to.getRelativePositionAtUT(tI), vt = to.getOrbitalVelocityAtUT(tI);
            // The aim point sits StandoffMeters behind the target along its velocity at arrival,
            // so the arc ends short of the target itself.
            Vector3d aim = rt - vt.normalized * StandoffMeters;            // a little behind the target
            // The current orbit's angular momentum is the reference normal, so dir > 0 asks for a
            // transfer turning the same way as the ship already moves.
            Vector3d n0 = Vector3d.Cross(ri, vi);

            Vector3d v1, v2;
            if (!Lambert(mu, ri, aim, tof, n0, M, br, dir > 0, out v1, out v2)) return false;

            double r = ri.magnitude;
            double energy = Vector3d.Dot(v1, v1) * 0.5 - mu / r;
            // Non-negative specific energy means the arc is parabolic or hyperbolic; only bound
            // arcs are kept.
            if (energy >= 0.0) return false;                              // must actually be caught

            Vector3d h = Vector3d.Cross(ri, v1);
            // Eccentricity vector, then periapsis h^2/mu/(1+e) and apoapsis h^2/mu/(1-e); the 1e-9
            // floor makes near-parabolic arcs give a huge apoapsis that the SOI limit rejects.
            Vector3d e = (ri * (Vector3d.Dot(v1, v1) - mu / r) - v1 * Vector3d.Dot(ri, v1)) / mu;
            double ec = e.magnitude;
            double rp = h.sqrMagnitude / mu / (1.0 + ec);
            double ra = h.sqrMagnitude / mu / Math.Max(1e-9, 1.0 - ec);
            if (ra > soiLimit) return false;

            // dv1 is the departure burn and dv2 the burn that matches the target's velocity on
            // arrival; cost adds their sizes.
            dv1 = v1 - vi;
            dv2 = vt - v2;

            cost = dv1.magnitude + dv2.magnitude;
            // 100 m below rpMin adds 1 m/s of cost, so dipping 5 km too low costs as much as 50
            // m/s extra.
            if (rp < rpMin) cost += (rpMin - rp) / 100.0;                 // strongly prefer to stay out
            // Time to arrival is charged in units of the source period (at least 60 s): with a
            // 2000 s period, arriving 4000 s from now adds 2.
            cost += 1.0 * (tI - now) / Math.Max(60.0, so.period);          // and to get there quickly
            rpOut = rp;
            return true;
        }

        /// <summary>
        /// Coroutine that yields whenever SliceDue says so; on return plan.ok tells whether tb,
        /// tof, cost, rp, dv1 and dv2 were filled, otherwise plan.error holds the reason.
        /// </summary>
        IEnumerator RendezvousSearch(Orbit so, Orbit to, CelestialBody main, double now,
                                     RvPlan plan)
        {
            plan.ok = false; plan.error = "";
            double Ps = so.period, Pt = to.period;
            if (!(Ps > 0.0) || !(Pt > 0.0) || double.IsNaN(Ps) || double.IsNaN(Pt) ||
                double.IsInfinity(Ps) || double.IsInfinity(Pt))
            { plan.error = "Can't plan a rendezvous with these two orbits."; yield break; }

            double mu = main.gravParameter;
            double Pm = 0.5 * (Ps + Pt);                                  // what an intercept trip takes

            // The earliest burn is 120 s away; if the current patch ends in a transition after
            // that, burns stop 5 s before the patch end.
            double tbMin = now + 120.0;
            double patchEnd = double.MaxValue;
            if (so.patchEndTransition != Orbit.PatchTransitionType.FINAL && so.EndUT > tbMin)
                patchEnd = so.EndUT - 5.0;
            // Minimum allowed periapsis: surface radius, plus atmosphere depth when there is one,
            // plus 2000 m.
            double rpMin = main.Radius + (main.atmosphere ? main.atmosphereDepth : 0.0) + 2000.0;
            double soiLimit = main.sphereOfInfluence * 0.9;

            // Flight times span 0.06 to 3.6 mean periods over 64 samples; burn times span one
            // source period in 24 steps of Ps/24.
            double tofMin = 0.06 * Pm, tofMax = 3.6 * Pm;
            double tbStep = Ps / 24.0, tofStep = (tofMax - tofMin) / 64.0;

            var cands = new List<RvCand>();
            for (int i = 0; i < 24; i++)
            {
                double tb = tbMin + tbStep * i;
                if (tb > patchEnd) break;                                 // stop before warping past SOI
                Vector3d ri = so.getRelativePositionAtUT(tb), vi = so.getOrbitalVelocityAtUT(tb);
                Vector3d ni = Vector3d.Cross(ri, vi);
                for (int j = 0; j < 64; j++)
                {
                    double tof = tofMin + (tofMax - tofMin) * j / 63.0;
                    // Flight times under 60 s are skipped, which happens only when the mean period
                    // is short.
                    if (tof < 60.0) continue;
                    double tI = tb + tof;
                    Vector3d rt = to.getRelativePositionAtUT(tI), vt = to.getOrbitalVelocityAtUT(tI);
                    Vector3d aim = rt - vt.normalized * StandoffMeters;
                    // LamMmax bounds how many full revolutions are tried; every M from 0 to that
                    // bound is evaluated in both directions.
                    int mm = LamMmax(mu, ri, aim, tof);
                    for (int d = 0; d < 2; d++)
                    {
                        int dir = d == 0 ? +1 : -1;
                        for (int M = 0; M <= mm; M++)
                        {
                            // A single-revolution transfer has one solution; multi-revolution ones
                            // have two branches.
                            int brMax = M == 0 ? 1 : 2;
                            for (int br = 0; br < brMax; br++)
                            {
                                double c; double rp; Vector3d d1, d2;
                                if (RvEvaluate(so, to, main, now, tb, tof, dir, M, br,
                                               rpMin, soiLimit, out c, out d1, out d2, out rp))
                                    cands.Add(new RvCand { cost = c, tb = tb, tof = tof, dir = dir, M = M, br = br });
                            }
                        }
                    }
                    if (SliceDue()) yield return null;
                }
                // The grid phase reports progress from 0 to 0.8, one step per burn time.
                searchProgress = 0.8f * (i + 1) / 24f;
                // Once over 6000 candidates accumulate, only the 300 cheapest are kept, which
                // bounds memory on long searches.
                if (cands.Count > 6000)
                {
                    cands.Sort((x, y) => x.cost.CompareTo(y.cost));
                    cands.RemoveRange(300, cands.Count - 300);
                }
            }
            if (cands.Count == 0)
            { plan.error = "No rendezvous route found (the target's orbit may be too far from yours)."; yield break; }
            cands.Sort((x, y) => x.cost.CompareTo(y.cost));

            // Candidates within half a grid step of an already picked one in both tb and tof, with
            // the same M and dir, count as duplicates. The branch is not compared. At most 6
            // distinct candidates go on to refinement.
            var picked = new List<RvCand>();
            foreach (RvCand cx in cands)
            {
                bool dup = false;
                foreach (RvCand py in picked)
                    if (Math.Abs(py.tb - cx.tb) < 0.5 * tbStep && Math.Abs(py.tof - cx.tof) < 0.5 * tofStep &&
                        py.M == cx.M && py.dir == cx.dir) { dup = true; break; }
                if (dup) continue;
                picked.Add(cx);
                if (picked.Count >= 6) break;
            }

            // Each pick is refined by a compass search: 40 rounds trying ±sb on burn time and ±st
            // on flight time. A move is kept only if it cuts cost by more than 1e-6, and both
            // steps halve after a round with no gain.
            RvCand best = null;
            for (int pi = 0; pi < picked.Count; pi++)
            {
                RvCand pc = picked[pi];
                double cost = pc.cost; double tb = pc.tb, tof = pc.tof;
                double sb = 0.5 * tbStep, st = 0.5 * tofStep;
                for (int it = 0; it < 40; it++)
                {
                    bool improved = false;
                    for (int q = 0; q < 4; q++)
                    {
                        double ntb = tb + (q == 0 ? sb : q == 1 ? -sb : 0);
                        double ntof = tof + (q == 2 ? st : q == 3 ? -st : 0);
                        // Clamped to the same bounds as the grid, so refinement never moves the
                        // burn into the past or past the patch end, or below 60 s of flight.
                        ntb = Math.Max(tbMin, Math.Min(patchEnd, ntb)); ntof = Math.Max(60.0, ntof);
                        double c; double rp2; Vector3d a1, a2;
                        if (RvEvaluate(so, to, main, now, ntb, ntof, pc.dir, pc.M, pc.br,
                                       rpMin, soiLimit, out c, out a1, out a2, out rp2) && c < cost - 1e-6)
                        { cost = c; tb = ntb; tof = ntof; improved = true; }
                    }
                    if (!improved) { sb *= 0.5; st *= 0.5; }
                    if (SliceDue()) yield return null;
                }
                // The cheapest refined candidate over all picks wins; refinement runs for each
                // pick even when an earlier one is already cheaper.
                if (best == null || cost < best.cost)
                    best = new RvCand { cost = cost, tb = tb, tof = tof, dir = pc.dir, M = pc.M, br = pc.br };
                searchProgress = 0.8f + 0.2f * (pi + 1) / picked.Count;
            }

            double fc; Vector3d f1, f2; double frp;
            // Candidates keep only cost and parameters, so the winner is evaluated once more to
            // recover its burn vectors and periapsis.
            if (best == null || !RvEvaluate(so, to, main, now, best.tb, best.tof, best.dir, best.M, best.br,
                                            rpMin, soiLimit, out fc, out f1, out f2, out frp))
            { plan.error = "No rendezvous route found."; yield break; }

            plan.ok = true; plan.tb = best.tb; plan.tof = best.tof; plan.cost = fc;
            plan.rp = frp; plan.dv1 = f1; plan.dv2 = f2;
        }

        // Place a node along a world-space vector at UT "t"; the node's radial/normal/prograde
        // axes are found by nudging it along each one and reading the game's own patches.
        IEnumerator PlaceVectorNode(Vessel v, double t, Vector3d dv, RvNodeResult res)
        {
            res.ok = false; res.row = ""; res.error = "";
            ManeuverNode node = null;
            bool failed = false;
            try
            {
                // The node starts with a unit Delta-V so the game predicts a patch after it; it
                // goes into madeNodes at once so later cleanup finds it.
                node = v.patchedConicSolver.AddManeuverNode(t);
                node.DeltaV = new Vector3d(1.0, 0.0, 0.0);
                v.patchedConicSolver.UpdateFlightPlan();
                madeNodes.Add(node);
            }
            catch (Exception ex)
            {
                failed = true;
                res.error = "Couldn't create a node: " + ex.Message;
                Debug.Log("[TransferWarp] Rendezvous node creation failed: " + ex);
            }
            if (failed) yield break;

            // For each node axis in turn, a 1 m/s burn along it is applied, and after two frames
            // the velocity change between the patches after and before the node gives that axis's
            // world direction.
            var g = new Vector3d[3];
            for (int k = 0; k < 3; k++)
            {
                node.DeltaV = new Vector3d(k == 0 ? 1.0 : 0.0, k == 1 ? 1.0 : 0.0, k == 2 ? 1.0 : 0.0);
                v.patchedConicSolver.UpdateFlightPlan();
                yield return null; yield return null;
                Orbit pre = node.patch, post = node.nextPatch;
                if (pre == null || post == null)
                { node.RemoveSelf(); madeNodes.Remove(node); res.error = "Node not placed: the game doesn't predict the path that far (upgrade the Tracking Station)."; yield break; }
                g[k] = post.getOrbitalVelocityAtUT(t) - pre.getOrbitalVelocityAtUT(t);
                if (g[k].magnitude < 1e-3)
                { node.RemoveSelf(); madeNodes.Remove(node); res.error = "Node not placed: couldn't read how the game orients it."; yield break; }
            }
            // The wanted world vector is split into the measured radial, normal and prograde
            // directions and written back as the node's components.
            double cr = Vector3d.Dot(dv, g[0].normalized), cn = Vector3d.Dot(dv, g[1].normalized), cp = Vector3d.Dot(dv, g[2].normalized);
            node.DeltaV = new Vector3d(cr, cn, cp);
            v.patchedConicSolver.UpdateFlightPlan();
            yield return null; yield return null;

            string row = "";
            // Components under 0.05 m/s are left out of the text, listed prograde, then normal,
            // then radial; a burn with none left shows "0.0 m/s".
            if (Math.Abs(cp) >= 0.05) row += Math.Abs(cp).ToString("0.0") + " m/s " + DirName(cp, "prograde", "retrograde");
            if (Math.Abs(cn) >= 0.05) row += (row.Length > 0 ? ", " : "") + Math.Abs(cn).ToString("0.0") + " m/s " + DirName(cn, "normal", "anti-normal");
            if (Math.Abs(cr) >= 0.05) row += (row.Length > 0 ? ", " : "") + Math.Abs(cr).ToString("0.0") + " m/s " + DirName(cr, "radial out", "radial in");
            if (row.Length == 0) row = "0.0 m/s";
            res.row = row + "   in " + FormatDuration(t - Planetarium.GetUniversalTime());
            res.ok = true;
        }

        IEnumerator CreateRendezvousNodes(Vessel v, Vessel tv, RvPlan plan)
        {
            // Old nodes are removed first; errors during removal are ignored so the list is always
            // cleared.
            foreach (ManeuverNode old in madeNodes)
                try { old.RemoveSelf(); } catch (Exception) { }
            madeNodes.Clear();

            RvNodeResult r1 = new RvNodeResult();
            // The nested coroutine is stepped by hand, yielding one frame for each step it takes.
            IEnumerator place1 = PlaceVectorNode(v, plan.tb, plan.dv1, r1);
            while (place1.MoveNext()) yield return null;
            if (!r1.ok)
            { searching = false; nodeStatus = r1.error; yield break; }
            nodeRows.Add(new string[] { "NODE 1", r1.row });

            double tI = plan.tb + plan.tof;
            Orbit to = tv.orbit;
            Vector3d dv2 = plan.dv2;

            // When the game's path after node 1 reaches the arrival time, take the
            // brake burn from that path instead of the planned conic.
            Orbit after = madeNodes[0].nextPatch;
            // The game's own path is used only if it is still valid at the arrival time: either it
            // never ends or it ends after tI.
            if (after != null && (after.patchEndTransition == Orbit.PatchTransitionType.FINAL || after.EndUT > tI))
                dv2 = to.getOrbitalVelocityAtUT(tI) - after.getOrbitalVelocityAtUT(tI);

            if (!fullPlan)
            {
                // Only the first burn is created; the brake burn is just reported.
                double brake1 = dv2.magnitude;
                string rel = "arrive in " + FormatDuration(tI - Planetarium.GetUniversalTime()) +
                             ", brake burn about " + brake1.ToString("0") + " m/s (not created)";
                nodeRows.Add(new string[] { "ARRIVAL", rel });
                if (brake1 > BrakeWarnDv) nodeWarning = "WARNING  the brake burn will need about " + brake1.ToString("0") + " m/s, more than " + BrakeWarnDv.ToString("0") + " m/s.";
                searching = false; searchProgress = 1f;
                yield break;
            }

            RvNodeResult r2 = new RvNodeResult();
            IEnumerator place2 = PlaceVectorNode(v, tI, dv2, r2);
            while (place2.MoveNext()) yield return null;
            if (!r2.ok)
            { searching = false; nodeStatus = r2.error; yield break; }
            nodeRows.Add(new string[] { "NODE 2", r2.row });

            string result = "not predicted by the game yet (check the map)";
            double miss = -1.0;
            // The result is read 1 s after arrival on the patch following node 2; while the game
            // predicts no such patch, miss stays -1 and raises no distance warning.
            Orbit fin = madeNodes.Count > 1 ? madeNodes[1].nextPatch : null;
            if (fin != null && (fin.patchEndTransition == Orbit.PatchTransitionType.FINAL || fin.EndUT > tI + 1.0))
            {
                miss = (fin.getRelativePositionAtUT(tI + 1.0) - to.getRelativePositionAtUT(tI + 1.0)).magnitude;
                double relV = (fin.getOrbitalVelocityAtUT(tI + 1.0) - to.getOrbitalVelocityAtUT(tI + 1.0)).magnitude;
                result = FormatDistance(miss) + " from " + tv.vesselName + ", " +
                         relV.ToString("0.0") + " m/s relative, in " + FormatDuration(tI - Planetarium.GetUniversalTime());
            }
            nodeRows.Add(new string[] { "AFTER BRAKE", result });

            string warn = "";
            double brake = dv2.magnitude;
            if (brake > BrakeWarnDv)
                warn += "WARNING  the brake burn (node 2) needs " + brake.ToString("0") + " m/s, more than " + BrakeWarnDv.ToString("0") + " m/s.";
            // A miss over 5200 m warns; messages are joined with line breaks.
            if (miss > 5200.0)
                warn += (warn.Length > 0 ? "\n" : "") + "WARNING  the game's path passes " +
                        FormatDistance(miss) + " from the target. Check the map.";
            // Same periapsis floor as the search, so the warning matches the penalty the planner
            // applied.
            double rpMin = v.mainBody.Radius + (v.mainBody.atmosphere ? v.mainBody.atmosphereDepth : 0.0) + 2000.0;
            if (plan.rp < rpMin)
                warn += (warn.Length > 0 ? "\n" : "") + "WARNING  the transfer path dips to " +
                        ((plan.rp - v.mainBody.Radius) / 1000.0).ToString("0") + " km altitude.";
            nodeWarning = warn;
            searching = false; searchProgress = 1f;
            Debug.Log("[TransferWarp] Rendezvous with " + tv.vesselName + ": node 1 " + plan.dv1.magnitude.ToString("0.0") +
                      " m/s, brake " + brake.ToString("0.0") + " m/s, wait " + (plan.tb - Planetarium.GetUniversalTime()).ToString("0") +
                      " s, flight " + plan.tof.ToString("0") + " s");
        }

        static double YearLength
        {
            get
            {
                // The date formatter's year is used when positive; a throw or a non-positive year
                // falls back to a constant chosen by the time setting.
                try { int y = KSPUtil.dateTimeFormatter.Year; if (y > 0) return y; }
                catch (Exception) { }
                return GameSettings.KERBIN_TIME ? 9201600.0 : 31536000.0;
            }
        }

        static string DateText(double ut)
        {
            double year = YearLength, day = DayLength;
            // Year and day are counted from one: ut equal to one year plus two days plus 3725 s
            // gives "Y2 D3 01:02".
            long y = (long)Math.Floor(ut / year); double r = ut - y * year;
            long d = (long)Math.Floor(r / day); r -= d * day;
            long h = (long)Math.Floor(r / 3600.0); long mn = (long)Math.Floor((r - h * 3600.0) / 60.0);
            return "Y" + (y + 1) + " D" + (d + 1) + " " + h.ToString("00") + ":" + mn.ToString("00");
        }

        static string FormatShort(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "-";
            bool neg = seconds < 0.0;
            if (neg) seconds = -seconds;
            double day = DayLength;
            // Days use DayLength, and the two largest non-zero units are shown: 3725 s (under a
            // day) gives "1 h 02 m 05 s"; negatives get a leading "-", and NaN or infinity gives
            // "-".
            long d = (long)(seconds / day); double r = seconds - d * day;
            long h = (long)(r / 3600.0), m = (long)(r % 3600.0 / 60.0), s = (long)(r % 60.0);
            string core;
            if (d > 0) core = d + " d " + h + " h " + m.ToString("00") + " m";
            else if (h > 0) core = h + " h " + m.ToString("00") + " m " + s.ToString("00") + " s";
            else if (m > 0) core = m + " m " + s.ToString("00") + " s";
            else core = s + " s";
            return (neg ? "-" : "") + core;
        }
        static double OffsetSeconds()
        {
            // The day, hour, minute and second boxes are summed; wtSide 1 makes the offset
            // negative, 2 positive, and any other value zero.
            double raw = ParseNum(offD) * DayLength + ParseNum(offH) * 3600.0 + ParseNum(offM) * 60.0 + ParseNum(offS);
            return wtSide == 1 ? -raw : wtSide == 2 ? +raw : 0.0;
        }

        static string NumBox(string name, string val, float w)
        {
            // The control is named so focus can be tracked by name; input is capped at 7
            // characters.
            GUI.SetNextControlName(name);
            return GUILayout.TextField(val, 7, Ui.Field, GUILayout.Width(w));
        }

        static bool OnSurface(Vessel v)
        {
            return v.situation == Vessel.Situations.LANDED || v.situation == Vessel.Situations.SPLASHED ||
                   v.situation == Vessel.Situations.PRELAUNCH;
        }

        static bool BurnActive(Vessel v)
        {
            // Warp is blocked by any engine that is ignited and producing more than 0.0001 thrust,
            // on any part.
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                for (int m = 0; m < p.Modules.Count; m++)
                {
                    ModuleEngines e = p.Modules[m] as ModuleEngines;
                    if (e != null && e.EngineIgnited && e.finalThrust > 0.0001f) return true;
                }
            }
            return false;
        }

        static bool AtmosphereNow(Vessel v)
        {
            CelestialBody b = v.mainBody;
            // Landed, splashed or prelaunch vessels are never counted as in the atmosphere, even
            // when below its depth.
            return b != null && b.atmosphere && !OnSurface(v) && v.altitude < b.atmosphereDepth;
        }

        static string WarpBlockedNow(Vessel v)
        {
            // Firing engines are reported before the atmosphere; null means nothing blocks warp
            // right now.
            if (BurnActive(v)) return "Engines are firing: cut the throttle to time warp.";
            if (AtmosphereNow(v))
                return "You're inside " + v.mainBody.bodyName + "'s atmosphere, so time warp isn't possible. Climb above " +
                       (v.mainBody.atmosphereDepth / 1000.0).ToString("0") + " km first.";
            return null;
        }

        // Lowest distance from the body's centre reached on "p" between t0 and t1.
        static double MinRadius(Orbit p, double t0, double t1)
        {
            double best = Math.Min(p.getRelativePositionAtUT(t0).magnitude, p.getRelativePositionAtUT(t1).magnitude);
            // Both endpoints always count. A closed orbit watched for a full period surely passes
            // periapsis. Otherwise the first upward sign change of r·v, where the radius stops
            // falling, marks a periapsis inside the window.
            if (t1 <= t0) return best;
            bool closed = p.eccentricity < 1.0 && p.period > 0.0 && !double.IsNaN(p.period);
            if (closed && t1 - t0 >= p.period) return Math.Min(best, p.PeR);
            double tp;
            if (FirstCrossing(t => Vector3d.Dot(p.getRelativePositionAtUT(t), p.getOrbitalVelocityAtUT(t)),
                              t0, t1, 240, !closed, 1, out tp))
                best = Math.Min(best, p.getRelativePositionAtUT(tp).magnitude);
            return best;
        }

        static string PathProblem(Vessel v, double stopUT)
        {
            if (OnSurface(v) || v.orbit == null) return null;
            double now = Planetarium.GetUniversalTime();
            Orbit o = v.orbit;
            // At most 8 patches are walked, each clipped to the span from now (or its start) to
            // stopUT or its own end.
            for (int n = 0; o != null && n < 8; n++)
            {
                double from = Math.Max(now, o.StartUT);
                if (from >= stopUT) break;
                bool ends = o.patchEndTransition != Orbit.PatchTransitionType.FINAL;
                double until = stopUT;
                if (ends && o.EndUT < until) until = o.EndUT;
                CelestialBody body = o.referenceBody;
                double alt = MinRadius(o, from, until) - body.Radius;
                // Dropping below atmosphere depth minus AtmoMargin is reported before impact; an
                // altitude under -1 m counts as hitting the surface.
                if (body.atmosphere && alt < body.atmosphereDepth - AtmoMargin) return "Path enters " + body.bodyName + "'s atmosphere";
                if (alt < -1.0) return "Path hits " + body.bodyName;
                // The walk stops once a patch never ends or reaches stopUT; null means no problem
                // was found on the way.
                if (!ends || o.EndUT >= stopUT) break;
                o = o.nextPatch;
            }
            return null;
        }

        static string WarpProblem(Vessel v, double stopUT)
        {
            string blocked = WarpBlockedNow(v);
            if (blocked != null) return blocked;
            return PathProblem(v, stopUT);
        }

        // First time in (t0, t1] where g changes sign in the wanted direction
        // (dir > 0 upward, dir < 0 downward, 0 either), sampled n times
        // (geometrically spaced when "geo") and then bisected.
        static bool FirstCrossing(Func<double, double> g, double t0, double t1, int n, bool geo, int dir, out double tc)
        {
            tc = 0.0;
            if (t1 <= t0) return false;
            double tPrev = t0, gPrev = g(t0);
            for (int i = 1; i <= n; i++)
            {
                double f = (double)i / n;
                // Geometric spacing crowds samples near t0: with n = 240 the first sample lands
                // about 2.9e-5 of the span after t0, and the last lands exactly on t1.
                double t = geo ? t0 + (t1 - t0) * (Math.Pow(1000.0, f) - 1.0) / 999.0 : t0 + (t1 - t0) * f;
                double gv = g(t);
                bool up = gPrev < 0.0 && gv >= 0.0;
                bool down = gPrev > 0.0 && gv <= 0.0;
                if ((dir >= 0 && up) || (dir <= 0 && down))
                {
                    // The bracket is halved 50 times, each time keeping the half whose ends have
                    // opposite signs; loNeg records the sign at the lower end.
                    double lo = tPrev, hi = t;
                    bool loNeg = gPrev < 0.0;
                    for (int k = 0; k < 50; k++)
                    {
                        double mid = 0.5 * (lo + hi);
                        if ((g(mid) < 0.0) == loNeg) lo = mid; else hi = mid;
                    }
                    tc = 0.5 * (lo + hi);
                    return true;
                }
                tPrev = t; gPrev = gv;
            }
            return false;
        }

        // First local minimum (or maximum) of f in [t0, t1], refined by golden-section search.
        static bool FirstExtremum(Func<double, double> f, double t0, double t1, int n, bool wantMax, out double tx, out double fx)
        {
            tx = 0.0; fx = 0.0;
            if (t1 <= t0) return false;
            const double gr = 0.6180339887498949;
            // Maxima are found by negating f, so the search below always looks for a minimum.
            double sign = wantMax ? -1.0 : 1.0;
            var ts = new double[n + 1];
            var vs = new double[n + 1];
            for (int i = 0; i <= n; i++)
            {
                ts[i] = t0 + (t1 - t0) * i / n;
                vs[i] = sign * f(ts[i]);
            }
            for (int j = 1; j < n; j++)
            {
                // The first interior sample lower than the one before and not higher than the one
                // after brackets a minimum between its two neighbours.
                if (vs[j] < vs[j - 1] && vs[j] <= vs[j + 1])
                {
                    double a = ts[j - 1], b = ts[j + 1];
                    double x1 = b - gr * (b - a), x2 = a + gr * (b - a);
                    double f1 = sign * f(x1), f2 = sign * f(x2);
                    // Each golden-section step shrinks the bracket by 0.618, so 40 steps leave
                    // about 4e-9 of the starting two grid steps; fx is the unnegated value.
                    for (int k = 0; k < 40; k++)
                    {
                        if (f1 < f2)
                        {
                            b = x2; x2 = x1; f2 = f1;
                            x1 = b - gr * (b - a); f1 = sign * f(x1);
                        }
                        else
                        {
                            a = x1; x1 = x2; f1 = f2;
                            x2 = a + gr * (b - a); f2 = sign * f(x2);
                        }
                    }
                    tx = 0.5 * (a + b);
                    fx = f(tx);
                    return true;
                }
            }
            return false;
        }

        // First time along the predicted patches where the distance from the current
        // body's centre crosses thr(body).
        static bool FirstPatchCrossing(Orbit start, double now, int dir, Func<CelestialBody, double> thr,
                                       out double ut, out CelestialBody @where)
        {
            ut = 0.0; @where = null;
            Orbit o = start;
            for (int n = 0; o != null && n < 8; n++)
            {
                CelestialBody body = o.referenceBody;
                double radius = thr(body);
                bool closed = o.eccentricity < 1.0 && o.period > 0.0 && !double.IsNaN(o.period);
                bool ends = o.patchEndTransition != Orbit.PatchTransitionType.FINAL;
                // A non-positive threshold skips that patch's search but still lets the walk go on
                // to the next patch.
                if (radius > 0.0)
                {
                    double from = Math.Max(now + 1.0, o.StartUT);
                    // Searching begins 1 s after now; closed patches are searched for 1.02
                    // periods, open ones for 3e8 s, in both cases cut at the patch end.
                    double span = closed ? from + o.period * 1.02 : from + 3e8;
                    double until = ends ? Math.Min(o.EndUT, span) : span;
                    Orbit pp = o;
                    double t;
                    if (until > from && FirstCrossing(x => pp.getRelativePositionAtUT(x).magnitude - radius,
                                                      from, until, 720, !closed, dir, out t))
                    {
                        ut = t; @where = body;
                        return true;
                    }
                }
                if (!ends) return false;
                o = o.nextPatch;
            }
            return false;
        }

        static Vector3d RotateAbout(Vector3d p, Vector3d n, double ang)
        {
            double c = Math.Cos(ang), s = Math.Sin(ang);
            // Rodrigues rotation of p by ang radians about axis n, right-handed; n must be a unit
            // vector.
            return p * c + Vector3d.Cross(n, p) * s + n * (Vector3d.Dot(n, p) * (1.0 - c));
        }

        static Vector3d SunDirection(CelestialBody main, double t)
        {
            Vector3d sum = Vector3d.zero;
            CelestialBody b = main;
            // Positions up the parent chain (at most 8 levels) are summed, giving main's position
            // relative to the root body. Negating and normalising that sum gives the direction
            // from main toward the root.
            for (int n = 0; b != null && b.orbit != null && b.referenceBody != null && b.referenceBody != b && n < 8; n++)
            {
                sum += b.orbit.getRelativePositionAtUT(t);
                b = b.referenceBody;
            }
            return (sum * -1.0).normalized;
        }

        static WtRow WtAddTo(List<WtRow> list, string group, string name)
        {
            WtRow r = new WtRow { group = group, name = name };
            list.Add(r);
            return r;
        }

        static void WtFail(WtRow r, string why)
        {
            r.why = why;
            r.detail = why;
        }

        static void WtFound(WtRow r, double ut, string detail)
        {
            r.eventUT = ut;
            r.detail = detail;
            r.why = null;
        }

        static int FindIdx(List<string> list, string s)
        {
            for (int i = 0; i < list.Count; i++) if (list[i] == s) return i;
            // A missing string also returns 0, the same as a match on the first entry.
            return 0;
        }

        // Smallest gap between the ship's line to the sun and any moon's surface;
        // below zero the ship is in that moon's shadow.
        static double EclipseG(SunTrack sun, List<CelestialBody> moons, double t)
        {
            Vector3d ship = sun.Pos(t);
            Vector3d sd = SunDirection(sun.body, t);
            double best = 1e9;
            for (int i = 0; i < moons.Count; i++)
            {
                Vector3d rel = moons[i].orbit.getRelativePositionAtUT(t) - ship;
                double along = Vector3d.Dot(rel, sd);
                // Moons on the far side of the ship from the sun cast no shadow on it and are
                // skipped.
                if (along <= 0.0) continue;
                // The shadow is taken as a cylinder: the distance from the moon's centre to the
                // ship's sun line minus its radius, so 1e9 remains when no moon is ahead.
                double gap = (rel - sd * along).magnitude - moons[i].Radius;
                if (gap < best) best = gap;
            }
            return best;
        }

        static bool FindMoonEclipse(SunTrack sun, List<CelestialBody> moons, double t0, double t1, double shipRmax,
                                    out double tStart, out CelestialBody which)
        {
            tStart = 0.0; which = null;
            CelestialBody main = sun.body;
            // Time is checked in 600 s windows; a window is scanned closely only when some moon
            // could reach the sun line within it.
            for (double w = t0; w < t1; w += 600.0)
            {
                double wEnd = Math.Min(w + 600.0, t1);
                Vector3d sd = SunDirection(main, w);
                bool near = false;
                for (int m = 0; m < moons.Count && !near; m++)
                {
                    CelestialBody moon = moons[m];
                    Vector3d mp = moon.orbit.getRelativePositionAtUT(w);
                    double along = Vector3d.Dot(mp, sd);
                    // The reach allows for the moon's radius, the ship's furthest distance, the
                    // moon's travel over 600 s and a 1000 m margin.
                    double reach = moon.Radius + shipRmax + moon.orbit.getOrbitalVelocityAtUT(w).magnitude * 600.0 + 1000.0;
                    if (along > -shipRmax && (mp - sd * along).magnitude < reach) near = true;
                }
                if (!near) continue;

                bool havePrev = false;
                double tPrev = w, gPrev = 0.0;
                // Inside a window, EclipseG is sampled every 15 s; the first fall from positive to
                // non-positive is bisected 40 times to find the shadow entry.
                for (double x = w; x <= wEnd + 1e-6; x += 15.0)
                {
                    double gv = EclipseG(sun, moons, x);
                    if (havePrev && gPrev > 0.0 && gv <= 0.0)
                    {
                        double lo = tPrev, hi = x;
                        for (int k = 0; k < 40; k++)
                        {
                            double mid = 0.5 * (lo + hi);
                            if (EclipseG(sun, moons, mid) > 0.0) lo = mid; else hi = mid;
                        }
                        tStart = 0.5 * (lo + hi);
                        double bestGap = double.MaxValue;
                        Vector3d ship = sun.Pos(tStart);
                        Vector3d sdStart = SunDirection(main, tStart);
                        // The moon casting the shadow is the one with the smallest gap at the
                        // entry time.
                        for (int m = 0; m < moons.Count; m++)
                        {
                            Vector3d rel = moons[m].orbit.getRelativePositionAtUT(tStart) - ship;
                            double along = Vector3d.Dot(rel, sdStart);
                            double gap = along <= 0.0 ? 1e9 : (rel - sdStart * along).magnitude - moons[m].Radius;
                            if (gap < bestGap) { bestGap = gap; which = moons[m]; }
                        }
                        return true;
                    }
                    tPrev = x; gPrev = gv; havePrev = true;
                }
            }
            return false;
        }
    }
}
