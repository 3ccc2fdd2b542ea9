namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// One of the three conditional-formatting rule families.
/// </summary>
public enum ConditionalRuleType
{
    /// <summary>
    /// A single subject-value-vs-number comparison.</summary>
    Threshold,
    /// <summary>
    /// A color-scale ramp over one or more anchor points.</summary>
    ColorScale,
    /// <summary>
    /// A proportional data bar.</summary>
    DataBar,
}

/// <summary>
/// Which relation a <see cref="ConditionalRuleType.Threshold"/> rule tests between a subject cell's own
/// value and its threshold.
/// </summary>
public enum ThresholdComparison
{
    /// <summary>
    /// Greater than.</summary>
    GreaterThan,
    /// <summary>
    /// Less than.</summary>
    LessThan,
    /// <summary>
    /// Greater than or equal to.</summary>
    GreaterThanOrEqual,
    /// <summary>
    /// Less than or equal to.</summary>
    LessThanOrEqual,
    /// <summary>
    /// Value equal to.</summary>
    Equal,
    /// <summary>
    /// Value not equal to.</summary>
    NotEqual,
    /// <summary>
    /// Inclusive range.</summary>
    Between,
    /// <summary>
    /// Exclusive range.</summary>
    NotBetween,
}
