/*
 * Plain settable record, laid out for XmlSerializer, that holds a timestamp, a version, file
 * names, column names and the Means and Vector number arrays.
 */
using System;
using System.Xml.Serialization;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class LDAModel
    {
        public LDAModel()
        {
        }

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

        /// <summary>
        /// XmlArrayItem makes XmlSerializer write each element of the array as its own child
        /// element.
        /// </summary>
        [XmlArrayItem]
        public string[] ColumnNames
        {
            get;
            set;
        }

        [XmlArrayItem]
        public double[] Means
        {
            get;
            set;
        }

        [XmlArrayItem]
        public double[] Vector
        {
            get;
            set;
        }

        public string TrainFileName
        {
            get;
            set;
        }
    }
}
