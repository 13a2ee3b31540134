/*
 * Starts socat to create two linked pseudo-terminals, exposed as symlinks a and b in a new
 * temporary folder, and waits for both links to appear. Dispose kills socat and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace zalviNix.Tests
{
    /// <summary>
    /// socat로 이은 pty 두 개: A에 쓴 바이트는 B로, B에 쓴 바이트는 A로 간다
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;
        private readonly string _dir;

        public string A { get; }
        public string B { get; }

        public PtyPair()
        {
            _dir = Directory.CreateTempSubdirectory("ptypair").FullName;
            A = Path.Combine(_dir, "a");
            B = Path.Combine(_dir, "b");

            // socat's diagnostics go to standard error, which is redirected and drained by an
            // empty handler so the pipe cannot fill.
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/socat") { RedirectStandardError = true };
            // raw and echo=0 stop the terminal layer from changing or echoing the bytes passed
            // through.
            foreach (string arg in new[] { "-d", "-d", $"pty,raw,echo=0,link={A}", $"pty,raw,echo=0,link={B}" })
            {
                info.ArgumentList.Add(arg);
            }
            _socat = Process.Start(info);
            _socat.ErrorDataReceived += (sender, e) => { };
            _socat.BeginErrorReadLine();

            // 두 링크가 생길 때까지 대기
            Stopwatch watch = Stopwatch.StartNew();
            while (!File.Exists(A) || !File.Exists(B))
            {
                if (watch.ElapsedMilliseconds > 10000)
                {
                    // Cleanup runs before the throw, because a constructor that throws leaves no
                    // object for the caller's using to dispose.
                    Dispose();
                    throw new TimeoutException("socat pty 링크가 생기지 않았습니다");
                }
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
            _socat.Dispose();
            Directory.Delete(_dir, true);
        }
    }
}
