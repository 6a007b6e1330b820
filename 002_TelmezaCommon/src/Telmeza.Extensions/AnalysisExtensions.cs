/*
 * Prepares finite element results for display. FormDicreteBoundary walks a domain's sub-domains
 * breadth first and, for each edge or node shape accepted by GetDeformableFeatures, stores node-id
 * rows in ResultBlock.ShapeResults copied from the parent shape's simplexes, so the parent's entry
 * must exist first. FormRange scans the ShapeResults of one level to set each mesh variable's
 * display range, snapping negligible values to zero. The other helpers tokenize text, map types to
 * levels, reorder packed triangular data, fill material parameter distributions and format
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.Globalization;
using Synevan.Data;
using Synevan.Mesh;
using Telmeza.Mesh;
using Telmeza.Mesh.D2;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Numeric;

namespace Telmeza.Extensions
{
  public static class AnalysisExtensions
  {
    /// <summary>
    /// Returns the non-empty tokens of the next line split on spaces and commas, or null at end of
    /// input; "1, 2" splits into "1", "", "2" and gives ["1", "2"].
    /// </summary>
    public static List<string> ReadWords(this StringReader reader)
    {
      String line;
      line = reader.ReadLine();

      if (line == null) { return null; }

      var words = line.Split(' ', ',');

      var Ans = new List<string>();

      foreach (string item in words)
        if (!String.IsNullOrEmpty(item))
          Ans.Add(item);

      return Ans;
    }

    public static List<string> ReadWords(this string line)
    {

      var words = line.Split(' ', ',');

      var Ans = new List<string>();

      foreach (string item in words)
        if (!String.IsNullOrEmpty(item))
          Ans.Add(item);

      return Ans;
    }

    /// <summary>
    /// Faces take dim, edges and piles dim - 1, nodes 1, and boundaries or any other type 0.
    /// </summary>
    public static int GetLevel(this EFEType type, int dim)
    {
      switch (type)
      {
        case EFEType.Face:
          return dim;
        case EFEType.Edge:
        case EFEType.Pile:
          return dim - 1;
        case EFEType.Node:
          return 1;
        case EFEType.Boundary:
          return 0;
        default:
          return 0;
      }
    }

    public static int GetLevel(this string type)
    {
      switch (type)
      {
        case "V":
          return 3;
        case "S":
          return 2;
        case "L":
          return 1;
        case "N":
          return 0;
        default:
          return 0;
      }
    }

    /// <summary>
    /// Converts ascending packed indices of a lower triangle stored column by column, column d
    /// holding n - d entries for rows d to n - 1, into row numbers, and rewrites colLst in place to
    /// each entry's offset within its column. For n = 3 and colLst [0, 2, 4, 5], column 0 spans 0
    /// to 2, column 1 spans 3 to 4 and column 2 holds 5, so rows are [0, 2, 2, 2] and colLst
    /// becomes [0, 2, 1, 0].
    /// </summary>
    public static List<int> GetTensorRowsFromColList(int n, List<int> colLst, List<double> cmpLst)
    {
      int lstSz = colLst.Count;
      List<int> rowLst = new List<int>(lstSz);

      int i0 = 0, s0 = 0, row = 0;
      for (int d = 0; d < n; d++)
      {
        int i = i0;
        int s = i0 + (n - d);
        int s1 = s0 + (n - d);

        // At most n - d entries fit column d; the scan stops at the first index at or past s1,
        // where the next column starts, and leaves it for that column.
        for (int j = i0; j < Math.Min(s, lstSz); j++)
        {
          if (colLst[j] >= s1) { break; }

          rowLst.Add(colLst[j] - s0 + d);

          colLst[j] -= s0;
          if (colLst[j] != rowLst[j]) { cmpLst[j] *= 0.5; }
          i++;
        }
        if (i >= lstSz) { break; }
        i0 = i;
        s0 = s1;
      }
      return rowLst;
    }

    /// <summary>
    /// Reorders a lower triangle packed column by column into diagonal order, main diagonal first,
    /// then each subdiagonal. n solves szx = n(n+1)/2: 6 values give sqrt(49) = 7 and n = 3, and
    /// the output is x[0], x[3], x[5], x[1], x[4], x[2]. A non-triangular length truncates n and
    /// leaves trailing output entries zero.
    /// </summary>
    public static double[] FromColWiseToDiag(this double[] x)
    {
      var szx = x.Length;
      var n = (-1 + (int)Math.Sqrt(1 + 8 * szx)) / 2;

      var ans = new double[szx];
      int k = 0;

      // Pass i gathers diagonal offset i: from x[i], row i of column 0, each step adds t, the
      // current column's length, to reach the next column one row lower.
      for (int i = 0; i < n; i++)
      {
        int j = i;
        int t = n;
        for (int s = i; s < n; s++)
        {
          ans[k++] = x[j];
          j += t;
          t--;
        }
      }

      return ans;
    }

    /// <summary>
    /// Min and max are taken over non-NaN values at the nodes of level-lvl shapes that have
    /// results, skipping grayed shapes unless all of them are grayed. Values near zero are then
    /// snapped and the range recomputed over visited nodes, and a flat range is padded.
    /// </summary>
    public static void FormRange(this ResultSet resSet, ResultBlock resBlk, SimplexMesh mesh, int lvl)
    {
      var refs = resSet.Variables.Keys.ToArray();
      for (int varID = 0; varID < refs.Length; varID++)
      {
        // If it's a mesh variable i.e. the results are not given by a mapper
        if (resSet.Variables[varID].Refs == null)
        {
          var rng = resSet.Variables[varID].Range;
          // With averaged results, simplex node ids pass through the block's Indexes before they
          // index the value array.
          var orgStt = resSet.Averaged;
          var rIdxs = resBlk.Indexes;

          if (resSet.Variables[varID].Values.Length > 0)
          {
            var varVal = resSet.Variables[varID].Values;
            // chk marks visited positions so the snap and range pass below ignores all others.
            var chk = Vec.Init(new int[varVal.Length], 0);
            var fGrayAll = mesh.Brp[lvl].Dom.Where(d => d.Lvl == lvl && d.Shp.Clone != null && resBlk.ShapeResults.ContainsKey(d.Shp.Clone)).All(d => resSet.Variables[varID].GrayedFaces.Contains(d.Shp.Clone));
            foreach (var fc in mesh.Brp[lvl].Dom.Where(d => d.Lvl == lvl && d.Shp.Clone != null && resBlk.ShapeResults.ContainsKey(d.Shp.Clone)))
            {
              var fcRes = resBlk.ShapeResults[fc.Shp.Clone].Simplexes;
              if (!resSet.Variables[varID].GrayedFaces.Contains(fc.Shp.Clone) || fGrayAll)
                for (int sid = 0; sid < fcRes.GetLength(0); sid++)
                  for (int node = 0; node < lvl + 1; node++)
                  {
                    var nid = fcRes[sid, node];
                    var gid = orgStt ? rIdxs[nid] : nid;
                    var val = varVal[gid];
                    if (!double.IsNaN(val))
                    {
                      rng.LowerValue = Math.Min(rng.LowerValue, val);
                      rng.UpperValue = Math.Max(rng.UpperValue, val);
                      chk[gid] = 1;
                    }
                  }
            }

            // A bound left at Double.MaxValue or Double.MinValue, meaning no value widened it from
            // those starts, falls back to 0.
            if (rng.LowerValue == Double.MaxValue) rng.LowerValue = 0;
            if (rng.UpperValue == Double.MinValue) rng.UpperValue = 0;

            var avgAbs = 0.5 * (Math.Abs(rng.LowerValue) + Math.Abs(rng.UpperValue));
            if (avgAbs < 1E-12)
            {
              Vec.Init(varVal, 0);
              rng.LowerValue = 0;
              rng.UpperValue = 0;
            }
            else
            {
              rng.LowerValue = Double.MaxValue;
              rng.UpperValue = Double.MinValue;
              // Bounds -2 and 4 give avgAbs 3 and threshold 3E-9, so a visited value of 1E-10
              // becomes 0.
              var threshold = avgAbs * 1E-9;
              for (int i = 0; i < varVal.Length; i++)
                if (chk[i] != 0)
                {
                  varVal[i] = (Math.Abs(varVal[i]) > threshold) ? varVal[i] : 0;
                  rng.LowerValue = Math.Min(rng.LowerValue, varVal[i]);
                  rng.UpperValue = Math.Max(rng.UpperValue, varVal[i]);
                }
            }

            // A range narrower than 1E-12 * max(1, avgAbs) is widened by that amount on each side:
            // all values 5 give [5 - 5E-12, 5 + 5E-12], and the zeroed case gives [-1E-12, 1E-12].
            var adjustment = Math.Abs(rng.LowerValue - rng.UpperValue) > 1E-12 * Math.Max(1, avgAbs) ? 0 : 1E-12 * Math.Max(1, avgAbs);
            rng.SetRange(rng.LowerValue -= adjustment, rng.UpperValue += adjustment);
          }
        }
      }
    }

    /// <summary>
    /// Collects the feature types whose results show on shape: body loads on faces, loads and
    /// structural elements for displacement, boundary conditions and result items for load, with
    /// structural elements under load only in structural analysis. A reference edge adds its piles
    /// for displacement.
    /// </summary>
    public static HashSet<Type> GetDeformableFeatures(this SynevanShape shape, EResType resTyp, EAnalysisType anlTyp, SynevanShape refShape = null)
    {
      HashSet<Type> loaded = new HashSet<Type>();

      // False only when shape is an Edge, results are Load and the Node clause fails; while true,
      // an empty collection makes the method return null, which callers treat as skip.
      bool CheckEdgeIfnFc = !(shape is Edge) || (resTyp != EResType.Load) || ((shape is Node) && (!(shape as Node).Edges.Any(e => e.Edge.Features.Any(f => f.Value is Structural))));

      foreach (var feature in shape.Features.Values.Where(f => f is SynevanFeature))
      {
        if (shape is Face)
        {
          if (feature is BodyLoad)
            loaded.Add(feature.GetType());
        }
        else if (shape is Edge)
        {
          if (resTyp == EResType.Displacement)
          {
            if (feature is DistributedLoad || feature is BodyLoad || feature is Plate || feature is Pile || feature is Nail || feature is GeoGrid || feature is Connector)
              loaded.Add(feature.GetType());
          }
          else if (resTyp == EResType.Load)
          {
            if (feature is FlowBC || feature is Support || feature is ShearJoint || feature is WaterTable || feature is FixedExcessPressure || feature is ResultSection)
              loaded.Add(feature.GetType());
            else if (feature is DistributedLoad)
            {
              if (!shape.ContainsFeature(typeof(Plate)) && !shape.ContainsFeature(typeof(GeoGrid)) && !shape.ContainsFeature(typeof(Connector)) && !shape.ContainsFeature(typeof(Pile)) && !shape.ContainsFeature(typeof(Nail)))
                loaded.Add(feature.GetType());
            }
            else if ((feature is Plate || feature is Pile || feature is Nail || feature is GeoGrid || feature is Connector) && anlTyp == EAnalysisType.Structural)
              loaded.Add(feature.GetType());
          }
        }
        else if (shape is Node)
        {
          if (resTyp == EResType.Displacement)
          {
            if (feature is PlateBC || feature is ResultPoint || feature is FixedEndAnchor || feature is ConcentratedLoad)
              loaded.Add(feature.GetType());
          }
          else if (resTyp == EResType.Load)
          {
            if (feature is ResultPoint || feature is WaterTable)
              loaded.Add(feature.GetType());
            else if ((feature is PlateBC || feature is ResultPoint || feature is FixedEndAnchor || feature is ConcentratedLoad) && anlTyp == EAnalysisType.Structural)
              loaded.Add(feature.GetType());
          }
        }

      }

      if (refShape != null)
        foreach (var feature in refShape.Features.Values.Where(f => f is SynevanFeature))
        {
          if (refShape is Edge && resTyp == EResType.Displacement)
          {
            if (feature is Pile)
              loaded.Add(feature.GetType());
          }
        }

      CheckEdgeIfnFc = CheckEdgeIfnFc && loaded.Count == 0;

      if (!CheckEdgeIfnFc)
        return loaded;
      else
      {
        loaded = null;//not inited so won't appear in list
        return null;
      }

    }

    /// <summary>
    /// For load results on an edge carrying both a Support of type Translation and a ShearJoint,
    /// returns those two types and removes Support from deformableFeatures in place, which must
    /// then be non-null; otherwise returns null.
    /// </summary>
    public static HashSet<Type> GetStationaryFeatures(this SynevanShape shape, EResType resTyp, HashSet<Type> deformableFeatures)
    {
      HashSet<Type> stationaryFeatures = null;
      if (resTyp == EResType.Load && shape is Edge &&
                        shape.ContainsFeature(typeof(Support)) && shape.ContainsFeature(typeof(ShearJoint)) &&
                        shape.FeatureOfType<Support>().Type == ESupportType.Translation)
      {
        stationaryFeatures = new HashSet<Type>();
        stationaryFeatures.Add(typeof(Support));
        stationaryFeatures.Add(typeof(ShearJoint));
        deformableFeatures.Remove(typeof(Support));
      }

      return stationaryFeatures;
    }

    /// <summary>
    /// Fills resBlk.ShapeResults for each descendant edge or node shape that is in graph and has
    /// non-null deformable features. Rows copy node ids from the supporting simplex of dom's own
    /// shape, found through the background mesh and located by BckRes. Children without a cloned
    /// shape are neither processed nor descended into.
    /// </summary>
    public static void FormDicreteBoundary(this ResultBlock resBlk, EResType resTyp, Graph graph, SimplexMesh mesh, Dictionary<DSimplex, int> BckRes, EAnalysisType anlTyp, D2Domain dom, int lvl)
    {
      int dim = mesh.Dim;
      var scl = 1.0 / mesh.SclFct;

      var b = mesh.Bck;
      var ca = new HashSet<D2Domain>() { dom };

      while (ca.Count > 0)
      {
        var cb = new HashSet<D2Domain>();
        foreach (var dm in ca)
          for (int k = 0; k < dm.Chl.Count; k++)
          {
            var ch = dm.Chl[k] as D2Domain;
            var sp = ch.Shp.Clone;
            if (sp != null)
            {
              cb.Add(ch);

              var dResStr = resBlk.ShapeResults;
              var loadFeatures = sp.GetDeformableFeatures(resTyp, anlTyp, dom.Shp);
              if (graph.Contains(sp) && loadFeatures != null)
              {
                if (sp is Edge)
                {
                  var ea = sp as Edge;
                  int orn = (dm.Orn[k] < 0) ? 2 : 1;//2 for negative orientation, 1 otherwise
                  int sz = 0;

                  // sz, the count of simplexes with IDs below mesh.Brp[1].TotSmp, is both the
                  // number of rows written and the row offset on a later visit.
                  foreach (var smp in ch.Smp.Where(smp => smp.ID < mesh.Brp[1].TotSmp))
                    sz++;

                  int presentLines = 0;
                  int[,] tmp;
                  // The first visit allocates sz rows per adjacent face, with node ids in the
                  // first columns and the orientation in column lvl; a visit from another domain
                  // writes into the same array from row sz.
                  if (!dResStr.ContainsKey(sp))
                  {
                    tmp = new int[ea.GetFaces().Count * sz, lvl + 1];
                    dResStr[sp] = new Synevan.Data.ShapeResults();
                    dResStr[sp].DeformableFeatures = loadFeatures;
                  }
                  else
                  {
                    tmp = dResStr[ea].Simplexes;
                    presentLines = sz;
                  }
                  for (int j = 0; j < sz; j++)
                  {
                    var smp = ch.Smp[j] as D2Simplex;
                    var p = Vec.Multiply(smp.Cnt, scl).ToPoint();
                    var nml = ea.Normal(p, true, false).ToArray();
                    var s0 = smp.FindSup(b, dom, lvl, nml, dm.Orn[k]);
                    // A simplex without a support in BckRes leaves its row untouched, zero in a
                    // fresh array.
                    if (s0 != null && BckRes.ContainsKey(s0))
                    {
                      var ns = smp.GetSupNodes(s0);
                      var sw = BckRes[s0];
                      tmp[j + presentLines, lvl] = orn;
                      for (int i = 0; i < ns.Count; i++)
                        tmp[j + presentLines, i] = dResStr[dom.Shp.Clone].Simplexes[sw, ns[i]];
                    }
                  }
                  dResStr[sp].Simplexes = tmp;
                }
                else if (sp is Node)
                {
                  if (!dResStr.ContainsKey(sp))
                  {
                    dResStr[sp] = new Synevan.Data.ShapeResults();
                    dResStr[sp].DeformableFeatures = loadFeatures;

                    for (int j = 0; j < ch.Smp.Count; j++)
                    {
                      var smp = ch.Smp[j] as D2Simplex;
                      var s0 = smp.FindSup(b, dom, lvl, null, dm.Orn[k]);
                      if (s0 != null && BckRes.ContainsKey(s0))
                      {
                        var sw = BckRes[s0];
                        var ns = smp.GetSupNodes(s0);
                        var tmp2 = new int[1, 1];
                        for (int i = 0; i < ns.Count; i++)
                          tmp2[j, i] = dResStr[dom.Shp.Clone].Simplexes[sw, ns[i]];
                        dResStr[sp].Simplexes = tmp2;
                      }
                    }
                  }
                }
                dResStr[sp].StationaryFeatures = sp.GetStationaryFeatures(resTyp, dResStr[sp].DeformableFeatures);
              }
            }
          }
        ca = cb;
      }
    }

    /// <summary>
    /// For each stage entry with a material parameters result set, fills slots 0, 1, 2 and on with
    /// one distribution per used parameter that NeedDistribution accepts, overwriting those slots.
    /// </summary>
    public static void FormMPDistributions(this StageResults result)
    {
      foreach (var key in result.Keys.Where(k => result[k].ResultSets.ContainsKey(Synevan.Localize.Resources.Anl.Out_MaterialParameters)))
      {
        var resSet = result[key].ResultSets[Synevan.Localize.Resources.Anl.Out_MaterialParameters];

        int i = 0;
        foreach (var parInfo in result.GetUsedMaterialParameters(key).Where(p => p.NeedDistribution(result.Materials)))
          resSet.Variables[i++] = result.GetMatParameterDistribution(key, parInfo.FilteredDisplayName, parInfo.MaterialType);

      }
    }

    /// Indicates if there exists a material for the given parameter with a parameter distribution
    public static bool NeedDistribution(this MaterialParameterInfo par, Dictionary<Synevan.Data.Material, HashSet<SynevanShape>> materials)
    {
      // Only materials whose type name matches are checked; the first with a non-constant depth
      // dependency, or Statistical or Distribution data, gives true.
      foreach (var mat in materials.Keys.Where(m => m.MaterialTypeName.Name == par.MaterialType))
      {
        var prty = mat.Parameters.GetPropertyByDisplayName(par.FilteredDisplayName, true);
        if (prty != null)
        {
          // Get the material parameter property.
          var mPrm = (MaterialParameter)(prty.GetValue(prty.Name) ?? 0.0);
          var mData = mPrm.Data[EMaterialParameterDependency.None];

          // Detects varying by depth position
          if (mPrm.Data[EMaterialParameterDependency.Depth].Type != EMaterialParameterType.Constant ||
              mData.Type == EMaterialParameterType.Statistical ||
              mData.Type == EMaterialParameterType.Distribution)
            return true;
        }
      }
      return false;
    }

    public static string VelFormat(this double number)
    {

      // Magnitudes above 0.001 print with three decimals and a space before the unit; smaller ones
      // print in scientific form with the unit appended directly, so 0.0005 gives 5.0E-4 then the
      // unit.
      return Math.Abs(number) > 0.001 ? number.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " " + Synevan.Localize.Resources.Anl.Unt_Length : number.ToString("0.0E+0", System.Globalization.CultureInfo.InvariantCulture) + Synevan.Localize.Resources.Anl.Unt_Length;
    }

    /// <summary>
    /// Rounds to four significant digits when the decimal exponent lies within four of zero,
    /// otherwise uses scientific notation. 1234.5678 has log10 3.09, up 4 and div 10^4, so
    /// 0.12345678 rounds to 0.1235, about 1235; 0.012346 gives div 10^-1 and about 0.01235. Zero
    /// has an infinite log and takes the scientific branch.
    /// </summary>
    public static string CriticalValueFormat(this double number)
    {
      double large = Math.Log10(Math.Abs(number));

      double up = Math.Ceiling(Math.Abs(large));

      if (up <= 4)
      {
        int sign = Math.Sign(large);
        double div = Math.Pow(10, (up - ((sign > 0) ? 0 : 1)) * sign);

        return (Math.Round(number / div, 4) * div).ToString(System.Globalization.CultureInfo.InvariantCulture);
      }
      else
        return number.ToString("0.000E+0", System.Globalization.CultureInfo.InvariantCulture);
    }

  }
}
