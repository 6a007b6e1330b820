/*
 * Wraps a native sparse direct solver, reached through NativeMethods.mumps_plain, behind the SLE
 * interface. Each step turns a row-compressed Sparse matrix (Idr row starts, zero-based Col
 * indices, Cmp values) into 1-based row and column triplets. It then pins every array with fixed
 * and makes the same long native call, which differs only in its job code: -1 in the constructor,
 * 1 in Analyze, 2 in Factorize and 3 in Solve. State carries over between those calls in the
 * object's scalar fields, arrays and the two pointer arrays, which are passed by reference or
 * address each time, so one instance goes through construct, Analyze, Factorize, Solve in that
 * order. Each step reports back through iInfo, whose first entry it clips to zero or below before
 * returning it.
 */
using System;

namespace Synevan.Numeric
{
    /// <summary>
    /// Every native call reads and writes the same fields and pointer handles, so an instance
    /// carries a single solver state from one call to the next.
    /// </summary>
    public class Mumps : SLE
    {
        /// <summary>
        /// Matrix values in the order the native routine receives them; Factorize and Solve assign
        /// A.Cmp itself here, so it is the caller's array that gets pinned, not a copy.
        /// </summary>
        private double [] ACmp;
        /// <summary>
        /// 1-based row of each stored entry, rebuilt from A.Idr before every call so that position
        /// j of ARow, ACol and ACmp describes the same matrix entry.
        /// </summary>
        private Int32 [] ARow;
        /// <summary>
        /// 1-based column of each stored entry, A.Col[j] + 1.
        /// </summary>
        private Int32 [] ACol;
        /// <summary>
        /// Zero-filled buffer of NumRow entries pinned in the right-hand-side slot during Analyze
        /// and Factorize; Solve pins x in that slot instead.
        /// </summary>
        private double[] rhs;

        /// <summary>
        /// Integer arrays of nine and eight entries, sized once in the constructor and passed by
        /// address on every call.
        /// </summary>
        private Int32 [] Descriptor;
        private Int32 [] Descb;
        /// <summary>
        /// Keep8 and dKeep are allocated once and passed on every call, so anything the native side
        /// writes into them is still there for the next job.
        /// </summary>
        private Int64 [] Keep8;
        private double[] dKeep;

        /// <summary>
        /// Each handle is passed by value in a fixed position, mPtr[0] through mPtr[72], so the
        /// array length and this order must match the native parameter list.
        /// </summary>
        private IntPtr [] mPtr;
        /// <summary>
        /// Passed last in every call as rPtr[0] through rPtr[16]; the same length and order rule
        /// applies as for mPtr.
        /// </summary>
        private IntPtr [] rPtr;
        private IntPtr [] arr;

        /// <summary>
        /// Each scalar from here down is passed by reference in every native call, in this
        /// declaration order, so values the native side writes into them become the inputs of the
        /// next job.
        /// </summary>
        private int COMM;
        private int SYM;
        private int PAR;
        private int NZ_loc;
        private int pad1;
        private int NELT;
        private int pad3;
        private int LRHS;
        private int NRHS;
        private int NZ_RHS;
        private int LSOL_LOC;
        private int LREDRHS;
        private int pad5;
        private int Deficiency;
        private int pad6;
        private int NPROW;
        private int NPCOL;
        private int MBLOCK;
        private int NBLOCK;
        private int SCHUR_MLOC;
        private int SCHUR_NLOC;
        private int SCHUR_LLD;
        private int SIZE_SCHUR;
        private int INST_Number;
        private int COMM_NODES;
        private int MYID_NODES;
        private int COMM_LOAD;
        private int MYID;
        private int NPROCS;
        private int NSLAVES;
        private int ASS_IRECV;
        private int LBUFR;
        private int LBUFR_BYTES;
        private int MAXIS1;
        private int pad7;
        private int LNA;
        private int NBSA;
        private int NELT_LOC;
        private int LELTVAR;
        private int NA_ELT;
        private int pad8;
        private int NBSA_LOCAL;
        private int LWK_USER;
        private int INSTANCE_NUMBER;
        private int OOC_MAX_NB_NODES_FOR_ZONE;
        /// <summary>
        /// The native side reads these two through their addresses as a 64-bit integer and a
        /// double, so their types must stay in step with it.
        /// </summary>
        private Int64 MAX_SURF_MASTER;
        private double COST_SUBTREES;
        private int MBLOCK_R;
        private int NBLOCK_R;
        private int NPROW_R;
        private int NPCOL_R;
        private int MYROW;
        private int MYCOL;
        private int ROOT_SIZE;
        private int TOT_ROOT_SIZE;
        private int CNTXT_BLACS;
        private int LPIV;
        private int SCHUR_MLOC_R;
        private int SCHUR_NLOC_R;
        private int SCHUR_LLD_R;
        private int ELG_MAX;
        private int NULL_MAX;
        private int ELIND;
        private int EUIND;
        private int NLUPDATE;
        private int NUUPDATE;
        private int MAXG;
        private int GIND;
        /// <summary>
        /// Passed by reference as a double among the integer fields, so its type must match what
        /// the native side expects at that position.
        /// </summary>
        private double QR_RCOND;
        private int yes;
        private int gridinit_done;

        /// <summary>
        /// Sizes the fixed arrays and fills both pointer arrays with handles. It then runs the job
        /// -1 call with an empty matrix, leaving whatever that call writes into the fields and
        /// arrays for the later jobs.
        /// </summary>
        public unsafe Mumps()
            : base()
        {
            // iParm, iInfo, iWork, dParm, dInfo, dWork and Perm come from SLE; their lengths are
            // fixed here, and no later step reallocates them.
            iParm = new int[40];
            iInfo = new int[40];
            iWork = new int[40];
            dParm = new double[15];
            dInfo = new double[20];
            dWork = new double[20];
            Perm = new int[500];
            Descriptor = new int[9];
            Descb = new int[8];
            dKeep = new double[30];
            Keep8 = new Int64[150];
            // All 73 handles are created now and the same ones are reused by every later call.
            mPtr = new IntPtr[73];   // array of pointers for MUMPS
            rPtr = new IntPtr[17];   // array of pointers for My_MUMPS
            arr = new IntPtr[2];

            // Each slot is given the handle that AllocHGlobal returns for a size of 0; these
            // handles are the values sent in the pointer positions.
            for (int i = 0; i < mPtr.Length; i++)
            {
                mPtr[i] = System.Runtime.InteropServices.Marshal.AllocHGlobal(0);
            }

            // The same is done for the 17 slots passed at the end of each call.
            for (int i = 0; i < rPtr.Length; i++)
            {
                rPtr[i] = System.Runtime.InteropServices.Marshal.AllocHGlobal(0);
            }

            // Default option set
            COMM = 9;
            SYM  = 1;  // symmetric positive definite
            PAR  = 1;
            // Job -1 with n and nnz both 0 starts the solver instance before any matrix exists.
            int job = -1, n = 0, nnz = 0;
            // Under fixed, a zero-length array yields a null pointer, so the init call receives no
            // matrix or right-hand-side storage.
            ACmp = new double[0]; ARow = new Int32[0]; ACol = new Int32[0];
            rhs = new double[0];

            // These addresses are valid only inside this block; each later call pins the arrays
            // again, and between calls the garbage collector may move them.
            fixed (Int64* Keep8Ptr = Keep8)
            fixed (int*   ARowPtr  = ARow, ACol8Ptr = ACol, iParmPtr = iParm, 
                   PermPtr = Perm, iInfoPtr = iInfo, iWorkPtr = iWork,
                   DescPtr  = Descriptor, DescbPtr = Descb)
            fixed (double* ACmpPtr = ACmp, dInfoPtr = dInfo, dParmPtr = dParm,
                   dWorkPtr = dWork, dKeepPtr = dKeep, rhsPtr = rhs)
            {
                // Arguments are positional and appear in the same order in all four calls: matrix
                // data, then parameter, info and work arrays, then the first scalar group, the 73
                // mPtr handles, the second scalar group and the 17 rPtr handles.
                NativeMethods.mumps_plain(ref job, ref n, ref nnz, ACmpPtr, 
                                   ARowPtr, ACol8Ptr, rhsPtr, 
                                   iParmPtr, dParmPtr, iInfoPtr, dInfoPtr,
                                   iWorkPtr, dWorkPtr, 
                                   PermPtr, Keep8Ptr, dKeepPtr,
                                   DescPtr, DescbPtr, 
                                   ref COMM, ref SYM, ref PAR, ref NZ_loc, ref pad1, 
                                   ref NELT, ref pad3, ref LRHS, ref NRHS, ref NZ_RHS, 
                                   ref LSOL_LOC, ref LREDRHS, ref pad5, ref Deficiency,
                                   ref pad6, ref NPROW, ref NPCOL, ref MBLOCK, 
                                   ref NBLOCK, ref SCHUR_MLOC, ref SCHUR_NLOC, ref SCHUR_LLD, 
                                   ref SIZE_SCHUR, ref INST_Number, ref COMM_NODES, 
                                   ref MYID_NODES, ref COMM_LOAD, ref MYID, ref NPROCS, 
                                   ref NSLAVES, ref ASS_IRECV, ref LBUFR, ref LBUFR_BYTES, 
                                   ref MAXIS1, ref pad7, ref LNA, ref NBSA, ref NELT_LOC, 
                                   ref LELTVAR, ref NA_ELT, ref pad8, ref NBSA_LOCAL, 
                                   ref LWK_USER, ref INSTANCE_NUMBER, ref OOC_MAX_NB_NODES_FOR_ZONE, ref MAX_SURF_MASTER, ref COST_SUBTREES,
                                   mPtr[0], mPtr[1], mPtr[2],  mPtr[3],  mPtr[4],  mPtr[5],  mPtr[6], 
                                   mPtr[7], mPtr[8], mPtr[9], mPtr[10], mPtr[11], mPtr[12], mPtr[13],
                                   mPtr[14], mPtr[15], mPtr[16], mPtr[17], mPtr[18], mPtr[19], mPtr[20], 
                                   mPtr[21], mPtr[22], mPtr[23], mPtr[24], mPtr[25], mPtr[26], mPtr[27],
                                   mPtr[28], mPtr[29], mPtr[30], mPtr[31], mPtr[32], mPtr[33], mPtr[34], 
                                   mPtr[35], mPtr[36], mPtr[37], mPtr[38], mPtr[39], mPtr[40], mPtr[41],
                                   mPtr[42], mPtr[43], mPtr[44], mPtr[45], mPtr[46], mPtr[47], mPtr[48], 
                                   mPtr[49], mPtr[50], mPtr[51], mPtr[52], mPtr[53], mPtr[54], mPtr[55],
                                   mPtr[56], mPtr[57], mPtr[58], mPtr[59], mPtr[60], mPtr[61], mPtr[62], 
                                   mPtr[63], mPtr[64], mPtr[65], mPtr[66], mPtr[67], mPtr[68], mPtr[69],
                                   mPtr[70], mPtr[71], mPtr[72], 
                                   ref MBLOCK_R, ref NBLOCK_R, ref NPROW_R, ref NPCOL_R, 
                                   ref MYROW, ref MYCOL, ref ROOT_SIZE, ref TOT_ROOT_SIZE, 
                                   ref CNTXT_BLACS, ref LPIV, ref SCHUR_MLOC_R, ref SCHUR_NLOC_R, 
                                   ref SCHUR_LLD_R, ref ELG_MAX, ref NULL_MAX, ref ELIND, 
                                   ref EUIND, ref NLUPDATE, ref NUUPDATE, ref MAXG, ref GIND, 
                                   ref QR_RCOND, ref yes, ref gridinit_done,
                                   rPtr[0], rPtr[1], rPtr[2], rPtr[3],  rPtr[4],  rPtr[5],  rPtr[6], 
                                   rPtr[7], rPtr[8], rPtr[9], rPtr[10], rPtr[11], rPtr[12], rPtr[13], 
                                   rPtr[14], rPtr[15], rPtr[16]);
            }
            // Set after the job -1 call, so that call cannot overwrite this entry of iParm; later
            // jobs see the value 7.
            iParm[6] = 7;
        }

        /// <summary>
        /// Returns 0 without inspecting A; rank, actRow and rdnRow come back as the caller passed
        /// them.
        /// </summary>
        public override int Redundant(Sparse A, ref int rank, 
                                      ref int[] actRow, ref int[] rdnRow, double tol = 1e-14)
        {
            return 0;
        }

        /// <summary>
        /// Same behaviour as the Sparse overload: returns 0 and changes none of the ref arguments.
        /// </summary>
        public override int Redundant(CoordList A, ref int rank, 
                                      ref int[] actRow, ref int[] rdnRow)
        {
            return 0;        
        }

        /// <summary>
        /// Runs job 1 on the pattern of A and returns 0 or a negative native error code. This must
        /// happen before Factorize, because job 2 works from the state job 1 leaves in the shared
        /// fields and handles.
        /// </summary>
        public override unsafe int Analyze(Sparse A, int[] perm = null)
        {
            int info = 0;

            // When A has no values, a zero array of NumNnz entries is pinned instead, so only the
            // pattern in Idr and Col feeds this step.
            ACmp = A.Cmp != null ? A.Cmp : new double[A.NumNnz];
            ARow = new Int32 [A.NumNnz];
            ACol = new Int32 [A.NumNnz];
            
            // Converts row-compressed storage to triplets: if Idr[0] = 0, Idr[1] = 2 and Col[0..1]
            // = {0, 3}, entries 0 and 1 get ARow = 1, 1 and ACol = 1, 4. Indexing by j keeps each
            // triplet aligned with ACmp[j].
            for (int i = 0; i < A.NumRow; i++)
            for (int j = A.Idr[i]; j < A.Idr[i+1]; j++)
            {
                ACol[j] = A.Col[j] + 1;
                ARow[j] = i     + 1;
            }
            
            int job = 1;

            // Replaces the rhs field with zeros of length NumRow so the right-hand-side slot
            // points at real storage during analysis.
            rhs = new double[A.NumRow];

            fixed (Int64* Keep8Ptr = Keep8)
            fixed (int*   ARowPtr  = ARow, 
                   ACol8Ptr = ACol, 
                   iParmPtr = iParm, 
                   PermPtr  = Perm, 
                   iInfoPtr = iInfo, 
                   iWorkPtr = iWork,
                   DescPtr  = Descriptor, 
                   DescbPtr = Descb)

            fixed (double* ACmpPtr = ACmp, 
                   dInfoPtr = dInfo, 
                   dParmPtr = dParm,
                   dWorkPtr = dWork, 
                   dKeepPtr = dKeep,
                   rhsPtr   = rhs)
            {
                // A.NumRow and A.NumNnz are passed by ref, so they must be assignable fields of A,
                // and the native side can write back into them.
                NativeMethods.mumps_plain(ref job, ref A.NumRow, ref A.NumNnz, ACmpPtr, 
                                   ARowPtr, ACol8Ptr, rhsPtr, 
                                   iParmPtr, dParmPtr, iInfoPtr, dInfoPtr,
                                   iWorkPtr, dWorkPtr, 
                                   PermPtr, Keep8Ptr, dKeepPtr,
                                   DescPtr, DescbPtr, 
                                   ref COMM, ref SYM, ref PAR, ref NZ_loc, ref pad1, 
                                   ref NELT, ref pad3, ref LRHS, ref NRHS, ref NZ_RHS, 
                                   ref LSOL_LOC, ref LREDRHS, ref pad5, ref Deficiency,
                                   ref pad6, ref NPROW, ref NPCOL, ref MBLOCK, 
                                   ref NBLOCK, ref SCHUR_MLOC, ref SCHUR_NLOC, ref SCHUR_LLD, 
                                   ref SIZE_SCHUR, ref INST_Number, ref COMM_NODES, 
                                   ref MYID_NODES, ref COMM_LOAD, ref MYID, ref NPROCS, 
                                   ref NSLAVES, ref ASS_IRECV, ref LBUFR, ref LBUFR_BYTES, 
                                   ref MAXIS1, ref pad7, ref LNA, ref NBSA, ref NELT_LOC, 
                                   ref LELTVAR, ref NA_ELT, ref pad8, ref NBSA_LOCAL, 
                                   ref LWK_USER, ref INSTANCE_NUMBER, ref OOC_MAX_NB_NODES_FOR_ZONE, ref MAX_SURF_MASTER, ref COST_SUBTREES,
                                   mPtr[0], mPtr[1], mPtr[2],  mPtr[3],  mPtr[4],  mPtr[5],  mPtr[6], 
                                   mPtr[7], mPtr[8], mPtr[9], mPtr[10], mPtr[11], mPtr[12], mPtr[13],
                                   mPtr[14], mPtr[15], mPtr[16], mPtr[17], mPtr[18], mPtr[19], mPtr[20], 
                                   mPtr[21], mPtr[22], mPtr[23], mPtr[24], mPtr[25], mPtr[26], mPtr[27],
                                   mPtr[28], mPtr[29], mPtr[30], mPtr[31], mPtr[32], mPtr[33], mPtr[34], 
                                   mPtr[35], mPtr[36], mPtr[37], mPtr[38], mPtr[39], mPtr[40], mPtr[41],
                                   mPtr[42], mPtr[43], mPtr[44], mPtr[45], mPtr[46], mPtr[47], mPtr[48], 
                                   mPtr[49], mPtr[50], mPtr[51], mPtr[52], mPtr[53], mPtr[54], mPtr[55],
                                   mPtr[56], mPtr[57], mPtr[58], mPtr[59], mPtr[60], mPtr[61], mPtr[62], 
                                   mPtr[63], mPtr[64], mPtr[65], mPtr[66], mPtr[67], mPtr[68], mPtr[69],
                                   mPtr[70], mPtr[71], mPtr[72], 
                                   ref MBLOCK_R, ref NBLOCK_R, ref NPROW_R, ref NPCOL_R, 
                                   ref MYROW, ref MYCOL, ref ROOT_SIZE, ref TOT_ROOT_SIZE, 
                                   ref CNTXT_BLACS, ref LPIV, ref SCHUR_MLOC_R, ref SCHUR_NLOC_R, 
                                   ref SCHUR_LLD_R, ref ELG_MAX, ref NULL_MAX, ref ELIND, 
                                   ref EUIND, ref NLUPDATE, ref NUUPDATE, ref MAXG, ref GIND, 
                                   ref QR_RCOND, ref yes, ref gridinit_done,
                                   rPtr[0], rPtr[1], rPtr[2], rPtr[3],  rPtr[4],  rPtr[5],  rPtr[6], 
                                   rPtr[7], rPtr[8], rPtr[9], rPtr[10], rPtr[11], rPtr[12], rPtr[13], 
                                   rPtr[14], rPtr[15], rPtr[16]);
            }            
            // Negative codes pass through and positive ones become 0: iInfo[0] = -9 returns -9,
            // while iInfo[0] = 2 returns 0.
            info = Math.Min(iInfo[0], 0);   // INFO(1) > 0 is a warning
            return info;
        }

        /// <summary>
        /// Rebuilds the same triplets from A and runs job 2 on the state left by Analyze in this
        /// instance; the result follows the same clipping rule as Analyze.
        /// </summary>
        public override unsafe int Factorize(Sparse A)
        {
            int info = 0;

            // A.Cmp is used without the null fallback of Analyze, so the numeric values must be
            // present at this step.
            ACmp = A.Cmp;
            ARow = new Int32 [A.NumNnz];
            ACol = new Int32 [A.NumNnz];
            
            // Same conversion as in Analyze; the triplet arrays are rebuilt rather than reused, so
            // they always match the A passed in.
            for (int i = 0; i < A.NumRow; i++)
            for (int j = A.Idr[i]; j < A.Idr[i+1]; j++)
            {
                ACol[j] = A.Col[j] + 1;
                ARow[j] = i     + 1;
            }

            int job = 2;

            // A fresh zero buffer of NumRow entries again fills the right-hand-side slot; its
            // contents are not read back.
            rhs = new double[A.NumRow];

            fixed (Int64* Keep8Ptr = Keep8)
            fixed (int* ARowPtr = ARow, 
                   ACol8Ptr = ACol, 
                   iParmPtr = iParm, 
                   PermPtr  = Perm, 
                   iInfoPtr = iInfo, 
                   iWorkPtr = iWork,
                   DescPtr  = Descriptor, 
                   DescbPtr = Descb)

            fixed (double* ACmpPtr = ACmp, 
                   dInfoPtr = dInfo, 
                   dParmPtr = dParm,
                   dWorkPtr = dWork, 
                   dKeepPtr = dKeep,
                   rhsPtr   = rhs)
            {
                // Identical argument list to the analysis call; only job and the newly built
                // arrays differ.
                NativeMethods.mumps_plain(ref job, ref A.NumRow, ref A.NumNnz, ACmpPtr, 
                                   ARowPtr, ACol8Ptr, rhsPtr, 
                                   iParmPtr, dParmPtr, iInfoPtr, dInfoPtr,
                                   iWorkPtr, dWorkPtr, 
                                   PermPtr, Keep8Ptr, dKeepPtr,
                                   DescPtr, DescbPtr, 
                                   ref COMM, ref SYM, ref PAR, ref NZ_loc, ref pad1, 
                                   ref NELT, ref pad3, ref LRHS, ref NRHS, ref NZ_RHS, 
                                   ref LSOL_LOC, ref LREDRHS, ref pad5, ref Deficiency,
                                   ref pad6, ref NPROW, ref NPCOL, ref MBLOCK, 
                                   ref NBLOCK, ref SCHUR_MLOC, ref SCHUR_NLOC, ref SCHUR_LLD, 
                                   ref SIZE_SCHUR, ref INST_Number, ref COMM_NODES, 
                                   ref MYID_NODES, ref COMM_LOAD, ref MYID, ref NPROCS, 
                                   ref NSLAVES, ref ASS_IRECV, ref LBUFR, ref LBUFR_BYTES, 
                                   ref MAXIS1, ref pad7, ref LNA, ref NBSA, ref NELT_LOC, 
                                   ref LELTVAR, ref NA_ELT, ref pad8, ref NBSA_LOCAL, 
                                   ref LWK_USER, ref INSTANCE_NUMBER, ref OOC_MAX_NB_NODES_FOR_ZONE, ref MAX_SURF_MASTER, ref COST_SUBTREES,
                                   mPtr[0], mPtr[1], mPtr[2],  mPtr[3],  mPtr[4],  mPtr[5],  mPtr[6], 
                                   mPtr[7], mPtr[8], mPtr[9], mPtr[10], mPtr[11], mPtr[12], mPtr[13],
                                   mPtr[14], mPtr[15], mPtr[16], mPtr[17], mPtr[18], mPtr[19], mPtr[20], 
                                   mPtr[21], mPtr[22], mPtr[23], mPtr[24], mPtr[25], mPtr[26], mPtr[27],
                                   mPtr[28], mPtr[29], mPtr[30], mPtr[31], mPtr[32], mPtr[33], mPtr[34], 
                                   mPtr[35], mPtr[36], mPtr[37], mPtr[38], mPtr[39], mPtr[40], mPtr[41],
                                   mPtr[42], mPtr[43], mPtr[44], mPtr[45], mPtr[46], mPtr[47], mPtr[48], 
                                   mPtr[49], mPtr[50], mPtr[51], mPtr[52], mPtr[53], mPtr[54], mPtr[55],
                                   mPtr[56], mPtr[57], mPtr[58], mPtr[59], mPtr[60], mPtr[61], mPtr[62], 
                                   mPtr[63], mPtr[64], mPtr[65], mPtr[66], mPtr[67], mPtr[68], mPtr[69],
                                   mPtr[70], mPtr[71], mPtr[72], 
                                   ref MBLOCK_R, ref NBLOCK_R, ref NPROW_R, ref NPCOL_R, 
                                   ref MYROW, ref MYCOL, ref ROOT_SIZE, ref TOT_ROOT_SIZE, 
                                   ref CNTXT_BLACS, ref LPIV, ref SCHUR_MLOC_R, ref SCHUR_NLOC_R, 
                                   ref SCHUR_LLD_R, ref ELG_MAX, ref NULL_MAX, ref ELIND, 
                                   ref EUIND, ref NLUPDATE, ref NUUPDATE, ref MAXG, ref GIND, 
                                   ref QR_RCOND, ref yes, ref gridinit_done,
                                   rPtr[0], rPtr[1], rPtr[2], rPtr[3],  rPtr[4],  rPtr[5],  rPtr[6], 
                                   rPtr[7], rPtr[8], rPtr[9], rPtr[10], rPtr[11], rPtr[12], rPtr[13], 
                                   rPtr[14], rPtr[15], rPtr[16]);
            }            
            info = Math.Min(iInfo[0], 0);   // INFO(1) > 0 is a warning
            return info;
        }

        /// <summary>
        /// Runs job 3 using the factors left by Factorize in this instance, with x pinned where the
        /// other steps pin the rhs buffer.
        /// </summary>
        public override unsafe int Solve(Sparse A, double[] x, double[] rhs = null)
        {
            int info = 0;

            // Values and triplets are rebuilt from A as in Factorize, so A should be the matrix
            // that was factorized.
            ACmp = A.Cmp;
            ARow = new Int32 [A.NumNnz];
            ACol = new Int32 [A.NumNnz];
            
            for (int i = 0; i < A.NumRow; i++)
            for (int j = A.Idr[i]; j < A.Idr[i+1]; j++)
            {
                ACol[j] = A.Col[j] + 1;
                ARow[j] = i     + 1;
            }

            // Job 3 depends on the factorization state held in the shared fields and pointer
            // handles.
            int job = 3;

            // x takes the right-hand-side slot in the pinned set below, so the native solve works
            // directly on x's storage, and x needs at least NumRow entries.
            fixed (Int64* Keep8Ptr = Keep8)
            fixed (int* ARowPtr = ARow, 
                   ACol8Ptr = ACol, 
                   iParmPtr = iParm, 
                   PermPtr  = Perm, 
                   iInfoPtr = iInfo, 
                   iWorkPtr = iWork,
                   DescPtr  = Descriptor, 
                   DescbPtr = Descb)

            fixed (double* ACmpPtr = ACmp, 
                   dInfoPtr = dInfo, 
                   dParmPtr = dParm,
                   dWorkPtr = dWork, 
                   dKeepPtr = dKeep,
                   rhsPtr   = x)
            {
                // The call matches the other steps apart from job and the array behind rhsPtr; the
                // result is read only from iInfo.
                NativeMethods.mumps_plain(ref job, ref A.NumRow, ref A.NumNnz, ACmpPtr, 
                                   ARowPtr, ACol8Ptr, rhsPtr, 
                                   iParmPtr, dParmPtr, iInfoPtr, dInfoPtr,
                                   iWorkPtr, dWorkPtr, 
                                   PermPtr, Keep8Ptr, dKeepPtr,
                                   DescPtr, DescbPtr, 
                                   ref COMM, ref SYM, ref PAR, ref NZ_loc, ref pad1, 
                                   ref NELT, ref pad3, ref LRHS, ref NRHS, ref NZ_RHS, 
                                   ref LSOL_LOC, ref LREDRHS, ref pad5, ref Deficiency,
                                   ref pad6, ref NPROW, ref NPCOL, ref MBLOCK, 
                                   ref NBLOCK, ref SCHUR_MLOC, ref SCHUR_NLOC, ref SCHUR_LLD, 
                                   ref SIZE_SCHUR, ref INST_Number, ref COMM_NODES, 
                                   ref MYID_NODES, ref COMM_LOAD, ref MYID, ref NPROCS, 
                                   ref NSLAVES, ref ASS_IRECV, ref LBUFR, ref LBUFR_BYTES, 
                                   ref MAXIS1, ref pad7, ref LNA, ref NBSA, ref NELT_LOC, 
                                   ref LELTVAR, ref NA_ELT, ref pad8, ref NBSA_LOCAL, 
                                   ref LWK_USER, ref INSTANCE_NUMBER, ref OOC_MAX_NB_NODES_FOR_ZONE, ref MAX_SURF_MASTER, ref COST_SUBTREES,
                                   mPtr[0], mPtr[1], mPtr[2],  mPtr[3],  mPtr[4],  mPtr[5],  mPtr[6], 
                                   mPtr[7], mPtr[8], mPtr[9], mPtr[10], mPtr[11], mPtr[12], mPtr[13],
                                   mPtr[14], mPtr[15], mPtr[16], mPtr[17], mPtr[18], mPtr[19], mPtr[20], 
                                   mPtr[21], mPtr[22], mPtr[23], mPtr[24], mPtr[25], mPtr[26], mPtr[27],
                                   mPtr[28], mPtr[29], mPtr[30], mPtr[31], mPtr[32], mPtr[33], mPtr[34], 
                                   mPtr[35], mPtr[36], mPtr[37], mPtr[38], mPtr[39], mPtr[40], mPtr[41],
                                   mPtr[42], mPtr[43], mPtr[44], mPtr[45], mPtr[46], mPtr[47], mPtr[48], 
                                   mPtr[49], mPtr[50], mPtr[51], mPtr[52], mPtr[53], mPtr[54], mPtr[55],
                                   mPtr[56], mPtr[57], mPtr[58], mPtr[59], mPtr[60], mPtr[61], mPtr[62], 
                                   mPtr[63], mPtr[64], mPtr[65], mPtr[66], mPtr[67], mPtr[68], mPtr[69],
                                   mPtr[70], mPtr[71], mPtr[72], 
                                   ref MBLOCK_R, ref NBLOCK_R, ref NPROW_R, ref NPCOL_R, 
                                   ref MYROW, ref MYCOL, ref ROOT_SIZE, ref TOT_ROOT_SIZE, 
                                   ref CNTXT_BLACS, ref LPIV, ref SCHUR_MLOC_R, ref SCHUR_NLOC_R, 
                                   ref SCHUR_LLD_R, ref ELG_MAX, ref NULL_MAX, ref ELIND, 
                                   ref EUIND, ref NLUPDATE, ref NUUPDATE, ref MAXG, ref GIND, 
                                   ref QR_RCOND, ref yes, ref gridinit_done,
                                   rPtr[0], rPtr[1], rPtr[2], rPtr[3],  rPtr[4],  rPtr[5],  rPtr[6], 
                                   rPtr[7], rPtr[8], rPtr[9], rPtr[10], rPtr[11], rPtr[12], rPtr[13], 
                                   rPtr[14], rPtr[15], rPtr[16]);
            }            
            // Clipped as in the other steps, so a warning still returns 0 and the caller sees only
            // negative failures.
            info = Math.Min(iInfo[0], 0);   // INFO(1) > 0 is a warning
            return info;
        }

        /// <summary>
        /// Returns 0 without calling the native routine.
        /// </summary>
        public override int Release(Sparse A)
        {
            return 0;
        }

    }
}
