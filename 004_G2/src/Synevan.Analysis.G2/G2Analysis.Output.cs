/*
 * Turns one stage's finite element results into output data: line results along section shapes,
 * the largest critical values, sums or integrals over a chosen shape, and XY plots. FormSections
 * works in two passes over the level-1 mesh domains. The first pass sizes the per-shape arrays.
 * The second renumbers the global nodes into one compact list shared by every section and fills
 * its coordinates and values. It also uses state kept on the instance, such as anlTyp, VarIdx,
 * CrtVal, XYplots and ResPnt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telmeza.Extensions;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Synevan.Data;
using Synevan.Localize.Resources;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;
using static Synevan.Localize.Resources.Anl;

namespace Synevan.Analysis.G2
{
  public partial class G2Output
  {
    /// <summary>
    /// Builds the Sections result block: simplex-to-node tables, points and nodal values per
    /// section shape, then value ranges and optional deformation vectors, and finally drops result
    /// sets that are all zero.
    /// </summary>
    public void FormSections(StageResults result)
    {
      // Points are multiplied by this, so for example a length factor of 1000 stores a coordinate
      // of 2500 as 2.5.
      double tolNTN = 1.0 / Tables.SclFct["Length"];

      G2FEM fem = Analysis.Fem;
      Back back = (fem.Mesh as SimplexMesh).Bck;

      Dictionary<DSimplex, int> simNumb = new Dictionary<DSimplex, int>();

      EResType resTyp = EResType.Sections;
      ResultBlock sections = result[resTyp];

      int numNod = 0;
      int curNod = -1;  // global storage for nodal values of all sections.

      int lvl = 1;
      // A simplex on level lvl has lvl+1 nodes, so each line simplex here has 2, and this is the
      // row width of Simplexes.
      int nvl = lvl + 1;

      // First pass: only domains whose shape clone appears in the result data and carries a
      // ResultSection feature get a ShapeResults entry.
      foreach (D2Domain dom in fem.Mesh.Brp[lvl].Dom.Where(x => x.Shp.Clone != null && result.Data.Contains(x.Shp.Clone) && x.Shp.ContainsFeature(typeof(ResultSection))))
      {
        SynevanShape shape = dom.Shp.Clone;

        // Fem.Mesh.Brp.TotSmp holds the number of triangles on level 1. In case of AxiSym with collapsed nodes/elements (e.g. shafts),
        // the original mesh contains more elements and thus simplices than Fem.Mesh.Brp[1].TotSmp. The first Fem.Mesh.Brp[1].TotSmp are the triangles. Thus:
        int numSmp = dom.Smp.Where(s => s.ID < fem.Mesh.Brp[lvl].TotSmp).ToList().Count;

        // determine the number of nodes
        numNod += dom.Nod.Where(n => n.ID < fem.Mesh.Brp[lvl].TotNod).ToList().Count +
                          dom.Chl.Aggregate(0, (a, b) => a + ((b as D2Domain).Nod.Where(n => (n.ID < fem.Mesh.Brp[lvl].TotNod)).ToList().Count));

        // numNod sums the counts of every selected domain and its children, so a node shared by
        // two domains counts in each, while the second pass numbers it once.
        sections.ShapeResults[shape] = new ShapeResults();
        // Row i holds the compact node numbers of the shape's i-th simplex, which are indexes into
        // sections.Points.
        sections.ShapeResults[shape].Simplexes = new int[numSmp, nvl];
        sections.ShapeResults[shape].DeformableFeatures = shape.GetDeformableFeatures(resTyp, anlTyp);
      }

      // nodes in all sections:
      sections.Points = new Point[numNod];
      sections.Indexes = new int[numNod];
      // Maps a global node ID to its compact number. It is kept across all section domains, so a
      // node shared by two sections gets a single number.
      Dictionary<int, int> renumbered = new Dictionary<int, int>();

      // initialize values.
      foreach (ResultSet result_set in sections.ResultSets.Values)
      {
        // Only variables without Refs own a value array. The new zeroed arrays let the second pass
        // add into them with +=.
        foreach (ResultVariable res in result_set.Variables.Values.Where(v => v.Refs == null))
          res.Values = new double[numNod];
      }

      curNod = -1;
      renumbered.Clear();

      foreach (D2Domain dom in fem.Mesh.Brp[lvl].Dom.Where(x => x.Shp.Clone != null && sections.ShapeResults.ContainsKey(x.Shp.Clone)))
      {
        SynevanShape shape = dom.Shp.Clone;
        int curSmp = -1;

        simNumb.Clear();
        // Uses the same ID filter as the numSmp count, so curSmp never exceeds the rows allocated
        // in the first pass.
        foreach (DSimplex smp in dom.Smp.Where(s => s.ID < fem.Mesh.Brp[lvl].TotSmp))
        {
          ++curSmp;
          simNumb[smp] = curSmp;
          for (int j = 0; j < nvl; ++j)
          {
            int glbNodNum = smp.Nod[j].ID;
            // For example, simplices (5,7) then (7,9) give rows [0,1] and [1,2]: node 7 is
            // numbered on first sight and reused after that.
            if (!renumbered.ContainsKey(glbNodNum))
            {
              // assign a new node number
              sections.ShapeResults[shape].Simplexes[curSmp, j] = ++curNod;
              renumbered[glbNodNum] = curNod;
              sections.Indexes[curNod] = renumbered[glbNodNum];
              sections.Points[curNod] = new Point(back.NodCrd[glbNodNum][0] * tolNTN,
                                             back.NodCrd[glbNodNum][1] * tolNTN);
              foreach (ResultSet result_set in sections.ResultSets.Values)
              {
                // averaged over neighoring elements
                int subNumb = result_set.Averaged ? renumbered[glbNodNum] : curNod;
                // Node results are computed and added only at a node's first encounter, so a
                // shared node gets values from this one call.
                double[] nodvls = FormSectionNodeResult(result, result_set, EFEType.Line, shape as Synevan.Shapes.Edge, fem.Mesh.Bck.NodCrd[glbNodNum]);

                for (int k = 0; k < nodvls.Length; ++k)
                {
                  // k walks nodvls by position and indexes Variables with the same number, so both
                  // must list variables in the same order.
                  if ((result_set.Variables[k].Refs == null))    // average value over neighboring elements.
                    result_set.Variables[k].Values[subNumb] += nodvls[k];
                }
              }
            }
            else
            {
              // assign the pre-assigned node number
              sections.ShapeResults[shape].Simplexes[curSmp, j] = renumbered[glbNodNum];
            }
          }
        }

        // The tree is built only after every row of this shape's Simplexes has been filled, and it
        // reads the shared Points array.
        if (sections.ShapeResults.ContainsKey(shape))
          sections.ShapeResults[shape].BuildTree(shape, sections.Points);
      }

      foreach (ResultSet section in sections.ResultSets.Values)
      {
        // Ranges are formed only after all section values have been accumulated.
        section.FormRange(sections, fem.Mesh, lvl);
      }

      // The deformation vectors that sections reuse are only built for these analysis types.
      switch (anlTyp)
      {
        case EAnalysisType.Coupled:
        case EAnalysisType.Deformation:
        case EAnalysisType.Dynamic:
        case EAnalysisType.FourPointLoad:
        case EAnalysisType.ThreePointLoad:
        case EAnalysisType.Flow:
          {
            if (sections.ResultSets.ContainsKey(Out_SectionalResults))
            {

              // this part add deformations to be available in section results. used in report only.
              string stgInitial = VarIdx.ContainsKey("∆u[K0x]" + Out_StageDisplacements + Out_Displacements + resTyp.ToString()) ? "K0" : "";
              // The stage name uses the "∆u[K0x]" form when a K0 displacement key exists and
              // "∆u[x]" otherwise. In both cases the variable at the next index is taken as the
              // second vector component.
              string dspNmInitial = "∆u[" + stgInitial + "x]" + Out_StageDisplacements + Out_SectionalResults + resTyp.ToString();
              if (VarIdx.ContainsKey(dspNmInitial))
              {
                sections.StageDeformationVectors = new ResultVariable("StageDeformations", EResVarType.Vector);
                int curIdx = VarIdx[dspNmInitial];
                sections.StageDeformationVectors.Refs = new List<ResultVariable> {
                  sections.ResultSets[Out_SectionalResults].Variables[curIdx],
                  sections.ResultSets[Out_SectionalResults].Variables[curIdx + 1],
                };
              }
              string dspNm = "u[x]" + Out_TotalDisplacements + Out_SectionalResults + resTyp.ToString();
              if (VarIdx.ContainsKey("u[x]" + Out_TotalDisplacements + Out_SectionalResults + resTyp.ToString()))
              {

                sections.TotalDeformationVectors = new ResultVariable("TotalDeformations", EResVarType.Vector);
                int curIdx = VarIdx[dspNm];
                sections.TotalDeformationVectors.Refs = new List<ResultVariable> {
                  sections.ResultSets[Out_SectionalResults].Variables[curIdx],
                  sections.ResultSets[Out_SectionalResults].Variables[curIdx + 1],
                };

              }
              else
              {
                // Without total displacements, both properties point to the stage vector. That
                // vector is null if it was not built above.
                sections.TotalDeformationVectors = sections.StageDeformationVectors;
              }
            }
            break;
          }
        default:
          break;
      }

      // make sure to call Clear result sets after above :
      foreach (string name in sections.ResultSets.Keys.ToList())
      {
        ResultSet resSet = sections.ResultSets[name];
        // A set whose variables have no value arrays keeps maxVal at 0 and so counts as all zero.
        double maxVal = 0;
        foreach (ResultVariable variable in resSet.Variables.Values.Where(v => v.Type != EResVarType.Shape && v.Values != null))
        {
          maxVal = Math.Max(maxVal, variable.Values.MaxValAbs());
        }

        // A near-zero set is removed only when both deformation vectors exist with Refs and
        // neither refers to any variable of that set. If either vector is null, the set is kept.
        if (maxVal < 1e-12)
        {
          if ((sections.TotalDeformationVectors != null) && (sections.TotalDeformationVectors.Refs != null) && (!sections.TotalDeformationVectors.Refs.Any(r => resSet.Variables.Any(v => r == v.Value))) &&
           (sections.StageDeformationVectors != null) && (sections.StageDeformationVectors.Refs != null) && (!sections.StageDeformationVectors.Refs.Any(r => resSet.Variables.Any(v => r == v.Value))))
            sections.ResultSets.Remove(name);
        }
      }
    }

    /// <summary>
    /// Raises CrtVal maxima from the ranges of nodal and element-center variables, skipping sets
    /// named with "Initial". It only compares against values already in CrtVal and does not reset
    /// them first.
    /// </summary>
    public void FormCriticalResults(StageResults result)
    {
      foreach (EResType resTyp in result.Keys.Where(r => r == EResType.Nodal || r == EResType.ElementCenter))
        foreach (ResultSet resSet in result[resTyp].ResultSets.Values.Where(r => !r.Name.Contains("Initial")))
          foreach (ResultVariable variable in resSet.Variables.Values)
        {
          switch (variable.Name)
          {
            case "σ[xx]":
            case "σ[yy]":
            case "σ[zz]":
            case "σ[xy]":
              // Takes the larger of |minimum| and maximum. For example, a range from -5 to 3 gives
              // 5, and a range from -2 to 4 gives 4.
              CrtVal[Out_MaxStress].Value = Math.Max(CrtVal[Out_MaxStress].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
              break;

            case "ε[xx]":
            case "ε[yy]":
            case "ε[zz]":
            case "ε[xy]":
              CrtVal[Out_MaxStrain].Value = Math.Max(CrtVal[Out_MaxStrain].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
              break;

            case "|u|":
              CrtVal[Out_MaxDisplacement].Value = Math.Max(CrtVal[Out_MaxDisplacement].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
              break;

            case "|q|":
              CrtVal[Out_MaxFlux].Value = Math.Max(CrtVal[Out_MaxFlux].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
              break;

            case "p[s]":
            case "p[e]":
              CrtVal[Out_MaxPorePressure].Value = Math.Max(CrtVal[Out_MaxPorePressure].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
              break;

            default:
              // Normal force is shared by several structural kinds, so the variable's Category
              // picks which critical entry it updates.
              if (variable.Name == Out_NormalForce)
              {
                if (variable.Category == Out_NailForces)
                  CrtVal[Out_MaxNailForce].Value = Math.Max(CrtVal[Out_MaxNailForce].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
                else if (variable.Category == Out_GeogridForces)
                  CrtVal[Out_MaxGeogridForce].Value = Math.Max(CrtVal[Out_MaxGeogridForce].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
                else if (variable.Category == Out_ConnectorForces)
                  CrtVal[Out_MaxConnectorForce].Value = Math.Max(CrtVal[Out_MaxConnectorForce].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
              }
              else if (variable.Name == Out_BendingMoment && variable.Category == Out_PlateForces)
              {
                CrtVal[Out_MaxPlateMoment].Value = Math.Max(CrtVal[Out_MaxPlateMoment].Value, Math.Max(Math.Abs(variable.Range.MinimumValue), variable.Range.MaximumValue));
              }
              break;
          }
        }

      // Iterates over a copied key list so entries can be removed during the loop.
      foreach (string s in CrtVal.Keys.ToList())
      {
        // Entries never raised above 1e-12 are removed, so only nonzero maxima stay.
        if (CrtVal[s].Value <= 1e-12)
          CrtVal.Remove(s);
      }
    }

    /// <summary>
    /// Rebuilds the Integrals table of one shape. Node shapes take sums from Nodal or Element
    /// results, and Edge shapes take integrals from ElementCenter results.
    /// </summary>
    public void FormIntegrals(StageResults result, EResType resTyp, SynevanShape shape)
    {
      if (shape != null)
      {
        // The table is replaced on every call. A key produced by a later result set overwrites the
        // same key from an earlier set.
        result[resTyp].ShapeResults[shape].Integrals = new Dictionary<string, double>();

        foreach (KeyValuePair<string, ResultSet> kpsr in result[resTyp].ResultSets)
        {
          // Any other pairing of shape and result type adds nothing, so the table can stay empty.
          if (shape is Node && (resTyp == EResType.Nodal || resTyp == EResType.Element))
          {
            foreach (KeyValuePair<string, double> sumInfo in (shape as Node).FormSumVals(result, resTyp, kpsr.Value))
            {
              result[resTyp].ShapeResults[shape].Integrals[sumInfo.Key] = sumInfo.Value;
            }
          }
          else if (shape is Edge && resTyp == EResType.ElementCenter)
          {
            foreach (KeyValuePair<string, double> sumInfo in (shape as Edge).FormIntegralVals(result, resTyp, kpsr.Value))
            {
              result[resTyp].ShapeResults[shape].Integrals[sumInfo.Key] = sumInfo.Value;
            }
          }
        }
      }
    }

    /// <summary>
    /// Refreshes the global XY plot and one plot per result point and element type. init and update
    /// first rebuild the plot and result-point dictionaries.
    /// </summary>
    public StageResults FormPlots(StageResults result, bool init = false, bool update = false)
    {
      if (init)
        InitPlotDic(result);

      if (update)
        InitResPointDic();

      EDimensionality dimen = Analysis.Stage.Dimensionality;

      FormPlotGeneral(XYplots["Global"]);

      foreach (ResultPoint pnt in ResPnt.Keys)
      foreach (EFEType typ in ResPnt[pnt].Keys)
      {
        // The key is Out_Point, the control number and the element type in parentheses, and it
        // must match an existing XYplots key.
        string which = Out_Point + " " + pnt.ControlNumber + " (" + typ + ")";
        FormPlotPoint(XYplots[which], pnt, dimen, typ, Tables.SclFct);
      }

      // The same StageResults instance that was passed in is returned.
      return result;
    }
  }
}
