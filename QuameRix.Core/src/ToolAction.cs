/*
 * Describes wheel actions and their option fields. Resolve fills in field defaults under
 * caller-supplied values.
 */
namespace QuameRix.Core;

public sealed record OptionField(
    string Id,
    string LabelKey,
    OptionKind Kind,
    string Default,
    IReadOnlyList<OptionChoice>? Choices = null,
    double Min = 0,
    double Max = 0,
    string? PlaceholderKey = null,
    (string Id, string Value)? VisibleWhen = null);

public sealed record ToolAction(
    string Id,
    WheelMode Mode,
    string Label,
    string Glyph,
    Func<IReadOnlyList<string>, bool> Accepts,
    int Order = 100,
    IReadOnlyList<OptionField>? Fields = null,
    EditorKind Editor = EditorKind.None,
    bool AppHandled = false)
{
    /// <summary>
    /// True when there is at least one field or an editor.
    /// </summary>
    public bool NeedsInput => (Fields is { Count: > 0 }) || Editor != EditorKind.None;

    public Dictionary<string, string> Resolve(IReadOnlyDictionary<string, string>? given)
    {
        // Caller values win because TryAdd skips keys already present. Null input yields only
        // defaults, and extra given keys are kept.
        Dictionary<string, string> values = given is null ? new() : new(given);
        foreach (OptionField field in Fields ?? [])
            values.TryAdd(field.Id, field.Default);
        return values;
    }
}
