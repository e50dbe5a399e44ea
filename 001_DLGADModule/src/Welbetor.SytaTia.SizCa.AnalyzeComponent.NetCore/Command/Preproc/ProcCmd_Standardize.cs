/*
 * Standardizes numeric columns of a CSV table with a per-column mean and standard deviation.
 * CalAvgStd computes these from training data, ExportProperty saves them to a text file and
 * ImportProperty loads them again. DoWork transforms files, while Exec applies the same
 * transformation to an in-memory table. Columns with an Average entry go through CommonFunc.Std,
 * and all other columns are copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.Common.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Preproc
{
    public class ProcCmd_Standardize : ProcCmd
    {
        public ProcCmd_Standardize() 
        {
            Version = "1.0.0.0";
            Average = new Dictionary<string, double>();
            Stdevp = new Dictionary<string, double>();
            CmdType = CommandType.Standardize;
        }

        /// <summary>
        /// 各説明変数の平均
        /// </summary>
        public Dictionary<string, double> Average { get; set; }

        /// <summary>
        /// 各説明変数の標準偏差
        /// </summary>
        public Dictionary<string, double> Stdevp { get; set; }

        /// <summary>
        /// 標準化処理を実行する。
        /// </summary>
        /// <param name="isDllExecute"></param>
        /// <returns></returns>
        public override ReturnCode DoWork(bool isDllExecute = false)
        {
            // UnknownError is returned when no statistics are loaded or the input file cannot be
            // read.
            ReturnCode rc = ReturnCode.UnknownError;
            if (Average.Any() && Stdevp.Any())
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
                        // Membership is checked against Average only, so Stdevp must hold the same
                        // keys. The cell must be a boxed double for the cast to succeed.
                        if (Average.Keys.Contains(item))
                        {
                            vals.Add(CommonFunc.Std((double)rows[key_index[item]], Average[item], Stdevp[item]));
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
        /// データを標準化処理する
        /// </summary>
        /// <param name="srcdata">入力データ</param>
        /// <returns>標準化したデータ</returns>
        public override SizCaDataTable Exec(SizCaDataTable srcdata)
        {
            SizCaDataTable outData = new SizCaDataTable();
            if (Average.Any() && Stdevp.Any())
            {
                outData.SetHeader(srcdata.ColumnNames, true);
                Dictionary<string, int> key_index = new Dictionary<string, int>();
                foreach (var item in srcdata.ColumnNames)
                {
                    key_index.Add(item, srcdata.GetColumnIndex(item));
                }
                foreach (var rows in srcdata.Rows)
                {
                    List<object> vals = new List<object>();
                    foreach (var item in key_index.Keys)
                    {
                        if (Average.Keys.Contains(item))
                        {
                            vals.Add(CommonFunc.Std((double)rows[key_index[item]], Average[item], Stdevp[item]));
                        }
                        else
                        {
                            vals.Add(rows[key_index[item]]);
                        }
                    }
                    outData.AddRowValues(vals);
                }
             }
            return outData;
        }

        /// <summary>
        /// プロパティ情報（Average,Stdevpをインポートする)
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

                
                // Expected layout is a version line followed by Type, Average and StdDev lines;
                // the first cell of each is a label that the loop skips by starting at 1. Example:
                // "Type,x" / "Average,2.5" / "StdDev,0.5" gives Average {x: 2.5} and Stdevp {x:
                // 0.5}.
                Version = txt[0];
                string[] type = txt[1].Split(',');
                string[] average = txt[2].Split(',');
                string[] stdevp = txt[3].Split(',');

                Average.Clear();
                Stdevp.Clear();
                for (int i = 1; i < type.Length; i++)
                {
                    Average.Add(type[i], Convert.ToDouble(average[i]));
                    Stdevp.Add(type[i], Convert.ToDouble(stdevp[i]));
                }

            }
        }

        /// <summary>
        /// プロパティ情報（平均と標準偏差）をエクスポートする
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

                // Average and Stdevp must have been filled with the same keys in the same order,
                // as CalAvgStd and ImportProperty do, so the three lines stay column-aligned.
                writer.WriteLine(GetCSVFormat("Type", Average.Keys.ToArray()));

                writer.WriteLine(GetCSVFormat("Average", Average.Values.ToArray()));

                writer.WriteLine(GetCSVFormat("StdDev", Stdevp.Values.ToArray()));

            }
        }

        /// <summary>
        /// 平均と標準偏差を計算する
        /// </summary>
        /// <param name="srcdata">入力データ</param>
        public void CalAvgStd(SizCaDataTable srcdata)
        {
            // The index and excluded label columns get no statistics. Every other column must
            // convert to double, and an empty column makes Average() throw.
            string[] excludeColumn = new string[] { IndexLabel, ExLabel };
            string[] colNames = srcdata.ColumnNames.Where(x => !excludeColumn.Any(a => a == x)).ToArray();
            
            Average.Clear();
            Stdevp.Clear();
            foreach (string column in colNames)
            {
                List<double> vals = srcdata.GetColumnValue(column).Select(x => Convert.ToDouble(x)).ToList();
                Average.Add(column, vals.Average());
                Stdevp.Add(column, CommonFunc.Stdevp(vals));
            }
        }

    }
}
