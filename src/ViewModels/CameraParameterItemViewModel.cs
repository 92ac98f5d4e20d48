/*
 * Holds one numeric camera setting for editing, keeping a normalized number and its formatted text
 * in step. Each accepted change goes to the device through the supplied callback. Every incoming
 * value is clamped to the range, rounded to the display precision and snapped to the step grid
 * before it is stored. Text input passes through Value, so only Value writes to the device.
 */
using System;
using System.Globalization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Vision.Camera.ViewModels;

/// <summary>相机数值参数条目，分离显示字符串与设备写入边界。</summary>
public sealed class CameraParameterItemViewModel : ObservableObject
{
    private readonly Action<double> _apply;
    private double _value;
    private string _displayValue;

    /// <summary>初始化参数条目。</summary>
    public CameraParameterItemViewModel(
        string label,
        string unit,
        double value,
        double minimum,
        double maximum,
        double step,
        int decimalPlaces,
        Action<double> apply)
    {
        Label = label;
        Unit = unit;
        Minimum = minimum;
        // A maximum not above the minimum collapses the range: HasRange is false, and values are
        // then only rounded, never clamped or snapped.
        Maximum = maximum > minimum ? maximum : minimum;
        // A step of 0 or less becomes 1.
        Step = step > 0 ? step : 1;
        DecimalPlaces = Math.Max(0, decimalPlaces);
        HasRange = maximum > minimum;
        _apply = apply;
        // The starting value is normalized but written directly to the field, so construction
        // never calls the apply callback.
        _value = Normalize(value);
        _displayValue = FormatValue(_value);
        RangeText = HasRange ? $"{FormatValue(Minimum)} - {FormatValue(Maximum)} {Unit}".TrimEnd() : string.Empty;
    }

    /// <summary>参数名称。</summary>
    public string Label { get; }

    /// <summary>参数单位。</summary>
    public string Unit { get; }

    /// <summary>最小值。</summary>
    public double Minimum { get; }

    /// <summary>最大值。</summary>
    public double Maximum { get; }

    /// <summary>UI 步进。</summary>
    public double Step { get; }

    /// <summary>显示精度。</summary>
    public int DecimalPlaces { get; }

    /// <summary>是否存在有效范围。</summary>
    public bool HasRange { get; }

    /// <summary>范围显示。</summary>
    public string RangeText { get; }

    /// <summary>数值边界。双向 UI 值变化只从 ViewModel 应用到设备。</summary>
    public double Value
    {
        get => _value;
        set
        {
            var normalized = Normalize(value);
            // The text is refreshed and the device written only when SetProperty reports a change,
            // so re-entering an equal value sends nothing.
            if (!SetProperty(ref _value, normalized, Step / 1000.0, nameof(Value))) return;
            RefreshDisplayValue();
            _apply(normalized);
        }
    }

    /// <summary>文本框显示值；提交时解析为 <see cref="Value"/>。</summary>
    public string DisplayValue
    {
        get => _displayValue;
        set
        {
            // The current culture is tried first and then the invariant culture, so "2.5" still
            // parses where the decimal separator is a comma.
            if (TryParseValue(value, out var parsed))
            {
                Value = parsed;
                // Reformats even when Value did not change: with one decimal place, typing "5.00"
                // shows "5.0".
                RefreshDisplayValue();
            }
            else
            {
                // Unparsable text is dropped, and raising the change makes the bound box show the
                // last valid text again.
                OnPropertyChanged(nameof(DisplayValue));
            }
        }
    }

    private double Normalize(double value)
    {
        var clamped = HasRange ? Math.Min(Maximum, Math.Max(Minimum, value)) : value;
        var precise = DecimalPlaces == 0
            ? Math.Round(clamped, MidpointRounding.AwayFromZero)
            : Math.Round(clamped, DecimalPlaces, MidpointRounding.AwayFromZero);
        if (Step <= 0 || !HasRange) return precise;
        // With range 0–10 and step 4, a value of 10 gives 2.5 steps, which rounds to 3 (12). That
        // passes Maximum, so 2 steps are used, giving 8.
        var steps = Math.Round((precise - Minimum) / Step, MidpointRounding.AwayFromZero);
        // A step that lands past Maximum falls back by one, so snapping never leaves the range.
        if (Minimum + steps * Step > Maximum + Step / 1000.0) steps--;
        var snapped = Minimum + steps * Step;
        return DecimalPlaces == 0
            ? Math.Round(snapped, MidpointRounding.AwayFromZero)
            : Math.Round(snapped, DecimalPlaces, MidpointRounding.AwayFromZero);
    }

    private string FormatValue(double value) => value.ToString($"F{DecimalPlaces}", CultureInfo.CurrentCulture);

    private void RefreshDisplayValue() => SetProperty(ref _displayValue, FormatValue(_value), nameof(DisplayValue));

    private static bool TryParseValue(string value, out double result)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result)
           || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
}
