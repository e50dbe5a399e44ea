namespace Welbetor.SytaTia.ML.GA10.AnomalyDetector
{
    /// <summary>
    ///  Data class of Anomaly detection.
    /// </summary>
    /// <remarks>
    ///  The caller need to set data path, model path, model type,
    ///  execution mode etc according to the command arguments.
    ///  ActionType is mandatory.
    ///  If ActionType is Train, TrainingSetPath, ModelPath parameter is mandatory.
    ///  also need to set the hyper parameters optionally.
    ///  If ActionTypes is Evaluate, ModelPath, EvaluationResultPath parameter is mandatory.
    /// </remarks>
    public class AnomalyDetector
    {
        /// <summary>
        /// Used when row_size is absent or not a valid uint.
        /// </summary>
        private readonly uint defaultMinRowSize = 100;

        /// <summary>
        /// DLL/EXE main entry.
        /// </summary>
        /// <param name="args">Parameter list.</param>
        /// <returns>0: Normal end, -1>: argument check error, -2: Invalid action type, <-2: exception</returns>
        public static int Main(string[] args)
        {
            // Number parsing and formatting on this thread then no longer depend on the machine's
            // locale.
            System.Threading.Thread.CurrentThread.CurrentCulture =
                System.Globalization.CultureInfo.InvariantCulture;

            AnomalyDetector ano = new AnomalyDetector();

            if (!ano.CheckArgs(args))
                return -1;

            switch (ano.ActionType)
            {
                case ActionTypes.Train:
                    // It is erased at the end of teaching
                    ML.Tools.FileIO.NetCore.WorkDirectoryConfig.IsDeleteTempFiles = true;
                    string workTrainingSetPath = ML.Tools.FileIO.NetCore.WorkDirectoryConfig.GetSizCaRootDir()
                                                  + System.Guid.NewGuid().ToString() + ".csv";
                    // Outliers are written to a GUID-named work CSV, so concurrent runs do not
                    // share a file. "Time" is passed as the index column.
                    Welbetor.SytaTia.ML.Tools.RemoveOutliers.NetCore.Program.Main(
                        new string[] { "-in", ano.TrainingSetPath,
                                            "-out", workTrainingSetPath, "-index", "Time"});
                    SizCa.AnalyzeComponent.NetCore.SizCaDataTable trainingDt
                        = new SizCa.AnalyzeComponent.NetCore.SizCaDataTable
                        {
                            FullFilePath = workTrainingSetPath
                        };
                    string errMsg = "";
                    trainingDt.ReadFile(ref errMsg);

                    int resultTrain = -1;
                    // The cleaned file is used only when it keeps more than MinRowSize rows;
                    // otherwise training falls back to the raw file. With the default of 100, a
                    // cleaned file of exactly 100 rows still trains on the raw data.
                    if (trainingDt.RowCnt > ano.MinRowSize)
                    {
                        resultTrain = Sushi.AI.TrainEngine.NetCore.Program.Main(
                            new string[] { workTrainingSetPath, ano.ModelPath });
                    }
                    else
                    {
                        resultTrain = Sushi.AI.TrainEngine.NetCore.Program.Main(
                            new string[] { ano.TrainingSetPath, ano.ModelPath });
                    }
                    // The work file is removed whichever file was used for training.
                    if (System.IO.File.Exists(workTrainingSetPath))
                        System.IO.File.Delete(workTrainingSetPath);
                    return resultTrain;

                case ActionTypes.Evaluate:
                    Sushi.AI.EvaluateEngine.NetCore.EvaluateEngine evaluateEngine
                        = Sushi.AI.EvaluateEngine.NetCore.EvaluateEngine.CreateInstance();
                    // It is erased at the end of evaluation
                    ML.Tools.FileIO.NetCore.WorkDirectoryConfig.IsDeleteTempFiles = true;
                    SizCa.AnalyzeComponent.NetCore.SizCaTaskComposite sizCaComposite
                        = evaluateEngine.LoadProject(ano.ModelPath, false);
                    int resultEvaluate
                        = evaluateEngine.Evaluate(sizCaComposite, ano.TestSetPath, ano.EvaluationResultPath);
                    evaluateEngine.Dispose();
                    return resultEvaluate;

                default:
                    // This is reached when a numeric type value outside the enum passes CheckArgs.
                    return -2;
            }
        }

        /// <summary>
        /// DLL/EXE main entry. non-static version.
        /// </summary>
        /// <param name="args">Parameter list.</param>
        /// <returns>0: Normal end, -1>: argument check error, -2: Invalid action type, <-2: exception</returns>
        public int DllMain(string[] args)
        {
            // Same flow as Main, but the calling thread's culture is left unchanged.
            if (!CheckArgs(args))
                return -1;
            switch (ActionType)
            {
                case ActionTypes.Train:
                    // It is erased at the end of teaching
                    ML.Tools.FileIO.NetCore.WorkDirectoryConfig.IsDeleteTempFiles = true;
                    string workTrainingSetPath = ML.Tools.FileIO.NetCore.WorkDirectoryConfig.GetSizCaRootDir()
                                                  + System.Guid.NewGuid().ToString() + ".csv";
                    Welbetor.SytaTia.ML.Tools.RemoveOutliers.NetCore.Program.Main(
                        new string[] { "-in", TrainingSetPath,
                                            "-out", workTrainingSetPath, "-index", "Time"});
                    SizCa.AnalyzeComponent.NetCore.SizCaDataTable trainingDt
                        = new SizCa.AnalyzeComponent.NetCore.SizCaDataTable
                        {
                            FullFilePath = workTrainingSetPath
                        };
                    string errMsg = "";
                    trainingDt.ReadFile(ref errMsg);

                    int resultTrain = -1;
                    // Same threshold as in Main: strictly more than MinRowSize cleaned rows, or
                    // the raw TrainingSetPath is used.
                    if (trainingDt.RowCnt > MinRowSize)
                    {
                        resultTrain = Sushi.AI.TrainEngine.NetCore.Program.Main(
                            new string[] { workTrainingSetPath, ModelPath });
                    }
                    else
                    {
                        resultTrain = Sushi.AI.TrainEngine.NetCore.Program.Main(
                            new string[] { TrainingSetPath, ModelPath });
                    }
                    if (System.IO.File.Exists(workTrainingSetPath))
                        System.IO.File.Delete(workTrainingSetPath);
                    return resultTrain;

                case ActionTypes.Evaluate:
                    Sushi.AI.EvaluateEngine.NetCore.EvaluateEngine evaluateEngine
                        = Sushi.AI.EvaluateEngine.NetCore.EvaluateEngine.CreateInstance();
                    // It is erased at the end of evaluation
                    ML.Tools.FileIO.NetCore.WorkDirectoryConfig.IsDeleteTempFiles = true;
                    SizCa.AnalyzeComponent.NetCore.SizCaTaskComposite sizCaComposite
                        = evaluateEngine.LoadProject(ModelPath, false);
                    int resultEvaluate
                        = evaluateEngine.Evaluate(sizCaComposite, TestSetPath, EvaluationResultPath);
                    evaluateEngine.Dispose();
                    return resultEvaluate;

                default:
                    break;
            }
            // Reached for undefined numeric action types, as in Main.
            return -2;
        }

        /// <summary>
        ///  Analyzes execution arguments and sets it to member variables.
        /// </summary>
        /// <param name="args">Execution arguments.</param>
        /// <returns>True: success, false: fail</returns>
        private bool CheckArgs(string[] args)
        {
            // Only arguments with exactly one '=' are kept, so "model=a=b" and bare flags are
            // silently dropped. Keys are case-sensitive, and a repeated key makes ToDictionary
            // throw.
            Dictionary<string, string> parameters = args
                .Select(arg => arg.Split('='))
                .Where(s => s.Length == 2)
                .ToDictionary(v => v[0], v => v[1]);

            string strType = parameters.TryGetValue("type", out strType) ? strType : null;
            // A missing type leaves None. Names are matched case-sensitively, but numeric strings
            // also parse, so "type=1" means Train and "type=5" becomes an undefined value that
            // passes the checks below.
            ActionType = Enum.TryParse(strType, out ActionTypes outActionType) ? outActionType : ActionTypes.None;
            ModelPath = parameters.TryGetValue("model", out string outModelPath) ? outModelPath : null;
            TrainingSetPath = parameters.TryGetValue("train", out string outTrainingSetPath) ? outTrainingSetPath : null;
            TestSetPath = parameters.TryGetValue("evaluate", out string outTestSetPath) ? outTestSetPath : null;
            EvaluationResultPath = parameters.TryGetValue("result", out string outEvaluationResultPath) ? outEvaluationResultPath : null;
            string strMinRowSize = parameters.TryGetValue("row_size", out strMinRowSize) ? strMinRowSize : null;
            // A missing, negative or non-numeric row_size falls back to defaultMinRowSize.
            MinRowSize = uint.TryParse(strMinRowSize, out uint outMinRowSize) ? outMinRowSize : defaultMinRowSize;

            if (ActionType == ActionTypes.None)
            {
                return false;
            }
            if (ActionType == ActionTypes.Train)
            {
                if ((ModelPath is null)
                    || (TrainingSetPath is null))
                {
                    return false;
                }
            }
            if (ActionType == ActionTypes.Evaluate)
            {
                // note: TestSetPath may be null, executed at the GUI side
                if ((ModelPath is null)
                    || (EvaluationResultPath is null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Training or prediction mode.
        /// </summary>
        /// <remarks>
        /// If it is set to Train, it is teaching.
        /// If it is set to Evaluate, it is model prediction.
        /// </remarks>
        public ActionTypes ActionType { get; set; }

        /// <summary>
        /// The save/read path of the model.
        /// </summary>
        /// <remarks>
        /// Specify the output destination path of the model file in training.
        /// It specifies the model data readback path for both of model addition and estimation.
        /// </remarks>
        public string ModelPath { get; set; }

        /// <summary>
        /// The training data path.
        /// </summary>
        /// <remarks>
        /// CSV file path of training data used for teaching/adding.
        /// Only used at the time of teaching/additional teaching, specify the CSV file for training data
        /// </remarks>
        public string TrainingSetPath { get; set; }

        /// <summary>
        /// CSV file path of test data.
        /// </summary>
        /// <remarks>
        /// Specify the CSV file path of the test data to be checked against the training data.
        /// </remarks>
        public string TestSetPath { get; set; }

        /// <summary>
        /// Output destination path for inference results
        /// </summary>
        /// <remarks>
        /// CSV file path of inference results storage destination.
        /// </remarks>
        public string EvaluationResultPath { get; set; }

        /// <summary>
        /// MinRowSize
        /// </summary>
        public uint MinRowSize { get; set; }
    }

    /// <summary>
    /// Internal code of action execution
    /// </summary>
    public enum ActionTypes
    {
        /// <summary>
        /// Fallback for an unparsable type; CheckArgs rejects it, so Main returns -1.
        /// </summary>
        None = 0,
        Train = 1,
        Evaluate = 2
    };
}
