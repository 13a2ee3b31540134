using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace zalviNix.Tests
{
    /// <summary>
    /// 테스트마다 127.0.0.1에 pyftpdlib FTP 서버를 띄우고 global의 FTP 설정을 그쪽으로 돌린다
    /// </summary>
    public sealed class FtpUpdaterTests : IDisposable
    {
        private readonly Process _server;
        private readonly string _serverDir = Directory.CreateTempSubdirectory("ftproot").FullName;
        private readonly string _localDir = Directory.CreateTempSubdirectory("ftplocal").FullName;

        public FtpUpdaterTests()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Debian의 python3라야 python3-pyftpdlib 모듈이 보인다
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (string arg in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-u", "tester", "-P", "secret", "-d", _serverDir, "-w" })
            {
                info.ArgumentList.Add(arg);
            }
            _server = Process.Start(info);
            _server.ErrorDataReceived += (sender, e) => { };
            _server.OutputDataReceived += (sender, e) => { };
            _server.BeginErrorReadLine();
            _server.BeginOutputReadLine();

            global.ftpServer = "127.0.0.1";
            global.ftpPort = port;
            global.ftpUserName = "tester";
            global.ftpPassword = "secret";

            // 서버가 접속을 받을 때까지 대기
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (TcpClient probe = new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            _server.Dispose();
            Directory.Delete(_serverDir, true);
            Directory.Delete(_localDir, true);
        }

        [Fact]
        public async Task Upload_list_and_download_round_trip_a_file()
        {
            byte[] content = new byte[3000];
            new Random(8).NextBytes(content);
            string upload = Path.Combine(_localDir, "up.bin");
            string download = Path.Combine(_localDir, "down.bin");
            File.WriteAllBytes(upload, content);
            FtpUpdater updater = new FtpUpdater();

            await updater.UploadFile(upload, "/firmware.bin");
            List<string> files = await updater.GetFileListAsync("/");
            await updater.DownloadFileAsync("/firmware.bin", download);

            Assert.Contains("firmware.bin", files);
            Assert.Equal(content, File.ReadAllBytes(download));
        }

        [Fact]
        public async Task Downloading_a_missing_file_names_the_remote_path()
        {
            FtpUpdater updater = new FtpUpdater();

            Exception ex = await Assert.ThrowsAsync<Exception>(
                () => updater.DownloadFileAsync("/missing.bin", Path.Combine(_localDir, "missing.bin")));

            Assert.Contains("/missing.bin", ex.Message);
        }
    }
}
