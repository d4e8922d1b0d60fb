namespace WpdConverter.Core.Conversion;

/// <summary>
/// How many files a format pass charges against the trial. A run is charged the largest success count
/// of its passes so far: a file converted to several formats is charged once, and files only a later
/// pass could convert (the first skipped them) are still charged.
/// </summary>
public static class TrialPassAccounting
{
    private static readonly object Gate = new();
    private static int _chargedThisRun;

    public static int FilesToRecord(bool isTrial, bool isFirstPass, int successCount)
    {
        lock (Gate)
        {
            if (isFirstPass) _chargedThisRun = 0;
            if (!isTrial) return 0;
            var charge = Math.Max(0, successCount - _chargedThisRun);
            _chargedThisRun += charge;
            return charge;
        }
    }
}
