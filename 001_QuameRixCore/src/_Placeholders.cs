// TEMPORARY placeholders so the tree compiles while the real classes are written. Never lands.
using SkiaSharp;
namespace QuameRix.Core;
public sealed class SpeedLimiter { public long BytesPerSecond {get;set;} public Task WaitAsync(int b, CancellationToken t)=>Task.CompletedTask; }
public sealed class PolicyService { public PolicyService(ILicenseStore s, byte[] k, string v, Action<string> log){} public PolicyDocument Current => PolicyDocument.Default; public event Action? Changed; public Task RefreshAsync(HttpClient h, Uri r) => Task.CompletedTask; }
public static class PolicyGate { public static GateVerdict Decide(PolicyDocument p, string id, bool pro, int left) => throw new NotImplementedException(); }
public static class FileNames { public static string Pattern(string p, string i, int idx, int c, int s, DateTime n) => throw new NotImplementedException(); }
public static class Categories { public static Category Of(string f) => Category.General; public static string Folder(Category c) => c.ToString(); }
public sealed class Hotkey { public uint Modifiers {get;} public uint Key {get;} public static Hotkey? Parse(string s) => null; public static string[] Presets = [""]; }
