using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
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

    static class TestServer
    {
        static readonly Lazy<EnrollmentServer.Server> server = new(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new EnrollmentServer.Server($"http://127.0.0.1:{port}/");
        });

        public static string BaseUrl => server.Value.BaseUrl;
    }
}
