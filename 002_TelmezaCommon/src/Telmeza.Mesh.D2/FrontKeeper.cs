/*
 * Queues advancing fronts and chooses which one to advance next. Fronts sit in six linked lists by
 * category, and each keeps its list node in Kep, so Remove and re-queuing unlink it without a
 * search. Init sorts the starting fronts into the lists and Add classifies each new one. Remove
 * detaches a front from the tree, its simplex, its nodes and its list. Next picks a front in the
 * order Fan, Ext, Urg, Reg, Psp and writes the mesh check factors for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;
using Synevan.Data;
using Synevan.Mesh;

namespace Telmeza.Mesh.D2
{

    public class FrontKeeper
    {
        public LinkedList<Front> Reg { get; set; }
        public LinkedList<Front> Psp { get; set; }
        public LinkedList<Front> Urg { get; set; }
        public LinkedList<Front> Inn { get; set; }
        public LinkedList<Front> Fan { get; set; }
        public LinkedList<Front> Ext { get; set; }


        /// <summary>
        /// Min is the smallest front size seen; Tol = Min * Fct is the size above which a front
        /// goes to Psp, with Fct 3 by default.
        /// </summary>
        public double Min { get; set; }
        public double Max { get; set; }
        public double Tol { get; set; }
        public double Fct { get; set; }
        public double Idx { get; set; }
        public int Count { get; set; }

        public FrontKeeper()
        {
            Reg = new LinkedList<Front>();
            Psp = new LinkedList<Front>();
            Urg = new LinkedList<Front>();
            Inn = new LinkedList<Front>();
            Fan = new LinkedList<Front>();
            Ext = new LinkedList<Front>();
            Min = Double.MaxValue;
            Max = Double.MinValue;
            Fct = 3;
        }

        public void Init( int lvl, LinkedList<Front> frtLst, SimplexMesh mesh )
        {
            Front.nmb = frtLst.Count;
            // Min must already hold the smallest size; left at Double.MaxValue, the product
            // overflows to positive infinity and no front goes to Psp.
            Tol = Min * Fct;
            //--- classify the fronts
            var surTol = new SortedSet<Front>();
            // These four categories pass through SortedSets, so their lists start in Front order
            // and fronts comparing equal keep one entry; Inn and Psp keep input order.
            var extTol = new SortedSet<Front>();
            var regTol = new SortedSet<Front>();
            var urgTol = new SortedSet<Front>();
            //-----------------------------------------//
            foreach ( var f in frtLst ) {
                // SetFan 1 goes to Fan, 2 to Ext, then too few nodes for lvl to Inn, oversize to
                // Psp, a small angle to Urg, the rest to Reg.
                var flg = f.SetFan();
                if ( flg == 1 )
                    surTol.Add( f );
                else if ( flg == 2 )
                    extTol.Add( f );
                else if ( f.Smp.Nod.Length < lvl )
                    f.Kep = Inn.AddLast( f );
                else if ( f.Smp.Sze > Tol )
                    f.Kep = Psp.AddLast( f );
                else if ( f.Smp.Nod.Length > 1 && f.MinAng < mesh.AngTol )
                    urgTol.Add( f );
                else
                    regTol.Add( f );
            }
            //----
            foreach ( var s in surTol ) s.Kep = Fan.AddLast( s );
            foreach ( var e in extTol ) e.Kep = Ext.AddLast( e );
            foreach ( var e in regTol ) e.Kep = Reg.AddLast( e );
            foreach ( var u in urgTol ) u.Kep = Urg.AddLast( u );

            Count = frtLst.Count;

            // Base check factors, which Next resets and adjusts each call.
            mesh.FctNodNod = 0.36;
            mesh.FctNodFrt = 2.0;
            mesh.MaxCosChk = 0.866;
            mesh.TotSuiAdj = 1.0;
        }

        public void Add( Front front, Tree frtTre, SimplexMesh mesh )
        {
            // When positive-ID neighbor simplices number as many as the front's nodes, all
            // neighbor IDs reset to 0; the simplices are shared, so other fronts see it.
            var nbrFan = false;
            var surNmb = 0;
            foreach ( var n in front.Nbr )
            if ( n.Key.ID > 0 )
            surNmb++;
            //--- if no angle of surface 0 reset the flag
            if ( surNmb == front.Smp.Nod.Length )
            foreach ( var n in front.Nbr )
            n.Key.ID = 0;
            //--- test if it has touching fans
            if ( front.Nbr.Count > 1 )
            foreach ( var n in front.Nbr )
            nbrFan = nbrFan || n.Key.ID > 0;

            // A front with several neighbors and a positive-ID one goes to Fan's head. Sizes below
            // half of Min go to Urg, at the head if also below Min / Fct: with Min 0.9 and Fct 3,
            // 0.2 goes first and 0.4 last.
            if ( nbrFan )
                front.Kep = Fan.AddFirst( front );
            else if ( front.Smp.ID > 0 )
                front.Kep = Ext.AddLast( front );
            else if ( front.Smp.Sze > Tol )
                front.Kep = Psp.AddLast( front );
            else if ( front.Smp.Sze < .5 * Min )
                front.Kep = front.Smp.Sze < Min / Fct ? Urg.AddFirst( front ) : Urg.AddLast( front );
            else if ( front.Smp.Nod.Length > 1 && front.MinAng < mesh.AngTol )
                front.Kep = Urg.AddLast( front );
            else
                front.Kep = Reg.AddLast( front );

            Count++;
            // Min updates after classification, so the front was judged against the previous
            // minimum.
            Min = Math.Min( Min, front.Smp.Sze );
            if ( frtTre != null )
            frtTre.AddObject( front, 2, ref mesh.FrtTreCel, mesh.FrtTreChl );
        }

        public void Remove( Front front, Tree frtTre )
        {
            // Each tree cell drops the front and decrements its Idx.
            if ( frtTre != null )
            foreach ( var tre in front.Tre ) {
                tre.Obj.Remove( front );
                tre.Idx--;
            }
            front.Smp.Frt.Remove( front );
            foreach(D2Node front_node in front.Smp.Nod)
            {
                if (front_node.Frt != null)
                    front_node.Frt.Remove(front);
            }

            // Kep.List is the front's own queue.
            front.Kep.List.Remove( front.Kep );
            Count--;
        }

        public Front Next( Front curFrt, SimplexMesh mesh,bool idle )
        {
            // An idle step moves the current front to its list's tail so the next pick differs.
            if (idle)
            {
                LinkedList<Front> lst = curFrt.Kep.List;
                lst.Remove(curFrt.Kep);
                lst.AddLast(curFrt.Kep);
            }
            // Base factors are restored every call before the chosen category adjusts them.
            mesh.FctNodNod = 0.36;
            mesh.FctNodFrt = 2.0;
            mesh.MinAngChk = .5;
            mesh.TotSuiAdj = 1.0;
            //--- first reset the lower limits
            var maxCos = mesh.MinAngChk;
            //--- search for a critical front
            if ( Fan.Count == 0 && Ext.Count > 0 )
            foreach ( var e in Ext ) {
                // With Fan empty, the first Ext front whose SetFan now returns 1 moves to Fan's
                // head.
                if ( e.SetFan() != 1 ) continue;
                e.Kep.List.Remove( e.Kep );
                e.Kep = Fan.AddFirst( e );
                break;
            }
            if ( Fan.Count > 0 ) {
                curFrt = Fan.First.Value;
                //--- special rules near feature angles
                if ( curFrt.Nbr.Count > 1 ) {
                    // The first positive-ID neighbor sets the limit: a MeshFan of 60 degrees or
                    // less gives its angle in radians, otherwise the neighbor angle divided by
                    // that ID.
                    DSimplex curNbr = null;
                    foreach ( var nbr in curFrt.Nbr ) {
                        curNbr = nbr.Key;
                        if ( curNbr.ID > 0 ) {
                            var dom = curNbr.Dom as D2Domain;
                            //--- could be here wrong dom ?
                            if ( dom.Shp.ContainsFeature( typeof( MeshFan ) ) && dom.Shp.FeatureOfType<MeshFan>().FanAngle <= 60.0 ) {
                                maxCos = dom.Shp.FeatureOfType<MeshFan>().FanAngle * ( Math.PI / 180.0 );
                                break;
                            }
                            maxCos = nbr.Value.Ang / curNbr.ID;
                            break;
                        }
                    }
                }
                // FanAngle 60 gives 1.047, MinAngChk 0.785 and FctNodNod ≈ 0.5.
                mesh.MinAngChk = 0.75 * maxCos;
                mesh.FctNodNod = Math.Pow( Math.Sin( mesh.MinAngChk), 2.0 );
            } else if ( Ext.Count > 0 ) {
                curFrt = Ext.First.Value;
                var dim = curFrt.Smp.Nod.Length;
                if(curFrt.Smp.Sup.Count > 0)
                {
                    // Stretch ratio 4 gives 0.0625; without a super simplex, ID 0 halves 0.36 to
                    // 0.18.
                    mesh.FctNodNod = Math.Pow(1.0 / (curFrt.Smp.Sup[0] as D2Simplex).GetStretchRatio( mesh.Brp[dim].NodSet), 2.0);
                }
                else
                {
                    mesh.FctNodNod /= (1.0 + 1.0 / Math.Max(curFrt.Smp.ID, 1));
                }
            } else if ( Urg.Count > 0 ) {
                curFrt = Urg.First.Value;
            } else if ( Reg.Count > 0 ) {
                curFrt = Reg.First.Value;
            } else if ( Psp.Count > 0 ) {
                curFrt = Psp.First.Value;
                //--- this is a larger tolerance bin
                Reg = Psp;
                // Psp becomes Reg and Tol grows by Fct, so these fronts now count as regular.
                Psp = new LinkedList<Front>();
                Tol *= Fct;
            }
            //----------------------------------------------------------
            //----- finally decrease from back to infinity -------------
            for ( var i = 0; i < curFrt.Idx; i++ ) {
                // Each earlier attempt, counted by Idx, relaxes the checks again: with SuiAdjFct
                // 0.5 and Idx 2, FctNodNod 0.36 becomes 0.0225 and TotSuiAdj 0.25.
                mesh.FctNodNod = mesh.FctNodNod * mesh.SuiAdjFct * mesh.SuiAdjFct;
                mesh.FctNodFrt = mesh.FctNodFrt / mesh.SuiAdjFct;
                mesh.MinAngChk = mesh.MinAngChk * mesh.SuiAdjFct;
                mesh.TotSuiAdj = mesh.TotSuiAdj * mesh.SuiAdjFct;
            }
            mesh.MaxCosChk = Math.Cos( mesh.MinAngChk );
            curFrt.Idx++;
            // Idx is already raised; with SuiAdjFct 0.5 the call that starts at Idx 14 returns
            // null.
            if ( mesh.TotSuiAdj < 1e-4 ) return null;
            //---------------------------------------------------------------
            return curFrt;
        }
        //-------------------------------------------//

    } //--------------- class ------------------------------------------//
}
