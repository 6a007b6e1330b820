/*
 * Appends to A, T, RA, RT and K, for one node, the entries that link the node's degrees of freedom
 * to a new block of Q-cone columns and, when needed, F-cone columns. The first call, seen by an
 * empty posRef, acts as the reference. It writes into T and RT at the rows stsPos + dofSts[dof],
 * records its column starts in posRef, and leaves negated coefficient copies in DRef, RRef and
 * IRef. Later calls read those records and write rows into A at AnumRow, which is passed by ref so
 * consecutive calls fill consecutive rows. Both switch cases run the same steps; only the Q block
 * width and the rotational entries differ.
 */
using Telmeza.Fem;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telmeza.Transform
{
     /// <summary>
     /// Rigid transformations to a deformable body to respect the KKT stationarity condition, primarily the stress law, between two neighbouring nodes.
     /// </summary>
     public static partial class Transforms
     {
          ///<summary>Create the transformation matrix between degrees of freedom.</summary>
          public static void TransformConeDP(Dictionary<Conic.ECone, Conic.Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, double? k, double? kk, double M,
               Dictionary<Conic.ECone, CoordList> A, Dictionary<int, double> RA,
               Dictionary<Conic.ECone, CoordList> T, Dictionary<int, double> RT,
               Dictionary<Conic.ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef, Dictionary<Conic.ECone, Dictionary<EFEDof, double>> RRef, Dictionary<Conic.ECone, Dictionary<EFEDof, double>> IRef,
               ref int AnumRow, int stsPos,
               Dictionary<Conic.ECone, int> posRef, Dictionary<EFEDof, int> dofSts, List<EFEDof> dofLst, Dictionary<EFEDof, double> dofOfs = null)
          {
               // An empty posRef marks the reference call, because posRef is only filled at the
               // end of a reference call. That call writes into T and RT and stores reference
               // data. Every later call writes difference rows into A instead.
               bool bNrm = posRef.Count == 0;
               // The constant term comes from k if it is set, otherwise from kk times M, otherwise
               // it is 0. For example, k = null, kk = 0.5 and M = 4 give trcCof = 2.
               double trcCof = k.HasValue ? (double)k : kk.HasValue ? (double)kk * M : 0;
               // This is used as the Rot coefficient only when Rot is in dofLst, and it is 1 when
               // Rot is absent. With Rot present, k = 2 gives 2; k = null with kk set gives M;
               // both null give 1.
               double slkCof = dofLst.Contains(EFEDof.Rot) ? k.HasValue ? (double)k : kk.HasValue ? M : 1 : 1;
               // For each degree of freedom, these map a column offset to a coefficient. Offsets
               // are relative and are later shifted by trcPos or slkPos when they are written into
               // A or T.
               Dictionary<EFEDof, Dictionary<int, double>> DMap = new Dictionary<EFEDof, Dictionary<int, double>>(), DTrn = new Dictionary<EFEDof, Dictionary<int, double>>();
               // These hold per-degree-of-freedom constant terms. They are written to RA or RT and
               // kept in RRef for later calls.
               Dictionary<EFEDof, double> RMap = new Dictionary<EFEDof, double>(), RSts = new Dictionary<EFEDof, double>();
               int prbOrd, trcPos, dofNum, slkPos;
               // Values other than the four listed match no case, so for them the method returns
               // with nothing changed, AnumRow included.
               switch (prbSts)
               {
                    case EDimensionality.OneD:
                    case EDimensionality.TwoD:
                    case EDimensionality.ThreeD:
                         // This is the width of the Q block added for this node. It decides how
                         // many columns are reserved and, in the non-replace path, how many rows
                         // AnumRow advances.
                         prbOrd = 5;
                         // The new Q block starts right after the last one. For example, Pos = [0,
                         // 5] and Con = [5, 5] give trcPos = 10; an empty list gives 0. K must
                         // contain Q and F, or the indexer throws.
                         trcPos = K[Conic.ECone.Q].Pos.Count > 0 ? K[Conic.ECone.Q].Pos.Last() + K[Conic.ECone.Q].Con.Last() : 0;
                         // In the replace path there is one F column when |M| < 0.01 and none
                         // otherwise. Without replace, the reference call reserves one F column
                         // per entry of dofSts, and later calls reserve none.
                         dofNum = replace ? Math.Abs(M) < 1e-2 ? 1 : 0 : (bNrm ? dofSts.Count : 0);
                         // In the replace or reference path, the F block starts after the last F
                         // block. In a later non-replace call, only the last block's start is
                         // taken, so that call's columns slkPos + dofSts[dof] fall inside the
                         // block already reserved.
                         slkPos = K[Conic.ECone.F].Pos.Count > 0 ? K[Conic.ECone.F].Pos.Last() + (replace || bNrm ? K[Conic.ECone.F].Con.Last() : 0) : 0;
                         // The replace path builds the sparse maps first and then writes them
                         // either into T (reference) or as one A row per degree of freedom (later
                         // calls).
                         if (replace)
                         {
                              int obj = 0;
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   // The Rot slack takes the next F column and widens the block by
                                   // one. With M = 0, dofNum goes from 1 to 2 and obj = 1; with M
                                   // = 5, it goes from 0 to 1 and obj = 0.
                                   obj = dofNum++;
                              }
                              // Every entry of dofLst gets an empty map. The unconditional writes
                              // below to TX, TY, TZ and Rx therefore need all four in dofLst, or a
                              // KeyNotFoundException follows.
                              foreach (EFEDof dofIdx in dofLst)
                              {
                                   DTrn[dofIdx] = new Dictionary<int, double>();
                                   DMap[dofIdx] = new Dictionary<int, double>();
                              }
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   // The Rot entry has a unit coefficient in its own slack column
                                   // obj. In the large-M branch the translations also write into
                                   // that column.
                                   DTrn[EFEDof.Rot][obj] = 1;
                              }
                              // These are fixed coefficients: the first is used for the
                              // translation columns and the second for the Rx column.
                              double sqrMdzTrc = 0.816496580927726, sqrMdzDir = 0.5773502691896257;
                              // The same 0.01 threshold set dofNum above. So this branch has no
                              // base F column, and the small-M branch has exactly one, at slkPos.
                              if (Math.Abs(M) >= 1e-2)
                              {
                                   // For example, M = 2 gives val = -0.5 and M = -4 gives 0.25.
                                   // The threshold keeps M away from zero here.
                                   double val = -1.0 / M;
                                   double cof = 0.4714045207910317;
                                   // All three translations share column 0 with coefficient val.
                                   // In columns 1 to 3, each translation has +cof in one column
                                   // and -cof in the next, cyclically: TX uses 1 and 2, TY uses 2
                                   // and 3, TZ uses 3 and 1. So each of those columns sums to zero
                                   // over the three.
                                   DMap[EFEDof.TX][0] = val;
                                   DMap[EFEDof.TY][0] = val;
                                   DMap[EFEDof.TZ][0] = val;
                                   DMap[EFEDof.TX][1] = cof;
                                   DMap[EFEDof.TX][2] = -cof;
                                   DMap[EFEDof.TY][2] = cof;
                                   DMap[EFEDof.TY][3] = -cof;
                                   DMap[EFEDof.TZ][3] = cof;
                                   DMap[EFEDof.TZ][1] = -cof;
                                   // Rx is the only entry in Q column 4.
                                   DMap[EFEDof.Rx][4] = sqrMdzDir;
                                   // With Rot present, the val term becomes a coefficient on the
                                   // Rot slack column. Without Rot, it becomes a constant in RSts
                                   // scaled by trcCof.
                                   if (dofLst.Contains(EFEDof.Rot))
                                   {
                                        // For example, val = -0.5 and slkCof = 2 give -1 in column
                                        // obj for each translation.
                                        DTrn[EFEDof.TX][obj] = val * slkCof;
                                        DTrn[EFEDof.TY][obj] = val * slkCof;
                                        DTrn[EFEDof.TZ][obj] = val * slkCof;
                                   }
                                   else
                                   {
                                        // For example, val = -0.5 and trcCof = 3 store -1.5 for
                                        // each translation.
                                        RSts[EFEDof.TX] = val * trcCof;
                                        RSts[EFEDof.TY] = val * trcCof;
                                        RSts[EFEDof.TZ] = val * trcCof;
                                   }
                                   // Offsets are subtracted from any existing constant, or stored
                                   // negated if none exists. For example, RSts[TX] = -1.5 and
                                   // dofOfs[TX] = 0.2 give -1.7. Degrees of freedom outside dofLst
                                   // can gain entries this way.
                                   if (dofOfs != null)
                                   {
                                        foreach (EFEDof dofIdx in dofOfs.Keys)
                                        {
                                             RSts[dofIdx] = RSts.ContainsKey(dofIdx) ? RSts[dofIdx] - dofOfs[dofIdx] : -dofOfs[dofIdx];
                                        }
                                   }
                              }
                              else
                              {
                                   // Here dofNum was 1, so F column 0 at slkPos exists, and each
                                   // translation gets coefficient 1 there.
                                   DTrn[EFEDof.TX][0] = 1;
                                   DTrn[EFEDof.TY][0] = 1;
                                   DTrn[EFEDof.TZ][0] = 1;
                                   // Each translation gets its own Q column (1, 2 or 3) with the
                                   // same coefficient. Q column 0 is left for the extra A row
                                   // below.
                                   DMap[EFEDof.TX][1] = sqrMdzTrc;
                                   DMap[EFEDof.TY][2] = sqrMdzTrc;
                                   DMap[EFEDof.TZ][3] = sqrMdzTrc;
                                   DMap[EFEDof.Rx][4] = sqrMdzDir;
                                   // This single A row links Q column trcPos (coefficient 1) with
                                   // F column slkPos (coefficient M). It adds either the Rot slack
                                   // term or the trcCof constant, then advances AnumRow by one.
                                   A[Conic.ECone.Q].Add(1, AnumRow, trcPos, 0, false);
                                   A[Conic.ECone.F].Add(M, AnumRow, slkPos, 0, false);
                                   if (dofOfs != null)
                                   {
                                        foreach (EFEDof dofIdx in dofOfs.Keys)
                                        {
                                             RSts[dofIdx] = RSts.ContainsKey(dofIdx) ? RSts[dofIdx] - dofOfs[dofIdx] : -dofOfs[dofIdx];
                                        }
                                   }
                                   if (dofLst.Contains(EFEDof.Rot))
                                   {
                                        // obj is 1 in this branch because dofNum was 1 before the
                                        // increment, so the Rot slack sits at slkPos + 1.
                                        A[Conic.ECone.F].Add(-slkCof, AnumRow, slkPos + obj, 0, false);
                                   }
                                   else
                                   {
                                        Vec.Add(RA, trcCof, AnumRow, 0, true);
                                   }
                                   // The next write to A uses a fresh row, whichever path follows.
                                   AnumRow++;
                              }
                              // In the reference call, the maps go into T at the node's rows
                              // stsPos + dofSts[dof]. Negated copies are stored so that later
                              // nodes can cancel against them.
                              if (bNrm)
                              {
                                   foreach (EFEDof dofIdx in DTrn.Keys)
                                   {
                                        if (dofIdx != EFEDof.Rot)
                                        {
                                             // Rot is left out of T here and written after this
                                             // branch, at slkPos with its own row.
                                             T[Conic.ECone.F].Add(DTrn[dofIdx], stsPos + dofSts[dofIdx], slkPos, 1e-16, 1, 1, true);
                                        }
                                        // DRef is filled only for cone kinds the caller has
                                        // already added as keys. Without them, later calls add no
                                        // reference coefficients to their rows.
                                        if (DRef.ContainsKey(Conic.ECone.F))
                                        {
                                             DRef[Conic.ECone.F][dofIdx] = new Dictionary<int, double>();
                                             foreach (int dofIdy in DTrn[dofIdx].Keys)
                                             {
                                                  DRef[Conic.ECone.F][dofIdx][dofIdy] = -DTrn[dofIdx][dofIdy];
                                             }
                                        }
                                   }
                                   foreach (EFEDof dofIdx in DMap.Keys)
                                   {
                                        if (dofIdx != EFEDof.Rot)
                                        {
                                             // Q coefficients are shifted to trcPos, so the
                                             // offsets 0 to 4 land in this node's Q block.
                                             T[Conic.ECone.Q].Add(DMap[dofIdx], stsPos + dofSts[dofIdx], trcPos, 1e-16, 1, 1, true);
                                        }
                                        if (DRef.ContainsKey(Conic.ECone.Q))
                                        {
                                             DRef[Conic.ECone.Q][dofIdx] = new Dictionary<int, double>();
                                             foreach (int dofIdy in DMap[dofIdx].Keys)
                                             {
                                                  DRef[Conic.ECone.Q][dofIdx][dofIdy] = -DMap[dofIdx][dofIdy];
                                             }
                                        }
                                   }
                                   // Each constant goes to the row of its degree of freedom, so
                                   // dofSts needs an entry for every key of RSts, including keys
                                   // that came only from dofOfs.
                                   foreach (EFEDof dofIdx in RSts.Keys)
                                   {
                                        Vec.Add(RT, RSts[dofIdx], stsPos + dofSts[dofIdx], 0, true);
                                   }
                                   // RRef[Q] holds this same dictionary object, and later calls
                                   // read it to subtract the reference constants.
                                   RRef[Conic.ECone.Q] = RSts;
                              }
                              else
                              {
                                   // Each later call writes one A row per non-Rot degree of
                                   // freedom. The row carries this node's coefficients, the
                                   // negated reference coefficients at the reference columns, and
                                   // the reference constant added with its sign flipped.
                                   foreach (EFEDof dofIdx in dofLst.Where(dof => dof != EFEDof.Rot))
                                   {
                                        if (DTrn.ContainsKey(dofIdx))
                                        {
                                             A[Conic.ECone.F].Add(DTrn[dofIdx], AnumRow, slkPos, 1e-16, 1, 1, false);
                                        }
                                        if (DMap.ContainsKey(dofIdx))
                                        {
                                             A[Conic.ECone.Q].Add(DMap[dofIdx], AnumRow, trcPos, 1e-16, 1, 1, false);
                                        }
                                        if (RSts.ContainsKey(dofIdx))
                                        {
                                             Vec.Add(RA, RSts[dofIdx], AnumRow, 0, true);
                                        }
                                        foreach (Conic.ECone coType in DRef.Keys)
                                        {
                                             if (DRef[coType].ContainsKey(dofIdx))
                                             {
                                                  // The stored reference coefficients are shifted by
                                                  // the reference call's column starts. posRef must
                                                  // therefore hold every cone kind that is a key of
                                                  // DRef, and the reference call sets only F and Q.
                                                  A[coType].Add(DRef[coType][dofIdx], AnumRow, posRef[coType], 1e-16, 1, 1, false);
                                             }
                                        }
                                        foreach (Conic.ECone coType in RRef.Keys)
                                        {
                                             if (RRef[coType].ContainsKey(dofIdx))
                                             {
                                                  // Because this subtracts the reference constant, the
                                                  // row carries the difference between this node's
                                                  // constant and the reference node's.
                                                  Vec.Add(RA, -RRef[coType][dofIdx], AnumRow, 0, false);
                                             }
                                        }
                                        // One row per non-Rot degree of freedom; for example, four
                                        // of them add four rows.
                                        AnumRow++;
                                   }
                              }
                              // Rot is written into T in both reference and later calls, always at
                              // the node's Rot row and the slack block start slkPos. DRef[F][Rot]
                              // is then rewritten with the negated Rot map.
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   T[Conic.ECone.F].Add(DTrn[EFEDof.Rot], stsPos + dofSts[EFEDof.Rot], slkPos, 1e-16, 1, 1, true);
                                   if (DRef.ContainsKey(Conic.ECone.F))
                                   {
                                        DRef[Conic.ECone.F][EFEDof.Rot] = new Dictionary<int, double>();
                                        foreach (int dofIdx in DTrn[EFEDof.Rot].Keys)
                                        {
                                             DRef[Conic.ECone.F][EFEDof.Rot][dofIdx] = -DTrn[EFEDof.Rot][dofIdx];
                                        }
                                   }
                              }
                         }
                         else
                         {
                              // The side scale is M / 3; for example, M = 6 gives 2. The other two
                              // values are fixed coefficients for columns 1 to 3 and column 4.
                              double cofSlkTrnD = M / 3, cofSlkDir = 0.7071067811865476, sqrMdzDir = 1.7320508075688772;
                              // Each degree of freedom gets a unit entry. These are written as the
                              // diagonal link between the node's rows and its own F columns.
                              Dictionary<EFEDof, double> DChk = new Dictionary<EFEDof, double>();
                              // This vector has length prbOrd, so it spans the whole Q block when
                              // placed at trcPos.
                              double[] eVktDir = Vec.Init(new double[prbOrd], 1);
                              foreach (EFEDof dofIdx in dofLst)
                              {
                                   // Set for each entry of dofLst, including Rot. Rot is written
                                   // separately below.
                                   DChk[dofIdx] = 1;
                              }
                              foreach (EFEDof dofIdx in dofLst)
                              {
                                   DMap[dofIdx] = new Dictionary<int, double>();
                              }
                              // Column 0 holds M / 3 for each translation. In columns 1 to 3, each
                              // translation has -cofSlkDir in one column and +cofSlkDir in
                              // another: TX uses 1 and 3, TY uses 1 and 2, TZ uses 2 and 3. So
                              // each of these columns sums to zero.
                              DMap[EFEDof.TX][0] = cofSlkTrnD;
                              DMap[EFEDof.TY][0] = cofSlkTrnD;
                              DMap[EFEDof.TZ][0] = cofSlkTrnD;
                              DMap[EFEDof.TX][1] = -cofSlkDir;
                              DMap[EFEDof.TY][1] = cofSlkDir;
                              DMap[EFEDof.TY][2] = -cofSlkDir;
                              DMap[EFEDof.TZ][2] = cofSlkDir;
                              DMap[EFEDof.TX][3] = cofSlkDir;
                              DMap[EFEDof.TZ][3] = -cofSlkDir;
                              // This branch writes Rx with a negative sign, unlike the replace
                              // path. As there, dofLst must contain TX, TY, TZ and Rx.
                              DMap[EFEDof.Rx][4] = -sqrMdzDir;
                              if (dofOfs != null)
                              {
                                   foreach (EFEDof dofIdx in dofOfs.Keys)
                                   {
                                        // RMap starts empty, so it holds only the negated offsets.
                                        // For example, dofOfs[TY] = 0.3 gives RMap[TY] = -0.3.
                                        RMap[dofIdx] = RMap.ContainsKey(dofIdx) ? RMap[dofIdx] - dofOfs[dofIdx] : -dofOfs[dofIdx];
                                   }
                              }
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   // With Rot, its slack coefficient goes into offset 0 of its own
                                   // map. Without Rot, trcCof becomes a constant on the current
                                   // row.
                                   DMap[EFEDof.Rot][0] = -slkCof;
                              }
                              else
                              {
                                   Vec.Add(RA, trcCof, AnumRow, 0, true);
                              }
                              foreach (EFEDof dofIdx in DMap.Keys)
                              {
                                   // Every map is shifted to the F column of its own degree of
                                   // freedom, so dofSts must include every entry of dofLst, Rot
                                   // too.
                                   A[Conic.ECone.F].Add(DMap[dofIdx], AnumRow, slkPos + dofSts[dofIdx], 1e-16, -1, 1, false);
                              }
                              // The Q block is written in the same row group, starting at column
                              // trcPos.
                              A[Conic.ECone.Q].Add(eVktDir, AnumRow, trcPos, 0, 0, false);
                              if (bNrm)
                              {
                                   // Only the reference call links each non-Rot row to its own F
                                   // column with the unit entry, and stores -1 in IRef[F] when the
                                   // caller has created that entry.
                                   foreach (EFEDof dofIdx in DChk.Keys.Where(dof => dof != EFEDof.Rot))
                                   {
                                        T[Conic.ECone.F].Add(DChk[dofIdx], stsPos + dofSts[dofIdx], slkPos + dofSts[dofIdx], 1e-16, true);
                                        if (IRef.ContainsKey(Conic.ECone.F))
                                        {
                                             IRef[Conic.ECone.F][dofIdx] = -DChk[dofIdx];
                                        }
                                   }
                                   foreach (EFEDof dofIdx in RMap.Keys)
                                   {
                                        // These constants go to the node's rows in RT, and RRef[F]
                                        // keeps the same dictionary for later calls.
                                        Vec.Add(RT, RMap[dofIdx], stsPos + dofSts[dofIdx], 0, true);
                                   }
                                   RRef[Conic.ECone.F] = RMap;
                              }
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   // Rot gets the same unit link on its own row and column in
                                   // every call, not only the reference call.
                                   T[Conic.ECone.F].Add(DChk[EFEDof.Rot], stsPos + dofSts[EFEDof.Rot], slkPos + dofSts[EFEDof.Rot], 1e-16, true);
                                   if (IRef.ContainsKey(Conic.ECone.F))
                                   {
                                        IRef[Conic.ECone.F][EFEDof.Rot] = -DChk[EFEDof.Rot];
                                   }
                              }
                              // prbOrd rows are reserved for this node, so the next call starts
                              // after them; with prbOrd = 5, AnumRow goes up by 5.
                              AnumRow += prbOrd;
                         }
                         // Storing the column starts makes posRef non-empty, so later calls take
                         // the non-reference path and reach these columns.
                         if (bNrm)
                         {
                              posRef[Conic.ECone.F] = slkPos;
                              posRef[Conic.ECone.Q] = trcPos;
                         }
                         // A new F cone entry is added only when columns were reserved in the
                         // replace or reference path. For example, replace with M = 5 and no Rot
                         // gives dofNum = 0, so nothing is added.
                         if (dofNum > 0 && (replace || bNrm))
                         {
                              K[Conic.ECone.F].Con.Add(dofNum);
                              K[Conic.ECone.F].Pos.Add(slkPos);
                         }
                         // A Q cone entry of width prbOrd is always added, so the next call's
                         // trcPos starts right after it.
                         K[Conic.ECone.Q].Pos.Add(trcPos);
                         K[Conic.ECone.Q].Con.Add(prbOrd);
                         // The column counts only grow. For example, slkPos = 10 with dofNum = 2
                         // raises F to at least 12 columns, and trcPos = 10 with prbOrd = 5 raises
                         // Q to at least 15.
                         A[Conic.ECone.F].NumCol = Math.Max(A[Conic.ECone.F].NumCol, slkPos + dofNum);
                         A[Conic.ECone.Q].NumCol = Math.Max(A[Conic.ECone.Q].NumCol, trcPos + prbOrd);
                         // The per-node Q lists are created on first use, so each node collects
                         // one width and one start per call.
                         if (!NodCon[nod].ContainsKey(Conic.ECone.Q))
                         {
                              NodCon[nod][Conic.ECone.Q] = new List<int>();
                         }
                         if (!NodPos[nod].ContainsKey(Conic.ECone.Q))
                         {
                              NodPos[nod][Conic.ECone.Q] = new List<int>();
                         }
                         NodCon[nod][Conic.ECone.Q].Add(prbOrd);
                         NodPos[nod][Conic.ECone.Q].Add(trcPos);
                         break;
                    case EDimensionality.SixD:
                         // The Q block is 7 wide, adding columns 5 and 6 for Ry and RZ. Every step
                         // below follows the lower-dimension case, with those two extra rotational
                         // entries.
                         prbOrd = 7;
                         trcPos = K[Conic.ECone.Q].Pos.Count > 0 ? K[Conic.ECone.Q].Pos.Last() + K[Conic.ECone.Q].Con.Last() : 0;
                         // This is the same column rule as the other case: one F column for small
                         // M in replace, one per dofSts entry in a non-replace reference call,
                         // otherwise none.
                         dofNum = replace ? Math.Abs(M) < 1e-2 ? 1 : 0 : (bNrm ? dofSts.Count : 0);
                         slkPos = K[Conic.ECone.F].Pos.Count > 0 ? K[Conic.ECone.F].Pos.Last() + (replace || bNrm ? K[Conic.ECone.F].Con.Last() : 0) : 0;
                         if (replace)
                         {
                              int obj = 0;
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   // As in the other case, the Rot slack gets the next column: obj
                                   // = 1 when |M| < 0.01 and obj = 0 otherwise.
                                   obj = dofNum++;
                              }
                              // dofLst must also contain Ry and RZ, because their maps are written
                              // unconditionally below.
                              foreach (EFEDof dofIdx in dofLst)
                              {
                                   DTrn[dofIdx] = new Dictionary<int, double>();
                                   DMap[dofIdx] = new Dictionary<int, double>();
                              }
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   DTrn[EFEDof.Rot][obj] = 1;
                              }
                              double sqrMdzTrc = 0.816496580927726, sqrMdzDir = 0.5773502691896257;
                              if (Math.Abs(M) >= 1e-2)
                              {
                                   double val = -1.0 / M;
                                   double cof = 0.4714045207910317;
                                   DMap[EFEDof.TX][0] = val;
                                   DMap[EFEDof.TY][0] = val;
                                   DMap[EFEDof.TZ][0] = val;
                                   DMap[EFEDof.TX][1] = cof;
                                   DMap[EFEDof.TX][2] = -cof;
                                   DMap[EFEDof.TY][2] = cof;
                                   DMap[EFEDof.TY][3] = -cof;
                                   DMap[EFEDof.TZ][3] = cof;
                                   DMap[EFEDof.TZ][1] = -cof;
                                   // The three rotations each own one Q column, 4, 5 and 6, with
                                   // the same coefficient.
                                   DMap[EFEDof.Rx][4] = sqrMdzDir;
                                   DMap[EFEDof.Ry][5] = sqrMdzDir;
                                   DMap[EFEDof.RZ][6] = sqrMdzDir;
                                   if (dofLst.Contains(EFEDof.Rot))
                                   {
                                        DTrn[EFEDof.TX][obj] = val * slkCof;
                                        DTrn[EFEDof.TY][obj] = val * slkCof;
                                        DTrn[EFEDof.TZ][obj] = val * slkCof;
                                   }
                                   else
                                   {
                                        RSts[EFEDof.TX] = val * trcCof;
                                        RSts[EFEDof.TY] = val * trcCof;
                                        RSts[EFEDof.TZ] = val * trcCof;
                                   }
                                   if (dofOfs != null)
                                   {
                                        foreach (EFEDof dofIdx in dofOfs.Keys)
                                        {
                                             // The offset handling matches the lower-dimension
                                             // case: each offset is subtracted from any existing
                                             // constant.
                                             RSts[dofIdx] = RSts.ContainsKey(dofIdx) ? RSts[dofIdx] - dofOfs[dofIdx] : -dofOfs[dofIdx];
                                        }
                                   }
                              }
                              else
                              {
                                   DTrn[EFEDof.TX][0] = 1;
                                   DTrn[EFEDof.TY][0] = 1;
                                   DTrn[EFEDof.TZ][0] = 1;
                                   DMap[EFEDof.TX][1] = sqrMdzTrc;
                                   DMap[EFEDof.TY][2] = sqrMdzTrc;
                                   DMap[EFEDof.TZ][3] = sqrMdzTrc;
                                   DMap[EFEDof.Rx][4] = sqrMdzDir;
                                   DMap[EFEDof.Ry][5] = sqrMdzDir;
                                   DMap[EFEDof.RZ][6] = sqrMdzDir;
                                   // This is the same extra A row as the other case. Only the
                                   // row's Q column trcPos is set, even though the block here is 7
                                   // wide.
                                   A[Conic.ECone.Q].Add(1, AnumRow, trcPos, 0, false);
                                   A[Conic.ECone.F].Add(M, AnumRow, slkPos, 0, false);
                                   if (dofOfs != null)
                                   {
                                        foreach (EFEDof dofIdx in dofOfs.Keys)
                                        {
                                             RSts[dofIdx] = RSts.ContainsKey(dofIdx) ? RSts[dofIdx] - dofOfs[dofIdx] : -dofOfs[dofIdx];
                                        }
                                   }
                                   if (dofLst.Contains(EFEDof.Rot))
                                   {
                                        A[Conic.ECone.F].Add(-slkCof, AnumRow, slkPos + obj, 0, false);
                                   }
                                   else
                                   {
                                        Vec.Add(RA, trcCof, AnumRow, 0, true);
                                   }
                                   AnumRow++;
                              }
                              if (bNrm)
                              {
                                   // Rot is filtered out of this loop entirely, so DRef[F][Rot] is
                                   // set only by the Rot block after this branch.
                                   foreach (EFEDof dofIdx in DTrn.Keys.Where(dof => dof != EFEDof.Rot))
                                   {
                                        T[Conic.ECone.F].Add(DTrn[dofIdx], stsPos + dofSts[dofIdx], slkPos, 1e-16, 1, 1, true);
                                        if (DRef.ContainsKey(Conic.ECone.F))
                                        {
                                             DRef[Conic.ECone.F][dofIdx] = new Dictionary<int, double>();
                                             foreach (int dofIdy in DTrn[dofIdx].Keys)
                                             {
                                                  DRef[Conic.ECone.F][dofIdx][dofIdy] = -DTrn[dofIdx][dofIdy];
                                             }
                                        }
                                   }
                                   foreach (EFEDof dofIdx in DMap.Keys)
                                   {
                                        // Unlike the other case, this loop does not skip Rot. When
                                        // Rot is in dofLst, dofSts must therefore hold Rot for
                                        // this call.
                                        T[Conic.ECone.Q].Add(DMap[dofIdx], stsPos + dofSts[dofIdx], trcPos, 1e-16, 1, 1, true);
                                        if (DRef.ContainsKey(Conic.ECone.Q))
                                        {
                                             DRef[Conic.ECone.Q][dofIdx] = new Dictionary<int, double>();
                                             foreach (int dofIdy in DMap[dofIdx].Keys)
                                             {
                                                  DRef[Conic.ECone.Q][dofIdx][dofIdy] = -DMap[dofIdx][dofIdy];
                                             }
                                        }
                                   }
                                   foreach (EFEDof dofIdx in RSts.Keys)
                                   {
                                        Vec.Add(RT, RSts[dofIdx], stsPos + dofSts[dofIdx], 0, true);
                                   }
                                   RRef[Conic.ECone.Q] = RSts;
                              }
                              else
                              {
                                   // Later calls write one row per non-Rot degree of freedom. With
                                   // six such entries, AnumRow advances by six.
                                   foreach (EFEDof dofIdx in dofLst.Where(dof => dof != EFEDof.Rot))
                                   {
                                        if (DTrn.ContainsKey(dofIdx))
                                        {
                                             A[Conic.ECone.F].Add(DTrn[dofIdx], AnumRow, slkPos, 1e-16, 1, 1, false);
                                        }
                                        if (DMap.ContainsKey(dofIdx))
                                        {
                                             A[Conic.ECone.Q].Add(DMap[dofIdx], AnumRow, trcPos, 1e-16, 1, 1, false);
                                        }
                                        if (RSts.ContainsKey(dofIdx))
                                        {
                                             Vec.Add(RA, RSts[dofIdx], AnumRow, 0, true);
                                        }
                                        foreach (Conic.ECone coType in DRef.Keys)
                                        {
                                             if (DRef[coType].ContainsKey(dofIdx))
                                             {
                                                  // These are the reference columns recorded by the
                                                  // first call; each needs a matching posRef key.
                                                  A[coType].Add(DRef[coType][dofIdx], AnumRow, posRef[coType], 1e-16, 1, 1, false);
                                             }
                                        }
                                        foreach (Conic.ECone coType in RRef.Keys)
                                        {
                                             if (RRef[coType].ContainsKey(dofIdx))
                                             {
                                                  Vec.Add(RA, -RRef[coType][dofIdx], AnumRow, 0, false);
                                             }
                                        }
                                        AnumRow++;
                                   }
                              }
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   // Rot always goes to its own T row at slack column slkPos + obj
                                   // through the unit entry set earlier, together with any val *
                                   // slkCof entries from the translations.
                                   T[Conic.ECone.F].Add(DTrn[EFEDof.Rot], stsPos + dofSts[EFEDof.Rot], slkPos, 1e-16, 1, 1, true);
                                   if (DRef.ContainsKey(Conic.ECone.F))
                                   {
                                        DRef[Conic.ECone.F][EFEDof.Rot] = new Dictionary<int, double>();
                                        foreach (int dofIdx in DTrn[EFEDof.Rot].Keys)
                                        {
                                             DRef[Conic.ECone.F][EFEDof.Rot][dofIdx] = -DTrn[EFEDof.Rot][dofIdx];
                                        }
                                   }
                              }
                         }
                         else
                         {
                              // These coefficients are the same as in the lower-dimension
                              // non-replace path; only the vector and the rotational columns widen
                              // to 7.
                              double cofSlkTrnD = M / 3, cofSlkDir = 0.7071067811865476, sqrMdzDir = 1.7320508075688772;
                              Dictionary<EFEDof, double> DChk = new Dictionary<EFEDof, double>();
                              double[] eVktDir = Vec.Init(new double[prbOrd], 1);
                              foreach (EFEDof dofIdx in dofLst)
                              {
                                   DChk[dofIdx] = 1;
                              }
                              foreach (EFEDof dofIdx in dofLst)
                              {
                                   DMap[dofIdx] = new Dictionary<int, double>();
                              }
                              DMap[EFEDof.TX][0] = cofSlkTrnD;
                              DMap[EFEDof.TY][0] = cofSlkTrnD;
                              DMap[EFEDof.TZ][0] = cofSlkTrnD;
                              DMap[EFEDof.TX][1] = -cofSlkDir;
                              DMap[EFEDof.TY][1] = cofSlkDir;
                              DMap[EFEDof.TY][2] = -cofSlkDir;
                              DMap[EFEDof.TZ][2] = cofSlkDir;
                              DMap[EFEDof.TX][3] = cofSlkDir;
                              DMap[EFEDof.TZ][3] = -cofSlkDir;
                              // All three rotations take negative entries, each in its own column
                              // from 4 to 6.
                              DMap[EFEDof.Rx][4] = -sqrMdzDir;
                              DMap[EFEDof.Ry][5] = -sqrMdzDir;
                              DMap[EFEDof.RZ][6] = -sqrMdzDir;
                              if (dofOfs != null)
                              {
                                   foreach (EFEDof dofIdx in dofOfs.Keys)
                                   {
                                        RMap[dofIdx] = RMap.ContainsKey(dofIdx) ? RMap[dofIdx] - dofOfs[dofIdx] : -dofOfs[dofIdx];
                                   }
                              }
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   // A Rot entry in offset 0 of its map lands at F column slkPos +
                                   // dofSts[Rot].
                                   DMap[EFEDof.Rot][0] = -slkCof;
                              }
                              else
                              {
                                   Vec.Add(RA, trcCof, AnumRow, 0, true);
                              }
                              foreach (EFEDof dofIdx in DMap.Keys)
                              {
                                   // Every map, including Ry and RZ, is written at its own F
                                   // column, so dofSts must map each of them.
                                   A[Conic.ECone.F].Add(DMap[dofIdx], AnumRow, slkPos + dofSts[dofIdx], 1e-16, -1, 1, false);
                              }
                              A[Conic.ECone.Q].Add(eVktDir, AnumRow, trcPos, 0, 0, false);
                              if (bNrm)
                              {
                                   foreach (EFEDof dofIdx in DChk.Keys.Where(dof => dof != EFEDof.Rot))
                                   {
                                        // The reference call links each non-Rot row to its own F
                                        // column with a unit entry and records -1 in IRef[F] when
                                        // present.
                                        T[Conic.ECone.F].Add(DChk[dofIdx], stsPos + dofSts[dofIdx], slkPos + dofSts[dofIdx], 1e-16, true);
                                        if (IRef.ContainsKey(Conic.ECone.F))
                                        {
                                             IRef[Conic.ECone.F][dofIdx] = -DChk[dofIdx];
                                        }
                                   }
                                   foreach (EFEDof dofIdx in RMap.Keys)
                                   {
                                        Vec.Add(RT, RMap[dofIdx], stsPos + dofSts[dofIdx], 0, true);
                                   }
                                   RRef[Conic.ECone.F] = RMap;
                              }
                              if (dofLst.Contains(EFEDof.Rot))
                              {
                                   T[Conic.ECone.F].Add(DChk[EFEDof.Rot], stsPos + dofSts[EFEDof.Rot], slkPos + dofSts[EFEDof.Rot], 1e-16, true);
                                   if (IRef.ContainsKey(Conic.ECone.F))
                                   {
                                        IRef[Conic.ECone.F][EFEDof.Rot] = -DChk[EFEDof.Rot];
                                   }
                              }
                              // This reserves 7 rows for this node.
                              AnumRow += prbOrd;
                         }
                         if (bNrm)
                         {
                              // These starts are what later calls add to the stored reference
                              // coefficients.
                              posRef[Conic.ECone.F] = slkPos;
                              posRef[Conic.ECone.Q] = trcPos;
                         }
                         if (dofNum > 0 && (replace || bNrm))
                         {
                              // An F cone entry is added only when this call reserved slack
                              // columns.
                              K[Conic.ECone.F].Con.Add(dofNum);
                              K[Conic.ECone.F].Pos.Add(slkPos);
                         }
                         K[Conic.ECone.Q].Pos.Add(trcPos);
                         K[Conic.ECone.Q].Con.Add(prbOrd);
                         // For example, trcPos = 14 raises the Q column count to at least 21.
                         A[Conic.ECone.F].NumCol = Math.Max(A[Conic.ECone.F].NumCol, slkPos + dofNum);
                         A[Conic.ECone.Q].NumCol = Math.Max(A[Conic.ECone.Q].NumCol, trcPos + prbOrd);
                         if (!NodCon[nod].ContainsKey(Conic.ECone.Q))
                         {
                              NodCon[nod][Conic.ECone.Q] = new List<int>();
                         }
                         if (!NodPos[nod].ContainsKey(Conic.ECone.Q))
                         {
                              NodPos[nod][Conic.ECone.Q] = new List<int>();
                         }
                         // The node's width and start are recorded, as in the other case, creating
                         // the lists on first use.
                         NodCon[nod][Conic.ECone.Q].Add(prbOrd);
                         NodPos[nod][Conic.ECone.Q].Add(trcPos);
                         break;
               }
          }
     }
}
