using System.Collections.Generic;

namespace Meldero.Engine.Leibniz.Financial
{
    /// <summary>
    /// The cash-flow category: NPV / NFV / IRR / MIRR / PB / DPB.
    /// </summary>
    /// <remarks>
    /// Cash flows are given as CF0 followed by groups of an amount and a
    /// frequency; a group's frequency (<c>Fⱼ</c>) counts the periods that
    /// group's cash flow is paid over. Rates are given in percent and scaled
    /// to machine rates by dividing by 100. The functions that expand the
    /// groups into single flows require non-negative whole frequencies,
    /// including 0 (a zero-period group).
    /// </remarks>
    internal static class CashFlow
    {
        /// <summary>Tolerance for the core Newton–Raphson iterations.</summary>
        private const double IterTolerance = 1e-9;

        /// <summary>Iteration cap for the core Newton–Raphson iterations.</summary>
        private const int IterMaxIterations = 1000;

        /// <summary>
        /// The machine-rate domain of the IRR search, <c>[-0.9999, 100.0]</c>;
        /// the upper bound also serves as the percent-to-rate divisor.
        /// </summary>
        private const double IrrDomainLo = -0.9999;
        private const double IrrDomainHi = 100.0;

        /// <summary>Fine step of the bracket search at the guess (0.0005 machine rate = 0.05 percentage points); 2000 fine probes cover a ±1.0 neighbourhood of the guess.</summary>
        private const double IrrFineStep = 0.0005;

        /// <summary>Coarse step of the bracket search beyond the fine band (0.05 machine rate = 5 percentage points per step), walking out to the domain bounds.</summary>
        private const double IrrCoarseStep = 0.05;

        /// <summary>Number of fine probes around the guess; beyond this the search switches to the coarse step.</summary>
        private const int IrrFineProbes = 2000;

        /// <summary>Total probe cap per direction (2000 fine + 2000 coarse) for the bracket search.</summary>
        private const int IrrMaxProbes = 4000;

        // ------------------------------------------------------- NPV / NFV

        /// <summary>
        /// NPV(I, CF0, CF1, F1, ...). <c>term_j = CFⱼ·
        /// [(1−(1+i)^(−Fⱼ))/i]·(1+i)^(−F0ⱼ)</c> summed over all groups, with
        /// <c>F0ⱼ</c> the cumulative frequency of the groups before group <c>j</c>.
        /// </summary>
        public static EngineResult<Value> Npv(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "npv", "discount rate", out double i, out var error)
                || !FinancialValues.TryReadScalar(args[1], "npv", "CF0", out double cf0, out error)
                || !FinancialValues.TryReadCashFlowGroups(args[2], "npv", out double[] amounts, out double[] freqs, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            // The percent rate is divided by IrrDomainHi, which equals 100, to get the machine
            // rate. Example: 8 becomes 0.08.
            return FinancialValues.Scalar(
                NpvValue(i / IrrDomainHi, cf0, amounts, freqs), "npv");
        }

        /// <summary>
        /// NFV(I, CF0, CF1, F1, ...): <c>(1+i)^(ΣFⱼ)·NPV(...)</c>,
        /// i.e. the NPV carried forward to the last time period.
        /// </summary>
        public static EngineResult<Value> Nfv(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "nfv", "discount rate", out double i, out var error)
                || !FinancialValues.TryReadScalar(args[1], "nfv", "CF0", out double cf0, out error)
                || !FinancialValues.TryReadCashFlowGroups(args[2], "nfv", out double[] amounts, out double[] freqs, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            // NFV = (1+i)^(ΣFⱼ)·NPV over the machine rate.
            double iMachine = i / IrrDomainHi;
            double npvValue = NpvValue(iMachine, cf0, amounts, freqs);
            // A frequency need not be a whole number here. NPV and NFV use the annuity formula
            // directly and never expand the groups.
            double totalFreq = 0;
            foreach (double f in freqs)
            {
                totalFreq += f;
            }
            return FinancialValues.Scalar(System.Math.Pow(1 + iMachine, totalFreq) * npvValue, "nfv");
        }

        /// <summary>NPV core, shared by <see cref="Npv"/>, <see cref="Nfv"/> and <see cref="Irr"/>.</summary>
        private static double NpvValue(double i, double cf0, double[] amounts, double[] freqs)
        {
            double sum = cf0;
            double cumulativeFreq = 0;
            for (int j = 0; j < amounts.Length; j++)
            {
                double f = freqs[j];
                double amount = amounts[j];

                double annuityFactor;
                // Close to a zero rate the annuity formula becomes 0/0, so its limit is used
                // instead. Each flow then counts at face value, f times.
                if (System.Math.Abs(i) < 1e-15)
                {
                    annuityFactor = f;
                }
                else
                {
                    annuityFactor = (1 - System.Math.Pow(1 + i, -f)) / i;
                }

                double discount = System.Math.Abs(i) < 1e-15 ? 1 : System.Math.Pow(1 + i, -cumulativeFreq);
                sum += amount * annuityFactor * discount;
                // A group starts where all earlier groups end. Example: frequencies 3 and 2 put
                // group 2's annuity at period 3.
                cumulativeFreq += f;
            }

            return sum;
        }

        // ------------------------------------------------------------- IRR

        /// <summary>
        /// IRR(CF0, CF1, F1, …[, guess %]) — the internal rate of return as a
        /// percentage, the rate at which the discounted cash flows sum to zero.
        /// The guess is scaled to a machine rate and clamped to the search
        /// domain; the root nearest the guess is returned.
        /// </summary>
        public static EngineResult<Value> Irr(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "irr", "CF0", out double cf0, out var error)
                || !FinancialValues.TryReadCashFlowGroups(args[1], "irr", out double[] amounts, out double[] freqs, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            // Initial guess: optional 3rd argument in percentage points;
            // default 0.
            double guess = 0.0;
            if (args.Count > 2)
            {
                if (!FinancialValues.TryReadScalar(args[2], "irr", "guess", out double guessPct, out error))
                {
                    return EngineResult<Value>.Fail(error!);
                }

                // The guess is clamped into the search domain so that probing always starts inside
                // it. Example: 20000% becomes 100.0.
                guess = System.Math.Clamp(guessPct / IrrDomainHi, IrrDomainLo, IrrDomainHi);
            }

            if (!TrySelectRoot(i => NpvValue(i, cf0, amounts, freqs), guess,
                    RegisterScale(cf0, amounts, freqs), out double root))
            {
                return EngineResult<Value>.Fail(FinancialErrors.Convergence("irr", IterMaxIterations));
            }

            return FinancialValues.Scalar(root * IrrDomainHi, "irr");
        }

        /// <summary>
        /// Selects a root of the objective on the IRR machine-rate domain.
        /// A centre already within tolerance of zero is returned directly;
        /// otherwise probing steps outward from the centre in both directions,
        /// first by the fine then by the coarse step, up to the domain bounds.
        /// The first probe step at which a sign change is bracketed and refined
        /// decides the result; when both directions yield a root, the one
        /// nearer the centre wins.
        /// </summary>
        private static bool TrySelectRoot(System.Func<double, double> objective, double centre, double scale, out double root)
        {
            root = 0.0;
            double fCentre = objective(centre);
            // The zero tolerance is scaled by the total cash, with a floor of 1. Large cash flows
            // can therefore be accepted with proportionally larger NPV residues.
            if (double.IsFinite(fCentre) && System.Math.Abs(fCentre) <= IterTolerance * System.Math.Max(1.0, scale))
            {
                root = centre;
                return true;
            }

            double prevUp = centre, fPrevUp = fCentre; // lower point of the upward bin
            double prevDn = centre, fPrevDn = fCentre; // upper point of the downward bin
            // When the centre already sits on a bound, that direction is closed from the start.
            bool upOpen = centre < IrrDomainHi, dnOpen = centre > IrrDomainLo;
            for (int k = 1; k <= IrrMaxProbes && (upOpen | dnOpen); k++)
            {
                double step = ProbeMagnitude(k);

                bool found = false;
                double best = 0.0;

                if (upOpen)
                {
                    double candidate = centre + step;
                    if (candidate >= IrrDomainHi)
                    {
                        candidate = IrrDomainHi;
                        upOpen = false;
                    }

                    double fCandidate = objective(candidate);
                    // Each probe tests only the bin between its previous point and the new one. A
                    // double root that touches zero without changing sign inside a bin is not
                    // detected.
                    if (Brackets(fPrevUp, fCandidate) && TryRefine(objective, prevUp, candidate, scale, out double upRoot))
                    {
                        best = upRoot;
                        found = true;
                    }

                    prevUp = candidate;
                    fPrevUp = fCandidate;
                }

                if (dnOpen)
                {
                    double candidate = centre - step;
                    if (candidate <= IrrDomainLo)
                    {
                        candidate = IrrDomainLo;
                        dnOpen = false;
                    }

                    double fCandidate = objective(candidate);
                    if (Brackets(fCandidate, fPrevDn) && TryRefine(objective, candidate, prevDn, scale, out double downRoot))
                    {
                        // The up direction is checked first. A down root replaces it only when it
                        // is strictly nearer the centre, so ties go to the up root.
                        if (!found || System.Math.Abs(downRoot - centre) < System.Math.Abs(best - centre))
                        {
                            best = downRoot;
                            found = true;
                        }
                    }

                    prevDn = candidate;
                    fPrevDn = fCandidate;
                }

                if (found)
                {
                    root = best;
                    return true;
                }
            }

            return false;
        }

        private static double ProbeMagnitude(int k)
            => k <= IrrFineProbes ? k * IrrFineStep : 1.0 + ((k - IrrFineProbes) * IrrCoarseStep);

        private static bool Brackets(double fa, double fb)
            => double.IsFinite(fa) && double.IsFinite(fb) && ((fa <= 0.0 && fb >= 0.0) || (fa >= 0.0 && fb <= 0.0));

        /// <summary>
        /// Refines a bracketed interval with the Newton–Raphson/bisection
        /// solver, starting at its midpoint; succeeds only with a finite root.
        /// </summary>
        private static bool TryRefine(System.Func<double, double> objective, double lo, double hi, double scale, out double root)
            => Solve.NewtonWithBisection(objective, 0.5 * (lo + hi), lo, hi, IterTolerance, scale, IterMaxIterations, out root)
                && double.IsFinite(root);

        /// <summary>
        /// The problem's total undiscounted cash, so the |NPV| zero threshold
        /// scales with the data.
        /// </summary>
        private static double RegisterScale(double cf0, double[] amounts, double[] freqs)
        {
            double scale = System.Math.Abs(cf0);
            for (int j = 0; j < amounts.Length; j++)
            {
                // The frequency weights each group, so a group repeated 10 times contributes ten
                // times its amount to the scale.
                scale += System.Math.Abs(amounts[j]) * System.Math.Abs(freqs[j]);
            }

            return scale;
        }

        // ------------------------------------------------------------ MIRR

        /// <summary>
        /// MIRR(CF0, CF1, F1, …, financing %, reinvestment %) — the modified
        /// internal rate of return. <c>MIRR = [Σ_{CFⱼ&gt;0} CFⱼ·(1+I₂)^(n−j) /
        /// −Σ_{CFⱼ&lt;0} CFⱼ/(1+I₁)^j]^(1/n) − 1</c> as a percentage, where n is
        /// the total number of periods, I₁ the financing rate applied to
        /// negative cash flows and I₂ the reinvestment rate applied to positive
        /// cash flows. Degenerate inputs (all cash flows of one sign, a
        /// non-positive resulting ratio) return a domain error.
        /// </summary>
        public static EngineResult<Value> Mirr(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "mirr", "CF0", out double cf0, out var error)
                || !FinancialValues.TryReadCashFlowGroups(args[1], "mirr", out double[] amounts, out double[] freqs, out error)
                || !FinancialValues.TryReadScalar(args[2], "mirr", "financing rate", out double rateNeg, out error)
                || !FinancialValues.TryReadScalar(args[3], "mirr", "reinvestment rate", out double ratePos, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!TryExpand(cf0, amounts, freqs, "mirr", out double[] flows, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            double iNeg = rateNeg / 100.0;
            double iPos = ratePos / 100.0;
            // n is the number of periods after CF0. If every group has frequency 0, n is 0 and the
            // error below applies.
            int n = flows.Length - 1;

            bool hasNeg = false, hasPos = false;
            double negSum = 0, posSum = 0;
            for (int j = 0; j < flows.Length; j++)
            {
                double cf = flows[j];
                if (cf > 0)
                {
                    hasPos = true;
                    // Positive flows are compounded forward to period n at the reinvestment rate.
                    // Negative flows are discounted back to time 0 at the financing rate.
                    posSum += cf * System.Math.Pow(1 + iPos, n - j);
                }
                else if (cf < 0)
                {
                    hasNeg = true;
                    negSum += cf / System.Math.Pow(1 + iNeg, j);
                }
            }

            if (!hasNeg || !hasPos)
            {
                return EngineResult<Value>.Fail(FinancialErrors.Domain(
                    "mirr", "all cash flows have the same sign; MIRR is undefined"));
            }

            // negSum is strictly negative here, so the ratio's sign depends only on posSum.
            double ratio = posSum / -negSum;
            if (ratio <= 0 || n <= 0)
            {
                return EngineResult<Value>.Fail(FinancialErrors.Domain(
                    "mirr", "MIRR ratio is non-positive"));
            }

            return FinancialValues.Scalar((System.Math.Pow(ratio, 1.0 / n) - 1) * 100.0, "mirr");
        }

        // ----------------------------------------------------- PB / DPB

        /// <summary>
        /// PB(CF0, CF1, F1, …) — the payback period: the point, interpolated
        /// within a period, at which the cumulative cash flow (no discounting)
        /// first becomes non-negative. Time periods are numbered from 0, CF0
        /// occurring at time 0. Never-recovered inputs return a domain error.
        /// </summary>
        public static EngineResult<Value> Pb(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "pb", "CF0", out double cf0, out var error)
                || !FinancialValues.TryReadCashFlowGroups(args[1], "pb", out double[] amounts, out double[] freqs, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!TryExpand(cf0, amounts, freqs, "pb", out double[] flows, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            return PaybackOf(flows, 0.0, "pb");
        }

        /// <summary>
        /// DPB(I, CF0, CF1, F1, …) — the discounted payback period: PB over
        /// the discounted payments — cash flow j is discounted by
        /// <c>(1+i)^j</c>. Same conventions and errors as <see cref="Pb"/>;
        /// an I of 0 reduces it to plain PB.
        /// </summary>
        public static EngineResult<Value> Dpb(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "dpb", "discount rate", out double i, out var error)
                || !FinancialValues.TryReadScalar(args[1], "dpb", "CF0", out double cf0, out error)
                || !FinancialValues.TryReadCashFlowGroups(args[2], "dpb", out double[] amounts, out double[] freqs, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!TryExpand(cf0, amounts, freqs, "dpb", out double[] flows, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            return PaybackOf(flows, i / 100.0, "dpb");
        }

        /// <summary>
        /// The payback computation shared by PB and DPB: periods are the flow
        /// indices from 0, each flow discounted by <c>(1+rate)^index</c>; the
        /// result is <c>index − 1 − cumulativeBeforeCrossing /
        /// discountedCrossingFlow</c>. A negligible crossing flow
        /// (|flow| &lt; 1e-300) returns <c>index − 1</c>.
        /// </summary>
        private static EngineResult<Value> PaybackOf(double[] flows, double rate, string fn)
        {
            double cum = 0;
            double prevCum = 0;
            for (int t = 0; t < flows.Length; t++)
            {
                // The first cumulative crossing after time 0 decides the result, even if the
                // cumulative total later turns negative again.
                double dcf = rate == 0.0 ? flows[t] : flows[t] / System.Math.Pow(1 + rate, t);
                prevCum = cum;
                cum += dcf;
                if (cum >= 0 && t > 0)
                {
                    double dcfCross = dcf;
                    if (System.Math.Abs(dcfCross) < 1e-300)
                    {
                        return FinancialValues.Scalar(t - 1.0, fn);
                    }

                    // prevCum is negative and dcfCross positive at a crossing, so frac lies in (0,
                    // 1]. Example: cumulative −100 then a flow of +400 gives 0.25, and so a
                    // payback of t−1+0.25.
                    double frac = -prevCum / dcfCross;
                    return FinancialValues.Scalar(t - 1.0 + frac, fn);
                }

                // A non-negative CF0 counts as paid back at time 0.
                if (t == 0 && cum >= 0)
                {
                    return FinancialValues.Scalar(0.0, fn);
                }
            }

            return EngineResult<Value>.Fail(FinancialErrors.Domain(
                fn, "cumulative cash flow never reaches zero (never recovered)"));
        }

        /// <summary>
        /// Expands CF0 plus the (amount, frequency) groups into the indexed
        /// flow sequence {CF0, then each group's amount repeated frequency
        /// times}, requiring non-negative whole frequencies.
        /// </summary>
        private static bool TryExpand(double cf0, double[] amounts, double[] freqs, string fn, out double[] flows, out EngineError? error)
        {
            var flowList = new List<double> { cf0 };
            for (int j = 0; j < amounts.Length; j++)
            {
                double f = freqs[j];
                // The whole-number test tolerates rounding noise up to IterTolerance, so
                // 2.0000000001 expands as 2.
                if (f < 0 || System.Math.Abs(f - System.Math.Round(f)) > IterTolerance)
                {
                    flows = System.Array.Empty<double>();
                    error = FinancialErrors.Domain(
                        fn, $"group {j + 1} frequency must be a non-negative whole number for this function");
                    return false;
                }

                int count = (int)System.Math.Round(f);
                for (int c = 0; c < count; c++)
                {
                    flowList.Add(amounts[j]);
                }
            }

            flows = flowList.ToArray();
            error = null;
            return true;
        }
    }
}
