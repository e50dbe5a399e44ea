/*
 * Classifies strings as number, date or text and lists the positions of values that fail to parse,
 * all with the current culture.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    /// <summary>
    /// データチェッククラス
    /// </summary>
    public class DataChecker
    {

        /// <summary>
        /// データタイプの取得
        /// </summary>
        /// <param name="str">チェック対象文字列</param>
        public Type GetDataType(string str)
        {
            // Number parsing is tried before dates, so "12" is reported as double. A string the
            // culture parses as NaN also counts as double.
            double doubleValue;
            DateTime dateValue;
            if (double.TryParse(str, out doubleValue))
            {
                return typeof(double);
            }
            else
            {
                if (DateTime.TryParse(str, out dateValue))
                {
                    return typeof(DateTime);
                }
            }
            return typeof(string);
        }

        /// <summary>
        /// 日付文字列チェック
        /// </summary>
        /// <param name="strs">配列</param>
        /// <returns>チェックNGの位置</returns>
        public List<int> CheckDateTime(List<string> strs)
        {
            // An empty result means every string parsed as a date.
            List<int> poss = new List<int>();
            DateTime value;
            for (int i = 0; i < strs.Count; i++)
            {
                if (!DateTime.TryParse(strs[i], out value))
                {
                    poss.Add(i);
                }
            }
            return poss;
        }

        /// <summary>
        /// DOUBLEチェック
        /// </summary>
        /// <param name="strs">配列</param>
        /// <returns>チェックNGの位置</returns>
        public List<int> CheckDouble(List<string> strs)
        {
            List<int> result = new List<int>();
            for (int i = 0; i < strs.Count; i++)
            {
                double val = 0;
                // A position is reported when parsing fails or when the parsed value is NaN. A
                // failed TryParse sets val to 0, so the NaN test adds nothing in that case and
                // each position appears at most once.
                if (!double.TryParse(strs[i], out val))
                {
                    result.Add(i);
                }

                if (double.IsNaN(val))
                {
                    result.Add(i);
                }
            }
            return result;
        }

    }
}
