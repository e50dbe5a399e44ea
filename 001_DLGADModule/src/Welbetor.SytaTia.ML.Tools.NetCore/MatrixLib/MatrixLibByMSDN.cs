/*
 * Jagged-array wrappers around MathNet.Numerics dense matrices: a zero matrix, an inverse and a
 * symmetric eigen-decomposition. Callers pass and receive double[][] in row order and never handle
 * MathNet types.
 */
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Welbetor.SytaTia.ML.Tools.MatrixLib.NetStandard
{
    /// <summary>
    /// 行列計算(数値計算はMathNet.Numericsを利用)
    /// </summary>
    public static class MatrixLibByMSDN
    {
        /// <summary>
        /// 0で埋めたrows×colsの行列を作成する
        /// </summary>
        public static double[][] MatrixCreate(int rows, int cols)
        {
            return Enumerable.Range(0, rows).Select(x => new double[cols]).ToArray();
        }

        /// <summary>
        /// 逆行列
        /// </summary>
        public static double[][] MatrixInverse(double[][] matrix)
        {
            return Matrix<double>.Build.DenseOfRowArrays(matrix).Inverse().ToRowArrays();
        }

        /// <summary>
        /// 対称行列の固有値・固有ベクトル(固有値の昇順、固有ベクトルは1ベクトル1配列)
        /// </summary>
        public static double[][] CalcEigen(double[][] matrix, out double[] eigenValues)
        {
            Evd<double> evd = Matrix<double>.Build.DenseOfRowArrays(matrix).Evd(Symmetricity.Symmetric);
            // Eigenpairs are sorted by real eigenvalue ascending, and each eigenvector, a column
            // of MathNet's result, is returned as one array at the same position as its
            // eigenvalue; eigenvalues 3 and 1 come back as [1, 3] with their vectors swapped to
            // match.
            int[] order = Enumerable.Range(0, matrix.Length).OrderBy(i => evd.EigenValues[i].Real).ToArray();
            eigenValues = order.Select(i => evd.EigenValues[i].Real).ToArray();
            return order.Select(i => evd.EigenVectors.Column(i).ToArray()).ToArray();
        }
    }
}
