/*
 * Times one named operation in stages: each Mark records the milliseconds since the previous mark,
 * and Complete adds a final stage and appends one summary line to a shared log. Only the first
 * Complete call writes anything, and any I/O failure is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace OutPOSt.Infrastructure
{
    internal sealed class StartupTiming
    {
        private static readonly object LogLock = new object();

        private readonly string _operation;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly List<string> _stages = new List<string>();
        private long _previous;
        private bool _completed;

        internal StartupTiming(string operation)
        {
            _operation = operation;
        }

        internal void Mark(string stage)
        {
            var current = _clock.ElapsedMilliseconds;
            // If marks come at 120 ms and then 450 ms, the second entry reads stage=330ms.
            _stages.Add(stage + "=" + (current - _previous).ToString() + "ms");
            _previous = current;
        }

        internal void Complete(string stage)
        {
            if (_completed) return;
            _completed = true;
            Mark(stage);
            try
            {
                // The lock is static, so separate instances in one process don't interleave their
                // writes.
                lock (LogLock)
                {
                    var path = Path.Combine(AppPaths.LogDirectory, "startup-timing.log");
                    Directory.CreateDirectory(AppPaths.LogDirectory);
                    // Once the log grows past 256 KiB it is emptied before the new line is
                    // appended.
                    if (File.Exists(path) && new FileInfo(path).Length > 262144) File.WriteAllText(path, string.Empty);
                    File.AppendAllText(path, DateTime.UtcNow.ToString("O") + " " + _operation + " total=" + _clock.ElapsedMilliseconds + "ms " + string.Join(";", _stages) + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
