/*
 * Integrates nodal analysis results along a mesh edge into force and flow totals, and marks result
 * variables as greyed for a shape. FormIntegralVals picks the variables to integrate from the
 * result set's name. For pore pressures it works out whether each end of the edge is closed to
 * flow. It then walks every segment of the edge once per adjacent face and adds up what
 * GetScalarIntegral, GetVectorIntegral and GetTensorIntegral return for each segment. Those
 * helpers share one IntegralParams value per segment. SetGrey adds a shape to variables'
 * GrayedFaces, either always or only where a NaN is found, and can flag the shape's points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Localize.Resources;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Synevan.Analysis.G2
{
	public static partial class G2Extensions
	{
		/// <summary>
		/// Returns labelled totals whose keys carry their unit. The result is empty for a result
		/// set that is neither pore pressures nor stresses, and for stresses on an edge with more
		/// than one face. The pore pressure forces are length-weighted; Qn is a weighted sum of
		/// nodal values with no length factor.
		/// </summary>
		public static Dictionary<string, double> FormIntegralVals(this Edge shape, StageResults result, 
		EResType resTyp, ResultSet resSet)
		{
			Dictionary<string, double> integral = new Dictionary<string, double>();
			ResultBlock block = result[resTyp];
			Dictionary<string, ResultVariable> sclRes = new Dictionary<string, ResultVariable>();
			Dictionary<string, List<ResultVariable>> vecRes = new Dictionary<string, List<ResultVariable>>();
			Dictionary<string, List<ResultVariable>> tnzRes = new Dictionary<string, List<ResultVariable>>();
			Dictionary<string, bool> lengthSc = new Dictionary<string, bool>();
			Dictionary<string, double> sclInt = new Dictionary<string, double>();
			Dictionary<string, double[]> vecInt = new Dictionary<string, double[]>();
			Dictionary<string, double[]> tnzInt = new Dictionary<string, double[]>();
			
			// Each row holds the two point indexes of one straight segment of the edge, read below
			// as [p,0] and [p,1].
			int[,] idxSegs = block.ShapeResults[shape].Simplexes;
			List<int> nodeNos;
			Face byFace, rtFace;
			List<Face> faces;
			int nbFace;
			HashSet<int> prvPnts;
			bool newSeg;

			if (resSet.Name == Anl.Out_PorePressures)
			{
				// FirstOrDefault gives null when a variable is absent; null entries get no
				// accumulator below, so they are skipped rather than failing.
				sclRes["Fs"] = resSet.Variables.Values.FirstOrDefault(v => v.Name == "p[s]");
				sclRes["Fe"] = resSet.Variables.Values.FirstOrDefault(v => v.Name == "p[e]");
				sclRes["Fse"] = resSet.Variables.Values.FirstOrDefault(v => v.Name == "p");
				lengthSc["Fs"] = true;
				lengthSc["Fe"] = true;
				lengthSc["Fse"] = true;

				// impEdg stays true for piles and nails, takes the plate's "Permeable" value when
				// a plate exists, and is ANDed with a geogrid's "Permeable" value when a geogrid
				// exists.
				bool impEdg = true;
				Nail nail = shape.Features.ContainsKey(typeof(Nail)) ? shape.FeatureOfType<Nail>() : null;
				Pile pile = shape.Features.ContainsKey(typeof(Pile)) ? shape.FeatureOfType<Pile>() : null;
				Plate plate = shape.Features.ContainsKey(typeof(Plate)) ? shape.FeatureOfType<Plate>() : null;
				GeoGrid grid = shape.Features.ContainsKey(typeof(GeoGrid)) ? shape.FeatureOfType<GeoGrid>() : null;

				if (pile != null || nail != null) 
				{
					impEdg = true;
				}

				if (plate != null)
				{
					impEdg = (bool)((Structural)plate).Material.Parameters.GetValue("Permeable");
				}

				if (grid != null)
				{
					impEdg = impEdg && (bool)((Structural)grid).Material.Parameters.GetValue("Permeable");
				}

				FlowBC fbc = shape.Features.ContainsKey(typeof(FlowBC)) ? shape.FeatureOfType<FlowBC>() : null;
				Support spt = shape.Features.ContainsKey(typeof(Support)) ? shape.FeatureOfType<Support>() : null;
				//Assume the edge is impermeable if support exists and it's below the surface
				//or if it's not a boundary edge with a cell and there's no water table defined
				bool hasImpSup = fbc != null ? fbc.Type == EFlowBCType.Impermeable
					: (spt != null && spt.Type != ESupportType.AboveGround)
					|| (shape.GetFaces().Count == 2 && !(shape.Features.ContainsKey(typeof(WaterTable))));

				// Qn is integrated only when this combined flag ends up false; otherwise it is
				// reported as 0 below.
				impEdg = hasImpSup && impEdg;
				sclRes["Qn"] = impEdg ? null : resSet.Variables.Values.FirstOrDefault(v => v.Name == "q[n]");
				lengthSc["Qn"] = false;					
			}
			else if (resSet.Name == Anl.Out_InitialStresses || resSet.Name == Anl.Out_FinalStresses)
			{
				// Stress integrals are produced only for edges with at most one face.
				if (shape.GetFaces().Count > 1)
				{
					return integral;
				}
				// The order xx, yy, xy must match the column order of the transform in
				// GetTensorIntegral.
				tnzRes["∫σ"] = new List<ResultVariable>()
				{
					resSet.Variables.Values.FirstOrDefault(v => v.Name == "σ[xx]"),
					resSet.Variables.Values.FirstOrDefault(v => v.Name == "σ[yy]" ),
					resSet.Variables.Values.FirstOrDefault(v => v.Name == "σ[xy]")
				};
				lengthSc["∫σ"] = true;
			}

			// Only keys whose variables were all found get an accumulator, so these dictionaries
			// decide what the segment loop integrates. The tensor accumulator has two entries
			// because the local transform reduces three stress components to two tractions.
			foreach (string key in sclRes.Keys)
			{
				if (sclRes[key] != null) sclInt[key] = 0;
			}
			foreach (string key in vecRes.Keys)
			{
				if (vecRes[key] != null)
				{
					if (!vecRes[key].Any(v => v == null))
					{
						vecInt[key] = new double[2];
					}
				}
			}
			foreach (string key in tnzRes.Keys)
			{
				if (tnzRes[key] != null)
				{
					if (!tnzRes[key].Any(t => t == null))
					{
						tnzInt[key] = new double[2];
					}
				}
			}
			
			// With averaged results, node numbers are mapped through block.Indexes so they can be
			// compared with idxBgn and idxEnd, which are mapped the same way.
			nodeNos = block.ShapeResults[shape].EndNodes(resTyp, 0);
			if (resSet.Averaged)
			{
				List<int> avg = new List<int>();
				foreach (int node in nodeNos)
				{
					avg.Add(block.Indexes[node]);
				}
				nodeNos = avg;
			}
			byFace = shape.GetLeftFace();
			rtFace = shape.GetRightFace();
			faces = shape.GetFaces();
			// The end nodes come in pairs, one pair per face: [0],[1] for the first pass and
			// [2],[3] for the second. For example, two faces but only two end nodes gives nbFace =
			// 1.
			nbFace = Math.Min(faces.Count, nodeNos.Count / 2);
			prvPnts = new HashSet<int>();
			// While newSeg is true, each face pass contributes 1/nbFace and the visited points are
			// cleared after each pass. Setting it false keeps full weight and keeps the visited
			// points, so points shared by the passes are counted only once.
			newSeg = true;
			for (int n = 0; n < nbFace; n++)
			{
				// The object casts force a reference comparison, so the face at position n is
				// matched by identity against the left face.
				Face curFace = (object)byFace == (object)faces[n] ? byFace : rtFace;
				int edgeBgn = (n == 0) ? nodeNos[0] : nodeNos[2];
				int edgeEnd = (n == 0) ? nodeNos[1] : nodeNos[3];
				// A circular edge has no free ends, so both ends start and stay closed.
				bool closeBgn = shape.IsCircle;
				bool closeEnd = shape.IsCircle;

				if (resSet.Name == Anl.Out_PorePressures)
				{
					if (!closeBgn)
					{
						// An attached edge that borders curFace closes the begin end if it has an
						// impermeable flow condition, a support that is not above ground,
						// impermeable plate, geogrid or joint material, or an impermeable solid on
						// its far side. Each matching edge reassigns closeBgn, so the last
						// matching edge decides the first part of the test.
						foreach (EdgeKey bgnAttEdgKey in shape.NodBgn.Edges) 
						{
							Edge bgnAttEdg = bgnAttEdgKey.Edge;
							Face leftFace = bgnAttEdg.GetLeftFace();
							Face rigtFace = bgnAttEdg.GetRightFace();
							bool leftFaceCurFace = (leftFace != null && (leftFace == curFace));
							bool rigtFaceCurFace = (rigtFace != null && (rigtFace == curFace));
							if (bgnAttEdg != shape && (leftFaceCurFace || rigtFaceCurFace))
							{
								closeBgn = (bgnAttEdgKey.Edge.Features.ContainsKey(typeof(FlowBC))
											&& bgnAttEdgKey.Edge.FeatureOfType<FlowBC>().Type == EFlowBCType.Impermeable)
										|| (bgnAttEdgKey.Edge.Features.ContainsKey(typeof(Support))
											&& bgnAttEdgKey.Edge.FeatureOfType<Support>().Type != ESupportType.AboveGround)
										|| (bgnAttEdgKey.Edge.Features.ContainsKey(typeof(Plate))
											&& bgnAttEdgKey.Edge.FeatureOfType<Plate>().Material.IsImpermeable)
										|| (bgnAttEdgKey.Edge.Features.ContainsKey(typeof(GeoGrid))
											&& bgnAttEdgKey.Edge.FeatureOfType<GeoGrid>().Material.IsImpermeable)
										|| (bgnAttEdgKey.Edge.Features.ContainsKey(typeof(ShearJoint))
											&& bgnAttEdgKey.Edge.FeatureOfType<ShearJoint>().Material.IsImpermeable)
										|| (leftFaceCurFace 
											&& rigtFace != null
											&& rigtFace.Features.ContainsKey(typeof(Solid))
											&& rigtFace.FeatureOfType<Solid>().Material.IsImpermeable)
										|| (rigtFaceCurFace 
											&& leftFace != null
											&& leftFace.Features.ContainsKey(typeof(Solid))
											&& leftFace.FeatureOfType<Solid>().Material.IsImpermeable);
								// The attached edge's end nodes are read on curFace's side: 2 for
								// its left face, 1 for its right. If they do not include this
								// edge's begin node, the results are split at that point and the
								// end is treated as closed.
								List<int> nextAttNod = block.ShapeResults.ContainsKey(bgnAttEdg) ? block.ShapeResults[bgnAttEdg].EndNodes(resTyp, leftFaceCurFace ? 2 : 1) : null;
								if (resSet.Averaged && nextAttNod != null)
								{
									List<int> avg = new List<int>();
									foreach (int node in nextAttNod)
									{
										avg.Add(block.Indexes[node]);
									}
									nextAttNod = avg;
								}
								closeBgn |= (nextAttNod != null && !nextAttNod.Contains(edgeBgn));
							}
							else if (shape.NodBgn.Edges.Count == 1 && leftFaceCurFace && rigtFaceCurFace)
							{
								closeBgn = true;
								newSeg = false;
							}
						}
					}
					if (!closeEnd)
					{
						// This mirrors the begin-node test, using the end node and edgeEnd.
						foreach (EdgeKey endAttEdgKey in shape.NodEnd.Edges)
						{
							Edge endAttEdg = endAttEdgKey.Edge;
							Face leftFace = endAttEdg.GetLeftFace();
							Face rigtFace = endAttEdg.GetRightFace();
							bool leftFaceCurFace = (leftFace != null && (leftFace == curFace));
							bool rigtFaceCurFace = (rigtFace != null && (rigtFace == curFace));
							if (endAttEdgKey.Edge != shape && (leftFaceCurFace || rigtFaceCurFace))
							{
								closeEnd = (endAttEdgKey.Edge.Features.ContainsKey(typeof(FlowBC)) 
											&& endAttEdgKey.Edge.FeatureOfType<FlowBC>().Type == EFlowBCType.Impermeable)
											|| (endAttEdgKey.Edge.Features.ContainsKey(typeof(Support))
											&& endAttEdgKey.Edge.FeatureOfType<Support>().Type != ESupportType.AboveGround)
											|| (endAttEdgKey.Edge.Features.ContainsKey(typeof(Plate))
											&& endAttEdgKey.Edge.FeatureOfType<Plate>().Material.IsImpermeable)
											|| (endAttEdgKey.Edge.Features.ContainsKey(typeof(GeoGrid))
											&& endAttEdgKey.Edge.FeatureOfType<GeoGrid>().Material.IsImpermeable)
											|| (endAttEdgKey.Edge.Features.ContainsKey(typeof(ShearJoint))
											&& endAttEdgKey.Edge.FeatureOfType<ShearJoint>().Material.IsImpermeable)
											|| (leftFaceCurFace
											&& rigtFace != null
											&& rigtFace.Features.ContainsKey(typeof(Solid))
											&& rigtFace.FeatureOfType<Solid>().Material.IsImpermeable)
											|| (rigtFaceCurFace
											&& leftFace != null
											&& leftFace.Features.ContainsKey(typeof(Solid))
											&& leftFace.FeatureOfType<Solid>().Material.IsImpermeable);
								List<int> nextAttNod = block.ShapeResults.ContainsKey(endAttEdg) ? block.ShapeResults[endAttEdg].EndNodes(resTyp, leftFaceCurFace ? 2 : 1) : null;
								if (resSet.Averaged && nextAttNod != null)
								{
									List<int> avg = new List<int>();
									foreach (int node in nextAttNod)
									{
										avg.Add(block.Indexes[node]);
									}
									nextAttNod = avg;
								}
								closeEnd |= (nextAttNod != null && !nextAttNod.Contains(edgeEnd));
							}
							else if (shape.NodEnd.Edges.Count == 1 && leftFaceCurFace && rigtFaceCurFace) 
							{
								closeEnd = true;
								newSeg = false;
							}
						}
					}
				}

				for (int p = 0; p < idxSegs.GetLength(0); p++)
				{
					int i = idxSegs[p, 0];
					int j = idxSegs[p, 1];
					Point pntI = block.Points[i];
					Point pntJ = block.Points[j];
					// vecLen is taken before vecEdg is normalised, so it keeps the real segment
					// length.
					IntegralParams param = new IntegralParams()
					{
						vecEdg = pntJ - pntI,
						vecLen = (pntJ - pntI).Length,
						idxBgn = resSet.Averaged ? block.Indexes[i] : i,
						idxEnd = resSet.Averaged ? block.Indexes[j] : j
					};
					// The weights are 0 for a point already integrated, 0.5 for an open end node,
					// and 1 otherwise. For example, an open begin end node gives bgnFct 0.5. The
					// weights are used only when there is no length factor, which here means Qn.
					param.bgnFct = prvPnts.Contains(param.idxBgn) ? 0 
						: (nodeNos.Contains(param.idxBgn) && !closeBgn) ? .5 : 1; //Exclude integration of previously integrated points
					param.endFct = prvPnts.Contains(param.idxEnd) ? 0
						: (nodeNos.Contains(param.idxEnd) && !closeEnd) ? .5 : 1; //Exclude integration of previously integrated points
					param.vecEdg.Normalize();
					// crossVec is the unit tangent turned 90° anticlockwise, and it is the normal
					// the tensor transform uses. If it points against the shape's normal at the
					// segment midpoint, the tangent is reversed so that the sign of the tractions
					// follows the shape's orientation.
					Vector crossVec = new Vector(-param.vecEdg.Y, param.vecEdg.X);
					Vector normlVecSeg = shape.Normal(pntI + .5 * (pntJ - pntI), orn: true, chkSde: true);
					if (crossVec * normlVecSeg < 0) 
					{ 
						param.vecEdg.Negate(); 
					}
					foreach (string key in sclInt.Keys.ToArray())
					{
						// Dividing by nbFace averages the two face passes when newSeg is true.
						sclInt[key] += GetScalarIntegral(sclRes[key], param, lengthSc[key]) / (newSeg ? nbFace : 1);
					}
					foreach (string key in vecInt.Keys.ToArray())
					{
						vecInt[key].Plus(GetVectorIntegral(vecRes[key], param, lengthSc[key]).Divide(newSeg ? nbFace : 1));
					}
					foreach (string key in tnzInt.Keys.ToArray())
					{
						tnzInt[key].Plus(GetTensorIntegral(tnzRes[key], param, lengthSc[key]).Divide(newSeg ? nbFace : 1));
					}
					// Recording both indexes gives later segments weight 0 at these points, so
					// nodes shared by consecutive segments are not counted twice by the weighted
					// sums.
					prvPnts.Add(param.idxBgn);
					prvPnts.Add(param.idxEnd);
				}

				if (newSeg) prvPnts.Clear();
			}
			if (resSet.Name == Anl.Out_PorePressures)
			{
				if (sclInt.ContainsKey("Fs")) integral["Fs (" + Anl.Unt_DForce + ")"] = sclInt["Fs"];
				if (sclInt.ContainsKey("Fe")) integral["Fe (" + Anl.Unt_DForce + ")"] = sclInt["Fe"];
				if (sclInt.ContainsKey("Fse")) integral["Fse (" + Anl.Unt_DForce + ")"] = sclInt["Fse"];
				// Qn is always reported, as 0 when the edge is impermeable or the variable is
				// missing.
				integral["Qn (" + Anl.Unt_DFlow + ")"] = sclInt.ContainsKey("Qn") ? sclInt["Qn"] : 0;
			}
			else if (resSet.Name == Anl.Out_InitialStresses)
			{
				// Index 0 is the tangential traction integral and index 1 is the normal one, as
				// produced by GetTensorIntegral.
				if (tnzInt.ContainsKey("∫σ")) integral["F[τ ini] (" + Anl.Unt_DForce + ")"] = tnzInt["∫σ"][0];
				if (tnzInt.ContainsKey("∫σ")) integral["F[n ini] (" + Anl.Unt_DForce + ")"] = tnzInt["∫σ"][1];
			}
			else if (resSet.Name == Anl.Out_FinalStresses)
			{
				if (tnzInt.ContainsKey("∫σ")) integral["F[τ] (" + Anl.Unt_DForce + ")"] = tnzInt["∫σ"][0];
				if (tnzInt.ContainsKey("∫σ")) integral["F[n] (" + Anl.Unt_DForce + ")"] = tnzInt["∫σ"][1];
			}
			return integral;
		}
		
		/// <summary>
		/// With lenFct this uses the trapezoid rule: values 10 and 20 over length 2 give 0.5·30·2 =
		/// 30. Without it, this returns the nodal values weighted by bgnFct and endFct.
		/// </summary>
		private static double GetScalarIntegral(ResultVariable SclSet, IntegralParams param, bool lenFct)
		{
			if (lenFct)
			{
				return .5 * (SclSet.Values[param.idxBgn] + SclSet.Values[param.idxEnd]) * param.vecLen;
			}
			else
			{
				return SclSet.Values[param.idxBgn] * param.bgnFct
					+ SclSet.Values[param.idxEnd] * param.endFct;
			}
		}
		
		/// <summary>
		/// In local mode each nodal vector is rotated into the segment frame, where row (x, y)
		/// gives the tangential part and row (−y, x) gives the normal part. Both results are then
		/// combined as in GetScalarIntegral.
		/// </summary>
		private static double[] GetVectorIntegral(IList<ResultVariable> VecSet, IntegralParams param, bool lenFct, bool local = true)
		{
			double[] vecBgn = new double[] { VecSet[0].Values[param.idxBgn], VecSet[1].Values[param.idxBgn] };
			double[] vecEnd = new double[] { VecSet[0].Values[param.idxEnd], VecSet[1].Values[param.idxEnd] };
			if (local)
			{
				double[] bgn = new double[vecBgn.Length], end = new double[vecEnd.Length];
				double[,] tf = new double[,] { { param.vecEdg.X, param.vecEdg.Y },
											   { -param.vecEdg.Y, param.vecEdg.X } };
				bgn = tf.MatMul(vecBgn, ref bgn);
				end = tf.MatMul(vecEnd, ref end);
				if (lenFct)
				{
					return new double[] {	.5 * param.vecLen * (bgn[0] + end[0]) ,
											.5 * param.vecLen * (bgn[1] + end[1]) };
				}
				else
				{
					return new double[] { bgn[0] * param.bgnFct + end[0] * param.endFct,
										  bgn[1] * param.bgnFct + end[1] * param.endFct };
				}
			}
			else
			{ 
				if (lenFct)
				{
					return new double[] {	.5 * param.vecLen * (vecBgn[0] + vecEnd[0]) ,
											.5 * param.vecLen * (vecBgn[1] + vecEnd[1]) };
				}
				else
				{
					return new double[] { vecBgn[0] * param.bgnFct + vecEnd[0] * param.endFct,
										  vecBgn[1] * param.bgnFct + vecEnd[1] * param.endFct };
				}
			}
		}
		
		/// <summary>
		/// The local rows compute t·σ·n and n·σ·n for the tangent t = (x, y) and normal n = (−y,
		/// x). For t = (1, 0), the first row is (0, 0, 1), giving σxy, and the second row is (0, 1,
		/// 0), giving σyy. Non-local mode integrates the three raw components instead.
		/// </summary>
		private static double[] GetTensorIntegral(IList<ResultVariable> TnzSet, IntegralParams param, bool lenFct, bool local = true)
		{
			double[] tnzBgn = new double[] { TnzSet[0].Values[param.idxBgn],
											 TnzSet[1].Values[param.idxBgn],
											 TnzSet[2].Values[param.idxBgn] };
			double[] tnzEnd = new double[] { TnzSet[0].Values[param.idxEnd],
											 TnzSet[1].Values[param.idxEnd],
											 TnzSet[2].Values[param.idxEnd] };
			if (local)
			{
				double[] vecBgn = new double[2], vecEnd = new double[2];
				double[,] tf = new double[,] { { -param.vecEdg.X * param.vecEdg.Y, param.vecEdg.X * param.vecEdg.Y, param.vecEdg.X * param.vecEdg.X - param.vecEdg.Y * param.vecEdg.Y },
											   { param.vecEdg.Y * param.vecEdg.Y, param.vecEdg.X * param.vecEdg.X, -2 * param.vecEdg.X * param.vecEdg.Y } };
				vecBgn = tf.MatMul(tnzBgn, ref vecBgn);
				vecEnd = tf.MatMul(tnzEnd, ref vecEnd);
				if (lenFct)
				{
					return new double[] {	.5 * param.vecLen * (vecBgn[0] + vecEnd[0]) ,
											.5 * param.vecLen * (vecBgn[1] + vecEnd[1]) };
				}
				else
				{
					return new double[] { vecBgn[0] * param.bgnFct + vecEnd[0] * param.endFct,
										  vecBgn[1] * param.bgnFct + vecEnd[1] * param.endFct };
				}
			}
			else
			{
				if (lenFct)
				{
					return new double[] {	.5 * param.vecLen * (tnzBgn[0] + tnzEnd[0]) ,
											.5 * param.vecLen * (tnzBgn[1] + tnzEnd[1]),
											.5 * param.vecLen * (tnzBgn[2] + tnzEnd[2])};
				}
				else
				{
					return new double[] { tnzBgn[0] * param.bgnFct + tnzEnd[0] * param.endFct,
										  tnzBgn[1] * param.bgnFct + tnzEnd[1] * param.endFct,
										  tnzBgn[2] * param.bgnFct + tnzEnd[2] * param.endFct};
				}
			}
		}

		
		/// <summary>
		/// The variables affected are those named in grayed if it is given, otherwise all variables
		/// except exceptions, otherwise all variables. With checkValue, the shape is added only
		/// when one of shpPnt's values is NaN, and the scan stops at the first NaN. Only the
		/// unconditional branch sets grey, so pntFlg is marked only then and must cover every index
		/// in shpPnt.
		/// </summary>
		public static void SetGrey(this ResultSet resSet, SynevanShape shape, IEnumerable<int> shpPnt = null, bool[] pntFlg = null, IEnumerable<string> grayed = null, IEnumerable<string> exceptions = null, bool checkValue = false)
		{
			IEnumerable<ResultVariable> set = grayed == null ? (exceptions != null) ? resSet.Variables.Values.Where(v => !exceptions.Contains(v.Name)) : resSet.Variables.Values
											: resSet.Variables.Values.Where(v => grayed.Contains(v.Name));
			bool grey = false;
			if (set != null)
			{
				foreach (ResultVariable var in set)
				{
					if (checkValue) //test for NaN values in variable values
					{
						if (var.Values != null && shpPnt != null)
						{
							foreach (int start in shpPnt)
							{
							    if (double.IsNaN(var.Values[start]))
							    {
							        var.GrayedFaces.Add(shape);
							        break;
							    }
							}
						}
					}
					else //no check on value, add it to grayed faces
					{
						var.GrayedFaces.Add(shape);
						grey = true;
					}
				}
			}
			if (grey && shpPnt != null && pntFlg != null)
			{
				foreach (int start in shpPnt)
				{
					pntFlg[start] = true;
				}
            }
		}
		
		/// <summary>
		/// Holds one segment's data, passed by value to the integral helpers: the unit direction,
		/// its length before normalising, the two mapped point indexes, and their node weights.
		/// </summary>
		private struct IntegralParams
		{
			public double bgnFct, endFct;
			public double vecLen;
			public int idxBgn, idxEnd;
			public Vector vecEdg;
		}
	}
}
