/*
 * Holds the per-case results of a self-test run and derives pass and fail counts and a one-line
 * summary from them. The counts are recomputed from Cases on every read, so they always match the
 * list's current contents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OutPOSt.Infrastructure
{
    public sealed class SelfTestCaseResult
    {
        public string Name { get; set; }
        public bool Passed { get; set; }
        public long DurationMs { get; set; }
        public string Details { get; set; }
    }

    public sealed class SelfTestReport
    {
        public List<SelfTestCaseResult> Cases { get; } = new List<SelfTestCaseResult>();
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public string ApplicationVersion { get; set; }
        public string SchemaVersion { get; set; }
        public string ReportPath { get; set; }

        public int PassedCount { get { return Cases.Count(x => x.Passed); } }
        public int FailedCount { get { return Cases.Count(x => !x.Passed); } }
        /// <summary>
        /// A report with no cases counts as passed.
        /// </summary>
        public bool Passed { get { return FailedCount == 0; } }

        public string ToDisplayText()
        {
            // Gives, for example, "Self-test: PASS · 12/12 перевірок · 2.4 с": the duration is
            // FinishedAt minus StartedAt, shown with one decimal in invariant format.
            return (Passed ? "Self-test: PASS" : "Self-test: FAIL") + " · " + PassedCount + "/" + Cases.Count + " перевірок · " + (FinishedAt - StartedAt).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " с";
        }
    }
}
