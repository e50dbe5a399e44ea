/*
 * Support vector machine for two-class, one-class and regression problems. Train casts each type
 * as the one quadratic program the nested Solver handles, min 0.5 a'Qa + p'a inside a box with an
 * equality constraint, choosing signs, linear term, upper bounds and a feasible starting alpha per
 * type. After solving it turns the alphas into support vectors, coefficients, rho and a margin.
 * Predict_Fx evaluates the decision function, SVMSaveModel and SVMLoadModel write and read it as
 * whitespace-separated text, and Kernel is the single kernel evaluation shared by training,
 * prediction and the solver's row cache.
 */
using System.Globalization;
using System.Text;

namespace Welbetor.SytaTia.ML.Tools.MelneZa.NetStandard
{
    /// <summary>
    /// Two-class / one-class / regression SVM: SMO training (second order working set selection of Fan, Chen and Lin),
    /// decision value and the libsvm-style model text file.
    /// </summary>
    public static class SVM
    {
        /// <summary>
        /// All numbers are written and parsed with the invariant culture, so a saved model reads
        /// back the same under any system locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Indexed by the integer value of SVMType and KernelType when saving and searched by
        /// position when loading, so their order has to follow those enums.
        /// </summary>
        private static readonly string[] TypeNames = { "c_svc", "nu_svc", "one_class", "epsilon_svr", "nu_svr" };
        private static readonly string[] KernelNames = { "linear", "polynomial", "rbf", "sigmoid", "precomputed" };

        /// <summary>Trains a model. On bad parameters or data the returned model has TotalnSV == -1.</summary>
        public static SVMModel Train(SVMProblem prob, SVMParameter param)
        {
            // Every early return hands back this model with TotalnSV = -1, so callers test that
            // field rather than catch an exception. A null param stores default parameters, but
            // IsValid then rejects the call.
            var model = new SVMModel { Parameter = param?.Clone() ?? new SVMParameter(), TotalnSV = -1 };
            if (!IsValid(prob, param)) return model;

            // Only the first prob.Length rows of X and Y are used; IsValid has checked that both
            // lists are at least that long.
            int l = prob.Length;
            var x = new SparseVector[l];
            for (int i = 0; i < l; i++) x[i] = SparseVector.From(prob.X[i]);
            double[] target = prob.Y.Take(l).ToArray();
            double[] labels = null;
            // n counts optimisation variables: l for classification and one-class, 2l for
            // regression, where variables t and t + l belong to row t.
            int n = l;
            sbyte[] y;
            double[] p, cap, alpha;
            bool isNu = param.SVMType == SVMType.NU_SVC || param.SVMType == SVMType.NU_SVR;

            switch (param.SVMType)
            {
                case SVMType.C_SVC:
                case SVMType.NU_SVC:
                    // the larger label (e.g. +1 of +1/-1) is the internal +1 class, so f(x) > 0 means that label
                    labels = target.Distinct().OrderByDescending(v => v).ToArray();
                    // Exactly two distinct targets are needed; a single class or three labels
                    // returns the invalid model.
                    if (labels.Length != 2) return model;
                    // Rows equal to the larger label get +1, all others -1; with targets 1 and -1,
                    // labels = [1, -1].
                    y = target.Select(v => v == labels[0] ? (sbyte)1 : (sbyte)-1).ToArray();
                    alpha = new double[l];
                    if (param.SVMType == SVMType.C_SVC)
                    {
                        // C-SVC minimises 0.5 a'Qa - sum a with every a in [0, C]; the all-zero
                        // start already meets y'a = 0.
                        p = Enumerable.Repeat(-1.0, l).ToArray();
                        cap = Enumerable.Repeat(param.C, l).ToArray();
                    }
                    else
                    {
                        // nu-SVC needs a total of nu*l/2 in each class with every alpha at most 1:
                        // nu = 0.5 and l = 10 need 2.5 per class, so a class of only 2 rows is
                        // rejected.
                        int nPos = y.Count(v => v > 0), nNeg = l - nPos;
                        if (param.Nu * l / 2 > Math.Min(nPos, nNeg)) return model;   // infeasible nu
                        p = new double[l];
                        cap = Enumerable.Repeat(1.0, l).ToArray();
                        // Alphas are filled in row order, at most 1 each, until each class totals
                        // nu*l/2: with 2.5, the first three positive rows get 1, 1 and 0.5 and the
                        // rest 0, which meets both equality constraints.
                        double sumPos = param.Nu * l / 2, sumNeg = sumPos;
                        for (int i = 0; i < l; i++)
                        {
                            if (y[i] > 0) { alpha[i] = Math.Min(1.0, sumPos); sumPos -= alpha[i]; }
                            else { alpha[i] = Math.Min(1.0, sumNeg); sumNeg -= alpha[i]; }
                        }
                    }
                    break;
                case SVMType.ONE_CLASS:
                    {
                        // One-class puts every row in one sign class with a zero linear term, and
                        // alpha starts summing to nu*l: nu = 0.25 and l = 10 give whole = 2 and
                        // alphas 1, 1, 0.5, then zeros.
                        y = Enumerable.Repeat((sbyte)1, l).ToArray();
                        p = new double[l];
                        cap = Enumerable.Repeat(1.0, l).ToArray();
                        alpha = new double[l];
                        int whole = (int)(param.Nu * l);
                        for (int i = 0; i < whole; i++) alpha[i] = 1;
                        if (whole < l) alpha[whole] = param.Nu * l - whole;
                    }
                    break;
                default:
                    // regression: variables alpha_i (sign +1) and alpha*_i (sign -1) for every row
                    n = 2 * l;
                    y = new sbyte[n];
                    p = new double[n];
                    cap = Enumerable.Repeat(param.C, n).ToArray();
                    alpha = new double[n];
                    // nu-SVR starts alpha_i and alpha*_i equal, each the smaller of C and what is
                    // left of C*nu*l/2, so every starting coefficient alpha_i - alpha*_i is zero.
                    double sum = param.C * param.Nu * l / 2;
                    for (int i = 0; i < l; i++)
                    {
                        y[i] = 1; y[i + l] = -1;
                        if (isNu)
                        {
                            p[i] = -target[i]; p[i + l] = target[i];
                            alpha[i] = alpha[i + l] = Math.Min(sum, param.C);
                            sum -= alpha[i];
                        }
                        else
                        {
                            // epsilon-SVR uses linear terms P - y and P + y with all alphas at 0,
                            // which meets the equality constraint.
                            p[i] = param.P - target[i]; p[i + l] = param.P + target[i];
                        }
                    }
                    break;
            }

            // Solver keeps the alpha array itself and updates it in place, so after Solve alpha is
            // the solution used below.
            var solver = new Solver(x, model.Parameter, y, p, cap, alpha, param.Eps, isNu);
            solver.Solve(out double rho, out double r, out double aQa);

            // coefficients of the decision function per training row
            double scale = param.SVMType == SVMType.NU_SVC ? r : 1.0;
            if (scale <= 0) return model;
            var coef = new double[l];
            // Classification and one-class use coef = alpha * y / scale; regression uses alpha_i -
            // alpha*_i, so alphas 0.3 and 0.1 on one row give 0.2.
            for (int i = 0; i < l; i++)
                coef[i] = n == l ? alpha[i] * y[i] / scale : alpha[i] - alpha[i + l];

            // Rows with a zero coefficient are not support vectors; in regression an equal alpha
            // pair cancels to zero as well.
            var svIdx = Enumerable.Range(0, l).Where(i => coef[i] != 0).ToList();
            if (labels != null)
            {
                // For two classes the support vectors are listed positive first, then negative,
                // matching Label order and the two NSV counts; one-class and regression do not
                // assign Label or NSV here.
                svIdx = svIdx.Where(i => y[i] > 0).Concat(svIdx.Where(i => y[i] < 0)).ToList();
                model.Label = labels;
                model.NSV = new[] { svIdx.Count(i => y[i] > 0), svIdx.Count(i => y[i] < 0) };
            }
            model.SV = svIdx.Select(i => x[i]).ToArray();
            model.SVCoef = svIdx.Select(i => coef[i]).ToArray();
            // rho is divided by the same scale as the coefficients, so f keeps its sign and its
            // zero set.
            model.Rho = new[] { rho / scale };
            model.TotalnSV = svIdx.Count;

            // ||w||^2 = sum_ij coef_i coef_j K(sv_i, sv_j) = alpha'Q alpha / scale^2, read from the final gradient
            double w2 = aQa / (scale * scale);
            // Margin = 2 / ||w||, so w2 = 4 gives 1; a w2 of 1e-300 or less gives 0 instead of a
            // huge value.
            model.Margin = w2 > 1e-300 ? 2.0 / Math.Sqrt(w2) : 0.0;
            return model;
        }

        /// <summary>Decision value f(x) = sum coef_i K(sv_i, x) - rho.</summary>
        public static double Predict_Fx(SVMModel model, List<SVMNode> x)
        {
            // Only Rho[0] is subtracted, and a model without Rho is treated as rho = 0; the cost
            // is one kernel evaluation per support vector.
            var v = SparseVector.From(x);
            double sum = 0;
            for (int i = 0; i < model.SV.Length; i++) sum += model.SVCoef[i] * Kernel(model.Parameter, model.SV[i], v);
            return sum - (model.Rho != null && model.Rho.Length > 0 ? model.Rho[0] : 0.0);
        }

        /// <summary>Writes the libsvm-style model text file (invariant culture, round-trip precision).</summary>
        public static void SVMSaveModel(string file, SVMModel model)
        {
            // A model without Parameter is written with default parameters. nr_class is always 2,
            // and the label and nr_sv lines appear only when both Label and NSV are set, as Train
            // does for two-class models. Each SV line is the coefficient followed by index:value
            // pairs.
            var prm = model.Parameter ?? new SVMParameter();
            var sb = new StringBuilder();
            sb.Append("svm_type ").Append(TypeNames[(int)prm.SVMType]).Append('\n');
            sb.Append("kernel_type ").Append(KernelNames[(int)prm.KernelType]).Append('\n');
            sb.Append("degree ").Append(prm.Degree.ToString(Inv)).Append('\n');
            sb.Append("gamma ").Append(F(prm.Gamma)).Append('\n');
            sb.Append("coef0 ").Append(F(prm.Coef0)).Append('\n');
            sb.Append("nr_class 2\n");
            sb.Append("total_sv ").Append(model.SV.Length.ToString(Inv)).Append('\n');
            sb.Append("rho ").Append(F(model.Rho != null && model.Rho.Length > 0 ? model.Rho[0] : 0.0)).Append('\n');
            if (model.Label != null && model.NSV != null)
            {
                sb.Append("label ").Append(string.Join(" ", model.Label.Select(F))).Append('\n');
                sb.Append("nr_sv ").Append(string.Join(" ", model.NSV.Select(k => k.ToString(Inv)))).Append('\n');
            }
            sb.Append("SV\n");
            for (int i = 0; i < model.SV.Length; i++)
            {
                sb.Append(F(model.SVCoef[i])).Append(' ');
                var sv = model.SV[i];
                for (int k = 0; k < sv.Index.Length; k++)
                    sb.Append(sv.Index[k].ToString(Inv)).Append(':').Append(F(sv.Value[k])).Append(' ');
                sb.Append('\n');
            }
            File.WriteAllText(file, sb.ToString());
        }

        /// <summary>Reads a model written by SVMSaveModel (or a two-class libsvm model file).</summary>
        public static SVMModel SVMLoadModel(string file)
        {
            var model = new SVMModel();
            var prm = model.Parameter;
            var svs = new List<SparseVector>();
            var coefs = new List<double>();
            bool inSV = false;
            // Header lines are read until a line starting with SV; unknown keys are ignored, an
            // unknown svm_type or kernel_type throws InvalidDataException, and malformed numbers
            // throw from the parsers.
            foreach (string line in File.ReadLines(file))
            {
                var tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length == 0) continue;
                if (inSV)
                {
                    // After SV, the first token of each line is the coefficient, and only later
                    // tokens containing ':' become index:value pairs.
                    coefs.Add(P(tok[0]));
                    var pairs = tok.Skip(1).Where(t => t.Contains(':')).Select(t => t.Split(':')).ToList();
                    svs.Add(new SparseVector(pairs.Select(a => int.Parse(a[0], Inv)).ToArray(), pairs.Select(a => P(a[1])).ToArray()));
                    continue;
                }
                var vals = tok.Skip(1).ToArray();
                switch (tok[0])
                {
                    case "SV": inSV = true; break;
                    case "svm_type": prm.SVMType = (SVMType)IndexOf(TypeNames, vals[0]); break;
                    case "kernel_type": prm.KernelType = (KernelType)IndexOf(KernelNames, vals[0]); break;
                    case "degree": prm.Degree = int.Parse(vals[0], Inv); break;
                    case "gamma": prm.Gamma = P(vals[0]); break;
                    case "coef0": prm.Coef0 = P(vals[0]); break;
                    case "rho": model.Rho = vals.Select(P).ToArray(); break;
                    case "label": model.Label = vals.Select(P).ToArray(); break;
                    case "nr_sv": model.NSV = vals.Select(v => int.Parse(v, Inv)).ToArray(); break;
                }
            }
            model.SV = svs.ToArray();
            model.SVCoef = coefs.ToArray();
            // TotalnSV is the number of SV lines read, so a loaded model never carries the -1 that
            // Train uses for failure.
            model.TotalnSV = svs.Count;
            return model;
        }

        internal static double Kernel(SVMParameter prm, SparseVector a, SparseVector b)
        {
            // Linear a·b, polynomial (gamma a·b + coef0)^degree, RBF exp(-gamma |a - b|^2),
            // sigmoid tanh(gamma a·b + coef0); PRECOMPUTED and any other value throw
            // NotSupportedException.
            switch (prm.KernelType)
            {
                case KernelType.LINEAR: return SparseVector.Dot(a, b);
                case KernelType.POLY: return Math.Pow(prm.Gamma * SparseVector.Dot(a, b) + prm.Coef0, prm.Degree);
                case KernelType.RBF: return Math.Exp(-prm.Gamma * SparseVector.SquaredDistance(a, b));
                case KernelType.SIGMOID: return Math.Tanh(prm.Gamma * SparseVector.Dot(a, b) + prm.Coef0);
                default: throw new NotSupportedException("kernel " + prm.KernelType);
            }
        }

        private static bool IsValid(SVMProblem prob, SVMParameter prm)
        {
            // The negated comparisons such as !(Eps > 0) also reject NaN. C must be positive for
            // C-SVC and both regressions, nu must lie in (0, 1] for nu-SVC, one-class and nu-SVR,
            // P must be non-negative for epsilon-SVR, every used target must be finite, and
            // precomputed kernels are refused.
            if (prob?.X == null || prob.Y == null || prm == null) return false;
            if (prob.Length <= 0 || prob.Length > prob.X.Count || prob.Length > prob.Y.Count) return false;
            if (!Enum.IsDefined(prm.SVMType) || !Enum.IsDefined(prm.KernelType) || prm.KernelType == KernelType.PRECOMPUTED) return false;
            if (prm.Gamma < 0 || (prm.KernelType == KernelType.POLY && prm.Degree < 0) || !(prm.Eps > 0)) return false;
            bool usesC = prm.SVMType == SVMType.C_SVC || prm.SVMType == SVMType.EPSILON_SVR || prm.SVMType == SVMType.NU_SVR;
            bool usesNu = prm.SVMType == SVMType.NU_SVC || prm.SVMType == SVMType.ONE_CLASS || prm.SVMType == SVMType.NU_SVR;
            if (usesC && !(prm.C > 0)) return false;
            if (usesNu && !(prm.Nu > 0 && prm.Nu <= 1)) return false;
            if (prm.SVMType == SVMType.EPSILON_SVR && !(prm.P >= 0)) return false;
            return prob.Y.Take(prob.Length).All(double.IsFinite);
        }

        /// <summary>
        /// F writes with "R" so the text parses back to the same double; P accepts signs, decimals
        /// and exponents.
        /// </summary>
        private static string F(double v) => v.ToString("R", Inv);
        private static double P(string s) => double.Parse(s, NumberStyles.Float, Inv);

        private static int IndexOf(string[] names, string name)
        {
            // An unknown name throws instead of being cast from -1 to an undefined enum value.
            int i = Array.IndexOf(names, name);
            if (i < 0) throw new InvalidDataException("unknown model value: " + name);
            return i;
        }

        /// <summary>
        /// SMO solver for  min 0.5 a'Qa + p'a  s.t.  y'a = const, 0 &lt;= a_i &lt;= cap_i,  Q_ij = y_i y_j K(x_i, x_j).
        /// Variable t uses row t % l (regression has two variables per row). With nu = true the working pair is taken
        /// from one sign class only (the extra equality constraint of the nu formulations).
        /// </summary>
        private sealed class Solver
        {
            /// <summary>
            /// Tau stands in for a zero or negative curvature so a step stays finite: with quad
            /// &lt;= 0 the step is gradient / 1e-12 and is then clipped to the box.
            /// </summary>
            private const double Tau = 1e-12;
            /// <summary>
            /// Kernel cache budget of 200 MiB, turned into a row count in the constructor.
            /// </summary>
            private const long CacheBytes = 200L << 20;
            private readonly SparseVector[] x;
            private readonly SVMParameter prm;
            private readonly sbyte[] y;
            /// <summary>
            /// a aliases the caller's alpha; G is kept equal to Q a + p after every update, and QD
            /// holds each variable's K(x, x).
            /// </summary>
            private readonly double[] p, cap, a, G, QD;
            private readonly double eps;
            private readonly bool nu;
            private readonly int n, l, maxRows;
            /// <summary>
            /// Cache keys are data row indices 0..l-1, and cacheOrder records insertion order for
            /// FIFO eviction.
            /// </summary>
            private readonly Dictionary<int, double[]> cache = new Dictionary<int, double[]>();
            private readonly Queue<int> cacheOrder = new Queue<int>();

            public Solver(SparseVector[] x, SVMParameter prm, sbyte[] y, double[] p, double[] cap, double[] alpha, double eps, bool nu)
            {
                this.x = x; this.prm = prm; this.y = y; this.p = p; this.cap = cap; a = alpha; this.eps = eps; this.nu = nu;
                l = x.Length; n = y.Length;
                // With l = 10,000 each row takes 80,000 bytes and 200 MiB holds 2,621 rows; with l
                // = 1,000 all 1,000 rows fit; at least 2 rows are always kept.
                maxRows = (int)Math.Max(2, Math.Min(l, CacheBytes / (8L * l)));
                G = new double[n];
                QD = new double[n];
                // Regression variables t and t + l share row t % l and therefore the same diagonal
                // entry.
                for (int t = 0; t < n; t++) QD[t] = Kernel(prm, x[t % l], x[t % l]);
            }

            private bool Up(int t) => a[t] >= cap[t];
            private bool Low(int t) => a[t] <= 0;
            /// <summary>
            /// Q_it = y_i y_t K is formed from the raw kernel row, so one cached row serves both
            /// variables of a regression pair.
            /// </summary>
            private double Q(double[] row, int i, int t) => y[i] * y[t] * row[t % l];

            /// <summary>Kernel row K(x_r, x_k), k = 0..l-1, with a simple FIFO cache.</summary>
            private double[] Row(int r)
            {
                // An evicted row stays valid for callers already holding it, since eviction only
                // drops the dictionary entry. For l >= 1000 the row is filled in parallel, each
                // iteration writing its own element.
                if (cache.TryGetValue(r, out var row)) return row;
                row = new double[l];
                var xr = x[r];
                if (l >= 1000) Parallel.For(0, l, k => row[k] = Kernel(prm, xr, x[k]));
                else for (int k = 0; k < l; k++) row[k] = Kernel(prm, xr, x[k]);
                if (cache.Count >= maxRows) cache.Remove(cacheOrder.Dequeue());
                cache[r] = row;
                cacheOrder.Enqueue(r);
                return row;
            }

            public void Solve(out double rho, out double r, out double aQa)
            {
                // The gradient starts as p plus a_i times column i of Q for every non-zero alpha,
                // so an all-zero start fetches no kernel rows.
                Array.Copy(p, G, n);
                for (int i = 0; i < n; i++)
                {
                    if (Low(i)) continue;
                    var row = Row(i % l);
                    for (int t = 0; t < n; t++) G[t] += a[i] * Q(row, i, t);
                }

                // At least ten million iterations, or 100 per variable once n exceeds 100,000;
                // reaching the cap stops with the current alpha.
                long maxIter = Math.Max(10_000_000L, 100L * n);
                for (long iter = 0; iter < maxIter; iter++)
                {
                    int i, j;
                    // The loop ends early once selection finds no pair that violates optimality by
                    // eps or more.
                    if (!(nu ? SelectNu(out i, out j) : Select(out i, out j))) break;
                    Update(i, j);
                }

                aQa = 0;
                // Because G = Qa + p, the sum of a_t (G_t - p_t) is a'Qa without another kernel
                // pass.
                for (int t = 0; t < n; t++) aQa += a[t] * (G[t] - p[t]);
                if (nu)
                {
                    // Per-sign offsets r1 and r2 give rho = (r1 - r2) / 2 and r = (r1 + r2) / 2;
                    // r1 = 1.2 and r2 = 0.8 give rho 0.2 and r 1.0.
                    double r1 = NuRho(1), r2 = NuRho(-1);
                    rho = (r1 - r2) / 2;
                    r = (r1 + r2) / 2;
                }
                else
                {
                    rho = CalcRho();
                    r = 0;
                }
            }

            /// <summary>i maximizes -y_t G_t over I_up; j minimizes the second order objective decrease over I_low.</summary>
            private bool Select(out int outI, out int outJ)
            {
                double gMax = double.NegativeInfinity, gMax2 = double.NegativeInfinity, objMin = double.PositiveInfinity;
                int i = -1, j = -1;
                for (int t = 0; t < n; t++)
                {
                    // For t in I_up (y = +1 below its cap, or y = -1 above zero) v = -y_t G_t; i
                    // takes the largest v, later indices winning ties.
                    double v = y[t] > 0 ? (Up(t) ? double.NegativeInfinity : -G[t]) : (Low(t) ? double.NegativeInfinity : G[t]);
                    if (v >= gMax && v > double.NegativeInfinity) { gMax = v; i = t; }
                }
                double[] rowI = i >= 0 ? Row(i % l) : null;
                for (int t = 0; t < n; t++)
                {
                    // Only I_low variables (y = +1 above zero, or y = -1 below its cap) can be j;
                    // gMax2 tracks their largest y_t G_t.
                    if (y[t] > 0 ? Low(t) : Up(t)) continue;
                    double v = -y[t] * G[t];                       // = -y_t G_t seen from I_low
                    gMax2 = Math.Max(gMax2, -v);
                    double gradDiff = gMax + y[t] * G[t];
                    // Pairs with gradDiff <= 0 cannot lower the objective and are skipped.
                    if (i < 0 || gradDiff <= 0) continue;
                    double quad = QD[i] + QD[t] - 2 * rowI[t % l];   // |phi_i - phi_t|^2 whatever the signs
                    // obj estimates the objective change of a step on (i, t), and the most
                    // negative value picks j.
                    double obj = -gradDiff * gradDiff / (quad > 0 ? quad : Tau);
                    if (obj <= objMin) { objMin = obj; j = t; }
                }
                outI = i; outJ = j;
                // The solve stops once the maximal violation gMax + gMax2 is below eps: with eps =
                // 0.001, gMax = 0.0004 and gMax2 = 0.0005 sum to 0.0009 and end it.
                return gMax + gMax2 >= eps && j >= 0;
            }

            /// <summary>Same as Select, but i and j always share the sign y.</summary>
            private bool SelectNu(out int outI, out int outJ)
            {
                double gMaxP = double.NegativeInfinity, gMaxN = double.NegativeInfinity;
                int ip = -1, iN = -1, j = -1;
                for (int t = 0; t < n; t++)
                {
                    // For each sign, the variable that can still move in the improving direction
                    // with the largest violation becomes that sign's candidate i.
                    if (y[t] > 0) { if (!Up(t) && -G[t] >= gMaxP) { gMaxP = -G[t]; ip = t; } }
                    else if (!Low(t) && G[t] >= gMaxN) { gMaxN = G[t]; iN = t; }
                }
                double[] rowP = ip >= 0 ? Row(ip % l) : null, rowN = iN >= 0 ? Row(iN % l) : null;
                double gMaxP2 = double.NegativeInfinity, gMaxN2 = double.NegativeInfinity, objMin = double.PositiveInfinity;
                for (int t = 0; t < n; t++)
                {
                    if (y[t] > 0 ? Low(t) : Up(t)) continue;
                    // j is paired with the candidate i of its own sign, so each step stays within
                    // one sign class and keeps both per-class sums.
                    int i = y[t] > 0 ? ip : iN;
                    double gradDiff;
                    if (y[t] > 0) { gMaxP2 = Math.Max(gMaxP2, G[t]); gradDiff = gMaxP + G[t]; }
                    else { gMaxN2 = Math.Max(gMaxN2, -G[t]); gradDiff = gMaxN - G[t]; }
                    if (i < 0 || gradDiff <= 0) continue;
                    double quad = QD[i] + QD[t] - 2 * (y[t] > 0 ? rowP : rowN)[t % l];
                    double obj = -gradDiff * gradDiff / (quad > 0 ? quad : Tau);
                    if (obj <= objMin) { objMin = obj; j = t; }
                }
                outI = j >= 0 ? (y[j] > 0 ? ip : iN) : -1; outJ = j;
                // The solve continues while either sign class still violates optimality by eps or
                // more.
                return Math.Max(gMaxP + gMaxP2, gMaxN + gMaxN2) >= eps && j >= 0;
            }

            /// <summary>Analytic two-variable step along y_i a_i + y_j a_j = const, clipped to the box.</summary>
            private void Update(int i, int j)
            {
                double[] rowI = Row(i % l), rowJ = Row(j % l);
                double qij = Q(rowI, i, j), ci = cap[i], cj = cap[j];
                double oldI = a[i], oldJ = a[j], ai = oldI, aj = oldJ;
                // For y_i != y_j the step keeps a_i - a_j fixed, and the clipping below moves the
                // pair back into [0, ci] x [0, cj] along that line.
                if (y[i] != y[j])
                {
                    double quad = QD[i] + QD[j] + 2 * qij;
                    double delta = (-G[i] - G[j]) / (quad > 0 ? quad : Tau), diff = ai - aj;
                    ai += delta; aj += delta;
                    if (diff > 0) { if (aj < 0) { aj = 0; ai = diff; } }
                    else if (ai < 0) { ai = 0; aj = -diff; }
                    if (diff > ci - cj) { if (ai > ci) { ai = ci; aj = ci - diff; } }
                    else if (aj > cj) { aj = cj; ai = cj + diff; }
                }
                else
                {
                    // For y_i = y_j the step keeps a_i + a_j fixed: with sum 1.5 and both caps 1,
                    // a proposed (1.3, 0.2) clips to (1, 0.5).
                    double quad = QD[i] + QD[j] - 2 * qij;
                    double delta = (G[i] - G[j]) / (quad > 0 ? quad : Tau), sum = ai + aj;
                    ai -= delta; aj += delta;
                    if (sum > ci) { if (ai > ci) { ai = ci; aj = sum - ci; } }
                    else if (aj < 0) { aj = 0; ai = sum; }
                    if (sum > cj) { if (aj > cj) { aj = cj; ai = sum - cj; } }
                    else if (ai < 0) { ai = 0; aj = sum; }
                }
                a[i] = ai; a[j] = aj;
                double dI = ai - oldI, dJ = aj - oldJ;
                // Every gradient entry is updated from the two changed alphas, costing O(n) per
                // step plus at most two kernel rows.
                for (int t = 0; t < n; t++) G[t] += Q(rowI, i, t) * dI + Q(rowJ, j, t) * dJ;
            }

            /// <summary>rho = mean of y_t G_t over free variables, else the middle of the feasible interval.</summary>
            private double CalcRho()
            {
                // With free variables rho is their mean y G, so values 0.9 and 1.1 give 1.0; with
                // none free, variables at 0 or at their cap bound an interval whose middle is
                // used.
                double ub = double.PositiveInfinity, lb = double.NegativeInfinity, sum = 0;
                int free = 0;
                for (int t = 0; t < n; t++)
                {
                    double yg = y[t] * G[t];
                    if (Up(t)) { if (y[t] < 0) ub = Math.Min(ub, yg); else lb = Math.Max(lb, yg); }
                    else if (Low(t)) { if (y[t] > 0) ub = Math.Min(ub, yg); else lb = Math.Max(lb, yg); }
                    else { free++; sum += yg; }
                }
                return free > 0 ? sum / free : Middle(lb, ub);
            }

            /// <summary>Per-sign-class offset of the nu formulations.</summary>
            private double NuRho(int sign)
            {
                // Same rule for one sign class, using G itself: variables at the cap raise the
                // lower bound and those at zero lower the upper bound.
                double ub = double.PositiveInfinity, lb = double.NegativeInfinity, sum = 0;
                int free = 0;
                for (int t = 0; t < n; t++)
                {
                    if (y[t] != sign) continue;
                    if (Up(t)) lb = Math.Max(lb, G[t]);
                    else if (Low(t)) ub = Math.Min(ub, G[t]);
                    else { free++; sum += G[t]; }
                }
                return free > 0 ? sum / free : Middle(lb, ub);
            }

            private static double Middle(double lb, double ub)
            {
                // lb = -1 and ub = 3 give 1; an infinite side is replaced by the finite one, and
                // two infinite sides give 0.
                if (double.IsInfinity(ub)) return double.IsInfinity(lb) ? 0 : lb;
                return double.IsInfinity(lb) ? ub : (ub + lb) / 2;
            }
        }
    }
}
