using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Net.Security;

// FTP를 통해 업데이트 파일을 다운로드하는 업데이터 클래스
namespace zalviNix
{
    // 이벤트 인자 클래스 정의
    public class DownloadProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Raised through DownloadProgressChanged; nothing here links the percentage to the byte
        /// counts, so whoever raises it must fill all four values consistently.
        /// </summary>
        public int ProgressPercentage { get; set; }
        public string FileName { get; set; }
        public long BytesReceived { get; set; }
        public long TotalBytesToReceive { get; set; }
    }

    public class FtpUpdater
    {
        private readonly string _ftpServer;
        private readonly string _username;
        private readonly string _password;
        private readonly string _localPath;
        /// <summary>
        /// Public despite the underscore, so other code can read the version captured from
        /// global.version at construction.
        /// </summary>
        public readonly string _currentVersion;
        private readonly int _port;
        private readonly string _remotePath;

        // 이벤트 선언
        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;

        public FtpUpdater()
        {
            _ftpServer = global.ftpServer;
            _username = global.ftpUserName;
            _password = global.ftpPassword;
            _port = global.ftpPort;
            // Only this read from global is guarded: if it throws, a fixed default remote
            // directory is used and construction still succeeds.
            try
            {
                _remotePath = global.ftpRemotePath;
            }
            catch
            {
                _remotePath = "/homes/otauser/TORDERO/Tordero_mirozo_4Device/winOTA";
            }
            // The executable's base directory, fixed for the lifetime of this updater.
            _localPath = AppDomain.CurrentDomain.BaseDirectory;
            _currentVersion = global.version;
        }

        // 이벤트 호출 메서드
        protected virtual void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e)
        {
            // The null-conditional invoke makes raising the event with no subscribers a no-op.
            DownloadProgressChanged?.Invoke(this, e);
        }

        // type에 따로 버전 설정하기
        public async Task SetLatestVersionToFtp(string newVersion, string type)
        {
            try
            {
                string remotePath = "";
                // The version is written to a temp file first because UploadFile only sends from a
                // local path; for example, type "app" gives app_version.txt.
                string tempFilePath = Path.Combine(
                    Path.GetTempPath(),
                    $"{type}_version.txt"
                );
                await File.WriteAllTextAsync(tempFilePath, newVersion);
                // The match is exact and case-sensitive: bootloader and firmware go under
                // global.bootloaderServerPath, and any other type goes under the constructor's
                // remote root.
                if (type == "bootloader" || type == "firmware")
                {
                    remotePath = global.bootloaderServerPath + "/" + type + "_version.txt";
                }
                else
                {
                    remotePath = _remotePath + "/" + type + "_version.txt";
                }
                await UploadFile(tempFilePath, remotePath);
                // Runs only after a successful upload; if UploadFile throws, control jumps to the
                // catch and the temp file is left behind.
                File.Delete(tempFilePath);
            }
            catch (Exception ex)
            {
                // The exception is handled here, so callers awaiting this task never see a
                // failure.
                MessageBox.Show($"{type} 버전 업데이트 중 오류 발생: {ex.Message}");
            }
        }

        // 디렉터리 재귀적 업로드
        public async Task UploadDirectory(string localDirectory, string remoteDirectory, ProgressBar progressBar, TextBlock progressText)
        {
            // 로컬 디렉터리의 모든 파일 가져오기
            string[] files = Directory.GetFiles(localDirectory);
            string[] directories = Directory.GetDirectories(localDirectory);

            // Only top-level entries count, and a subdirectory is one item however many files it
            // holds; for example, 3 files and 1 folder give 4, so the bar reads 75% once the files
            // are done.
            int totalItems = files.Length + directories.Length;
            int uploadedItems = 0;

            // 파일 업로드
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                string remotePath = remoteDirectory + "/" + fileName;

                // An exception from UploadFile ends the whole walk; files already sent stay on the
                // server.
                await UploadFile(file, remotePath);

                // 진행률 갱신
                uploadedItems++;
                UpdateProgress(progressBar, progressText, uploadedItems, totalItems);
            }

            // 디렉터리 업로드
            foreach (string directory in directories)
            {
                string dirName = Path.GetFileName(directory);
                string remotePath = remoteDirectory + "/" + dirName;

                // 원격에 디렉터리 생성
                await CreateRemoteDirectory(remotePath);

                // 재귀적으로 하위 디렉터리 업로드
                await UploadDirectory(directory, remotePath, progressBar, progressText);

                // 진행률 갱신
                uploadedItems++;
                UpdateProgress(progressBar, progressText, uploadedItems, totalItems);
            }
        }

        // 진행률 갱신 메서드
        private void UpdateProgress(ProgressBar progressBar, TextBlock progressText, int uploadedItems, int totalItems)
        {
            // The ProgressBar and TextBlock may only be touched on their dispatcher thread; Invoke
            // blocks until the update has run.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // totalItems is never zero here, because the callers' loops only run when an item
                // exists; for 2 of 3 the text shows 66.67%.
                double progress = ((double)uploadedItems / totalItems) * 100;
                progressBar.Value = progress;
                progressText.Text = $"업로드 진행 중: {uploadedItems}/{totalItems} ({progress:F2}%)";
            });
        }

        // 원격 디렉터리 생성
        private async Task CreateRemoteDirectory(string remotePath)
        {
            try
            {
                var request = CreateFtpRequest($"ftp://{_ftpServer}:{_port}{remotePath}", WebRequestMethods.Ftp.MakeDirectory);
                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                {
                    Console.WriteLine($"디렉토리 생성 완료: {response.StatusDescription}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"디렉토리 생성 실패: {remotePath}, 오류: {ex.Message}");
            }
        }

        // FTP 업로드 메서드
        public async Task UploadFile(string localPath, string remotePath)
        {
            try
            {
                var request = CreateFtpRequest($"ftp://{_ftpServer}:{_port}{remotePath}", WebRequestMethods.Ftp.UploadFile);

                // The request stream must be fully written and closed before GetResponseAsync,
                // which is why this using block ends before the response is read.
                using (var fileStream = File.OpenRead(localPath))
                using (var ftpStream = await request.GetRequestStreamAsync())
                {
                    await fileStream.CopyToAsync(ftpStream);
                }

                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                {
                    Console.WriteLine($"업로드 완료: {response.StatusDescription}");
                }
            }
            catch (Exception ex)
            {
                // The original error is kept as InnerException.
                throw new Exception($"파일 업로드 실패: {remotePath}", ex);
            }
        }

        // FTP 디렉토리 파일 목록 가져오기
        public async Task<List<string>> GetFileListAsync(string remotePath)
        {
            try
            {
                // ListDirectory returns names only, one per line; each line becomes one entry, and
                // an empty directory yields an empty list.
                var request = CreateFtpRequest($"ftp://{_ftpServer}:{_port}{remotePath}", WebRequestMethods.Ftp.ListDirectory);
                var files = new List<string>();

                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        files.Add(line);
                    }
                }

                return files;
            }
            catch (Exception ex)
            {
                throw new Exception($"파일 목록 가져오기 실패: {remotePath}", ex);
            }
        }

        // FTP 다운로드 메서드
        public async Task DownloadFileAsync(string remotePath, string localPath)
        {
            try
            {
                var request = CreateFtpRequest($"ftp://{_ftpServer}:{_port}{remotePath}", WebRequestMethods.Ftp.DownloadFile);

                // The local file is created only after the server responds, so a refused request
                // leaves an existing file untouched; a failure during the copy leaves a partial
                // file.
                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                using (var ftpStream = response.GetResponseStream())
                using (var fileStream = File.Create(localPath))
                {
                    await ftpStream.CopyToAsync(fileStream);
                }

                Console.WriteLine($"다운로드 완료: {localPath}");
            }
            catch (Exception ex)
            {
                throw new Exception($"파일 다운로드 실패: {remotePath}", ex);
            }
        }

        // FTP 요청 생성 메서드
        private FtpWebRequest CreateFtpRequest(string url, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Credentials = new NetworkCredential(_username, _password);
            // Passive mode, binary transfer so bytes are not altered by line-ending conversion,
            // and no keep-alive, so each request closes its control connection.
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;
            // 계정과 업데이트 파일이 평문으로 오가지 않도록 TLS(FTPS)를 쓴다
            request.EnableSsl = true;
            return request;
        }
    }
}
