using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;
using Synevan.Data;
using Telmeza.Conic;
using Telmeza.Fem;

namespace Telmeza.Transform
{
  public static partial class Transforms
  {
    #region TransformPlaneMC
    /* This function transforms a plane stress condition
     * Input:
     * K - dictinary of cones in the problem
     * prbDim - the dimension of the problem
     * replace - the bool value indicates wether we intend to Replace old values or stack new
     * nod - the node affected by the plane stress condition
     * alpha - the orientation of the normal of the plane with the -Z axis
     * c - the compressive strength of the plane stress condition
     * phi - the orientation of the plane around the z axis
     * kt - the torsional strength
     * A - the sparse matrix accumulating the effect of the given condition
     * RA - the base-line RHS
     * T - the sparse matrix for linear transform from original optimization variables to the variables after replacement
     * RT - the vector for the base-line condition for the change of variables
     * DRef - the dictionary container for entries of matrices of coefficients before replacement
     * RRef - the dictionary container for entries of the vectors of coefficients before replacement
     * IRef - the dictionary container for entries of matices of coefficients before replacement when we stack
     * dfm - the dimensions of the transform contribution for each stress component affected by the condition
     * AnumRow - the current number of rows in the RHS
     * posRef - the stored positions of accounted cones
     * dofSts - the statically recognized dof
     * dofLst - the global list of dofs, subset of which could be handled in this funcion
     * */
    public static void TransformPlaneMC(Dictionary<ECone, Cone> K, int prbDim, bool replace, FENode nod, double alpha, double c, double phi, double kt,
      Dictionary<ECone, CoordList> A, Dictionary<int, double> RA, Dictionary<ECone, CoordList> T, Dictionary<int, double> RT,
      Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, Dictionary<ECone, Dictionary<EFEDof, double>> IRef,
      Int32[,] dfm, ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts, List<EFEDof> dofLst)
    {
      // Without an earlier stress cone for this node there is nothing to reference, so nothing is
      // added here: no rows, no quad-cone block and no node bookkeeping.
      if (posRef.Count == 0)
        return;

      // Both rows below use the angle phi. alpha only enters through the direction matrix.
      double sina = Math.Sin(phi);
      double cosa = Math.Cos(phi);

      //Get the matrix for transform valid for stresses contributing to plane stress
      Double[][] transMat = Stress.FormTransformMatrix(Synevan.Numeric.Extensions.DirMatrix(alpha), ECoordinateSystem.Local, prbDim, EFEDofType.Static, dofSts, dfm, includePWP: true);

      int numStrMC = 2;//The MC cone has to be 2-dimensional
      // The next free quad-cone column is the start of the last block plus its size. For example,
      // a last block at 10 with size 3 gives 13, and an empty cone starts at 0.
      int posStrMC = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;//Next available position in the quad cone

      // Vec.Init fills with 1.0 and only the first entry is overwritten, so phi = 0 gives rowPrj =
      // [1, 1] and rowMax = [0, 1].
      double[] rowPrj = Vec.Init(new double[numStrMC], 1.0);
      rowPrj[0] = cosa;
      double[] rowMax = Vec.Init(new double[numStrMC], 1.0);
      rowMax[0] = -sina;

      //Projection of the weighted direction onto the structure
      A[ECone.Q].Add(rowPrj, AnumRow, posStrMC, 0.0, 0, false);
      Vec.Add(RA, c * cosa, AnumRow, 0.0);

      // There is one constraint row per row of transMat, read from the end (prbDim = 3 reads rows
      // 2 then 1). rowMax has two entries, so transMat must have at most two rows.
      for (int i = 0; i < transMat.Length; i++)
      {
        //the coefficient for stress component reduction
        int ratPos = prbDim - i - 1;
        foreach (ECone Kt in K.Keys)
        {
          foreach (EFEDof gdofType in dofLst)
          {
            // Replace mode expands each earlier stress component through its stored column
            // coefficients (DRef) and moves its stored offset (RRef) to the right-hand side with
            // opposite sign. Stack mode has a single coefficient per dof, at posRef plus the dof
            // index.
            if (replace)
            {
              if (DRef.ContainsKey(Kt) && DRef[Kt].ContainsKey(gdofType))
              {
                foreach (int col in DRef[Kt][gdofType].Keys)
                  A[Kt].Add(DRef[Kt][gdofType][col] * rowMax[i] * transMat[ratPos][dofSts[gdofType]], AnumRow, posRef[Kt] + col, 1.0e-16, false);
              }
              if (RRef.ContainsKey(Kt) && RRef[Kt].ContainsKey(gdofType))
                Vec.Add(RA, -RRef[Kt][gdofType] * rowMax[i] * transMat[ratPos][dofSts[gdofType]], AnumRow, 0.0, false);
            }
            else if (IRef.ContainsKey(Kt) && IRef[Kt].ContainsKey(gdofType))
              A[Kt].Add(rowMax[i] * transMat[ratPos][dofSts[gdofType]] * IRef[Kt][gdofType], AnumRow, posRef[Kt] + dofSts[gdofType], 1.0e-16, false);
          }
        }
        // The row advances only after every cone and dof has added into it, so all contributions
        // for one transMat row share that row.
        ++AnumRow;
      }

      //Account for the torsional term if needed
      if (!double.IsInfinity(kt) && kt * cosa < c * sina)
      {
        //Extract the normal direction
        Dictionary<EFEDof, double> qs = new Dictionary<EFEDof, double>();
        // This is reached only for finite kt with kt·cos(phi) < c·sin(phi). The last row of
        // transMat is taken as the normal direction, and dofs whose index lies beyond that row are
        // left out.
        foreach (EFEDof dof in dofSts.Keys)
        {
          if (dofSts[dof] < transMat[prbDim - 1].Length)
            qs[dof] = transMat[prbDim - 1][dofSts[dof]];
        }
        // The plane constraint continues from the current AnumRow, after the MC rows. It works in
        // the linear cone, so the quad-cone position computed above is unaffected.
        TransformPlane(K, replace, nod, kt, qs, A, RA, T, RT, DRef, RRef, IRef, ref AnumRow, stsPos, posRef, dofSts);
      }

      // Registering the block makes the next call start its quad-cone columns after it, and NumCol
      // is grown to cover it.
      K[ECone.Q].Pos.Add(posStrMC);
      K[ECone.Q].Con.Add(numStrMC);

      A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, posStrMC + numStrMC);

      // Only the per-cone lists are created here; the per-node entries of NodCon and NodPos must
      // already exist.
      if (!NodCon[nod].ContainsKey(ECone.Q))
        NodCon[nod][ECone.Q] = new List<int>();
      if (!NodPos[nod].ContainsKey(ECone.Q))
        NodPos[nod][ECone.Q] = new List<int>();
      NodCon[nod][ECone.Q].Add(numStrMC);
      NodPos[nod][ECone.Q].Add(posStrMC);
    }
    #endregion TransformPlaneMC
    #region TransformPlane
    /* This function transforms a plane constraint to its canonical form
     * Input:
     * K - dictinary of cones in the problem
     * replace - the bool value indicates wether we intend to Replace old values or stack new
     * nod - the node affected by the plane stress condition
     * Rb - the base-line value of the condition
     * dirCos - the list of dofs supplemented with correspondent directional cosines
     * A - the sparse matrix accumulating the effect of the given condition
     * RA - the base-line RHS
     * T - the sparse matrix for linear transform from original optimization variables to the variables after replacement
     * RT - the vector for the base-line condition for the change of variables
     * DRef - the dictionary container for entries of matrices of coefficients before replacement
     * RRef - the dictionary container for entries of the vectors of coefficients before replacement
     * IRef - the dictionary container for entries of matices of coefficients before replacement when we stack
     * AnumRow - the current number of rows in the RHS
     * posRef - the stored positions of accounted cones
     * dofSts - the statically recognized dof
     * */
    public static void TransformPlane(Dictionary<ECone, Cone> K, bool replace, FENode nod, double Rb, Dictionary<EFEDof, double> dirCos,
      Dictionary<ECone, CoordList> A, Dictionary<int, double> RA, Dictionary<ECone, CoordList> T, Dictionary<int, double> RT,
      Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, Dictionary<ECone, Dictionary<EFEDof, double>> IRef,
      ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts)
    {
      // With no earlier stress cone, the plane is applied as a change of variables in T and RT and
      // no row is added. Otherwise it becomes one constraint row on the existing variables.
      bool newRep = posRef == null || posRef.Count == 0;
      int numStr = 1;//Plane constraint has only 1 dimension
      int posStr = K[ECone.L].Pos.Count > 0 ? K[ECone.L].Pos.Last() + K[ECone.L].Con.Last() : 0;//Next available position in the linear cone

      //Transform the linear cone part
      if (newRep)
      {
        foreach (EFEDof dof in dirCos.Keys)
        {
          // Each stress component becomes dirCos times the new linear variable plus Rb·dirCos. For
          // example, dirCos {0.6, 0.8} with Rb = 2 puts 1.2 and 1.6 into RT.
          T[ECone.L].Add(dirCos[dof], stsPos + dofSts[dof], posStr);
          Vec.Add(RT, Rb * dirCos[dof], stsPos + dofSts[dof]);
        }
      }
      else
      {
        //Add the linear entry stipulating the plane cut
        A[ECone.L].Add(-1.0, AnumRow, posStr, 1.0e-16, false);
        // The linear variable enters with -1, and the base-line value goes to the right-hand side
        // as -Rb.
        Vec.Add(RA, -Rb, AnumRow);
        //loop over cones and account for the contribution
        foreach (ECone Kt in K.Keys)
        {
          foreach (EFEDof dof in dirCos.Keys)
          {
            // This is the same replace/stack split as in TransformPlaneMC, weighted by dirCos.
            if (replace)
            {
              if (DRef.ContainsKey(Kt) && DRef[Kt].ContainsKey(dof))
              {
                foreach (int col in DRef[Kt][dof].Keys)
                  A[Kt].Add(DRef[Kt][dof][col] * dirCos[dof], AnumRow, posRef[Kt] + col, 1.0e-16, false);
              }
              if (RRef.ContainsKey(Kt) && RRef[Kt].ContainsKey(dof))
                Vec.Add(RA, -RRef[Kt][dof] * dirCos[dof], AnumRow, 0.0, false);
            }
            else if (IRef.ContainsKey(Kt) && IRef[Kt].ContainsKey(dof))
              A[Kt].Add(dirCos[dof] * IRef[Kt][dof], AnumRow, posRef[Kt] + dofSts[dof], 1.0e-16, false);
          }
        }
        ++AnumRow;
        // NumCol of the linear block is grown only here; the change-of-variables branch leaves A
        // untouched.
        A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, posStr + numStr);
      }
      // The block is registered in both branches so that later positions skip it.
      K[ECone.L].Pos.Add(posStr);
      K[ECone.L].Con.Add(numStr);
      if (!NodCon[nod].ContainsKey(ECone.L))
        NodCon[nod][ECone.L] = new List<int>();
      if (!NodPos[nod].ContainsKey(ECone.L))
        NodPos[nod][ECone.L] = new List<int>();
      NodCon[nod][ECone.L].Add(numStr);
      NodPos[nod][ECone.L].Add(posStr);
    }
    #endregion TransformPlane

    #region TransformPlate
    /* This function transforms plate yield condition
     * Input:
     * K - dictinary of cones in the problem
     * prbDim - the dimension of the problem
     * replace - the bool value indicates wether we intend to Replace old values or stack new
     * prbSts - the preset dimension state of the problem (for which transformation is computed)
     * nod - the node affected by the plane stress condition
     * numSts - the number of stress components affected by the condition
     * yldPar - the parameters of the plate yield condition
     * A - the sparse matrix accumulating the effect of the given condition
     * RA - the base-line RHS
     * T - the sparse matrix for linear transform from original optimization variables to the variables after replacement
     * RT - the vector for the base-line condition for the change of variables
     * AnumRow - the current number of rows in the RHS
     * */
    public static void TransformPlate(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, int numSts, Dictionary<string, double> yldPar,
      Dictionary<ECone, CoordList> A, Dictionary<int, double> RA, Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, ref int AnumRow)
    {
      int Nstr = nod.Str;
      switch (prbSts)
      {
        // Dimensionalities other than Dim_0, Dim_1 and Dim_2 add nothing.
        default:
          return;
        case EDimensionality.Dim_0:
        case EDimensionality.Dim_1:
          {
            // The type is stored as a double and cast to the enum, and a missing "type" means
            // Isotropic. "m0" and "n0" are required; a missing key throws KeyNotFoundException.
            EYieldPlate yldType = yldPar.ContainsKey("type") ? (EYieldPlate)yldPar["type"] : EYieldPlate.Isotropic;
            double m0 = yldPar["m0"];
            double n0 = yldPar["n0"];
						int rec = 0;
						int stc = 0;
						// Each strength above 1e-12 takes two linear slots: both give 4, one gives
						// 2 and none gives 0, which adds nothing. With 4, both divisors below are
						// positive.
						if(m0>1e-12)
							rec += 2;
                        if(n0>1e-12)
							rec+=2;
            int posStrL = K[ECone.L].Pos.Count > 0 ? K[ECone.L].Pos.Last() + K[ECone.L].Con.Last() : 0;//Next available position in the linear cone
            int posStrF = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;//Next available position in the interval cone
					switch(yldType)
					{
						case EYieldPlate.Isotropic:
							// With only one strength positive, the two components are handled as
							// separate module conditions at nod.Str and nod.Str + 1.
							if(rec==2)
							{
						        TransformModule(K, replace, nod, nod.Str, m0, A, RA, T, RT, ref AnumRow, false);
					            TransformModule(K, replace, nod, nod.Str + 1, n0, A, RA, T, RT, ref AnumRow, false);
						        return;
							}
							else if(rec==4)
							{
								double[,] tmpT;
								// Rows 0 and 1 of tmpT are written, so numSts must be at least 2.
								if(replace)
								{
									double[] rowPrj = new double[rec];
									tmpT = new double[numSts,rec];
									// The component at nod.Str becomes m0/2·(l1 − l0) and the next
									// one −n0/2·(l0 + l1). The rows below tie l0 + l2 = 2 and l1 +
									// l3 = 2.
									tmpT[0,0] = -m0/2.0;
									tmpT[0,1] =  m0/2.0;
									tmpT[1,0] =  -n0/2.0;
									tmpT[1,1] = -n0/2.0;
									rowPrj[0] = 1.0;
									rowPrj[1] = 1.0;
						            T[ECone.L].Add(tmpT, nod.Str, posStrL, 0.0, 1.0);
					    	        A[ECone.L].Add(1.0, AnumRow, posStrL, 0.0, false);
									A[ECone.L].Add(1.0, AnumRow, posStrL+2, 0.0, false);
						            Vec.Add(RA, 2.0, AnumRow);
									++AnumRow;
					    	        A[ECone.L].Add(1.0, AnumRow, posStrL+1, 0.0, false);
									A[ECone.L].Add(1.0, AnumRow, posStrL+3, 0.0, false);
						            Vec.Add(RA, 2.0, AnumRow);
									++AnumRow;
									K[ECone.L].Pos.Add(posStrL);
									K[ECone.L].Con.Add(rec);
									A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, posStrL + rec);
								}
								else
								{
									stc = numSts;
									double[] rowPrj = Vec.Init(new double[rec], 1.0);
									double[,] secRow = new double[rec, numSts];
									tmpT = Dense.Diagonal(new double[rec,rec], 1.0);
									double[,] tmpF = Dense.Diagonal(new double[stc,stc], 1.0);
									// The rows take all four sign combinations, each reading ±M/m0
									// ± N/n0 + l_k = 1 with its own linear slot. For example, m0 =
									// 2, n0 = 4, M = 1, N = 2 gives 0.5 + 0.5 = 1 on the first
									// row, so l0 = 0.
									secRow[0,0] =  1.0/m0;
									secRow[0,1] =  1.0/n0;
									secRow[1,0] = -1.0/m0;
									secRow[1,1] =  1.0/n0;
									secRow[2,0] = -1.0/m0;
									secRow[2,1] = -1.0/n0;
									secRow[3,0] =  1.0/m0;
									secRow[3,1] = -1.0/n0;
					    	        // The identity block replaces the components at nod.Str
					    	        // one-to-one by interval-cone variables.
					    	        T[ECone.F].Add(tmpF, nod.Str, posStrF, 0.0, 1.0);
								    K[ECone.F].Pos.Add(posStrF);
					    	        K[ECone.F].Con.Add(stc);
									A[ECone.F].Add(secRow, AnumRow, posStrF, 0.0, 1.0);
     						        A[ECone.L].Add(tmpT, AnumRow, posStrL, 0.0, 1.0);
						            Vec.Add(RA, rowPrj, AnumRow, 0.0, true, 1.0);
									// Four rows are consumed, one per sign combination.
									AnumRow += rec;
								    K[ECone.L].Pos.Add(posStrL);
								    K[ECone.L].Con.Add(rec);
								    A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, posStrF + stc);
								    A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, posStrL + rec);
									return;
								}
							}
							break;
					}
		          }
		        break;
              case EDimensionality.Dim_2:
			    // Dim_2 leaves the numSts components free.
			    TransformFree(K, nod.Str, numSts, A, T, ref AnumRow, false, null);
				break;
		  }
	    }
    #endregion TransformPlate

    #region TransformHHM
    /* This function transforms a plate yield condition to its canonical form
     * Input:
     * K - dictinary of cones in the problem
     * prbDim - the dimension of the problem
     * replace - the bool value indicates wether we intend to Replace old values or stack new
     * prbSts - the preset dimension state of the problem (for which transformation is computed)
     * nod - the node affected by the plane stress condition
     * numSts - the number of stress components affected by the condition
     * m0 - the strength parameter
     * A - the sparse matrix accumulating the effect of the given condition
     * RA - the base-line RHS
     * T - the sparse matrix for linear transform from original optimization variables to the variables after replacement
     * RT - the vector for the base-line condition for the change of variables
     * DRef - the dictionary container for entries of matrices of coefficients before replacement
     * RRef - the dictionary container for entries of the vectors of coefficients before replacement
     * IRef - the dictionary container for entries of matices of coefficients before replacement when we stack
     * AnumRow - the current number of rows in the RHS
     * posRef - the stored positions of accounted cones
     * dofSts - the statically recognized dof
     * */
    public static void TransformHHM(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, int numSts, double m0,
      Dictionary<ECone, CoordList> A, Dictionary<int, double> RA, Dictionary<ECone, CoordList> T, Dictionary<int, double> RT,
      Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, Dictionary<ECone, Dictionary<EFEDof, double>> IRef,
      ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts)
    {
      // addRows marks the first stress cone for this node. That call sets up the change of
      // variables in T and stores the references later calls read; later calls add constraint rows
      // instead.
      bool addRows = posRef.Count == 0;
      Dictionary<EFEDof, Dictionary<int, double>> TQ = new Dictionary<EFEDof, Dictionary<int, double>>();
      Dictionary<EFEDof, Dictionary<int, double>> TF = new Dictionary<EFEDof, Dictionary<int, double>>();
      Dictionary<EFEDof, double> RQ = new Dictionary<EFEDof, double>();
      Dictionary<EFEDof, double> IF = new Dictionary<EFEDof, double>();

      int numStrQ = 5; //Quad cone has 5 dimensions
      int posStrQ = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;//Next available position in the quad cone
      // Replace uses one interval column, the first stacked call opens one per dof, and later
      // stacked calls open none.
      int numStrF = replace ? 1 : (addRows ? dofSts.Count : 0);
      // When neither replace nor addRows holds, posStrF is the start of the last interval block
      // rather than the position past it. This reuses the block opened by the first stacked call.
      int posStrF = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + ((replace | addRows) ? K[ECone.F].Con.Last() : 0) : 0;//Next available position in the interval cone

      if (replace)
      {
        foreach (EFEDof dof in dofSts.Keys)
        {
          TF[dof] = new Dictionary<int, double>();
          TQ[dof] = new Dictionary<int, double>();
        }
        // Mxx, Myy and Mxy must be keys of dofSts. Their scalings √2 ≈ 1.414, √2 and √(1/3) ≈
        // 0.577 go into quad columns 1, 2 and 3.
        TQ[EFEDof.Mxx][1] = Math.Sqrt(2.0);
        TQ[EFEDof.Myy][2] = Math.Sqrt(2.0);
        TQ[EFEDof.Mxy][3] = Math.Sqrt(1.0 / 3.0);

        //Projection of the weighted direction onto the structure
        A[ECone.Q].Add(1.0, AnumRow, posStrQ, 0.0, false);
        Vec.Add(RA, m0, AnumRow, 0.0);
        A[ECone.Q].Add(1.0, AnumRow+1, posStrQ + 1, 0.0, false);
        A[ECone.Q].Add(-1.0, AnumRow+1, posStrQ + 2, 0.0, false);
        A[ECone.Q].Add(-1.0, AnumRow+1, posStrQ + 4, 0.0, false);
		AnumRow+=2;

        if (addRows)
        {
          foreach (EFEDof dof in TF.Keys)
          {
            T[ECone.F].Add(TF[dof], stsPos + dofSts[dof], posStrF, 1.0e-16, 1, 1.0, true);
            if (DRef.ContainsKey(ECone.F))
            {
              // DRef keeps the negated T entries so that later conditions can subtract this
              // expansion. It is written only when the caller already holds an entry for the cone.
              DRef[ECone.F][dof] = new Dictionary<int, double>();
              foreach (int col in TF[dof].Keys)
                DRef[ECone.F][dof][col] = -TF[dof][col];
            }
          }
          foreach (EFEDof dof in TQ.Keys)
          {
            T[ECone.Q].Add(TQ[dof], stsPos + dofSts[dof], posStrQ, 1.0e-16, 1, 1.0, true);
            if (DRef.ContainsKey(ECone.Q))
            {
              DRef[ECone.Q][dof] = new Dictionary<int, double>();
              foreach (int col in TQ[dof].Keys)
                DRef[ECone.Q][dof][col] = -TQ[dof][col];
            }
          }
          foreach (EFEDof dof in RQ.Keys)
            Vec.Add(RT, RQ[dof], stsPos + dofSts[dof], 0.0);
          // RRef keeps the same dictionary instance as RQ.
          RRef[ECone.Q] = RQ;
        }
        else
        {
          // There is one row per dof, each combining this cone's entries with the stored
          // expansions of every earlier cone at its recorded posRef column.
          foreach (EFEDof dof in dofSts.Keys)
          {
            if (TF.ContainsKey(dof))
              A[ECone.F].Add(TF[dof], AnumRow, posStrF, 1.0e-16, 1, 1.0, false);
            if (TQ.ContainsKey(dof))
              A[ECone.Q].Add(TQ[dof], AnumRow, posStrQ, 1.0e-16, 1, 1.0, false);
            if (RQ.ContainsKey(dof))
              Vec.Add(RA, RQ[dof], AnumRow, 0.0);
            foreach (ECone K1 in DRef.Keys)
            {
              if (DRef[K1].ContainsKey(dof))
                A[K1].Add(DRef[K1][dof], AnumRow, posRef[K1], 1.0e-16, 1, 1.0, false);
            }
            foreach (ECone K1 in RRef.Keys)
            {
              if (RRef[K1].ContainsKey(dof))
                Vec.Add(RA, -RRef[K1][dof], AnumRow, 0.0, false);
            }
            ++AnumRow;
          }
        }
      }
      else
      {
        Dictionary<EFEDof, double> colPrj = new Dictionary<EFEDof, double>();
        double[] rowPrj = Vec.Init(new double[numStrQ], 1.0);
        foreach (EFEDof dof in dofSts.Keys)
          IF[dof] = 1.0;

        foreach (EFEDof dof in dofSts.Keys)
          TF[dof] = new Dictionary<int, double>();

        // The stacked coefficients are the reciprocal scalings with opposite sign: −1/√2 ≈ −0.707
        // and −1/√(1/3) = −√3 ≈ −1.732. Column 4 carries (Myy − Mxx)/√2.
        TF[EFEDof.Mxx][1] = -1.0 / Math.Sqrt(2.0);
        TF[EFEDof.Myy][2] = -1.0 / Math.Sqrt(2.0);
        TF[EFEDof.Mxy][3] = -1.0 / Math.Sqrt(1.0 / 3.0);
        TF[EFEDof.Mxx][4] = -1.0 / Math.Sqrt(2.0);
        TF[EFEDof.Myy][4] = 1.0 / Math.Sqrt(2.0);
        Vec.Add(RA, m0, AnumRow, 0.0);
        foreach (EFEDof dof in TF.Keys)
          A[ECone.F].Add(TF[dof], AnumRow, posStrF + dofSts[dof], 1.0e-16, -1, 1.0, false);
        A[ECone.Q].Add(rowPrj, AnumRow, posStrQ, 0.0, 0, false);

        if (addRows)
        {
          foreach (EFEDof dof in IF.Keys)
          {
            // Each stress component maps one-to-one onto its interval column, and IRef keeps −1
            // for later conditions.
            T[ECone.F].Add(IF[dof], stsPos + dofSts[dof], posStrF + dofSts[dof], 1.0e-16);
            if (IRef.ContainsKey(ECone.F))
              IRef[ECone.F][dof] = -IF[dof];
          }
          foreach (EFEDof dof in colPrj.Keys)
            Vec.Add(RT, colPrj[dof], stsPos + dofSts[dof], 0.0);
          RRef[ECone.F] = colPrj;
        }
        // The stacked form uses five rows, one per quad-cone dimension.
        AnumRow += numStrQ;
      }

      if (addRows)
      {
        // Positions are stored only on the first call, so that later calls on the same node
        // reference this block.
        posRef[ECone.F] = posStrF;
        posRef[ECone.Q] = posStrQ;
      }
      // The interval block is registered only when it is new, matching the posStrF choice above.
      if (numStrF > 0 && (replace | addRows))
      {
        K[ECone.F].Con.Add(numStrF);
        K[ECone.F].Pos.Add(posStrF);
      }
      K[ECone.Q].Pos.Add(posStrQ);
      K[ECone.Q].Con.Add(numStrQ);
      A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, posStrF + numStrF);
      A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, posStrQ + numStrQ);
      if (!NodCon[nod].ContainsKey(ECone.Q))
        NodCon[nod][ECone.Q] = new List<int>();
      if (!NodPos[nod].ContainsKey(ECone.Q))
        NodPos[nod][ECone.Q] = new List<int>();
      NodCon[nod][ECone.Q].Add(numStrQ);
      NodPos[nod][ECone.Q].Add(posStrQ);
    }
    #endregion TransformHHM

    #region TransformShiftedCone
    /* This function transforms a shifter cone (Submodule strength x^{T}Qx+L2<=M)
     * to it canonical form.
     * Usage of this function is different from other transforms since yield
     * condition is not produced on bases of single stress cone in most cases
     * Input:
     * K - dictinary of cones in the problem
     * prbDim - the dimension of the problem
     * replace - the bool value indicates wether we intend to Replace old values or stack new
     * prbSts - the preset dimension state of the problem (for which transformation is computed)
     * nod - the node affected by the plane stress condition
     * numSts - the number of stress components affected by the condition
     * Cone - the cone on which the shieft cone is defined
     * a - the quadratic operator of the cone (Q+=L2)
     * b - the linear operator of the cone
     * A - the sparse matrix accumulating the effect of the given condition
     * RA - the base-line RHS
     * T - the sparse matrix for linear transform from original optimization variables to the variables after replacement
     * RT - the vector for the base-line condition for the change of variables
     * DRef - the dictionary container for entries of matrices of coefficients before replacement
     * RRef - the dictionary container for entries of the vectors of coefficients before replacement
     * IRef - the dictionary container for entries of matices of coefficients before replacement when we stack
     * AnumRow - the current number of rows in the RHS
     * posRef - the stored positions of accounted cones
     * dofSts - the statically recognized dof
     * */
    //The function transforms a shifted cone
    //numSts - the number of stress components affected by the condition
    public static void TransformShiftedCone(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod,
      int numSts, ECone Cone, double[] a, double[] b, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
      Dictionary<ECone, CoordList> T, Dictionary<int, double> RT,
      Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, Dictionary<ECone, Dictionary<EFEDof, double>> IRef,
      ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts)
    {
      bool addRows = posRef.Count == 0;
      Dictionary<EFEDof, double> TCone = new Dictionary<EFEDof, double>();
      Dictionary<EFEDof, double> TF = new Dictionary<EFEDof, double>();
      Dictionary<EFEDof, double> RCone = new Dictionary<EFEDof, double>();
      Dictionary<EFEDof, double> IF = new Dictionary<EFEDof, double>();

      // The cone dimension equals the dof count. a and b are indexed by the dof indices, so they
      // must be longer than the largest index.
      int numStrCone = dofSts.Count; //The cone has numSts dimensions
      int posStrCone = K[Cone].Pos.Count > 0 ? K[Cone].Pos.Last() + K[Cone].Con.Last() : 0;//Next available position in the cone
      int numStrF = replace ? 1 : (addRows ? dofSts.Count : 0);
      int posStrF = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + ((replace | addRows) ? K[ECone.F].Con.Last() : 0) : 0;//Next available position in the interval cone

      if (replace)
      {
        foreach (EFEDof dof in dofSts.Keys)
        {
          // In replace mode each component becomes a·y − b. For example, a = 2, b = 1 maps y = 1
          // to a stress of 1.
          RCone[dof] = a[dofSts[dof]];
          TF[dof] = -b[dofSts[dof]];
        }

        if (addRows)
        {
          foreach (EFEDof dof in RCone.Keys)
          {
            // IRef keeps −a, and RRef keeps −b as the same instance as TF, for later conditions.
            T[Cone].Add(RCone[dof], stsPos + dofSts[dof], posStrCone + dofSts[dof], 1.0e-16, true);
            if (IRef.ContainsKey(Cone))
              IRef[Cone][dof] = -RCone[dof];
            Vec.Add(RT, TF[dof], stsPos + dofSts[dof], 0.0);
          }
          RRef[Cone] = TF;
        }
        else
        {
          // There is one row per dof, combining this cone's coefficient with the stored single
          // coefficients (IRef) and offsets (RRef) of earlier cones.
          foreach (EFEDof dof in dofSts.Keys)
          {
            if (RCone.ContainsKey(dof))
              A[Cone].Add(RCone[dof], AnumRow, posStrCone + dofSts[dof], 1.0e-16, false);
            if (TF.ContainsKey(dof))
              Vec.Add(RA, TF[dof], AnumRow, 0.0);
            foreach (ECone K1 in IRef.Keys)
            {
              if (IRef[K1].ContainsKey(dof))
                A[K1].Add(IRef[K1][dof], AnumRow, posRef[K1] + dofSts[dof], 1.0e-16, false);
            }
            foreach (ECone K1 in RRef.Keys)
            {
              if (RRef[K1].ContainsKey(dof))
                Vec.Add(RA, -RRef[K1][dof], AnumRow, 0.0, false);
            }
            ++AnumRow;
          }
        }
      }
      else
      {
        Dictionary<EFEDof, double> colPrj = new Dictionary<EFEDof, double>();
        double[] rowPrj = Vec.Init(new double[numStrCone], 1.0);
        foreach (EFEDof dof in dofSts.Keys)
        {
          IF[dof] = 1.0;
          // The stacked form divides by a, so every used entry of a must be nonzero. For example,
          // a = 2, b = 1 gives coefficient −0.5 and right-hand side −0.5.
          TCone[dof] = -1.0 / a[dofSts[dof]];
          colPrj[dof] = -b[dofSts[dof]] / a[dofSts[dof]];
        }

        //Projection of the weighted direction onto the structure
        A[Cone].Add(rowPrj, AnumRow, posStrCone, 0.0, 0, false);
        foreach (EFEDof dof in TCone.Keys)
        {
          A[ECone.F].Add(TCone[dof], AnumRow, posStrF + dofSts[dof], 1.0e-16, false);
          Vec.Add(RA, colPrj[dof], AnumRow, 0.0);
          ++AnumRow;
        }
        if (addRows)
        {
          foreach (EFEDof dof in IF.Keys)
          {
            T[ECone.F].Add(IF[dof], stsPos + dofSts[dof], posStrF + dofSts[dof], 1.0e-16);
            if (IRef.ContainsKey(ECone.F))
              IRef[ECone.F][dof] = -IF[dof];
          }
        }
      }

      if (addRows)
      {
        // Positions are recorded only on the first call, so that later calls on this node
        // reference these blocks.
        posRef[ECone.F] = posStrF;
        posRef[Cone] = posStrCone;
      }
      if (numStrF > 0 && (replace | addRows))
      {
        K[ECone.F].Con.Add(numStrF);
        K[ECone.F].Pos.Add(posStrF);
      }
      K[Cone].Pos.Add(posStrCone);
      K[Cone].Con.Add(numStrCone);
      A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, posStrF + numStrF);
      A[Cone].NumCol = Math.Max(A[Cone].NumCol, posStrCone + numStrCone);

      if (!NodCon[nod].ContainsKey(Cone))
        NodCon[nod][Cone] = new List<int>();
      if (!NodPos[nod].ContainsKey(Cone))
        NodPos[nod][Cone] = new List<int>();
      NodCon[nod][Cone].Add(numStrCone);
      NodPos[nod][Cone].Add(posStrCone);
    }
    #endregion TransformShiftedCone
  }
}
