/*
 * Keeps a table as column names plus rows of cells, with numbers held as double and other values
 * kept as given. Loading runs a CSV through CSVReader into a DSDataTable and then through SetData,
 * which resets the header and passes every row through AddRowValues and ToCell. Saving goes
 * through ToDSDataTable, which formats every cell with the invariant culture. Because of that,
 * numeric cells come back as doubles whatever the machine's culture.
 */
using System.Globalization;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// 解析用データテーブル(数値は double で保持する)
    /// </summary>
    public class SizCaDataTable
    {
        public string FullFilePath { get; set; }
        public ulong Id { get; set; }
        public RawDataTypes RawDataType { get; set; } = RawDataTypes.none;
        public double SamplingRate { get; set; } = 1.0;
        public double TrainingRate { get; set; }
        public List<string> ColumnNames { get; } = new List<string>();
        public List<List<object>> Rows { get; } = new List<List<object>>();
        public int RowCnt => Rows.Count;
        public int ColumnCnt => ColumnNames.Count;

        /// <summary>
        /// FullFilePath のCSVを読み込む
        /// </summary>
        public bool ReadFile(ref string err)
        {
            // Only a missing file gives false with err set. When the file exists, its contents
            // replace the current header and rows, because SetData calls SetHeader with row
            // clearing on.
            if (!File.Exists(FullFilePath))
            {
                err = $"File not found: {FullFilePath}";
                return false;
            }
            SetData(new CSVReader().ReadDSDataTable(FullFilePath));
            return true;
        }

        /// <summary>
        /// FullFilePath へCSVを書き出す
        /// </summary>
        public void WriteFile()
        {
            ToDSDataTable().WriteCSVFile(FullFilePath);
        }

        /// <summary>
        /// A null header list leaves the table with no columns. With isClearRows false, the
        /// existing rows are kept even if their width no longer matches the new header.
        /// </summary>
        public void SetHeader(IEnumerable<string> headers, bool isClearRows = true)
        {
            ColumnNames.Clear();
            ColumnNames.AddRange(headers ?? Enumerable.Empty<string>());
            if (isClearRows) { Rows.Clear(); }
        }

        public void AddRowValues(IEnumerable<object> values)
        {
            // Each value goes through ToCell, so a row of "1.5", 2 and "abc" is stored as 1.5, 2.0
            // and "abc".
            Rows.Add(values.Select(ToCell).ToList());
        }

        public void AddColumn(string name, IEnumerable<object> values)
        {
            ColumnNames.Add(name);
            var vals = values.ToList();
            // Rows past the end of the supplied values get an empty string, and extra values are
            // ignored. On a table with no rows, only the header grows.
            for (int i = 0; i < Rows.Count; i++)
            {
                Rows[i].Add(i < vals.Count ? ToCell(vals[i]) : "");
            }
        }

        public IEnumerable<object> GetColumnValue(string key)
        {
            int idx = GetColumnIndex(key);
            // An unknown column gives null, not an empty sequence; a found one comes back as a new
            // list of the current cells.
            return idx < 0 ? null : Rows.Select(r => r[idx]).ToList();
        }

        public int GetColumnIndex(string columnName) => ColumnNames.IndexOf(columnName);

        public Dictionary<string, object> GetRowValue(int index)
        {
            // Names and cells are paired up to the shorter of the two. Duplicate column names make
            // ToDictionary throw, and an index at or past RowCnt gives null.
            return index < Rows.Count ? ColumnNames.Zip(Rows[index]).ToDictionary(p => p.First, p => p.Second) : null;
        }

        /// <summary>
        /// 行をランダムに間引く(rate: 残す割合)
        /// </summary>
        public void RandomSampling(double rate)
        {
            // The Random is seeded with the row count rather than the clock. The indices go into a
            // set so each row's membership is a constant-time check, and the kept rows stay in
            // their original order.
            var idx = new HashSet<int>(SizCaDataTableExtensions.GetRandomIndex(RowCnt, rate, new Random(RowCnt)));
            var kept = Rows.Where((r, i) => idx.Contains(i)).ToList();
            Rows.Clear();
            Rows.AddRange(kept);
        }

        public void RemoveColumn(string key)
        {
            int idx = GetColumnIndex(key);
            if (idx < 0) { return; }
            ColumnNames.RemoveAt(idx);
            Rows.ForEach(r => r.RemoveAt(idx));
        }

        public void Copy(SizCaDataTable src)
        {
            // SetHeader first clears this table's rows. Each source row is then put into a new
            // list, so adding or removing cells in one table does not change the other, though the
            // cell objects are shared.
            SetHeader(src.ColumnNames);
            src.Rows.ForEach(r => Rows.Add(new List<object>(r)));
            FullFilePath = src.FullFilePath;
            Id = src.Id;
            RawDataType = src.RawDataType;
            SamplingRate = src.SamplingRate;
            TrainingRate = src.TrainingRate;
        }

        public void Clear()
        {
            ColumnNames.Clear();
            Rows.Clear();
        }

        public void SetData(DSDataTable data)
        {
            SetHeader(data.ColumnNames);
            data.Rows.ForEach(AddRowValues);
        }

        public void SetData(string csv)
        {
            SetData(new CSVReader().ReadStringDSDataTable(csv));
        }

        public string GetData() => ToDSDataTable().GetString();

        private DSDataTable ToDSDataTable()
        {
            var ds = new DSDataTable();
            ds.SetHeader(ColumnNames);
            Rows.ForEach(r => ds.AddValues(r.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
            return ds;
        }

        /// <summary>
        /// 数値は double、それ以外は文字列のまま保持する
        /// </summary>
        private static object ToCell(object v) => v switch
        {
            string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : s,
            int or long or float or decimal => Convert.ToDouble(v, CultureInfo.InvariantCulture),
            _ => v
        };

        /// <summary>
        /// 指定列の昇順に行を並べる(数値の後に空欄・文字列を並べる)
        /// </summary>
        public class SizCaDataTableAscendingOrder : IComparer<List<object>>
        {
            private readonly int _column;
            public SizCaDataTableAscendingOrder(int column) { _column = column; }
            /// <summary>
            /// Any double sorts before any non-double. Two non-doubles compare ordinally as
            /// invariant strings, with a null counting as empty. For example, 2.0, "x", 1.0 and ""
            /// sort as 1.0, 2.0, "", "x".
            /// </summary>
            public int Compare(List<object> x, List<object> y) => (x[_column], y[_column]) switch
            {
                (double a, double b) => a.CompareTo(b),
                (double, _) => -1,
                (_, double) => 1,
                (var a, var b) => string.CompareOrdinal(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture)),
            };
        }
    }
}
