/*
 * A tree node that describes one command-line parameter, or the tool itself at the root. It holds
 * the display data, the switch, the type, the default, the extension and the current value.
 * SetValue merges values into an existing tree by matching names. CopyProperty builds a deep copy
 * of a tree, creating new child objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.SytaTia.ML.Tools.FileIO.NetCore;

namespace Welbetor.SytaTia.ML.Tools.CmdLine.NetCore
{
    /// <summary>
    /// コマンドラインプロパティクラス
    /// </summary>
    public class CmdProperty
    {
        /// <summary>
        /// Starts with empty strings, no children and a null value, so the fields can be read
        /// without null checks except CmdValue.
        /// </summary>
        public CmdProperty()
        {
            Name = "";
            CmdLine = "";
            Group = "";
            HelpMsg = "";
            Type = PropertyType.NONE;
            Default = "";
            IsExternInput = false;
            IsExternOutput = false;
            Extension = "";
            ChildItems = new List<CmdProperty>();
            CmdValue = null;
        }

        /// <summary>名称</summary>
        public string Name { get; set; }
        /// <summary>コマンドライン</summary>
        public string CmdLine { get; set; }
        /// <summary>グループ化(Data/Work/Result)</summary>
        public string Group { get; set; }
        /// <summary>ヘルプ</summary>
        public string HelpMsg { get; set; }
        /// <summary>引数型</summary>
        public PropertyType Type { get; set; }
        /// <summary>出力型(出力時のみ使用)</summary>
        public OutputType OutputType { get; set; }
        /// <summary>初期値</summary>
        public string Default { get; set; }
        /// <summary>外部引数側の入力情報に使用するか</summary>
        public bool IsExternInput { get; set; }
        /// <summary>外部引数側の出力情報に使用するか</summary>
        public bool IsExternOutput { get; set; }
        /// <summary>ファイル拡張子(*.csv等)</summary>
        public string Extension { get; set; }
        /// <summary>子要素</summary>
        public List<CmdProperty> ChildItems { get; set; }
        /// <summary>引数値</summary>
        public string CmdValue { get; set; }

        /// <summary>
        /// 同名Cmdの中身を入れ替える
        /// </summary>
        /// <param name="property"></param>
        public void SetValue(CmdProperty property)
        {
            // Nothing changes unless the names match. Name itself and OutputType are never
            // overwritten here.
            if(this.Name == property.Name)
            {
                CmdLine = property.CmdLine;
                Group = property.Group;
                HelpMsg = property.HelpMsg;
                Type = property.Type;
                Default  = property.Default;
                IsExternInput = property.IsExternInput;
                IsExternOutput = property.IsExternOutput;
                Extension = property.Extension;
                CmdValue = property.CmdValue;

                //子要素も再帰的に対応
                if (property.ChildItems.Any()) {
                    // Every incoming child is offered to every local child, and only local
                    // children with the same name accept it. Incoming children with no local match
                    // are dropped, not added.
                    foreach (CmdProperty child in property.ChildItems)
                    {
                        foreach (CmdProperty thischild in this.ChildItems)
                        {
                            thischild.SetValue(child);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies every field except OutputType and appends fresh deep copies of the source
        /// children to whatever ChildItems already holds.
        /// </summary>
        public void CopyProperty(CmdProperty property)
        {
            Name = property.Name;
            CmdLine = property.CmdLine;
            Group = property.Group;
            HelpMsg = property.HelpMsg;
            Type = property.Type;
            Default = property.Default;
            IsExternInput = property.IsExternInput;
            IsExternOutput = property.IsExternOutput;
            Extension = property.Extension;
            CmdValue = property.CmdValue;
            if (property.ChildItems.Any())
            {
                foreach (CmdProperty child in property.ChildItems)
                {
                    CmdProperty newprop = new CmdProperty();
                    newprop.CopyProperty(child);
                    ChildItems.Add(newprop);
                }
            }
        }
    }
}
