namespace Welbetor.SytaTia.ML.Tools.RemoveOutliers.NetCore;
using System;

//
//統計用のクラス
//
public class Statistics {

    /// <summary>
    /// Returns a tail probability for |tValue|; the two-tailed value is the regularized incomplete
    /// beta at x = n/(n+t²), and the one-tailed value is half of it. For example, n = 4 and t = 2
    /// give x = 0.5.
    /// </summary>
    public double TDistribution(double tValue, int degreeOfFreedom,bool oneTailed) {
        return StudentsDistribution(tValue, degreeOfFreedom, oneTailed);
    }

    //t‐分布のメソッド
    //tValue :t値 n :自由度 oneTailed :片側
    /// <summary>Calculates the T-distribution function.</summary>
    /// <param name="tValue">The T-statistic value.</param>
    /// <param name="n">The degree of freedom.</param>
    /// <param name="oneTailed">One- or two-tailed distribution.</param>
    /// <returns>The T-distribution.</returns>
    private double StudentsDistribution(double tValue, int n, bool oneTailed) {
        tValue = Math.Abs(tValue);
        // Degrees of freedom above 300 are evaluated as 300; the check for values below 1 comes
        // after this cap.
        if (n > 300) n = 300;
        if (n < 1) throw new ArgumentOutOfRangeException("ExceptionStatisticalAnalysesStudentsNegativeFreedomDegree");

        // pvalue holds the complement, so both returns below undo it.
        double pvalue = 1.0 - this.BetaIncomplete(n / 2.0, 0.5, n / (n + tValue * tValue));
        if (oneTailed) return (1.0 - pvalue) / 2.0;
        return 1.0 - pvalue;
    }

    /// <summary>Computes the incomplete beta function.</summary>
    /// <param name="a">Alpha value.</param>
    /// <param name="b">Beta value.</param>
    /// <param name="x">The integral's upper bound.</param>
    /// <returns>Incomplete beta function.</returns>
    private double BetaIncomplete(double a, double b, double x) {
        double bt = double.NaN;
        if (x < 0 || x > 1) throw new ArgumentOutOfRangeException("ExceptionStatisticalAnalysesInvalidInputParameter");
        // The prefactor is zero at the ends so Math.Log(0) is never taken; x = 0 yields 0 and x =
        // 1 yields 1.
        if (x == 0 || x == 1) {
            bt = 0;
        } else {
            //Factors in front of the continued fraction.
            bt = Math.Exp(this.GammLn(a + b) - this.GammLn(a) - this.GammLn(b) + a * Math.Log(x) + b * Math.Log(1 - x));
        }
        // Beyond (a+1)/(a+b+2) the symmetry I_x(a,b) = 1 − I_(1−x)(b,a) is used, because the
        // continued fraction converges quickly only below that point.
        if (x < (a + 1) / (a + b + 2)) return bt * this.BetaCF(a, b, x) / a;
        return 1 - bt * this.BetaCF(b, a, 1 - x) / b;
    }

    /// <summary>Returns the value of the natural logarithm of gamma, for n > 0.</summary>
    /// <param name="n">Real valued argument for gamma.</param>
    /// <returns>Natural logarithm of gamma.</returns>
    private double GammLn(double n) {
        double x, tmp, ser;
        double[] cof = { 76.18009172947146, -86.50532032941678, 24.01409824083091,
                         -1.231739572450155, 1.208650973866179e-3, -5.395239384953e-6 };
        if (n < 0) throw new ArgumentOutOfRangeException("ExceptionStatisticalAnalysesGammaBetaNegativeParameters");
        int ni;
        x = tmp = n;
        tmp += 5.5;
        tmp -= (x + 0.5) * Math.Log(tmp);
        ser = 1.000000000190015;
        for (ni = 0; ni <= 5; ni++) ser += cof[ni] / ++x;
        return -tmp + Math.Log(2.5066282746310007 * ser / n);
    }

    /// <summary>Calculates continued fraction formula expression.
    /// Is used by <see cref="BetaIncomplete"/>.
    /// </summary>
    /// <param name="a">Alpha value.</param>
    /// <param name="b">Beta value.</param>
    /// <param name="x">The integral's upper bound.</param>
    /// <returns>The factor for incomplete beta function calculation.</returns>
    private double BetaCF(double a, double b, double x) {
        int maxit = 100;
        double eps = 3.0e-7;
        double fpmin = 1.0e-30;

        int m, m2;
        double aa, c, d, del, h, qab, qam, qap;

        qab = a + b; //These q's will be used in factors that occur
        qap = a + 1; //in the coefficients (6.4.6).
        qam = a - 1;
        c = 1; //First step of Lentz's method.
        d = 1 - qab * x / qap;
        // Lentz's method clamps near-zero denominators to fpmin so the reciprocals stay finite.
        if (Math.Abs(d) < fpmin) d = fpmin;
        d = 1 / d;
        h = d;
        for (m = 1; m <= maxit; m++) {
            m2 = 2 * m;
            aa = m * (b - m) * x / ((qam + m2) * (a + m2));
            d = 1.0 + aa * d; //One step (the even one) of the recurrence.
            if (Math.Abs(d) < fpmin) d = fpmin;
            c = 1.0 + aa / c;
            if (Math.Abs(c) < fpmin) c = fpmin;
            d = 1.0 / d;
            h *= d * c;
            aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
            d = 1.0 + aa * d; //Next step of the recurrence (the odd one).
            if (Math.Abs(d) < fpmin) d = fpmin;
            c = 1.0 + aa / c;
            if (Math.Abs(c) < fpmin) c = fpmin;
            d = 1.0 / d;
            del = d * c;
            h *= del;
            if (Math.Abs(del - 1.0) < eps) break; //Are we done?
        }
        // m exceeds maxit only when 100 iterations never reached the eps tolerance.
        if (m > maxit) throw new InvalidOperationException("ExceptionStatisticalAnalysesIncompleteBetaFunction");
        return h;
    }
}
