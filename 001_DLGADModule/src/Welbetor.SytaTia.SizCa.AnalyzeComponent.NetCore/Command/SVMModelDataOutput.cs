/*
 * Writes a CSV summary of SVM runs, publishes the model of a chosen run under a new name, and
 * removes the per-run files. WriteFile writes one header row and then only the runs whose
 * IsSuccess is true. CopyModelFile reads the run's model property XML and copies the model data
 * file it points to next to the output path. It then rewrites that pointer and saves the XML
 * there. DeleteFile reads the same pointer to remove the data file before removing the XML itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.CmdLine.NetCore;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore.Command
{
    public class SVMModelDataOutput
    {
        public SVMModelDataOutput() { }
        public void WriteFile(string fileName, List<SVMModelData> models)
        {
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                sw.WriteLine("SVMType,KernelType,C,gamma,nu,eps,coef,degree,nSV,Accuracy");
                // Failed runs are left out entirely, so an empty or all-failed list gives a file
                // with only the header row.
                foreach (var model in models.Where(m => m.IsSuccess))
                {
                    sw.WriteLine(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                        model.SVMType, model.KernelType, model.C.ToString(), model.Gamma.ToString(),
                        model.Nu.ToString(), model.Eps.ToString(), model.Coef.ToString(), model.Degree.ToString(), model.nSV.ToString(), model.Accuracy.ToString()));
                }
            }
        }

        //ファイル
        public bool CopyModelFile(SVMModelData model, string outputfileName, bool isDllExecute)
        {
            //グループ用のXMLを生成する
            SVMModelFileProperty groupModelFileProperty = null;
            // In-process runs keep the model XML in TrainDataSet and others keep it in
            // ModelFileName, matching the mode that was passed to SVMModelData.Train.
            if (isDllExecute)
            {
                groupModelFileProperty = new XmlReader().ReadMemory<SVMModelFileProperty>(model.TrainDataSet);
            }
            else
            {
                groupModelFileProperty = new XmlReader().Read<SVMModelFileProperty>(model.ModelFileName);
            }

            // -------------------------------------------
            // モデルファイルパスの変更
            // -------------------------------------------
            string outputDirName = Path.GetDirectoryName(outputfileName);
            SVMModelFileProperty fileNameProperty = groupModelFileProperty.ChildItems.FirstOrDefault(x => x.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
            if (fileNameProperty != null)
            {
                string beModelFileName = fileNameProperty.Value;
                // The copy is named from the output name's stem plus .txt in the same directory,
                // so out/best.xml gives out/best.txt.
                string outModelFileName = Path.Combine(outputDirName, Path.GetFileNameWithoutExtension(outputfileName) + ".txt");

                //modelfile for Test 単純なコピー
                //主なSVMのモデル情報ファイルです。グループ情報を保持します。
                try
                {
                    // The copy overwrites an existing file. Any exception returns false before the
                    // XML is written, so no saved XML points to a copy that failed.
                    File.Copy(beModelFileName, outModelFileName, true);
                }
                catch
                {
                    return false;
                }

                // The XML saved at outputfileName then refers to the copy rather than to the
                // per-run data file, which DeleteFile may later remove.
                fileNameProperty.Value = outModelFileName;
                XmlWriter xmlWriter = new XmlWriter();
                xmlWriter.Write<SVMModelFileProperty>(outputfileName, groupModelFileProperty);

                return true;
            }
            // Without a MODELPROPERTY child, nothing is copied or written.
            return false;
        }

        //ファイル
        //不要なファイルを削除する
        public void DeleteFile(List<SVMModelData> modelfiles)
        {
            //各モデルファイルを削除
            modelfiles.ForEach(x =>
            {
                // Every deletion is guarded by an existence check, so files that are already gone
                // are skipped.
                if (File.Exists(x.ModelFileName))
                {
                    // The data file path exists only inside the XML, so it is read before the XML
                    // file is deleted.
                    var propFile = new XmlReader().Read<SVMModelFileProperty>(x.ModelFileName);
                    SVMModelFileProperty fileNameProperty = propFile.ChildItems.FirstOrDefault(m => m.Name == SVMModelFilePropertyFactory.MODELPROPERTY);
                    if (fileNameProperty != null)
                    {
                        //個別のSVMモデル情報header.model.xml.txtです。
                        string modeldata = fileNameProperty.Value;
                        if (File.Exists(modeldata))
                        {
                            File.Delete(modeldata);
                        }
                    }
                    //個別のSVMモデル情報header.model.xmlです。
                    File.Delete(x.ModelFileName);
                }

                //個別のトレーニングファイルheader.train.csvです。
                if (File.Exists(x.TrainFileName))
                {
                    File.Delete(x.TrainFileName);
                }

                //個別の評価結果ファイルheader.SVM.csvです。
                if (File.Exists(x.EvaluatedFileName))
                {
                    File.Delete(x.EvaluatedFileName);
                }
            });
        }
    }
}
