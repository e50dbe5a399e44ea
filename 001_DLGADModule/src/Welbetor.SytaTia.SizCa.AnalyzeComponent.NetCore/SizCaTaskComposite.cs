/*
 * Runs a group of analysis tasks as one: it hands its own input tables and labels down to its
 * selected children, gives each child its own temporary copy of every labelled input, runs the
 * children in parallel and merges their statuses. CanAnalyze or PrepareAnalyze must run before
 * Analyze, because PrepareAnalyze fills TempDataList and creates the _cts token that Analyze
 * checks. For save and load, ImportModel and ExportModel use one layout: a version file named
 * after Id, an XML list of input files, and one subfolder per child named after the child's Id,
 * packed into an uncompressed zip on export.
 */
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.SizCaTasks;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    public class SizCaTaskComposite : SizCaTaskComponent
    {
        /// <summary>
        /// Default version stamp written by WriteVersionInfo; ReadVersionInfo replaces _version
        /// with whatever number the saved file holds.
        /// </summary>
        private static readonly int VERSIONNUM = 1;
        private int _version = VERSIONNUM;

        public SizCaTaskComposite(bool fromGetModelTagnum = false) : base(fromGetModelTagnum)
        {
            Type = ComponentType.Group;
            ChildItems = new List<SizCaTaskItem>();
        }


        public List<SizCaTaskItem> ChildItems { get; set; }


        /// <summary>
        /// Setting the rate pushes the same value into every child, selected or not, so the group
        /// and its children stay equal.
        /// </summary>
        public override double TrainingRate
        {
            get => base.TrainingRate;
            set
            {
                base.TrainingRate = value;
                foreach (var x in ChildItems)
                {
                    x.TrainingRate = value;
                }
            }
        }


        /// <summary>
        /// Only selected children are cleared; unselected children keep their inputs.
        /// </summary>
        public override void ClearInputDataList()
        {
            InputDataList.Clear();
            foreach (var task in ChildItems.Where(x => x.IsSelected))
            {
                task.ClearInputDataList();
            }
        }


        /// <summary>
        /// Forwards the clear to selected children only; this method clears no list of the group's
        /// own.
        /// </summary>
        public override void ClearResultDataList()
        {
            foreach (var task in ChildItems.Where(x => x.IsSelected))
            {
                task.ClearResultDataList();
            }
        }


        public override void CalculateRank()
        {
            foreach (var task in ChildItems.Where(x => x.IsSelected))
            {
                task.CalculateRank();
            }
        }


        public override void CalculateModelFactor(SizCaDataTable posdata, SizCaDataTable negdata, string[] includeColumn)
        {
            foreach (var task in ChildItems.Where(x => x.IsSelected))
            {
                task.CalculateModelFactor(posdata, negdata, includeColumn);
            }
        }


        /// <summary>
        /// First pushes group inputs into each selected child, adding only keys the child lacks so
        /// existing entries are kept, and overwrites the child's labels. Then checks the children.
        /// All stops at the first child that returns false, so later children are neither checked
        /// nor add messages. Repeated messages are kept once, one per line in msg.
        /// </summary>
        public override bool CanAnalyze(ref string msg)
        {
            var msglist = new List<string>();

            foreach (var task in ChildItems.Where(x => x.IsSelected))
            {
                foreach (var data in InputDataList)
                {
                    if (!task.InputDataList.Any(d => d.Key == data.Key))
                    {
                        task.InputDataList.Add(data.Key, data.Value);
                    }
                }

                task.IndexLabel = IndexLabel;
                task.ExLabel = ExLabel;
            }

            var result = ChildItems.Where(x => x.IsSelected)
                .All(m =>
                    {
                        // Each child writes into its own fresh string so one child's message never
                        // leaks into the next.
                        var tempmsg = "";
                        var ret = m.CanAnalyze(ref tempmsg);
                        if (!msglist.Contains(tempmsg))
                        {
                            msglist.Add(tempmsg);
                        }

                        return ret;
                    });

            var sb = new StringBuilder();
            msglist.ForEach(s => { sb.AppendLine(s); });
            msg = sb.ToString();
            return result;
        }


        /// <summary>
        /// Clears TempDataList and creates a new cancellation source on every call, so a cancel
        /// from an earlier run does not carry over. Inputs are copied into the children in
        /// parallel; each lambda only changes the one child it is given.
        /// </summary>
        public override void PrepareAnalyze()
        {
            TempDataList.Clear();
            _cts = new CancellationTokenSource();
            _logger.WriteLog(Name, string.Format("Call PrepareAnalyze()"));
            ChildItems.Where(x => x.IsSelected).AsParallel().ForAll(x =>
            {
                foreach (var data in InputDataList)
                {
                    if (!x.InputDataList.Any(d => d.Key == data.Key))
                    {
                        x.InputDataList.Add(data.Key, data.Value);
                    }
                }

                x.IndexLabel = IndexLabel;
                x.ExLabel = ExLabel;
            });
            CallbackStatus(StartEvt, CreateStatusChangedEvent(NotifyType.Start, SizCaAnalyzeStatus.NotExecute,
                "Start calculation"));
            // The labelled tables from AddLabel are stored under their own Id, and the children's
            // copies below use the same keys.
            foreach (var data in AddLabel(InputDataList.Values))
            {
                TempDataList.Add(data.Id, data);
            }

            // Cancellation is checked only here, between labelling and the per-child copying.
            if (!_cts.IsCancellationRequested)
            {
                // Every selected child gets its own temporary CSV copy of every labelled table, so
                // children running in parallel never share one file. For example, 2 children and 3
                // inputs give 6 copies.
                ChildItems.Where(x => x.IsSelected).AsParallel()
                    .ForAll(x =>
                        {
                            x.TempDataList.Clear();
                            foreach (var data in TempDataList)
                            {
                                string tempfilepath = SizCaWorkSpace.CreateTempFileName(".csv");
                                try
                                {
                                    // A copy failure is rethrown; PLINQ's ForAll reports it to the
                                    // caller wrapped in an AggregateException.
                                    File.Copy(data.Value.FullFilePath, tempfilepath);
                                }
                                catch
                                {
                                    //コピーできない入力は解析できないため呼び出し元に伝える
                                    throw;
                                }

                                var d = new SizCaDataTable();
                                d.FullFilePath = tempfilepath;
                                var msg = "";
                                // The read message is not checked; the table is added however
                                // ReadFile ends.
                                d.ReadFile(ref msg);
                                // The fresh table only knows its path, so Id, data type and
                                // sampling rate are taken from the source table.
                                d.Id = data.Key;
                                d.RawDataType = data.Value.RawDataType;
                                d.SamplingRate = data.Value.SamplingRate;
                                x.TempDataList.Add(data.Key, d);
                            }

                            x.IndexLabel = IndexLabel;
                            x.ExLabel = ExLabel;
                        }
                    );
            }
        }


        /// <summary>
        /// Each selected child prepares and then runs itself in parallel. Its start, update and end
        /// events all go to the group's UpdateEvt, so the group raises StartEvt and EndEvt only
        /// once for the whole run. ForAll blocks until every child returns, so the end event and
        /// the temp cleanup come after all children finish.
        /// </summary>
        public override void Analyze()
        {
            _logger.WriteLog(Name, string.Format("Call Analyze()"));
            ChildItems.Where(x => x.IsSelected).AsParallel().ForAll(m =>
            {
                // The token is checked only before a child starts; a child that is already running
                // is stopped only through AnalyzeCancel.
                if (m.IsSelected && !_cts.IsCancellationRequested)
                {
                    m.StartEvt = (s) => UpdateEvt?.Invoke(s);
                    m.UpdateEvt = (s) => UpdateEvt?.Invoke(s);
                    m.EndEvt = (s) => UpdateEvt?.Invoke(s);
                    m.ExceptionEvt = (s) => ExceptionEvt?.Invoke(s);
                    m.PrepareAnalyze();
                    m.Analyze();
                }
            });

            CallbackStatus(EndEvt, CreateStatusChangedEvent(NotifyType.End, SizCaAnalyzeStatus.Executed,
                "End calculation"));
            ClearTempDataList();
        }


        /// <summary>
        /// Looks at all children, not just selected ones. Order of precedence: all NotExecute, then
        /// any Executing, then Fail, then Canceled, else Success. For example, one Fail and one
        /// Executing gives Executing; one Success and one NotExecute gives Success; an empty list
        /// gives NotExecute.
        /// </summary>
        public override SizCaAnalyzeStatus GetAnalyzeStatus()
        {
            if (ChildItems.All(m => m.GetAnalyzeStatus() == SizCaAnalyzeStatus.NotExecute))
            {
                return SizCaAnalyzeStatus.NotExecute;
            }

            if (ChildItems.Any(m => m.GetAnalyzeStatus() == SizCaAnalyzeStatus.Executing))
            {
                return SizCaAnalyzeStatus.Executing;
            }

            if (ChildItems.Any(m => m.GetAnalyzeStatus() == SizCaAnalyzeStatus.Fail))
            {
                return SizCaAnalyzeStatus.Fail;
            }

            if (ChildItems.Any(m => m.GetAnalyzeStatus() == SizCaAnalyzeStatus.Canceled))
            {
                return SizCaAnalyzeStatus.Canceled;
            }

            return SizCaAnalyzeStatus.Success;
        }


        public override void AnalyzeCancel()
        {
            // _cts exists only after PrepareAnalyze has run; cancelling still reaches every child.
            if (_cts != null)
            {
                _cts.Cancel();
            }

            ChildItems.ForEach(m => { m.AnalyzeCancel(); });
        }


        public override bool ImportModel(string path)
        {
            ClearInputDataList();
            ClearResultDataList();

            // Reads the same {Id}.txt that WriteVersionInfo writes; the parse result is ignored.
            var versionfile = $@"{path}{Path.DirectorySeparatorChar}{Id}.txt";
            this.ReadVersionInfo(versionfile);

            var filepath = $@"{path}{Path.DirectorySeparatorChar}{INPUTFILELISTNAME}";
            var fileinfolist = new XmlReader().Read<List<SizCaFileInfo>>(filepath);
            if (fileinfolist != null && fileinfolist.Any())
            {
                foreach (var fileinfo in fileinfolist)
                {
                    var dt = SizCaFileInfoExtensions.CreateDataTable(fileinfo);
                    InputDataList.Add(dt.Id, dt);
                }

                // The first input's rate goes through the TrainingRate setter and so reaches every
                // child; if that fails, the current rate stays.
                try
                {
                    TrainingRate = InputDataList.First().Value.TrainingRate;
                }
                catch
                {
                }
            }

            // A child whose subfolder is missing is left as it is rather than cleared further.
            ChildItems.ForEach(m =>
            {
                var childpath = $@"{path}{Path.DirectorySeparatorChar}{m.Id.ToString()}";
                if (Directory.Exists(childpath))
                {
                    m.ImportModel(childpath);
                }
            });
            return true;
        }


        public override bool ExportModel(string path)
        {
            var exported = true;
            try
            {
                // The Guid is appended straight to the root path, with no separator added here.
                var tmpdir = WorkDirectoryConfig.GetSizCaRootDir() + Guid.NewGuid().ToString();
                Directory.CreateDirectory(tmpdir);
                WriteVersionInfo(tmpdir);

                // FileName holds the full source path, which CreateDataTable later reads back when
                // importing.
                var fileinfolist = InputDataList.Select(x => new SizCaFileInfo()
                {
                    Id = x.Value.Id,
                    FileName = x.Value.FullFilePath,
                    RawDataType = x.Value.RawDataType,
                    SamplingRate = x.Value.SamplingRate,
                    TrainingRate = x.Value.TrainingRate
                });
                // No input list file is written when the group has no inputs; ImportModel then
                // leaves InputDataList empty.
                if (fileinfolist.Any())
                {
                    var inputfilepath = $@"{tmpdir}{Path.DirectorySeparatorChar}{INPUTFILELISTNAME}";
                    new XmlWriter().Write(inputfilepath, fileinfolist.ToList());
                }

                ChildItems.ForEach(m =>
                {
                    var childpath = $@"{tmpdir}{Path.DirectorySeparatorChar}{m.Id.ToString()}";
                    Directory.CreateDirectory(childpath);
                    // All children are exported even after one fails; the &= makes the overall
                    // result false if any child returns false.
                    exported &= m.ExportModel(childpath);
                });

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // The folder's contents sit at the root of the zip, with no base folder entry, and
                // an existing file at path was deleted first.
                System.IO.Compression.ZipFile.CreateFromDirectory(
                    tmpdir, path, System.IO.Compression.CompressionLevel.NoCompression, false);

                if (Directory.Exists(tmpdir))
                {
                    Directory.Delete(tmpdir, true);
                }
            }
            catch
            {
                return false;
            }

            return exported;
        }

        public bool ReadVersionInfo(string filepath)
        {
            bool result = false;
            using (var reader = new StreamReader(filepath))
            {
                // If the first line is not a number, TryParse sets _version to 0 and this returns
                // false.
                result = int.TryParse(reader.ReadLine(), out _version);
            }

            return result;
        }

        public void WriteVersionInfo(string dirpath)
        {
            using (var writer = new StreamWriter($@"{dirpath}{Path.DirectorySeparatorChar}{Id}.txt"))
            {
                writer.WriteLine(_version);
            }
        }


        /// <summary>
        /// A group has no estimation data of its own, so it reports both export calls as
        /// unsupported.
        /// </summary>
        public override bool Export2EstimationData(ExportTypes type, string saveFilePath)
        {
            return false;
        }

        public override bool IsSupportExport2EstimationData(ExportTypes type)
        {
            return false;
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
