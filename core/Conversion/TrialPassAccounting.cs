namespace WpdConverter.Core.Conversion;

/// <summary>
/// How many files a format pass charges against the trial. A run is charged each source file that any
/// of its passes converted, once: a file converted to several formats is charged once, and files only a
/// later pass could convert (the first skipped them) are still charged. The run is the caller's flow
/// from ConversionService.ApplyArchiveOutputPlan on, so runs of two windows are counted apart.
/// </summary>
public static class TrialPassAccounting
{
    private sealed class Run
    {
        public readonly HashSet<string> Converted = new();
        public int Charged;
    }

    private static readonly AsyncLocal<Run?> Current = new();

    internal static void BeginRun() => Current.Value = new Run();

    internal static void NoteConverted(string source)
    {
        if (Current.Value is { } run)
            lock (run) run.Converted.Add(source);
    }

    public static int FilesToRecord(bool isTrial, bool isFirstPass, int successCount)
    {
        var run = Current.Value ??= new Run();
        lock (run)
        {
            if (isFirstPass) run.Charged = 0;
            if (!isTrial) return 0;
            var charge = Math.Max(0, Math.Max(successCount, run.Converted.Count) - run.Charged);
            run.Charged += charge;
            return charge;
        }
    }
}
