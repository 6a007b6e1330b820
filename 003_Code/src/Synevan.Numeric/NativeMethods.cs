/*
 * Declares platform-invoke entry points into three native libraries: a Pardiso solver, an
 * ordering, factorization and forward/backward set in optumsle.dll, and a Mumps.dll interface.
 * Every declaration uses cdecl and passes scalars by ref, so the native side receives their
 * addresses and can write results back. Arrays pass as raw pointers that the caller must keep
 * pinned, for example with fixed, until the call returns. The class holds no state, and callers
 * own every buffer and its size.
 */
using System;
using System.Runtime.InteropServices;

namespace Synevan.Numeric
{
    /// <summary>
    /// Internal and static, so only this assembly reaches the native calls. Each library loads on
    /// the first call into it, and a missing DLL or export surfaces at that call as
    /// DllNotFoundException or EntryPointNotFoundException.
    /// </summary>
    static class NativeMethods
    {
        #region Interface For Pardiso Solver
        /// <summary>
        /// EntryPoint must match the exported symbol exactly, including case, because the C# method
        /// name is not used for the lookup. CharSet has no effect here, since none of these
        /// signatures marshals a string. The Int32 return carries the native result to the caller
        /// unchanged.
        /// </summary>
        [DllImport("Pardiso.dll", EntryPoint = "PARDISOW_mp_PARDISO_ANALYZE", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern Int32 pardiso_analyze(
                       IntPtr pt, ref Int32 maxfct, ref Int32 mnum, ref Int32 mtype,
                       ref Int32 n, ref Int32 nnz, Int32* ia, Int32* ja,
                       Int32* perm, ref Int32 rhs, Int32* iparm, ref Int32 msglvl,
                       ref Int32 error);

        /// <summary>
        /// The parameters line up one to one with Remote.pardiso_factorize and its message fields,
        /// so a change here needs the same change there to keep the remote path in step. The a, ia
        /// and ja pointers are read without any marshaller length check, so their contents must
        /// agree with n and nnz.
        /// </summary>
        [DllImport("Pardiso.dll", EntryPoint = "PARDISOW_mp_PARDISO_FACTORIZE", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern Int32 pardiso_factorize(
                    IntPtr pt, ref Int32 maxfct, ref Int32 mnum, ref Int32 mtype,
                    ref Int32 n, ref Int32 nnz, Double* a, Int32* ia, Int32* ja,
                    Int32* perm, ref Int32 rhs, Int32* iparm, ref Int32 msglvl,
                    ref Int32 error);

        /// <summary>
        /// b and x are separate pointers into caller memory; both must stay pinned until the call
        /// returns, because results reach managed code only through pointers and ref scalars.
        /// </summary>
        [DllImport("Pardiso.dll", EntryPoint = "PARDISOW_mp_PARDISO_SOLVE", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern Int32 pardiso_solve(
                    IntPtr pt, ref Int32 maxfct, ref Int32 mnum, ref Int32 mtype,
                    ref Int32 n, ref Int32 nnz, Double* a, Int32* ia, Int32* ja,
                    Int32* perm, ref Int32 rhs, Int32* iparm, Double* b,
                    Double* x, ref Int32 msglvl, ref Int32 error);

        /// <summary>
        /// Takes no value or index arrays, only the handle pt, the by-ref scalars and iparm.
        /// </summary>
        [DllImport("Pardiso.dll", EntryPoint = "PARDISOW_mp_PARDISO_RELEASE", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern Int32 pardiso_release(
                    IntPtr pt, ref Int32 maxfct, ref Int32 mnum, ref Int32 mtype,
                    ref Int32 n, ref Int32 nnz, ref Int32 rhs, Int32* iparm,
                    ref Int32 msglvl, ref Int32 error);
        #endregion

        #region Interface For Native Solver
        /// <summary>
        /// The pos* and length scalars arrive by ref, so the native routine can update them in
        /// place. Perm and iWork are raw pointers with no bounds check by the marshaller, and lp
        /// and li travel beside them by ref.
        /// </summary>
        [DllImport("optumsle.dll", EntryPoint = "AMDORDER", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern void AMDorder(
                   ref Int32 thresh, ref Int32 numRow, ref Int32 lenWrk,
                   ref Int32 ncmPAA, ref Int32 posUnu, ref Int32 posIpe,
                   ref Int32 posCnt, ref Int32 posFct, ref Int32 posSup,
                   ref Int32 posNvp, ref Int32 posPrm, ref Int32 posIw1,
                   ref Int32 posIw2, ref Int32 posIw3, ref Int32 posIw4,
                   Int32* Perm, ref Int32 lp, Int32* iWork, ref Int32 li);

        /// <summary>
        /// Uses the same pointer and by-ref conventions as AMDorder. The list is positional, so
        /// reordering or dropping a parameter here misaligns every later argument on the native
        /// side without any error.
        /// </summary>
        [DllImport("optumsle.dll", EntryPoint = "TREESEARCH", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern void TreeSearch(
                   ref Int32 numRow, ref Int32 numNod, ref Int32 minNnz,
                   ref Int32 posIpe, ref Int32 posSup, ref Int32 posIps,
                   ref Int32 posElm, ref Int32 posAsm, ref Int32 posNod,
                   ref Int32 posPrm, ref Int32 posFil, ref Int32 posFre,
                   ref Int32 posNdd, ref Int32 irnPrm, Int32* perm, ref Int32 lp,
                   Int32* iWork, ref Int32 li);

        /// <summary>
        /// The parameter list matches Remote.factorize and the _factorize fields in order, with n
        /// in place of numRow, so both must change together. largeA is passed as the address of a
        /// double, not as a value.
        /// </summary>
        [DllImport("optumsle.dll", EntryPoint = "FACTORIZE", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern void Factorize(
                   ref Int32 n, ref Int32 totNnz,
                   ref Int32 posRow, ref Int32 posStk, ref Int32 posNod,
                   ref Int32 posPrm, ref Int32 posHld, ref Int32 posDgn,
                   ref Int32 posSch, ref Double largeA, Int32* IWork,
                   ref Int32 li, Int32* IIWork, ref Int32 numNod, Int32* IPerm,
                   ref Int32 lp, Double* DWork, ref Int32 lenFct, Int32* IParm,
                   Double* DParm, Int32* IInfo, Double* DInfo);

        /// <summary>
        /// The return type is void, so results come back only through x, the other pointers and the
        /// ref scalars.
        /// </summary>
        [DllImport("optumsle.dll", EntryPoint = "FORWARD", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern void Forward(
                   ref Int32 n, Double* dWork, ref Int32 la, Int32* iWork,
                   ref Int32 li, Double* x, ref Int32 lx, Double* ddWork,
                   ref Int32 laa, Int32* iiWork, Int32* iParm);

        /// <summary>
        /// Has the same parameter list as Forward, so a call site can switch between the two by
        /// name alone.
        /// </summary>
        [DllImport("optumsle.dll", EntryPoint = "BACKWARD", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern void Backward(
                   ref Int32 n, Double* dWork, ref Int32 la, Int32* iWork,
                   ref Int32 li, Double* x, ref Int32 lx, Double* ddWork,
                   ref Int32 laa, Int32* iiWork, Int32* iParm);
        #endregion

        #region Interface for MUMPS
        /// <summary>
        /// Both arguments are plain IntPtr addresses, so the caller must allocate or pin whatever
        /// they point to.
        /// </summary>
        [DllImport("Mumps.dll", EntryPoint = "TESTPI", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void testpi(IntPtr arr0, IntPtr arr1);

        /// <summary>
        /// ref Int32* passes the address of the caller's pointer variable, which lets the native
        /// side replace the pointer itself, not just the ints it points to.
        /// </summary>
        [DllImport("Mumps.dll", EntryPoint = "TESTPI1", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern void testpi1(ref Int32* arr1);

        /// <summary>
        /// Every argument is positional and must line up with the native layout one for one; typed
        /// pointers and IntPtr both pass raw addresses whose memory the caller keeps alive for the
        /// call. keep8 (Int64*) and MAX_SURF_MASTER (ref Int64) carry 64-bit integers, while every
        /// other integer argument is 32-bit. COST_SUBTREES and QR_RCOND are the only doubles passed
        /// by ref.
        /// </summary>
        [DllImport("Mumps.dll", EntryPoint = "MUMPS_PLAIN", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static unsafe extern void mumps_plain(ref Int32 job, ref Int32 n, ref Int32 ne,
                                               Double* aval, Int32* arow, Int32* acol,
                                               Double* rhs, Int32* iParm, Double* dParm,
                                               Int32* iInfo, Double* dInfo, Int32* iInfog,
                                               Double* rInfog, Int32* perm, Int64* keep8,
                                               Double* dKeep, Int32* descriptor, Int32* descb,
                                               ref Int32 COMM, ref Int32 SYM, ref Int32 PAR,
                                               ref Int32 NZ_loc, ref Int32 pad1, ref Int32 NELT,
                                               ref Int32 pad3, ref Int32 LRHS, ref Int32 NRHS,
                                               ref Int32 NZ_RHS, ref Int32 LSOL_LOC,
                                               ref Int32 LREDRHS, ref Int32 pad5,
                                               ref Int32 Deficiency, ref Int32 pad6,
                                               ref Int32 NPROW, ref Int32 NPCOL, ref Int32 MBLOCK,
                                               ref Int32 NBLOCK, ref Int32 SCHUR_MLOC,
                                               ref Int32 SCHUR_NLOC, ref Int32 SCHUR_LLD,
                                               ref Int32 SIZE_SCHUR, ref Int32 INST_Number,
                                               ref Int32 COMM_NODES, ref Int32 MYID_NODES,
                                               ref Int32 COMM_LOAD, ref Int32 MYID, ref Int32 NPROCS,
                                               ref Int32 NSLAVES, ref Int32 ASS_IRECV, ref Int32 LBUFR,
                                               ref Int32 LBUFR_BYTES, ref Int32 MAXIS1, ref Int32 pad7,
                                               ref Int32 LNA, ref Int32 NBSA, ref Int32 NELT_LOC,
                                               ref Int32 LELTVAR, ref Int32 NA_ELT, ref Int32 pad8,
                                               ref Int32 NBSA_LOCAL, ref Int32 LWK_USER,
                                               ref Int32 INSTANCE_NUMBER,
                                               ref Int32 OOC_MAX_NB_NODES_FOR_ZONE,
                                               ref Int64 MAX_SURF_MASTER, ref Double COST_SUBTREES,
                                               IntPtr IRN_loc, IntPtr JCN_loc, IntPtr ELTPTR,
                                               IntPtr ELTVAR, IntPtr PERM_IN, IntPtr IRHS_SPARSE,
                                               IntPtr IRHS_PTR, IntPtr ISOL_LOC, IntPtr SYM_PERM,
                                               IntPtr UNS_PERM, IntPtr MAPPING, IntPtr LISTVAR_SCHUR,
                                               IntPtr POIDS, IntPtr BUFR, IntPtr IS,
                                               IntPtr IS1, IntPtr STEP, IntPtr NE_STEPS,
                                               IntPtr ND_STEPS, IntPtr Step2node, IntPtr FRERE_STEPS,
                                               IntPtr DAD_STEPS, IntPtr FILS, IntPtr PTRAR,
                                               IntPtr FRTPTR, IntPtr FRTELT, IntPtr NA,
                                               IntPtr PROCNODE_STEPS, IntPtr PTLUST_S, IntPtr PROCNODE,
                                               IntPtr INTARR, IntPtr ELTPROC, IntPtr ISTEP_TO_INIV2,
                                               IntPtr FUTURE_NIV2, IntPtr MEM_DIST, IntPtr POSINRHSCOMP,
                                               IntPtr MY_ROOT_SBTR, IntPtr MY_FIRST_LEAF, IntPtr MY_NB_LEAF,
                                               IntPtr DEPTH_FIRST, IntPtr OOC_TOTAL_NB_NODES, IntPtr OOC_NB_FILES,
                                               IntPtr OOC_FILE_NAME_LENGTH, IntPtr PIVNUL_LIST, IntPtr PTRFAC,
                                               IntPtr CANDIDATES, IntPtr TAB_POS_IN_PERE, IntPtr OOC_INODE_SEQUENCE,
                                               IntPtr SUP_PROC, IntPtr OOC_SIZE_OF_BLOCK, IntPtr OOC_VADDR,
                                               IntPtr COLSCA, IntPtr ROWSCA, IntPtr pad0, IntPtr A_loc,
                                               IntPtr pad2, IntPtr A_ELT, IntPtr pad4,
                                               IntPtr REDRHS, IntPtr RHS_SPARSE, IntPtr SOL_LOC,
                                               IntPtr SCHUR, IntPtr SCHUR_CINTERFACE, IntPtr S,
                                               IntPtr DBLARR, IntPtr RHSCOMP, IntPtr MEM_SUBTREE,
                                               IntPtr COST_TRAV, IntPtr WK_USER, IntPtr CB_SON_SIZE,
                                               IntPtr NULL_SPACE, IntPtr I_AM_CAND, IntPtr OOC_FILE_NAMES,
                                               ref Int32 MBLOCK_R, ref Int32 NBLOCK_R, ref Int32 NPROW_R,
                                               ref Int32 NPCOL_R, ref Int32 MYROW, ref Int32 MYCOL,
                                               ref Int32 ROOT_SIZE, ref Int32 TOT_ROOT_SIZE, ref Int32 CNTXT_BLACS,
                                               ref Int32 LPIV, ref Int32 SCHUR_MLOC_R, ref Int32 SCHUR_NLOC_R,
                                               ref Int32 SCHUR_LLD_R, ref Int32 ELG_MAX, ref Int32 NULL_MAX,
                                               ref Int32 ELIND, ref Int32 EUIND, ref Int32 NLUPDATE,
                                               ref Int32 NUUPDATE, ref Int32 MAXG, ref Int32 GIND,
                                               ref Double QR_RCOND, ref Int32 yes, ref Int32 gridinit_done,
                                               IntPtr RG2L_ROW, IntPtr RG2L_COL, IntPtr IPIV,
                                               IntPtr PERM_ROW, IntPtr PERM_COL, IntPtr ELROW,
                                               IntPtr EUROW, IntPtr PTREL, IntPtr PTREU,
                                               IntPtr SCHUR_POINTER, IntPtr QR_TAU, IntPtr GROW,
                                               IntPtr GCOS, IntPtr GSIN, IntPtr ELELG,
                                               IntPtr EUELG, IntPtr DL);
        #endregion
    }
}
