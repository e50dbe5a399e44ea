/*
 * Builds CmdProperty descriptors for command-line options: a root entry, typed options, enum
 * options whose choices become STRING child items, and a fixed set of built-in commands.
 * GetBasicInfoCmdProperty gathers the six built-in commands in a fixed order and drops those whose
 * CmdLine matches an excluded value. The factory holds no state, so its methods can be called in
 * any order, and each call returns a new object.
 */
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.SytaTia.ML.Tools.CmdLine.NetCore
{
    /// <summary>
    /// Kinds of option, with implicit values starting at NONE = 0, so inserting a member renumbers
    /// every later one.
    /// </summary>
    public enum PropertyType
    {
        NONE,
        ROOT,
        BOOL,   //boolの値が渡る
        INT32,
        DOUBLE,
        STRING,
        ENUM,   //文字列の組み合わせ
        COLUMN, //列名のOne-hot表現
        COLUMN_ONLY_INDEX,  //インデックスを除外
        COLUMN_ONLY_EX, //拡張列を除外
        FILE,
        FILE_IN,
        FILE_IN_MODEL,
        FILE_OUT,
        FILE_OUT_MODEL,
        GETPROPERTY,    //プロパティ情報の取得 （新コマンド）
        GETCOLUMN,      //特異でない列名の取得
        CONDITION,      //conditionファイル用コマンド
        LOG,            //logファイル用コマンド
    };

    public class CmdPropertyFactory
    {
        public CmdPropertyFactory() { }

        /// <summary>
        /// Root entry of type ROOT with no command-line text or default; it is the only creator
        /// here that sets Group from an argument.
        /// </summary>
        public CmdProperty CreateRootCmdProperty(string name, string group, string helpMsg)
        {
            return new CmdProperty
            {
                Name = name,
                Group = group,
                HelpMsg = helpMsg,
                CmdLine = "",
                Default = "",
                IsExternInput = false,
                IsExternOutput = false,
                Type = PropertyType.ROOT,
                Extension = ""
            };
        }
        /// <summary>
        /// General option. Group is not assigned here, so it keeps CmdProperty's initial value.
        /// </summary>
        public CmdProperty CreateCmdProperty(
            string name,
            string cmdline,
            PropertyType type,
            string defaultval,
            string helpmsg = "",
            bool isExternInput = false,
            bool isExternOutput = false,
            string extension = "")
        {
            var cmdprop = new CmdProperty();
            cmdprop.Name = name;
            cmdprop.CmdLine = cmdline;
            cmdprop.Type = type;
            cmdprop.Default = defaultval;
            cmdprop.HelpMsg = helpmsg;
            cmdprop.IsExternInput = isExternInput;
            cmdprop.IsExternOutput = isExternOutput;
            cmdprop.Extension = extension;

            // Only FILE_OUT gets an OutputType of CSV. FILE_OUT_MODEL and every other type leave
            // OutputType as CmdProperty initialises it.
            if (type == PropertyType.FILE_OUT)
            {
                cmdprop.OutputType = Welbetor.SytaTia.ML.Tools.FileIO.NetCore.OutputType.CSV;
            }

            return cmdprop;
        }

        /// <summary>
        /// Enum option: each entry of itemnames becomes a STRING child with empty texts, in array
        /// order. ChildItems must already exist on a new CmdProperty, since the loop only adds to
        /// it. An empty array gives an ENUM with no children, a null array throws, and duplicate
        /// names give duplicate children.
        /// </summary>
        public CmdProperty CreateCmdProperty(string name, string cmdline, string[] itemnames, string defaultval, string helpmsg = "")
        {
            var cmdprop = new CmdProperty();
            cmdprop.Name = name;
            cmdprop.CmdLine = cmdline;
            cmdprop.Default = defaultval;
            cmdprop.HelpMsg = helpmsg;

            for (int i = 0; i < itemnames.Length; i++)
            {
                var item = new CmdProperty();
                item.Name = itemnames[i];
                item.Type = PropertyType.STRING;
                item.HelpMsg = "";
                item.Default = "";
                item.Group = "";
                item.CmdLine = "";
                item.IsExternInput = false;
                item.IsExternOutput = false;
                item.Extension = "";
                cmdprop.ChildItems.Add(item);
            }

            // Type is set after the children are added, and defaultval is stored as given without
            // any check against itemnames.
            cmdprop.Type = PropertyType.ENUM;
            cmdprop.Group = "";
            cmdprop.IsExternInput = false;
            cmdprop.IsExternOutput = false;
            cmdprop.Extension = "";

            return cmdprop;
        }

        //プロパティ情報の取得 （新コマンド）
        public CmdProperty CreateGetPropertyCmd()
        {
            // Built-in commands set only Name, CmdLine, Type and Extension, and the rest keep
            // CmdProperty's initial values. The extension is .xml here and .txt for getcolumn,
            // condition and log.
            var cmdprop = new CmdProperty();
            cmdprop.Name = "getproperty";
            cmdprop.CmdLine = CmdLineRrc.CMD_GETPROPERTY;
            cmdprop.Type = PropertyType.GETPROPERTY;
            cmdprop.Extension = ".xml";
            return cmdprop;
        }

        //特異でない列名の取得
        public CmdProperty CreateGetColumnCmd()
        {
            var cmdprop = new CmdProperty();
            cmdprop.Name = "getcolumn";
            cmdprop.CmdLine = CmdLineRrc.CMD_GETCOLUMN;
            cmdprop.Type = PropertyType.GETCOLUMN;
            cmdprop.Extension = ".txt";
            return cmdprop;
        }

        // conditionファイル用コマンド
        public CmdProperty CreateConditionPropertyCmd()
        {
            var cmdprop = new CmdProperty();
            cmdprop.Name = "condition";
            cmdprop.CmdLine = CmdLineRrc.CMD_CONDITION;
            cmdprop.Type = PropertyType.CONDITION;
            cmdprop.Extension = ".txt";
            return cmdprop;
        }

        // logファイル用コマンド
        public CmdProperty CreateLogPropertyCmd()
        {
            var cmdprop = new CmdProperty();
            cmdprop.Name = "log";
            cmdprop.CmdLine = CmdLineRrc.CMD_LOG;
            cmdprop.Type = PropertyType.LOG;
            cmdprop.Extension = ".txt";
            return cmdprop;
        }

        //共通のインデックスカラムが1つ存在する場合、一時ファイルの連結で役立つ
        public CmdProperty CreateIndexPropertyCmd()
        {
            // Unlike the four file commands, index and ex set no Extension.
            var cmdprop = new CmdProperty();
            cmdprop.Name = "index";
            cmdprop.CmdLine = CmdLineRrc.CMD_INDEX;
            cmdprop.Type = PropertyType.COLUMN_ONLY_INDEX;
            return cmdprop;
        }
        public CmdProperty CreateExPropertyCmd()
        {
            var cmdprop = new CmdProperty();
            cmdprop.Name = "ex";
            cmdprop.CmdLine = CmdLineRrc.CMD_EX;
            cmdprop.Type = PropertyType.COLUMN_ONLY_EX;
            return cmdprop;
        }

        /// <summary>
        /// Example: excluding the log command's CmdLine leaves index, ex, getproperty, getcolumn
        /// and condition, in that order.
        /// </summary>
        public List<CmdProperty> GetBasicInfoCmdProperty(string[] excludeproperty = null)
        {
            List<CmdProperty> lstProperties = new List<CmdProperty>();
            lstProperties.Add(CreateIndexPropertyCmd());
            lstProperties.Add(CreateExPropertyCmd());
            lstProperties.Add(CreateGetPropertyCmd());
            lstProperties.Add(CreateGetColumnCmd());
            lstProperties.Add(CreateConditionPropertyCmd());
            lstProperties.Add(CreateLogPropertyCmd());

            if (excludeproperty != null)
            {
                excludeproperty.ToList<string>().ForEach(x =>
                {
                    // Matches on CmdLine, not Name. An unknown value makes Find return null, and
                    // Remove(null) finds no null entry, so nothing changes. Each listed value
                    // removes at most the first matching entry.
                    lstProperties.Remove(lstProperties.Find(y => y.CmdLine == x));
                });
            }

            return lstProperties;
        }
    }
}
