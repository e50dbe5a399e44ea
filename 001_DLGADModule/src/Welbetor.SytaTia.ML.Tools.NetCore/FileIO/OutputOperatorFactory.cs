/*
 * Maps an OutputType value to a freshly created result-file handler.
 */
namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class OutputOperatorFactory
    {
        public OutputOperatorFactory()
        {
        }

        /// <summary>
        /// Only SVM, LDA, SVM_E and LDA_E produce a handler; CSV and any other value leave op null,
        /// so callers must check for null before using it.
        /// </summary>
        public OutputOperator CreateOutputOperator(OutputType type)
        {
            OutputOperator op = null;

            switch (type)
            {
                case OutputType.SVM:
                    op = new SVMOutput();
                    break;

                case OutputType.LDA:
                    op = new LDAOutput();
                    break;

                case OutputType.SVM_E:
                    op = new SVM_EOutput();
                    break;

                case OutputType.LDA_E:
                    op = new LDA_EOutput();
                    break;

                case OutputType.CSV:
                    break;
            }

            return op;
        }
    }
}
