namespace Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard
{
    /// <summary>One (index, value) pair of a sparse vector. Indices start at 0; no terminator node is needed.</summary>
    public class SVMNode
    {
        /// <summary>
        /// Node order is not required, because SparseVector.From sorts when needed.
        /// </summary>
        public int Index { get; set; }
        public double Value { get; set; }
    }

    /// <summary>Training data: Length rows of X with target/label Y.</summary>
    public class SVMProblem
    {
        public int Length { get; set; }
        public List<List<SVMNode>> X { get; set; }
        public List<double> Y { get; set; }
    }

    /// <summary>Hyper parameters (libsvm meaning). P is the epsilon of EPSILON_SVR, Eps the stopping tolerance.</summary>
    public class SVMParameter
    {
        public SVMType SVMType { get; set; } = SVMType.C_SVC;
        public KernelType KernelType { get; set; } = KernelType.RBF;
        public int Degree { get; set; } = 3;
        /// <summary>
        /// Gamma 0 is passed through as is; with RBF it makes every kernel value exp(0) = 1.
        /// </summary>
        public double Gamma { get; set; } = 0;
        public double Coef0 { get; set; } = 0;
        public double C { get; set; } = 1;
        public double Nu { get; set; } = 0.5;
        public double P { get; set; } = 0.1;
        public double Eps { get; set; } = 0.001;

        /// <summary>
        /// The shallow copy is independent because every property is a value type or enum.
        /// </summary>
        internal SVMParameter Clone() => (SVMParameter)MemberwiseClone();
    }

    /// <summary>Trained model. TotalnSV is -1 when training failed.</summary>
    public class SVMModel
    {
        public SVMParameter Parameter { get; set; } = new SVMParameter();
        public int TotalnSV { get; set; }
        /// <summary>
        /// The default single zero makes Predict_Fx subtract 0 for an untrained model.
        /// </summary>
        public double[] Rho { get; set; } = new double[1];
        /// <summary>2/||w|| in feature space, computed by Train (not stored in the model text file).</summary>
        public double Margin { get; set; }

        internal SparseVector[] SV = Array.Empty<SparseVector>();
        internal double[] SVCoef = Array.Empty<double>();
        /// <summary>
        /// Label and NSV stay null for one-class and regression models.
        /// </summary>
        internal double[] Label;   // classification only: Label[0] is the class with f(x) > 0
        internal int[] NSV;        // classification only: support vectors per label, SVs stored in that order
    }

    /// <summary>Sparse vector sorted by index (internal form of a List&lt;SVMNode&gt;).</summary>
    internal sealed class SparseVector
    {
        public readonly int[] Index;
        public readonly double[] Value;

        /// <summary>
        /// The arrays are stored as given, and Dot and SquaredDistance require Index to be
        /// ascending.
        /// </summary>
        public SparseVector(int[] index, double[] value) { Index = index; Value = value; }

        public static SparseVector From(List<SVMNode> nodes)
        {
            // A null list gives an empty vector, and null nodes are dropped.
            var list = (nodes ?? new List<SVMNode>()).Where(n => n != null).ToList();
            for (int i = 1; i < list.Count; i++)
            {
                // Sorting happens only when the order is broken; OrderBy is stable, so nodes with
                // equal indices keep their order.
                if (list[i].Index < list[i - 1].Index) { list = list.OrderBy(n => n.Index).ToList(); break; }
            }
            return new SparseVector(list.Select(n => n.Index).ToArray(), list.Select(n => n.Value).ToArray());
        }

        public static double Dot(SparseVector a, SparseVector b)
        {
            double sum = 0;
            int i = 0, j = 0;
            // This is a merge of two ascending index lists; an index in only one vector adds 0.
            while (i < a.Index.Length && j < b.Index.Length)
            {
                if (a.Index[i] == b.Index[j]) sum += a.Value[i++] * b.Value[j++];
                else if (a.Index[i] < b.Index[j]) i++;
                else j++;
            }
            return sum;
        }

        public static double SquaredDistance(SparseVector a, SparseVector b)
        {
            double sum = 0, d;
            int i = 0, j = 0;
            while (i < a.Index.Length || j < b.Index.Length)
            {
                // An index in only one vector adds its value squared; {1:3} and {2:4} give 9 + 16
                // = 25.
                if (j >= b.Index.Length || (i < a.Index.Length && a.Index[i] < b.Index[j])) d = a.Value[i++];
                else if (i >= a.Index.Length || b.Index[j] < a.Index[i]) d = b.Value[j++];
                else d = a.Value[i++] - b.Value[j++];
                sum += d * d;
            }
            return sum;
        }
    }
}
