/*
 * Builds a name/value tree describing a model file, where each node has a Name, a Value, an
 * optional Version and child nodes. The factory creates a root node with a fresh GUID as its
 * Value. Beneath it hang the model file, train file, module name and a caller-built hyperparameter
 * node. The string constants are the node names used as keys.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class SVMModelFileProperty
    {
        public string Version
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }

        public List<SVMModelFileProperty> ChildItems
        {
            get;
            set;
        }

        /// <summary>
        /// ChildItems starts as an empty list, so children can be added straight away without a
        /// null check.
        /// </summary>
        public SVMModelFileProperty()
        {
            ChildItems = new List<SVMModelFileProperty>();
        }
    }

    public static class SVMModelFilePropertyFactory
    {
        public static string MODELPROPERTY = "ModelFile";
        public static string TRAINPROPERTY = "TrainFile";
        public static string COLUMNPROPERTY = "ColumnFile";

        public static string MODULENAMEPROPERTY = "ModuleName";
        public static string HYPERPARAMPROPERTY = "HyperParam";
        public static string COLUMNNAMEPROPERTY = "ColumnName";

        public static string SVMTYPESTR = "SVMType";
        public static string KERNELTYPESTR = "KernelType";

        public static string CSTR = "C";
        public static string NUSTR = "Nu";
        public static string GAMMASTR = "Gamma";
        public static string EPSSTR = "Eps";
        public static string COEFSTR = "Coef";
        public static string DEGREESTR = "Degree";
        public static string MARGINSTR = "Margin";
        public static string RHOSTR = "Rho";
        public static string NSVSTR = "nSV";

        /// <summary>
        /// Each call gives the root a distinct Value from Guid.NewGuid; only the root node gets a
        /// Version.
        /// </summary>
        public static SVMModelFileProperty CreateSVMModelProperty(string modelfileName, string trainfileName, string moduleName, SVMModelFileProperty hyperParam)
        {
            SVMModelFileProperty root = new SVMModelFileProperty()
            {
                Version = "1.1.0",
                Name = "Root",
                Value = Guid.NewGuid().ToString()
            };

            SVMModelFileProperty modelProperty = new SVMModelFileProperty()
            {
                Name = MODELPROPERTY,
                Value = modelfileName
            };

            SVMModelFileProperty trainfileProperty = new SVMModelFileProperty()
            {
                Name = TRAINPROPERTY,
                Value = trainfileName
            };

            SVMModelFileProperty moduleProperty = new SVMModelFileProperty()
            {
                Name = MODULENAMEPROPERTY,
                Value = moduleName
            };

            // Children are added in a fixed order: model file, train file, module name, then
            // hyperParam.
            root.ChildItems.Add(modelProperty);
            root.ChildItems.Add(trainfileProperty);
            root.ChildItems.Add(moduleProperty);
            // The hyperParam instance itself is attached, not a copy, so later changes to it show
            // in the tree; a null argument becomes a null child.
            root.ChildItems.Add(hyperParam);

            return root;
        }
    }
}
