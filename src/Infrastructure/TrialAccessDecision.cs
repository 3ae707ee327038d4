using System;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Outcome of a trial/licence check: the state and, for a running trial, the time left.
    /// Only a running trial or a paid licence allows business writes.
    /// </summary>
    public sealed class TrialAccessDecision
    {
        public TrialAccessState State { get; set; }
        public TimeSpan Remaining { get; set; }
        public bool CanWrite => State == TrialAccessState.TrialActive || State == TrialAccessState.Licensed;
    }
}
