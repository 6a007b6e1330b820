/*
 * Stores a sparse vector as two parallel lists, values in Cmp and row indices in Row, which every
 * Add keeps at equal length. NumRow is stored but never checked against the indices. Entries are
 * appended in call order, so a row added twice is kept twice, and Norm and Write walk stored
 * entries rather than rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;

namespace Synevan.Numeric
{
    public class VecList
    {
        public List<Double> Cmp;
        public List<int> Row;
        public int NumRow;

        public VecList(int numRow = 0)
        {
            Cmp = new List<double>();
            Row = new List<int>();
            NumRow = numRow;
        }

        /// <summary>
        /// type 1 gives the largest absolute entry, and any other type gives the Euclidean length;
        /// for Cmp {3, -4} that is 4 and 5 respectively. An empty vector gives 0.
        /// </summary>
        public double Norm(int type = 0)
        {
            double d = 0.0;
            if (type == 1)
            {
                for (int i = 0; i < Cmp.Count; i++)
                {
                    d = Math.Max(d, Math.Abs(Cmp[i]));
                }
                return d;
            }
            for (int i = 0; i < Cmp.Count; i++)
            {
                d += (Cmp[i] * Cmp[i]);
            }
            return Math.Sqrt(d);
        }
        /// <summary>
        /// The comparison is strict, so with the default filter of 0 exact zeros are dropped and
        /// every nonzero is kept.
        /// </summary>
        public void Add(double s, int row, double filter = 0)
        {
            if (Math.Abs(s) > filter) { Cmp.Add(s); Row.Add(row); }
        }

        /// <summary>
        /// Entry i is stored at row i + rowStr; for example, V {0, 2} with rowStr 10 stores only
        /// the 2, at row 11.
        /// </summary>
        public void Add(double[] V, int rowStr = 0, double filter = 0)
        {
            for (int i = 0; i < V.Length; i++)
            {
                if (Math.Abs(V[i]) > filter) { Cmp.Add(V[i]); Row.Add(i + rowStr); }
            }
        }

        public void Add(VecList V, int rowStr = 0, double filter = 0)
        {
            for (int i = 0; i < V.Cmp.Count; i++)
            {
                if (Math.Abs(V.Cmp[i]) > filter) { Cmp.Add(V.Cmp[i]); Row.Add(V.Row[i] + rowStr); }
            }
        }
        /// <summary>
        /// rowStr and rowStp index stored entries, not row numbers, and negative values select from
        /// the first entry to the end. Rows are printed one-based.
        /// </summary>
        public void Write(StreamWriter stream, String title = "VectorList", int rowStr = -1, int rowStp = -1)
        {
            rowStr = (rowStr < 0) ? 0 : rowStr;
            rowStp = (rowStp < 0) ? Cmp.Count : rowStp;
            string line = "--------------------------------------------------------------------------------";
            stream.WriteLine("");
            stream.WriteLine(line);
            stream.WriteLine(title);
            stream.WriteLine(line);
            for (int i = rowStr; i < rowStp; i++)
            {
                string str = string.Format("{0,3:G}", Row[i] + 1);
                str += string.Format("{0,24:0.0000000000000000E+00}", Cmp[i]);

                stream.WriteLine(str);
            }
        }

    }
}
