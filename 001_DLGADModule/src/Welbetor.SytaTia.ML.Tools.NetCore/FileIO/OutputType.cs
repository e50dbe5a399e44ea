/*
 * Output formats; CmdPropertyFactory assigns CSV to FILE_OUT properties.
 */
namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public enum OutputType
    {
        CSV,
        SVM,
        LDA,
        EIGENVECTOR,
        SVM_E,
        LDA_E,
        LinearRegression,
    }
}
