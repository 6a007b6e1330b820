using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;

using Telmeza.Conic;
using Synevan.Data;
using Telmeza.Fem;
using Sp.Agent;
using Synevan.Shapes;
using Synevan.Localize;

namespace Telmeza.Transform
{
	public static partial class Transforms
	{
		#region UpdateConeMC
		/// <summary>
		/// Update the DP and SOC constraints in order to replace an undrained clay
		/// with a metallic surface:
		/// 
		/// <para>N-P-Tu = 0</para>
		/// <para>Tu.Cosφ - c.Cosφ = 0 or Tu.Cosφ - k.Sinφ = 0.</para>
		/// <para>In case of a 3D problem: Tzz.Cosφ - c.Cosφ = 0 or Tzz.Cosφ - k.Sinφ = 0.</para>
		/// 
		/// <para>If we have a plane strain problem:</para>
		/// <para>p.Sinφ + N - Tu = 0</para>
		/// <para>(p-c).Cosφ + M + Q = 0</para>
		/// 
		/// <para>If the sinφ is zero we have:</para>
		/// <para>p + 1/2.(F1 + F2) - Tu = 0</para>
		/// <para>p + 1/2.(F1 - F2).Cosα - Tu = 0</para>
		/// <para>1/2.(F1 - F2).Sinα + Q = 0</para>
		/// 
		/// <para>If the sinφ is not zero we get p from the first SOC constraint and substitute in the second</para>
		/// 
		/// <para>and for a 3D problem both stress components are modified:</para>
		/// 
		/// <para>Tzz - Txx - Tyy = 0</para>
		/// <para>Tzz - Txx - Tyy + 2.F3 = 0</para>
		/// <para>Where F3 is the new component needed to modify the stress within the SOC constraint bounds.</para>
		/// 
		/// <para>Use information available in the matrix A and the RTall vector.</para>
		/// 
		/// <para>Add new rows that take into consideration the active dofs for dp and soc variables.</para>
		/// 
		/// <para>Add new Rs that take into consideration the active dofs for dp and soc variables.</para>
		/// </summary>
		/// <param name="K"></param>
		/// <param name="prbDim"></param>
		/// <param name="replace"></param>
		/// <param name="prbSts"></param>
		/// <param name="nod"></param>
		/// <param name="c"></param>
		/// <param name="k"></param>
		/// <param name="phi"></param>
		/// <param name="RA"></param>
		/// <param name="RT"></param>
		/// <param name="RRef"></param>
		/// <param name="AnumRow"></param>
		/// <param name="stsPos"></param>
		/// <param name="posRef"></param>
		/// <param name="dofSts"></param>
		/// <param name="dofLst"></param>
		public static void UpdateConeMC(
			Dictionary<ECone, Cone> K,
			int prbDim, bool replace, EDimensionality prbSts, FENode nod
			, double? c, double? k, double phi
			, Dictionary<int, double> RA
			, Dictionary<int, double> RT
			, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts, List<EFEDof> dofLst, Dictionary<EFEDof, double> dofOfs = null)
		{
			// True if first DP/SOC propagation along mesh
			bool Rs0 = posRef.Count == 0;

			// SOC coefficients
			Dictionary<EFEDof, double> FcoefRT = new Dictionary<EFEDof, double>();
			Dictionary<EFEDof, double> FcoefRtStrain = new Dictionary<EFEDof, double>();

			// Active dofs count
			int cnt = dofSts.Count;

			// Math.Sin and Math.Cos take radians, so phi must be in radians.
			double sinphi = Math.Sin(phi);
			double cosphi = Math.Cos(phi);

			int NcI;
			// Rs0 is read before this switch, and posRef is only filled after it, so every branch
			// sees the same first-call state. Once F and Q are stored, later calls with the same
			// posRef take the summation path. Dimensionalities with no case here still mark posRef
			// but add no rows.
			switch (prbSts)
			{
				#region 0D and 1D
				case EDimensionality.DIM0:
				case EDimensionality.DIM1:
					{
						// Constraint counter
						NcI = 3;
						if (replace)
						{
							// 1rst DP Constraint
							// p.sinphi + N - Tu = 0

							// 2nd SOC Constraint
							// (p - c).Cosφ + M + Q = 0

							// If the sinphi is not zero we get p from the first SOC constraint and substitute in the second
							if (Math.Abs(sinphi) > 0.01)
							{
								// When DOF_NU is among the dofs, the cohesion terms are left out
								// and only the offsets below contribute.
								if (!dofLst.Contains(EFEDof.DOF_NU))
								{
									// Dividing by sinφ eliminates p using the first constraint. c
									// takes precedence over k, and the value is 0 when neither is
									// set. For example, c = 10 and φ = 30° give -10·0.866/0.5 =
									// -17.32.
									FcoefRT[EFEDof.DOF_SXX] = c.HasValue ? (-c.Value * cosphi) / sinphi : k.HasValue ? (-k.Value) : 0;
									FcoefRT[EFEDof.DOF_SYY] = c.HasValue ? (-c.Value * cosphi) / sinphi : k.HasValue ? (-k.Value) : 0;
								}

								// Offsets are scaled by 1/sinφ to match the eliminated p. A dof
								// already holding a cohesion term is reduced, and any other dof
								// gets a new entry.
								if (dofOfs != null)
									foreach (EFEDof dof in dofOfs.Keys)
										FcoefRT[dof] = FcoefRT.ContainsKey(dof) ? FcoefRT[dof] - dofOfs[dof] / sinphi : -dofOfs[dof] / sinphi;
							}
							else
							{
								// With |sinφ| ≤ 0.01, p cannot be eliminated by division. The
								// offsets stay unscaled and the cohesion term goes into its own RA
								// row instead of RT. For example, c = 10 and φ = 0 give 2·10·1 =
								// 20.
								if (dofOfs != null)
									foreach (EFEDof dof in dofOfs.Keys)
										FcoefRT[dof] = FcoefRT.ContainsKey(dof) ? FcoefRT[dof] - dofOfs[dof] : -dofOfs[dof];
								if (!dofLst.Contains(EFEDof.DOF_NU))
									Vec.Add(RA, c.HasValue ? 2.0 * c.Value * cosphi : k.HasValue ? 2.0 * k.Value * sinphi : 0.0, AnumRow);
								// The row is consumed even when nothing was written, so later row
								// positions do not depend on DOF_NU.
								AnumRow++;
							}
							
							// Stress not summation parameter
							if (Rs0)
							{
								// Every key of FcoefRT, including offset dofs, must exist in
								// dofSts or the lookup throws. The same map is then kept in RRef
								// as the Q reference for later nodes.
								foreach (EFEDof dof in FcoefRT.Keys)
									Vec.Add(RT, FcoefRT[dof], stsPos + dofSts[dof]);

								// Add second Cone entry to dictionary
								RRef[ECone.Q] = FcoefRT;
							}
							else
								foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.DOF_NU))
								{
									// Later nodes get one row per dof in dofLst other than NU.
									// Each row holds this node's coefficient minus the reference
									// coefficient of every cone in RRef.
									if (FcoefRT.ContainsKey(dof))
										Vec.Add(RA, FcoefRT[dof], AnumRow);

									foreach (ECone cone in RRef.Keys)
										// Summation matrix
										if (RRef[cone].ContainsKey(dof))
											Vec.Add(RA, -RRef[cone][dof], AnumRow, 0.0, false);

									// Next constraint
									AnumRow++;
								}
						}
						else
						{
							NcI = 3;
							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA
								, c.HasValue ? 2.0 * c.Value * cosphi : k.HasValue ? 2.0 * k.Value * sinphi : 0.0
								, AnumRow);
							// dofOfs must contain DOF_NX and DOF_NY here. The sum, scaled by sinφ,
							// goes into the first of the three rows and the difference into the
							// second.
							if (dofOfs != null)
							{
								Vec.Add(RA, -(dofOfs[EFEDof.DOF_NX] + dofOfs[EFEDof.DOF_NY]) * sinphi, AnumRow);
								Vec.Add(RA, -(dofOfs[EFEDof.DOF_NX] - dofOfs[EFEDof.DOF_NY]), AnumRow + 1);
							}
							// Three rows are always reserved, whether or not any of them received
							// a value.
							AnumRow += NcI;
						}
						break;
					}
				#endregion

				#region 2D
				case EDimensionality.DIM2:
					{
						// Indication of Coefficient
						double C5 = 2 * cosphi;
						// For example, φ = 30° gives C5 = 1.732, Cm = 0.5, Cp = 1.5 and C2p = 1.0.
						// With c = 10 the rows receive 17.32, 2·17.32/Cp = 23.09 and 2·17.32 =
						// 34.64.
						double Cm = (1 - sinphi);
						double Cp = (1 + sinphi);
						// Cp is 0 at sinφ = -1. Clamping keeps the divisor of the second replace
						// row positive.
						double CpSafe = Math.Max(1E-32, Cp);
						double C2p = 2 * sinphi;
						if (replace)
						{
							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA, c.HasValue ? C5 * c.Value : k.HasValue ? C2p * k.Value : 0.0, AnumRow);
							AnumRow++;

							if (!Rs0)
								// Consider summation parameters
								foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.DOF_NU))
								{
									foreach (ECone cone in RRef.Keys)
										if (RRef[cone].ContainsKey(dof))
											Vec.Add(RA, -RRef[cone][dof], AnumRow, 0.0, false);

									AnumRow++;
								}

							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA, c.HasValue ? 2.0 * C5 * c.Value / CpSafe : k.HasValue ? 2.0 * C2p * k.Value / CpSafe : 0.0, AnumRow);
							AnumRow++;

							// This only reserves rows, one per dof other than SZZ and NU. They
							// must stay in step with the rows the solver expects.
							foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.DOF_SZZ && dof != EFEDof.DOF_NU))
								AnumRow++;

							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA, c.HasValue ? 2.0 * C5 * c.Value : k.HasValue ? 2.0 * C2p * k.Value : 0.0
								, AnumRow);
							AnumRow++;

							foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.DOF_SZZ && dof != EFEDof.DOF_NU))
								AnumRow++;
						}
						else
						{
							// 3 Constraints
							NcI = 3;
							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA
								, c.HasValue ? C5 * c.Value : k.HasValue ? C2p * k.Value : 0.0
								, AnumRow);
							AnumRow += NcI;

							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA
								, c.HasValue ? 2.0 * C5 * c.Value / Cp : k.HasValue ? 2.0 * C2p * k.Value / Cp : 0.0
								, AnumRow);
							AnumRow += NcI;

							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA
								, c.HasValue ? 2.0 * C5 * c.Value / Cm : k.HasValue ? 2.0 * C2p * k.Value / Cm : 0.0
								, AnumRow);
							AnumRow += NcI;
						}
						break;
					}
				#endregion

				#region 2.5D / 3D
				case EDimensionality.DIM3:
					{
						// One radial block has as many rows as there are active stress dofs.
						int RCols = cnt;

						double Cp = (1 + sinphi);

						if (replace)
						{
							if (!dofLst.Contains(EFEDof.DOF_NU))
							{
								// For example, c = 10 and φ = 30° give 10·2·0.866/1.5 = 11.55 on
								// each normal stress.
								FcoefRtStrain[EFEDof.DOF_SXX] = c.HasValue ? c.Value * 2.0 * cosphi / Cp : k.HasValue ? k.Value * 2.0 * sinphi / Cp : 0.0;
								FcoefRtStrain[EFEDof.DOF_SYY] = c.HasValue ? c.Value * 2.0 * cosphi / Cp : k.HasValue ? k.Value * 2.0 * sinphi / Cp : 0.0;
								FcoefRtStrain[EFEDof.DOF_SZZ] = c.HasValue ? c.Value * 2.0 * cosphi / Cp : k.HasValue ? k.Value * 2.0 * sinphi / Cp : 0.0;
							}

							// One row per dof other than NU, in dofLst order. Only SXX, SYY and
							// SZZ receive a value, and the remaining rows stay empty.
							foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.DOF_NU))
							{
								if (FcoefRtStrain.ContainsKey(dof))
									Vec.Add(RA, FcoefRtStrain[dof], AnumRow);

								// Next constraint
								AnumRow++;
							}

							if (!Rs0)
								// Skip Radial constraints
								AnumRow += RCols;
						}
						else
						{
							if (!dofLst.Contains(EFEDof.DOF_NU))
							{
								FcoefRtStrain[EFEDof.DOF_SXX] = c.HasValue ? c.Value * 2.0 * cosphi / Cp : k.HasValue ? k.Value * 2.0 * sinphi / Cp : 0.0;
								FcoefRtStrain[EFEDof.DOF_SYY] = c.HasValue ? c.Value * 2.0 * cosphi / Cp : k.HasValue ? k.Value * 2.0 * sinphi / Cp : 0.0;
								FcoefRtStrain[EFEDof.DOF_SZZ] = c.HasValue ? c.Value * 2.0 * cosphi / Cp : k.HasValue ? k.Value * 2.0 * sinphi / Cp : 0.0;
							}

							// The first block is skipped. Coefficients land in the second block at
							// each dof's dofSts index, so SXX, SYY and SZZ must be in dofSts
							// unless NU is listed. The second block is skipped afterwards, for
							// 2·RCols rows in total.
							AnumRow += RCols;


							foreach (EFEDof dof in FcoefRtStrain.Keys)
								Vec.Add(RA, FcoefRtStrain[dof], AnumRow + dofSts[dof]);

							// Skip Radial, Tangential constraints (next ones for Radial)
							AnumRow += RCols;
						}
						break;
					}
				#endregion
			}

			// Store strain summation factors
			if (Rs0)
				posRef[ECone.F] = 1;

			// Store strain summation factors
			if (Rs0)
				posRef[ECone.Q] = 1;
		}
		#endregion

		#region UpdateConeMCM
		/// <summary>
		/// <para>Update the DP and SOC constraints in order to replace an undrained clay
		/// with a metallic surface:</para>
		/// 
		/// <para>N-P-Tu = 0</para>
		/// <para>Tu.Cosφ - c.Cosφ = 0 or Tu.Cosφ - k.Sinφ = 0.</para>
		/// 
		/// <para>If we have a plane strain problem:</para>
		/// <para>p.Sinφ + N - Tu = 0</para>
		/// <para>p.Cosφ + M + Q = 0</para>
		/// 
		/// <para>If the sinφ is zero we have:</para>
		/// <para>p + 1/2.(F1 + F2) - Tu = 0</para>
		/// <para>p + 1/2.(F1 - F2).Cosα - Tu = 0</para>
		/// <para>1/2.(F1 - F2).Sinα + Q = 0</para>
		/// 
		/// <para>If the sinφ is not zero we get p from the first SOC constraint and substitute in the second</para>
		/// 
		/// <para>Use information available in the matrix A and the RTall vector</para>
		/// 
		/// <para>Add new rows that take into consideration the active dofs for dp and soc variables</para>
		/// 
		/// <para>Add new Rs that take into consideration the active dofs for dp and soc variables</para>
		/// </summary>
		/// <param name="K"></param>
		/// <param name="prbDim"></param>
		/// <param name="replace"></param>
		/// <param name="prbSts"></param>
		/// <param name="nod"></param>
		/// <param name="CcosPhi"></param>
		/// <param name="sinPhi"></param>
		/// <param name="RA"></param>
		/// <param name="RT"></param>
		/// <param name="RRef"></param>
		/// <param name="AnumRow"></param>
		/// <param name="stsPos"></param>
		/// <param name="posRef"></param>
		/// <param name="dofSts"></param>
		public static void UpdateConeMCM(
			Dictionary<ECone, Cone> K,
			int prbDim, bool replace, EDimensionality prbSts, FENode nod
			, double CcosPhi, double sinPhi
			, Dictionary<int, double> RA
			, Dictionary<int, double> RT
			, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, 
			Dictionary<EFEDof, int> dofSts, Dictionary<EFEDof, double> dofOfs = null)
		{
			// True if first DP/SOC propagation along mesh
			bool Rs0 = posRef.Count == 0;

			// SOC coefficients
			Dictionary<EFEDof, double> FcoefRT_Strain = new Dictionary<EFEDof, double>();

			// Only DIM1 is handled. Any other value writes nothing and leaves AnumRow and posRef
			// unchanged.
			switch (prbSts)
			{
				#region 1D / 2D
				case EDimensionality.DIM1:
					{
						// Constraint counter
						int NcI = 3;

						if (replace)
						{
							// If the sinphi is not zero we get p from the first SOC constraint and substitute in the second
							if (Math.Abs(sinPhi) > 0.01)
							{
								// CcosPhi arrives premultiplied, so only the division by sinφ
								// remains. For example, 8.66/0.5 gives -17.32. There is no DOF_NU
								// check in this method.
								FcoefRT_Strain[EFEDof.DOF_SXX] = -CcosPhi / sinPhi;
								FcoefRT_Strain[EFEDof.DOF_SYY] = -CcosPhi / sinPhi;

								if (dofOfs != null)
									foreach (EFEDof dof in dofOfs.Keys)
										FcoefRT_Strain[dof] = FcoefRT_Strain.ContainsKey(dof) ? FcoefRT_Strain[dof] - dofOfs[dof] / sinPhi : -dofOfs[dof] / sinPhi;
							}
							else
							{
								if (dofOfs != null)
									foreach (EFEDof dof in dofOfs.Keys)
										FcoefRT_Strain[dof] = FcoefRT_Strain.ContainsKey(dof) ? FcoefRT_Strain[dof] - dofOfs[dof] : -dofOfs[dof];

								Vec.Add(RA, 2.0 * CcosPhi, AnumRow, 0.0, true);
								AnumRow++;
							}

							// Stress not summation parameter
							if (Rs0)
							{
								foreach (EFEDof dof in FcoefRT_Strain.Keys)
									Vec.Add(RT, FcoefRT_Strain[dof], stsPos + dofSts[dof], 0.0, true);

								// Add second Cone entry to dictionary
								RRef[ECone.Q] = FcoefRT_Strain;
							}

							else
							{
								// Summation rows run over every key of dofSts, one row each.
								foreach (EFEDof dof in dofSts.Keys)
								{
									if (FcoefRT_Strain.ContainsKey(dof))
										Vec.Add(RA, FcoefRT_Strain[dof], AnumRow, 0.0, true);

									// Summation matrix
									foreach (ECone cone in RRef.Keys)
										if (RRef[cone].ContainsKey(dof))
											Vec.Add(RA, -RRef[cone][dof], AnumRow, 0.0, false);

									// Next constraint
									AnumRow++;
								}
							}
						}
						else
						{
							// 2nd SOC
							// p.Cosφ + M + Q = 0
							Vec.Add(RA, 2.0 * CcosPhi, AnumRow, 0.0, true);
							
							if (dofOfs != null)
							{
								// dofOfs must contain DOF_NX and DOF_NY. They fill the first two
								// of the three reserved rows.
								Vec.Add(RA, -(dofOfs[EFEDof.DOF_NX] + dofOfs[EFEDof.DOF_NY]) * sinPhi, AnumRow, 0.0, false);
								Vec.Add(RA, -(dofOfs[EFEDof.DOF_NX] - dofOfs[EFEDof.DOF_NY]), AnumRow + 1, 0.0, true);
							}

							AnumRow += NcI;
						}

						// posRef is marked inside the case, so unhandled dimensionalities never
						// leave the first-call state.
						if (Rs0)
							posRef[ECone.F] = 1;

						if (Rs0)
							posRef[ECone.Q] = 1;
					}
					break;
				#endregion
			}
		}
		#endregion

		#region UpdateConeDP
		/// <summary>
		/// <para>Update the DP to a 'quadratic' envelope:</para>
		/// 
		/// <para>N-P-Tu = 0 => -N+P-Fk2=0, RT(P)=1</para>
		/// <para>(Tu - kk)² - F² = 0 => 2(Tu-kk)=0 RT(NU)=1, F=0</para>
		/// 
		/// <para>In case of a 3D problem we have additional inequalities for Tz</para>
		/// <para>Tzz - Txx - Tyy = 0 => l(1)=-1, l(2)=-1, RT(SXX)=-1, RT(SYY)=-1</para>
		/// 
		/// <para>Update A with new rows, R with the summation parameter and RT with the reference
		///  solution.</para>
		/// 
		/// <para>Add new rows that take into consideration the active dofs for dp and soc variables</para>
		/// </summary>
		/// <param name="K"></param>
		/// <param name="prbDim"></param>
		/// <param name="nod"></param>
		/// <param name="prbSts"></param>
		/// <param name="kk"></param>
		/// <param name="M"></param>
		/// <param name="RA"></param>
		/// <param name="RT"></param>
		/// <param name="RRef"></param>
		/// <param name="AnumRow"></param>
		/// <param name="stsPos"></param>
		/// <param name="posRef"></param>
		/// <param name="dofSts"></param>
		/// <param name="dofLst"></param>
		public static void UpdateConeDP(
			Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod
			, double? k, double? kk, double M	// (N-P-T, F)
			, Dictionary<int, double> RA, Dictionary<int, double> RT, Dictionary<ECone, Dictionary<EFEDof, double>> RRef
			, ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef
			, Dictionary<EFEDof, int> dofSts
			, List<EFEDof> dofLst
			, Dictionary<EFEDof, double> dofOfs = null)
		{
			// True if first DP propagation along mesh
			bool Rs0 = posRef.Count == 0;

			// Convert from Vector to scalar
			double varK = k.HasValue ? k.Value : kk.HasValue ? kk.Value * M : 0.0;

			#region set up DP constraints

			int NcI; // Number of constraints per dof
			switch (prbSts)
			{
				case EDimensionality.DIM0:
				case EDimensionality.DIM1:
				case EDimensionality.DIM2:
					{
						NcI = 5;

						// SOC coefficients
						Dictionary<EFEDof, double> FcoefRT = new Dictionary<EFEDof, double>();

						if (replace)
						{
							// DP Constraint
							if (Math.Abs(M) > 0.01)
							{
								// varK is k if set, else kk·M, else 0. For example, kk = 2 and M =
								// 0.5 give varK = 1 and Cf = -2, so each normal stress gets -2.
								// This test is strict, so |M| = 0.01 takes the else branch here
								// but the coefficient branch in the 3D case.
								double Cf = -1 / M;

								if (!dofLst.Contains(EFEDof.DOF_NU))
								{
									// SZZ is set even for 0D to 2D, so on the first call dofSts
									// must contain SZZ.
									FcoefRT[EFEDof.DOF_SXX] = Cf * varK;
									FcoefRT[EFEDof.DOF_SYY] = Cf * varK;
									FcoefRT[EFEDof.DOF_SZZ] = Cf * varK;
								}

								// Offsets are subtracted unscaled, not divided by M.
								if (dofOfs != null)
									foreach (EFEDof dof in dofOfs.Keys)
										FcoefRT[dof] = FcoefRT.ContainsKey(dof) ? FcoefRT[dof] - dofOfs[dof] : -dofOfs[dof];
							}
							else
							{
								if (dofOfs != null)
									foreach (EFEDof dof in dofOfs.Keys)
										FcoefRT[dof] = FcoefRT.ContainsKey(dof) ? FcoefRT[dof] - dofOfs[dof] : -dofOfs[dof];

								// With M near zero the constant goes into its own RA row and
								// consumes that row.
								if (!dofLst.Contains(EFEDof.DOF_NU))
									Vec.Add(RA, varK, AnumRow);
								AnumRow++;
							}

							// Add Constraints (N-P-T)
							if (Rs0)
								foreach (EFEDof dof in FcoefRT.Keys)
									Vec.Add(RT, FcoefRT[dof], stsPos + dofSts[dof]);

							// Stress not summation parameter
							if (Rs0)
								// Add first Cone entry to dictionary
								RRef[ECone.Q] = FcoefRT;
							else
								foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.DOF_NU))
								{
									if (FcoefRT.ContainsKey(dof))
										Vec.Add(RA, FcoefRT[dof], AnumRow);

									// Summation matrix
									// Constrain all combinations of available quadratic constraints
									foreach (ECone cone in RRef.Keys)
										if (RRef[cone].ContainsKey(dof))
											Vec.Add(RA, -RRef[cone][dof], AnumRow, 0.0, false);

									// Next N-P-T constraint
									AnumRow++;
								}
						}
						else
						{
							// F=0
							Dictionary<EFEDof, double> FcoefRT2 = new Dictionary<EFEDof, double>();

							// FcoefRT2 starts empty, so each entry is simply the negated offset.
							if (dofOfs != null)
								foreach (EFEDof dof in dofOfs.Keys)
									FcoefRT2[dof] = FcoefRT2.ContainsKey(dof) ? FcoefRT2[dof] - dofOfs[dof] : -dofOfs[dof];

							// Only the first of the NcI rows receives varK, and the rest stay
							// reserved.
							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA, varK, AnumRow);

							// The non-replace path stores its reference under F, while replace
							// stores Q.
							if (Rs0)
							{
								foreach (EFEDof dof in FcoefRT2.Keys)
									Vec.Add(RT, FcoefRT2[dof], stsPos + dofSts[dof]);

								// Stress not summation parameter
								// Add first Cone entry to dictionary
								RRef[ECone.F] = FcoefRT2;
							}
							// Next Constraint
							AnumRow += NcI;
						}

						if (Rs0)
							posRef[ECone.F] = 1;

						// Store strain summation factors
						if (Rs0)
							posRef[ECone.Q] = 1;

						break;
					}
				#endregion

				#region set up DP constraints - 2.5D / 3D case
				case EDimensionality.DIM3:
					{
						// The 3D layout reserves seven rows per non-replace update against five
						// for lower dimensions.
						NcI = 7;

						// SOC coefficients
						Dictionary<EFEDof, double> FcoefRT = new Dictionary<EFEDof, double>();
						if (replace)
						{
							// Obtain coefficients
							if (Math.Abs(M) >= 0.01)
							{
								double Cf = -1 / M;

								if (!dofLst.Contains(EFEDof.DOF_NU))
								{
									FcoefRT[EFEDof.DOF_SXX] = Cf * varK;
									FcoefRT[EFEDof.DOF_SYY] = Cf * varK;
									FcoefRT[EFEDof.DOF_SZZ] = Cf * varK;
								}

								if (dofOfs != null)
									foreach (EFEDof dof in dofOfs.Keys)
										FcoefRT[dof] = FcoefRT.ContainsKey(dof) ? FcoefRT[dof] - dofOfs[dof] : -dofOfs[dof];
							}
							else
							{
								// Replacing the pressure

								if (dofOfs != null)
									foreach (EFEDof dof in dofOfs.Keys)
										FcoefRT[dof] = FcoefRT.ContainsKey(dof) ? FcoefRT[dof] - dofOfs[dof] : -dofOfs[dof];

								if (!dofLst.Contains(EFEDof.DOF_NU))
									Vec.Add(RA, varK, AnumRow);
								AnumRow++;
							}

							if (Rs0)
								foreach (EFEDof dof in FcoefRT.Keys)
									Vec.Add(RT, FcoefRT[dof], stsPos + dofSts[dof]);

							// Stress not summation parameter
							if (Rs0)
								// Add first Cone entry to dictionary
								RRef[ECone.Q] = FcoefRT;
							else
								foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.DOF_NU))
								{
									// Constrain equations
									if (FcoefRT.ContainsKey(dof))
										Vec.Add(RA, FcoefRT[dof], AnumRow);

									// Summation matrix
									// Constrain all combinations of available quadratic constraints
									foreach (ECone cone in RRef.Keys)
										if (RRef[cone].ContainsKey(dof))
											Vec.Add(RA, -RRef[cone][dof], AnumRow, 0.0, false);

									// Next dof equation
									AnumRow++;

								}
						}
						else
						{
							Dictionary<EFEDof, double> FcoefRT2 = new Dictionary<EFEDof, double>();
							if (dofOfs != null)
								foreach (EFEDof dof in dofOfs.Keys)
									FcoefRT2[dof] = FcoefRT2.ContainsKey(dof) ? FcoefRT2[dof] - dofOfs[dof] : -dofOfs[dof];

							if (!dofLst.Contains(EFEDof.DOF_NU))
								Vec.Add(RA, varK, AnumRow);

							if (Rs0)
								foreach (EFEDof dof in FcoefRT2.Keys)
									Vec.Add(RT, FcoefRT2[dof], stsPos + dofSts[dof]);

							// Stress not summation parameter
							if (Rs0)
								// Add first Cone entry to dictionary
								RRef[ECone.F] = FcoefRT2;

							AnumRow += NcI;
						}

						if (Rs0)
							posRef[ECone.F] = 1;

						// Store strain summation factors
						if (Rs0)
							posRef[ECone.Q] = 1;

						break;
					}
					#endregion
			}
		}
		#endregion

		#region UpdateConeDPM
		/// <summary>
		/// <para>Update the DP to two plateaus:</para>
		/// 
		/// <para>N-P-Tu = 0</para>
		/// <para>Tu = s0</para>
		/// 
		/// <para>(Tu - kk)² - F² = 0</para>
		/// <para>2(Tu-kk)F = 0</para>
		/// 
		/// <para>Add new to A, stores summation in R and updates RT scalar</para>
		/// 
		/// <para>Add new rows that take into consideration the active dofs for dp and soc variables</para>
		/// </summary>
		/// <param name="K"></param>
		/// <param name="prbDim"></param>
		/// <param name="nod"></param>
		/// <param name="prbSts"></param>
		/// <param name="sigma0"></param>
		/// <param name="alpha"></param>
		/// <param name="RA"></param>
		/// <param name="RT"></param>
		/// <param name="RRef"></param>
		/// <param name="AnumRow"></param>
		/// <param name="stsPos"></param>
		/// <param name="posRef"></param>
		/// <param name="dofSts"></param>
		public static void UpdateConeDPM(
			Dictionary<ECone, Cone> K,
			int prbDim, bool replace, EDimensionality prbSts, FENode nod
			, double sigma0, double alpha
			, Dictionary<int, double> RA
			, Dictionary<int, double> RT
			, Dictionary<ECone, Dictionary<EFEDof, double>> RRef
			, ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts)
		{
			// True if first DP propagation along mesh
			bool Rs0 = posRef.Count == 0;

			// SOC coefficients
			Dictionary<EFEDof, double> FcoefRT = new Dictionary<EFEDof, double>();

			// Only DIM1 is handled. Other values leave AnumRow, RRef and posRef untouched.
			switch (prbSts)
			{
				#region set up DP constraints - 2D case
				case EDimensionality.DIM1:
					{
						// Constraint counter
						int NcI = 5;

						if (replace)
						{
							// Add constraint
							// Tu = s0
							Vec.Add(RA, sigma0, AnumRow);
							// sigma0 occupies the first row. The next row is reserved with no
							// entries.
							AnumRow++;

							AnumRow++;

							if (Rs0)
								foreach (EFEDof dof in FcoefRT.Keys)
									Vec.Add(RT, FcoefRT[dof], stsPos + dofSts[dof]);

							//Stress tensor no summation parameter
							if (Rs0)
								// Add second Cone entry to dictionary
								RRef[ECone.Q] = FcoefRT;

							else
								foreach (EFEDof dof in dofSts.Keys)
								{
									// One summation row per key of dofSts, following the two rows
									// above.
									if (FcoefRT.ContainsKey(dof))
										Vec.Add(RA, FcoefRT[dof], AnumRow);

									// Summation matrix
									foreach (ECone cone in RRef.Keys)
										if (RRef[cone].ContainsKey(dof))
											Vec.Add(RA, -RRef[cone][dof], AnumRow, 0.0, false);

									// Next constraint
									AnumRow++;
								}

						}
						else
						// F=0
						{
							// 5 constraints
							Dictionary<EFEDof, double> FcoefRT2 = new Dictionary<EFEDof, double>();

							// sigma0 goes into the first of the five reserved rows.
							Vec.Add(RA, sigma0, AnumRow);
							AnumRow += NcI;

							if (Rs0)
								foreach (EFEDof dof in FcoefRT2.Keys)
									Vec.Add(RT, FcoefRT2[dof], stsPos + dofSts[dof]);

							// Stress not summation parameter
							if (Rs0)
								// Add first Cone entry to dictionary
								RRef[ECone.F] = FcoefRT2;
						}

						if (Rs0)
							posRef[ECone.F] = 1;

						// Store strain summation factors
						if (Rs0)
							posRef[ECone.Q] = 1;

						break;
					}
				#endregion
			}
		}
		#endregion
	}
}
