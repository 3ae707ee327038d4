/*
 * Access takes a function from a TrialClientState to a tuple of a state and a T result, and
 * returns T. The stamped variant adds stamps.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    internal interface ITrialStateStore
    {
        T Access<T>(Func<TrialClientState, Tuple<TrialClientState, T>> action, bool verifiedOnlineRecovery = false);
    }

    internal interface ITrialStampedStateStore : ITrialStateStore
    {
        string GetStamp();
        string LastAccessStamp { get; }
    }
}
