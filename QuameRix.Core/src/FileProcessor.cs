/*
 * Runs file actions chosen by an action id over a list of input files: zipping and unzipping, PDF
 * merge, split, rotate and compression, image edits and conversions, metadata stripping, OCR,
 * checksums, batch renaming and media transcoding. RunAsync validates the id, the license and the
 * inputs, then hands everything to a private Run object whose Execute dispatches on the id to one
 * worker method. Most workers reserve output paths through OutputNaming, write to the reserved
 * stream, commit it and record the path in an outputs list that RunAsync also holds. If any step
 * throws, RunAsync deletes every path in that list before rethrowing. Progress is capped at 0.99
 * until RunAsync reports 1 after success.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace QuameRix.Core;

public sealed class FileProcessor
{
    /// <summary>
    /// Quality passed to Imaging.Encode for non-WebP outputs of the per-image path; Rasterize
    /// passes WebpQuality for every format instead.
    /// </summary>
    public const int JpegQuality = 92;
    public const int WebpQuality = 90;
    private readonly ILicenseGate gate;

    /// <summary>
    /// Only the license gate gets a default, StageOneLicenseGate; a missing rasterizer or OCR
    /// engine is stored as null, and the actions that need them throw PlatformNotSupportedException
    /// when run.
    /// </summary>
    public FileProcessor(
        ILicenseGate? license = null,
        IPdfRasterizer? rasterizer = null,
        IOcrEngine? ocr = null)
    {
        gate = license ?? new StageOneLicenseGate();
        Rasterizer = rasterizer;
        OcrEngine = ocr;
    }

    private IPdfRasterizer? Rasterizer { get; }
    private IOcrEngine? OcrEngine { get; }

    /// <summary>
    /// Checks run in a fixed order: unknown id, license, host-only actions, then input acceptance
    /// and file existence, so an unlicensed action with a missing file reports the license error
    /// first. Resolve turns the optional caller options into the dictionary the workers read; on
    /// success progress ends at exactly 1, which Step never reaches.
    /// </summary>
    public async Task<ActionResult> RunAsync(
        string actionId,
        IReadOnlyList<string> inputs,
        OutputNaming naming,
        IReadOnlyDictionary<string, string>? options = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var action = ActionRegistry.Find(actionId) ?? throw new ArgumentException("Unknown action");
        if (!gate.IsAllowed(actionId)) throw new UnauthorizedAccessException("Pro required");
        if (action.AppHandled) throw new PlatformNotSupportedException("Handled by the Windows host");
        if (!action.Accepts(inputs) || inputs.Any(p => !File.Exists(p)))
            throw new ArgumentException("Unsupported or missing files");
        var resolved = action.Resolve(options);
        // Shared with Run: workers append each created file or folder here, and the catch block
        // below uses it to undo partial work.
        var outputs = new List<string>();
        try
        {
            var run = new Run(this, inputs, naming, resolved, outputs, progress, cancellationToken);
            var result = await run.Execute(actionId);
            progress?.Report(1);
            return result;
        }
        catch
        {
            // Directories, such as split, rename or extracted folders, are removed recursively;
            // delete errors are swallowed so the original exception, not a cleanup failure,
            // reaches the caller.
            foreach (var p in outputs)
                try
                {
                    if (Directory.Exists(p))
                        Directory.Delete(p, true);
                    else File.Delete(p);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Holds one invocation's inputs, resolved options, progress sink, token and shared outputs
    /// list, so the worker methods need no parameters beyond the current input.
    /// </summary>
    private sealed class Run
    {
        private readonly FileProcessor owner;
        private readonly IReadOnlyList<string> inputs;
        private readonly OutputNaming naming;
        private readonly Dictionary<string, string> options;
        /// <summary>
        /// The same list instance RunAsync deletes from on failure.
        /// </summary>
        private readonly List<string> outputs;
        private readonly IProgress<double>? progress;
        private readonly CancellationToken token;

        public Run(FileProcessor owner, IReadOnlyList<string> inputs, OutputNaming naming,
            Dictionary<string, string> options, List<string> outputs, IProgress<double>? progress,
            CancellationToken token)
        {
            this.owner = owner;
            this.inputs = inputs;
            this.naming = naming;
            this.options = options;
            this.outputs = outputs;
            this.progress = progress;
            this.token = token;
        }

        /// <summary>
        /// Checks cancellation, then reports done/count capped at 0.99: with 3 inputs, Step(2)
        /// reports about 0.667 and Step(3) reports 0.99, leaving 1 for RunAsync. Max(1, ...) keeps
        /// an empty input list from dividing by zero.
        /// </summary>
        private void Step(int done)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(Math.Min(0.99, done / (double)Math.Max(1, inputs.Count)));
        }

        /// <summary>
        /// A missing option reads as the empty string, which the callers treat as "use the
        /// default".
        /// </summary>
        private string Opt(string key) => options.GetValueOrDefault(key, "");

        /// <summary>
        /// Named actions are matched first; any other id falls through to the convert. prefix
        /// handling, then PDF rotation, and finally the per-image loop, which also takes any
        /// convert. target whose first input kind has no case below.
        /// </summary>
        public async Task<ActionResult> Execute(string id)
        {
            switch (id)
            {
                case "zip":
                    outputs.Add(Zip());
                    return new ActionResult(outputs);
                case "unzip":
                    for (var i = 0; i < inputs.Count; i++)
                    {
                        outputs.Add(Unzip(inputs[i]));
                        Step(i + 1);
                    }

                    return new ActionResult(outputs);
                case "merge":
                    outputs.Add(Merge());
                    return new ActionResult(outputs);
                // Split reports its own progress per range and returns its folder, which is
                // recorded here after Split has taken it back out of outputs.
                case "split":
                    foreach (var p in inputs) outputs.Add(Split(p));

                    return new ActionResult(outputs);
                case "gif":
                    outputs.Add(Gif());
                    return new ActionResult(outputs);
                case "checksum":
                    outputs.Add(Checksum());
                    return new ActionResult(outputs);
                case "rename":
                    outputs.Add(Rename());
                    return new ActionResult(outputs);
                // quick-compress fixes Balanced strength; compress reads the strength from the
                // level option.
                case "compress":
                case "quick-compress":
                    return Compress(id == "quick-compress"
                        ? CompressionStrength.Balanced
                        : ImageCompressor.Level(Opt("level")));
                case "metadata":
                    return StripMetadata();
                case "ocr":
                case "copy-text":
                    return await Ocr(id == "copy-text");
                // Matches only when every input is an image; otherwise convert.pdf falls through
                // to the generic convert handling below.
                case "convert.pdf" when FormatMatrix.All(inputs, FileKind.Image):
                    outputs.Add(ImagesToPdf());
                    return new ActionResult(outputs);
                // quick-compress-video pins the quality to 720 instead of reading the quality
                // option.
                case "video-compress" or "quick-compress-video":
                    await Media("compressed", "mp4",
                        MediaFormats.Profile("mp4",
                            id == "quick-compress-video" ? "720" : Opt("quality")));
                    return new ActionResult(outputs);
                // Bitrate falls back to 128 when the option is missing or not an integer; the with
                // expression changes only AudioKbps on the mp3 profile.
                case "audio-compress":
                    await Media("compressed", "mp3",
                        MediaFormats.Profile("mp3", null) with
                        {
                            AudioKbps = int.TryParse(Opt("bitrate"), out var kbps) ? kbps : 128,
                        });
                    return new ActionResult(outputs);
                // Any format option other than mp3 extracts to m4a.
                case "extract-audio":
                    await Media("audio", Opt("format") == "mp3" ? "mp3" : "m4a",
                        MediaFormats.Profile(Opt("format") == "mp3" ? "mp3" : "m4a", null));
                    return new ActionResult(outputs);
                case "trim":
                    await Trim();
                    return new ActionResult(outputs);
                case "video-gif":
                    await VideoGif();
                    return new ActionResult(outputs);
            }

            if (id.StartsWith("convert."))
            {
                // Drops the eight-character convert. prefix: convert.webp gives webp.
                var target = id[8..];
                // The first input's kind picks the path for the whole batch.
                switch (FormatMatrix.Kind(inputs[0]))
                {
                    // PDF to jpg, png or webp renders pages; PDF to any other target goes through
                    // the document model like Document inputs.
                    case FileKind.Pdf when target is "jpg" or "png" or "webp":
                        await Rasterize(target);
                        return new ActionResult(outputs);
                    case FileKind.Pdf:
                    case FileKind.Document:
                        ConvertDocuments(target);
                        return new ActionResult(outputs);
                    case FileKind.Audio or FileKind.Video:
                        await Media("converted", target, MediaFormats.Profile(target, null));
                        return new ActionResult(outputs);
                }
            }

            // PDFs are turned only when every input is a PDF; a mixed list goes to the per-image
            // loop.
            if (id == "rotate" && FormatMatrix.All(inputs, FileKind.Pdf))
            {
                TurnPdfs();
                return new ActionResult(outputs);
            }

            // Per-image actions: one output per input, each followed by its own progress step.
            for (var i = 0; i < inputs.Count; i++)
            {
                outputs.Add(Image(inputs[i], id));
                Step(i + 1);
            }

            return new ActionResult(outputs);
        }

        /// <summary>
        /// Output format is the convert target, png for cutout, otherwise the source's own format.
        /// The suffix names the edit, e.g. resize with size 50% gives 50pct and any convert gives
        /// converted; ids not listed use the id itself as suffix.
        /// </summary>
        private string Image(string source, string id)
        {
            using var bitmap = Imaging.Load(source);
            var format = id.StartsWith("convert.") ? id[8..] : id == "cutout" ? "png" : Imaging.SameFormat(source);
            var suffix = id switch
            {
                "resize" => ResizeSuffix(),
                "crop" => "cropped",
                "redact" => "redacted",
                "annotate" => "marked",
                "background" => "background",
                "mono" => "bw",
                "watermark" => "watermarked",
                "cutout" => "cutout",
                "rotate" => Opt("turn") is "flipH" or "flipV" ? "flipped" : "rotated",
                _ when id.StartsWith("convert.") => "converted",
                _ => id,
            };
            // Both bitmaps sit in using declarations; the default case in Transform returns a
            // copy, so output and bitmap are distinct objects even when nothing is edited.
            using var output = Transform(bitmap, id);
            using var destination = naming.Reserve(source, suffix, format);
            // WebP output uses quality 90, every other format 92.
            Imaging.Encode(output, format, format == "webp" ? WebpQuality : JpegQuality, destination.Stream);
            // Only a committed path is returned to Execute, which records it in outputs.
            destination.Commit();
            return destination.Path;
        }

        /// <summary>
        /// Percent sizes become part of the name, e.g. 75% gives 75pct; pixel sizes and an empty
        /// option give resized.
        /// </summary>
        private string ResizeSuffix()
        {
            var size = Opt("size");
            return size.EndsWith('%') ? size[..^1] + "pct" : "resized";
        }

        /// <summary>
        /// Edits that need input throw ActionException nothing-to-do when their option is empty or
        /// unparsable; since Image calls Transform before naming.Reserve, no output has been
        /// reserved for that input yet.
        /// </summary>
        private SKBitmap Transform(SKBitmap bitmap, string id)
        {
            switch (id)
            {
                case "resize":
                {
                    (int width, int height) = Imaging.ResizeTarget(bitmap.Width, bitmap.Height, options);
                    return Imaging.Resize(bitmap, width, height);
                }
                // An empty turn option means cw.
                case "rotate":
                    return Imaging.Turn(bitmap, Opt("turn") == "" ? "cw" : Opt("turn"));
                case "crop":
                    // The first parse only validates; the second supplies the value, which is
                    // known to be non-null by then.
                    _ = NormalizedRect.Parse(Opt("rect")) ?? throw new ActionException("nothing-to-do");
                    return Imaging.Crop(bitmap, NormalizedRect.Parse(Opt("rect"))!.Value);
                case "redact":
                {
                    // Rects are semicolon-separated; entries Parse rejects come back null and
                    // OfType drops them, so a list with one bad entry keeps the rest, and only an
                    // empty or all-invalid list fails.
                    var rects = Opt("rects").Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(NormalizedRect.Parse)
                        .OfType<NormalizedRect>()
                        .ToArray();
                    if (rects.Length == 0) throw new ActionException("nothing-to-do");
                    // Only style pixelate passes true; any other value passes false.
                    return Imaging.Redact(bitmap, rects, Opt("style") == "pixelate");
                }
                case "annotate":
                {
                    var shapes = Annotation.ParseList(Opt("shapes"));
                    if (shapes.Count == 0) throw new ActionException("nothing-to-do");
                    return Imaging.Annotate(bitmap, shapes);
                }
                case "background":
                    return Imaging.AddBackground(bitmap, options);
                case "mono":
                    return Imaging.Mono(bitmap);
                case "watermark":
                {
                    if (string.IsNullOrWhiteSpace(Opt("text")))
                        throw new ActionException("nothing-to-do");
                    return Imaging.Watermark(bitmap, Opt("text"), Opt("position"));
                }
                // A no-subject failure from background removal becomes a user-facing message key;
                // other exceptions pass through unchanged.
                case "cutout":
                    try
                    {
                        return BackgroundRemoval.Cutout(bitmap);
                    }
                    catch (InvalidDataException e) when (e.Message == "no-subject")
                    {
                        throw new ActionException("tool.removeBackground.none");
                    }
                // Actions with no pixel edit, such as conversions, re-encode an unchanged copy.
                default:
                    return bitmap.Copy();
            }
        }

        /// <summary>
        /// Adds one page per image in input order; the name comes from the first image, suffixed
        /// converted for one image and combined for several.
        /// </summary>
        private string ImagesToPdf()
        {
            using var document = new PdfDocument();
            for (var i = 0; i < inputs.Count; i++)
            {
                PdfTools.AddImagePage(document, inputs[i]);
                Step(i + 1);
            }

            using var destination = naming.Reserve(inputs[0], inputs.Count == 1 ? "converted" : "combined", "pdf");
            document.Save(destination.Stream, false);
            destination.Commit();
            return destination.Path;
        }

        /// <summary>
        /// Every frame is loaded before encoding, and all frames loaded so far are disposed in
        /// finally, even when a later load fails. Options parse with the invariant culture, so 0.5
        /// reads the same in every locale. Delay in seconds defaults to 0.5, is clamped to 0.02–10
        /// and converted to hundredths: 0.5 gives 50, 0.013 gives 2. Size defaults to 800 and is
        /// clamped to 16–4096.
        /// </summary>
        private string Gif()
        {
            var frames = new List<SKBitmap>();
            try
            {
                for (var index = 0; index < inputs.Count; index++)
                {
                    frames.Add(Imaging.Load(inputs[index]));
                    Step(index + 1);
                }

                var delay = double.TryParse(Opt("delay"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : 0.5;
                var size = int.TryParse(Opt("size"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var sizeValue)
                    ? sizeValue
                    : 800;
                using var destination = naming.Reserve(inputs[0], "animated", "gif");
                GifEncoder.Write(frames, destination.Stream,
                    (int)Math.Round(Math.Clamp(delay, 0.02, 10) * 100),
                    Math.Clamp(size, 16, 4096), true);
                destination.Commit();
                return destination.Path;
            }
            finally
            {
                foreach (var frame in frames) frame.Dispose();
            }
        }

        /// <summary>
        /// Each input yields one output keeping its extension lowercased, or bin when it has none.
        /// Results not smaller than the original are replaced by the original bytes and counted
        /// unchanged. Totals drive the message: inputs of 1000 and 3000 bytes shrinking to 800 and
        /// 2200 give a saving of 1000 bytes and 25 percent; if every input was unchanged the result
        /// is noGain instead.
        /// </summary>
        private ActionResult Compress(CompressionStrength level)
        {
            long before = 0;
            long after = 0;
            var unchanged = 0;
            for (var i = 0; i < inputs.Count; i++)
            {
                var source = inputs[i];
                var originalLength = new FileInfo(source).Length;
                byte[] bytes;
                if (FormatMatrix.Kind(source) == FileKind.Pdf)
                {
                    using var pdf = PdfTools.Open(source);
                    var pages = pdf.PageCount;
                    PdfTools.Compress(pdf, level);
                    using var ms = new MemoryStream();
                    pdf.Save(ms, false);
                    bytes = ms.ToArray();
                    // Reopening the saved bytes read-only checks the page count; if it differs
                    // from the original, the original bytes are used, and a file that no longer
                    // opens throws here.
                    using var check = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.ReadOnly);
                    if (check.PageCount != pages)
                        bytes = File.ReadAllBytes(source);
                }
                else bytes = ImageCompressor.Compress(source, level);

                // A PDF that fell back to its original bytes is equal in length, so it is counted
                // unchanged here too.
                if (bytes.Length >= originalLength)
                {
                    bytes = File.ReadAllBytes(source);
                    unchanged++;
                }

                var extension = Path.GetExtension(source).TrimStart('.');
                using var destination = naming.Reserve(source, "compressed",
                    extension.Length == 0 ? "bin" : extension.ToLowerInvariant());
                destination.Stream.Write(bytes);
                destination.Commit();
                outputs.Add(destination.Path);
                before += originalLength;
                after += bytes.Length;
                Step(i + 1);
            }

            if (unchanged == inputs.Count) return new ActionResult(outputs, "tool.compress.noGain");
            var percent = before > 0 ? (int)Math.Round((1 - after / (double)before) * 100) : 0;
            return new ActionResult(outputs, "tool.compress.saved",
                [WheelGeometry.Size(before - after), percent.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        }

        /// <summary>
        /// Output keeps the source format, with jpeg reserved under the jpg extension. PDFs go
        /// through PdfTools; jpg, png and webp are rewritten byte-wise by Metadata; any other
        /// format throws ArgumentException after the reservation, which is then disposed
        /// uncommitted.
        /// </summary>
        private ActionResult StripMetadata()
        {
            for (var i = 0; i < inputs.Count; i++)
            {
                var source = inputs[i];
                var format = FormatMatrix.ImageFormat(source);
                using var destination = naming.Reserve(source, "clean", format == "jpeg" ? "jpg" : format);
                if (format == "pdf")
                {
                    using var pdf = PdfTools.Open(source);
                    PdfTools.StripMetadata(pdf);
                    pdf.Save(destination.Stream, false);
                }
                else
                {
                    var bytes = File.ReadAllBytes(source);
                    var stripped = format switch
                    {
                        "jpg" => Metadata.StripJpeg(bytes, true, true),
                        "png" => Metadata.StripPng(bytes),
                        "webp" => Metadata.StripWebp(bytes),
                        _ => throw new ArgumentException("Unsupported"),
                    };
                    destination.Stream.Write(stripped);
                }

                destination.Commit();
                outputs.Add(destination.Path);
                Step(i + 1);
            }

            return new ActionResult(outputs, "tool.stripMetadata.done");
        }

        /// <summary>
        /// Requires an OCR engine; PDFs additionally need the rasterizer and are rendered and
        /// recognized page by page. Within one file, non-empty page texts are joined by blank
        /// lines.
        /// </summary>
        private async Task<ActionResult> Ocr(bool copy)
        {
            if (owner.OcrEngine is null)
                throw new PlatformNotSupportedException("Text recognition requires the Windows host");
            var texts = new List<string>();
            for (var index = 0; index < inputs.Count; index++)
            {
                var source = inputs[index];
                var parts = new List<string>();
                if (FormatMatrix.Kind(source) == FileKind.Pdf)
                {
                    if (owner.Rasterizer is null)
                        throw new PlatformNotSupportedException("PDF rendering requires the Windows host");
                    var pages = await owner.Rasterizer.PageCountAsync(source, token);
                    for (var page = 0; page < pages; page++)
                    {
                        using var bitmap = await owner.Rasterizer.RenderPageAsync(source, page, 2400, token);
                        parts.Add(await OcrPicker.RecognizeAsync(owner.OcrEngine, bitmap, token));
                    }
                }
                else
                {
                    using var bitmap = Imaging.Load(source);
                    parts.Add(await OcrPicker.RecognizeAsync(owner.OcrEngine, bitmap, token));
                }

                var text = string.Join("\n\n", parts.Where(t => t.Length > 0));
                texts.Add(text);
                // In file mode each input with text gets a .txt written as UTF-8 with a byte-order
                // mark and CRLF line ends; inputs with no text get no file.
                if (!copy && text.Length > 0)
                {
                    using var destination = naming.Reserve(source, "text", "txt");
                    var bom = new byte[] { 0xEF, 0xBB, 0xBF };
                    byte[] bytes = [.. bom, .. Encoding.UTF8.GetBytes(text.Replace("\n", "\r\n"))];
                    destination.Stream.Write(bytes);
                    destination.Commit();
                    outputs.Add(destination.Path);
                }

                Step(index + 1);
            }

            // Text from all inputs is joined the same way; if nothing was recognized anywhere the
            // run fails with tool.ocr.none. Copy mode writes no files and returns the text itself
            // plus its character count as the message argument.
            var all = string.Join("\n\n", texts.Where(t => t.Length > 0));
            if (all.Length == 0) throw new ActionException("tool.ocr.none");
            return copy
                ? new ActionResult(outputs, "tool.copyText.done",
                    [all.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)], all)
                : new ActionResult(outputs);
        }

        /// <summary>
        /// Each input is read into a document model and written in the target format; a model with
        /// no blocks fails with doc-empty, and files written for earlier inputs are then removed by
        /// RunAsync.
        /// </summary>
        private void ConvertDocuments(string target)
        {
            for (var i = 0; i < inputs.Count; i++)
            {
                var model = Documents.Read(inputs[i]);
                if (model.Blocks.Count == 0) throw new ActionException("doc-empty");
                using var destination = naming.Reserve(inputs[i], "converted", target);
                Documents.Write(model, target, destination.Stream);
                destination.Commit();
                outputs.Add(destination.Path);
                Step(i + 1);
            }
        }

        /// <summary>
        /// Evaluated on each access; throws media-unavailable when the platform has no media
        /// engine.
        /// </summary>
        private IMediaEngine Engine => Platform.Media ?? throw new ActionException("media-unavailable");

        /// <summary>
        /// The container is checked against the engine's outputs before any file is touched. For
        /// each input a name is reserved and committed only to fix the path, then the file is
        /// deleted, leaving the engine to create it at that path; the path is recorded first so a
        /// failed transcode is cleaned up.
        /// </summary>
        private async Task Media(string suffix, string container, MediaProfile profile,
            TimeSpan? start = null, TimeSpan? end = null)
        {
            var engine = Engine;
            if (!engine.Outputs.Contains(container)) throw new ActionException("media-format-unavailable");
            for (var index = 0; index < inputs.Count; index++)
            {
                var source = inputs[index];
                string target;
                using (var destination = naming.Reserve(source, suffix, container))
                {
                    target = destination.Path;
                    destination.Commit();
                }

                outputs.Add(target);
                File.Delete(target);
                var current = index;
                // Per-file engine progress f is mapped onto the batch: with 4 inputs, f = 0.5 on
                // the second input reports (1 + 0.5) / 4 = 0.375. current copies the loop index
                // for the callback.
                var fraction = new Progress<double>(f =>
                    progress?.Report(Math.Min(0.99, (current + f) / inputs.Count)));
                await engine.TranscodeAsync(source, target, profile, start, end, fraction, token);
                // A missing or empty output counts as failure even when the engine returned
                // normally.
                if (!File.Exists(target) || new FileInfo(target).Length == 0)
                    throw new InvalidDataException("media-failed");
            }
        }

        /// <summary>
        /// Trims only the first input. A missing start is zero, a missing end is the full duration,
        /// and a later end is clamped to it: start 10s with no end on an 8s file clamps end to 8s
        /// and fails with media-trim-range. Video goes to mp4; audio keeps its own format when both
        /// the engine and AudioOutputs list it, else m4a.
        /// </summary>
        private async Task Trim()
        {
            var source = inputs[0];
            var engine = Engine;
            var duration = await engine.DurationAsync(source, token);
            var start = MediaFormats.ParseTime(Opt("start")) ?? TimeSpan.Zero;
            var end = MediaFormats.ParseTime(Opt("end")) ?? duration;
            if (end > duration) end = duration;
            if (start >= end) throw new ActionException("media-trim-range");
            var kind = FormatMatrix.Kind(source);
            var sourceFormat = FormatMatrix.ImageFormat(source);
            var container = kind == FileKind.Video
                ? "mp4"
                : engine.Outputs.Contains(sourceFormat)
                  && MediaFormats.AudioOutputs.Contains(sourceFormat)
                    ? sourceFormat
                    : "m4a";
            await Media("trimmed", container, MediaFormats.Profile(container, null), start, end);
        }

        /// <summary>
        /// Duration defaults to 4 seconds and is clamped to 1–15; size defaults to 480 and is
        /// clamped to 120–1200, e.g. 2000 becomes 1200. Frames come from the engine for the first
        /// input only; an empty frame list fails with media-trim-range, and frames are disposed in
        /// finally either way.
        /// </summary>
        private async Task VideoGif()
        {
            var start = MediaFormats.ParseTime(Opt("start")) ?? TimeSpan.Zero;
            var seconds = double.TryParse(Opt("duration"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? Math.Clamp(parsed, 1, 15)
                : 4;
            var edge = int.TryParse(Opt("size"), out var sizeValue) ? Math.Clamp(sizeValue, 120, 1200) : 480;
            var frames = await Engine.FramesAsync(inputs[0], start,
                TimeSpan.FromSeconds(seconds), 10, edge, token);
            try
            {
                if (frames.Count == 0) throw new ActionException("media-trim-range");
                using var destination = naming.Reserve(inputs[0], "animated", "gif");
                GifEncoder.Write(frames, destination.Stream, 10, edge, true);
                destination.Commit();
                outputs.Add(destination.Path);
            }
            finally
            {
                foreach (var frame in frames) frame.Dispose();
            }
        }

        /// <summary>
        /// Each page of each PDF becomes its own image named page N, with N counting from 1.
        /// Progress is the page fraction within the current document, so it restarts for each
        /// input.
        /// </summary>
        private async Task Rasterize(string format)
        {
            if (owner.Rasterizer is null) throw new PlatformNotSupportedException("PDF rasterization requires the Windows host");
            foreach (var source in inputs)
            {
                var pages = await owner.Rasterizer.PageCountAsync(source, token);
                for (var page = 0; page < pages; page++)
                {
                    token.ThrowIfCancellationRequested();
                    using var bitmap = await owner.Rasterizer.RenderPageAsync(source, page, 10000, token);
                    using var destination = naming.Reserve(source, $"page {page + 1}", format);
                    Imaging.Encode(bitmap, format, WebpQuality, destination.Stream);
                    destination.Commit();
                    outputs.Add(destination.Path);
                    progress?.Report(Math.Min(0.99, (page + 1) / (double)pages));
                }
            }
        }

        /// <summary>
        /// The angle is resolved once before any file is opened: empty means cw, and flipH or flipV
        /// are rejected with pdf-flip through the throw expression.
        /// </summary>
        private void TurnPdfs()
        {
            var degrees = PdfTools.TurnDegrees(Opt("turn") == ""
                ? "cw"
                : Opt("turn") is "flipH" or "flipV"
                    ? throw new ActionException("pdf-flip")
                    : Opt("turn"));
            for (var i = 0; i < inputs.Count; i++)
            {
                using var document = PdfTools.Open(inputs[i]);
                PdfTools.Turn(document, degrees);
                using var destination = naming.Reserve(inputs[i], "rotated", "pdf");
                document.Save(destination.Stream, false);
                destination.Commit();
                outputs.Add(destination.Path);
                Step(i + 1);
            }
        }

        /// <summary>
        /// PDF inputs contribute all their pages, opened in Import mode so PdfSharp allows adding
        /// them to another document; other inputs become one image page each. The output is named
        /// after the first PDF input, or the first input when none is a PDF.
        /// </summary>
        private string Merge()
        {
            using var target = new PdfDocument();
            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (FormatMatrix.Kind(input) == FileKind.Pdf)
                {
                    using var pdf = PdfTools.Open(input, PdfDocumentOpenMode.Import);
                    foreach (var page in pdf.Pages) target.AddPage(page);
                }
                else PdfTools.AddImagePage(target, input);

                Step(i + 1);
            }

            var nameSource = inputs.FirstOrDefault(p => FormatMatrix.Kind(p) == FileKind.Pdf) ?? inputs[0];
            using var destination = naming.Reserve(nameSource, "merged", "pdf");
            target.Save(destination.Stream, false);
            destination.Commit();
            return destination.Path;
        }

        /// <summary>
        /// Ranges are zero-based and inclusive; without ranges mode each page is its own range.
        /// Parts use one-based numbers: range (0,0) gives name-p1.pdf and (2,4) gives
        /// name-p3-5.pdf. The folder sits in outputs while parts are written so a failure deletes
        /// it, and is taken out before returning because Execute records it.
        /// </summary>
        private string Split(string input)
        {
            using var source = PdfTools.Open(input, PdfDocumentOpenMode.Import);
            var count = source.PageCount;
            var ranges = Opt("mode") == "ranges" ? PdfTools.ParseRanges(Opt("ranges"), count) : (IReadOnlyList<(int Start, int End)>)[.. Enumerable.Range(0, count).Select(i => (i, i))];
            if (ranges.Count == 0) throw new ActionException("nothing-to-do");
            var baseName = Path.GetFileNameWithoutExtension(input);
            var folder = naming.ReserveFolder(input, baseName + " (split)");
            outputs.Add(folder);
            for (var i = 0; i < ranges.Count; i++)
            {
                var (start, end) = ranges[i];
                using var target = new PdfDocument();
                for (var page = start; page <= end; page++) target.AddPage(source.Pages[page]);
                var targetName = start == end ? $"{baseName}-p{start + 1}.pdf" : $"{baseName}-p{start + 1}-{end + 1}.pdf";
                using var destination = naming.ReserveNamed(folder, targetName);
                target.Save(destination.Stream, false);
                destination.Commit();
                // Cancellation is checked after each part is saved, so a cancel lands between
                // parts.
                token.ThrowIfCancellationRequested();
                progress?.Report(Math.Min(0.99, (i + 1) / (double)ranges.Count));
            }

            outputs.Remove(folder);
            return folder;
        }

        /// <summary>
        /// Lines follow the sha256sum layout: lowercase hex digest, two spaces, file name, LF. One
        /// input yields name.ext.sha256, several yield checksums.sha256, both in the folder naming
        /// gives for the first input.
        /// </summary>
        private string Checksum()
        {
            var builder = new StringBuilder();
            for (var i = 0; i < inputs.Count; i++)
            {
                using var stream = File.OpenRead(inputs[i]);
                builder.Append(Convert.ToHexStringLower(SHA256.HashData(stream))).Append("  ")
                    .Append(Path.GetFileName(inputs[i])).Append('\n');
                Step(i + 1);
            }

            var name = inputs.Count == 1 ? Path.GetFileName(inputs[0]) + ".sha256" : "checksums.sha256";
            using var destination = naming.ReserveNamed(naming.FolderFor(inputs[0]), name);
            destination.Stream.Write(Encoding.UTF8.GetBytes(builder.ToString()));
            destination.Commit();
            return destination.Path;
        }

        /// <summary>
        /// start defaults to 1 and is clamped to 0–99999, so a negative value becomes 0. The clock
        /// is read once so every name built from the pattern sees the same time. Files are copied,
        /// not moved, into a reserved Renamed folder, which stays in outputs during the loop for
        /// cleanup and is taken out before returning, as in Split.
        /// </summary>
        private string Rename()
        {
            var start = int.TryParse(Opt("start"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? Math.Clamp(value, 0, 99_999)
                : 1;
            var folder = naming.ReserveFolder(inputs[0], "Renamed");
            outputs.Add(folder);
            var now = DateTime.Now;
            for (var i = 0; i < inputs.Count; i++)
            {
                var name = FileNames.Pattern(Opt("pattern"), inputs[i], i, inputs.Count, start, now);
                using var destination = naming.ReserveNamed(folder, name);
                using var source = File.OpenRead(inputs[i]);
                source.CopyTo(destination.Stream);
                destination.Commit();
                Step(i + 1);
            }

            outputs.Remove(folder);
            return folder;
        }

        /// <summary>
        /// Entries are named by file name alone; a clash, compared ignoring case, gets a counter
        /// before the extension, so a.txt, A.txt, a.txt become a.txt, A 2.txt, a 3.txt.
        /// </summary>
        private string Zip()
        {
            using var destination = naming.Reserve(inputs[0], "archive", "zip");
            // leaveOpen true keeps the reserved stream open after the archive is disposed;
            // disposing the archive at the end of this block finishes writing it before Commit.
            using (var archive = new ZipArchive(destination.Stream, ZipArchiveMode.Create, true))
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < inputs.Count; i++)
                {
                    var source = inputs[i];
                    var name = Path.GetFileName(source);
                    for (var n = 2; !names.Add(name); n++)
                        name = $"{Path.GetFileNameWithoutExtension(source)} {n}{Path.GetExtension(source)}";

                    archive.CreateEntryFromFile(source, name, CompressionLevel.SmallestSize);
                    Step(i + 1);
                }
            }

            destination.Commit();
            return destination.Path;
        }

        /// <summary>
        /// Extracts into a dot-prefixed temporary folder inside the target folder and only moves it
        /// to its final name after every entry has passed the checks and been written; the finally
        /// block deletes the temporary folder if anything failed.
        /// </summary>
        private string Unzip(string input)
        {
            var target = naming.FolderFor(input);
            Directory.CreateDirectory(target);
            var temporary = Path.Combine(target, ".torlefen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            try
            {
                using var archive = ZipFile.OpenRead(input);
                // Limits: at most 10,000 entries and at most 2,147,483,648 bytes (2 GiB) of
                // declared uncompressed size in total; checked addition turns an overflowing sum
                // into OverflowException.
                if (archive.Entries.Count > 10_000)
                    throw new InvalidDataException("Archive has too many entries");

                long extracted = 0;
                foreach (var entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    extracted = checked(extracted + entry.Length);
                    if (extracted > 2_147_483_648) throw new InvalidDataException("Archive exceeds 2 GB extraction limit");
                    // Backslashes count as separators, and a trailing slash is trimmed so
                    // directory entries leave no empty last segment. Rejected: rooted names,
                    // empty, . or .. segments, colons, segments ending in a dot or space,
                    // characters reserved in Windows names, and entries whose Unix mode bits in
                    // the high 16 bits of ExternalAttributes mark a symbolic link (0xA000).
                    var normalized = entry.FullName.Replace('\\', '/');
                    var parts = normalized.TrimEnd('/').Split('/');
                    if (normalized.StartsWith('/') || parts.Any(part => part is "" or "." or ".."
                            || part.Contains(':') || part.EndsWith('.') || part.EndsWith(' ')
                            || part.IndexOfAny(['<', '>', '"', '|', '?', '*', '\0']) >= 0)
                        || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                        throw new InvalidDataException("Unsafe archive path");

                    var destination = Path.GetFullPath(Path.Combine(temporary, normalized));
                    // Second guard after normalization: the resolved full path must lie strictly
                    // inside the temporary folder. Comparing against the folder plus a separator
                    // stops a sibling such as ".torlefen-x2" from matching a prefix of ".torlefen-x".
                    if (!destination.StartsWith(temporary + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new InvalidDataException("Unsafe archive path");

                    // Names ending in a slash are directory entries and only create the folder.
                    if (normalized.EndsWith('/'))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    using var entryStream = entry.Open();
                    // CreateNew throws if the file already exists, so an archive listing the same
                    // file twice fails instead of overwriting.
                    using var output = new FileStream(destination, FileMode.CreateNew);
                    var buffer = new byte[81_920];
                    long copied = 0;
                    int read;
                    while ((read = entryStream.Read(buffer)) != 0)
                    {
                        token.ThrowIfCancellationRequested();
                        copied += read;
                        // The declared Length is enforced while copying: an entry that yields more
                        // bytes than it claims is rejected, so the total checked above holds for
                        // the bytes actually written.
                        if (copied > entry.Length) throw new InvalidDataException("Invalid archive size");
                        output.Write(buffer, 0, read);
                    }
                }

                // The result is named after the archive with (extracted), then (extracted) 2, 3
                // and so on up to 10,000. A move that fails because the name appeared meanwhile is
                // retried with the next index; any other IOException propagates.
                var name = Path.GetFileNameWithoutExtension(input) + " (extracted)";
                for (var index = 1; index <= 10_000; index++)
                {
                    var candidate = Path.Combine(target, name + (index == 1 ? "" : " " + index));
                    if (Directory.Exists(candidate) || File.Exists(candidate)) continue;
                    try
                    {
                        Directory.Move(temporary, candidate);
                        return candidate;
                    }
                    catch (IOException) when (Directory.Exists(candidate) || File.Exists(candidate))
                    {
                    }
                }

                throw new IOException("Too many output name collisions");
            }
            finally
            {
                // After a successful move the temporary folder no longer exists, so this only
                // deletes partial extractions.
                if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
            }
        }
    }
}
