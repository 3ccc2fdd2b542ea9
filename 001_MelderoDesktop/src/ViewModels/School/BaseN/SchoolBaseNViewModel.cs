using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.BaseN;

namespace Meldero.Desktop.ViewModels.School.BaseN;

/// <summary>
/// School's Base-N surface: a number typed in base 2, 8, 10 or 16 shown in all four bases and as the
/// bits of its word (click one to flip it), with AND, OR, XOR, NOT and shifts worked out bit by bit,
/// all through Leibniz's <see cref="BaseNFunctionRegistry"/>.
/// </summary>
public sealed partial class SchoolBaseNViewModel : SchoolToolViewModel
{
    private static readonly (int Radix, string Name, string From, string To)[] Bases =
    [
        (2, "BIN", "from_bin", "to_bin"), (8, "OCT", "from_oct", "to_oct"),
        (10, "DEC", "from_dec", "to_dec"), (16, "HEX", "from_hex", "to_hex"),
    ];

    private BaseNFunctionRegistry _registry = new(new WordSizeConfig(WordSize.W16));
    private bool _writing;

    public SchoolBaseNViewModel()
        : base(SchoolSurfaceKind.BaseN)
    {
        Read();
    }

    /// <summary>The base the input is typed in.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBin), nameof(IsOct), nameof(IsDec), nameof(IsHex))]
    private int _inputBase = 10;

    [ObservableProperty]
    private string _input = "0";

    /// <summary>The second operand of AND, OR and XOR, or the shift count, in the input's base.</summary>
    [ObservableProperty]
    private string _operand = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Is8), nameof(Is16), nameof(Is32))]
    private int _wordBits = 16;

    /// <summary>The value as a signed integer of the word.</summary>
    [ObservableProperty]
    private long _value;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = string.Empty;

    public bool IsBin => InputBase == 2;
    public bool IsOct => InputBase == 8;
    public bool IsDec => InputBase == 10;
    public bool IsHex => InputBase == 16;
    public bool Is8 => WordBits == 8;
    public bool Is16 => WordBits == 16;
    public bool Is32 => WordBits == 32;
    public bool HasError => Error.Length > 0;

    /// <summary>The value in each base, with its base as a subscript.</summary>
    public ObservableCollection<BaseNConversionVm> Conversions { get; } = new();

    /// <summary>The word's bits, most significant (the sign bit) first.</summary>
    public ObservableCollection<BaseNBitVm> Bits { get; } = new();

    public ObservableCollection<BaseNWorkingVm> Working { get; } = new();

    partial void OnInputChanged(string value)
    {
        if (!_writing)
            Read();
    }

    [RelayCommand]
    private void SelectBase(int radix)
    {
        InputBase = radix;
        if (!HasError)
            Write(Value);
    }

    [RelayCommand]
    private void SelectWordSize(int bits)
    {
        WordBits = bits;
        _registry = new BaseNFunctionRegistry(new WordSizeConfig(bits switch { 8 => WordSize.W8, 32 => WordSize.W32, _ => WordSize.W16 }));
        Read();
    }

    /// <summary>Flips one bit of the value: the engine's bit_toggle.</summary>
    [RelayCommand]
    private void ToggleBit(BaseNBitVm? bit)
    {
        if (bit is null || HasError)
            return;
        var result = Call("bit_toggle", Int(Value), Int(bit.Position));
        Working.Clear();
        Working.Add(new BaseNWorkingVm("bit {0} flipped".Tr(bit.Position), $"{Binary(Value)} → {Binary(result)}"));
        Write(result);
        foreach (var b in Bits)
            b.IsFocus = b.Position == bit.Position;
    }

    /// <summary>AND, OR, XOR (with the operand), SHL and SHR (by the operand), NOT: the rows of the working.</summary>
    [RelayCommand]
    private void Apply(string op)
    {
        if (HasError)
            return;
        Working.Clear();
        var a = Value;
        long result;
        if (op == "NOT")
        {
            result = Call("bit_not", Int(a));
            Working.Add(new BaseNWorkingVm("    " + Binary(a), Decimal(a)));
            Working.Add(new BaseNWorkingVm("NOT", string.Empty));
        }
        else
        {
            var b = ReadNumber(Operand, out var error);
            if (error is not null)
            {
                Error = error;
                return;
            }
            var shift = op is "SHL" or "SHR";
            result = Call(shift ? op : "bit_" + op.ToLowerInvariant(), Int(a), Int(b));
            Working.Add(new BaseNWorkingVm("    " + Binary(a), Decimal(a)));
            Working.Add(shift
                ? new BaseNWorkingVm($"{op} {b}", "shift by {0}".Tr(b))
                : new BaseNWorkingVm($"{op,-3} {Binary(b)}", Decimal(b)));
        }
        Working.Add(new BaseNWorkingVm("=   " + Binary(result), Decimal(result)));
        Write(result);
    }

    /// <summary>Reads the input in its base; a digit outside the base is the error.</summary>
    private void Read()
    {
        var value = ReadNumber(Input, out var error);
        Error = error ?? string.Empty;
        if (error is not null)
            return;
        Show(value);
    }

    private long ReadNumber(string text, out string? error)
    {
        error = null;
        var digits = text.Trim().ToUpperInvariant().Replace('−', '-');
        var bad = digits.TrimStart('-').FirstOrDefault(c => (char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetter(c) ? c - 'A' + 10 : 99) >= InputBase);
        if (bad != default)
        {
            error = "'{0}' is not a digit of base {1}.".Tr(bad, InputBase);
            return 0;
        }
        var (_, _, from, _) = Bases.Single(b => b.Radix == InputBase);
        var result = Invoke(from, Meldero.Engine.Leibniz.Value.Text(digits));
        if (!result.IsSuccess)
        {
            error = digits.Length == 0 ? "Type a number.".Tr() : "{0} does not fit a {1}-bit word.".Tr(digits, WordBits);
            return 0;
        }
        return (long)result.Value.AsDecimal;
    }

    private void Write(long value)
    {
        _writing = true;
        Input = Text(Bases.Single(b => b.Radix == InputBase).To, value);
        _writing = false;
        Error = string.Empty;
        Show(value);
    }

    private void Show(long value)
    {
        Value = value;
        Conversions.Clear();
        foreach (var (radix, name, _, to) in Bases)
            Conversions.Add(new BaseNConversionVm(name, Text(to, value) + Subscript(radix), radix == InputBase));
        var bits = Binary(value);
        Bits.Clear();
        for (var i = 0; i < bits.Length; i++)
            Bits.Add(new BaseNBitVm(bits.Length - 1 - i, bits[i] == '1') { IsSign = i == 0 });
    }

    private string Text(string to, long value)
    {
        if (to == "to_dec")
            return value.ToString(CultureInfo.InvariantCulture).Replace('-', '−');
        return Invoke(to, Int(value)).Value.AsText;
    }

    private string Binary(long value) => Text("to_bin", value).PadLeft(WordBits, '0');

    private static Value Int(long value) => Meldero.Engine.Leibniz.Value.Decimal(value, null);

    private static string Decimal(long value) => "(" + value.ToString(CultureInfo.InvariantCulture).Replace('-', '−') + ")";

    private long Call(string name, params Value[] args) => (long)Invoke(name, args).Value.AsDecimal;

    private EngineResult<Value> Invoke(string name, params Value[] args)
    {
        _registry.TryInvoke(name, args, out var result);
        return result;
    }

    private static string Subscript(int radix) => string.Concat(radix.ToString(CultureInfo.InvariantCulture).Select(d => "₀₁₂₃₄₅₆₇₈₉"[d - '0']));
}

/// <summary>One bit cell: its value, whether it is the sign bit, and whether it was just flipped.</summary>
public sealed partial class BaseNBitVm : ObservableObject
{
    public BaseNBitVm(int position, bool isOne)
    {
        Position = position;
        IsOne = isOne;
    }

    public int Position { get; }
    public bool IsOne { get; }
    public bool IsZero => !IsOne;
    public string Glyph => IsOne ? "1" : "0";
    public string Index => Position.ToString(CultureInfo.InvariantCulture);

    /// <summary>The word's top bit, which carries the sign.</summary>
    public bool IsSign { get; init; }

    [ObservableProperty]
    private bool _isFocus;
}

public sealed class BaseNConversionVm(string name, string value, bool isInput)
{
    public string Name { get; } = name;
    public string Value { get; } = value;
    public bool IsInput { get; } = isInput;
}

/// <summary>One line of the bitwise working: the operation and bits, and the value.</summary>
public sealed class BaseNWorkingVm(string op, string value)
{
    public string Op { get; } = op;
    public string Value { get; } = value;
}
