using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRix.Core;

/// <summary>
/// خطّة واحدة: الحدّ اليومي للإجراءات (null = بلا حدّ) وأعلام الأدوات.
/// </summary>
public sealed record PlanPolicy(int? DailyActions, IReadOnlyDictionary<string, bool> Features);

/// <summary>
/// جدول الخطط والأعلام، الأدوات المعطّلة، أدنى إصدار مسموح والرسائل.
/// <see cref="Default"/> هو الجدول المضمّن.
/// </summary>
public sealed record PolicyDocument(
    int Rev,
    IReadOnlyDictionary<string, PlanPolicy> Plans,
    IReadOnlySet<string> KilledFeatures,
    string? MinVersion,
    string MessageAr,
    string MessageEn,
    int OfflineGraceDays,
    int RefreshHours)
{
    public const string App = "quamerix-win";

    /// <summary>حدّ يومي بهذا العدد أو أكثر يُعدّ بلا حدّ.</summary>
    public const int Unlimited = 1000;

    /// <summary>
    /// The built-in table sets free to Unlimited with no disabled features, so EverythingFree is
    /// true for the default.
    /// </summary>
    public static PolicyDocument Default { get; } = new(
        0,
        new Dictionary<string, PlanPolicy>
        {
            ["free"] = new(Unlimited, new Dictionary<string, bool>()),
            ["pro"] = new(null, new Dictionary<string, bool>()),
        },
        new HashSet<string>(),
        null,
        "",
        "",
        14,
        6);

    /// <summary>
    /// عدد الإجراءات اليومية للخطّة المجانية، و3 إن لم يُحدَّد.
    /// </summary>
    public int FreeDailyActions =>
        Plans.TryGetValue("free", out var free) && free.DailyActions is { } a ? a : 3;

    /// <summary>
    /// Any limit of 1000 or more counts as unlimited, so 1000 and 5000 behave the same.
    /// </summary>
    public bool FreeUnlimited => FreeDailyActions >= Unlimited;

    /// <summary>الخطّة المجانية بلا حدّ ولا أداة معطّلة فيها.</summary>
    public bool EverythingFree =>
        FreeUnlimited &&
        (!Plans.TryGetValue("free", out var free) || !free.Features.Values.Contains(false));

    public string Message(string language)
    {
        var text = language == "ar" ? MessageAr : MessageEn;
        // Any language other than "ar" gets the English text.
        return string.IsNullOrEmpty(text) ? "" : text;
    }

    /// <summary>الإصدار المعطى أقدم من أدنى إصدار مسموح.</summary>
    public bool BelowMinVersion(string version) =>
        !string.IsNullOrEmpty(MinVersion) && UpdateLogic.IsNewer(MinVersion, version);

    /// <summary>
    /// Non-integer values, out-of-range numbers and missing nodes all fall back; both bounds are
    /// inclusive.
    /// </summary>
    internal static int IntInRange(JsonNode? node, int fallback, int lo, int hi) =>
        node is JsonValue value && value.TryGetValue<int>(out var number) && number >= lo && number <= hi
            ? number
            : fallback;
}
