/*
 * Read-only handler that loads the columns up to and including ScoredLabel from a comma-separated
 * file into Data; writing, comparing and the mean-difference calculation all throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class RF_Output : OutputOperator
    {
        public static readonly string SCOREDLABEL = "ScoredLabel";

        public string TrainFileName
        {
            get;
            set;
        }

        public override void CalSumDiffAvg(string comparefileName, string indexLabel, string exLabel)
        {
            throw new NotSupportedException();
        }

        public override void Compare(string comparefileName, string indexLabel, string exLabel)
        {
            throw new NotSupportedException();
        }

        public override void Read()
        {
            Data = new DSDataTable();
            // There is no existence check, so a missing FileName makes StreamReader throw
            // FileNotFoundException rather than returning quietly.
            using (StreamReader sr = new StreamReader(FileName))
            {
                List<string> slist = sr.ReadLine().Split(',').ToList();
                // Header and row cells to the right of ScoredLabel are dropped.
                int index = slist.IndexOf(SCOREDLABEL);
                Data.SetHeader(slist.Take(index + 1));
                while (sr.Peek() > 0)
                {
                    List<string> line = sr.ReadLine().Split(',').ToList();
                    Data.AddValues(line.Take(index + 1));
                }
            }
        }

        public override void Write()
        {
            throw new NotSupportedException();
        }
    }
}
