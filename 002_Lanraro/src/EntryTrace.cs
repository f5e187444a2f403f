namespace Lanraro;

/// <summary>Timed spans on the entry paths (opening a clip, building a page), kept while Enabled and written by Save
/// as JSON. Now is milliseconds since start; At names the innermost span still open.</summary>
public static class EntryTrace
{
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static readonly List<object> spans = [];
    internal static bool Enabled;
    internal static double Now => clock.Elapsed.TotalMilliseconds;
    internal static string At { get; private set; } = "";

    internal static IDisposable Measure(string name) { var span = new Span(name, Now, At); At = name; return span; }
    internal static void Record(string name, double start, double elapsed) { if (Enabled) lock (spans) spans.Add(new { name, start, elapsed }); }
    internal static void Save(string path) { lock (spans) Store.Write(path, spans.ToArray()); }

    sealed class Span(string name, double start, string outer) : IDisposable
    {
        public void Dispose() { At = outer; Record(name, start, Now - start); }
    }
}
