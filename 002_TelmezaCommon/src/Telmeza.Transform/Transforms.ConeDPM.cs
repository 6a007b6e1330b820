/*
 * Appends second-order cone constraint rows for one finite-element node's stress state in the F2
 * case, writing into the shared matrices A and T, the right-hand sides RA and RT, and the cone
 * layout in K. A call with an empty posRef is treated as the first reference for the node. It
 * records column positions and negated state blocks in posRef, DRef and IRef. Later calls read
 * those entries back to add rows tying their own cone variables to that reference. Every call
 * claims a new five-entry Q cone, and NodCon and NodPos record it for the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Data;
using Synevan.Numeric;
using Telmeza.Fem;
using Telmeza.Conic;
using Sp.Agent;
#region Main Transform Functions
namespace Telmeza.Transform
{
   public static partial class Transforms
   {
      public static void TransformConeDPM(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod,
         double sigma0, double alpha,
         Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
         Dictionary<ECone, CoordList> T, Dictionary<int, double> RT,
         Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, 
         Dictionary<ECone, Dictionary<EFEDof, double>> IRef, ref int AnumRow,
         int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts)
      {

        // An empty posRef means no reference has been recorded yet, so this call becomes the
        // reference that later calls link to.
        bool last = posRef.Count == 0;

         Dictionary<EFEDof, Dictionary<int, double>> Td = new Dictionary<EFEDof, Dictionary<int, double>>();
         Dictionary<EFEDof, Dictionary<int, double>> Tix = new Dictionary<EFEDof, Dictionary<int, double>>();
         Dictionary<EFEDof, double> Rd = new Dictionary<EFEDof, double>();
         Dictionary<EFEDof, double> Rix = new Dictionary<EFEDof, double>();

         if (prbSts == EDimensionality.F2)
         {
            int numQ = 5;
            //
            //   Conic position definition
            //
            int Qr = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
            // smartSts is non-zero only for a non-replace first call, and only then is a new F
            // block of one column per state dof reserved.
            int smartSts = replace ? 0 : last ? dofSts.Count : 0;
            // With replace or last, Fr points past the last F block; for example, Pos 20 and Con 3
            // give 23. Otherwise Fr is 20, so the state columns of the existing F block are
            // reused.
            int Fr = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + (replace || last ? K[ECone.F].Con.Last() : 0) : 0;

            //
            //   Assemble the state transform matrices
            //
            if (replace)
            {
               // Every dof in dofSts needs an entry here, and F11, F12 and F13 must be among them,
               // or the indexed writes below throw.
               foreach (var dof in dofSts.Keys)
               {
                  Tix[dof] = new Dictionary<int, double>();
                  Td[dof] = new Dictionary<int, double>();
               }

               Td[EFEDof.F11][1] = Math.Sqrt(2d);
               Td[EFEDof.F12][2] = Math.Sqrt(2d);
               Td[EFEDof.F13][3] = 1d / Math.Sqrt(3d);
               //
               //   Apex
               //
               A[ECone.Q].Add(1d, AnumRow, Qr + 0);
               A[ECone.Q].Add(Math.Sqrt(2d) * alpha, AnumRow, Qr + 1);
               A[ECone.Q].Add(Math.Sqrt(2d) * alpha, AnumRow, Qr + 2);
               Vec.Add(RA, sigma0, AnumRow);
               AnumRow++;
               //
               //   Invariant function p / e
               //
               A[ECone.Q].Add(-1d, AnumRow, Qr + 1);
               A[ECone.Q].Add(1d, AnumRow, Qr + 2);
               A[ECone.Q].Add(1d, AnumRow, Qr + 4);
               AnumRow++;

               if (last)
               {
                  foreach (var dof in Td.Keys)
                  {
                     // The state rows start at stsPos plus each dof's offset. DRef keeps the
                     // negated block so later calls can subtract this reference.
                     T[ECone.Q].Add(Td[dof], stsPos + dofSts[dof], Qr);
                     if (DRef.ContainsKey(ECone.Q))
                     {
                        DRef[ECone.Q][dof] = new Dictionary<int, double>();
                        foreach (var row in Td[dof].Keys)
                           DRef[ECone.Q][dof][row] = -Td[dof][row];
                     }
                  }

                  foreach (var dof in Rd.Keys)
                     Vec.Add(RT, Rd[dof], stsPos + dofSts[dof]);
                  RRef[ECone.Q] = Rd;
               }
               else
               {
                  foreach (var dof in dofSts.Keys)
                  {
                     // One row per dof equates this node's mapped Q entries with the stored
                     // reference blocks at their posRef columns, moving the reference constants to
                     // RA with their sign reversed.
                     if (Td.ContainsKey(dof))
                        A[ECone.Q].Add(Td[dof], AnumRow, Qr, 1e-16, 1, 1d, false);
                     if (Rd.ContainsKey(dof))
                        Vec.Add(RA, Rd[dof], AnumRow);
                     foreach (var coneKey in DRef.Keys)
                     {
                        if (DRef[coneKey].ContainsKey(dof))
                           A[coneKey].Add(DRef[coneKey][dof], AnumRow, posRef[coneKey], 1e-16, 1, 1d, false);
                     }
                     foreach (var coneKey in RRef.Keys)
                     {
                        if (RRef[coneKey].ContainsKey(dof))
                           Vec.Add(RA, -RRef[coneKey][dof], AnumRow, 0d, false);
                     }
                     AnumRow++;
                  }
               }
            }
            else
            {
               Dictionary<EFEDof, double> tTd = new Dictionary<EFEDof, double>();
               // ta is a vector of five ones matching the numQ entries of the Q cone.
               double[] ta = Vec.Init(new double[numQ], 1d);

               foreach (var dof in dofSts.Keys)
               {
                  Rix[dof] = 1d;
               }

               foreach (var dof in dofSts.Keys)
                  Tix[dof] = new Dictionary<int, double>();

               Tix[EFEDof.F11][0] = alpha;
               Tix[EFEDof.F12][0] = alpha;
               Tix[EFEDof.F11][1] = -1d / Math.Sqrt(2d);
               Tix[EFEDof.F12][2] = -1d / Math.Sqrt(2d);
               Tix[EFEDof.F13][3] = -Math.Sqrt(3d);
               Tix[EFEDof.F11][4] = -1d / Math.Sqrt(2d);
               Tix[EFEDof.F12][4] = 1d / Math.Sqrt(2d);

               //Apex
               Vec.Add(RA, sigma0, AnumRow);
               //state transform
               foreach (EFEDof dof in Tix.Keys)
               {
                  A[ECone.F].Add(Tix[dof], AnumRow, Fr + dofSts[dof], 1e-16, -1, 1d, false);
               }
               //invariant function
               A[ECone.Q].Add(ta, AnumRow, Qr, 0d, 0, false);
               if (last)
               {
                  foreach (var dof in Rix.Keys)
                  {
                     // In the first call, each state row reads its own F column with unit weight,
                     // and IRef stores the negated weight for later linking.
                     T[ECone.F].Add(Rix[dof], stsPos + dofSts[dof], Fr + dofSts[dof], 1e-16, true);
                     if (IRef.ContainsKey(ECone.F))
                        IRef[ECone.F][dof] = -Rix[dof];
                  }
                  foreach (var dof in tTd.Keys)
                     Vec.Add(RT, tTd[dof], stsPos + dofSts[dof]);
                  RRef[ECone.F] = tTd;
               }
               // Advancing by numQ keeps the next call's rows clear of the five reserved here.
               AnumRow += numQ;
            }
            if (last)
            {
               // These positions are stored only in the first call, and a non-empty posRef then
               // makes every later call take the linking path.
               posRef[ECone.F] = Fr;
               posRef[ECone.Q] = Qr;
            }
            if (smartSts > 0 && (replace || last))
            {
               K[ECone.F].Con.Add(smartSts);
               K[ECone.F].Pos.Add(Fr);
            }
            // Every call adds a new Q cone of size numQ, whatever the mode.
            K[ECone.Q].Pos.Add(Qr);
            K[ECone.Q].Con.Add(numQ);


            // The column counts only grow, so they cover the widest block written so far.
            A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, Fr
               + smartSts);
            A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, Qr + numQ);

            // NodCon[nod] and NodPos[nod] must already exist. Only the inner Q lists are created
            // here when missing.
            if (!NodCon[nod].ContainsKey(ECone.Q))
               NodCon[nod][ECone.Q] = new List<int>();
            if (!NodPos[nod].ContainsKey(ECone.Q))
               NodPos[nod][ECone.Q] = new List<int>();
            NodCon[nod][ECone.Q].Add(numQ);
            NodPos[nod][ECone.Q].Add(Qr);

         }
      }
   }
}
#endregion
