/*
 * Builds the analysis task catalogue: composite groups holding task items, plus lookups that load
 * a saved model folder into the matching item. CreateAllTask assembles five groups with fixed
 * Guids, and their names and description URLs come from the resource class. The first four groups
 * are classification and the fifth is regression. CreateAllTaskForEvaluate and CreateTask each
 * read the first line of a folder's AnimalName.txt as a Guid, pick the task item whose Id equals
 * it, and call ImportModel with that folder. IsExpertMode is shared static state that
 * CreateAllTask reads while building the third group, so it must be set before that call.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    public static class SizCaTaskFactory
    {
        /// <summary>
        /// CreateTaskComposite assigns each of these as the Id of one group composite, so they
        /// identify the groups, not individual task items.
        /// </summary>
        public static readonly Guid TaskGroup1 = new Guid("{4F78F53C-9730-4D09-92E6-5F3036F27F49}");
        public static readonly Guid TaskGroup2 = new Guid("{D570A4AE-344C-4BC6-9454-9295AB74A1AC}");
        public static readonly Guid TaskGroup3 = new Guid("{4546041B-A74E-4DE0-A857-D159E1B1BBAB}");
        public static readonly Guid TaskGroup4 = new Guid("{D15515CE-C2B7-47C7-9FB8-122FAB685C1D}");
        public static readonly Guid TaskGroup5 = new Guid("{37EFF1A3-88C8-4612-B24D-A6B9886FE05B}");

        /// <summary>
        /// Process-wide. When true, CreateAllTask adds a Kangaroo item as the first child of the
        /// third group, and CreateTask can then find a Kangaroo model.
        /// </summary>
        public static bool IsExpertMode { get; set; } = false;

        /// <summary>
        /// Every call builds new composite and item instances, so callers never share items between
        /// calls. isDllExecute is passed unchanged to every item constructor.
        /// </summary>
        public static List<SizCaTaskComposite> CreateAllTask(bool ismock = false, bool isDllExecute=false)
        {
            // お作法だが、ここで戻り値のリストのAnalyzeTypeはセットしなくても良いが、
            // CreateTaskComposite にてセットしている
            List<SizCaTaskComposite> tasks = new List<SizCaTaskComposite>();
            // With ismock true nothing is built and an empty list is returned.
            if (!ismock)
            {
                // Egret, Cargamo, Morumoto and Koala also appear in the third group, but each
                // group gets its own instances.
                SizCaTaskComposite t1 = CreateTaskComposite(TaskGroup1, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageName1, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageDescURL1, AnalyzeType.Classification);
                t1.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Egret(isDllExecute ));
                t1.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Cargamo(isDllExecute));
                t1.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Morumoto(isDllExecute));
                t1.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Hedgehog(isDllExecute));
                t1.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Egret2(isDllExecute));
                t1.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Cargamo2(isDllExecute));
                t1.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Hedgehog2(isDllExecute));
                t1.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Koala(isDllExecute));
                tasks.Add(t1);

                SizCaTaskComposite t2 = CreateTaskComposite(TaskGroup2, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageName2, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageDescURL2, AnalyzeType.Classification);
                t2.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Deer(isDllExecute));
                t2.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Giraffe(isDllExecute));
                t2.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Sai(isDllExecute));
                tasks.Add(t2);

                SizCaTaskComposite t3 = CreateTaskComposite(TaskGroup3, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageName3, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageDescURL3, AnalyzeType.Classification);
                // Added before the other items, so in expert mode Kangaroo is at index 0 of this
                // group's ChildItems.
                if (IsExpertMode) t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Kangaroo(isDllExecute)); // 非表示対象
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Egret(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Cargamo(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Morumoto(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Kasago(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Nishikiebi(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Arikui(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Oyabicha(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Koala(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Sunfish(isDllExecute));
                t3.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Kanahebi(isDllExecute));
                tasks.Add(t3);

                SizCaTaskComposite t4 = CreateTaskComposite(TaskGroup4, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageName4, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageDescURL4, AnalyzeType.Classification);
                t4.ChildItems.Add(new SizCaTasks.SizCaTaskClassification.Beetle(isDllExecute));
                tasks.Add(t4);

                // The only group given AnalyzeType.Regression; its items come from
                // SizCaTaskRegression.
                SizCaTaskComposite t5 = CreateTaskComposite(TaskGroup5, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageName5, Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageDescURL5, AnalyzeType.Regression);
                t5.ChildItems.Add(new SizCaTasks.SizCaTaskRegression.PolarBear(isDllExecute));
                t5.ChildItems.Add(new SizCaTasks.SizCaTaskRegression.PolarBear2(isDllExecute));
                t5.ChildItems.Add(new SizCaTasks.SizCaTaskRegression.Panda(isDllExecute));
                tasks.Add(t5);
            }
            return tasks;
        }

        // ひとつのファイルを渡すのではなく、複数のファイルパスをまとめて取り込む
        public static SizCaTaskComposite CreateAllTaskForEvaluate(string[] modelDirPaths, bool isDllExecute = false,bool fromGetModelTagnum=false)
        {
            // ExecuteTasks を作成する際は、ファイルパスではなく、フォルダパスを渡す
            // ただし、現状では、AnimalName.txt によってGuidを設定している
            // もし、これを止めるなら、ExecuteTasks 作成時に、JSONのパスや、JSON内の Instance を特定するキーを
            // 指定することが望ましいが、現状は AnimalName.txt を使うように一時的に作っている
            List<SizCaTasks.SizCaTaskItem> tasks = new List<SizCaTasks.SizCaTaskItem>();

            // Candidate pool with one instance per item type, including types that CreateAllTask
            // never puts in a group (Hedgehog3, Hedgehog_x, Kangaroo, BrownBear, BrownBear2,
            // RandomForest, Beetle2). Hedgehog3, Hedgehog_x, Kangaroo, BrownBear, BrownBear2 and
            // RandomForest are built without fromGetModelTagnum.
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Egret(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Cargamo(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Morumoto(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Hedgehog(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Egret2(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Cargamo2(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Hedgehog2(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Hedgehog3(isDllExecute));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Hedgehog_x(isDllExecute));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Koala(isDllExecute,fromGetModelTagnum));

            tasks.Add(new SizCaTasks.SizCaTaskClassification.Deer(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Giraffe(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Sai(isDllExecute,fromGetModelTagnum));

            tasks.Add(new SizCaTasks.SizCaTaskClassification.Kasago(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Nishikiebi(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Arikui(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Oyabicha(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Sunfish(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Kanahebi(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskClassification.Kangaroo(isDllExecute));

            tasks.Add(new SizCaTasks.SizCaTaskClassification.Beetle(isDllExecute,fromGetModelTagnum));

            tasks.Add(new SizCaTasks.SizCaTaskRegression.PolarBear(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskRegression.PolarBear2(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskRegression.Panda(isDllExecute,fromGetModelTagnum));
            tasks.Add(new SizCaTasks.SizCaTaskRegression.BrownBear(isDllExecute));
            tasks.Add(new SizCaTasks.SizCaTaskRegression.BrownBear2(isDllExecute));
            tasks.Add(new SizCaTasks.SizCaTaskRegression.RandomForest(isDllExecute));

            tasks.Add(new SizCaTasks.SizCaTaskClassification.Beetle2(isDllExecute,fromGetModelTagnum));

            // Unlike the groups from CreateTaskComposite, this composite gets no Id, Name,
            // DescriptionURL or AnalyzeType, only the fromGetModelTagnum flag.
            SizCaTaskComposite t = new SizCaTaskComposite(fromGetModelTagnum);
           
            // The file path is built by plain concatenation, so each entry is expected to name a
            // folder without a trailing separator. An empty array returns a composite with no
            // children.
            foreach (string path in modelDirPaths)
            {
                string animalNamePath = path + Path.DirectorySeparatorChar + "AnimalName.txt";
                string sourceLine = "";
                using (StreamReader reader = new StreamReader(animalNamePath))
                {
                    // Only the first line is read. A missing file makes StreamReader throw, and an
                    // empty file leaves sourceLine null, so the Guid constructor throws.
                    sourceLine = reader.ReadLine();
                }
                Guid searchid = new Guid(sourceLine);

                SizCaTasks.SizCaTaskItem? t1 = null;
                // The pool holds one instance per type, so two folders with the same Guid import
                // into the same instance and add it to ChildItems twice.
                t1 = tasks.FirstOrDefault(x => x.Id == searchid);

                // A Guid that matches no item is skipped silently, and the folder is left out of
                // the result.
                if (t1 != null)
                {
                    t1.ImportModel(path);
                    t.ChildItems.Add(t1);
                }
            }

            return t;
        }
        /// <summary>
        /// Reads the Guid in the same way as CreateAllTaskForEvaluate, but searches only the groups
        /// from CreateAllTask (not mock, isDllExecute false). Types that exist only in the evaluate
        /// pool, such as Hedgehog3, return null here.
        /// </summary>
        public static SizCaTasks.SizCaTaskItem? CreateTask(string importdirpath)
        {
            string animalNamePath = importdirpath+ Path.DirectorySeparatorChar + "AnimalName.txt";
            string sourceLine = "";
            using (StreamReader reader = new StreamReader(animalNamePath))
            {
                sourceLine = reader.ReadLine();
            }
            Guid searchid = new Guid(sourceLine);

            List<SizCaTaskComposite> items = CreateAllTask();

            SizCaTasks.SizCaTaskItem? t1 = null;

            foreach(var item in items)
            {
                // t1 is reassigned for every group, so it is still null after the loop if no group
                // matches. The break keeps the first hit: for a type in both groups 1 and 3, such
                // as Egret, the group 1 instance is imported.
                t1 = item.ChildItems.FirstOrDefault(x => x.Id == searchid);
                if (t1 != null)
                {
                    t1.ImportModel(importdirpath);
                    break;
                }
            }

            return t1;
        }

        private static SizCaTaskComposite CreateTaskComposite(Guid id, string name, string url, AnalyzeType analyzeType)
        {
            // Group composites always get fromGetModelTagnum false.
            return new SizCaTaskComposite(false) { Id = id, Name = name, DescriptionURL = CreateDescriptionURL(url), AnalyzeType = analyzeType };
        }

        private static string CreateDescriptionURL(string packageURLFileName)
        {
            // Keeps the single character after the first '.' in VersionNumber. For example,
            // "1.4.2" gives index 1, Substring(2, 1) gives "4", and the result ends in "0.4XBeta\"
            // plus the file name. Only one digit survives, so "1.12" gives "0.1XBeta". With no
            // '.', index is -1 and the first character is taken.
            int index = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.VersionNumber.IndexOf('.');
            string version = Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.VersionNumber.Substring(index + 1, 1);

            // The separator before the file name is a literal backslash on every platform, and
            // "0." is fixed in front of the digit.
            return Welbetor.SytaTia.SizCa.Resource.NetStandard.Resource.PackageDescURL + "0." + version + "XBeta" + "\\" + packageURLFileName;

        }

    }
}
