/*
 * Defines a clock giving wall UTC time and elapsed milliseconds, a boot clock giving a boot
 * identity and boot milliseconds, and trial access states whose default is ActivationRequired (0).
 */
using System;
using System.Security.Cryptography;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    internal interface ITrialClock
    {
        DateTimeOffset WallUtc { get; }
        long ElapsedMilliseconds { get; }
    }

    internal interface ITrialBootClock
    {
        string BootIdentity { get; }
        long BootMilliseconds { get; }
    }

    public enum TrialAccessState
    {
        ActivationRequired = 0,
        TrialActive = 1,
        TrialExpired = 2,
        ClockReview = 3,
        Licensed = 4
    }
}
