using System;
using Synevan.Numeric;

namespace Synevan.Numeric
{
    /// <summary>
    /// Holding all generic static methods to calculate 
    /// all possible (mixed-) combinations 
    /// (i.e. Variations, Permutations, Combinations, Repeats) 
    /// of 2 not negative whole numbers
    /// (i.e. n for grand total, and m for sub group).
    /// </summary>
    public static class Comb
    {
        /// <summary>
        /// Cnm(n, m) : returns the value of combinatorial number
        /// </summary>
        /// <param name="n">grand total</param>
        /// <param name="m">sub total</param>
        /// <returns>Cnm</returns>
        public static long Cnm(int n, int m)
        {
            // Cnm(n,m) = (m+1)*(m+2)*...*(n-1)*n / 1*2*3.....(n-m)
            // if (n-m)>m then m and (n-m) change places
            // which reduces the number of mult and dev
            long cn = 0; // check mistake in case wrong numbers
            // Zero is returned unless n > 0, m > 0 and n >= m, so m == 0 also gives 0 here.
            if (n > 0 && m > 0 && n >= m)
            {
                // The larger of m and n-m is cancelled from the numerator, so fewer factors are
                // multiplied; for Cnm(5,3) this is 4*5/(1*2) = 10.
                if (n - m <= m) cn = Calc.Factorial(n, m + 1) / Calc.Factorial(n - m, 0);
                else cn = Calc.Factorial(n, n - m + 1) / Calc.Factorial(m, 0);
            }
            return cn;
        }

        /// <summary>
        /// Fills a 2D array that keeps all Combination sets of Cnm(n,m)
        /// generated from recursive process
        /// that set array must be prefilled prematurely
        /// with a call of int[][] = Jag.NewIntJagged
        /// </summary>
        /// <param name="k">values on higher level 0</param>
        /// <param name="lvl">level of recurence to calculate combinations</param>
        /// <param name="set">Set of all combination groups</param>
        /// <param name="stoNum">store values to k-th row in the set/2D array</param>
        /// <param name="strNum">start value for iteration numbers</param>
        /// <param name="stpNum">stop value for iteration numbers</param>
        /// <param name="maxNum">maximal number to be iterated</param>
        /// <param name="maxLvl">maximal number of elements in {1,2,..maxNum}</param>
        public static void GetCnm(ref int k, int lvl, 
            Int32[][] set, Int32[] stoNum, 
            Int32 strNum, Int32 stpNum, Int32 maxNum, Int32 maxLvl)
        {
            // At level lvl the values stop at n-m+lvl, which leaves room for the m-1-lvl larger
            // values still to come; for n=5, m=3 the levels run over 0..2, 1..3 and 2..4.
            for (int i = strNum; i < stpNum; i++)
            {
                stoNum[lvl] = i;    // store index number into run var
                if (lvl < maxLvl)   // hierarchy has not reach the lowest level
                    GetCnm(ref k, lvl + 1, set, stoNum, i + 1,
                        maxNum - maxLvl + lvl + 2, maxNum, maxLvl);
                else
                {                   // hierarchy has reached the lowest level
                    Vec.CopyTo(stoNum, ref set[k], 0, -1);
                    // k counts the rows written so far; it must start at 0, and set needs at least
                    // Cnm(n,m) rows.
                    k++;            // if all execute next col
                } // either store values in set
            } // or increase hierarchy of indexes
        }

       /// <summary>
       /// Generates a 2D array that keeps all combination sets of Cnm(n,m)
       /// </summary>
       /// <param name="n">grand total</param>
       /// <param name="m">sub total</param>
       /// <returns>[][] n-numbers ordered</returns>
        public static Int32[][] GetCnmCombinations(int n, int m)
        {
            long x = Cnm(n,m);
            Int32[][] sto = Jag.NewIntJagged((int)x, m);
            // A zero count from Cnm ends the call here, before any level of recursion runs.
            if ((int)x == 0) return sto;
            Int32[] aux = new Int32[m];
            Int32 strIn = 0;                // start value for iteration numbers
            // The first element can take only n-m+1 values; for example, n=5 and m=3 allow 0, 1
            // and 2.
            Int32 stpIn = 1 + n - m;        // stop value for iteration numbers
            Int32 maxNm = n - 1;            // maximal number to be iterated
            Int32 maxLv = m - 1;            // maximal number of elements in {1,2,..maxNum}
            Int32 k = 0;                    // values on higher level 0
            Int32 lv = 0;                   // level of recurence to calculate combinations
            GetCnm(ref k, lv, sto, aux, strIn, stpIn, maxNm, maxLv);
            return sto;
        }

        /// <summary>
        /// Fills a 2D array that keeps all Permutation sets of i = {0..m-1} 
        /// generated from recursive process
        /// that set array must be already prefilled
        /// with a call of sto = Jag.NewIntJagged(m!, m)
        /// </summary>
        /// <param name="m">i = {0,1,..,m-1}</param>
        public static void GetPm(Int32 m, ref int k, int lvl, 
            Int32[][] set, Int32[] indNum, Int32[] stoNum)
        {
            for (int ind = 0; ind < m; ind++)
            {
                // Values are tried in ascending order, so the rows come out in lexicographic order
                // over {0..m-1}.
                if (indNum[ind] > 0 )         // that index number is not prestored yet
                {
                    stoNum[lvl] = indNum[ind]-1; // store {1,2,..,m}->{0,1,..,m-1} into aux
                    // The sign marks the value as in use on the current path, and the values are
                    // stored as 1..m so that none is zero and each can be flagged by negation.
                    indNum[ind] = -indNum[ind]; 
                    if (lvl < m - 1)        // if hierarchy has not reach the lowest level
                    {
                        GetPm(m, ref k, lvl + 1, set, indNum, stoNum);
                        // The flag is cleared after the deeper levels return, so sibling branches
                        // and earlier levels can use this value again.
                        indNum[ind] = -indNum[ind]; 
                    }
                    else                    // hierarchy has reached the lowest level
                    {
                        Vec.CopyTo(stoNum, ref set[k], 0, -1);
                        indNum[ind] = -indNum[ind]; 
                        k++;                // if all execute next col
                    }                       // either store aux to set
                }                           // or increase hierarchy of indexes
            }
        }

        /// <summary>
        /// Generates a 2D array that keeps all Permutation sets of i = {0..m-1} 
        /// </summary>
        /// <param name="m">i = {0,1,..,m-1}</param>
        /// <returns>[m!][m] m-numbers ordered</returns>
        public static Int32[][] GetPmCombinations(Int32 m)
        {
            int cnm = (int)Calc.Factorial(m,0);
            Int32[][] sto = Jag.NewIntJagged(cnm, m);
            if (cnm == 0) return sto;
            Int32[] aux = new Int32[m];     // store temporary combination
            Int32[] ind = new Int32[m];     // store indexing numbers
            // Each index is offset by one so that GetPm can mark it as used by negating it.
            for (int i = 0; i < m; i++) ind[i] = i+1; // ind = {1,2,...}
            Int32 k = 0;                    // values 0 on higher level 0 / first set
            Int32 lv = 0;                   // level of recurence to calculate combinations
            GetPm(m, ref k, lv, sto, ind, aux);
            return sto;
        }

        /// <summary>
        /// Generates all sample sets of smp{1..n+1}
        /// these are all possible combinations over sample numbers that add up to n+1
        /// </summary>
        /// <param name="n">highest sample number minus one</param>
        /// <param name="lvl">number of elements left out of n+1</param>
        /// <returns>combination sets of Cnm(n+1, n+1-lvl)</returns>
        public static Int32[][] GetSmpSets(this Int32 n, int lvl)
        {
            Int32 m = n + 1;
            // The length of each set is k; lvl = 0 gives the single set {0..n}, and lvl >= n+1
            // makes Cnm return 0 and the result empty.
            Int32 k = m - lvl;
            return GetCnmCombinations(m, k);
        }


    } // Comb
} // Synevan.Numeric
