/*
 * Static numeric helpers for feature processing and model evaluation. The windowed filters (moving
 * average, high-pass and standardized high-pass) slide a queue of cnt values over an array and
 * return one value per full window; they return null for input that contains NaN. Stdevp and Std
 * supply the population spread and z-scores that the filters and PCA reuse. PCA and LDA take
 * tables laid out as one array per variable and rely on MatrixLibByMSDN for eigen decomposition
 * and matrix inversion. The remaining methods compute regression coefficients, error measures
 * between predicted and actual arrays, and m-element combinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.MatrixLib.NetStandard;

namespace Welbetor.SytaTia.ML.Tools.DataProcess.NetCore
{
    public static class Function
    {
        /// <summary>
        /// Returns false when any value is NaN; infinities still pass.
        /// </summary>
        private static bool CanUseData(double[] vals)
        {
            var ret = true;
            if (vals.Any(x => double.IsNaN(x)))
            {
                ret = false;
            }
            return ret;

        }

        /// <summary>
        /// Population standard deviation: divides by n rather than n-1 and returns NaN for an empty
        /// sequence. Example: {1,2} has mean 1.5 and squared deviations of 0.25 each, giving
        /// sqrt(0.5/2)=0.5.
        /// </summary>
        public static double Stdevp(IEnumerable<double> vals)
        {
            var ret = double.NaN;
            if (vals.Any())
            {
                var avg = vals.Average();
                ret = vals.Sum(d => Math.Pow(d - avg, 2));
                ret = Math.Sqrt(ret / vals.Count());
            }
            return ret;
        }

        /// <summary>
        /// Returns the z-score of x, or NaN instead of dividing by zero when the spread is 0.
        /// </summary>
        public static double Std(double x, double avg, double stdevp)
        {
            if (stdevp != 0)
            {
                return (x - avg) / stdevp;
            }
            return double.NaN;
        }

        /// <summary>
        /// 移動平均
        /// </summary>
        /// <param name="cnt">cntの数だけ平均計算を行う</param>
        /// <returns></returns>
        public static double[] MoveAverage(double[] vals, int cnt)
        {
            // A window longer than the data, or any NaN in the data, gives null rather than an
            // empty array.
            if (cnt > vals.Count())
            {
                return null;
            }

            if (CanUseData(vals) == false)
            {
                return null;
            }

            var q = new Queue<double>();
            var retList = new List<double>();
            // The queue holds the latest cnt values. Once it is full, its mean is recorded and the
            // oldest value dropped, so n values give n-cnt+1 results. Example: {1,2,3,4} with cnt
            // 2 gives {1.5,2.5,3.5}.
            foreach (var item in vals)
            {
                q.Enqueue(item);
                if (q.Count >= cnt)
                {
                    retList.Add(q.Average());
                    q.Dequeue();
                }
            }

            return retList.ToArray();
        }

        /// <summary>
        /// ハイパスフィルタ
        /// </summary>
        /// <param name="vals"></param>
        /// <param name="cnt">cntの数だけ移動平均計算を行った上で使用する</param>
        /// <returns></returns>
        public static double[] HPF(double[] vals, int cnt)
        {
            if (cnt > vals.Count())
            {
                return null;
            }

            if (CanUseData(vals) == false)
            {
                return null;
            }

            var q = new Queue<double>();
            var retList = new List<double>();
            foreach (var item in vals)
            {
                q.Enqueue(item);
                if (q.Count >= cnt)
                {
                    // Subtracts the window mean from the newest value, which is the last one in
                    // the window, leaving the short-term change. Example: {1,2,3,4} with cnt 2
                    // gives {0.5,0.5,0.5}.
                    retList.Add(item - q.Average());
                    q.Dequeue();
                }
            }

            return retList.ToArray();
        }

        /// <summary>
        /// ハイパスフィルタ
        /// </summary>
        /// <param name="vals"></param>
        /// <param name="cnt">cntの数だけ移動平均計算を行った上で使用する</param>
        /// <returns></returns>
        public static double[] HPF_F(double[] vals, int cnt)
        {
            if (cnt > vals.Count())
            {
                return null;
            }

            if (CanUseData(vals) == false)
            {
                return null;
            }

            var q = new Queue<double>();
            var retList = new List<double>();
            foreach (var item in vals)
            {
                q.Enqueue(item);
                if (q.Count >= cnt)
                {
                    // Standardizes the newest value against its own window. A window of equal
                    // values has spread 0 and yields NaN. Example: window {1,2} gives
                    // (2-1.5)/0.5=1.
                    var avg = q.Average();
                    var stdevp = Stdevp(q);
                    retList.Add(Std(item, avg, stdevp));
                    q.Dequeue();
                }
            }

            return retList.ToArray();
        }



        /// <summary>
        /// マッピング処理
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="vec"></param>
        /// <returns></returns>
        public static double Mapping(double[] rows, double[] vec)
        {
            double ret = 0;
            // Dot product of the two arrays, or NaN when their lengths differ. Example:
            // {1,2}·{3,4}=11.
            if (rows.Length == vec.Length)
            {
                for (var i = 0; i < rows.Length; i++)
                {
                    ret += rows[i] * vec[i];
                }
            }
            else
            {
                ret = double.NaN; // 長さが同じではない
            }
            return ret;
        }

        /// <summary>
        /// Each inner array holds one variable's samples, so table.Length is the number of
        /// variables. Each matrix cell is the Pearson correlation of a pair, computed as population
        /// covariance over the product of population deviations. A constant variable gets
        /// correlation 0 with every variable, itself included.
        /// </summary>
        public static EigenVector PCA(double[][] table)
        {
            var columnCnt = table.Length;
            var means = table.Select(x => x.Average()).ToArray();
            var cormatrix = MatrixLibByMSDN.MatrixCreate(columnCnt, columnCnt);
            // Iteration i writes only row i from column i onward and the mirror cells in column i,
            // so no two iterations write the same cell.
            Parallel.For(0, columnCnt, (i) =>
            {
                for (var j = i; j < columnCnt; ++j)
                {
                    var row1 = table[i];
                    var row2 = table[j];
                    var sum = row1.Zip(row2, (x, y) =>
                    {
                        return new { X = x, Y = y };
                    }).Sum(a =>
                    {
                        return (a.X - means[i]) * (a.Y - means[j]);
                    });
                    var valx = Stdevp(row1);
                    var valy = Stdevp(row2);
                    if (valx == 0 || valy == 0)
                    {
                        cormatrix[i][j] = 0;
                    }
                    else
                    {
                        cormatrix[i][j] = sum / (valx * valy) / row1.Length;
                    }
                    cormatrix[j][i] = cormatrix[i][j];
                }
            });
            double[] eigenValues;
            var eigVect =
            MatrixLibByMSDN.CalcEigen(cormatrix, out eigenValues);

            // Eigenvalues and eigenvectors are both reversed from the order CalcEigen returns, so
            // index k of one still matches index k of the other.
            return new EigenVector()
            {
                EigenValues = eigenValues.Reverse().ToArray(),
                EigenVectors = eigVect.Reverse().ToArray()
            };
        }


        /// <summary>
        /// Uses the same layout as PCA: each inner array is one variable, and both tables must have
        /// the same number of variables. The result is the inverse of the pooled scatter times the
        /// difference of class means, scaled to unit length, which is the Fisher discriminant
        /// direction.
        /// </summary>
        public static double[] LDA(double[][] oktable, double[][] ngtable)
        {
            var rows = oktable.Length;

            //クラス内共分散
            var win = MatrixLibByMSDN.MatrixCreate(rows, rows);
            for (var i = 0; i < rows; i++)
            {
                for (var j = i; j < rows; j++)
                {
                    var row1 = oktable[i];
                    var row2 = oktable[j];
                    var mean1 = row1.Average();
                    var mean2 = row2.Average();
                    win[i][j] = row1.Zip(row2, (x, y) => new { X = x, Y = y })
                        .Sum(a => (a.X - mean1) * (a.Y - mean2)) / (row1.Length - 1);
                    win[j][i] = win[i][j];
                }
            }
            //NGデータのクラス内共分散
            var wout = MatrixLibByMSDN.MatrixCreate(rows, rows);
            for (var i = 0; i < rows; i++)
            {
                for (var j = i; j < rows; j++)
                {
                    var row1 = ngtable[i];
                    var row2 = ngtable[j];
                    var mean1 = row1.Average();
                    var mean2 = row2.Average();
                    wout[i][j] = row1.Zip(row2, (x, y) => new { X = x, Y = y })
                        .Sum(a => (a.X - mean1) * (a.Y - mean2)) / (row1.Length - 1);
                    wout[j][i] = wout[i][j];
                }
            }

            var scatterMatrix = MatrixLibByMSDN.MatrixCreate(rows, rows);
            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < rows; j++)
                {
                    // Multiplying each sample covariance by its class's sample count minus one
                    // turns it back into a scatter sum, so the classes are weighted by sample
                    // count rather than averaged.
                    scatterMatrix[i][j] = win[i][j] * (oktable[0].Length - 1) + wout[i][j] * (ngtable[0].Length - 1);
                }
            }
            //逆行列求める
            var invMatrix = MatrixLibByMSDN.MatrixInverse(scatterMatrix);
            var fAveTable = oktable.Select(x => x.Average()).ToArray();
            var gAveTable = ngtable.Select(x => x.Average()).ToArray();
            // The mean difference points from the OK mean to the NG mean. When the scatter matrix
            // is positive definite, the NG mean therefore projects higher than the OK mean.
            var vec = gAveTable.Zip(fAveTable, (x, y) => x - y).ToArray();
            var v = invMatrix.Select(x =>
            {
                double sum = 0;
                for (var i = 0; i < x.Length; ++i)
                {
                    sum += x[i] * vec[i];
                }
                return sum;
            });
            // v is a deferred query, evaluated once for the norm and again for the result. The
            // returned vector has Euclidean length 1.
            var norm = Math.Sqrt(v.Select(x => x * x).Sum());
            return v.Select(x => x / norm).ToArray();
        }

        /// <summary>
        /// 回帰式取得
        /// </summary>
        /// <param name="vals">予測値</param>
        /// <param name="real">実測値</param>
        /// <returns></returns>
        public static double[] GetRegressionEquation(double[] vals, double[] real)
        {
            // Returns {median of real, slope}. The intercept is fixed at the median, and the slope
            // is the least-squares fit through the origin of (real minus median) against vals.
            // Example: vals {1,2} and real {3,5} give median 4, sumSq 5 and sumCross 1-2=-1, so
            // the slope is 0.2.
            var ret = new List<double>();
            var median = Median(real);
            ret.Add(median);
            double slope;
            double sumSq = 0;
            double sumCross = 0;
            for (var i = 0; i < vals.Length; i++)
            {
                sumSq += Math.Pow(vals[i], 2);
                sumCross += vals[i] * (median - real[i]);
            }
            slope = (-sumCross) / sumSq;
            ret.Add(slope);
            return ret.ToArray();
        }


        /// <summary>
        /// 中央値取得
        /// </summary>
        /// <param name="real"></param>
        /// <returns></returns>
        public static double Median(double[] real)
        {
            double tmp;
            // 呼び出し元の配列を並べ替えないよう複製して並べ替える
            real = (double[])real.Clone();
            // Bubble sort on the copy. An odd length returns the middle value and an even length
            // averages the two middle values: {4,1,3,2} sorts to {1,2,3,4} and gives 2.5. An empty
            // array reaches the even branch and indexes -1, which throws.
            for (var k = 0; k < real.Length - 1; k++)
            {
                for (var i = 0; i < real.Length - 1 - k; i++)
                {
                    if (real[i] > real[i + 1])
                    {
                        tmp = real[i];
                        real[i] = real[i + 1];
                        real[i + 1] = tmp;
                    }
                }
            }

            if (real.Length % 2 == 1)
            {
                return real[(real.Length - 1) / 2];
            }
            else
            {
                return (real[(real.Length / 2) - 1] + real[real.Length / 2]) / 2;
            }
        }

        public static double RMSE(double[] vals, double[] real)
        {
            // This and the metrics below loop over vals and read real at the same positions, so
            // real must be at least as long as vals. Example: vals {1,2} and real {1,4} give
            // sqrt(4/2)≈1.414. An empty vals gives 0/0, which is NaN.
            double ret = 0;
            for (var i = 0; i < vals.Length; i++)
            {
                ret += Math.Pow(vals[i] - real[i], 2);
            }
            return Math.Sqrt(ret / vals.Length);
        }

        public static double R2(double[] vals, double[] real)
        {
            // Computes one minus the residual sum of squares over the total sum of squares around
            // real's mean. Example: real {1,3} and vals {1,2} give mean 2, residual 1 and total 2,
            // so the result is 0.5. A constant real makes the total 0, and the double division
            // then yields negative infinity or NaN instead of throwing.
            double sum = 0;
            for (var i = 0; i < real.Length; i++)
            {
                sum += real[i];
            }
            double avg = sum / real.Length;
            double square_sum = 0;
            double square_sum2 = 0;
            for (var i = 0; i < vals.Length; i++)
            {
                square_sum += Math.Pow(real[i] - vals[i], 2);
                square_sum2 += Math.Pow(real[i] - avg, 2);
            }
            return 1 - square_sum / square_sum2;
        }

        public static double MAE(double[] vals, double[] real)
        {
            // Mean absolute error: vals {1,2} against real {1,4} gives 1.
            double ret = 0;
            for (var i = 0; i < vals.Length; i++)
            {
                ret += Math.Abs(real[i] - vals[i]);
            }
            return ret / vals.Length;
        }

        public static double DevPSS(double[] vals, double[] real)
        {
            // Gives the same value as MAE, except that Average on an empty array throws instead of
            // returning NaN.
            var ret = new double[vals.Length];
            for (var i = 0; i < vals.Length; i++)
            {
                ret[i] = Math.Abs(real[i] - vals[i]);
            }
            return ret.Average();
        }

        public static double StdPSS(double[] vals, double[] real)
        {
            // Population standard deviation of the absolute errors: {1,2} against {1,4} gives
            // errors {0,2} and a result of 1.
            var ret = new double[vals.Length];
            for (var i = 0; i < vals.Length; i++)
            {
                ret[i] = Math.Abs(real[i] - vals[i]);
            }
            return Stdevp(ret);
        }

        /// <summary>
        /// Yields every m-element subset in input order, without repeats: {a,b,c} with m 2 gives
        /// {a,b},{a,c},{b,c}. When too few items remain, the inner call yields nothing, so an m
        /// larger than the item count gives no results.
        /// </summary>
        public static IEnumerable<T[]> Combination<T>(IEnumerable<T> items, int m)
        {
            if (m == 1)
            {
                foreach (var item in items)
                {
                    yield return new T[] { item };
                }
            }
            else
            {
                foreach (var (item, index) in items.Select((a, i) => (a, i)))
                {
                    var topItem = new T[] { item };
                    // Only the items after the current one are passed down, which keeps each
                    // subset in input order and rules out reordered duplicates such as {b,a}.
                    var restItems = items.Skip(index + 1).ToList();
                    foreach (var bottomItems in Combination(restItems, m - 1))
                    {
                        yield return topItem.Concat(bottomItems).ToArray();
                    }
                }
            }
        }

    }
}
