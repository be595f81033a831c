/*
 * Turns an error code from the download API into a user-facing sentence in English or Arabic. Key
 * reduces the raw code to an entry of the table by stripping its prefix and then trailing
 * segments, falling back to the generic entry. Message looks that entry up, picks the language,
 * and fills the {service} and {limit} placeholders from an optional JSON context. The table is
 * read-only after initialisation, so these calls share no changing state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace QuameRix.Core;

/// <summary>
/// The API-failure messages of the download gateway in English and Arabic, resolved by
/// error code and {placeholders}. This is a table of its own, separate from the app's
/// message catalog.
/// </summary>
public static class DownloadErrors
{
    /// <summary>
    /// Each key is a normalised code (no dl./error. prefix) mapped to an English and an Arabic
    /// text. Some texts carry {service} or {limit}, which Message fills in. The this_site entry is
    /// not an error message: Message uses it as the service name when the context names no known
    /// service. Key must be able to reach generic, because it is the fallback for every unknown
    /// code.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ar)> Table = new()
    {
        ["off"] = ("The downloader is paused for maintenance. Please try again shortly.",
            "المُحمِّل متوقف مؤقتًا للصيانة. حاول مرة أخرى بعد قليل."),
        ["geo"] = ("Sorry, the downloader is not available in your region.",
            "نعتذر، المُحمِّل غير متاح في منطقتك."),
        ["service_off"] = ("Downloads from {service} are paused for now. Try a link from another site.",
            "التحميل من {service} متوقف مؤقتًا. جرّب رابطًا من موقع آخر."),
        ["service_geo"] = ("Sorry, downloads from {service} are not available in your region. Try a link from another site.",
            "نعتذر، التحميل من {service} غير متاح في منطقتك. جرّب رابطًا من موقع آخر."),
        ["removed"] = ("This item was removed at the rights holder's request.",
            "أُزيل هذا العنصر بطلب من صاحب الحق."),
        ["empty"] = ("The file could not be prepared this time (it came out empty). Try again shortly or pick another quality.",
            "تعذّر تجهيز الملف هذه المرة (خرج فارغًا). حاول مرة أخرى بعد قليل أو اختر جودة أخرى."),
        ["busy"] = ("The server is very busy right now. Try again in a minute.",
            "الخادم مشغول جدًا الآن. حاول مرة أخرى بعد دقيقة."),
        ["too_big"] = ("The file is larger than the limit. Pick a lower quality.",
            "الملف أكبر من الحد المسموح. اختر جودة أقل."),
        ["expired"] = ("This download link expired. Try again.",
            "انتهت صلاحية رابط التحميل. حاول مرة أخرى."),
        ["challenge"] = ("The server wants a quick human check. Open taldalin.com in your browser for this link, or try again later.",
            "يطلب الخادم تحققًا سريعًا. افتح taldalin.com في المتصفح لهذا الرابط، أو حاول لاحقًا."),
        ["no_subtitles"] = ("No subtitles in that language for this video.",
            "لا توجد ترجمة بهذه اللغة لهذا الفيديو."),
        ["forbidden"] = ("This request was refused.",
            "رُفض هذا الطلب."),
        ["auth"] = ("We could not verify the request. Try again.",
            "تعذّر التحقق من الطلب. حاول مرة أخرى."),
        ["unreachable"] = ("Could not reach the download server. Check your connection and try again.",
            "تعذّر الاتصال بخادم التحميل. تأكد من اتصالك بالإنترنت وحاول مرة أخرى."),
        ["timed_out"] = ("The server took longer than usual. Try again in a few seconds.",
            "استغرق الخادم وقتًا أطول من المعتاد. حاول مرة أخرى بعد ثوانٍ."),
        ["rate_exceeded"] = ("You are downloading too fast. Wait {limit} s, then try again.",
            "تحمّل بسرعة كبيرة. انتظر {limit} ثانية ثم حاول مرة أخرى."),
        ["capacity"] = ("The server is very busy right now. Try again in a few seconds.",
            "الخادم مشغول جدًا الآن. حاول مرة أخرى بعد ثوانٍ."),
        ["generic"] = ("Something went wrong. Please try again shortly.",
            "حدث خطأ غير متوقع. حاول مرة أخرى بعد قليل."),
        ["invalid_body"] = ("The request could not be sent. Try again.",
            "تعذّر إرسال الطلب. حاول مرة أخرى."),
        ["header"] = ("The request could not be sent. Try again.",
            "تعذّر إرسال الطلب. حاول مرة أخرى."),
        ["service.unsupported"] = ("This site is not supported yet. Check the link.",
            "هذا الموقع غير مدعوم بعد. تأكد من الرابط."),
        ["service.disabled"] = ("Downloads from this site are paused. Try a link from another site.",
            "التحميل من هذا الموقع متوقف حاليًا. جرّب رابطًا من موقع آخر."),
        ["service.audio_not_supported"] = ("Audio cannot be extracted from this site. Choose “Video”.",
            "لا يمكن استخراج الصوت من هذا الموقع. اختر «فيديو»."),
        ["link.missing"] = ("Paste a link first.",
            "الصق رابطًا أولًا."),
        ["link.invalid"] = ("The link is not valid or the site is not supported. Check it and try again.",
            "الرابط غير صحيح أو أن الموقع غير مدعوم. تأكد من الرابط وحاول مرة أخرى."),
        ["link.unsupported"] = ("We support {service}, but we did not recognise this link. Copy the link of the post itself and try again.",
            "ندعم {service}، لكن لم نتعرّف على هذا الرابط. انسخ رابط المنشور نفسه وحاول مرة أخرى."),
        ["fetch.fail"] = ("Could not fetch the file from {service}. Try again shortly.",
            "تعذّر جلب الملف من {service}. حاول مرة أخرى بعد قليل."),
        ["fetch.critical"] = ("Something went wrong while fetching from {service}. Try again shortly.",
            "حدث خطأ أثناء جلب الملف من {service}. حاول مرة أخرى بعد قليل."),
        ["fetch.empty"] = ("We found nothing to download at this link. Make sure it points to a post with a video, photo or audio.",
            "لم نجد ملفًا يمكن تحميله في هذا الرابط. تأكد أن الرابط لمنشور فيه فيديو أو صورة أو صوت."),
        ["fetch.rate"] = ("{service} is limiting requests right now. Try again shortly.",
            "{service} يحدّ من الطلبات الآن. حاول مرة أخرى بعد قليل."),
        ["fetch.short_link"] = ("Could not open the short link. Open it in your browser and copy the full link.",
            "تعذّر فتح الرابط المختصر. افتحه في المتصفح وانسخ الرابط الكامل."),
        ["content"] = ("This content is not available for download.",
            "هذا المحتوى غير متاح للتحميل."),
        ["content.too_long"] = ("This clip is longer than the limit ({limit} minutes).",
            "المقطع أطول من الحد المسموح ({limit} دقيقة)."),
        ["content.video"] = ("This video is not available for download.",
            "هذا الفيديو غير متاح للتحميل."),
        ["content.video.unavailable"] = ("This video is not available. It may have been removed or restricted by {service}.",
            "هذا الفيديو غير متاح. ربما حُذف أو قُيّد من {service}."),
        ["content.video.live"] = ("This is a live stream that has not ended yet. Try again once it ends.",
            "هذا بث مباشر لم ينتهِ بعد. حاول بعد انتهائه."),
        ["content.video.private"] = ("This video is private and cannot be downloaded.",
            "هذا الفيديو خاص، ولا يمكن تحميله."),
        ["content.video.age"] = ("This video is age-restricted and cannot be downloaded.",
            "هذا الفيديو مقيّد بالعمر، ولا يمكن تحميله."),
        ["content.video.region"] = ("This video is not available in the server's region.",
            "هذا الفيديو غير متاح في منطقة الخادم."),
        ["content.region"] = ("This content is not available in the server's region.",
            "هذا المحتوى غير متاح في منطقة الخادم."),
        ["content.paid"] = ("This is paid content and cannot be downloaded.",
            "هذا محتوى مدفوع، ولا يمكن تحميله."),
        ["content.post.unavailable"] = ("We could not find this post. It may be removed or have limited visibility.",
            "لم نجد هذا المنشور. ربما حُذف أو أن ظهوره محدود."),
        ["content.post.private"] = ("This post is from a private account and cannot be downloaded.",
            "هذا المنشور من حساب خاص، ولا يمكن تحميله."),
        ["content.post.age"] = ("This post is age-restricted and cannot be downloaded.",
            "هذا المنشور مقيّد بالعمر، ولا يمكن تحميله."),
        ["youtube.drm"] = ("This video is DRM-protected and cannot be downloaded.",
            "هذا الفيديو محمي بنظام حماية (DRM)، ولا يمكن تحميله."),
        ["youtube.no_matching_format"] = ("YouTube offered no suitable format for this video. Try “Audio” or try again later.",
            "لم يوفّر YouTube صيغة مناسبة لهذا الفيديو. جرّب «الصوت» أو حاول لاحقًا."),
        ["youtube.login"] = ("YouTube asked the server to verify itself. Try again shortly.",
            "طلب YouTube التحقق من الخادم. حاول مرة أخرى بعد قليل."),
        ["youtube"] = ("Could not get the video from YouTube right now. Try again shortly.",
            "تعذّر جلب الفيديو من YouTube الآن. حاول مرة أخرى بعد قليل."),
        ["this_site"] = ("this site", "هذا الموقع"),
        ["list_empty"] = ("We found no public items in this list.",
            "لم نجد عناصر عامة في هذه القائمة."),
        ["link.too_long"] = ("This link is too long. Copy the link of the post itself (without anything added after it) and try again.",
            "هذا الرابط طويل جدًا. انسخ رابط المنشور نفسه (دون أي إضافات بعده) وحاول مرة أخرى."),
    };

    /// <summary>
    /// Normalises an error code to a table key: strips the prefix, then trailing
    /// segments until a table entry is hit; anything unknown becomes <c>generic</c>.
    /// </summary>
    public static string Key(string code)
    {
        // Removes a leading dl. or error., plus one optional api. or gateway. after it. For
        // example, error.api.youtube.no_matching_format becomes youtube.no_matching_format, and
        // dl.fetch.rate becomes fetch.rate. A null code becomes the empty string, which later
        // resolves to generic.
        var norm = Regex.Replace(code ?? "", @"^(dl|error)\.(api\.|gateway\.)?", "");
        // Any code in the auth family, however deep, collapses to the single auth entry before the
        // trimming loop runs.
        if (norm.StartsWith("auth.")) norm = "auth";
        // Any code in the header family likewise collapses to the single header entry.
        if (norm.StartsWith("header.")) norm = "header";
        // Maps this one deeper code straight onto its parent entry.
        if (norm == "fetch.critical.core") norm = "fetch.critical";
        // Drops the last dotted segment until the code matches a key or no dot remains. For
        // example, content.video.private.extra becomes content.video.private, and youtube.other
        // becomes youtube. For unknown.thing, the loop trims to unknown, which has no entry and no
        // dot, so the loop stops there.
        while (!Table.ContainsKey(norm) && norm.Contains('.'))
            norm = norm[..norm.LastIndexOf('.')];
        // The result is always a key of Table, so the Table[Key(code)] lookup in Message cannot
        // miss.
        return Table.ContainsKey(norm) ? norm : "generic";
    }

    /// <summary>
    /// Builds the final sentence for code. context may be null, and only its service and limit
    /// members are read. A language of exactly "ar" gives Arabic; any other value gives English.
    /// </summary>
    public static string Message(string code, JsonNode? context, string language)
    {
        // Key never returns a missing key, so this indexer lookup needs no fallback.
        var (en, ar) = Table[Key(code)];
        var text = language == "ar" ? ar : en;
        // Only the first space-separated word of the service value is used, lowercased, so
        // "YouTube Shorts" resolves through "youtube" to "YouTube". A missing, empty or unknown id
        // gives null from ServiceName and falls back to the localised "this site" text.
        var service = ServiceName(((string?)context?["service"] ?? "").Split(' ')[0].ToLowerInvariant())
                      ?? (language == "ar" ? Table["this_site"].Ar : Table["this_site"].En);
        // A numeric limit is truncated toward zero and written with invariant digits, so 42.9
        // gives "42". When the limit is missing or not a number, "60" is used. The same value
        // fills both the seconds in rate_exceeded and the minutes in content.too_long.
        var limit = context?["limit"] is JsonValue v && v.TryGetValue<double>(out var seconds)
            ? ((int)seconds).ToString(CultureInfo.InvariantCulture) : "60";
        // Both replacements run on every text. Texts without a placeholder come back unchanged,
        // and a placeholder that appears more than once is replaced at each place.
        return text.Replace("{service}", service).Replace("{limit}", limit);
    }

    // Display names of the service ids the API reports.
    private static string? ServiceName(string id) => id switch
    {
        "youtube" => "YouTube", "tiktok" => "TikTok", "instagram" => "Instagram",
        "facebook" => "Facebook", "twitter" => "X (Twitter)", "reddit" => "Reddit",
        "soundcloud" => "SoundCloud", "pinterest" => "Pinterest", "vimeo" => "Vimeo",
        "snapchat" => "Snapchat", "twitch" => "Twitch Clips", "tumblr" => "Tumblr",
        "dailymotion" => "Dailymotion", "bluesky" or "bsky" => "Bluesky",
        "streamable" => "Streamable", "loom" => "Loom", "bilibili" => "Bilibili",
        "vk" => "VK", "ok" => "OK.ru", "rutube" => "Rutube", "" => null,
        _ => null,
    };
}
