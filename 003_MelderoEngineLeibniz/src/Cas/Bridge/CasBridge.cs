/*
 * Converts between the IR expression tree and the CAS expression model in both directions. ToCas
 * walks the IR recursively: numeric literals become exact rationals, variables become symbols, and
 * operators and calls go through CasBuilder so the CAS side receives its builder-made forms. ToIr
 * walks back from a CAS node and rebuilds left-nested binary trees from the sorted terms and
 * factors of sums and products. Round trips are not always identity: "ln" comes back as "log", "a
 * / b" comes back as a product with a power of -1, and CasUndefined comes back as a plain
 * "undefined" call.
 */
using System.Globalization;
using System.Numerics;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Cas.Bridge;

public static class CasBridge
{
    /// <summary>
    /// Dispatches on the concrete node type and recurses through the helpers below. Any node kind
    /// not matched here raises CasBridgeException rather than being approximated.
    /// </summary>
    public static CasExpression ToCas(IrExpression expr)
    {
        ArgumentNullException.ThrowIfNull(expr);

        return expr switch
        {
            NumberLiteral num => NumberToCas(num),
            VariableReference variable => Ir.CasBuilder.Symbol(variable.Name),
            UnaryOperator unary => UnaryToCas(unary),
            BinaryOperator bin => BinaryToCas(bin),
            FunctionCall func => FunctionToCas(func),
            _ => throw new CasBridgeException($"IR node '{expr.Kind}' is outside the v1 CAS surface and cannot be translated to a CasExpression.")
        };
    }

    /// <summary>
    /// Every accepted literal type becomes a CasRational, so no floating-point value reaches the
    /// CAS side. Any other Type string, including null, falls to the default case and throws.
    /// </summary>
    private static CasExpression NumberToCas(NumberLiteral n)
    {
        switch (n.Type)
        {
            case "Int":
            case "BigInt":
                return new CasRational(new BigRational(BigInteger.Parse(n.Value, CultureInfo.InvariantCulture)));
            case "BigRational":
                return new CasRational(BigRational.Parse(n.Value));
            case "Num":
                // "Num" text is parsed digit by digit rather than through double, so "0.1" becomes
                // exactly 1/10.
                return new CasRational(ParseExactDecimal(n.Value));
            default:
                throw new CasBridgeException(
                    $"NumberLiteral type '{n.Type}' is not an exact numeric type; the CAS surface accepts only exact constants (Int, BigInt, Num, BigRational).");
        }
    }

    // Parses a decimal/scientific string (e.g. "1.5", "0.25", "2e3") into an exact BigRational.
    private static BigRational ParseExactDecimal(string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);
        // The exponent and the fraction are handled separately: the mantissa digits are read as
        // one integer over a power of ten, and the result is then scaled by 10^exp.
        string s = text.Trim();
        int exp = 0;
        // Everything after the first 'e' or 'E' must parse as an int, so a sign is allowed there
        // ("2e-3") but a second 'e' makes int.Parse throw.
        int eIndex = s.IndexOfAny(['e', 'E']);
        if (eIndex >= 0)
        {
            exp = int.Parse(s[(eIndex + 1)..], CultureInfo.InvariantCulture);
            s = s[..eIndex];
        }
        int dot = s.IndexOf('.');
        // Integer mantissa, e.g. "2e3": value 2 is multiplied by 10^3 to give 2000, and "5e-2" is
        // divided by 100 to give 1/20.
        if (dot < 0)
        {
            var value = new BigRational(BigInteger.Parse(s, CultureInfo.InvariantCulture));
            if (exp > 0) value *= new BigRational(BigInteger.Pow(10, exp));
            else if (exp < 0) value /= new BigRational(BigInteger.Pow(10, -exp));
            return value;
        }
        string intPart = s[..dot];
        string fracPart = s[(dot + 1)..];
        // Trace "-1.25e2": exp = 2, intPart "-1", fracPart "25", digits "-125", magnitude 125 over
        // 10^2, giving -125/100, which is then scaled by 100 to -125.
        string digits = intPart + fracPart;
        // The sign is removed before parsing so that "-.5" (intPart "-") still parses as 5 over 10
        // and is then negated.
        bool negative = digits.StartsWith('-');
        if (negative) digits = digits[1..];
        // Text such as "." leaves no digits, which is treated as zero rather than rejected.
        BigInteger mag = digits.Length == 0 ? BigInteger.Zero : BigInteger.Parse(digits, CultureInfo.InvariantCulture);
        BigInteger denom = BigInteger.Pow(10, fracPart.Length);
        var exact = new BigRational(negative ? -mag : mag, denom);
        if (exp > 0) exact *= new BigRational(BigInteger.Pow(10, exp));
        else if (exp < 0) exact /= new BigRational(BigInteger.Pow(10, -exp));
        return exact;
    }

    private static CasExpression UnaryToCas(UnaryOperator u)
    {
        // The operand is converted before the operator is checked, so an unsupported operand
        // reports its own error first.
        var operand = ToCas(u.Operand);
        return u.Op switch
        {
            "-" => Ir.CasBuilder.Negate(operand),
            "+" => operand,
            _ => throw new CasBridgeException($"Unary operator '{u.Op}' is outside the v1 CAS surface.")
        };
    }

    private static CasExpression BinaryToCas(BinaryOperator b)
    {
        var left = ToCas(b.Left);
        var right = ToCas(b.Right);
        // Division has no CAS node of its own: "a / b" becomes a * b^-1, and subtraction and
        // negation are left to CasBuilder.
        return b.Op switch
        {
            "+" => Ir.CasBuilder.Sum(left, right),
            "-" => Ir.CasBuilder.Subtract(left, right),
            "*" => Ir.CasBuilder.Product(left, right),
            "/" => Ir.CasBuilder.Product(left, Ir.CasBuilder.Power(right, CasRational.MinusOne)),
            "^" => Ir.CasBuilder.Power(left, right),
            _ => throw new CasBridgeException($"Binary operator '{b.Op}' is outside the v1 CAS surface.")
        };
    }

    private static CasExpression FunctionToCas(FunctionCall f)
    {
        var args = new CasExpression[f.Args.Count];
        for (int i = 0; i < f.Args.Count; i++)
        {
            args[i] = ToCas(f.Args[i]);
        }
        // Only "ln" is renamed; other names pass through unchecked and with any number of
        // arguments.
        string name = f.Name == "ln" ? "log" : f.Name;
        return new CasFunction(name, args);
    }

    /// <summary>
    /// Inverse of ToCas. CasUndefined maps to a zero-argument "undefined" call, and ToCas would
    /// read that back as a CasFunction, not as the singleton.
    /// </summary>
    public static IrExpression ToIr(CasExpression expr)
    {
        ArgumentNullException.ThrowIfNull(expr);

        return expr switch
        {
            CasRational r => RationalToIr(r.Value),
            CasSymbol s => new VariableReference { Name = s.Name },
            CasSum s => SumToIr(s),
            CasProduct p => ProductToIr(p),
            CasPower p => new BinaryOperator { Op = "^", Left = ToIr(p.Base), Right = ToIr(p.Exponent) },
            CasFunction f => FunctionToIr(f),
            CasOrder o => OrderToIr(o),
            CasUndefined => new FunctionCall { Name = "undefined", Args = [] },
            _ => throw new CasBridgeException($"Unhandled CasExpression type '{expr.GetType().Name}'.")
        };
    }

    private static IrExpression RationalToIr(BigRational value)
    {
        // Integers become "Int" literals. Any other value uses BigRational.ToString and is tagged
        // "BigRational", so NumberToCas reads it back with BigRational.Parse.
        if (!value.Denominator.IsOne)
        {
            return new NumberLiteral { Value = value.ToString(), Type = "BigRational" };
        }
        return new NumberLiteral { Value = value.Numerator.ToString("R", CultureInfo.InvariantCulture), Type = "Int" };
    }

    /// <summary>
    /// Terms are emitted in OrderedTerms order (descending), and a coefficient of 1 is left off.
    /// Example: terms x→2 and y→1 with constant 3 give ((2 * x) + y) + 3 when x sorts first.
    /// </summary>
    private static IrExpression SumToIr(CasSum sum)
    {
        IrExpression? current = null;

        foreach (var termPair in sum.OrderedTerms)
        {
            var coeff = termPair.Value;
            var innerIr = termPair.Key;

            IrExpression termIr;
            if (coeff == BigRational.One)
            {
                termIr = ToIr(innerIr);
            }
            else
            {
                termIr = ProductIr(coeff, ToIr(innerIr));
            }

            if (current is null)
            {
                current = termIr;
            }
            else
            {
                current = new BinaryOperator { Op = "+", Left = current, Right = termIr };
            }
        }

        // A zero constant is dropped unless there are no terms, so an empty sum still yields the
        // literal 0.
        if (sum.Constant.Sign != 0 || current is null)
        {
            var constIr = RationalToIr(sum.Constant);
            if (current is null)
            {
                current = constIr;
            }
            else
            {
                current = new BinaryOperator { Op = "+", Left = current, Right = constIr };
            }
        }

        return current;
    }

    /// <summary>
    /// Negative coefficients stay as products, e.g. -1 * x, and never become unary minus.
    /// </summary>
    private static IrExpression ProductIr(BigRational coefficient, IrExpression inner)
    {
        if (coefficient == BigRational.One)
        {
            return inner;
        }
        return new BinaryOperator { Op = "*", Left = RationalToIr(coefficient), Right = inner };
    }

    /// <summary>
    /// Factors are emitted in ascending OrderedFactors order with their exponents. The coefficient
    /// goes on the left, e.g. coefficient 3 with x→1 and y→2 gives 3 * (x * y ^ 2).
    /// </summary>
    private static IrExpression ProductToIr(CasProduct p)
    {
        IrExpression? current = null;

        foreach (var factorPair in p.OrderedFactors)
        {
            IrExpression factorIr;
            // Only an exponent that is exactly the rational 1 is emitted bare; symbolic exponents
            // always produce "^".
            if (factorPair.Value is CasRational r && r.Value == BigRational.One)
            {
                factorIr = ToIr(factorPair.Key);
            }
            else
            {
                factorIr = new BinaryOperator { Op = "^", Left = ToIr(factorPair.Key), Right = ToIr(factorPair.Value) };
            }

            if (current is null)
            {
                current = factorIr;
            }
            else
            {
                current = new BinaryOperator { Op = "*", Left = current, Right = factorIr };
            }
        }

        if (p.Coefficient != BigRational.One || current is null)
        {
            var constIr = RationalToIr(p.Coefficient);
            if (current is null)
            {
                current = constIr;
            }
            else
            {
                current = new BinaryOperator { Op = "*", Left = constIr, Right = current };
            }
        }

        return current;
    }

    private static IrExpression FunctionToIr(CasFunction f)
    {
        var args = new List<IrExpression>(f.Args.Count);
        foreach (var arg in f.Args)
        {
            args.Add(ToIr(arg));
        }
        return new FunctionCall { Name = f.Name, Args = args };
    }

    private static IrExpression OrderToIr(CasOrder o)
    {
        // CasOrder(symbol, center, n) represents the Landau-notation term O((x - a)^n)
        var core = Ir.CasBuilder.Power(
            Ir.CasBuilder.Subtract(Ir.CasBuilder.Symbol(o.Variable), o.Center),
            new CasRational(new BigRational(CasOrder.AsBigInteger(o.Order))));
        // The order term becomes a single-argument "O" call whose argument is rebuilt through
        // CasBuilder and converted like any other expression.
        return new FunctionCall { Name = "O", Args = [ToIr(core)] };
    }
}
