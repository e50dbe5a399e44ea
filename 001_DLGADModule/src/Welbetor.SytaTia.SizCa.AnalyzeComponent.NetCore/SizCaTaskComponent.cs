/*
 * Abstract base for analysis components. The constructor starts each instance with empty input and
 * temporary table dictionaries, a workspace, a NotExecute status and a logger. Derived classes
 * supply the analysis lifecycle and model export and import, and the virtual multi-file and
 * single-file hooks do nothing or return null unless overridden. Shared helpers copy tables with a
 * ±1 label column and an optional row-index column into workspace temp CSV files, build status
 * events, send them through the logger and an optional callback, and delete the temp files tracked
 * in TempDataList.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    public abstract class SizCaTaskComponent : IDisposable
    {
        #region constructor
        #region new
        /// <summary>
        /// データの前処理や解析を行うコンストラクタ
        /// </summary>
        public SizCaTaskComponent(bool fromGetModelTagnum = false)
        {
            InputDataList = new Dictionary<ulong, SizCaDataTable>();
            TempDataList = new Dictionary<ulong, SizCaDataTable>();
            // The constructor's flag is used only here, by being passed to the workspace.
            SizCaWorkSpace = new SizCaWorkSpace(fromGetModelTagnum);

            IsSelected = false;
            // Nothing in this class creates the cancellation source, so it stays null until a
            // derived class assigns one.
            _cts = null;
            _status = SizCaAnalyzeStatus.NotExecute;
            // Dispose(true) disposes this logger instance.
            _logger = AnalyzeCompLogger.GetInstance();
        }
        #endregion

        #endregion
        #region methods

        #region abstract
        public abstract void ClearInputDataList();
        public abstract void ClearResultDataList();
        public abstract bool CanAnalyze(ref string msg);
        public abstract void PrepareAnalyze();
        public abstract void Analyze();
        public abstract void AnalyzeCancel();
        public abstract SizCaAnalyzeStatus GetAnalyzeStatus();
        /// <summary>
        /// Marked obsolete with no message, so callers get only a compiler warning.
        /// </summary>
        [Obsolete()]
        public abstract void CalculateRank();
        public abstract void CalculateModelFactor(SizCaDataTable posdata, SizCaDataTable negdata,
            string[] includeColumn);
        public abstract bool ExportModel(string path);
        public abstract bool ImportModel(string path);
        public abstract bool Export2EstimationData(ExportTypes type, string saveFilePath);
        public abstract bool IsSupportExport2EstimationData(ExportTypes type);
        #endregion

        #region virtual

        #region 複数ファイルに対して操作をする(多較正で使用)
        /// <summary>
        /// These hooks return null or do nothing unless overridden, so callers of a component that
        /// does not override them must handle a null result.
        /// </summary>
        public virtual List<SizCaDataTable> Preprocess(IEnumerable<SizCaDataTable> dataset) { return null; }
        public virtual void Train(IEnumerable<SizCaDataTable> dataset) { }
        public virtual List<SizCaDataTable> Evaluate(IEnumerable<SizCaDataTable> dataset) { return null; }
        #endregion

        #region 1ファイルに対して操作をする(旧コンポーネント向け)
        public virtual SizCaDataTable Preprocess(SizCaDataTable dataset) { return null; }
        public virtual SizCaDataTable Evaluate(SizCaDataTable dataset) { return null; }
        #endregion

        #endregion

        #region protected
        /*
         * 解析完了前に派生クラスからストレージ解析に使われているファイルを削除すると、
         * 多回帰でエラーが発生する等、不具合が発生するため基底クラスにて以下の処理を実装しました。
         */
        /// <summary>
        /// 解析実行中に作られた一時ファイルを削除する
        /// </summary>
        protected void ClearTempDataList()
        {
            // The existence check means paths already removed do not stop the loop.
            foreach (var tempData in TempDataList)
            {
                if (File.Exists(tempData.Value.FullFilePath)) { File.Delete(tempData.Value.FullFilePath); }
            }

            // Entries are cleared whether or not a file existed for them.
            TempDataList.Clear();
        }

        /// <summary>
        /// The event carries this component's current Id and Name as its sender.
        /// </summary>
        internal StatusChangedEvent CreateStatusChangedEvent(NotifyType type, SizCaAnalyzeStatus sts, string msg)
        {
            return new StatusChangedEvent
            {
                SenderId = this.Id,
                SenderName = this.Name,
                NotifyType = type,
                RunStatus = sts,
                Message = msg
            };
        }

        /// <summary>
        /// The message is logged under the component name before the callback runs. A null callback
        /// means the event is only logged.
        /// </summary>
        internal void CallbackStatus(Action<StatusChangedEvent> callback, StatusChangedEvent e)
        {
            _logger.WriteLog(Name, e.Message);
            if (callback != null)
                callback(e);
        }

        /// <summary>
        /// Builds one new table per source table, in input order, and writes each one to disk. An
        /// empty input gives an empty list. The returned tables are not added to TempDataList here,
        /// so ClearTempDataList does not delete their files unless the caller adds them.
        /// </summary>
        public virtual List<SizCaDataTable> AddLabel(IEnumerable<SizCaDataTable> src)
        {
            var retList = new List<SizCaDataTable>();

            foreach (SizCaDataTable d in src)
            {
                SizCaDataTable data = new SizCaDataTable();
                data.SetHeader(d.ColumnNames, true);

                _logger.WriteLog(Name, string.Format("Add ex column={0}, fileName={1}", ExLabel, d.FullFilePath));

                // Only normal, abnormal and none files get the label column. Other raw types are
                // copied row by row with no label.
                if (d.RawDataType == RawDataTypes.normal || d.RawDataType == RawDataTypes.abnormal || d.RawDataType == RawDataTypes.none)
                {
                    List<object> nList = new List<object>();
                    foreach (var row in d.Rows)
                    {
                        data.AddRowValues(row);
                        // Every row of a file gets the same label. For example, a three-row
                        // abnormal or none file gets -1, -1, -1, and a normal file gets 1, 1, 1.
                        nList.Add(d.RawDataType == RawDataTypes.normal ? 1 : -1);
                    }

                    data.AddColumn(ExLabel, nList);
                }
                else
                {
                    foreach (var row in d.Rows)
                    {
                        data.AddRowValues(row);
                    }
                }

                // The index column is added only while IndexLabel still equals the default name,
                // and it takes that name as its header.
                if (IndexLabel == DefineString.DEFAULT_INDEXLABEL)
                {
                    _logger.WriteLog(Name, string.Format("Add index column={0}, fileName={1}", IndexLabel, d.FullFilePath));
                    List<object> idx = new List<object>();
                    // The index runs from 0 to RowCnt-1. For example, RowCnt 4 gives 0, 1, 2, 3.
                    for (int i = 0; i < d.RowCnt; i++)
                    {
                        idx.Add(i);
                    }

                    data.AddColumn(IndexLabel, idx);
                }

                data.Id = d.Id;
                data.RawDataType = d.RawDataType;
                data.SamplingRate = d.SamplingRate;

                // Each table gets a fresh workspace temp path and is written there before it is
                // returned.
                data.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");
                data.WriteFile();
                retList.Add(data);
            }

            return retList;
        }


        /// <summary>
        /// Single-table variant of the method above. It logs only when temp files are kept and does
        /// not log the index column. It also sets a temp path but does not write the file, so the
        /// caller must call WriteFile.
        /// </summary>
        public virtual SizCaDataTable AddLabel(SizCaDataTable data)
        {
            SizCaDataTable ret = new SizCaDataTable();
            ret.SetHeader(data.ColumnNames, true);

            if (!WorkDirectoryConfig.IsDeleteTempFiles)
            {
                _logger.WriteLog(Name, string.Format("Add ex column={0}, fileName={1}", ExLabel, data.FullFilePath));
            }
            
            if (data.RawDataType == RawDataTypes.normal || data.RawDataType == RawDataTypes.abnormal || data.RawDataType == RawDataTypes.none)
            {
                List<object> nList = new List<object>();
                foreach (var row in data.Rows)
                {
                    ret.AddRowValues(row);
                    nList.Add(data.RawDataType == RawDataTypes.normal ? 1 : -1);
                }

                ret.AddColumn(ExLabel, nList);
            }
            else
            {
                foreach (var row in data.Rows)
                {
                    ret.AddRowValues(row);
                }
            }

            if (IndexLabel == DefineString.DEFAULT_INDEXLABEL)
            {
                List<object> idx = new List<object>();
                for (int i = 0; i < data.RowCnt; i++)
                {
                    idx.Add(i);
                }

                ret.AddColumn(IndexLabel, idx);
            }

            ret.Id = data.Id;
            ret.RawDataType = data.RawDataType;
            ret.SamplingRate = data.SamplingRate;

            ret.FullFilePath = SizCaWorkSpace.CreateTempFileName(".csv");

            return ret;
        }
        #endregion

        #region Disposable
        /// <summary>
        /// The disposedValue flag makes repeated calls do nothing. The logger is released only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _logger.Dispose();
                }

                disposedValue = true;
            }
        }

        public virtual void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion

        #endregion
        #region const

        protected static readonly string VERSIONFILENAME = "AnimalName.txt";
        protected static readonly string INPUTFILELISTNAME = "InputFileList.xml";

        #endregion

        #region member
        protected CancellationTokenSource _cts;
        protected SizCaAnalyzeStatus _status;
        protected AnalyzeCompLogger _logger;
        private bool disposedValue;
        #endregion
        #region properties


        public Guid Id { get; set; }

        public string Name { get; set; }

        public ComponentType Type { get; set; }

        public AnalyzeType AnalyzeType { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        public string DescriptionURL { get; set; }

        public bool CanExport { get; set; }

        /// <summary>
        /// Compared with DefineString.DEFAULT_INDEXLABEL in AddLabel to decide whether a row-index
        /// column is appended.
        /// </summary>
        public string IndexLabel { get; set; }

        /// <summary>
        /// Header name of the ±1 label column that AddLabel appends.
        /// </summary>
        public string ExLabel { get; set; }

        public SizCaWorkSpace SizCaWorkSpace { get; set; }


        public bool IsSelected { get; set; }

        /// <summary>
        /// 学習に使う訓練データの割合。
        /// </summary>
        public virtual double TrainingRate { get; set; }

        public double CorRate { get; set; }

        public Action<StatusChangedEvent> StartEvt { get; set; }

        public Action<StatusChangedEvent> UpdateEvt { get; set; }

        public Action<StatusChangedEvent> EndEvt { get; set; }

        public Action<StatusChangedEvent> ExceptionEvt { get; set; }


        /// <summary>
        /// Keyed by ulong. The constructor sets it to an empty dictionary.
        /// </summary>
        public Dictionary<ulong, SizCaDataTable> InputDataList { get; set; }

        /// <summary>
        /// ClearTempDataList deletes the file at each entry's FullFilePath and then empties this
        /// dictionary.
        /// </summary>
        public Dictionary<ulong, SizCaDataTable> TempDataList { get; set; }
        #endregion
    }

    /// <summary>
    /// These fields are public static and not readonly, so any code can reassign them at runtime.
    /// AddLabel compares IndexLabel against the current value of DEFAULT_INDEXLABEL with ordinary
    /// string equality.
    /// </summary>
    public static class DefineString
    {
        public static string DEFAULT_INDEXLABEL = "DefaultIndexLabel";
        public static string DEFAULT_CLASSIFICATION_EXLABEL = "EX";
        public static string DEFAULT_REGRESSION_TIMELABEL = "Time";
        public static string DEFAULT_REGRESSION_EXLABEL = "Target";
    }

}
