/*
 * Plans a transfer from the active vessel's orbit to a body that circles the same main body, then
 * turns the plan into game maneuver nodes. StartChildPlan checks the state and starts
 * PlanChildRoutine as a coroutine. That routine grids burn times and sizes around several
 * departure windows, ranks the results and refines direct hits. It then checks the approach and
 * nearby spheres of influence, and for a full plan asks PlanNodes for the aim and plane burns.
 * CreateNodes then places the nodes, using PlaceTuneNode for the tune burns, and reports the
 * game's predicted approach. The routines share searching, searchProgress, nodeStatus, nodeRows
 * and madeNodes, and yield whenever SliceDue reports, so long searches are spread over frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace TransferWarp
{
    public abstract partial class TransferWarpBase : MonoBehaviour
    {
        // Fine pass for the aim / plane burns: finds where the path crosses
        // the target's orbital plane and the last point before the closest
        // approach that is still 90° or more away from it, tries aim burns
        // there and at spread times across the window, and keeps the best
        // scoring plan. Iterator: yields between its many evaluations so the
        // planning never freezes the screen; result array gets the plan or null.
        IEnumerator PlanNodes(AimJob job, double tFrom, double tTo, TunePlan[] result)
        {
            // The result is cleared first, so an early exit such as an empty window leaves the
            // caller with null.
            result[0] = null;
            if(tTo <= tFrom) yield break;
            Orbit original = job.path;
            double origTca = job.tCa;
            TunePlan best = null;
            Orbit mid = new Orbit();
            Orbit tOrb = job.target.orbit;
            // Unit normal of the target's orbital plane, taken from its position and velocity at
            // the closest approach time. The sign of Dot(r, nT) tells which side of that plane a
            // point lies on.
            Vector3d nT = Vector3d.Cross(tOrb.getRelativePositionAtUT(origTca),
                                         tOrb.getOrbitalVelocityAtUT(origTca)).normalized;
            // 1) scan for where the path crosses the target's orbital plane
            List<double> nodeTimes = new List<double>();
            const int NScan = 400;
            double tp = tFrom, fp = Vector3d.Dot(original.getRelativePositionAtUT(tp), nT);
            for(int i=1;i<=NScan;i++)
            {
                double tt = tFrom + (tTo-tFrom)*i/NScan;
                double ff = Vector3d.Dot(original.getRelativePositionAtUT(tt), nT);
                // A product at or below zero means the sign flipped or touched zero between two
                // samples, so a crossing lies in [tp, tt]. At most four crossings are kept.
                if(fp*ff <= 0 && nodeTimes.Count < 4)
                {
                    double lo=tp, hi=tt, fLo=fp;
                    // Forty halvings shrink the bracket by 2^40. With a 1,000,000 s window the
                    // scan step is 2,500 s, and the final bracket is about 2.3e-9 s wide.
                    for(int q=0;q<40;q++)
                    {
                        double md=0.5*(lo+hi), fm=Vector3d.Dot(original.getRelativePositionAtUT(md), nT);
                        // Keeps the rule that fLo and the value at hi never share a strict sign,
                        // so the crossing stays inside [lo, hi].
                        if(fLo*fm<=0) hi=md; else { lo=md; fLo=fm; }
                    }
                    nodeTimes.Add(0.5*(lo+hi));
                }
                tp=tt; fp=ff;
                if(SliceDue()) yield return null;
            }
            // 2) last time before the closest approach at which the path is
            //    still 90° or more away from the approach point.
            double tEndScan = Math.Min(origTca, tTo);
            // Direction of the path at its closest approach. Angles are measured from this vector.
            Vector3d rApp = original.getRelativePositionAtUT(origTca);
            // t90 falls back to tFrom when no sample in the window is 90° or more away. prevT
            // starts at the scan end, which is the inner side of the first bracket.
            double t90 = tFrom, prevT = tEndScan;
            const int W = 120;
            // Walks backward from the closest approach (or tTo) toward tFrom in 120 steps. The
            // first sample at 90° or more, together with the previous sample that was under 90°,
            // brackets the switch.
            for(int k=1;k<=W;k++)
            {
                double tk = tEndScan - (tEndScan-tFrom)*k/W;
                if(AngleBetween(original.getRelativePositionAtUT(tk), rApp) >= Math.PI/2)
                {
                    // loT is at 90° or more and hiT is under 90°. Thirty halvings close in on the
                    // latest time that is still 90° away.
                    double hiT=prevT, loT=tk;
                    for(int q=0;q<30;q++)
                    { double md=0.5*(hiT+loT);
                      if(AngleBetween(original.getRelativePositionAtUT(md), rApp) >= Math.PI/2) loT=md; else hiT=md; }
                    // The loop stops after the first bracket, so only the 90° time closest to the
                    // approach is used.
                    t90 = 0.5*(hiT+loT); break;
                }
                prevT = tk;
            }
            // 3) try burns at each candidate time
            //    (quick pass through scan crossings + the 90° point first,
            //    then a systematic pass across the window unless a near-equator burn was found)
            for(int pass=0; pass<2; pass++)
            {
                if(pass==1 && best!=null && best.incl<=1.9) break;  // quick pass found a near-equator burn already
                List<double> times = new List<double>();
                // The quick pass uses the plane crossings plus the 90° point. The second pass uses
                // nine times at tenths of the window.
                if(pass==0) { times.AddRange(nodeTimes); times.Add(t90); }
                else
                    // 9 spread candidates
                    for(int f=1; f<=9; f++) times.Add(tFrom + (tTo-tFrom)*f/10.0);
                foreach(double tn1 in times)
                {
                    // SolveAimBurn changes job.path and job.tCa, so each candidate starts again from
                    // the original path; this is restored again after the loop so the caller sees
                    // its own orbit.
                    job.path = original; job.tCa = origTca;
                    // The candidate is clamped into [tFrom, tTo]. Crossings and t90 already lie
                    // there, so this mainly guards the spread times.
                    job.tn = Math.Max(tFrom, Math.Min(tTo, tn1));
                    // At a crossing of the target's plane, also try a plane burn there followed by
                    // the aim burn at the 90° point.
                    if(nodeTimes.Contains(tn1) && job.tn < t90 &&
                       PlaneStage(job, job.tn, mid, out double xA, out Vector3d dA, out double tcA))
                    {
                        // The crossing time is saved because job.tn is about to be moved to t90
                        // for the second burn.
                        double tA = job.tn;
                        // The aim burn is solved on mid, the orbit after the plane burn that
                        // PlaneStage filled, using that orbit's closest approach time tcA.
                        job.path = mid; job.tCa = tcA; job.tn = t90;
                        IEnumerator two = SolveAimBurn(job);
                        while(two.MoveNext()) yield return null;
                        TunePlan withPlane = MakePlan(job, true, tA, xA, dA);
                        // The plan is built before job.ok is checked. It is kept only when the
                        // solve succeeded and its score is lower, since a lower score counts as
                        // better.
                        if(job.ok && (best==null || withPlane.score<best.score)) best = withPlane;
                        // The original path is reset at the crossing time, so the single-burn
                        // attempt below is also tried there.
                        job.path = original; job.tCa = origTca; job.tn = tA;
                    }
                    // Single aim burn, with no plane burn, at job.tn.
                    IEnumerator one = SolveAimBurn(job);
                    while(one.MoveNext()) yield return null;
                    if(!job.ok) continue;
                    TunePlan cand = MakePlan(job, false, 0, 0, Vector3d.zero);
                    if(best==null || cand.score<best.score) best = cand;
                }
            }
            // The caller's path and closest approach time are restored, whichever candidate won.
            job.path = original; job.tCa = origTca;
            result[0] = best;
        }

        /// <summary>
        /// A zero value counts as the positive direction.
        /// </summary>
        static string DirName(double x, string pos, string neg) { return x >= 0 ? pos : neg; }

        // Place one tune node at {t}, read off how the game orients it,
        // and aim it.  Works for the plane burn and, with {needP},
        // the aim burn.
        IEnumerator PlaceTuneNode(Vessel v, double t, Vector3d dirN, Vector3d dirP,
                                  double xN, double xP, bool needP, TuneResult res)
        {
            // The fields are reset because CreateNodes reuses one TuneResult for both tune nodes.
            res.ok = false;
            res.row = "";
            res.error = "";
            ManeuverNode node = null;
            bool failed = false;
            try
            {
                // A 1 m/s probe goes on the node's second axis. The velocity jump between the
                // patches around the node later shows which world direction that axis points in.
                node = v.patchedConicSolver.AddManeuverNode(t);
                node.DeltaV = new Vector3d(0, 1, 0);
                v.patchedConicSolver.UpdateFlightPlan();
                // Tracked so that CreateNodes, or the failure paths here, can remove it later.
                madeNodes.Add(node);
            }
            catch(Exception e)
            {
                failed = true;
                res.error = "Couldn't create a node: " + e.Message;
                UnityEngine.Debug.Log("[TransferWarp] Node creation failed: " + e);
            }
            // The yields below can't sit inside a try that has a catch, so the failure is carried
            // out of it by a flag.
            if(failed) yield break;
            // Two frames let the solver rebuild the patches around the new node before they are
            // read.
            yield return null;
            yield return null;
            Orbit preN = node.patch, postN = node.nextPatch;
            // Without both patches the probe can't be measured, so the node is taken out of the
            // game and out of madeNodes.
            if(preN == null || postN == null)
            { node.RemoveSelf(); madeNodes.Remove(node); res.error = "Node not placed: the game doesn't predict the path that far (upgrade the Tracking Station)."; yield break; }
            // gN is the world vector that 1 m/s on the node's second axis produces at time t.
            Vector3d gN = postN.getOrbitalVelocityAtUT(t) - preN.getOrbitalVelocityAtUT(t);
            Vector3d gP = Vector3d.zero;
            if(needP)
            {
                // The same probe on the third axis gives gP, which only the aim burn needs.
                node.DeltaV = new Vector3d(0, 0, 1);
                v.patchedConicSolver.UpdateFlightPlan();
                yield return null;
                yield return null;
                preN = node.patch; postN = node.nextPatch;
                if(preN != null && postN != null)
                    gP = postN.getOrbitalVelocityAtUT(t) - preN.getOrbitalVelocityAtUT(t);
            }
            // A 1 m/s probe should move the velocity by about 1 m/s. Anything under 1 mm/s means
            // the axis couldn't be read.
            if(gN.magnitude < 1e-3 || (needP && gP.magnitude < 1e-3))
            { node.RemoveSelf(); madeNodes.Remove(node); res.error = "Node not placed: couldn't read how the game orients it."; yield break; }
            // Only the part of the wanted burn that lies along the probed axis is used. For
            // example, xN = 20 with dirN 60° from gN gives 10 m/s.
            double nodeN = xN * Vector3d.Dot(dirN, gN.normalized);
            double nodeP = needP ? xP * Vector3d.Dot(dirP, gP.normalized) : 0;
            // The first axis is always left at zero, so every tune node uses just the two probed
            // axes.
            node.DeltaV = new Vector3d(0, nodeN, nodeP);
            v.patchedConicSolver.UpdateFlightPlan();
            yield return null;
            yield return null;
            string row = Math.Abs(nodeN).ToString("0.0") + " m/s " + DirName(nodeN, "normal", "anti-normal");
            if(needP) row += ", " + Math.Abs(nodeP).ToString("0.0") + " m/s " + DirName(nodeP, "prograde", "retrograde");
            // The row text ends with the time left until the burn.
            res.row = row + "   in " + FormatDuration(t - Planetarium.GetUniversalTime());
            res.ok = true;
        }

        IEnumerator CreateNodes(Vessel v, CelestialBody target, double tb, double dv1, TunePlan plan,
                                List<CelestialBody> expected)
        {
            // Nodes from an earlier plan are removed first. Errors are swallowed so that one stale
            // node can't stop the new plan.
            foreach(ManeuverNode old in madeNodes)
            { try { old.RemoveSelf(); } catch(Exception) { } }
            madeNodes.Clear();
            ManeuverNode node1 = null;
            bool failed1 = false;
            try
            {
                node1 = v.patchedConicSolver.AddManeuverNode(tb);
                // The first burn uses only the third axis. The sign of dv1 picks prograde or
                // retrograde in the row text below.
                node1.DeltaV = new Vector3d(0, 0, dv1);
                v.patchedConicSolver.UpdateFlightPlan();
                madeNodes.Add(node1);
            }
            catch(Exception e)
            {
                failed1 = true;
                nodeStatus = "Couldn't create node 1: " + e.Message;
                UnityEngine.Debug.Log("[TransferWarp] Node 1 creation failed: " + e);
            }
            // Clearing searching lets StartChildPlan accept a new request, since it returns early
            // while a search runs.
            if(failed1) { searching = false; yield break; }
            nodeRows.Add(new string[] { "NODE 1",
                Math.Abs(dv1).ToString("0.0") + " m/s " + DirName(dv1, "prograde", "retrograde") + "   in " +
                FormatDuration(tb - Planetarium.GetUniversalTime()) });
            yield return null;
            yield return null;

            if(plan != null)
            {
                TuneResult tr = new TuneResult();
                // Tune nodes are numbered after node 1: the plane node takes NODE 2 when present,
                // which pushes the aim node to NODE 3.
                int label = 2;
                if(plan.hasPlane)
                {
                    IEnumerator pa = PlaceTuneNode(v, plan.tPlane, plan.dirPlane, Vector3d.zero,
                                                   plan.xPlane, 0, false, tr);
                    while(pa.MoveNext()) yield return null;
                    // On failure the nodes already placed stay in madeNodes, and the error becomes
                    // the status.
                    if(!tr.ok) { searching = false; nodeStatus = tr.error; yield break; }
                    nodeRows.Add(new string[] { "NODE 2", tr.row });
                    label = 3;
                }
                IEnumerator pb = PlaceTuneNode(v, plan.tn, plan.dirN, plan.dirP, plan.xN, plan.xP, true, tr);
                while(pb.MoveNext()) yield return null;
                if(!tr.ok) { searching = false; nodeStatus = tr.error; yield break; }
                nodeRows.Add(new string[] { "NODE " + label, tr.row });
            }

            // what the game actually orbits after the last node
            string approach = "not predicted by the game yet (check the map)";
            string badBody = null;
            // madeNodes holds at least node 1 here, so the last node always exists. The walk
            // starts on the patch after it.
            Orbit patch = madeNodes[madeNodes.Count-1].nextPatch;
            // At most eight patches are followed.
            for(int guard=0; patch != null && guard<8; guard++)
            {
                // Any patch around a body outside the expected list triggers the warning below and
                // ends the walk.
                if(patch.referenceBody != null && !expected.Contains(patch.referenceBody))
                { badBody = patch.referenceBody.bodyName; break; }
                if(patch.referenceBody == target)
                {
                    // PeA is the periapsis altitude, so a negative value is under the surface. For
                    // example, -12000 reads "12.0 km below".
                    double pe = patch.PeA;
                    approach = "periapsis " + (Math.Abs(pe)/1000.0).ToString("0.0") + " km " +
                               (pe < 0 ? "below" : "above") + " the surface, inclination " +
                               patch.inclination.ToString("0.0") + "°";
                    break;
                }
                patch = patch.nextPatch;
            }
            nodeRows.Add(new string[] { "APPROACH", approach });
            if(badBody != null)
                nodeWarning = "WARNING  the game's path crosses the sphere of influence of " + badBody + ".";
            // Ends the search and fills the progress bar. The log line records the planned numbers
            // next to the game's prediction.
            searching = false; searchProgress = 1f;
            UnityEngine.Debug.Log("[TransferWarp] Plan for " + target.bodyName + ": node 1 " +
                       dv1.ToString("0.0") + " m/s" +
                       (plan != null ? ", aim burn N " + plan.xN.ToString("0.0") + " P " + plan.xP.ToString("0.0") +
                        "; planned periapsis " + (plan.rp/1000.0).ToString("0") + " km radius, approach inclination " +
                        plan.incl.ToString("0.0") + "°" : ", transfer only") +
                       "; game says: " + approach + (badBody != null ? ("; unexpected body " + badBody) : ""));
        }

        // ---------------------- Plan a transfer to a body orbiting the main body ------------
        // Scans the next departure windows for a single burn whose path reaches
        // the target, then (for a full plan) adds the aim / plane burns found
        // by PlanNodes so the path enters the target's sphere of influence.
        void StartChildPlan(CelestialBody target, bool full)
        {
            // Only one search runs at a time, and only in flight.
            if(searching || !InFlight) return;
            fullPlan = full;
            Vessel v = FlightGlobals.ActiveVessel;
            // Nodes need the patched-conic solver, so without it only a status message is set.
            if(v.patchedConicSolver == null) { nodeStatus = "Can't create nodes: upgrade the Tracking Station (patched conics)."; return; }
            ClearResults();
            searchBody = target.bodyName;
            // The routine runs as a coroutine and yields often, so the UI keeps drawing while it
            // searches.
            StartCoroutine(PlanChildRoutine(v, target));
        }

        IEnumerator PlanChildRoutine(Vessel v, CelestialBody target)
        {
            // searching blocks new requests until every exit path below clears it.
            searching = true; searchProgress = 0f;
            slice.Reset(); slice.Start();

            CelestialBody main = v.mainBody;
            Orbit vo = v.orbit;
            Orbit tOrbit = target.orbit;
            double mu = main.gravParameter;
            double now = Planetarium.GetUniversalTime();
            double tMin = now + 60.0;                   // only windows reachable by warping
            // Once any direct hit exists, windows more than three vessel orbits away are no longer
            // scanned.
            double within3 = now + 3.0*vo.period;
            double patchEnd = double.MaxValue;
            // When the current orbit ends in a transition, burns must happen at least 5 s before
            // the patch ends.
            if(vo.patchEndTransition != Orbit.PatchTransitionType.FINAL && vo.EndUT > tMin)
                patchEnd = vo.EndUT - 5.0;

            double po = vo.period, pt = tOrbit.period;
            // Invalid periods, or periods within 1 s of each other, would make the synodic period
            // below meaningless or huge.
            if(po <= 0 || pt <= 0 || double.IsNaN(po) || double.IsNaN(pt) ||
               double.IsInfinity(po) || double.IsInfinity(pt) || Math.Abs(po-pt) < 1.0)
            { searching = false; nodeStatus = "Can't plan a transfer between these two orbits."; yield break; }
            // Synodic period. Example: po = 3600 s and pt = 36000 s give 1/(1/3600 − 1/36000) =
            // 4000 s.
            double syn = 1.0/Math.Abs(1.0/po - 1.0/pt);

            // grid of burn times and sizes around each Hohmann-like window
            Orbit scratch = new Orbit(), pre = new Orbit(), mid = new Orbit(), post = new Orbit(),
                  hyp1 = new Orbit(), hyp2 = new Orbit();
            Vector3d nRef = DetectReferenceNormal(scratch, main);
            // A periapsis radius under 99% of the target's radius counts as a direct hit.
            double hitRadius = target.Radius * 0.99;

            // Up to six windows, each scanned on a 41 × 41 grid of burn times and burn sizes.
            const int WIN = 6, GN = 41;
            List<ChildCand> cands = new List<ChildCand>();
            bool anyHit = false;
            double searchFrom = tMin;
            int windowsLooked = 0;
            for(int k=0; k<WIN; k++)
            {
                double w, wTravel, wIdeal, wNow;
                if(!FindWindow(vo, tOrbit, mu, searchFrom, out w, out wTravel, out wIdeal, out wNow)) break;
                searchFrom = w + 0.25*syn;   // next window comes about a synodic period later
                if(w > patchEnd) break;
                if(anyHit && w > within3) break;
                windowsLooked++;

                double dvHoh = TransferDeltaV(vo, tOrbit, mu, w);
                // The burn sizes span at least ±400 m/s around the Hohmann-like value. Example:
                // dvHoh = 860 gives 344, which is raised to 400, for a step of 800/40 = 20 m/s.
                double dvSpan = Math.Max(400.0, 0.40*Math.Abs(dvHoh));
                // The burn times span ±10% of the vessel's period. Example: po = 3600 s gives ±360
                // s in 18 s steps.
                double tbSpan = 0.10*po;
                double tbStep = (2.0*tbSpan)/(GN-1), dvStep = (2.0*dvSpan)/(GN-1);
                for(int i=0;i<GN;i++)
                {
                    double tb = w - tbSpan + tbStep*i;
                    if(tb < tMin || tb > patchEnd) continue;
                    Vector3d r = vo.getRelativePositionAtUT(tb);
                    Vector3d vel = vo.getOrbitalVelocityAtUT(tb);
                    double speed = vel.magnitude;
                    double vesc = Math.Sqrt(2.0*mu/r.magnitude);
                    for(int j=0;j<GN;j++)
                    {
                        double dv = dvHoh - dvSpan + dvStep*j;
                        // Skips burns that would remove more than 90% of the speed, or that would
                        // bring the speed to within 0.05% of escape velocity or beyond, leaving an
                        // unbound path.
                        if(dv <= -0.9*speed || dv >= vesc*0.9995 - speed) continue;
                        double rp;
                        if(EvaluateBurn(scratch, r, vel, speed, tb, dv, main, target, out rp))
                        {
                            // The grid steps are stored so a hit can later be refined on a finer
                            // grid around it.
                            ChildCand c = new ChildCand { tb=tb, dv=dv, rp=rp, tbStep=tbStep, dvStep=dvStep,
                                                          hit = rp < hitRadius };
                            if(c.hit) anyHit = true;
                            cands.Add(c);
                        }
                        if(SliceDue()) yield return null;
                    }
                }
                // The window scan fills the first 35% of the progress bar.
                searchProgress = 0.35f*(k+1)/WIN;
            }
            if(cands.Count == 0)
            {
                searching = false; searchProgress = 1f;
                nodeStatus = "No route to " + target.bodyName + " in the next " + windowsLooked +
                             " window(s).";
                yield break;
            }

            // direct hits first (smallest burn first), then the closest near-misses
            cands.Sort(delegate(ChildCand x, ChildCand y)
            {
                // Hits come before misses. Hits are ordered by burn size, misses by how closely
                // they pass.
                if(x.hit != y.hit) return x.hit ? -1 : 1;
                return x.hit ? Math.Abs(x.dv).CompareTo(Math.Abs(y.dv)) : x.rp.CompareTo(y.rp);
            });

            CelestialBody conflictBody = null;
            string failNote = null;
            bool accepted = false;
            double accTb = 0, accDv = 0;
            TunePlan accPlan = null;

            // Each tier widens the allowed miss distance, to 3, 6 and then 12 times the target's
            // sphere of influence.
            double[] tierMul = { 3.0, 6.0, 12.0 };
            List<ChildCand> tried = new List<ChildCand>();
            for(int tier=0; tier<tierMul.Length && !accepted; tier++)
            {
                double missLimit = tierMul[tier]*target.sphereOfInfluence;
                List<ChildCand> picked = new List<ChildCand>();
                foreach(ChildCand c in cands)
                {
                    bool allowed = c.hit || (c.rp - 1e13) <= missLimit;
                    // Candidates already tried in an earlier tier are skipped.
                    if(!allowed || tried.Contains(c)) continue;
                    // Candidates within 90 s and 25 m/s of one already picked count as duplicates.
                    // Each tier picks at most ten.
                    bool dup = false;
                    foreach(ChildCand p in picked)
                        if(Math.Abs(p.tb - c.tb) < 90.0 && Math.Abs(p.dv - c.dv) < 25.0) { dup = true; break; }
                    if(dup) continue;
                    picked.Add(c);
                    if(picked.Count >= 10) break;
                }
                tried.AddRange(picked);

                for(int ci=0; ci<picked.Count && !accepted; ci++)
                {
                    ChildCand pc = picked[ci];
                    double ctb = pc.tb, cdv = pc.dv;
                    searchProgress = 0.35f + 0.65f*ci/picked.Count;

                    if(pc.hit)
                    {
                        // refine a hit: try nearby burn times and sizes and
                        // keep the smallest burn that still hits the target.
                        for(int ra=-4; ra<=4; ra++)
                        {
                            // The refinement uses a 9 × 9 grid in quarter steps over ±1 grid step.
                            // Example: with tbStep = 18 s, times run from −18 s to +18 s in 4.5 s
                            // steps.
                            double rtb = pc.tb + pc.tbStep*ra/4.0;
                            if(rtb < tMin || rtb > patchEnd) continue;
                            Vector3d rr0 = vo.getRelativePositionAtUT(rtb);
                            Vector3d vv0 = vo.getOrbitalVelocityAtUT(rtb);
                            double sp0 = vv0.magnitude;
                            double vesc0 = Math.Sqrt(2.0*mu/rr0.magnitude);
                            for(int rb=-4; rb<=4; rb++)
                            {
                                double rdv = pc.dv + pc.dvStep*rb/4.0;
                                if(rdv <= -0.9*sp0 || rdv >= vesc0*0.9995 - sp0) continue;
                                double rp2;
                                // cdv starts at the grid value, so only a strictly smaller burn
                                // that still hits replaces it.
                                if(EvaluateBurn(scratch, rr0, vv0, sp0, rtb, rdv, main, target, out rp2) &&
                                   rp2 < hitRadius &&
                                   Math.Abs(rdv) < Math.Abs(cdv))
                                { cdv = rdv; ctb = rtb; }
                                if(SliceDue()) yield return null;
                            }
                        }
                    }

                    Vector3d rB = vo.getRelativePositionAtUT(ctb);
                    Vector3d vB = vo.getOrbitalVelocityAtUT(ctb);
                    double spB = vB.magnitude;
                    // The burn scales the velocity along its own direction, so the new speed is
                    // spB + cdv.
                    pre.UpdateFromStateVectors(rB, vB*(1.0 + cdv/spB), main, ctb);
                    // Only closed orbits can be analysed, so unbound or invalid results drop the
                    // candidate.
                    if(pre.eccentricity >= 1.0 || pre.period <= 0 || double.IsNaN(pre.period)) continue;

                    // The approach is searched from the burn until 62% of the new orbit's period
                    // has passed.
                    Approach ap1 = AnalyzeApproach(pre, target, ctb, ctb + pre.period*0.62, hyp1);
                    if(!ap1.enters && ap1.dCa > missLimit) continue;

                    if(!fullPlan && !ap1.enters)
                    {
                        failNote = "A transfer-only burn can't reach " + target.bodyName +
                                   " (the path misses its sphere of influence). Try FULL MANEUVER.";
                        continue;
                    }
                    // Checks run up to sphere entry, or, for a miss, to slightly before closest
                    // approach (3% of the burn-to-approach time earlier).
                    double tEnd1 = ap1.enters ? ap1.tEntry : (ap1.tCa - 0.03*(ap1.tCa - ctb));
                    // SoiConflict returns a body whose sphere the path crosses on the way. The
                    // last conflict found is reported if nothing is accepted.
                    CelestialBody c1 = SoiConflict(pre, main, ctb, tEnd1, target, null);
                    if(c1 != null) { conflictBody = c1; continue; }

                    TunePlan plan = null;          // stays null for transfer-only mode
                    if(fullPlan)
                    {
                        double span1 = tEnd1 - ctb;
                        // The tune burns need a window of at least 300 s after the burn.
                        if(span1 < 300.0) { failNote = "Too little time between the burn and the encounter for the fine-tune burns."; continue; }
                        AimJob job = new AimJob();
                        job.path = pre; job.scratch = scratch; job.post = post; job.hyp = hyp2;
                        job.parent = main; job.target = target; job.nRef = nRef;
                        job.tCa = ap1.tCa;
                        TunePlan[] res = { null };
                        // The tune window is trimmed at both ends. Example: span1 = 100000 s
                        // starts it 1000 s after the burn and ends it 200 s before tEnd1.
                        IEnumerator pn = PlanNodes(job, ctb + Math.Max(60.0, 0.01*span1),
                                                   tEnd1 - Math.Max(60.0, 0.002*span1), res);
                        while(pn.MoveNext()) yield return null;
                        plan = res[0];
                        if(plan == null) { failNote = "No equatorial approach found for the fine-tune burns."; continue; }

                        // mid receives the orbit after the plane burn and post the orbit after the
                        // aim burn. Each leg is checked for conflicts below.
                        BuildPostOrbits(pre, plan, main, mid, post);
                        if(plan.hasPlane)
                        {
                            CelestialBody c2 = SoiConflict(mid, main, plan.tPlane, plan.tn, target, null);
                            if(c2 != null) { conflictBody = c2; continue; }
                        }
                        // The check after the aim burn looks at least 600 s past it, or 1.5 times
                        // the original time left until tEnd1.
                        double tEndP = plan.tn + Math.Max(600.0, (tEnd1 - plan.tn)*1.5);
                        Approach ap2 = AnalyzeApproach(post, target, plan.tn, tEndP, hyp2);
                        if(!ap2.enters) { failNote = "The path after the fine-tune burns misses " + target.bodyName + "."; continue; }
                        CelestialBody c3 = SoiConflict(post, main, plan.tn, ap2.tEntry, target, null);
                        if(c3 != null) { conflictBody = c3; continue; }
                        // The hyperbola inside the target's sphere is checked from entry to
                        // closest approach, over at least 1 s.
                        CelestialBody c4 = SoiConflict(hyp2, target, ap2.tEntry, Math.Max(ap2.tCa, ap2.tEntry+1.0), null, null);
                        if(c4 != null) { conflictBody = c4; continue; }
                    }

                    // The first candidate that passes every check is accepted, and this ends both
                    // loops.
                    accepted = true; accTb = ctb; accDv = cdv; accPlan = plan;
                }
            }

            if(!accepted)
            {
                searching = false; searchProgress = 1f;
                // A sphere conflict is reported first, then the last failure note, then a generic
                // message.
                nodeStatus = conflictBody != null
                    ? ("No clean route to " + target.bodyName + ": every option crosses the sphere of influence of " + conflictBody.bodyName + ".")
                    : (failNote ?? ("No equatorial route to " + target.bodyName + " found."));
                UnityEngine.Debug.Log("[TransferWarp] " + nodeStatus);
                yield break;
            }
            // Only the main body and the target count as expected, so CreateNodes warns about any
            // other body in the game's path.
            List<CelestialBody> expected = new List<CelestialBody> { main, target };
            IEnumerator cn = CreateNodes(v, target, accTb, accDv, accPlan, expected);
            while(cn.MoveNext()) yield return null;
        }

        // ------------------------------------------------------------------ planet plans
        void StartPlanetPlan(CelestialBody origin, CelestialBody target, bool full)
        {
            // As with StartChildPlan, requests are ignored while a search runs or outside flight.
            if(searching || !InFlight) return;
            fullPlan = full;
            Vessel v = FlightGlobals.ActiveVessel;
            if(v.patchedConicSolver == null) { nodeStatus = "Can't create nodes: upgrade the Tracking Station (patched conics)."; return; }
            if(PlanetPlanUnavailable(v) != null) return;   // the greyed button shows the reason
            ClearResults();
            searchBody = target.bodyName;
            // From here the work is handed to PlanSiblingRoutine as a coroutine.
            StartCoroutine(PlanSiblingRoutine(v, origin, target));
        }
    }
}
