/*
 * Holds the data passed between the catalog agent and the remote service: the server manifest, the
 * counts from a publish, and the exception type whose Retryable and RetryAfterSeconds values drive
 * the agent's backoff.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Grpc.Core;
using Outpost.Reserve.V1;

namespace OutPOSt.Infrastructure.ReserveCash
{
    public sealed class ReserveCatalogManifest
    {
        public long Revision { get; set; }
        public bool SupportsServices { get; set; }
        public string CurrencyCode { get; set; } = "UAH";
        public List<string> Hashes { get; set; } = new List<string>();

        /// <summary>
        /// Requires the same currency and the same hashes in the same order. Callers compare the
        /// revision separately.
        /// </summary>
        public bool Matches(ReserveCatalogSnapshot snapshot)
        {
            return CurrencyCode == snapshot.CurrencyCode && Hashes.SequenceEqual(snapshot.Hashes);
        }
    }

    public sealed class ReserveCatalogTransfer
    {
        public int Uploaded { get; set; }
        public int Reused { get; set; }
    }

    public sealed class ReserveCatalogException : Exception
    {
        public bool Retryable { get; }
        public int RetryAfterSeconds { get; }
        /// <summary>
        /// With the defaults the exception is not retryable, which blocks the agent's state until a
        /// forced attempt.
        /// </summary>
        public ReserveCatalogException(string message, bool retryable = false, int retryAfter = 0) : base(message)
        {
            Retryable = retryable;
            RetryAfterSeconds = retryAfter;
        }
    }
}
