/*
 * Enums naming SVM formulations and kernel functions, with values running from zero in declared
 * order.
 */
namespace Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard
{
    public enum SVMType
    {
        C_SVC,
        NU_SVC,
        ONE_CLASS,
        EPSILON_SVR,
        NU_SVR
    }
    public enum KernelType
    {
        LINEAR,
        POLY,
        RBF,
        SIGMOID,
        PRECOMPUTED
    }
}
