/*
 * Holds one shared table of UI text, where each key maps to an English and an Arabic string. Get
 * picks one by the language code, and Format runs that text through string.Format for entries with
 * {0}-style slots; for example, Format("page", "en", 2, 5) gives "Page 2/5". Has and Keys read the
 * same table, and Add can merge more entries at any time. The static initializer fills the table
 * before any member runs, and keys are matched case-sensitively, so "Settings" finds nothing.
 * Entries such as "tool.rename.placeholder" contain braces that are not numeric slots, so they
 * must be read with Get, because Format would throw FormatException on "{name}".
 */
using System.Globalization;

namespace QuameRix.Core;

/// <summary>
/// Bilingual UI text. English and Arabic always both exist; a missing string
/// shows its key rather than failing, because a visible key is obvious and a
/// blank control is not.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Merges entries into the table under the lock, so other threads see either none or all of the
    /// entries added so far. An existing key is overwritten, and if a key appears twice in entries
    /// the last one wins. Nothing is rolled back on failure: if enumeration throws or an entry has
    /// a null key, the entries already stored stay in place.
    /// </summary>
    public static void Add(IEnumerable<KeyValuePair<string, (string English, string Arabic)>> entries)
    {
        // The caller's sequence is enumerated while the lock is held, so a slow or lazy enumerable
        // blocks every Get, Has and Keys call until it finishes.
        lock (Table)
            foreach (var entry in entries)
                Table[entry.Key] = entry.Value;
    }

    /// <summary>
    /// Returns the Arabic text only when language is exactly "ar" (ordinal match). "AR", "ar-SA",
    /// null or any other value gets English. A key with no entry returns the key itself, so missing
    /// text shows up visibly instead of leaving a blank control.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Reads are locked too, because Add can write to the same Dictionary from another thread,
        // and Dictionary does not allow a read running alongside a write.
        lock (Table)
            return Table.TryGetValue(key, out var pair)
                ? language == "ar" ? pair.Arabic : pair.English
                : key;
    }

    /// <summary>
    /// Fills placeholders with the invariant culture, so numbers look the same whatever the user's
    /// Windows locale is. For example, "n-files" with 3 gives "3 files" in English and "عدد
    /// الملفات: 3" in Arabic, and 1234.5 is always written "1234.5". When the key is missing, the
    /// key itself becomes the format string. If the text has a placeholder index at or beyond
    /// args.Length, string.Format throws FormatException.
    /// </summary>
    public static string Format(string key, string language, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Get(key, language), args);

    /// <summary>
    /// Use this to tell a missing key apart from text that happens to equal its key, since Get
    /// returns the key in both cases.
    /// </summary>
    public static bool Has(string key)
    {
        // Add never removes a key, so a true result stays true. A false result can turn true as
        // soon as the lock is released, if another thread adds that key. The check is ordinal and
        // case-sensitive, like Get. A null key throws ArgumentNullException from Dictionary
        // instead of returning false.
        lock (Table)
            return Table.ContainsKey(key);
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while Add runs on another
    /// thread. The order follows the Dictionary's enumeration and is not something to rely on.
    /// </summary>
    public static IEnumerable<string> Keys
    {
        // Each read builds a new snapshot of every key, so the work grows with the size of the
        // table; store the result in a variable rather than reading Keys inside a loop. The
        // snapshot holds keys added before the call and none added after it, and changing the
        // snapshot does not change the table.
        get
        {
            // The collection expression copies the keys while the lock is still held. Returning
            // Table.Keys directly would expose a live view that a concurrent Add could change
            // mid-enumeration.
            lock (Table)
                return [.. Table.Keys];
        }
    }

    /// <summary>
    /// This dictionary also serves as the lock object for every member. It is private, so no
    /// outside code can lock on it and interfere. The initializer uses indexer assignment, so a
    /// repeated key here silently keeps its last value instead of throwing. Every entry needs both
    /// an English and an Arabic text, because Get returns one of them directly without falling back
    /// to the other.
    /// </summary>
    private static readonly Dictionary<string, (string English, string Arabic)> Table = new()
    {
        ["settings"] = ("Settings", "الإعدادات"),
        ["welcome"] = ("Welcome", "الترحيب"),
        ["exit"] = ("Exit", "إنهاء"),
        ["language"] = ("Language", "اللغة"),
        ["convert"] = ("Convert", "تحويل"),
        ["tools"] = ("Tools", "أدوات"),
        ["sharing"] = ("Share", "مشاركة"),
        ["enabled"] = ("Enable the wheel", "تفعيل العجلة"),
        ["startup"] = ("Start with Windows", "التشغيل مع Windows"),
        ["output"] = ("Output folder (empty = next to the original)", "مجلد النتائج (فارغ = بجوار الأصل)"),
        ["browse"] = ("Browse…", "استعراض…"),
        ["save"] = ("Save", "حفظ"),
        ["cancel"] = ("Cancel", "إلغاء"),
        ["close"] = ("Close", "إغلاق"),
        ["show"] = ("Show in folder", "إظهار في المجلد"),
        ["saved"] = ("Saved", "تم الحفظ"),
        ["failed"] = ("Could not finish", "تعذّر إكمال العملية"),
        ["working"] = ("Working…", "جارٍ التنفيذ…"),
        ["copied"] = ("Path copied", "نُسخ المسار"),
        ["loading"] = ("Drag a file here", "اسحب ملفًا هنا"),
        ["none"] = ("No actions for this file type", "لا توجد إجراءات لهذا النوع من الملفات"),

        // Inspector
        ["start"] = ("Start", "ابدأ"),
        ["apply"] = ("Apply", "تطبيق"),
        ["options"] = ("Options", "الخيارات"),
        ["mode.convert"] = ("Convert", "تحويل"),
        ["mode.tools"] = ("Tools", "أدوات"),
        ["mode.share"] = ("Share", "مشاركة"),
        ["mode.download"] = ("Download", "تنزيل"),
        ["one-file"] = ("1 file", "ملف واحد"),
        ["n-files"] = ("{0} files", "عدد الملفات: {0}"),

        // Settings groups and details
        ["section.general"] = ("General", "عام"),
        ["section.shortcuts"] = ("Shortcuts", "الاختصارات"),
        ["section.petals"] = ("Petals", "البتلات"),
        ["section.about"] = ("About", "حول"),
        ["petals.hint"] = ("Choose which petals appear, star your favourites (they come first) and change the order with the arrows.",
                           "اختر البتلات الظاهرة، وميّز المفضلة بنجمة لتظهر أولًا، وغيّر الترتيب بالأسهم."),
        ["favourite"] = ("Favourite", "مفضلة"),
        ["move-up"] = ("Move up", "تحريك لأعلى"),
        ["move-down"] = ("Move down", "تحريك لأسفل"),
        ["version"] = ("Version", "الإصدار"),

        // Welcome centre
        ["welcome.title"] = ("Welcome to QuameRix", "مرحبًا بك في QuameRix"),
        ["recent"] = ("Recent", "الأخيرة"),
        ["recent.empty"] = ("Nothing yet", "لا شيء بعد"),
        ["recent.again"] = ("Run again", "تشغيل مرة أخرى"),
        ["recent.clear"] = ("Clear recent", "مسح القائمة"),
        ["clipboard"] = ("Clipboard to wheel", "الحافظة إلى العجلة"),
        ["clipboard.hotkey"] = ("Clipboard to wheel shortcut", "اختصار الحافظة إلى العجلة"),
        ["clipboard.empty"] = ("The clipboard has no image, file or link to use.", "لا تحتوي الحافظة على صورة أو ملف أو رابط يمكن استخدامه."),
        ["hotkey.off"] = ("Off", "متوقف"),
        ["hotkey-invalid"] = ("That shortcut cannot be used.", "لا يمكن استخدام هذا الاختصار."),
        ["hotkey-taken"] = ("Another app already uses {0}. Choose a different shortcut in Settings.",
                            "يستخدم تطبيق آخر الاختصار {0}. اختر اختصارًا آخر من الإعدادات."),
        ["sounds"] = ("Sounds", "الأصوات"),
        ["modifier-conflict"] = ("Choose three different modifier combinations.", "اختر ثلاث مجموعات مختلفة من مفاتيح التعديل."),
        ["output-folder"] = ("Choose an absolute output folder.", "اختر مسارًا مطلقًا لمجلد النتائج."),
        ["invalid"] = ("Check the highlighted value.", "تحقّق من القيمة المحددة."),
        ["intro"] = ("Drag a file, then hold Shift to convert, Shift+Alt for tools or Ctrl to share, and drop it on a petal. Drag a link to download it. Release the keys or press Esc to cancel. You can also use the clipboard shortcut or the floating orb.",
                     "اسحب ملفًا ثم اضغط Shift للتحويل، أو Shift+Alt للأدوات، أو Ctrl للمشاركة، وأفلِته على بتلة. اسحب رابطًا لتنزيله. حرّر المفاتيح أو اضغط Esc للإلغاء. ويمكنك أيضًا استخدام اختصار الحافظة أو الكرة العائمة."),
        ["privacy"] = ("Files are processed on this PC and the originals are never changed. No admin rights and no typing capture. Only downloads, Pro activation and the anonymous usage and crash reports (you can turn these off in Settings → About) use the internet. Sharing opens the Windows share sheet and only sends when you choose a destination.",
                       "تُعالج الملفات على هذا الجهاز ولا تُعدَّل الأصول أبدًا. لا حاجة إلى صلاحيات المسؤول ولا تُسجَّل الكتابة. لا يستخدم الإنترنت إلا التنزيل وتفعيل Pro والإحصاءات المجهولة وتقارير الأعطال (ويمكن إيقافها من الإعدادات ← حول). تفتح المشاركة نافذة Windows ولا يُرسل شيء إلا عند اختيار وجهة."),
        ["defaults"] = ("Results are saved next to the original with a short suffix, for example “photo (compressed).jpg”. Animated images use the first frame. Compression never makes a file bigger.",
                        "تُحفظ النتائج بجوار الأصل مع لاحقة قصيرة، مثل “photo (compressed).jpg”. تُستخدم أول لقطة من الصور المتحركة. لا يزيد الضغط حجم الملف أبدًا."),

        // Anonymous telemetry
        ["telemetry"] = ("Send anonymous usage stats and crash reports",
                         "إرسال إحصاءات استخدام مجهولة وتقارير الأعطال"),
        ["telemetry.note"] = ("Once a day: the app and Windows versions, the app language and how many times each tool ran. When something breaks: the error code shown to you and where in the app it happened, with every file path removed. Never file names, links, paths, an account or anything that identifies you or this PC. Your country comes from the network and nothing else is kept.",
                              "مرة واحدة في اليوم: إصدار التطبيق وإصدار Windows ولغة التطبيق وعدد مرات استخدام كل أداة. وعند حدوث خطأ: رمز الخطأ الذي يظهر لك وموضعه في التطبيق بعد حذف كل مسارات الملفات. لا تُرسل أسماء الملفات ولا الروابط ولا المسارات ولا أي حساب أو شيء يدل عليك أو على هذا الجهاز. تُعرف الدولة من الشبكة فقط ولا يُحفظ غير ذلك."),
        ["error.code"] = ("Something went wrong. Error code: {0}", "حدث خطأ. رمز الخطأ: {0}"),

        // Updates
        ["upd.check"] = ("Check for updates", "التحقق من التحديثات"),
        ["upd.latest"] = ("QuameRix is up to date ({0}).", "QuameRix محدَّث ({0})."),
        ["upd.ready"] = ("Version {0} is ready. It installs when you quit QuameRix.",
                         "الإصدار {0} جاهز، ويُثبَّت عند إغلاق QuameRix."),
        ["upd.later"] = ("QuameRix will check for updates again later.", "سيتحقق QuameRix من التحديثات مرة أخرى لاحقًا."),
        ["upd.done"] = ("Updated to {0}", "تم التحديث إلى {0}"),
        ["upd.mandatory"] = ("An important update ({0}) is ready.", "تحديث مهم ({0}) جاهز."),
        ["upd.restartNow"] = ("Restart now", "إعادة التشغيل الآن"),
        ["upd.menuReady"] = ("Update {0} installs when you quit", "يُثبَّت التحديث {0} عند الإغلاق"),
        ["lic.pausedTitle"] = ("Your licence is paused", "ترخيصك متوقف مؤقتًا"),
        ["lic.paused"] = ("QuameRix is on the free plan for now. Contact support and we will sort it out.",
                          "يعمل QuameRix بالخطة المجانية حاليًا. تواصل مع الدعم وسنعالج الأمر."),
        ["lic.menuPaused"] = ("Licence paused · contact support", "الترخيص متوقف · تواصل مع الدعم"),
        ["feature.off"] = ("This tool is turned off for now.", "هذه الأداة متوقفة حاليًا."),
        ["min.title"] = ("Please update QuameRix", "يُرجى تحديث QuameRix"),
        ["min.text"] = ("This version ({0}) is no longer supported. Update to keep everything working.",
                        "لم يعد هذا الإصدار ({0}) مدعومًا. حدّث التطبيق ليستمر كل شيء في العمل."),
        ["min.update"] = ("Update now", "التحديث الآن"),

        // Torlefen account connection
        ["acct.signin"] = ("Sign in with your Torlefen account", "تسجيل الدخول بحساب Torlefen"),
        ["acct.or"] = ("Or enter a licence key", "أو أدخل مفتاح ترخيص"),
        ["acct.waiting"] = ("We opened account-portal.example in your browser. Check that it shows this code, then confirm:",
                            "فتحنا account-portal.example في متصفحك. تأكد أنه يعرض هذا الرمز ثم أكِّد:"),
        ["acct.openAgain"] = ("Open the page again", "فتح الصفحة مرة أخرى"),
        ["acct.signedIn"] = ("Signed in as {0}", "تم تسجيل الدخول باسم {0}"),
        ["acct.signedInNoEmail"] = ("Signed in with your Torlefen account", "تم تسجيل الدخول بحساب Torlefen"),
        ["acct.signout"] = ("Sign out", "تسجيل الخروج"),
        ["acct.signedOut"] = ("Signed out. This PC is on the free plan.", "تم تسجيل الخروج. يعمل هذا الجهاز بالخطة المجانية."),
        ["acct.err.denied"] = ("The sign-in was declined in the browser.", "رُفض تسجيل الدخول من المتصفح."),
        ["acct.err.expired"] = ("The code expired. Start the sign-in again.", "انتهت صلاحية الرمز. ابدأ تسجيل الدخول من جديد."),

        // Free plan and account panel
        ["pro.titleFree"] = ("Your Torlefen account", "حسابك في Torlefen"),
        ["pro.bodyFree"] = ("Every tool in QuameRix is free right now. You can still sign in with your Torlefen account or enter a licence key.",
                            "كل أدوات QuameRix مجانية الآن. ويمكنك مع ذلك تسجيل الدخول بحساب Torlefen أو إدخال مفتاح ترخيص."),
        ["lic.allFree"] = ("All tools are free, with no daily limit.", "كل الأدوات مجانية ومن دون حد يومي."),
        ["section.account"] = ("Account", "الحساب"),
        ["lic.menuFree"] = ("Free plan · get Pro", "الخطة المجانية · احصل على Pro"),

        // Execution
        ["busy"] = ("Another action is running. Try again when it finishes.", "يوجد إجراء قيد التنفيذ. أعد المحاولة بعد انتهائه."),
        ["share-hint"] = ("Choose a nearby device in the Windows share sheet. Availability depends on Windows settings.",
                          "اختر جهازًا قريبًا من نافذة مشاركة Windows. يعتمد توفره على إعدادات Windows."),
        ["nothing-to-do"] = ("Nothing to apply. Choose an area, text or option first.", "لا يوجد ما يُطبَّق. اختر منطقة أو نصًا أو خيارًا أولًا."),
        ["pdf-flip"] = ("PDF pages can be turned but not mirrored.", "يمكن تدوير صفحات PDF ولكن لا يمكن قلبها."),
        ["ocr-no-language"] = ("Install the Arabic or English text-recognition language in Windows Settings → Time & language → Language.",
                               "ثبّت لغة التعرف على النص العربية أو الإنجليزية من إعدادات Windows ← الوقت واللغة ← اللغة."),
        ["pro-required"] = ("Your free actions for today are used up. Activate Pro to continue.", "استُخدمت عملياتك المجانية لهذا اليوم. فعّل Pro للمتابعة."),

        // Inspector actions and options
        ["more"] = ("More", "المزيد"),
        ["page"] = ("Page {0}/{1}", "الصفحة {0}/{1}"),
        ["zip"] = ("ZIP", "ضغط ZIP"), ["unzip"] = ("Unzip", "فك الضغط"),
        ["share"] = ("Share", "مشاركة"), ["nearby"] = ("Nearby", "مشاركة قريبة"),
        ["copy-path"] = ("Copy path", "نسخ المسار"),

        ["tool.compress"] = ("Compress", "ضغط"), ["tool.compress.level"] = ("Compression", "مستوى الضغط"),
        ["tool.compress.balanced"] = ("Balanced (smaller, looks the same)", "متوازن (أصغر بالمظهر نفسه)"),
        ["tool.compress.strong"] = ("Strong (smallest file)", "قوي (أصغر حجم)"),
        ["tool.compress.lossless"] = ("Lossless (quality unchanged)", "بلا فقد (الجودة كما هي)"),
        ["tool.compress.noGain"] = ("Already as small as possible, so an unchanged copy was saved.",
                                    "الملف في أصغر حجم ممكن، لذا حُفظت نسخة دون تغيير."),
        ["tool.compress.saved"] = ("Saved {0} ({1}%)", "وُفِّر {0} ({1}%)"),

        ["tool.resize"] = ("Resize", "تغيير الحجم"), ["tool.resize.size"] = ("New size", "الحجم الجديد"),
        ["tool.resize.half"] = ("50%", "50%"), ["tool.resize.quarter"] = ("25%", "25%"), ["tool.resize.threeQuarters"] = ("75%", "75%"),
        ["tool.resize.3840"] = ("Long edge 3840 px (4K)", "الضلع الأطول 3840 بكسل (4K)"),
        ["tool.resize.2048"] = ("Long edge 2048 px", "الضلع الأطول 2048 بكسل"),
        ["tool.resize.1280"] = ("Long edge 1280 px", "الضلع الأطول 1280 بكسل"),
        ["tool.resize.1024"] = ("Long edge 1024 px", "الضلع الأطول 1024 بكسل"),
        ["tool.resize.512"] = ("Long edge 512 px", "الضلع الأطول 512 بكسل"),
        ["tool.resize.custom"] = ("Custom long edge", "ضلع أطول مخصص"),
        ["tool.resize.customLong"] = ("Custom long edge (px)", "الضلع الأطول المخصص (بكسل)"),

        ["tool.rotate"] = ("Rotate", "تدوير"), ["tool.rotate.how"] = ("Turn", "الاتجاه"),
        ["tool.rotate.cw"] = ("90° clockwise", "90° مع عقارب الساعة"),
        ["tool.rotate.ccw"] = ("90° counter-clockwise", "90° عكس عقارب الساعة"),
        ["tool.rotate.180"] = ("180°", "180°"),
        ["tool.rotate.flipH"] = ("Flip horizontally", "قلب أفقي"), ["tool.rotate.flipV"] = ("Flip vertically", "قلب رأسي"),

        ["tool.crop"] = ("Crop", "قص"), ["tool.redact"] = ("Redact", "إخفاء"),
        ["tool.annotate"] = ("Annotate", "تعليق"),
        ["tool.background"] = ("Add BG", "خلفية"), ["tool.background.color"] = ("Background", "لون الخلفية"),
        ["tool.background.padding"] = ("Margin (%)", "الهامش (%)"),
        ["tool.grayscale"] = ("Mono", "أبيض وأسود"),

        ["tool.watermark"] = ("Watermark", "علامة مائية"), ["tool.watermark.text"] = ("Text", "النص"),
        ["tool.watermark.placeholder"] = ("© Your name", "© اسمك"),
        ["tool.watermark.position"] = ("Position", "الموضع"),

        ["tool.removeBackground"] = ("Cut out", "إزالة الخلفية"),
        ["tool.removeBackground.none"] = ("No foreground subject was found in this image.", "لم يُعثر على عنصر بارز في هذه الصورة."),

        ["tool.stripMetadata"] = ("Metadata", "البيانات الوصفية"),
        ["tool.stripMetadata.done"] = ("Location, camera and other hidden data removed.", "أُزيل الموقع وبيانات الكاميرا وغيرها من البيانات المخفية."),

        ["tool.ocr"] = ("OCR", "استخراج النص"), ["tool.ocr.none"] = ("No text was found.", "لم يُعثر على أي نص."),
        ["tool.copyText"] = ("Copy text", "نسخ النص"), ["tool.copyText.done"] = ("Copied {0} characters of text.", "نُسخ نص من {0} حرفًا."),

        ["tool.makeGIF"] = ("GIF", "GIF"), ["tool.makeGIF.delay"] = ("Speed", "السرعة"),
        ["tool.makeGIF.fast"] = ("Fast", "سريع"), ["tool.makeGIF.normal"] = ("Normal", "عادي"), ["tool.makeGIF.slow"] = ("Slow", "بطيء"),
        ["tool.makeGIF.size"] = ("Size", "الحجم"),
        ["tool.makeGIF.small"] = ("Small (480 px)", "صغير (480 بكسل)"),
        ["tool.makeGIF.medium"] = ("Medium (800 px)", "متوسط (800 بكسل)"),
        ["tool.makeGIF.large"] = ("Large (1200 px)", "كبير (1200 بكسل)"),

        ["tool.mergePDF"] = ("Merge PDF", "دمج PDF"),
        ["tool.splitPDF"] = ("Split PDF", "تقسيم PDF"), ["tool.splitPDF.mode"] = ("Split into", "التقسيم إلى"),
        ["tool.splitPDF.each"] = ("One file per page", "ملف لكل صفحة"), ["tool.splitPDF.ranges"] = ("Page ranges", "نطاقات صفحات"),
        ["tool.splitPDF.rangesField"] = ("Ranges", "النطاقات"), ["tool.splitPDF.placeholder"] = ("1-3, 5, 8-", "1-3, 5, 8-"),

        ["tool.checksum"] = ("SHA-256", "SHA-256"),
        ["tool.rename"] = ("Rename", "إعادة تسمية"), ["tool.rename.pattern"] = ("Name pattern", "نمط الاسم"),
        ["tool.rename.placeholder"] = ("{name}-{n}  ·  {date}", "{name}-{n}  ·  {date}"), ["tool.rename.start"] = ("Start at", "يبدأ الترقيم من"),

        // Colours
        ["color.white"] = ("White", "أبيض"), ["color.black"] = ("Black", "أسود"), ["color.gold"] = ("Gold", "ذهبي"),
        ["color.lapis"] = ("Lapis blue", "أزرق لازوردي"), ["color.turquoise"] = ("Turquoise", "فيروزي"),
        ["color.custom"] = ("Custom (hex)", "مخصص (hex)"),
        ["color.hex"] = ("Hex colour", "لون hex"), ["color.hex.placeholder"] = ("#F5F0E6", "#F5F0E6"),

        // Watermark positions
        ["position.bottomRight"] = ("Bottom right", "أسفل اليمين"), ["position.bottomLeft"] = ("Bottom left", "أسفل اليسار"),
        ["position.center"] = ("Centre", "المنتصف"), ["position.tile"] = ("Repeat across", "تكرار على الصورة"),

        // Media
        ["media.quality"] = ("Quality", "الجودة"),
        ["media.q1080"] = ("1080p (sharp)", "1080p (حاد)"),
        ["media.q720"] = ("720p (balanced)", "720p (متوازن)"),
        ["media.q480"] = ("480p (smallest)", "480p (الأصغر)"),
        ["media.bitrate"] = ("Bitrate", "معدل البت"),
        ["media.kbps192"] = ("192 kbps (high)", "192 kbps (عالية)"),
        ["media.kbps128"] = ("128 kbps (balanced)", "128 kbps (متوازنة)"),
        ["media.kbps96"] = ("96 kbps (smallest)", "96 kbps (الأصغر)"),
        ["media.trim"] = ("Trim", "قص المقطع"), ["media.start"] = ("Start (m:ss)", "البداية (د:ث)"),
        ["media.end"] = ("End (m:ss, empty = to the end)", "النهاية (د:ث، فارغ = حتى النهاية)"),
        ["media.time.placeholder"] = ("1:30", "1:30"),
        ["media.extractAudio"] = ("Audio", "الصوت"), ["media.audioFormat"] = ("Format", "الصيغة"),
        ["media.m4a"] = ("M4A (AAC, smaller)", "M4A (AAC، أصغر)"), ["media.mp3"] = ("MP3 (plays everywhere)", "MP3 (يعمل في كل مكان)"),
        ["media.gifDuration"] = ("Length", "المدة"),
        ["media.sec2"] = ("2 seconds", "ثانيتان"), ["media.sec4"] = ("4 seconds", "4 ثوانٍ"), ["media.sec8"] = ("8 seconds", "8 ثوانٍ"),
        ["media-unavailable"] = ("Audio and video need Windows Media Foundation. On Windows N editions install the Media Feature Pack (Settings → Apps → Optional features).",
                                 "يحتاج الصوت والفيديو إلى Windows Media Foundation. في إصدارات Windows N ثبّت حزمة ميزات الوسائط (الإعدادات ← التطبيقات ← الميزات الاختيارية)."),
        ["media-format-unavailable"] = ("This PC cannot write that format.", "لا يستطيع هذا الجهاز إنشاء هذه الصيغة."),
        ["media-trim-range"] = ("The start must be before the end and inside the clip.", "يجب أن تكون البداية قبل النهاية وداخل المقطع."),
        ["media-failed"] = ("Windows could not convert this file. It may use a codec that is not installed.", "تعذّر على Windows تحويل هذا الملف، فقد يستخدم ترميزًا غير مثبت."),

        // Image codecs the stock Windows install lacks.
        ["image-codec-missing"] = ("Windows needs the HEIF/AV1 image extension from the Microsoft Store for this format.",
                                   "يحتاج Windows إلى امتداد صور HEIF/AV1 من Microsoft Store لهذه الصيغة."),
        ["doc-empty"] = ("No text was found in this document.", "لم يُعثر على نص في هذا المستند."),

        // Downloader selection labels
        ["dl.video"] = ("Best video", "أفضل فيديو"), ["dl.mp3"] = ("MP3 320", "MP3 320"),
        ["dl.audio"] = ("Original audio", "الصوت الأصلي"), ["dl.max"] = ("Best quality (up to 4K)", "أعلى جودة (حتى 4K)"),
        ["dl.subs"] = ("Subtitles", "الترجمة"), ["dl.thumb"] = ("Thumbnail", "الصورة المصغّرة"),
        ["dl.downloading"] = ("Downloading…", "جارٍ التنزيل…"), ["dl.saved"] = ("Saved to Downloads", "حُفظ في التنزيلات"),
        ["dl.cancelled"] = ("Download cancelled", "أُلغي التنزيل"),

        // Download orb
        ["orb.link"] = ("Paste a link", "الصق رابطًا"),
        ["orb.link.placeholder"] = ("https://…", "https://…"),
        ["orb.download"] = ("Download", "تنزيل"),
        ["orb.drop"] = ("Drop files or a link here, or click to choose files", "أفلِت ملفات أو رابطًا هنا، أو انقر لاختيار ملفات"),
        ["orb.tools"] = ("Top tools", "أهم الأدوات"),
        ["orb.toFormat"] = ("To {0}", "إلى {0}"),
        ["orb.show"] = ("Show the floating orb", "إظهار الكرة العائمة"),
        ["orb.panel"] = ("Open panel", "فتح اللوحة"),
        ["orb.hotkey"] = ("Floating orb panel shortcut", "اختصار لوحة الكرة العائمة"),

        // Downloader — failures, window, settings
        ["dm.err.gone"] = ("The link no longer works.", "الرابط لم يعد يعمل."),
        ["dm.err.http"] = ("The server refused the download. Try again later.", "رفض الخادم التنزيل. حاول مرة أخرى لاحقًا."),
        ["dm.err.changed"] = ("The file changed on the server. Start the download again.", "تغيّر الملف على الخادم. ابدأ التنزيل من جديد."),
        ["dm.err.incomplete"] = ("The download stopped before the end. Resume it.", "توقف التنزيل قبل اكتماله. استأنفه."),
        ["dm.err.norange"] = ("The server would not resume the download part way. Start it again.", "رفض الخادم استئناف التنزيل من منتصفه. ابدأه من جديد."),
        ["dm.title"] = ("Downloads", "التنزيلات"),
        ["dm.subtitle"] = ("Links you download, with their queues and progress.", "الروابط التي تنزّلها، مع قوائمها وتقدّمها."),
        ["dm.all"] = ("All downloads", "كل التنزيلات"),
        ["dm.unfinished"] = ("Unfinished", "غير مكتملة"),
        ["dm.finished"] = ("Finished", "مكتملة"),
        ["dm.cat.General"] = ("General", "عام"),
        ["dm.cat.Video"] = ("Video", "فيديو"),
        ["dm.cat.Music"] = ("Music", "موسيقى"),
        ["dm.cat.Documents"] = ("Documents", "مستندات"),
        ["dm.cat.Programs"] = ("Programs", "برامج"),
        ["dm.cat.Compressed"] = ("Compressed", "مضغوطة"),
        ["dm.cat.Images"] = ("Images", "صور"),
        ["dm.queues"] = ("Queues", "قوائم الانتظار"),
        ["dm.add"] = ("Add link", "إضافة رابط"),
        ["dm.batch"] = ("Batch add", "إضافة مجموعة"),
        ["dm.playlist"] = ("Playlist", "قائمة تشغيل"),
        ["dm.resume"] = ("Resume", "استئناف"), ["dm.pause"] = ("Pause", "إيقاف مؤقت"),
        ["dm.pauseAll"] = ("Pause all", "إيقاف الكل مؤقتًا"),
        ["dm.remove"] = ("Remove", "إزالة"),
        ["dm.removeFile"] = ("Also delete the downloaded file", "احذف الملف المُنزَّل أيضًا"),
        ["dm.open"] = ("Open", "فتح"), ["dm.folder"] = ("Show in folder", "إظهار في المجلد"),
        ["dm.scheduler"] = ("Scheduler", "الجدولة"),
        ["dm.speed"] = ("Speed limit", "حد السرعة"), ["dm.unlimited"] = ("Unlimited", "بلا حد"),
        ["dm.limit.64k"] = ("64 KB/s", "64 كيلوبايت/ث"), ["dm.limit.256k"] = ("256 KB/s", "256 كيلوبايت/ث"),
        ["dm.limit.1m"] = ("1 MB/s", "1 ميغابايت/ث"), ["dm.limit.4m"] = ("4 MB/s", "4 ميغابايت/ث"),
        ["dm.connections"] = ("Connections per download", "الاتصالات لكل تنزيل"),
        ["dm.col.name"] = ("Name", "الاسم"), ["dm.col.size"] = ("Size", "الحجم"),
        ["dm.col.progress"] = ("Progress", "التقدم"), ["dm.col.speed"] = ("Speed", "السرعة"),
        ["dm.col.eta"] = ("Time left", "الوقت المتبقي"), ["dm.col.status"] = ("Status", "الحالة"),
        ["dm.col.added"] = ("Added", "أُضيف"),
        ["dm.state.Queued"] = ("Waiting", "في الانتظار"), ["dm.state.Running"] = ("Downloading", "جارٍ التنزيل"),
        ["dm.state.Paused"] = ("Paused", "متوقف مؤقتًا"), ["dm.state.Completed"] = ("Complete", "مكتمل"),
        ["dm.state.Failed"] = ("Failed", "فشل"),
        ["dm.url"] = ("Link", "الرابط"), ["dm.kind"] = ("What to download", "ما المطلوب تنزيله"),
        ["dm.kind.file"] = ("The file at this link", "الملف الموجود في الرابط"),
        ["dm.noLink"] = ("No link was found in the box.", "لم يُعثر على رابط في المربع."),
        ["dm.saveTo"] = ("Save to", "الحفظ في"),
        ["dm.queue"] = ("Queue", "قائمة الانتظار"), ["dm.startNow"] = ("Start now", "ابدأ الآن"),
        ["dm.later"] = ("Add to queue", "أضف إلى قائمة الانتظار"),
        ["dm.batch.hint"] = ("One link per line. A range like [01-20] expands to 20 links.",
                             "رابط في كل سطر. النطاق مثل [01-20] يتحول إلى 20 رابطًا."),
        ["dm.playlist.hint"] = ("Paste a playlist or channel link; every item is added to the list.",
                                "الصق رابط قائمة تشغيل أو قناة، وستُضاف كل عناصرها إلى القائمة."),
        ["dm.playlist.added"] = ("{0} items added from “{1}”.", "أُضيف {0} عنصرًا من «{1}»."),
        ["dm.added"] = ("Added to downloads", "أُضيف إلى التنزيلات"),
        ["dm.done"] = ("Download complete", "اكتمل التنزيل"),
        ["dm.details"] = ("Details", "التفاصيل"), ["dm.resumable"] = ("Can resume", "يمكن استئنافه"),
        ["dm.notResumable"] = ("Cannot resume (the server does not allow it)", "لا يمكن استئنافه (الخادم لا يسمح بذلك)"),
        ["dm.segments"] = ("Connections", "الاتصالات"), ["dm.copyLink"] = ("Copy link", "نسخ الرابط"),
        ["dm.schedule.start"] = ("Start at", "البدء في"), ["dm.schedule.stop"] = ("Stop at", "الإيقاف في"),
        ["dm.schedule.days"] = ("Days", "الأيام"), ["dm.schedule.after"] = ("When the queue finishes", "عند انتهاء قائمة الانتظار"),
        ["dm.after.Nothing"] = ("Do nothing", "لا شيء"), ["dm.after.Sleep"] = ("Sleep", "السكون"),
        ["dm.after.Shutdown"] = ("Shut down", "إيقاف التشغيل"), ["dm.after.ExitApp"] = ("Exit QuameRix", "إنهاء QuameRix"),
        ["dm.schedule.enabled"] = ("Use a schedule", "استخدام الجدولة"),
        ["dm.parallel"] = ("Downloads at the same time", "التنزيلات في الوقت نفسه"),
        ["dm.shutdownSoon"] = ("The download queue finished. Windows will shut down in 60 seconds.",
                               "انتهت قائمة التنزيل. سيُوقَف تشغيل Windows خلال 60 ثانية."),
        ["dm.cancelShutdown"] = ("Cancel shutdown", "إلغاء إيقاف التشغيل"),
        ["dm.catcher"] = ("Offer to download links I copy", "اقترح تنزيل الروابط التي أنسخها"),
        ["dm.catcher.offer"] = ("Download this link?", "هل تريد تنزيل هذا الرابط؟"),
        ["dm.categoryFolders"] = ("Save into category folders (Video, Music…)", "الحفظ في مجلدات حسب النوع (فيديو، موسيقى…)"),
        ["dm.protocol"] = ("Let the browser helper send downloads to the app", "السماح لإضافة المتصفح بإرسال التنزيلات إلى التطبيق"),

        ["dm.empty"] = ("No downloads yet. Add a link, drag one onto the orb, or copy one.",
                        "لا توجد تنزيلات بعد. أضف رابطًا، أو اسحبه إلى الكرة العائمة، أو انسخه."),
        ["section.downloads"] = ("Downloads", "التنزيلات"),

        // Scheduler days
        ["day.0"] = ("Sun", "الأحد"), ["day.1"] = ("Mon", "الاثنين"), ["day.2"] = ("Tue", "الثلاثاء"),
        ["day.3"] = ("Wed", "الأربعاء"), ["day.4"] = ("Thu", "الخميس"), ["day.5"] = ("Fri", "الجمعة"), ["day.6"] = ("Sat", "السبت"),

        // Licence errors. Invalid is deliberately distinct from a per-PC
        // device limit, so a wrong key is never reported as a full license.
        ["lic.err.invalid"] = ("This licence key is not valid. Check it and try again.", "مفتاح الترخيص غير صحيح. تحقّق منه وحاول مرة أخرى."),
        ["lic.err.deviceLimit"] = ("This licence key is already active on another PC. Deactivate it there first.",
                                   "مفتاح الترخيص هذا مفعّل على جهاز آخر. ألغِ تفعيله هناك أولًا."),
        ["lic.err.deviceLimitNamed"] = ("This licence key is already active on “{0}”. Deactivate it there first.",
                                        "مفتاح الترخيص هذا مفعّل على «{0}». ألغِ تفعيله هناك أولًا."),
        ["lic.err.inactive"] = ("The Pro subscription for this licence key is not active.", "اشتراك Pro لمفتاح الترخيص هذا غير نشط."),
        ["lic.err.moveLimit"] = ("This licence moved between PCs too often this month. Try again in {0} days or contact support.",
                                 "نُقل هذا الترخيص بين الأجهزة مرات كثيرة هذا الشهر. حاول بعد {0} يومًا أو تواصل مع الدعم."),
        ["lic.err.notThisDevice"] = ("This licence key is not active on this PC.", "مفتاح الترخيص هذا غير مفعّل على هذا الجهاز."),
        ["lic.err.network"] = ("Could not reach the licence server. Check your connection.", "تعذّر الوصول إلى خادم التراخيص. تأكد من اتصالك بالإنترنت."),
        ["lic.err.processor"] = ("The payment service is not responding. Please try again in a minute.", "خدمة الدفع لا تستجيب الآن. حاول مرة أخرى بعد دقيقة."),
        ["lic.err.generic"] = ("Activation failed. Please try again shortly.", "تعذّر التفعيل. حاول مرة أخرى بعد قليل."),
        ["lic.activated"] = ("Pro is active on this PC.", "تم تفعيل Pro على هذا الجهاز."),
        ["lic.deactivated"] = ("This PC was released. You can activate the key on another PC.", "أُلغي تفعيل هذا الجهاز، ويمكنك تفعيل المفتاح على جهاز آخر."),
        ["lic.deactivate"] = ("Deactivate this PC", "إلغاء تفعيل هذا الجهاز"),
        ["lic.until"] = ("Active · checks again by {0}", "مفعّل · يُتحقق منه مجددًا قبل {0}"),
        ["lic.expired"] = ("Pro needs to be checked online. Connect to the internet.", "يلزم التحقق من Pro عبر الإنترنت. اتصل بالإنترنت."),
        ["lic.locked"] = ("Pro required", "يتطلب Pro"),
        ["lic.taste"] = ("Free today: {0} of {1} actions left", "المتاح مجانًا اليوم: {0} من {1} عمليات"),
        ["lic.tasteMenu"] = ("Free: {0} actions left today", "مجانًا: تبقّى {0} عمليات اليوم"),
        ["lic.menuPro"] = ("Pro · active", "Pro · مفعّل"),

        // Pro panel
        ["pro.title"] = ("Activate QuameRix Pro", "فعّل QuameRix Pro"),
        ["pro.body"] = ("A licence key works on one PC at a time. You can move it to another PC whenever you need.",
                        "يعمل مفتاح الترخيص على جهاز واحد في الوقت نفسه، ويمكنك نقله إلى جهاز آخر متى احتجت."),
        ["pro.serial"] = ("Licence key", "مفتاح الترخيص"), ["pro.serialHint"] = ("Paste the key from your e-mail", "الصق المفتاح من بريد الشراء"),
        ["pro.activate"] = ("Activate", "تفعيل"), ["pro.subscribe"] = ("Subscribe to Pro", "اشترك في Pro"),
        ["pro.manage"] = ("Manage subscription", "إدارة الاشتراك"),
        ["pro.device"] = ("This PC · {0}", "هذا الجهاز · {0}"),
        ["pro.status.inactive"] = ("Not activated", "غير مفعّل"), ["pro.status.active"] = ("Active", "مفعّل"),
        ["section.pro"] = ("Pro", "Pro"), ["pro.activateNow"] = ("Activate Pro", "تفعيل Pro"),

        // Editor
        ["editor.crop.hint"] = ("Drag over the image to choose the area to keep.", "اسحب فوق الصورة لاختيار الجزء الذي تريد إبقاءه."),
        ["editor.redact.hint"] = ("Drag over everything that must be hidden. Hidden areas cannot be recovered.",
                                  "اسحب فوق كل ما يجب إخفاؤه. لا يمكن استرجاع الأجزاء المخفية."),
        ["editor.annotate.hint"] = ("Pick a tool and colour, then drag on the image. For text, type it first, then click where it goes.",
                                    "اختر الأداة واللون، ثم اسحب على الصورة. للنص، اكتبه أولًا ثم انقر حيث تريد وضعه."),
        ["editor.aspect"] = ("Aspect", "النسبة"), ["editor.aspect.free"] = ("Free", "حر"),
        ["editor.redact.black"] = ("Black box", "مربع أسود"), ["editor.redact.pixelate"] = ("Pixelate", "تمويه بالبكسلات"),
        ["editor.width"] = ("Line width", "سُمك الخط"), ["editor.undo"] = ("Undo", "تراجع"),
        ["editor.text.placeholder"] = ("Text to place", "النص المراد وضعه"),
        ["editor.applyAll"] = ("Apply to {0} images", "تطبيق على {0} صور"),
        ["editor.rect"] = ("Box", "مربع"), ["editor.ellipse"] = ("Circle", "دائرة"),
        ["editor.arrow"] = ("Arrow", "سهم"), ["editor.pen"] = ("Pen", "قلم"),
        ["editor.text"] = ("Text", "نص"), ["editor.highlight"] = ("Highlight", "تظليل"),
    };
}
