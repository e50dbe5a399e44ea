/*
 * Trains linear epsilon-SVR models over a grid of C and epsilon values and keeps the best one.
 * DoWork reads the training CSV and splits it into either one train/test pair or
 * ConstParam.FoldNum folds. It builds one SVRModelData per grid point per split, trains them in
 * parallel, scores each on its test file, and passes the winner and OutputFileName to
 * CopyModelFile. InputFileName and TestFileName are shared state: the split methods overwrite them
 * and CreateSearchItem reads them, so they must be set first. ImportProperty and ExportProperty
 * move the property XML and model text file in and out of a directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command.Train;

public class ProcCmd_SVRTrainLinear : ProcCmd
{
    /// <summary>
    /// Holdout scores each candidate on one random split; NCrossValidation scores it on every fold
    /// and averages the results.
    /// </summary>
    public enum ValidationType
    {
        Holdout,
        NCrossValidation
    }

    /// <summary>
    /// Every candidate from every split is kept here, so the results CSV lists them all and their
    /// files can be deleted together.
    /// </summary>
    private List<SVRModelData> _executeitems;

    public ProcCmd_SVRTrainLinear()
    {
        Version = "1.0.0.0";
        ExeName = "Welbetor.SytaTia.ML.Tools.TELRITROTrain.NetCore.exe";
        CmdType = CommandType.SVRTrainLinear;
        _executeitems = new List<SVRModelData>();
    }

    public ValidationType ValiType { get; set; }

    public override ReturnCode DoWork(bool isDllExecute = false)
    {
        // A new token source is created for each run; the cancellation checks in DoWork and
        // GridSearch read it.
        _cts = new CancellationTokenSource();
        Status = SizCaAnalyzeStatus.Executing;
        ReturnCode result = ReturnCode.UnknownError;
        try
        {
            _executeitems = new List<SVRModelData>();
            CSVReader csvReader = new CSVReader();
            DSDataTable trainlist = csvReader.ReadDSDataTable(InputFileName);
            IEnumerable<string> targetvalues = trainlist.GetColumnValue(ExLabel);
            // Example: targets ranging from 2 to 52 give a step of 5, so the epsilon grid below is
            // 0.5, 0.25 and 0.05. Five C values times three epsilons make 15 candidates per split.
            double step = Math.Abs(targetvalues.Max(v => double.Parse(v)) - targetvalues.Min(v => double.Parse(v))) * 0.1;
            if (ValiType == ValidationType.Holdout)
            {
                // This must run before CreateSearchItem, which copies InputFileName into each
                // candidate's training file and builds EvaTestArgs from TestFileName. trainlist
                // was read first because this call replaces InputFileName with a temporary split
                // file.
                CreateDataSetForRegression(trainlist);
                double[] epsilonlist = new[] { 0.1 * step, 0.05 * step, 0.01 * step };
                double[] clist = new[] { 1e-2, 1e-1, 1e0, 1e1, 1e2 };
                List<SVRModelData> parameters = CreateSearchItem(clist, epsilonlist);
                parameters.ForEach(item => _executeitems.Add(item));

                GridSearch(ref parameters, isDllExecute);

                // On cancellation UnknownError is returned, the finally block sets Status to
                // Canceled, and the results file is not written.
                if (_cts.IsCancellationRequested) return result;

                parameters.ForEach(x => x.CalAccuracy(TestFileName, IndexLabel, ExLabel));

                IEnumerable<SVRModelData> successmodels = from x in parameters where x.IsSuccess select x;
                // Lower Accuracy is treated as better; among successful candidates, the first one
                // in list order with the minimum is chosen.
                SVRModelData model = successmodels.FirstOrDefault(x => x.Accuracy == successmodels.Min(a => a.Accuracy));

                SVRModelDataOutput output = new SVRModelDataOutput();
                output.WriteFile($"{WorkspaceDir}{Path.DirectorySeparatorChar}gsresult_{System.Guid.NewGuid()}.csv", _executeitems);
                output.CopyModelFile(model, OutputFileName);
                output.DeleteFile(_executeitems);
                result = ReturnCode.Success;
            }
            else if (ValiType == ValidationType.NCrossValidation)
            {
                int validationNum = ConstParam.FoldNum;
                string[] inputfiles = new string[validationNum];
                string[] testfiles = new string[validationNum];
                CreateDataSetForCrossValidation(trainlist, ref inputfiles, ref testfiles, validationNum);

                double[] epsilonlist = new[] { 0.1 * step, 0.05 * step, 0.01 * step };
                double[] clist = new[] { 1e-2, 1e-1, 1e0, 1e1, 1e2 };
                List<SVRModelData>[] parameters = new List<SVRModelData>[validationNum];
                for (int j = 0; j < validationNum; j++)
                {
                    // Each fold's files are set before its candidates are built, so every
                    // candidate trains and is tested on that fold's split.
                    InputFileName = inputfiles[j];
                    TestFileName = testfiles[j];
                    parameters[j] = CreateSearchItem(clist, epsilonlist);
                    parameters[j].ForEach(item => _executeitems.Add(item));

                    GridSearch(ref parameters[j], isDllExecute);
                }

                List<RMSEList> rmse = new List<RMSEList>();

                if (_cts.IsCancellationRequested) return result;

                //モデル数 ex)5
                for (int j = 0; j < parameters[0].Count(); j++)
                {
                    // Candidate j has the same C and epsilon in every fold, because
                    // CreateSearchItem iterates the same grid in the same order each time. This
                    // groups one setting's results across the folds.
                    RMSEList param = new RMSEList(validationNum);
                    //交差検証分 ex)5
                    for (int k = 0; k < validationNum; k++)
                    {
                        parameters[k][j].CalAccuracy(testfiles[k], IndexLabel, ExLabel);
                        double rm = parameters[k][j].Accuracy;
                        bool isSuccess = parameters[k][j].IsSuccess;
                        SVRModelData model = parameters[k][j];
                        param.setModel(k, rm, isSuccess, model);
                    }
                    rmse.Add(param);
                }
                // Only settings that succeeded in every fold compete. The lowest average wins,
                // ties go to the earliest setting, and getModel on the winning RMSEList supplies
                // the model that is passed on.
                RMSEList[] successmodels = rmse.Where(x => x.allSuccess()).ToArray();
                int successCnt = successmodels.Count();
                double[] averageRMSE = new double[successCnt];
                for (int a = 0; a < successCnt; a++)
                {
                    averageRMSE[a] = successmodels[a].averageRMSE();
                }
                int index = Array.IndexOf(averageRMSE, averageRMSE.Min());
                SVRModelData param_m = successmodels[index].getModel();

                SVRModelDataOutput output = new SVRModelDataOutput();
                output.WriteFile($"{WorkspaceDir}{Path.DirectorySeparatorChar}gsresult_{System.Guid.NewGuid()}.csv", _executeitems);
                output.CopyModelFile(param_m, OutputFileName);
                output.DeleteFile(_executeitems);

                // The fold split files are removed after the results are written.
                for (int j = 0; j < validationNum; j++)
                {
                    File.Delete(inputfiles[j]);
                    File.Delete(testfiles[j]);
                }

                result = ReturnCode.Success;
            }
        }
        catch (Exception e)
        {
            // A failure sets Status to Fail before rethrowing; the finally block overrides Status
            // with Canceled whenever cancellation was requested.
            Status = SizCaAnalyzeStatus.Fail;
            throw e;
        }
        finally
        {
            if (_cts.IsCancellationRequested)
            {
                Status = SizCaAnalyzeStatus.Canceled;
            }
        }
        return result;
    }

    /// <summary>
    /// Copies the first .txt model in path into WorkspaceDir, then rewrites the first .xml property
    /// file so its model-path entry points at that copy. The rewritten file is saved in
    /// WorkspaceDir and becomes OutputFileName. A failed copy is ignored. OutputFileName stays
    /// unchanged when path does not exist or the XML lacks the model entry.
    /// </summary>
    public override void ImportProperty(string path)
    {
        if (Directory.Exists(path))
        {
            string prop = Directory.GetFiles(path, "*.xml").FirstOrDefault();
            string model = Directory.GetFiles(path, "*.txt").FirstOrDefault();

            if (!Directory.Exists(WorkspaceDir))
            {
                Directory.CreateDirectory(WorkspaceDir);
            }

            string copyprop = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(prop);
            string copymodel = WorkspaceDir + Path.DirectorySeparatorChar + Path.GetFileName(model);

            try
            {
                File.Copy(model, copymodel, true);
            }
            catch { }


            XmlReader reader = new XmlReader();
            SVMModelFileProperty root = reader.Read<SVMModelFileProperty>(prop);

            var proploadmodel = root.ChildItems.FirstOrDefault(p => p.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
            if (proploadmodel != null)
            {
                proploadmodel.Value = copymodel;

                XmlWriter writer = new XmlWriter();
                writer.Write(copyprop, root);
                OutputFileName = copyprop;
            }
        }
    }

    /// <summary>
    /// Copies OutputFileName and the .txt file with the same base name from the same directory into
    /// path, creating path if needed; copy errors are ignored. The result is the pair of files that
    /// ImportProperty reads back.
    /// </summary>
    public override void ExportProperty(string path)
    {
        if (File.Exists(OutputFileName))
        {
            string prop = Path.GetFileName(OutputFileName);
            string dir = Path.GetDirectoryName(OutputFileName);

            string copymodel = Path.GetFileNameWithoutExtension(prop) + ".txt";

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            try
            {
                File.Copy(OutputFileName, path + Path.DirectorySeparatorChar + prop, true);
                File.Copy(dir + Path.DirectorySeparatorChar + copymodel, path + Path.DirectorySeparatorChar + copymodel, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Trains the candidates concurrently with PLINQ; an exception from one candidate is swallowed
    /// so the others still run.
    /// </summary>
    private void GridSearch(ref List<SVRModelData> models, bool isDllExecute)
    {
        models.AsParallel().ForAll(item =>
        {
            try
            {
                item.Train(UpdateEvt, isDllExecute);

                if (_cts.IsCancellationRequested) return;
            }
            catch { }
        });
    }

    /// <summary>
    /// Builds one candidate per C and epsilon pair, with C in the outer loop, each with its own
    /// GUID-named train, model and evaluation files under WorkspaceDir. Gamma, Nu, Coef and Degree
    /// are fixed, and the training copy comes from the current InputFileName.
    /// </summary>
    private List<SVRModelData> CreateSearchItem(double[] clist, double[] epsilonlist)
    {
        List<SVRModelData> result = new List<SVRModelData>();

        foreach (double c in clist)
        {
            foreach (double eps in epsilonlist)
            {
                SVRModelData model = new SVRModelData
                {
                    TrainFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv",
                    ModelFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".xml",
                    SVMType = "EPSILON_SVR",
                    KernelType = "LINEAR",
                    C = c,
                    Gamma = 1.0,
                    Nu = 0.1,
                    Eps = eps,
                    Coef = 0.0,
                    Degree = 3,
                    EvaluatedFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv",
                    EvaluatedTestFileName = WorkspaceDir + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".csv",
                };

                model.TrainArgs = new[] { "-trainfile", model.TrainFileName, "-svmtype", model.SVMType, "-kernel", model.KernelType,
                    "-c", model.C.ToString(), "-gamma", model.Gamma.ToString(), "-nu", model.Nu.ToString(), "-eps", model.Eps.ToString(), "-coef", model.Coef.ToString(), "-degree", model.Degree.ToString(),
                    "-modelfile", model.ModelFileName, "-index", IndexLabel, "-ex", ExLabel };

                model.EvaArgs = new[] { "-evafile", model.TrainFileName, "-modelfile", model.ModelFileName,
                    "-out", model.EvaluatedFileName, "-index", IndexLabel, "-ex", ExLabel };

                model.EvaTestArgs = new[] { "-evafile", TestFileName, "-modelfile", model.ModelFileName,
                    "-out", model.EvaluatedTestFileName, "-index", IndexLabel, "-ex", ExLabel };

                if (!Directory.Exists(Path.GetDirectoryName(model.TrainFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(model.TrainFileName));
                }

                try
                {
                    // A copy error is ignored and the candidate is still added.
                    File.Copy(InputFileName, model.TrainFileName);
                }
                catch { }

                result.Add(model);
            }
        }

        return result;
    }

    /// <summary>
    /// Creates WorkspaceDir if it is absent and returns WorkspaceDir followed directly by a new
    /// GUID and the extension.
    /// </summary>
    public string CreateTempFileName(string extension = ".csv")
    {
        if (!Directory.Exists(WorkspaceDir))
        {
            Directory.CreateDirectory(WorkspaceDir);
        }
        return WorkspaceDir + System.Guid.NewGuid().ToString() + extension;
    }

    /// <summary>
    /// Picks valiNum disjoint sets of row indices. Each set holds datacnt times rate, truncated and
    /// capped at datacnt minus 1. Example: 50 rows, rate 0.2 and 5 folds give five sets of 10
    /// distinct rows that cover all 50 rows; 12 rows give sets of 2.
    /// </summary>
    public int[][] GetRandomIndex4CrossVali(int datacnt, double rate, Random rand, int valiNum)
    {
        double num = datacnt * rate;
        if (num + 1.0 > datacnt)
        {
            num = datacnt - 1;
        }

        int[][] res = new int[valiNum][];
        // This list is shared across folds, so a row drawn for one fold is never drawn again for
        // another.
        List<int> past = new List<int>();

        for (int j = 0; j < valiNum; j++)
        {
            res[j] = new int[(int)num];
            int i = 0;
            while (i < (int)num)
            {
                int cur = rand.Next(datacnt);
                if (!past.Contains(cur))
                {
                    res[j][i] = cur;
                    past.Add(cur);
                    i++;
                }
            }
        }
        return res;
    }

    public void CreateDataSetForRegression(DSDataTable traindatalist)
    {
        DSDataTable inputdata = new DSDataTable();
        inputdata.SetHeader(traindatalist.ColumnNames);

        DSDataTable testdata = new DSDataTable();
        testdata.SetHeader(traindatalist.ColumnNames);

        int datacnt = traindatalist.RowCnt;
        // Seeding with the row count makes the split repeat for inputs of the same size.
        int[] index = SizCaDataTableExtensions.GetRandomIndex(datacnt, 0.9, new Random(datacnt));

        for (int i = 0; i < datacnt; i++)
        {
            // Rows listed in index go to the training table; all other rows go to the test table.
            if (index.Contains(i))
                inputdata.AddValues(traindatalist.GetRowValue(i).Values);
            else
                testdata.AddValues(traindatalist.GetRowValue(i).Values);
        }

        string input = CreateTempFileName();
        inputdata.WriteCSVFile(input);
        InputFileName = input;

        string test = CreateTempFileName();
        testdata.WriteCSVFile(test);
        TestFileName = test;
    }

    public void CreateDataSetForCrossValidation(DSDataTable traindata, ref string[] inputfiles, ref string[] testfiles, int valiNum)
    {
        int datacnt = traindata.RowCnt;
        DSDataTable inputdata = new DSDataTable();
        DSDataTable testdata = new DSDataTable();
        int[][] index4CrossValidation = GetRandomIndex4CrossVali(datacnt, 0.2, new Random(datacnt), valiNum);

        for (int j = 0; j < valiNum; j++)
        {
            // Both tables are reused for every fold, so the header is reset here and both are
            // cleared after each fold's files are written.
            inputdata.SetHeader(traindata.ColumnNames);
            testdata.SetHeader(traindata.ColumnNames);

            for (int i = 0; i < datacnt; i++)
            {
                // Fold j's index set becomes its test rows, and the rest become its training rows.
                if (index4CrossValidation[j].Contains(i))
                    testdata.AddValues(traindata.GetRowValue(i).Values);
                else
                    inputdata.AddValues(traindata.GetRowValue(i).Values);
            }

            string input = CreateTempFileName();
            inputdata.WriteCSVFile(input);
            inputfiles[j] = input;

            string test = CreateTempFileName();
            testdata.WriteCSVFile(test);
            testfiles[j] = test;

            inputdata.Clear();
            testdata.Clear();
        }
    }
}
