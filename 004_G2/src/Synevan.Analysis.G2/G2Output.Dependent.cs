using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Data;
using Synevan.Numeric;
using Telmeza.Fem;

namespace Synevan.Analysis.G2
{
    public partial class G2Output
    {
        /// <summary>
        /// Forms the results of a node that depend on other results of the same node: for each stress or strain
        /// tensor of a category (components named X[xx], X[yy], X[zz] or X[θθ], X[xy] in any case, with an optional suffix such as ",p")
        /// the in-plane principal values X[1] &lt;= X[3], the out-of-plane value X[2], X[1]+X[3], |X[1]-X[3]|, the volumetric
        /// and shear strains X[v], X[s], the mean and deviatoric stresses p, q (p′, q′), the Lode angle (degrees) and the
        /// four "Ref" components of the principal vectors X[1]·v1, X[3]·v3 referenced by the principal vector variable.
        /// Nothing is formed at points of grey zones.
        /// </summary>
        /// <param name="resTyp">result type</param>
        /// <param name="resSet">result set</param>
        /// <param name="pnt">index of the point (averaged or not as the set)</param>
        /// <param name="grey">true if the point lies in a grey zone</param>
        public void FormDependentNodeResult(EResType resTyp, ResultSet resSet, int pnt, bool grey)
        {
            // Grey-zone points keep whatever values they already hold, because nothing dependent
            // is written there.
            if (grey)
                return;

            EDimensionality prbSts = this.Analysis.Fem.Info.Dimensionality;

            // Keys are sorted before grouping, so within each category the first tensor met is
            // decided by key order. Only that tensor sets p, q, Lode and Ref below.
            foreach (var group in resSet.Variables.Keys.OrderBy(k => k).GroupBy(k => resSet.Variables[k].Category))
            {
                // Variables with Refs, or with too short a value array, take no part either as
                // source or as target.
                List<ResultVariable> vars = group.Select(k => resSet.Variables[k]).Where(v => v.Refs == null && v.Values != null && pnt < v.Values.Length).ToList();
                bool first = true;

                // The newline separator keeps prefix and suffix apart, so two different
                // prefix/suffix pairs cannot form the same group key.
                foreach (var tensor in vars.Select(v => Tuple.Create(v, TensorName(v.Name))).Where(t => t.Item2 != null).GroupBy(t => t.Item2.Item1 + "\n" + t.Item2.Item2).ToList())
                {
                    string pre = tensor.First().Item2.Item1, sfx = tensor.First().Item2.Item2;
                    // θθ is stored as zz so that an axisymmetric hoop component acts as the
                    // out-of-plane value. ToDictionary throws if a tensor holds both zz and θθ, or
                    // two names that differ only in case.
                    Dictionary<string, ResultVariable> cmps = tensor.ToDictionary(t => t.Item2.Item3 == "θθ" ? "zz" : t.Item2.Item3, t => t.Item1);
                    double? xx = GetValue(cmps, "xx", pnt), yy = GetValue(cmps, "yy", pnt), zz = GetValue(cmps, "zz", pnt), xy = GetValue(cmps, "xy", pnt);
                    if (xx == null || yy == null || double.IsNaN(xx.Value) || double.IsNaN(yy.Value))
                        continue;
                    // A missing zz or xy counts as zero, while a missing or NaN xx or yy skips the
                    // tensor.
                    double sxx = xx.Value, syy = yy.Value, szz = zz ?? 0.0, sxy = xy ?? 0.0;
                    if (double.IsNaN(szz) || double.IsNaN(sxy))
                        continue;

                    // In-plane principal values and directions (ascending)
                    double[,] dyad = new double[,] { { sxx, sxy }, { sxy, syy } };
                    double[] eig = new double[2];
                    double[,] vec = new double[2, 2];
                    NumMethods.Jacobi(dyad, 2, eig, vec, 50);
                    NumMethods.EigenSort(2, eig, vec, true);

                    string one = pre + "[1" + sfx + "]", three = pre + "[3" + sfx + "]";
                    SetValue(vars, one, pnt, eig[0]);
                    SetValue(vars, pre + "[2" + sfx + "]", pnt, szz);
                    SetValue(vars, three, pnt, eig[1]);
                    SetValue(vars, one + "+" + three, pnt, eig[0] + eig[1]);
                    // The ascending sort keeps this difference non-negative. Example: xx=10, yy=4,
                    // xy=4 give X[1]=2, X[3]=12, a sum of 14 and a difference of 10.
                    SetValue(vars, "|" + one + "-" + three + "|", pnt, eig[1] - eig[0]);

                    // Invariants
                    double[] cmp = prbSts == EDimensionality.PlaneStress ? new double[] { sxx, syy, sxy } : new double[] { sxx, syy, szz, sxy };
                    double[] dev = null;
                    // In plane stress cmp holds only xx, yy and xy, so zz takes no part in the
                    // invariants or the Lode angle.
                    double mean = Stress.I1(cmp, ref dev, prbSts);
                    double J2 = Stress.J2(dev);
                    SetValue(vars, pre + "[v" + sfx + "]", pnt, 3.0 * mean);
                    // X[s] is two thirds of the q formed below (2/√3 against √3).
                    SetValue(vars, pre + "[s" + sfx + "]", pnt, 2.0 / Math.Sqrt(3.0) * J2);

                    // Only the first complete tensor of a category yields p, q, Lode and Ref.
                    if (!first)
                        continue;
                    first = false;

                    string prime = pre.EndsWith("′") ? "′" : "";
                    SetValue(vars, "p" + prime, pnt, mean);
                    SetValue(vars, "q" + prime, pnt, Math.Sqrt(3.0) * J2);
                    foreach (ResultVariable lode in vars.Where(v => v.Name.StartsWith("Lode")))
                        lode.Values[pnt] = Stress.Lode(cmp, prbSts) / (Math.PI / 180.0);

                    // Principal vectors referenced by the vector variable of the category
                    List<ResultVariable> refs = vars.Where(v => v.Name == "Ref").ToList();
                    // The columns of vec are the eigenvectors. The Ref variables, in key order and
                    // at most four, receive x and y of X[1]·v1 and then of X[3]·v3.
                    double[] prc = { eig[0] * vec[0, 0], eig[0] * vec[1, 0], eig[1] * vec[0, 1], eig[1] * vec[1, 1] };
                    for (int i = 0; i < Math.Min(4, refs.Count); i++)
                        refs[i].Values[pnt] = prc[i];
                }
            }
        }

        /// <summary>
        /// Splits a tensor component name X[cc,s] into the prefix X, the suffix ",s" and the component cc
        /// (xx, yy, zz, θθ or xy, in lower case); null if not a component.
        /// </summary>
        private static Tuple<string, string, string> TensorName(string name)
        {
            int bgn = name.LastIndexOf('[');
            if (bgn <= 0 || !name.EndsWith("]"))
                return null;
            // Example: "σ′[XX,p]" gives prefix "σ′", suffix ",p" and component "xx". The check bgn
            // <= 0 rejects names with nothing before '['.
            string inner = name.Substring(bgn + 1, name.Length - bgn - 2);
            int sep = inner.IndexOf(',');
            string cmp = (sep < 0 ? inner : inner.Substring(0, sep)).ToLowerInvariant();
            if (cmp != "xx" && cmp != "yy" && cmp != "zz" && cmp != "θθ" && cmp != "xy")
                return null;
            return Tuple.Create(name.Substring(0, bgn), sep < 0 ? "" : inner.Substring(sep), cmp);
        }

        private static double? GetValue(Dictionary<string, ResultVariable> cmps, string cmp, int pnt)
        {
            // A component that is present may still be NaN, and the caller checks for it.
            return cmps.ContainsKey(cmp) ? cmps[cmp].Values[pnt] : (double?)null;
        }

        private static void SetValue(List<ResultVariable> vars, string name, int pnt, double value)
        {
            // Every variable with exactly this name gets the value, and an absent name writes
            // nothing.
            foreach (ResultVariable v in vars.Where(r => r.Name == name))
                v.Values[pnt] = value;
        }
    }
}
