/*
 * Each test starts a local FTPS server as a python3 child process running pyftpdlib, serving a
 * fresh temporary folder to one user, and points the global FTP settings at it so FtpUpdater talks
 * to that server. The constructor picks a free port, writes a self-signed certificate and its key
 * to one PEM file, and pins certificate validation to that certificate. It then launches the
 * server and polls until the server accepts TCP connections. Dispose kills the server and deletes
 * both folders and the PEM file. The tests cover an upload, list and download round trip, and the
 * error for a missing remote file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace zalviNix.Tests
{
    /// <summary>
    /// 테스트마다 127.0.0.1에 TLS를 요구하는 pyftpdlib FTP 서버를 띄우고 global의 FTP 설정을 그쪽으로 돌린다
    /// </summary>
    public sealed class FtpUpdaterTests : IDisposable
    {
        private readonly Process _server;
        private readonly string _serverDir = Directory.CreateTempSubdirectory("ftproot").FullName;
        private readonly string _localDir = Directory.CreateTempSubdirectory("ftplocal").FullName;
        private readonly string _certFile = Path.GetTempFileName();
        private readonly X509Certificate2 _certificate;

        // 제어와 데이터 연결 모두 TLS를 요구하는 FTP 서버: 포트, 인증서 파일, 루트 폴더
        private const string ServerScript = @"
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer
authorizer = DummyAuthorizer()
authorizer.add_user('tester', 'secret', sys.argv[3], perm='elradfmwMT')
TLS_FTPHandler.authorizer = authorizer
TLS_FTPHandler.certfile = sys.argv[2]
TLS_FTPHandler.tls_control_required = True
TLS_FTPHandler.tls_data_required = True
FTPServer(('127.0.0.1', int(sys.argv[1])), TLS_FTPHandler).serve_forever()
";

        public FtpUpdaterTests()
        {
            // Binding to port 0 lets the operating system pick a free port, and the listener is
            // stopped at once so the server process can bind the same number.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // TLS만 받는 서버용 자체 서명 인증서 (PEM 한 파일에 인증서와 키)
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest certRequest = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The validity window spans a day on either side of now, so the certificate is
                // valid for the whole test.
                _certificate = certRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                File.WriteAllText(_certFile, _certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem());
            }
#pragma warning disable SYSLIB0014 // FtpWebRequest는 이 콜백으로 서버 인증서를 검사한다
            // The callback accepts the server's certificate only if its hash matches the one
            // generated here, and it is a process-wide static setting.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == _certificate.GetCertHashString();
#pragma warning restore SYSLIB0014

            // Debian의 python3라야 python3-pyftpdlib(와 TLS용 python3-openssl) 모듈이 보인다
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (string arg in new[] { "-c", ServerScript, port.ToString(), _certFile, _serverDir })
            {
                info.ArgumentList.Add(arg);
            }
            _server = Process.Start(info);
            // Empty handlers with asynchronous reading drain the redirected output and error
            // streams, so the server cannot block on a full pipe.
            _server.ErrorDataReceived += (sender, e) => { };
            _server.OutputDataReceived += (sender, e) => { };
            _server.BeginErrorReadLine();
            _server.BeginOutputReadLine();

            // These static fields are shared by every test in the process, so each test instance
            // overwrites them with its own port.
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
                    // A successful connection ends the loop. After ten seconds the exception
                    // filter stops matching, so the SocketException escapes the constructor and
                    // fails the test.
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
            File.Delete(_certFile);
            _certificate.Dispose();
        }

        [Fact]
        public async Task Upload_list_and_download_round_trip_a_file()
        {
            byte[] content = new byte[3000];
            // A fixed seed gives the same 3000 bytes on every run.
            new Random(8).NextBytes(content);
            string upload = Path.Combine(_localDir, "up.bin");
            string download = Path.Combine(_localDir, "down.bin");
            File.WriteAllBytes(upload, content);
            FtpUpdater updater = new FtpUpdater();

            await updater.UploadFile(upload, "/firmware.bin");
            List<string> files = await updater.GetFileListAsync("/");
            await updater.DownloadFileAsync("/firmware.bin", download);

            // The listing is expected to hold the bare name, without the leading slash.
            Assert.Contains("firmware.bin", files);
            Assert.Equal(content, File.ReadAllBytes(download));
        }

        [Fact]
        public async Task Downloading_a_missing_file_names_the_remote_path()
        {
            FtpUpdater updater = new FtpUpdater();

            // Assert.ThrowsAsync matches the exact type, so DownloadFileAsync must throw a plain
            // Exception and not a subclass.
            Exception ex = await Assert.ThrowsAsync<Exception>(
                () => updater.DownloadFileAsync("/missing.bin", Path.Combine(_localDir, "missing.bin")));

            Assert.Contains("/missing.bin", ex.Message);
        }
    }
}
