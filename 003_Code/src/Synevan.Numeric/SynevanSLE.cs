/*
 * Sparse direct factorization for symmetric matrices, built on parameter and status arrays that
 * every method shares. The constructor fills iParm and dParm. Factorize sizes dWork and iWork from
 * the iInfo estimates and calls FactorizeOne repeatedly, enlarging storage whenever the native or
 * remote factorization reports it is short. FactorizeOne reads a control layout held in Perm: the
 * permutation, counts at Perm[numRow] and Perm[numRow+1], a 40-word block, and index blocks.
 * FormSparsity, FormMap and CountCost take raw pointers and 1-based coordinate indices, and write
 * their results into caller buffers and iInfo/dInfo. Redundant calls Analyze and then Factorize on
 * A*A' to find dependent rows.
 */
using System;

namespace Synevan.Numeric
{
    /// <summary>
    /// Sparse direct solver for symmetric matrices.
    /// </summary>
    public partial class SynevanSLE:SLE
    {
        private double[] ACmp;
        private int[] ARow;
        private int[] ACol;
        /// <summary>
        /// Growth multiplier applied in Factorize when storage runs short. It is cast to int before
        /// the multiplication, so only its whole-number part takes effect.
        /// </summary>
        private double increase;
        /// <summary>
        /// Threshold used by Factorize when comparing existing storage against the iInfo[10] and
        /// iInfo[11] estimates.
        /// </summary>
        private double reduce;
        /// <summary>
        /// Initializes the solver parameters.
        /// </summary>
        public SynevanSLE()
        {
            //Initialize function parameters
            iParm = new int[19];
            iInfo = new int[36];
            // The work arrays start empty, so the first Factorize always allocates them from the
            // iInfo estimates.
            iWork = new int[0];
            dParm = new double [6];
            dInfo = new double[18];
            dWork = new double [0];
            increase = 2.0;
            reduce = 2.0;

            // Redundant overwrites dParm[0] with 1e-2 and dParm[1] with its tolerance. The new
            // values persist for later factorizations on the same instance.
            dParm[0] = 1e-04;
            dParm[1] = 1e-14;
            dParm[2] = 0.5;
            dParm[3] = 0;
            dParm[4] = 0;
            iParm[0] = -1;
            iParm[1] = 6;
            iParm[2] = -1;
            iParm[3] = -1;
            iParm[4] = 2;
            iParm[5] = 2;
            // FactorizeOne accepts only 1 to 4 here and returns -10 otherwise. The value 4
            // reserves numRow+5 extra real slots at the end of dWork.
            iParm[6] = 1;
            iParm[7] = 1;
            iParm[8] = 0;
            iParm[9] = 0;
            iParm[10] = 16;
            iParm[11] = 16;
            iParm[12] = 0;
            iParm[13] = 100;
            iParm[14] = 0;
            iParm[15] = 0;
            iParm[16] = 0;
            // Caps checked by Factorize before it grows real storage (iParm[17]) or integer
            // storage (iParm[18]). Both are int.MaxValue.
            iParm[17] = 0x7fffffff;
            iParm[18] = 0x7fffffff;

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
        public override int Redundant(Sparse A, ref int rank, ref int[] actRow, ref int[] rdnRow,double tol=1e-14)
        {
            // Stays 0 in every path, so this method always returns 0.
            var result = 0;
            dParm[1] = tol;//absolute pivot tolerance

            // This change is not restored afterwards, so later Factorize calls on this instance
            // also use it.
            dParm[0] = 1e-2;
            //find null space by computing A*A'
            var At = A.Transpose(true);
            // A*A' is symmetric, as this solver needs. Its rank equals the row rank of A, so
            // dependent rows of A show up as zero pivots when it is factorized.
            var AAt = A.MultM(At, null, true, true);
            Analyze(AAt);
            Factorize(AAt);
            var actRowMap = Vec.Init(new int[A.NumRow], 0);
            // Rank and the 1-based start position below are only meaningful after the Factorize
            // call above has filled iInfo and iWork.
            rank = iInfo[24];
            var start = iInfo[15] - 1;
            actRow = new int[rank];
            rdnRow = new int[A.NumRow - rank];
            var e = 0;
            
            // Reads numRow-rank entries, stepping back 3 slots each time. Each entry is a 1-based
            // row number. For example, with 5 rows and rank 3, iWork[start] and iWork[start-3]
            // give the two redundant rows.
            for (var j = 0; j < A.NumRow - rank; j++ )
            {
                actRowMap[iWork[start] - 1] = 1;
                rdnRow[e++] = iWork[start] - 1;
                start = start - 3;
            }
            
            e = 0;
            // Every row that was not marked redundant becomes active, in ascending order.
            for (var i = 0; i < A.NumRow; i++ )
                if (actRowMap[i] == 0)
                {
                    actRow[e++] = i;
                    
                }
            return result;
        }

        /// <summary>
        /// Returns 0 and leaves rank, actRow and rdnRow unchanged.
        /// </summary>
        public override int Redundant(CoordList A, ref int rank, ref int[] actRow, ref int[] rdnRow)
        {
            return 0;
        }

        
        /// <summary>
        /// Forms sparsity strcuture of row of L [only Cholesky]. Assumming A is symmetric
        /// </summary>
        /// <param name="numRow"></param>
        /// <param name="numNnz"></param>
        /// <param name="Row"></param>
        /// <param name="Col"></param>
        /// <param name="colIdx"></param>
        /// <param name="rowStr"></param>
        /// <param name="rowCnt"></param>
        /// <param name="rowFlg"></param>
        /// <param name="colFre"></param>
        /// <returns></returns>
        unsafe public void FormSparsity(ref int numRow, ref int numNnz, int* Row, int* Col, int* colIdx, int* rowStr, int* rowCnt, int* rowFlg, ref int colFre)
        {
            // Resets the status code and iInfo[2]. iInfo[0] ends as 2 when duplicate pairs are
            // found.
            iInfo[0] = 0;
            iInfo[2] = 0;
            var row =0;
            for ( ;row<numRow; row++)
            {
                rowFlg[row] = 0;
                rowCnt[row] = 0;
            }
            // First pass. Each valid off-diagonal entry is counted in both its row and its column,
            // because only one triangle of the symmetric matrix is supplied.
            for(var j=0;j<numNnz;j++)
            {
                row = Row[j];
                var col = Col[j];
                
                //Skip if indices are out of range or if row=col since only lower part of
                //symmetric matrix is stored
                
                if ((Math.Min(row, col) <= 0) || (Math.Max(row, col)> numRow) || row == col) continue;
                rowCnt[row - 1] = rowCnt[row - 1] + 1;
                rowCnt[col - 1] = rowCnt[col - 1] + 1;
            }

            *(rowStr) = *(rowCnt) + 1;

            // Prefix sum. Each rowStr[r] becomes one past the 1-based end of row r's segment, and
            // the second pass fills each segment backwards from there.
            for(row=1;row<numRow;row++)
            {
                rowStr[row] = rowStr[row-1] + rowCnt[row];
            }

            //Second pass, fill column indices of rows in original CRS format

            for(var k=0;k<numNnz;k++)
            {
                // Example: 3 rows with entries (2,1) and (3,2) give rowCnt=[1,2,1] and
                // rowStr=[2,4,5]. After this pass, rowStr=[1,2,4] and colIdx=[2,3,1,2].
                row = Row[k];
                var col = Col[k];

                if ((Math.Min(row, col) <= 0) || (Math.Max(row, col)> numRow) || row == col) continue;

                rowStr[row - 1] = rowStr[row - 1] - 1;
                colIdx[rowStr[row - 1] - 1] = col;

                rowStr[col - 1] = rowStr[col - 1] - 1;
                colIdx[rowStr[col - 1] - 1] = row;
            }

            // Third pass compacts colIdx in place and drops repeated columns within a row. colFre
            // is the next free 1-based slot. Writing can never overtake reading, because each
            // row's segment starts at or after colFre.
            colFre = 1;
            iInfo[3] = 0;

            for(row=0;row<numRow;row++)
            {
                // Row numbers are 1-based here, so the zeroed rowFlg never matches one by
                // accident.
                var rowIdx = row + 1;
                // Adjust col_str []
                var numCol = rowStr[row];
                rowStr[row] = colFre;

                for (var k = numCol - 1; k < (numCol + rowCnt[row] - 1); k++)
                {
                    // column number
                    int colIdx1 = colIdx[k];

                    var colNo = colIdx1 - 1;

                    // rowFlg[colNo] holds the last row that accepted this column, so a second
                    // occurrence in the same row is skipped.
                    if (rowFlg[colNo] != rowIdx)
                    {
                        // Accept new col_idx [k]
                        colIdx[colFre-1] = colIdx1;
                        colFre = colFre + 1;
                        // Update flg_arr []
                        rowFlg[colNo] = rowIdx;
                    }
                    else if (row < colNo)
                    {
                        // New infill
                        iInfo[3] = iInfo[3] + 1;
                    }
                }

                // Row length after duplicates are removed. colFre ends one past the last used
                // slot.
                rowCnt[row] = colFre - rowStr[row];
            }

            if (iInfo[3] > 0) iInfo[0] += 2;
        }

        /// <summary>
        /// Forms the map of the entries into the permuted matrix.
        /// </summary>
        /// <param name="numRow"></param>
        /// <param name="numNnz"></param>
        /// <param name="Row"></param>
        /// <param name="Col"></param>
        /// <param name="Map"></param>
        /// <param name="rowPrm"></param>
        /// <param name="prmNum"></param>
        /// <param name="Permut"></param>
        /// <param name="rowCnt"></param>
        /// <param name="digFlg"></param>
        /// <returns></returns>
        unsafe public void FormMap(ref int numRow, ref int numNnz, int* Row, int* Col, int* Map, int* rowPrm, int* prmNum, int* Permut, int* rowCnt, int* digFlg)
        {
            for(var row=0;row<numRow;row++)
            {
                // Each permuted row starts with one reserved diagonal slot. digFlg counts the
                // diagonal entries seen per row.
                rowCnt[row] = 1;
                digFlg[row] = 0;
            }
            //to count entries in upper part of permuted matrix
            var upRows = numNnz + numRow;
            //first pass, count number of entries per row of the permuted matric
            for(var j=0;j<numNnz;j++)
            {
                var row = Row[j] - 1;
                var col = Col[j] - 1;
                // upRows drops by one for each out-of-range entry and for each row's first
                // diagonal. It ends as the valid entries plus the rows that have no diagonal, and
                // that total is returned in digFlg[0].
                if ((Math.Min(row, col) < 0) || (Math.Max(row, col) >= numRow))
                {
                    upRows = upRows - 1;
                    continue;
                }

                if(row==col)
                {
                    row = Permut[row] - 1;
                    if(digFlg[row]>=1)
                    {
                        rowCnt[row] = rowCnt[row] + 1;
                        digFlg[row] = digFlg[row] + 1;
                    }
                    else
                    {
                        digFlg[row] = 1;
                        upRows = upRows - 1;
                    }
                }
                else if(Permut[row]<Permut[col])
                {
                    rowCnt[Permut[row] - 1] = rowCnt[Permut[row] - 1] + 1;
                }
                else
                {
                    rowCnt[Permut[col] - 1] = rowCnt[Permut[col] - 1] + 1;
                }

            }
            //find row_cnt via pre-fix sum approach
            *prmNum = *rowCnt;
            *digFlg = Math.Max(*digFlg, 1);

            // rowCnt becomes the cumulative 1-based end of each row and prmNum keeps the per-row
            // counts. digFlg becomes the last diagonal slot, since a row's diagonals fill the
            // front of its segment.
            for(var row=1;row<numRow;row++)
            {
                prmNum[row] = rowCnt[row];
                rowCnt[row] = rowCnt[row - 1] + prmNum[row];
                digFlg[row] = rowCnt[row - 1] + Math.Max(digFlg[row], 1);
            }
            //fill entries in upper triangular part and diag of permuted matrix
            for(var row=0;row<numRow;row++)
            {
                // Every permuted row gets its own original index on the diagonal first, so a row
                // with no diagonal entry still has one.
                var j = Permut[row] - 1;
                rowPrm[digFlg[j] - 1] = row + 1;
            }

            
            // Fill pass. Diagonals are placed downward from digFlg, and off-diagonals fill each
            // segment from its end. Map[j] is the 1-based slot, or 0 when out of range. rowPrm
            // stores the original partner index.
            for(var j=0;j<numNnz;j++)
            {
                var row = Row[j] - 1;
                var col = Col[j] - 1;
                if ((Math.Min(row, col) < 0) || (Math.Max(row, col) >= numRow)){
                    Map[j] = 0;
                    continue;
                }

                row = Permut[row] - 1;
                col = Permut[col] - 1;

                // Example: 2 rows, Permut=[2,1], entries (1,1),(2,1),(2,2) give Map=[3,2,1],
                // rowPrm=[2,1,1] and an upRows of 3.
                if (row == col)
                {
                    Map[j] = digFlg[row];
                    rowPrm[digFlg[row] - 1] = Row[j];

                    digFlg[row] = digFlg[row] - 1;
                    continue;
                }
                if(row>col)
                {
                    Map[j] = rowCnt[col];
                    rowPrm[rowCnt[col] - 1] = Row[j];

                    rowCnt[col] = rowCnt[col] - 1;
                    continue;
                }
                Map[j] = rowCnt[row];
                rowPrm[rowCnt[row] - 1] = Col[j];

                rowCnt[row] = rowCnt[row] - 1;
            }
            *digFlg = upRows;
        }

        /// <summary>
        /// Counts the storage and the flops needed for the factorization.
        /// </summary>
        /// <param name="numRow"></param>
        /// <param name="prmNum"></param>
        /// <param name="numAsm"></param>
        /// <param name="numElm"></param>
        /// <param name="frtSze"></param>
        /// <param name="numNod"></param>
        /// <param name="wrkInt"></param>
        /// <param name="wrkRel"></param>
        unsafe public void CountCost(ref int numRow, int* prmNum, int* numAsm, int* numElm, int* frtSze, ref int numNod, int* wrkInt, int* wrkRel)
        {
            //scalars and pointer
            int temV=0;
            // temV is the total entry count over all permuted rows. nstk starts equal to it and
            // shrinks as rows are eliminated.
            for (var i=0;i<numRow;i++)
            {
                temV = temV + prmNum[i];
            }
            var nstk = temV;

            var endCnt = 0;

            int tem1, tem3, tem4, curOpt;
            tem1 = tem3 = tem4 = 0;
            curOpt = 3;
            double flop, z7;
            flop = z7 = 0.0;
            var logNeed = temV + numRow + 5;
            var logOpt = temV;
            var actNeed = nstk + numRow + 5;
            var actOpt = nstk;
            var inx = 0;
            var fmtInt = 0;
            // Walks the nodes in order. Node i eliminates numElm[i] pivots from a front of size
            // frtSze[i] and first absorbs numAsm[i] pending update blocks.
            for(var i=0;i<numNod;i++)
            {
                var numElmI = numElm[i];
                var curInfo = (double)numElmI;
                var curLen = frtSze[i];
                fmtInt = Math.Max(fmtInt, curLen);
                var numAsmI = numAsm[i];
                // Example: 2 pivots in a front of 4 give sizeI=3+16=19, add 3+2*2=7 to factor
                // storage, and leave a 2x2 triangular update of 3 reals.
                var sizeI = numElmI*(numElmI + 1) /2+curLen*curLen;
                logOpt = Math.Max(logOpt, tem4 + sizeI + tem1 + temV);
                actOpt = Math.Max(actOpt, tem4 + sizeI + tem1+nstk);
                for(var j=0;j<numElmI;j++)
                {
                    var k = endCnt + j;
                    z7 = z7 + prmNum[k];
                    nstk = nstk-prmNum[k];
                }
                endCnt = endCnt + numElmI;
                // Pops pending update blocks from the wrkRel/wrkInt stack. The stack is last-in
                // first-out: a pop reads at inx and then decrements it, and a push increments inx
                // and then writes.
                for(var j=0;j<numAsmI;j++)
                {
                    var kAsm = wrkRel[inx];
                    tem1 = tem1 - kAsm;
                    z7 = z7 + kAsm;
                    kAsm = wrkInt[inx];
                    tem3 = tem3 - kAsm;
                    inx = inx - 1;
                }
                //update
                tem4 = tem4 + numElmI*(numElmI + 1) /2+(curLen-numElmI)*numElmI;
                curOpt = curOpt + 2 + curLen;
                //Count flops
                flop = flop + curInfo*(12*curLen + 6*curLen*curLen - 
                    (curInfo + 1)*(6*curLen+6-(2*curInfo+1)))/6 + curInfo;
                //update indices
                if(curLen>numElmI)
                {
                    inx = inx + 1;
                    wrkRel[inx] = (curLen-numElmI) * (curLen - numElmI + 1) / 2;
                    wrkInt[inx] = curLen - numElmI + 1;
                    tem3 = tem3 + wrkInt[inx];
                    tem1 = tem1 + wrkRel[inx];
                }
                //update storage requirements
                if(i==(numNod-1))
                {
                    logNeed = Math.Max(logNeed, curOpt + tem3 + temV);
                    actNeed = Math.Max(actNeed, curOpt + tem3 + nstk);
                    continue;
                }
                logNeed = Math.Max(logNeed, curOpt + (numRow - endCnt + 2) + tem3 + temV);
                actNeed = Math.Max(actNeed, curOpt + (numRow - endCnt + 2) + tem3 + nstk);
            }

            //store storage requirements and number of flops
            iInfo[4] = tem4;
            iInfo[5] = curOpt;
            iInfo[6] = fmtInt;
            iInfo[7] = numNod;
            iInfo[8] = logOpt;
            iInfo[9] = logNeed;
            iInfo[10] = actOpt;
            iInfo[11] = actNeed;

            dInfo[0] = z7;
            dInfo[1] = flop;
        }

        /// <summary>
        /// Factorizes the sparse matrix, growing the working storage when needed.
        /// </summary>
        /// <param name="A"></param>
        /// <returns></returns>
        public override int Factorize(Sparse A)
        {
            var result = 0;

            var NumRealIn = dWork.Length;
            var NumIntIn = iWork.Length;
            // Scratch permutation for FactorizeOne. It is reused across retries within this call.
            var iiWork = new int[A.NumRow];

            //Allocating workspace for matrix factors and indexes
            if (NumRealIn < iInfo[10])
            {
                // Initial real working storage memory allocation
                NumRealIn = dWork.Length;

                // Whenever the existing real array is smaller than iInfo[10], it is replaced with
                // one of size iInfo[8]. Reallocation discards the previous contents.
                if (NumRealIn > reduce * iInfo[10] || NumRealIn < iInfo[10])
                
                    NumRealIn = iInfo[8];
                
            }
            //Change storage intialization
            if (NumRealIn != dWork.Length) dWork = new double[NumRealIn];

            // The same sizing rule for integer storage, using iInfo[11] and iInfo[9].
            if(NumIntIn<iInfo[11])
            {
                //Initial integer working storage memory allocation
                NumIntIn = iWork.Length;

                if (NumIntIn > reduce * iInfo[11] || NumIntIn < iInfo[11])
                    NumIntIn = iInfo[9];
            }
            //if changed, reinitialize working storage
            if (NumIntIn != iWork.Length) iWork = new int[NumIntIn];

            //Call the actual factorization
            while(true)
            {
                FactorizeOne(A, iiWork);

                // Codes 11 or -4 mean integer storage ran short, and codes 10 or -3 mean real
                // storage ran short. Both are handled by growing the array and retrying.
                if (iInfo[0] == 11 || iInfo[0] == -4)
                {//not enough storage allocated for factors
                    var numIntOld = NumIntIn;
                    // Example: 1000 integers with increase 2 become 2000. Data from temVW onward
                    // then moves up by 1000, to the end of the new array.
                    NumIntIn = (int)increase*NumIntIn;

                    if (NumIntIn > iParm[18]) throw new Exception("Error in Synevan Factorize: excessive Integer storage needed");
                    var workTem = new int[NumIntIn];
                    //Need to re-arrange symbolic factors, since their location depends
                    //on the amount of storage allocated to them
                    iInfo[0] = 0;
                    iInfo[1] = 0;
                    // Same offset as curSze in FactorizeOne, so Perm[ptr+k-1] is the k-th
                    // (1-based) word of the 40-word control block.
                    var ptr = A.NumRow + 2;
                    var temV = Perm[ptr + 8 - 1];
                    var temVW = Perm[ptr + 15 - 1];
                    var velShift = Perm[ptr + 24 - 1];

                    var k = 0;
                    // The front of the array is copied as is. The trailing symbolic data is copied
                    // to the end of the larger array, because its position is relative to the
                    // array's end.
                    for (; k < temV + velShift - 1; k++)
                    {
                        workTem[k] = iWork[k];
                    }
                    var shift = NumIntIn - numIntOld;
                    //shift rearangle factors
                    for (var i = temVW; i < numIntOld; i++)
                    {
                        workTem[i + shift] = iWork[i];
                    }
                    //Take care about pointers
                    Perm[ptr + 14 - 1] = Perm[ptr + 14 - 1] + shift;
                    Perm[ptr + 15 - 1] = Perm[ptr + 15 - 1] + shift;
                    Perm[ptr + 19 - 1] = Perm[ptr + 19 - 1] + shift;

                    //Move to new intWork
                    iWork = workTem;
                    // iInfo[0] was reset above, so FactorizeOne runs again on the enlarged
                    // storage.
                    continue;
                }
                if(iInfo[0]==10 || iInfo[0]==-3)
                {
                    //not enough storage allocated for numerical factors
                    var NumRealOld = NumRealIn;
                    NumRealIn = (int)increase * NumRealIn;

                    if (NumRealIn > iParm[17]) throw new Exception("Error in Synevan Factorize: excessive Real storage needed");
                    var valTem = new double[NumRealIn];
                    iInfo[0] = 0;
                    iInfo[1] = 0;
                    var ptr = A.NumRow + 2;
                    var temP = Perm[ptr + 10 - 1];
                    var temR = Perm[ptr + 16 - 1];
                    // Real storage uses the same scheme: the leading values stay in place, and
                    // values from temR onward move to the end of the new array.
                    for (var i = 0; i < temP - 1; i++) valTem[i] = dWork[i];
                    var temW = NumRealIn - NumRealOld;
                    
                    for (var i = temR; i < NumRealOld; i++)
                    {
                        valTem[i + temW] = dWork[i];
                    }
                    dWork = valTem;
                    //reset DWORK positions
                    Perm[ptr + 13 - 1] = Perm[ptr + 13 - 1] + temW;
                    Perm[ptr + 16 - 1] = Perm[ptr + 16 - 1] + temW;
                    Perm[ptr + 20 - 1] = Perm[ptr + 20 - 1] + temW;
                    continue;
                }
                // Other negative codes are returned to the caller. Non-negative codes, including
                // the duplicate flag 2, give 0.
                if (iInfo[0] < 0) result = iInfo[0];
                break;
            }
            return result;
        }

        /// <summary>
        /// Performs one factorization attempt with the current working storage.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="iiWork"></param>
        unsafe public void FactorizeOne(Sparse A, int[] iiWork)
        {
            var NumRealIn = dWork.Length;
            var NumIntIn=iWork.Length;
            var sizeP = Perm.Length;
            var numRow = A.NumRow;
            var numNnz = A.NumNnz;
            //Check for storage
            if (sizeP < 5* numRow + numNnz + Math.Max(numRow, numNnz) + 42){
                iInfo[0] = -15;
                iInfo[1] = sizeP;
                return;
            }
            if(iParm[6]<1 || iParm[6]>4)
            {
                iInfo[0] = -10;
                iInfo[1] = iParm[6];//solver value
                return;
            }
            // The two counts stored right after the permutation: numSup and the number of factor
            // entries, numFac.
            var numSup = Perm[numRow];
            var numFac = Perm[numRow + 1];

            //offsets of the blocks in the permutation array
            var forSze = 0;
            // Block offsets in Perm: the permutation plus the two counts, the 40-word control
            // block, three blocks of numRow entries, the entry map, then the row indices.
            var curSze = forSze + numRow + 2;
            var numTmp = curSze + 40;
            var nameIdx = numTmp + numRow;
            var sprIdx = nameIdx + numRow;
            var mapIdx = sprIdx + numRow;
            var rowIdx = mapIdx + Math.Max(numNnz, numRow);

            //last element of the real working storage
            var endStk = NumRealIn - 1;
            //end of numerical factors
            var curNum = NumRealIn - 1;
            int auxBeg, auxEnd;
            if (iParm[6] == 4)
            {
                // Mode 4 reserves numRow+5 reals just below the last slot of dWork and shifts the
                // end of the numeric factors down. curOptO records that extra amount for the size
                // reports.
                curNum = curNum - numRow - 5;
                auxBeg = curNum;
                auxEnd = curNum + 5;
            }
            else
            {
                auxBeg = 0;
                auxEnd = 0;
            }

            var curOptO = 1;
            if (iParm[6] == 4) curOptO = curOptO + numRow + 5;

            //check storage
            if (curNum < numFac + 1)
            {
                iInfo[0] = -3;
                iInfo[1] = NumRealIn;
                iInfo[16] = curOptO + numFac + 1;
                return;
            }

            if (NumIntIn < numFac + numRow + 5)
            {
                iInfo[0] = -4;
                iInfo[1] = NumIntIn;
                iInfo[17] = numFac + numRow + 5;
                return;
            }

            // The values are loaded only when the first control word is not positive. Otherwise
            // the current dWork and iWork contents are used as they stand.
            if (Perm[curSze] <= 0)
            {
                for (var j = 0; j < numFac; j++)
                {
                    dWork[curNum - numFac + j] = 0.0;
                }

                dWork[endStk] = 0.0;

                for (var j = 0; j < numNnz; j++)
                {
                    // Tracks the largest absolute entry in the last slot and scatters each value
                    // to its FormMap slot. The slot is 1-based and sits inside the numFac region
                    // ending at curNum.
                    dWork[endStk] = Math.Max(dWork[endStk], Math.Abs(A.Cmp[j]));
                    dWork[Perm[mapIdx + j] - 1 + curNum - numFac] = A.Cmp[j];
                }
                dInfo[17] = dWork[endStk];

                for (var j = 0; j < numFac; j++)
                {
                    iWork[NumIntIn - numFac + j] = Perm[rowIdx + j];
                }

                for (var j = 0; j < numRow; j++)
                {
                    // iiWork becomes the inverse of the leading permutation in Perm.
                    iiWork[Perm[forSze + j] - 1] = j + 1;
                }

                dInfo[15] = 1.0;
                dInfo[16] = 1.0;
            }

            // When a remote handler is set, the same arguments go to it instead of the native
            // call. The last dWork slot travels through a local by reference and is written back.
            if (Numeric.Remote.AMD != null)
            {
                var endStk1 = dWork[endStk];
                int[] locIParm = iParm, curWrk = iWork, curStk1 = iiWork, curiPerm = Perm,
                curiInfo = iInfo;
                double[] dWorkTem = dWork, locDParm = dParm, locDInfo = dInfo;
                Numeric.Remote.AMD.factorize(ref numRow, ref numFac, ref numTmp, ref sprIdx, ref nameIdx, ref forSze,
                    ref curSze, ref auxEnd, ref auxBeg, ref endStk1, curWrk, ref NumIntIn, curStk1, ref numSup, curiPerm,
                    ref sizeP, dWorkTem, ref curNum, locIParm, locDParm, curiInfo, locDInfo);
                dWork[endStk] = endStk1;
            }
            else
            {
                fixed (int* curiParm = iParm, curiWrk = iWork, curiStk1 = iiWork, curiPerm = Perm,
                    curiInfo = iInfo)
                {
                    fixed (double* dWorkT = dWork, locDParm = dParm, locDInfo = dInfo)
                    {
                        var endStk1 = dWork[endStk];
                        NativeMethods.Factorize(ref numRow, ref numFac, ref numTmp, ref sprIdx, ref nameIdx, ref forSze,
                            ref curSze, ref auxEnd, ref auxBeg, ref endStk1, curiWrk, ref NumIntIn, curiStk1, ref numSup,
                            curiPerm, ref sizeP, dWorkT, ref curNum, curiParm, locDParm, curiInfo, locDInfo);
                        dWork[endStk] = endStk1;
                    }
                }
            }

            // On a storage shortfall, Perm is left as it was so that Factorize can retry.
            if (iInfo[0] == 10 || iInfo[0] == 11) return;

            //if worked reinitialize permuation
            for (var j = 0; j < numRow; j++)
            {
                // Rebuilds the leading permutation by inverting iiWork, so any reordering the
                // factorization made there is carried into Perm.
                Perm[forSze + iiWork[j] - 1] = j + 1;
            }

            // The sizes reported by the factorization are raised by the reserved auxiliary amount.
            iInfo[16] = curOptO + iInfo[16];
            iInfo[18] = curOptO + iInfo[18];
        }

        /// <summary>
        /// Does nothing and returns 0. The work arrays stay allocated as long as the instance does.
        /// </summary>
        public override int Release(Sparse A)
        {
            return 0;
        }
    }
}
