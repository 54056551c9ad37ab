namespace Legend.Native.Services;

/// <summary>One vital bar: its label, current value and maximum.</summary>
public sealed record VitalValue(string Name, double Current, double Maximum);
