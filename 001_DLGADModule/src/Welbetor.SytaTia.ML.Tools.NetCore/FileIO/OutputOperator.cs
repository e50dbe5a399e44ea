/*
 * Abstract base for result-file handlers. Subclasses implement Read and Write against FileName
 * using Data, Version and DateTime. Compare and CalSumDiffAvg read a reference file and leave
 * their score in Accuracy or SumDiffAvg, with -1 meaning the needed columns were absent.
 */
using System;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public abstract class OutputOperator
    {
        public abstract void Write();

        public abstract void Read();

        public abstract void Compare(string comparefileName, string indexLabel, string exLabel);

        public abstract void CalSumDiffAvg(string comparefileName, string indexLabel, string exLabel);

        public string FileName
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

        public System.DateTime DateTime
        {
            get;
            set;
        }

        public OutputType Type
        {
            get;
            set;
        }

        public DSDataTable Data
        {
            get;
            set;
        }

        public double Accuracy
        {
            get;
            set;
        }

        public double SumDiffAvg
        {
            get;
            set;
        }
    }
}
