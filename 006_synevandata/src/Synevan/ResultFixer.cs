/*
 * Sets display unit strings on result variables after an analysis. The static constructor turns a
 * table from unit to variable names into lookups by name, plus a table keyed by material and
 * field. PostAnalysis walks each stage, result block and result set, and each variable takes the
 * first match: material key, then name, then " (-)" when it had no units. When a stage is given,
 * the length-type names are then overridden by analysis type.
 */
using System.Collections.Generic;
using System.Linq;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Numeric;

namespace Synevan
{
    public class ResultFixer
    {
        private static Dictionary<string, string> _unitMap;
        private static Dictionary<string, string> _materialUnitMap;
        /// <summary>
        /// Names whose unit depends on the stage's analysis type; this check runs after the table
        /// lookups and overrides them.
        /// </summary>
        private HashSet<string> _lengthFields =
            new HashSet<string>
            {
                "∆u[x]", "∆u[y]", "|∆u|",
                "u[x]", "u[y]", "|u|",
                "θ", "∆θ",
                "ε", "ε[p]",
                "κ[e]",
                "ω"
            };

        static ResultFixer()
        {
            // Each unit string lists the variable names it labels; ToDictionary below throws on a
            // repeated name, failing type initialization, so each name must sit under one unit
            // only.
            var units = new Dictionary<string, string[]>
            {
                {Resources.Anl.Unt_MPa, new[] {"E[50,ref]", "E[ur,ref]", "E[u]"}},

                {
                    Resources.Anl.Unt_Stress,
                    new[]
                    {
                        "σ[xx]", "σ[yy]", "σ[zz]", "σ[xy]",
                        "σ[1]", "σ[2]", "σ[3]", "σ[1]+σ[3]", "|σ[1]-σ[3]|",
                        "p", "q", Resources.Anl.Out_YieldFunction,
                        "E", "c", "k[t]", "σ[0]", "σ[s]", "p[ref]", "σ[ci]", "σ[t]", "k", "s[u]", "s[uc]"
                    }
                },
                {"°", new[] {"Lode angle", "ϕ", "ϕ[t]", "ψ", "δϕ", "ϕ[1]", "ϕ[2]"}},
                {"%", new[] {"ε[c,50]", "ε[e,50]"}},

                {
                    "-",
                    new[]
                    {
                        "ε[xx]", "ε[yy]", "ε[zz]", "ε[xy]",
                        "ε[1]", "ε[3]", "|ε[1]-ε[3]|", "ε[v]", "ε[s]", "ε[1],ε[3] vectors",
                        "ε[xx,p]", "ε[yy,p]", "ε[zz,p]", "ε[xy,p]",
                        "ε[1,p]", "ε[3,p]", "|ε[1,p]-ε[3,p]|", "ε[v,p]", "ε[s,p]", "ε[1,p],ε[3,p] vectors",
                        "ε[xx,e]", "ε[yy,e]", "ε[zz,e]", "ε[xy,e]",
                        Resources.Dat.Enm_PlasticMultiplier, "ν", "K[0]", "S"

                    }
                },
                {Resources.Anl.Unt_Weight, new[] {"γ[dry]", "γ[sat]"}},
                {Resources.Anl.Unt_Flux, new[] {"K[x]", "K[y]", "q[n]"}},
                {Resources.Anl.Unt_Length, new[] {"h{*}"}},
                {Resources.Anl.Unt_DForce, new[] {"Normal Stiffness, EA", "Yield Force, n[p]"}},
                {"kN" + Resources.Anl.Unt_Length + "²/" + Resources.Anl.Unt_Length, new[] {"Bending Stiffness, EI"}},
                {Resources.Anl.Unt_DMoment, new[] {"Yield Moment, m[p]"}},
                {"kg/" + Resources.Anl.Unt_Length + "/" + Resources.Anl.Unt_Length, new[] {"Weight, w"}},
            };

            // Keys join category and field, e.g. "Mohr-Coulomb/E", so "E" in these materials shows
            // the MPa unit instead of the stress unit _unitMap gives it.
            _materialUnitMap =
                new[]
                {
                    new
                    {
                        Unt = Resources.Anl.Unt_MPa,
                        Field = "E",
                        Materials = new[] {"Linear Elastic", "Hoek-Brown", "GSK", "Mohr-Coulomb", "Drucker-Prager"}
                    }
                }.SelectMany(x => x.Materials.Select(y => new KeyValuePair<string, string>(y + "/" + x.Field, x.Unt)))
                    .ToDictionary(k => k.Key, v => v.Value);

            _unitMap =
                units.SelectMany(i => i.Value.Select(x => new KeyValuePair<string, string>(x, i.Key)))
                     .ToDictionary(x => x.Key, x => x.Value);
        }

        public void PostAnalysis(IEnumerable<Stage> stages)
        {
            foreach (var stage in stages)
            {
                FixUnits(stage);
            }
        }

        public void FixUnits(ResultSet set, Stage stage = null)
        {
            foreach (var rst in set.Variables.Values)
            {
                // The variable's own Category, not set.Name, is used as the result-set part of the
                // material key.
                FixUnits(rst, rst.Category, stage);
            }
        }

        public void FixUnits(ResultVariable variable, string resultSet, Stage stage)
        {
            // Units are stored as " (unit)" with a leading space; existing units of names in
            // neither table are kept.
            if (_materialUnitMap.ContainsKey(resultSet + "/" + variable.Name))
            {
                variable.Units = " (" + _materialUnitMap[resultSet + "/" + variable.Name] + ")";
            }
            else if (_unitMap.ContainsKey(variable.Name))
            {
                variable.Units = " (" + _unitMap[variable.Name] + ")";
            }
            else if (variable.Units == null)
            {
                variable.Units = " (-)";
            }

            if (stage != null)
            {
                if (_lengthFields.Contains(variable.Name))
                {
                    // Limit analysis and strength reduction report these fields as dimensionless,
                    // other analyses in the length unit.
                    if (stage.AnalysisType == EAnalysisType.LimitAnalysis ||
                        stage.AnalysisType == EAnalysisType.StrengthReduction)
                    {
                        // limit analysis
                        variable.Units = " (-)";
                    }
                    else
                    {
                        variable.Units = " (" + Resources.Anl.Unt_Length + ")";
                    }
                }
            }
        }

        private void FixUnits(Stage stage)
        {
            foreach (var block in stage.Result)
            {
                foreach (var set in block.Value.ResultSets.Values)
                {
                    // Set-level units of final stresses and displacements are cleared before their
                    // variables are processed.
                    if (set.Name == Resources.Anl.Out_FinalStresses || set.Name == Resources.Anl.Out_Displacements)
                    {
                        set.Units = null;
                    }
                    FixUnits(set, stage);
                }
            }
        }
    }
}
