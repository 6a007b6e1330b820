using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Synevan.Numeric;

namespace Synevan.Numeric
{
    /// <summary>
    /// The Sparse Linear Equation base class for sparse solvers.
    /// </summary>
    public abstract class SLE
    {
        /// <summary>
        /// Matrix Type.
        /// </summary>
        public int MtxTyp;
        internal IntPtr[] Ptr;
        internal GCHandle pth;
        internal IntPtr ptr;
        internal int[] Perm;
        internal int[] iParm;
        internal int[] iInfo;
        internal int[] iWork;
        internal double[] dParm;
        internal double[] dInfo;
        internal double[] dWork;
        /// <summary>
        /// Scan the sparse matrix for linear rerundancy. 
        /// </summary>
        /// <param name="A"></param>
        /// <param name="rank"></param>
        /// <param name="actRow"></param>
        /// <param name="rdnRow"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public abstract int Redundant(Sparse A, ref int rank, ref int[] actRow, ref int[] rdnRow, double tol = 1e-14);

        /// <summary>
        /// Scans the Coordinate list matrix for linear redundancy.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="rank"></param>
        /// <param name="actRow"></param>
        /// <param name="rdnRow"></param>
        /// <returns></returns>
        public abstract int Redundant(CoordList A, ref int rank, ref int[] actRow, ref int[] rdnRow);

        /// <summary>
        /// Reorders and symbolically factorizes the sparse matrix.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="perm"></param>
        /// <returns></returns>
        public abstract int Analyze(Sparse A, int[] perm = null);

        /// <summary>
        /// Factorizes the sparse matrix.
        /// </summary>
        /// <param name="A"></param>
        /// <returns></returns>
        public abstract int Factorize(Sparse A);

        /// <summary>
        /// Solves the Linear system and fills in place the rhs of the function.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="x"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public abstract int Solve(Sparse A, double[] x, double[] rhs = null);

        /// <summary>
        /// Releases the memory.
        /// </summary>
        /// <param name="A"></param>
        /// <returns></returns>
        public abstract int Release(Sparse A);
    }

    /// <summary>
    /// Wraps a native parallel direct sparse solver. Use one instance per matrix and call Analyze,
    /// then Factorize, then Solve, then Release, because the native solver keeps its state between
    /// these calls in the block at ptr.
    /// </summary>
    public class Pardiso : SLE,IDisposable
    {

        //SLE variables for parallel direct sparse solver.
        private int MaxFct;
        private int MtxNum;
        private int RhsNum;
        private int MsgLvl;
        private int Error;

        public Pardiso()
        {
            if (Hook.Trigger != null) Hook.Trigger(null, this);

            // 64 handle slots, all zeroed and then pinned, so the garbage collector cannot move
            // the array while native code may hold its address.
            Ptr = new IntPtr[64];
            for (var i = 0; i < 64; i++)
            {
                Ptr[i] = IntPtr.Zero;
            }
            pth = GCHandle.Alloc(Ptr, GCHandleType.Pinned);
            // Unmanaged 512-byte block that is passed as the solver handle to every native call.
            // It must be all zeros before the first call, which is why every byte is cleared here.
            var msize = 512;
            ptr = Marshal.AllocHGlobal(msize);
            for (var i = 0; i < msize; i++) Marshal.WriteByte(ptr, i, 0);
            // 64 integer parameters, left at zero by the constructor.
            iParm = new int[64];
            MsgLvl = 0;
            // One factorization, one matrix and one right-hand side for each call.
            MaxFct = 1;
            MtxNum = 1;
            RhsNum = 1;
        }

        private void DebugPtr()
        {
            var msize = 512;
            var res = new byte[msize];
            Marshal.Copy(ptr, res, 0,msize);
            {Console.WriteLine("bytes:" + string.Join("\r\n",res));}
        }

        /// <summary>
        /// Scan the sparse matrix for linear rerundancy.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="rank"></param>
        /// <param name="actRow"></param>
        /// <param name="rdnRow"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public override int Redundant(Sparse A, ref int rank, ref int[] actRow, ref int[] rdnRow, double tol = 1e-14)
        {
            return 0;
        }

        /// <summary>
        /// Scans the Coordinate list matrix for linear redundancy.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="rank"></param>
        /// <param name="actRow"></param>
        /// <param name="rdnRow"></param>
        /// <returns></returns>
        public override int Redundant(CoordList A, ref int rank, ref int[] actRow, ref int[] rdnRow)
        {
            return 0;
        }

        /// <summary>
        /// Reorders and symbolically factorizes the sparse matrix.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="perm"></param>
        /// <returns></returns>
        public override int Analyze(Sparse A, int[] perm = null)
        {
            if (Hook.Trigger != null) Hook.Trigger(null, ptr);
            // With no permutation given, a zero array of NumRow entries is passed. A permutation
            // given by the caller is kept and also used by Factorize and Solve.
            Perm = (perm == null) ? new int[A.NumRow] : perm; // else use input permutations to reorder the system.

            unsafe
            {
                // Only the structure (row starts and column indices) is passed at this step, with
                // no values. The arrays stay pinned only for the duration of the native call.
                fixed (int* Ap = A.Idr, Aj = A.Col,unixiParm = iParm,unixPerm = Perm)
                    NativeMethods.pardiso_analyze(ptr, ref MaxFct, ref MtxNum, ref MtxTyp, ref A.NumCol, ref A.NumNnz, Ap, Aj, unixPerm, ref RhsNum, unixiParm, ref MsgLvl, ref Error);
            }

            // Error is written by the native call and returned unchanged, so each step reports
            // only its own status.
            return Error;
        }

        /// <summary>
        /// Factorizes the sparse matrix.
        /// </summary>
        /// <param name="A"></param>
        /// <returns></returns>
        public override int Factorize(Sparse A)
        {

            if (Numeric.Remote.AMD != null)
            {
                var locAp = A.Idr;
                var locAj = A.Col;
                var locParm = iParm;
                var locPerm = Perm;
                var locAx = A.Cmp;
                Numeric.Remote.AMD.pardiso_factorize(ptr, ref MaxFct, ref MtxNum, ref MtxTyp, ref A.NumCol, ref A.NumNnz, locAx, locAp,
                locAj, locPerm, ref RhsNum, locParm, ref MsgLvl, ref Error);
            }
            else
            {
                var r = new Numeric.Remote._pardiso_factorize()
                {
                    ptr = Numeric.RemoteExtensions.Read(ptr),
                    MaxFct = MaxFct,
                    MtxNum = MtxNum,
                    MtxTyp = MtxTyp,
                    A_NumCol = A.NumCol,
                    A_NumNnz = A.NumNnz,
                    ACmp = A.Cmp.ToArray(),
                    AIdr = A.Idr.ToArray(),
                    ACol = A.Col.ToArray(),
                    IPerm = Perm.ToArray(),
                    RhsNum = RhsNum,
                    IParm = iParm.ToArray(),
                    MsgLvl = MsgLvl,
                    Error = Error
                };
                if (Hook.Trigger != null) Hook.Trigger(null, ptr);
                unsafe
                {
                    // Same structure arrays as in Analyze, now with the values. A must keep the
                    // pattern it had when it was analyzed.
                    fixed (int* Ap = A.Idr, Aj = A.Col, unixiParm = iParm, unixPerm = Perm)
                    fixed (double* Ax = A.Cmp)
                        NativeMethods.pardiso_factorize(ptr, ref MaxFct, ref MtxNum, ref MtxTyp, ref A.NumCol, ref A.NumNnz, Ax, Ap,
                            Aj, unixPerm, ref RhsNum, unixiParm, ref MsgLvl, ref Error);
                }
               
            } 
            
            return Error;

        }
        public class Test
        {
            public unsafe void doTest(Numeric.Remote._pardiso_factorize f)
            {
                var msize = 512;
               var newptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(msize);
                for (var i = 0; i < msize; i++) System.Runtime.InteropServices.Marshal.WriteByte(newptr, i, f.ptr[i]);
                fixed (int* Ap = f.AIdr, Aj = f.ACol,iParm=f.IParm, iPerm = f.IPerm)
                    fixed (double* Ax = f.ACmp)
                        NativeMethods.pardiso_factorize(newptr, ref f.MaxFct, ref f.MtxNum, ref f.MtxTyp, ref f.A_NumCol, ref f.A_NumNnz, Ax, Ap,
                            Aj, iPerm, ref f.RhsNum, iParm, ref f.MsgLvl, ref f.Error);
            }
        }

        /// <summary>
        /// Solves the Linear system and fills in place the rhs of the function.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="x"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public override int Solve(Sparse A, double[] rhs, double[] x = null)
        {
            // A solution vector of NumCol entries is created when none is given.
            if (x == null) x = new double[A.NumCol];

            unsafe
            {
                fixed (int* Ap = A.Idr, Aj = A.Col, unixiParm = iParm, unixPerm = Perm)
                {
                    fixed (double* Ax = A.Cmp, b = rhs, xx = x)
                    {
                        NativeMethods.pardiso_solve(ptr, ref MaxFct, ref MtxNum, ref MtxTyp, ref A.NumCol, ref A.NumNnz, Ax, Ap, Aj, unixPerm, ref RhsNum, unixiParm, b, xx, ref MsgLvl, ref Error);
                        // The solution is copied back into rhs, so the caller's right-hand side is
                        // overwritten in place.
                        rhs = Vec.CopyTo(x, rhs);
                    }
                }
            }

            return Error;
        }
        
        /// <summary>
        /// Releases the memory.
        /// </summary>
        /// <param name="A"></param>
        /// <returns></returns>
        public override int Release(Sparse A)
        {
            unsafe
            {
                // The native release runs only when a matrix is given. The pinned handle is freed
                // in either case.
                if (A != null)
                {
                    fixed (int* unixparm = iParm)
                    {
                        NativeMethods.pardiso_release(ptr, ref MaxFct, ref MtxNum, ref MtxTyp, ref A.NumCol, ref A.NumNnz,
                            ref RhsNum, unixparm, ref MsgLvl, ref Error);

                    }
                }
                // Guarded, so calling Release again or calling Dispose afterwards does not free
                // the handle twice.
                if (pth.IsAllocated) Dispose();
            }
            return Error;
        }

        #region IDisposable implementation
        public void Dispose()
        {
            // GCHandle.Free throws on a handle that is not allocated, so the check makes Dispose
            // safe to repeat.
            if (pth.IsAllocated) pth.Free();
        }
        #endregion
    }
}
