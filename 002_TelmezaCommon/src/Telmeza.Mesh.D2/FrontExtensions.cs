/*
 * Maintains neighbor links between advancing fronts. Each front's Nbr maps the simplex shared with
 * a neighbor to a FrontAngle naming that neighbor and their angle. MakeNeighbors writes both
 * directions, keeps the smaller angle per shared simplex and lowers MinAng. FindNeighbors seeds
 * links for an initial list, UpdateNeighbors connects new fronts to each other and to existing
 * ones, and AngleFrontNeighbors derives the angle from normals and centers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Data;

namespace Telmeza.Mesh.D2
{
    public static class FrontExtensions
    {

        public static void FindNeighbors( this LinkedList<Front> frt, int lvl )
        {
            // At level 1 only the first and last fronts are joined, with no shared simplex, so
            // each is keyed by its own Smp.
            if ( frt == null || frt.Count < 2 ) return;
            if(lvl==1)
            {
                MakeNeighbors(frt.First.Value, frt.Last.Value);
                return;
            }//----- lvl is 1 --------------//

            // At higher levels, every front on a simplex above a face of this front's simplex is
            // linked through that face; MakeNeighbors skips the front itself.
            foreach ( var f in frt ) //---- lvl is greater than 1  -------
            foreach ( D2Simplex simp in f.Smp.Fce )
            foreach ( D2Simplex superSimp in simp.Sup )
                if ( superSimp.Frt != null )
                foreach ( var n in superSimp.Frt )
                MakeNeighbors( f, n, simp );
        }

        public static void UpdateNeighbors( int lvl, List<Front> frtLst, Front[] fceLst )
        {
            var corNodLst = new List<DNode>();
            for ( var i = 0; i < frtLst.Count; i++ ) {
                var simpFrt = frtLst[i];
                // A new front links to an existing front through the first of its neighbor
                // simplices whose nodes all lie in the new front's simplex.
                foreach (var f in fceLst) {
                    if (f == null || f == simpFrt) continue;
                    foreach (D2Simplex s in f.Nbr.Keys) {
                        if (simpFrt.Smp.Nod.Contains(s.Nod)) {
                            MakeNeighbors(simpFrt, f, s);
                            break;
                        }
                    }
                }
                // New fronts pair with later ones when their simplices share nodes at level lvl -
                // 1; the shared simplex comes from simpFrt's neighbor keys if one holds those
                // nodes, else is built from them.
                for ( var k = i + 1; k < frtLst.Count; k++ ) {
                    var simp = frtLst[k];
                    if ( !simpFrt.Smp.Nod.Contains( simp.Smp.Nod, lvl - 1, corNodLst ) ) continue;

                    var cor = corNodLst.Select( n => n as D2Node ).ToArray();

                    D2Simplex ifc = null;
                    foreach ( D2Simplex s in simpFrt.Nbr.Keys )
                        if ( cor.Contains( s.Nod ) ) {
                            ifc = s;
                            break;
                        }
                    if ( ifc == null ) ifc = new D2Simplex( cor );
                    //-------- build neighborhood
                    MakeNeighbors( simp, simpFrt, ifc );
                }
            }
        }

        public static bool MakeNeighbors( this Front frt, Front nbr, DSimplex ifc = null )
        {
            // Null or self links are refused and return false.
            if ( nbr == null || frt == nbr ) return false;
            var ang = AngleFrontNeighbors( frt, nbr, ifc );
            if ( ifc != null ) {
                // An existing link on the same simplex with a smaller angle wins; equal or larger
                // ones are replaced, and Remove before Add keeps Dictionary.Add from throwing on a
                // duplicate key.
                if ( nbr.Nbr.ContainsKey( ifc ) && ang > nbr.Nbr[ifc].Ang) return false;
                if ( frt.Nbr.ContainsKey( ifc ) && ang > frt.Nbr[ifc].Ang) return false;
                frt.Nbr.Remove(ifc);
                nbr.Nbr.Remove(ifc);
                frt.Nbr.Add( ifc, new FrontAngle( ang, nbr ) );
                nbr.Nbr.Add( ifc, new FrontAngle( ang, frt ) );
                frt.MinAng = Math.Min( ang, frt.MinAng );
                nbr.MinAng = Math.Min( ang, nbr.MinAng );
            } else {
                // Without a shared simplex, each side is keyed by its own Smp.
                frt.Nbr.Remove( frt.Smp );
                nbr.Nbr.Remove( nbr.Smp );
                frt.Nbr.Add( frt.Smp, new FrontAngle( ang, nbr ) );
                nbr.Nbr.Add( nbr.Smp, new FrontAngle( ang, frt ) );
                frt.MinAng = Math.Min( ang, frt.MinAng );
                nbr.MinAng = Math.Min( ang, nbr.MinAng );
            }
            return true;
        }

        public static double AngleFrontNeighbors( Front frt, Front nbr, DSimplex ifc = null )
        {
            // The cosine is clamped inside ±1 so rounding past it cannot make Acos return NaN.
            var aco = Math.Min( .999999999999, Math.Max( -.999999999999, Calc.DotProduct( frt.Nor, nbr.Nor ) ) );

            double[] vec2 = null;
            vec2 = nbr.Smp.Cnt.Minus(frt.Smp.Cnt, vec2);
            double ang;
            // Centers closer than 1e-12 give 2π.
            if(vec2.MaxValAbs() > 1.0e-12)
            {
                vec2 = Vec.Normalize(vec2);
                var sig1 = Calc.DotProduct(vec2, frt.Nor);
                var sig2 = -Calc.DotProduct(vec2, nbr.Nor);
                // Both signs negative gives [0, π], e.g. perpendicular normals give π/2; both
                // positive adds π; both near zero with similar normals gives about π; mixed cases
                // give Double.MaxValue, which loses to any existing angle.
                if(sig1 < -1.0e-8 && sig2 < -1.0e-8)
                {
                    ang = Math.Acos(-aco);

                }
                else if(sig1 > 1.0e-8 && sig2 > 1.0e-8)
                {
                    ang = Math.Acos(aco) + Math.PI;
                }
                else if(aco > 0 && Math.Abs(sig1) <= 1.0e-6 && Math.Abs(sig2) <= 1.0e-6)
                {
                    ang = Math.Asin(sig1) + Math.PI;
                }
                else
                {
                    ang = Double.MaxValue;
                }
            }
            else
            {
                ang = 2.0 * Math.PI;
            }

            return ang;
        }

        /// <summary>
        /// Linear scan; true if any entry names front.
        /// </summary>
        public static bool ContainsFront(this Dictionary<DSimplex,FrontAngle> frtLst, Front front)
        {
            foreach ( var nbr in frtLst )
            if ( nbr.Value.Frt == front ) return true;
            return false;
        }
    }//--------------- static class -------------------------------//
}
