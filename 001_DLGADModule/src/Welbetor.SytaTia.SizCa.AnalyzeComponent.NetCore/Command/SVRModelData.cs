/*
 * Holds one SVR training run's paths, argument arrays and results, and runs training followed by
 * two evaluation passes, either in-process or through external executables. Train runs the steps
 * in order, each only when the step before it succeeded: training with TrainArgs, evaluation with
 * EvaArgs, then a second evaluation with EvaTestArgs. Afterwards CalAccuracy always reads from
 * disk. It takes the support-vector count from ModelFileName and the accuracy from the second
 * pass's output in EvaluatedTestFileName. SVRModelDataOutput uses IsSuccess to choose which runs
 * to list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;
using Welbetor.SytaTia.ML.Tools.SVREvaluate.NetCore;
using Welbetor.SytaTia.ML.Tools.SVRTrain.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command
{
    public class SVRModelData
    {
        public SVRModelData()
        {
            // -1 stays in nSV and Accuracy when the matching file is missing.
            this.nSV = -1;
            this.Accuracy = -1;
        }

        //結果ファイル読み込み
        public bool IsSuccess { get; set; }
        public string TrainFileName { get; set; }
        public string ModelFileName { get; set; }
        public string EvaluatedFileName { get; set; }
        public string EvaluatedTestFileName { get; set; }


        //モデルファイル読み込み結果
        public string SVMType { get; set; }
        public string KernelType { get; set; }
        public int nSV { get; set; }
        public double Accuracy { get; set; }
        public SVMModelFileProperty Property { get; set; }

        public int id=0;

        //結果ファイル算出結果
        public double C { get; set; }
        public double Gamma { get; set; }
        public double Nu { get; set; }
        public double Eps { get; set; }
        public double Coef { get; set; }
        public int Degree { get; set; }

        /// <summary>
        /// IsSuccess ends true only when both ModelFileName and EvaluatedTestFileName exist.
        /// EvaluatedFileName, the first evaluation's output, is not read here.
        /// </summary>
        public void CalAccuracy(string comparefileName, string indexLabel, string exLabel)
        {
            if (File.Exists(this.ModelFileName))
            {
                this.Property = new XmlReader().Read<SVMModelFileProperty>(this.ModelFileName);
                this.IsSuccess = true;
                // A missing HYPERPARAMPROPERTY node gives a null string, which Convert.ToInt32
                // turns into 0.
                string nSVStr = this.Property.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.HYPERPARAMPROPERTY)?.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.NSVSTR).Value;
                this.nSV = Convert.ToInt32(nSVStr);
            }
            else
            {
                this.IsSuccess = false;
            }

            SVROutput output = new SVROutput();
            if (File.Exists(this.EvaluatedTestFileName))
            {
                output.FileName = this.EvaluatedTestFileName;
                output.Read();
                // comparefileName, indexLabel and exLabel go unchanged to SVROutput.Compare, which
                // works out the Accuracy taken here.
                output.Compare(comparefileName, indexLabel, exLabel);
                this.Accuracy = output.Accuracy;
            }
            else
            {
                this.IsSuccess = false;
            }
        }

        public string[] TrainArgs { get; set; }
        public string[] EvaArgs { get; set; }
        public string[] EvaTestArgs { get; set; }

        /// <summary>
        /// Unlike SVMModelData.Train, the in-process branch calls each tool's Main and exchanges
        /// all data through the files named in the argument arrays. Only the external-process
        /// branch sends output lines to UpdateEvt.
        /// </summary>
        public void Train(Action<string> UpdateEvt, bool isDllExecute)
        {
            if (isDllExecute)
            {
                //学習
                {
                    int result = Welbetor.SytaTia.ML.Tools.SVRTrain.NetCore.Program.Main(this.TrainArgs);

                    //予測
                    if (result == 0)
                    {
                        // result is reused, so a failed training skips both evaluations. With a
                        // nonzero training code, the second check below still sees that code.
                        result = Welbetor.SytaTia.ML.Tools.SVREvaluate.NetCore.Program.Main(this.EvaArgs);

                    }
                    if (result == 0)
                    {
                        // The test pass runs only when the evaluation returned 0, and its own
                        // return value is not kept.
                        Welbetor.SytaTia.ML.Tools.SVREvaluate.NetCore.Program.Main(this.EvaTestArgs);

                    }
                }

            }
            else
            {
                //学習
                var psi = new ProcessStartInfo();
                psi.FileName = "Welbetor.SytaTia.ML.Tools.YKSTrain.NetCore.exe";
                psi.WorkingDirectory = WorkDirectoryConfig.GetSizCaRootDir();
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                // Each array element is passed as a separate argument through ArgumentList.
                foreach (var a in TrainArgs) psi.ArgumentList.Add(a);

                var process = new Process { StartInfo = psi };
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        UpdateEvt?.Invoke(e.Data);
                    }
                };
                process.Start();
                process.BeginOutputReadLine();
                // Output is read asynchronously once started. WaitForExit without a timeout also
                // waits for the redirected output to drain, so every line reaches UpdateEvt before
                // the next step.
                process.WaitForExit();

                //予測
                if (process.ExitCode == 0)
                {
                    psi = new ProcessStartInfo();
                    psi.FileName = "Welbetor.SytaTia.ML.Tools.YKSEvaluate.NetCore.exe";
                    psi.WorkingDirectory = WorkDirectoryConfig.GetSizCaRootDir();
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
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

                    // The test evaluation starts the same executable as the evaluation above with
                    // EvaTestArgs instead. It runs only when that evaluation exited with 0.
                    if (process.ExitCode == 0)
                    {
                        psi = new ProcessStartInfo();
                        psi.FileName = "Welbetor.SytaTia.ML.Tools.YKSEvaluate.NetCore.exe";
                        psi.WorkingDirectory = WorkDirectoryConfig.GetSizCaRootDir();
                        psi.CreateNoWindow = true;
                        psi.UseShellExecute = false;
                        psi.RedirectStandardOutput = true;
                        foreach (var a in EvaTestArgs) psi.ArgumentList.Add(a);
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
}
