namespace Meldero.Desktop.ViewModels.School.Percents;

/// <summary>The three tiles [P2]. Compare solves "n % of A = B" (the CE-teaching
/// reorder, [P6]); Share is part-of-whole; What if applies a change (+ raise / − reduction).</summary>
public enum PercentMode { Compare, Share, WhatIf }

/// <summary>One printed running-column line's meaning [P3] — Plain is the transformation context.</summary>
public enum PercentRunKind { Plain, Value, Percent }
