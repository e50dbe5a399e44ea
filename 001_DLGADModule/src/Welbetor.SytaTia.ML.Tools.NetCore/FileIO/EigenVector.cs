/*
 * Stores eigenvalues and eigenvectors in a comma-separated text file. The first line holds the
 * eigenvalues. Each later line holds one component, with column j taken from vector j, so the
 * vectors are the columns of the following lines. FileName must be set before ReadFile or
 * WriteFile, and both return 0 or -1. Any field that does not parse to a number causes the read to
 * be rejected.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using System.Linq;
using System.Text;
using System.IO;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class EigenVector
    {
        public EigenVector()
        {
            this.EigenValues = null;
            this.EigenVectors = null;
        }
        public string FileName { get; set; }
        public double[] EigenValues { get; set; }
        public double[][] EigenVectors { get; set; }

        /// <summary>
        /// Returns -1 when the file is missing or when either part failed to parse. EigenValues can
        /// already be set when only the vectors failed.
        /// </summary>
        public int ReadFile()
        {
            int ret = 0;
            if (File.Exists(this.FileName))
            {
                using (StreamReader sr = new StreamReader(this.FileName))
                {
                    this.EigenValues = this.GetValues(sr.ReadLine());
                    if (this.EigenValues != null)
                    {
                        List<string> strs = new List<string>();
                        // Peek returns -1 at the end of the stream, so this loop stops after the
                        // last line.
                        while (sr.Peek() > 0)
                        {
                            strs.Add(sr.ReadLine());
                        }
                        this.SetEigenVectors(strs.ToArray());
                    }
                }
                if (this.EigenValues == null || this.EigenVectors == null)
                {
                    ret = -1;
                }
            }
            else
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 whether or not anything was written, and it writes nothing unless both arrays
        /// are set. Output is transposed: line i holds EigenVectors[j][i] for every j, so
        /// [[1,2],[3,4]] is written as "1,3" and "2,4".
        /// </summary>
        public int WriteFile()
        {
            int ret = 0;
            if(this.EigenValues != null && this.EigenVectors != null){
                using (StreamWriter sw = new StreamWriter(FileName))
                {
                    StringBuilder sb = new StringBuilder();
                    this.EigenValues.ToList().ForEach(x => sb.Append(string.Format("{0},", x)));
                    sb.Remove(sb.Length - 1, 1);
                    sw.WriteLine(sb.ToString());
                    // The number of component lines is taken from the length of the first vector.
                    for(int i=0;i<this.EigenVectors[0].Length;i++)
                    {
                        sb.Clear();
                        for(int j=0;j<this.EigenVectors.Length;j++)
                        {
                            sb.Append(string.Format("{0},", this.EigenVectors[j][i]));
                        }
                        sb.Remove(sb.Length - 1, 1);
                        sw.WriteLine(sb.ToString());
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// A field that fails to parse becomes NaN. Any NaN, including one that parsed from the
        /// text, makes the whole line return null.
        /// </summary>
        private double[] GetValues(string str)
        {
            var ret = str.Split(',').ToList().Select(x => {
                double val=double.NaN;
                if (!double.TryParse(x, out val))
                {
                    val = double.NaN;
                }
                return val;
                });
            if (ret.Any(x => double.IsNaN(x)))
            {
                return null;
            }
            return ret.ToArray();
        }
        /// <summary>
        /// The number of vectors comes from the field count of the first line, and each vector's
        /// length is the number of lines. Lines "1,2" and "3,4" give the vectors [1,3] and [2,4].
        /// </summary>
        private bool SetEigenVectors(string[] strs)
        {
            List<double[]> vectors = new List<double[]>();
            string[] strvecs = strs.FirstOrDefault().Split(',');
            strvecs.ToList().ForEach(x => vectors.Add(new double[strs.Length]));
            for (int i = 0; i < strs.Length; i++)
            {
                for (int j = 0; j < strvecs.Length; j++)
                {
                    // Cells are pre-filled with NaN, so a line that fails to parse, or that has
                    // fewer fields, leaves NaN behind and the whole set is rejected. A line with
                    // more fields than the first throws when it indexes past the vector list.
                    vectors[j][i] = double.NaN;
                }
                var ret = this.GetValues(strs[i]);
                if (ret == null)
                {
                    break;
                }
                for (int j = 0; j < ret.Length; j++)
                {
                    vectors[j][i] = ret[j];
                }
            }
            bool result = false;
            if(vectors.Any(x=>x.Any(y=>double.IsNaN(y))))
            {
                result = false;
            }else{
                result = true;
            }
            if (result)
            {
                EigenVectors = vectors.ToArray();
            }
            return result;
        }
    }
}
