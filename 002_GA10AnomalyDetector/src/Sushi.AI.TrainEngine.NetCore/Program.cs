/*
 * Trains the TaskGroup4 composite on the CSV named by args[0] as normal data and exports the model
 * to args[1]. It returns 0 on success, -1 when the file is missing or CanAnalyze rejects the
 * input, -2 when analysis ends in any status other than Success, and -3 when the export fails.
 */
using Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore;

namespace Sushi.AI.TrainEngine.NetCore
{
    /// <summary>
    /// 学習エンジン: 1クラス異常検知パッケージ(TaskGroup4)で正常データを学習し、モデルを出力する.
    /// </summary>
    public class Program
    {
        /// <param name="args">args[0]: 学習CSV, args[1]: モデルファイル</param>
        /// <returns>0: 正常終了, 負: 失敗</returns>
        public static int Main(string[] args)
        {
            // First throws if the factory yields no TaskGroup4, and the using declaration disposes
            // the task on every return path below.
            using var task = SizCaTaskFactory.CreateAllTask(isDllExecute: true).First(x => x.Id == SizCaTaskFactory.TaskGroup4);
            task.IndexLabel = "Time";
            task.ExLabel = DefineString.DEFAULT_CLASSIFICATION_EXLABEL;

            var data = new SizCaDataTable { FullFilePath = args[0], RawDataType = RawDataTypes.normal, Id = IdGenerator.GetInstance().GetId() };
            string msg = "";
            if (!data.ReadFile(ref msg))
            {
                Console.WriteLine(msg);
                return -1;
            }
            task.InputDataList.Add(data.Id, data);

            if (!task.CanAnalyze(ref msg))
            {
                Console.WriteLine(msg);
                return -1;
            }
            task.PrepareAnalyze();
            task.Analyze();

            // 解析状態の確認
            if (task.GetAnalyzeStatus() != SizCaAnalyzeStatus.Success)
            {
                Console.WriteLine(task.GetAnalyzeStatus());
                return -2;
            }
            return task.ExportModel(args[1]) ? 0 : -3;
        }
    }
}
