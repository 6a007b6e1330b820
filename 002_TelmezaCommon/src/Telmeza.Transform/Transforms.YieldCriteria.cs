using System.Collections.Generic;
using Telmeza.Fem;
using Telmeza.Conic;
using Synevan.Data;
using Synevan.Numeric;

namespace Telmeza.Transform {
    public static partial class Transforms {
        /// <summary>
        /// Adds one primary cone, then optional tension, compression, two plane-type (F1, F2) and
        /// "kᵇ" plane constraints; the primary branch needs "k" and "α", or "su", or else both "c"
        /// and "φ".
        /// </summary>
        public static void TransformMC(Dictionary<ECone, Cone> K, int prbDim, bool replace, Synevan.Data.EDimensionality prbSts, FENode nod,
                                       Dictionary<string, double> yldPar, Synevan.Data.Material mat, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
                                       Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, int[,] dfm, ref int AnumRow) {
            var nodStr = nod.Str;
            // Created empty on every call and shared by every cone call below, so entries never
            // carry over between nodes or between calls.
            var nodStrAdr = new Dictionary<ECone, int>() { };
            var ftnScn = prbSts;
            var matD = D[mat];
            // The per-material collections are reused across calls, so each cone list is emptied
            // before the calls below add to it; skipping this would mix in the previous node's
            // data.
            foreach (var cne in matD.Keys) matD[cne].Clear();
            var matR = R[mat];
            foreach (var cne in matR.Keys) matR[cne].Clear();
            var matI = I[mat];
            foreach (var cne in matI.Keys) matI[cne].Clear();
            var nodDfmStr = FENode.MatDof[mat][EFEDofType.Str];
            // Copies are taken because SigZZ or KapZZ may be appended below; adding to DofTrf[mat]
            // itself would change the lists seen by every later call for this material.
            var dofTrf = new List<EFEDof>(DofTrf[mat]);
            var dofCon = new List<EFEDof>(DofCon[mat]);
            var dofCmp = new List<EFEDof>(DofCmp[mat]);
            var dirCos = DirCos[mat];
            // Only in Plane or PoS problems can SigZZ be added to the primary cone's DOFs, when
            // yldPar holds "SigZZ" or "σ1-σ3 guard".
            if (prbSts == EDimensionality.Plane || prbSts == EDimensionality.PoS) {
                if (yldPar.ContainsKey("SigZZ") || yldPar.ContainsKey("σ1-σ3 guard")) dofTrf.Add(EFEDof.SigZZ);
                // The guard switches only the primary cone to _3D; the tension and compression
                // cones below still get the original prbSts.
                if (yldPar.ContainsKey("σ1-σ3 guard")) ftnScn = EDimensionality._3D;
            }
            // KapZZ is added only to the compression-cone DOFs, so it takes effect only if "kᶜ" is
            // also present.
            if (yldPar.ContainsKey("Hᶜ")) dofCmp.Add(EFEDof.KapZZ);
            // Exactly one primary cone is built, by key priority: "α" first, then "su" with a zero
            // angle argument, otherwise "c" with "φ".
            if (yldPar.ContainsKey("α")) {
                TransformConeGT(K, prbDim, replace, ftnScn, nod, yldPar["k"], yldPar["α"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            else if (yldPar.ContainsKey("su")) {
                TransformConeMC(K, prbDim, replace, ftnScn, nod, yldPar["su"], null, 0, A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            else {
                TransformConeMC(K, prbDim, replace, ftnScn, nod, yldPar["c"], null, yldPar["φ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            if (yldPar.ContainsKey("kᵗ")) {
                // Tension cone: the first strength argument is null and "kᵗ" goes in the second
                // slot; "φᵗ" must also be present.
                TransformConeMC(K, prbDim, replace, prbSts, nod, null, yldPar["kᵗ"], yldPar["φᵗ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
            if (yldPar.ContainsKey("kᶜ")) {
                // Compression cone: "kᶜ" and "φᶜ" are negated before the call, e.g. kᶜ = 200 and
                // φᶜ = 30 are passed as -200 and -30.
                TransformConeMC(K, prbDim, replace, prbSts, nod, null, -yldPar["kᶜ"], -yldPar["φᶜ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCmp);
            }
            if (yldPar.ContainsKey("c (F1)")) {
                // NaN marks "kᵗ(F1)" as absent, since a double argument cannot be null; "α (F1)"
                // and "φ (F1)" are still required.
                var kt = yldPar.ContainsKey("kᵗ(F1)") ? yldPar["kᵗ(F1)"] : double.NaN;
                // Only the plane calls receive the dfm array.
                TransformPlaneMC(K, prbDim, replace, nod, yldPar["α (F1)"], yldPar["c (F1)"], yldPar["φ (F1)"], kt, A, RA, T, RT, matD, matR, matI, dfm, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
            if (yldPar.ContainsKey("c (F2)")) {
                var kt = yldPar.ContainsKey("kᵗ(F2)") ? yldPar["kᵗ(F2)"] : double.NaN;
                // Same as the F1 block, with every key carrying the "(F2)" suffix.
                TransformPlaneMC(K, prbDim, replace, nod, yldPar["α (F2)"], yldPar["c (F2)"], yldPar["φ (F2)"], kt, A, RA, T, RT, matD, matR, matI, dfm, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
            if (yldPar.ContainsKey("kᵇ")) {
                // The plane direction is the material's DirCos[mat] and its strength is "kᵇ"; it
                // runs last, after every cone.
                TransformPlane(K, replace, nod, yldPar["kᵇ"], dirCos, A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr);
            }
        }
        /// <summary>
        /// Unlike TransformMC, the primary cone is always built with TransformConeDP and needs "k"
        /// and "M", and prbSts is never switched to _3D or extended with SigZZ.
        /// </summary>
        public static void TransformDP(Dictionary<ECone, Cone> K, int prbDim, bool replace, Synevan.Data.EDimensionality prbSts, FENode nod,
                                       Dictionary<string, double> yldPar, Synevan.Data.Material mat, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
                                       Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, ref int AnumRow) {
            var nodStr = nod.Str;
            var nodStrAdr = new Dictionary<ECone, int>() { };
            var matD = D[mat];
            foreach (var cne in matD.Keys) matD[cne].Clear();
            var matR = R[mat];
            foreach (var cne in matR.Keys) matR[cne].Clear();
            var matI = I[mat];
            foreach (var cne in matI.Keys) matI[cne].Clear();
            var nodDfmStr = FENode.MatDof[mat][EFEDofType.Str];
            var dofTrf = new List<EFEDof>(DofTrf[mat]);
            var dofCon = new List<EFEDof>(DofCon[mat]);
            var dofCmp = new List<EFEDof>(DofCmp[mat]);
            var dirCos = DirCos[mat];
            // As in TransformMC, KapZZ reaches only the compression cone's DOF list.
            if (yldPar.ContainsKey("Hᶜ")) dofCmp.Add(EFEDof.KapZZ);
            TransformConeDP(K, prbDim, replace, prbSts, nod, yldPar["k"], null, yldPar["M"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            if (yldPar.ContainsKey("kᵗ")) {
                TransformConeDP(K, prbDim, replace, prbSts, nod, null, yldPar["kᵗ"], yldPar["Mᵗ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
            if (yldPar.ContainsKey("kᶜ")) {
                // Both "kᶜ" and "Mᶜ" are negated, matching the sign rule used for the compression
                // cone in TransformMC.
                TransformConeDP(K, prbDim, replace, prbSts, nod, null, -yldPar["kᶜ"], -yldPar["Mᶜ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCmp);
            }
            if (yldPar.ContainsKey("kᵇ")) {
                TransformPlane(K, replace, nod, yldPar["kᵇ"], dirCos, A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr);
            }
        }
        /// <summary>
        /// Builds only a primary cone and an optional tension cone; there is no compression or "kᵇ"
        /// plane step.
        /// </summary>
        public static void TransformTS(Dictionary<ECone, Cone> K, int prbDim, bool replace, Synevan.Data.EDimensionality prbSts, FENode nod,
                                       Dictionary<string, double> yldPar, Synevan.Data.Material mat, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
                                       Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, ref int AnumRow) {
            var nodStr = nod.Str;
            var nodStrAdr = new Dictionary<ECone, int>() { };
            var ftnScn = prbSts;
            var matD = D[mat];
            foreach (var cne in matD.Keys) matD[cne].Clear();;
            var matR = R[mat];
            foreach (var cne in matR.Keys) matR[cne].Clear();
            var matI = I[mat];
            foreach (var cne in matI.Keys) matI[cne].Clear();
            var nodDfmStr = FENode.MatDof[mat][EFEDofType.Str];
            var dofTrf = new List<EFEDof>(DofTrf[mat]);
            var dofCon = new List<EFEDof>(DofCon[mat]);
            if (prbSts == EDimensionality.Plane || prbSts == EDimensionality.PoS) {
                // Unlike TransformMC, the presence of "α" alone also adds SigZZ in Plane or PoS
                // problems, so the GT cone below then includes it.
                if (yldPar.ContainsKey("SigZZ") || yldPar.ContainsKey("σ1-σ3 guard") || yldPar.ContainsKey("α")) dofTrf.Add(EFEDof.SigZZ);
                if (yldPar.ContainsKey("σ1-σ3 guard")) ftnScn = EDimensionality._3D;
            }
            if (yldPar.ContainsKey("α")) {
                TransformConeGT(K, prbDim, replace, ftnScn, nod, yldPar["k"], yldPar["α"], A, RA, T, RT,
                                                         matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            else {
                // Without "α", "su" is required and is used with a zero angle argument.
                TransformConeMC(K, prbDim, replace, ftnScn, nod, yldPar["su"], null, 0, A, RA, T, RT,
                                                           matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            if (yldPar.ContainsKey("kᵗ")) {
                // The tension cone keeps prbSts even when the guard switched the primary cone to
                // _3D.
                TransformConeMC(K, prbDim, replace, prbSts, nod, null, yldPar["kᵗ"], yldPar["φᵗ"], A, RA, T, RT,
                                                            matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
        }
        /// <summary>
        /// The primary cone is built only if "α" or "M" is present; with neither key, only the
        /// optional tension cone is added. "a" and "su" are always required, because kϕ is computed
        /// first.
        /// </summary>
        public static void TransformAUS(Dictionary<ECone, Cone> K, int prbDim, bool replace, Synevan.Data.EDimensionality prbSts, FENode nod,
                                        Dictionary<string, double> yldPar, Synevan.Data.Material mat, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
                                        Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, ref int AnumRow) {
            var nodStr = nod.Str;
            var nodStrAdr = new Dictionary<ECone, int>() { };
            var matD = D[mat];
            foreach (var cne in matD.Keys) matD[cne].Clear();
            var matR = R[mat];
            foreach (var cne in matR.Keys) matR[cne].Clear();
            var matI = I[mat];
            foreach (var cne in matI.Keys) matI[cne].Clear();
            var nodDfmStr = FENode.MatDof[mat][EFEDofType.Str];
            var dofTrf = new List<EFEDof>(DofTrf[mat]);
            var dofCon = new List<EFEDof>(DofCon[mat]);
            // For example a = 0.2 and su = 50 give kϕ = 10, so dirKϕ becomes {SigXX: 5, SigYY:
            // -10, SigZZ: 5}; its three entries always sum to zero.
            var kϕ = yldPar["a"] * yldPar["su"];
            // dirKϕ is passed as the extra final argument to the GT or DP primary cone only, not
            // to the tension cone.
            var dirKϕ = new Dictionary<EFEDof, double>() { { EFEDof.SigXX, 0.5 * kϕ }, { EFEDof.SigYY, -kϕ }, { EFEDof.SigZZ, 0.5 * kϕ } };
            if (yldPar.ContainsKey("α")) {
                TransformConeGT(K, prbDim, replace, prbSts, nod, yldPar["k"], yldPar["α"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf, dirKϕ);
            }
            else if (yldPar.ContainsKey("M")) {
                // Here KapZZ is added to the primary DP cone's DOFs, not to a compression list as
                // in TransformMC and TransformDP.
                if (yldPar.ContainsKey("Hᶜ")) dofTrf.Add(EFEDof.KapZZ);
                TransformConeDP(K, prbDim, replace, prbSts, nod, yldPar["k"], null, yldPar["M"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf, dirKϕ);
                // With "Hᶜ", a plane with direction {KapZZ: 1} and strength "su" follows the DP
                // cone, so both share the same nodStrAdr and the advanced AnumRow.
                if (yldPar.ContainsKey("Hᶜ")) TransformPlane(K, replace, nod, yldPar["su"], new Dictionary<EFEDof, double>() { { EFEDof.KapZZ, 1 } },
                                                                              A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr);
            }
            if (yldPar.ContainsKey("kᵗ")) {
                // The tension cone is always built as Plane, whatever prbSts is.
                TransformConeMC(K, prbDim, replace, EDimensionality.Plane, nod, null, yldPar["kᵗ"], yldPar["φᵗ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
        }
        /// <summary>
        /// Same as TransformMC without the F1 and F2 plane steps, plus extra cones read from
        /// numbered keys after the primary one.
        /// </summary>
        public static void TransformMCDynLin(Dictionary<ECone, Cone> K, int prbDim, bool replace, Synevan.Data.EDimensionality prbSts, FENode nod,
                                             Dictionary<string, double> yldPar, Synevan.Data.Material mat, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
                                             Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, ref int AnumRow) {
            var nodStr = nod.Str;
            var nodStrAdr = new Dictionary<ECone, int>() { };
            var ftnScn = prbSts;
            var matD = D[mat];
            foreach (var cne in matD.Keys) matD[cne].Clear();
            var matR = R[mat];
            foreach (var cne in matR.Keys) matR[cne].Clear();
            var matI = I[mat];
            foreach (var cne in matI.Keys) matI[cne].Clear();
            var nodDfmStr = FENode.MatDof[mat][EFEDofType.Str];
            var dofTrf = new List<EFEDof>(DofTrf[mat]);
            var dofCon = new List<EFEDof>(DofCon[mat]);
            var dofCmp = new List<EFEDof>(DofCmp[mat]);
            var dirCos = DirCos[mat];
            if (prbSts == EDimensionality.Plane || prbSts == EDimensionality.PoS) {
                if (yldPar.ContainsKey("SigZZ") || yldPar.ContainsKey("σ1-σ3 guard")) dofTrf.Add(EFEDof.SigZZ);
                if (yldPar.ContainsKey("σ1-σ3 guard")) ftnScn = EDimensionality._3D;
            }
            if (yldPar.ContainsKey("Hᶜ")) dofCmp.Add(EFEDof.KapZZ);
            if (yldPar.ContainsKey("α")) {
                TransformConeGT(K, prbDim, replace, ftnScn, nod, yldPar["k"], yldPar["α"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            else if (yldPar.ContainsKey("su")) {
                TransformConeMC(K, prbDim, replace, ftnScn, nod, yldPar["su"], null, 0, A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            else {
                TransformConeMC(K, prbDim, replace, ftnScn, nod, yldPar["c"], null, yldPar["φ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            // The count is a double read from "numMC" and compared with i, so it counts the
            // primary cone: numMC = 3 runs i = 1 and 2, reading "c1", "φ1", "c2" and "φ2"; numMC
            // of 1 or less adds none.
            for (var i = 1; i < yldPar["numMC"]; i++) {
                // The extra cones use dofCon and the unswitched prbSts, not the primary cone's
                // dofTrf or ftnScn.
                TransformConeMC(K, prbDim, replace, prbSts, nod, yldPar["c" + i.ToString()], null, yldPar["φ" + i.ToString()], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
            if (yldPar.ContainsKey("kᵗ")) {
                TransformConeMC(K, prbDim, replace, prbSts, nod, null, yldPar["kᵗ"], yldPar["φᵗ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
            if (yldPar.ContainsKey("kᶜ")) {
                TransformConeMC(K, prbDim, replace, prbSts, nod, null, -yldPar["kᶜ"], -yldPar["φᶜ"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCmp);
            }
            if (yldPar.ContainsKey("kᵇ")) {
                TransformPlane(K, replace, nod, yldPar["kᵇ"], dirCos, A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr);
            }
        }
        /// <summary>
        /// Same as TransformDP, plus extra DP cones read from numbered keys right after the primary
        /// one.
        /// </summary>
        public static void TransformDPDynLin(Dictionary<ECone, Cone> K, int prbDim, bool replace, Synevan.Data.EDimensionality prbSts, FENode nod,
                                             Dictionary<string, double> yldPar, Synevan.Data.Material mat, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
                                             Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, ref int AnumRow) {
            var nodStr = nod.Str;
            var nodStrAdr = new Dictionary<ECone, int>() { };
            var matD = D[mat];
            foreach (var cne in matD.Keys) matD[cne].Clear();
            var matR = R[mat];
            foreach (var cne in matR.Keys) matR[cne].Clear();
            var matI = I[mat];
            foreach (var cne in matI.Keys) matI[cne].Clear();
            var nodDfmStr = FENode.MatDof[mat][EFEDofType.Str];
            var dofTrf = new List<EFEDof>(DofTrf[mat]);
            var dofCon = new List<EFEDof>(DofCon[mat]);
            var dofCmp = new List<EFEDof>(DofCmp[mat]);
            var dirCos = DirCos[mat];
            if (yldPar.ContainsKey("Hᶜ")) dofCmp.Add(EFEDof.KapZZ);
            TransformConeDP(K, prbDim, replace, prbSts, nod, yldPar["k"], null, yldPar["M"], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            // With numDP = 3 the loop runs i = 1 and 2, reading "k1", "M1", "k2" and "M2"; unlike
            // TransformMCDynLin, these extra cones use dofTrf.
            for (var i = 1; i < yldPar["numDP"]; i++) {
                TransformConeDP(K, prbDim, replace, prbSts, nod, yldPar["k" + i.ToString()], null, yldPar["M" + i.ToString()], A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofTrf);
            }
            if (yldPar.ContainsKey("kᵗ")) {
                TransformConeDP(K, prbDim, replace, prbSts, nod, null, yldPar["kᵗ"], yldPar["Mᵗ"], A, RA, T, RT,
                                                            matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCon);
            }
            if (yldPar.ContainsKey("kᶜ")) {
                // The negated "kᶜ" and "Mᶜ" use dofCmp, which holds KapZZ when "Hᶜ" was present.
                TransformConeDP(K, prbDim, replace, prbSts, nod, null, -yldPar["kᶜ"], -yldPar["Mᶜ"], A, RA, T, RT,
                                                               matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr, dofCmp);
            }
            if (yldPar.ContainsKey("kᵇ")) {
                TransformPlane(K, replace, nod, yldPar["kᵇ"], dirCos, A, RA, T, RT, matD, matR, matI, ref AnumRow, nodStr, nodStrAdr, nodDfmStr);
            }
        }
    }
}
