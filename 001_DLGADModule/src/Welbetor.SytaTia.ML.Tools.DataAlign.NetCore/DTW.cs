/*
 * Aligns two tables of numeric rows by dynamic time warping. DTWCalculator.Execute turns each row
 * into a vector and measures the Euclidean distance between every row of the first table and every
 * row of the second. It accumulates those distances into a (Q+1)×(C+1) matrix whose border row and
 * column act as infinite walls. It then walks back from the bottom-right cell to build the warping
 * path. The result is wrapped in DTW, which keeps the accumulated matrix, the path of 0-based row
 * index pairs and the total cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.ML.Tools.DTW.NetCore
{
    /// <summary>
    /// Holds one alignment result. DTWMatrix uses index 1 for the first data row, while each Path
    /// pair is a 0-based [row in first table, row in second table], ordered from the first rows to
    /// the last.
    /// </summary>
    public class DTW
    {
        public double[][] DTWMatrix { get; private set; }

        public List<int[]> Path { get; private set; }

        public double DTWDistance { get; private set; }

        public DTW(double[][] dtwMatrix, List<int[]> path)
        {
            DTWMatrix = dtwMatrix;
            Path = path;
            // Every row of the accumulated matrix has C+1 entries, so this reads the bottom-right
            // cell, which is the total cost of the cheapest warping path. With the 2×2 example
            // traced in Execute it is 2.
            DTWDistance = DTWMatrix[DTWMatrix.Length - 1][DTWMatrix[1].Length - 1];
        }
    }

    public static class DTWCalculator
    {
        /// <summary>
        /// Returns null when the two tables have different column counts. Rows of data1 become
        /// matrix rows and rows of data2 become columns, so the first index of each path pair
        /// always refers to data1.
        /// </summary>
        public static DTW Execute(DSDataTable data1, DSDataTable data2)
        {
            // 次元数が同じか確認
            if (data1.ColumnCnt != data2.ColumnCnt)
                return null;

            // 各データの点ごとの距離を2次元に格納

            double[][] array2d = new double[data1.RowCnt][];
            for (int i = 0; i < array2d.Length; i++)
            {
                array2d[i] = new double[data2.RowCnt];
            }

            var Q = data1.RowCnt;
            var C = data2.RowCnt;
            // DTW距離格納用2次元配列
            double[][] dtwMatrix = new double[Q + 1][];
            for (int i = 0; i < dtwMatrix.Length; i++)
            {
                dtwMatrix[i] = new double[C + 1];
            }

            // サンプル１
            var list1 = new List<List<double>>();
            foreach (var row in data1.Rows)
            {
                var wk = new List<double>();
                for (var i = 0; i < row.Count; i++)
                {
                   if(double.TryParse(row[0], out var result))
                    {
                        for (var j = 0; j < row.Count; j++)
                        {
                            wk.Add(Convert.ToDouble(row[j]));
                        }
                    }
                   else
                    {
                        for (var j = 1; j < row.Count; j++)
                        {
                            wk.Add(Convert.ToDouble(row[j]));
                        }
                    }
                }
                list1.Add(wk);
            }

            // サンプル2
            var list2 = new List<List<double>>();
            foreach (var row in data2.Rows)
            {
                var wk = new List<double>();
                for (var i = 0; i < row.Count; i++)
                {
                    if (double.TryParse(row[0], out var result))
                    {
                        for (var j = 0; j < row.Count; j++)
                        {
                            wk.Add(Convert.ToDouble(row[j]));
                        }
                    }
                    else
                    {
                        for (var j = 1; j < row.Count; j++)
                        {
                            wk.Add(Convert.ToDouble(row[j]));
                        }
                    }
                }
                list2.Add(wk);
            }


            for (int i = 0; i < data1.RowCnt; i++)
            {
                var d1 = list1[i];
                for (int j = 0; j < data2.RowCnt; j++)
                {
                    double sum = 0;
                    var d2 = list2[j];
                    // Only the first ColumnCnt entries of each parsed list enter the Euclidean
                    // distance, so both lists must hold at least that many values.
                    for (int k = 0; k < data1.ColumnCnt; k++)
                    {
                        double d = d1[k] - d2[k];
                        sum += Math.Pow(d, 2);
                    }
                    array2d[i][j] = Math.Sqrt(sum);
                }
            }

               // 動的計画法で距離を求める

            // -1初期化
            for (int i = 1; i <= data1.RowCnt; i++)
            {
                for (int j = 0; j <= data2.RowCnt; j++)
                {
                    dtwMatrix[i][j] = -1;
                }
            }

            // 列方向∞で初期化
            for (int i = 1; i <= data1.RowCnt; i++)
            {
                // The infinite border cells stop any path from entering from outside the tables,
                // so every path must begin at the [0][0] origin, which holds 0.
                dtwMatrix[i][0] = double.PositiveInfinity;
            }

            // 行方向∞で初期化
            for (int i = 1; i <= data2.RowCnt; i++)
            {
                dtwMatrix[0][i] = double.PositiveInfinity;
            }

            // 原点座標は0.0
            dtwMatrix[0][0] = 0.0F;
            // Each cell adds its local distance to the cheapest of its three predecessors. On ties
            // the cell above wins, then the one to the left, then the diagonal. Example with local
            // distances [[1,2],[3,1]]: D[1][1]=1+0=1, D[1][2]=2+1=3, D[2][1]=3+1=4,
            // D[2][2]=1+min(3,4,1)=2.
            for (int i = 1; i <= data1.RowCnt; i++)
            {
                for (int j = 1; j <= data2.RowCnt; j++)
                {
                    if (dtwMatrix[i - 1][j] <= dtwMatrix[i - 1][j - 1] && dtwMatrix[i - 1][j] <= dtwMatrix[i][j - 1])
                    {
                        dtwMatrix[i][j] = array2d[i - 1][j - 1] + dtwMatrix[i - 1][j];
                    }
                    else if (dtwMatrix[i][j - 1] <= dtwMatrix[i - 1][j - 1] && dtwMatrix[i][j - 1] <= dtwMatrix[i - 1][j])
                    {
                        dtwMatrix[i][j] = array2d[i - 1][j - 1] + dtwMatrix[i][j - 1];
                    }
                    else if (dtwMatrix[i - 1][j - 1] <= dtwMatrix[i][j - 1] && dtwMatrix[i - 1][j - 1] <= dtwMatrix[i - 1][j])
                    {
                        dtwMatrix[i][j] = array2d[i - 1][j - 1] + dtwMatrix[i - 1][j - 1];
                    }
                }
            }


            // 最短経路の探索（終点から累積距離の最小のセルを逆にたどる）
            var path = new List<int[]>(dtwMatrix.Length > dtwMatrix[0].Length ? dtwMatrix.Length : dtwMatrix[0].Length);
            // Backtracking starts at the bottom-right cell and stops at [1][1], the first pair of
            // data rows. Each stored pair subtracts 1 to become 0-based row indices.
            var now = new int[] { dtwMatrix.Length - 1, dtwMatrix[0].Length - 1 };
            var requiredPosition = new int[] { 1, 1 };
            path.Add(new int[] { now[0] - 1, now[1] - 1 });

            while (!now.SequenceEqual(requiredPosition))
            {
                var par1 = double.PositiveInfinity;
                var par2 = double.PositiveInfinity;
                var par3 = double.PositiveInfinity;

                // A neighbor that is out of range leaves its candidate at infinity, so it is never
                // chosen.
                try
                {
                    par1 = dtwMatrix[now[0] - 1][now[1] - 1];
                }
                catch
                {
                }


                try
                {
                    par2 = dtwMatrix[now[0] - 1][now[1]];
                }
                catch
                {
                }


                try
                {
                    par3 = dtwMatrix[now[0]][now[1] - 1];
                }
                catch
                {
                }


                var listPar = new List<double> { par1, par2, par3 };
                // IndexOf returns the first minimum, so ties here prefer diagonal, then up, then
                // left, which differs from the forward pass. Continuing the example from [2][2]:
                // diagonal 1, up 3, left 4, so the step goes to [1][1] and the path becomes
                // (0,0),(1,1).
                var min = listPar.IndexOf(listPar.Min());

                switch (min)
                {
                    case 0:
                        now = new int[] { now[0] - 1, now[1] - 1 };
                        break;
                    case 1:
                        now = new int[] { now[0] - 1, now[1] };
                        break;
                    case 2:
                        now = new int[] { now[0], now[1] - 1 };
                        break;
                }

                // Inserting at the front keeps the path ordered from the first rows to the last.
                // Each step lowers each index by at most one, so every row index of both tables
                // appears in at least one pair.
                path.Insert(0, new int[] { now[0] - 1, now[1] - 1 });

            }

            return new DTW(dtwMatrix, path);


        }

    }
}
