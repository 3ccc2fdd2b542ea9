/*
 * Holds the outputs of LU, QR, SVD and symmetric eigen decompositions as sealed records with
 * init-only properties. Each constructor stores its arguments unchanged, and each Deconstruct
 * returns them in constructor order so callers can unpack a result positionally.
 */
namespace Meldero.Engine.Leibniz.MathNetGuard;

using global::MathNet.Numerics.LinearAlgebra;

public sealed record LuResult
{
    /// <summary>
    /// The matrix references are stored as passed, without copying, so later changes to a passed
    /// matrix show through this record.
    /// </summary>
    public LuResult(Matrix<double> L, Matrix<double> U, Matrix<double> P, int PermutationSign)
    {
        this.L = L;
        this.U = U;
        this.P = P;
        this.PermutationSign = PermutationSign;
    }

    public Matrix<double> L { get; init; }
    public Matrix<double> U { get; init; }
    public Matrix<double> P { get; init; }
    public int PermutationSign { get; init; }

    /// <summary>
    /// Out parameters follow the constructor's order, so var (l, u, p, sign) = result unpacks all
    /// four values.
    /// </summary>
    public void Deconstruct(out Matrix<double> L, out Matrix<double> U, out Matrix<double> P, out int PermutationSign)
    {
        L = this.L;
        U = this.U;
        P = this.P;
        PermutationSign = this.PermutationSign;
    }
}

public sealed record QrResult
{
    public QrResult(Matrix<double> Q, Matrix<double> R)
    {
        this.Q = Q;
        this.R = R;
    }

    public Matrix<double> Q { get; init; }
    public Matrix<double> R { get; init; }

    public void Deconstruct(out Matrix<double> Q, out Matrix<double> R)
    {
        Q = this.Q;
        R = this.R;
    }
}

public sealed record SvdResult
{
    /// <summary>
    /// SingularValues keeps the caller's array reference; record equality compares arrays by
    /// reference, so two results holding equal values in separate arrays are not equal.
    /// </summary>
    public SvdResult(Matrix<double> U, Matrix<double> S, Matrix<double> V, double[] SingularValues)
    {
        this.U = U;
        this.S = S;
        this.V = V;
        this.SingularValues = SingularValues;
    }

    public Matrix<double> U { get; init; }
    public Matrix<double> S { get; init; }
    public Matrix<double> V { get; init; }
    public double[] SingularValues { get; init; }

    public void Deconstruct(out Matrix<double> U, out Matrix<double> S, out Matrix<double> V, out double[] SingularValues)
    {
        U = this.U;
        S = this.S;
        V = this.V;
        SingularValues = this.SingularValues;
    }
}

public sealed record SymmetricEigenResult
{
    /// <summary>
    /// Eigenvalues is likewise held by reference, so mutating that array after construction changes
    /// this record's contents.
    /// </summary>
    public SymmetricEigenResult(double[] Eigenvalues, Matrix<double> Eigenvectors)
    {
        this.Eigenvalues = Eigenvalues;
        this.Eigenvectors = Eigenvectors;
    }

    public double[] Eigenvalues { get; init; }
    public Matrix<double> Eigenvectors { get; init; }

    public void Deconstruct(out double[] Eigenvalues, out Matrix<double> Eigenvectors)
    {
        Eigenvalues = this.Eigenvalues;
        Eigenvectors = this.Eigenvectors;
    }
}
