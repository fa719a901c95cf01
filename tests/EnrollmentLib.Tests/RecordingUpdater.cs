using System;
using System.Collections.Generic;
using EnrollmentLib;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EnrollmentLib.Tests
{
    class RecordingUpdater : EnrollmentUpdater
    {
        public readonly List<(string Message, bool Success, Exception Exception)> Updates = new();
        public readonly List<(List<byte[]> Chain, string KeyName)> Finalized = new();

        public void Update(string message, bool success = false, Exception exception = null)
        {
            Updates.Add((message, success, exception));
        }

        public void FinalizeCert(List<byte[]> certChain, string keyName)
        {
            Finalized.Add((certChain, keyName));
        }

        public (string Message, bool Success, Exception Exception) Last => Updates[Updates.Count - 1];
    }
}
