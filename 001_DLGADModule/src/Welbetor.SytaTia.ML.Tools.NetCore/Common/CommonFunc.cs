/*
 * Shared numeric and list helpers for the tools. They cover population standard deviation,
 * standardisation and min-max scaling guarded against near-zero spread, range checks for argument
 * values, expansion of a min/max/step specification into a list of values, random index selection,
 * and renaming of duplicate column names with numeric suffixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Welbetor.SytaTia.ML.Tools.Common.NetCore
{
    /// <summary>
    /// 共通処理クラス
    /// </summary>
    public static class CommonFunc
    {
        /// <summary>
        /// 母集団の標準偏差を求める
        /// </summary>
        public static double Stdevp(IEnumerable<double> vals)
        {
            double avg = vals.Any() ? vals.Average() : 0;
            double result = double.NaN;
            if(vals.Any())
            {
                result = vals.Sum(d => Math.Pow(d - avg, 2));
                result = Math.Sqrt(result / vals.Count());
            }
            
            return result;
        }

        /// <summary>
        /// ｘの平均値、標準偏差を基に　標準化
        /// </summary>
        public static double Std(double x, double avg, double stdevp)
        {
            double result = x;
            if (Math.Abs(stdevp) > 0.0000000000000001)
            {
                result = (x - avg) / stdevp;
            }
            return result;
        }

        /// <summary>
        /// 0-1の範囲に正規化(正規化 = (実測値 - 最小値) / (最大値 - 最小値))
        /// </summary>
        public static double Normal(double x, double min, double max)
        {
            double result = 0;
            if((max - min) > 0.0000000000000001)
            {
                result = (x - min) / (max -min);
            }
            return result;
        }

        /// <summary>
        /// (前データの)時間が規定時間を超えたか判定
        /// </summary>
        public static bool IsHourDiffOver(DateTime pretime, DateTime curtime, int diffhour)
        {
            bool isOver = false;
            // The boundary counts as over: a gap of exactly diffhour hours returns true.
            if(pretime.AddHours(diffhour) <= curtime)
            {
                isOver = true;
            }
            return isOver;
        }

        /// <summary>
        /// CMD引数の入力チェック(分母に引数が来る場合等用のOverライド関数)
        /// </summary>
        public static bool IsEnableCmdInputVal(string val, double minrange, double maxrange)
        {
            bool isenable = true;

            double tempval = 0;
            if (!double.TryParse(val, out tempval))
            {
                isenable = false;
            }
            else if (!(minrange < tempval && tempval < maxrange))
            {
                isenable = false;
            }
            return isenable;
        }

        /// <summary>
        /// CMD引数の入力チェック(分母に引数が来る場合等用のOverライド関数)
        /// </summary>
        public static bool IsEnableCmdInputVal(string val, int minrange, int maxrange)
        {
            bool isenable = true;

            int tempval = 0;
            if (!int.TryParse(val, out tempval))
            {
                isenable = false;
            }
            else if (minrange >= tempval || tempval >= maxrange)
            {
                isenable = false;
            }
            return isenable;
        }

        /// <summary>
        /// CMD引数の入力チェック
        /// </summary>
        public static bool IsEnableCmdInputVal(string val, double maxrange)
        {
            bool isenable = true;

            double tempval = 0;
            if (!double.TryParse(val, out tempval))
            {
                isenable = false;
            }
            else if (!(0 <= tempval && tempval < maxrange))
            {
                isenable = false;
            }
            return isenable;
        }

        /// <summary>
        /// Min-Maxの範囲で特定処理を行う入力のパターン分岐
        /// </summary>
        public static List<double> GetAvailableValues(string cmdlineVal, string minVal, string maxVal, string diffVal, string multipleVal, string defaultVal)
        {
            List<string> valList = new List<string>();
            if(diffVal == "0" && multipleVal == "0" && cmdlineVal == "0")
            {
                // デフォルト値
                valList.Add(defaultVal);
            }
            else if(diffVal == "0" && multipleVal == "0")
            {
                // 通常通りの処理
                valList.Add(cmdlineVal);
            }
            else
            {
                // 特殊引数(入力チェックは後段処理に任せる)
                double min = Convert.ToDouble(minVal);
                double max = Convert.ToDouble(maxVal);
                // 加算差分
                if(diffVal != "0")
                {
                    double diffVal_double = Convert.ToDouble(diffVal);
                    // For example, min=1, max=10 and diff=3 give 1, 4 and 7. The val + diff > val
                    // guard ends the loop for a zero or negative step instead of spinning.
                    for (double val = min; val < max && val + diffVal_double > val; val+=diffVal_double)
                    {
                        valList.Add(val.ToString());
                    }
                }
                // 乗算の差分
                if (multipleVal != "0")
                {
                    double multipleVal_double = Convert.ToDouble(multipleVal);
                    // For example, min=1, max=10 and multiple=2 give 1, 2, 4 and 8. A factor of 1
                    // or less, or a min of 0, fails the guard at once and adds nothing.
                    for (double val = min; val < max && val * multipleVal_double > val; val *= multipleVal_double)
                    {
                        valList.Add(val.ToString());
                    }
                }
            }

            return valList.Select(x => Convert.ToDouble(x)).ToList();
        }

        /// <summary>
        /// Min-Maxの範囲から指定の数の乱数を取得する
        /// </summary>
        public static List<int> GetRandomIndex(int minIndex, int maxIndex, int cnt, int seed)
        {
            List<int> result = new List<int>();

            Random rnd = new Random(seed);
            while(result.Count < cnt)
            {
                int val = rnd.Next(minIndex, maxIndex);
                if(!result.Contains(val))
                {
                    result.Add(val);
                }
            }
            return result;
        }

        /// <summary>
        /// 既存列名List + 追加したい列名List(既存と被り有) + 既存列名List + 追加列名List から
        /// 既存列名List + 追加列名List(かぶった名前処理) を求める
        /// </summary>
        public static string[] GetAddColumnNames(string[] file1Column, string[] file2Column, string[] excludeColumn)
        {
            List<string> destlist = file1Column.ToList();
            foreach (string addcol in file2Column)
            {
                if (destlist.Contains(addcol) && !excludeColumn.Contains(addcol))
                {
                    int i = 1;
                    while (destlist.Contains(addcol + "-" + i))
                    {
                        i++;
                    }
                    destlist.Add(addcol + "-" + i);
                }
                else if(!excludeColumn.Contains(addcol))
                {
                    destlist.Add(addcol);
                }
            }
            return destlist.ToArray();
        }
        /// <summary>
        /// 既存列名List + 追加したい列名List(既存と被り有) + 既存列名List + 追加列名List から
        /// 既存列名List + 追加列名List(かぶった名前処理) を求める
        /// </summary>
        public static string[] GetAddColumnNames(string[] file1Column, string[] file2Column)
        {
            List<string> destlist = file1Column.ToList();
            foreach (string addcol in file2Column)
            {
                if (destlist.Contains(addcol))
                {
                    int i = 1;
                    while (destlist.Contains(addcol + "-" + i))
                    {
                        i++;
                    }
                    destlist.Add(addcol + "-" + i);
                }
                else
                {
                    destlist.Add(addcol);
                }
            }
            return destlist.ToArray();
        }
        /// <summary>
        /// 出力リストと被りが発生しない列名を返却する
        /// </summary>
        /// <param name="destlist">出力リスト</param>
        /// <param name="addcolumn">比較列名</param>
        /// <returns>経過列名</returns>
        public static string GetAddColumnNames(string[] destlist, string addcolumn)
        {
            string tempcol = addcolumn;

            if (destlist.Contains(addcolumn))
            {
                int i = 1;
                while (destlist.Contains(addcolumn + "-" + i))
                {
                    i++;
                }
                tempcol = addcolumn + "-" + i;
            }

            return tempcol;
        }

        //2つの値を入れ替える関数
        private static void Swap(ref int m, ref int n)
        {
            int tmp = m;    //mの退避
            m = n;          //nを代入
            n = tmp;        //退避しておいたmを代入
         }

        /// <summary>
        /// 指定した範囲から重複しないランダムな値をCount個返却する
        /// </summary>
        public static IEnumerable<int> GetUniqRandomNumbers(int rangeBegin, int rangeEnd, int count)
        {
            int[] ints = new int[rangeEnd - rangeBegin + 1];

            int begin = rangeBegin, i = 0;
            while (begin <= rangeEnd)
            {
                ints[i] = begin;
                begin++;
                i++;
            }

            Random r = new Random();
            for (int j = 0; j < count; j++)
            {
                int k = r.Next(j, ints.Length);
                Swap(ref ints[j], ref ints[k]);
            }

            return ints.Take(count);
        }

        /// <summary>
        /// IEnumerableの要素を指定数ごとにグループ分けする
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Chunks<T>(this IEnumerable<T> list, int size)
        {
            while (size > 0 && list.Any())
            {
                yield return list.Take(size);
                list = list.Skip(size);
            }
        }

        /// <summary>
        /// Fills numOfDataSets*size values with repeats allowed, from a Random seeded with count.
        /// Each value lies in 0 to count-2 because the upper bound of Next is exclusive.
        /// </summary>
        public static IEnumerable<int> GetRandomNumbers(int numOfDataSets, int size, int count)
        {
            int[] ints = new int[numOfDataSets*size];

            Random r = new Random(count);
            for (int j = 0; j < ints.Length; j++)
            {
                ints[j] = r.Next(0, count-1);
            }

            return ints;
        }
    }
}
