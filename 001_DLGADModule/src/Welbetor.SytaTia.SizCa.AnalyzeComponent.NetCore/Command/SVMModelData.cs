/*
 * Holds one SVM training run's file paths, argument arrays and read-back results, and runs it
 * either in-process or through external executables. Train runs training and then, only if
 * training succeeded, evaluation. CalAccuracy must come after Train: it loads the support-vector
 * count and the accuracy. In-process runs pass the model and the evaluation output as strings
 * through the public TrainDataSet and OutDataSet fields. Other runs read them back from
 * ModelFileName and EvaluatedFileName. SVMModelDataOutput.WriteFile uses IsSuccess to pick which
 * runs to list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;

using Welbetor.SytaTia.ML.Tools.SVMTrain.NetCore;
using Welbetor.SytaTia.ML.Tools.SVMEvaluate.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command
{
    public class SVMModelData
    {
        public SVMModelData()
        {
            // A value of -1 means not yet read, so a run whose model or evaluated file is missing
            // keeps -1 here.
            this.nSV = -1;
            this.Accuracy = -1;
        }

        //結果ファイル読み込み
        public bool IsSuccess { get; set; }
        public string TrainFileName { get; set; }
        public string ModelFileName { get; set; }
        public string EvaluatedFileName { get; set; }


        //モデルファイル読み込み結果
        public string SVMType { get; set; }
        public string KernelType { get; set; }
        public double C { get; set; }
        public double Gamma { get; set; }
        public double Nu { get; set; }
        public double Eps { get; set; }
        public double Coef { get; set; }
        public int Degree { get; set; }
        public int nSV { get; set; }
        public double Accuracy { get; set; }
        public SVMModelFileProperty Property { get; set; }

        /// <summary>
        /// Loads the model property XML and takes the support-vector count from the NSVSTR child
        /// under the HYPERPARAMPROPERTY node. A missing model file only sets IsSuccess to false and
        /// leaves nSV at -1.
        /// </summary>
        public void ReadModel()
        {
            if (File.Exists(this.ModelFileName))
            {
                this.Property = new XmlReader().Read<SVMModelFileProperty>(this.ModelFileName);
                this.IsSuccess = true;
                // If the HYPERPARAMPROPERTY node is absent, nSVStr is null and Convert.ToInt32
                // turns it into 0.
                string nSVStr = this.Property.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.HYPERPARAMPROPERTY)?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.NSVSTR).Value;
                this.nSV = Convert.ToInt32(nSVStr);
            }
            else
            {
                this.IsSuccess = false;
            }
        }

        /// <summary>
        /// Fills nSV and Accuracy after Train. comparefileName, indexLabel and exLabel go unchanged
        /// to SVMOutput.Compare, which works out the accuracy taken here.
        /// </summary>
        public void CalAccuracy(string comparefileName, string indexLabel, string exLabel, bool isDllExecute)
        {
            // In-process mode reads nothing from disk, so TrainDataSet and OutDataSet must already
            // hold the strings that Train produced in the same mode.
            if (isDllExecute)
            {
                this.IsSuccess = true;
                this.Property = new XmlReader().ReadMemory<SVMModelFileProperty>(TrainDataSet);
                string nSVStr = this.Property.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.HYPERPARAMPROPERTY)?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.NSVSTR).Value;
                this.nSV = Convert.ToInt32(nSVStr);
                SVMOutput output = new SVMOutput();
                output.ReadMemory(OutDataSet);
                output.Compare(comparefileName, indexLabel, exLabel);
                this.Accuracy = output.Accuracy;
            }
            else
            {
                if (File.Exists(this.ModelFileName))
                {
                    this.Property = new XmlReader().Read<SVMModelFileProperty>(this.ModelFileName);
                    this.IsSuccess = true;
                    string nSVStr = this.Property.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.HYPERPARAMPROPERTY)?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.NSVSTR).Value;
                    this.nSV = Convert.ToInt32(nSVStr);
                }
                else
                {
                    this.IsSuccess = false;
                }

                // IsSuccess ends true only when both the model file and the evaluated file exist.
                // A missing model clears it above, and a present evaluated file does not set it
                // back.
                SVMOutput output = new SVMOutput();
                if (File.Exists(this.EvaluatedFileName))
                {
                    output.FileName = this.EvaluatedFileName;
                    output.Read();
                    output.Compare(comparefileName, indexLabel, exLabel);
                    this.Accuracy = output.Accuracy;
                }
                else
                {
                    this.IsSuccess = false;
                }
            }
        }

        /// <summary>
        /// Argument arrays for the training and evaluation steps. Train also parses EvaArgs itself
        /// to find the -evafile path.
        /// </summary>
        public string[] TrainArgs { get; set; }
        public string[] EvaArgs { get; set; }
        // インメモリ
        // トレーニングデータセット
        public string TrainDataSet;
        // 予測データセット
        public string OutDataSet;

        /// <summary>
        /// Builds a parser that knows the -evafile, -modelfile and -out keys. Train uses it to pull
        /// the evaluation data path out of EvaArgs.
        /// </summary>
        private static CmdLine GetCmdLine()
        {
            string[] arraysKey = { "-evafile", "-modelfile", "-out" };
            return CmdLineFactory.GetCmdLineInstance(arraysKey, null);
        }

        /// <summary>
        /// Trains and then evaluates. Each line of the external tools' standard output goes to
        /// UpdateEvt, which may be null. The in-process branch sends nothing to UpdateEvt.
        /// </summary>
        public void Train(Action<string> UpdateEvt, bool isDllExecute)
        {
            if (isDllExecute)
            {
                //学習
                {
                    // Exec returns the model through the ref field TrainDataSet. The evaluation
                    // below and CalAccuracy then read that string instead of a model file.
                    int result = Welbetor.SytaTia.ML.Tools.SVMTrain.NetCore.Program.Exec(this.TrainArgs, ref this.TrainDataSet);

                    //予測
                    if (result == 0)
                    {
                        // Evaluation runs only when training returns 0, so a failed training
                        // leaves OutDataSet unchanged.
                        CmdLine cmdLine = GetCmdLine();
                        cmdLine.ParseCmdLine(this.EvaArgs);
                        SizCaDataTable sizCaDataTable = new SizCaDataTable
                        {
                            FullFilePath = cmdLine.Result["-evafile"]
                        };
                        string strreadError = "";
                        sizCaDataTable.ReadFile(ref strreadError);
                        var program = new Welbetor.SytaTia.ML.Tools.SVMEvaluate.NetCore.Program();
                        // The evaluation data loaded from the -evafile path is handed over as
                        // data, together with the model string. The prediction result is written
                        // into OutDataSet.
                        program.ExecuteStrForTrain(this.EvaArgs, sizCaDataTable.GetData(), this.TrainDataSet, ref this.OutDataSet);
                    }
                }

            }
            else
            {
                //学習
                var psi = new ProcessStartInfo
                {
                    FileName = "Welbetor.SytaTia.ML.Tools.YOKTrain.NetCore.exe",
                    WorkingDirectory = WorkDirectoryConfig.GetSizCaRootDir(),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                // ArgumentList passes each array element as its own argument, so values containing
                // spaces need no quoting.
                foreach (var a in TrainArgs) psi.ArgumentList.Add(a);
                var process = new Process { StartInfo = psi };
                // A null Data marks the end of the output stream and is not forwarded.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        UpdateEvt?.Invoke(e.Data);
                    }
                };
                process.Start();
                // Asynchronous reading may only begin after Start. WaitForExit without a timeout
                // also waits until the redirected output has been fully delivered, so every
                // progress line arrives before the next step.
                process.BeginOutputReadLine();
                process.WaitForExit();

                //予測
                if (process.ExitCode == 0)
                {
                    // Evaluation runs only when the training process exits with 0, under its own
                    // Process and output handler.
                    psi = new ProcessStartInfo
                    {
                        FileName = "Welbetor.SytaTia.ML.Tools.YOKEvaluate.NetCore.exe",
                        WorkingDirectory = WorkDirectoryConfig.GetSizCaRootDir(),
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    };
                    foreach (var a in EvaArgs) psi.ArgumentList.Add(a);
                    process = new Process { StartInfo = psi };
                    process.OutputDataReceived += (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            UpdateEvt?.Invoke(e.Data);
                        }
                    };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.WaitForExit();
                }
            }
        }
    }
}
