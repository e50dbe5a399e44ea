/*
 * Rescales numeric columns of a CSV table with per-column minimum and maximum values. CalMinMax
 * computes these values from training data; ExportProperty saves them to a text file, and
 * ImportProperty loads them again. DoWork reads InputFileName and passes each column that has a
 * Min entry through CommonFunc.Normal with that column's min and max. It copies all other columns
 * unchanged and writes the result to OutputFileName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc
{
    public class ProcCmd_Normalize : ProcCmd
    {
        public ProcCmd_Normalize() 
        {
            Version = "1.0.0.0";
            Min = new Dictionary<string, double>();
            Max = new Dictionary<string, double>();
            CmdType = CommandType.Normalize;
        }
        /// <summary>
        /// 各説明変数の最小値
        /// </summary>
        public Dictionary<string, double> Min { get; set; }

        /// <summary>
        /// 各説明変数の最大値
        /// </summary>
        public Dictionary<string, double> Max { get; set; }

        /// <summary>
        /// 正規化処理をする
        /// </summary>
        /// <param name="isDllExecute"></param>
        /// <returns></returns>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            // UnknownError is returned when no min/max values are loaded or the input file cannot
            // be read.
            ReturnCode rc = ReturnCode.UnknownError;
            if (Min.Any() && Max.Any())
            {
                SizCaDataTable inData = new SizCaDataTable();
                inData.FullFilePath = InputFileName;
                string errmsg = "";
                if (!inData.ReadFile(ref errmsg))
                {
                    return rc;
                }

                SizCaDataTable outData = new SizCaDataTable();
                outData.FullFilePath = OutputFileName;
                outData.SetHeader(inData.ColumnNames, true);
                // Column names map to their indexes in the input, so the output keeps the input's
                // column order.
                Dictionary<string, int> key_index = new Dictionary<string, int>();
                foreach (var item in inData.ColumnNames)
                {
                    key_index.Add(item, inData.GetColumnIndex(item));
                }
                foreach (var rows in inData.Rows)
                {
                    List<object> vals = new List<object>();
                    foreach (var item in key_index.Keys)
                    {
                        // Membership is checked against Min only, so Max must hold the same keys.
                        // The cell must be a boxed double for the cast to succeed.
                        if (Min.Keys.Contains(item))
                        {
                            vals.Add(CommonFunc.Normal((double)rows[key_index[item]], Min[item], Max[item]));
                        }
                        else
                        {
                            vals.Add(rows[key_index[item]]);
                        }
                    }
                    outData.AddRowValues(vals);
                }
                outData.WriteFile();
                rc = ReturnCode.Success;
            }
            return rc;
        }

        /// <summary>
        /// プロパティ情報（Min,Max）をインポートする
        /// </summary>
        /// <param name="path">プロパティ情報のパス</param>
        public override void ImportProperty(string path)
        {
            using (System.IO.StreamReader reader = new System.IO.StreamReader(path))
            {
                List<string> txt = new List<string>();

                while (reader.Peek() > 0)
                {
                    txt.Add(reader.ReadLine());
                }
                
                // Expected layout is a version line followed by Type, Min and Max lines, each
                // comma-separated with a label in the first cell that the loop skips by starting
                // at 1. Example: "Type,a,b" / "Min,0,1" / "Max,5,9" gives Min {a: 0, b: 1} and Max
                // {a: 5, b: 9}.
                Version = txt[0];
                
                string[] type = txt[1].Split(',');
                string[] min = txt[2].Split(',');
                string[] max = txt[3].Split(',');

                Min.Clear();
                Max.Clear();
                for (int i = 1; i < type.Length; i++)
                {
                    Min.Add(type[i], Convert.ToDouble(min[i]));
                    Max.Add(type[i], Convert.ToDouble(max[i]));
                }

            }
        }

        /// <summary>
        /// プロパティ情報（Min,Max)をエクスポートする
        /// </summary>
        /// <param name="path">プロパティ情報のパス</param>
        public override void ExportProperty(string path)
        {
            // Creates the target folder first, so a fresh output path works.
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(path)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            }

            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(path))
            {
 
                writer.WriteLine(Version);

                // The labels Type, Min and Max are not checked by ImportProperty, which only skips
                // the first cell. Min and Max must have been filled with the same keys in the same
                // order, as CalMinMax and ImportProperty do.
                writer.WriteLine(GetCSVFormat("Type", Min.Keys.ToArray()));

                writer.WriteLine(GetCSVFormat("Min", Min.Values.ToArray()));

                writer.WriteLine(GetCSVFormat("Max", Max.Values.ToArray()));
                              
            }

        }

        /// <summary>
        /// 最大値と最小値を計算する
        /// </summary>
        /// <param name="srcdata">訓練データ</param>
        public void CalMinMax(SizCaDataTable srcdata)
        {
            // The index and excluded label columns are left out. Every other column must convert
            // to double, and an empty column makes Min() throw.
            string[] excludeColumn = new string[] { IndexLabel, ExLabel };
            string[] colNames = srcdata.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();
            Min.Clear();
            Max.Clear();
            foreach (string column in colNames)
            {
                List<double> vals = srcdata.GetColumnValue(column).Select(x => Convert.ToDouble(x)).ToList();
                Min.Add(column, vals.Min());
                Max.Add(column, vals.Max());
            }
        }

    }
}
