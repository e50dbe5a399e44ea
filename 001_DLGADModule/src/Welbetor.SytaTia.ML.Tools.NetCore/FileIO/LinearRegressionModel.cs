/*
 * Plain settable record, laid out for XmlSerializer, holding a timestamp, a version, file names,
 * column names, the doubles A and B, and the TrainTargetValues and SelfCheckValues arrays.
 */
using System;
using System.Xml.Serialization;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class LinearRegressionModel
    {
        public DateTime Time
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public string TrainFileName
        {
            get;
            set;
        }

        [XmlArrayItem]
        public string[] ColumnNames
        {
            get;
            set;
        }

        public double A
        {
            get;
            set;
        }

        public double B
        {
            get;
            set;
        }

        /// <summary>
        /// XmlArrayItem makes XmlSerializer write each element of these arrays as its own child
        /// element.
        /// </summary>
        [XmlArrayItem]
        public double[] TrainTargetValues
        {
            get;
            set;
        }

        [XmlArrayItem]
        public double[] SelfCheckValues
        {
            get;
            set;
        }

        public LinearRegressionModel()
        {
        }
    }
}
