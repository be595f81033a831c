namespace QuameRix.Core;
/// <summary>One selectable option, pairing a stable value with the localization key of its label.</summary>
public sealed record OptionChoice(string Value, string LabelKey);
