/*
 * Holds a table of strings as ColumnNames plus Rows, where a cell's position in its row matches
 * the index of its column name. Name lookups resolve through that index. AddValues does not check
 * a row against the header width, so the methods that walk rows assume the widths already match.
 * Tables are written out as comma-joined lines, to a file or to a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class DSDataTable
    {
        public DSDataTable()
        {

            this.Rows = new List<List<string>>();
            this.ColumnNames = new List<string>();
        }
        /// <summary>
        /// Each row list is copied, so adding, removing or replacing cells in the copy leaves the
        /// source rows unchanged.
        /// </summary>
        public DSDataTable(DSDataTable dSDataTable)
        {
            this.Rows = new List<List<string>>();
            foreach(List<string> row in dSDataTable.Rows)
            {
                Rows.Add(new List<string>(row));
            }
            this.ColumnNames = new List<string>( dSDataTable.ColumnNames);
        }
 
        public int RowCnt { get { return this.Rows.Count; }}
        public int ColumnCnt { get { return this.ColumnNames.Count(); } }
        public List<string> ColumnNames { get; }
        public List<List<string>> Rows { get; }

        /// <summary>
        /// Returns null when index is past the last row. Duplicate column names make Dictionary.Add
        /// throw. A row longer than the header makes ColumnNames[i] throw.
        /// </summary>
        public Dictionary<string, string> GetRowValue(int index)
        {
            if(this.Rows.Count > index)
            {
                Dictionary<string, string> val = new Dictionary<string, string>();
                int i = 0;
                foreach (string value in this.Rows[index])
                {
                    val.Add(this.ColumnNames[i],value);
                    i++;
                }
                return val;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for an unknown column. When a name appears twice, the first matching column
        /// is used.
        /// </summary>
        public IEnumerable<string> GetColumnValue(string key)
        {
            if (this.ColumnNames.Any(c => c == key))
            {
                List<string> val = new List<string>();
                int index = this.ColumnNames.IndexOf(key);

                foreach (List<string> row in this.Rows)
                {
                    val.Add(row[index]);
                }
                return val;
            }
            else{
                return null;
            }
        }

        /// <summary>
        /// Returns -1 when the name is absent.
        /// </summary>
        public int GetColumnIndex(string columnName)
        {
            return this.ColumnNames.IndexOf(columnName);
        }
        /// <summary>
        /// Clears the rows as well as the columns, so it must be called before any AddValues and
        /// not after.
        /// </summary>
        public void SetHeader(IEnumerable<string>headers)
        {
            this.ColumnNames.Clear();
            this.Rows.Clear();
            if (headers != null)
            {
                foreach (string key in headers.ToArray())
                { 
                    this.ColumnNames.Add(key);
                }
            }
        }
        /// <summary>
        /// Stores the values as a new list with no width check.
        /// </summary>
        public void AddValues(IEnumerable<string> values)
        {
            this.Rows.Add(values.ToList());
        }

        /// <summary>
        /// FindIndex and Remove both act on the first column with this name, and the cell at that
        /// position is removed from every row.
        /// </summary>
        public void DeleteColumn(string key)
        {
            int index = ColumnNames.FindIndex(i => i == key);
            if (index >= 0)
            {
                ColumnNames.Remove(key);
                for (int i = 0; i < RowCnt; i++)
                {
                    this.Rows[i].RemoveAt(index);
                }
            }

        }

        public void Clear()
        {
            this.ColumnNames.Clear();
            this.Rows.Clear();

        }

        /// <summary>
        /// Creates the missing folder and overwrites any existing file, since append is false.
        /// </summary>
        public void WriteCSVFile(string fileName)
        {
            string dir = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string header = GetCSVFormatStr(this.ColumnNames);
            using (StreamWriter wrt = new StreamWriter(fileName, false))
            {
                wrt.WriteLine(header);
                foreach (List<string> row in this.Rows)
                {
                    List<string> vals = new List<string>();
                    foreach (string val in row)
                    {
                        vals.Add(val.ToString());
                    }
                    wrt.WriteLine(GetCSVFormatStr(vals));
                }
            }
        }

        /// <summary>
        /// Values are joined as they are, with no quotes added. After the loop the trailing comma
        /// is removed, and an empty sequence gives "".
        /// </summary>
        private string GetCSVFormatStr(IEnumerable<string> vals)
        {
            StringBuilder sb = new StringBuilder();
            if (vals.Any())
            {
                foreach (string val in vals)
                {
                    sb.Append(string.Format("{0},", val));
                }
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lines always end in "\r\n" here, whereas WriteCSVFile uses the platform's WriteLine
        /// ending.
        /// </summary>
        public string GetString()
        {
            string text = GetCSVFormatStr(this.ColumnNames);
            text += "\r\n";
            foreach (List<string> row in this.Rows)
            {
                List<string> vals = new List<string>();
                foreach (string val in row)
                {
                    vals.Add(val.ToString());
                }
                text += GetCSVFormatStr(vals);
                text += "\r\n";

            }
            return text;
        }
    }
}
