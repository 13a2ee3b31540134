/*
 * Implements a version-upload panel that checks the entered version and password and then starts
 * an upload flow. The text box is filled from global.version when the control is built. On
 * confirm, the control locks its inputs, raises UploadRequested with the entered values, and shows
 * a message with git tagging steps. It restores the inputs afterwards. SetProgress can be called
 * from any thread to update the progress bar and text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace zalviNix.Controls;

public partial class VersionUploadControl : UserControl
{
    public event EventHandler<VersionUploadEventArgs>? UploadRequested;
    public event EventHandler? CancelRequested;

    public VersionUploadControl()
    {
        InitializeComponent();
        InitializeVersion();
    }

    private void InitializeVersion()
    {
        // 전역 버전 정보 가져오기
        VersionTextBox.Text = global.version;
    }

    /// <summary>
    /// An empty or whitespace version is rejected before the password is compared with the
    /// UploadPassword setting, and StartUpload runs only when both checks pass.
    /// </summary>
    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(VersionTextBox.Text))
        {
            MessageBox.Show("버전을 입력해주세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 비밀번호는 코드가 아닌 설정(UploadPassword)에서 읽는다
        if (PasswordBox.Password != Properties.Settings.Default.UploadPassword)
        {
            MessageBox.Show("비밀번호가 올바르지 않습니다.", "인증 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await StartUpload();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Inputs are locked before UploadRequested fires, so handlers run while the form can't be
    /// edited. The finally block unlocks them even when a handler throws, and the catch reports
    /// that exception in a message box.
    /// </summary>
    private async Task StartUpload()
    {
        try
        {
            // 업로드 시작 상태로 변경
            SetUploadState(true);

            // 이벤트 발생으로 알림
            var args = new VersionUploadEventArgs
            {
                Version = VersionTextBox.Text,
                Password = PasswordBox.Password
            };
            UploadRequested?.Invoke(this, args);

            // The guide text is built from the entered version, so version 1.2.0 gives "git tag
            // v1.2.0".
            ProgressText.Text = "GitHub 릴리스 생성 안내...";
            
            // 안내 메시지 표시
            MessageBox.Show(
                "FTP 기반 업로드 기능이 제거되었습니다.\n" +
                "새로운 릴리스는 GitHub Actions를 통해 자동으로 생성됩니다.\n" +
                "다음 단계를 따라주세요:\n\n" +
                $"1. 버전 태그 생성: git tag v{VersionTextBox.Text}\n" +
                $"2. 태그 푸시: git push origin v{VersionTextBox.Text}\n" +
                "3. GitHub Actions가 자동으로 릴리스를 생성합니다.",
                "기능 변경 안내",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"업로드 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // UI 상태 복원
            SetUploadState(false);
        }
    }

    /// <summary>
    /// Collapsed rather than Hidden means the progress panel takes no layout space while idle.
    /// </summary>
    public void SetUploadState(bool isUploading)
    {
        ConfirmButton.IsEnabled = !isUploading;
        CancelButton.IsEnabled = !isUploading;
        VersionTextBox.IsEnabled = !isUploading;
        PasswordBox.IsEnabled = !isUploading;
        ProgressPanel.Visibility = isUploading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The update runs through Dispatcher.Invoke so that background threads can report progress. A
    /// null or empty message keeps the current text.
    /// </summary>
    public void SetProgress(int percentage, string? message = null)
    {
        Dispatcher.Invoke(() =>
        {
            ProgressBar.Value = percentage;
            if (!string.IsNullOrEmpty(message))
            {
                ProgressText.Text = message;
            }
        });
    }

    /// <summary>
    /// 현재 입력된 버전 정보를 가져옵니다.
    /// </summary>
    public string? GetVersion()
    {
        return VersionTextBox.Text;
    }

    /// <summary>
    /// 버전 정보를 설정합니다.
    /// </summary>
    public void SetVersion(string version)
    {
        VersionTextBox.Text = version;
    }
}

public class VersionUploadEventArgs : EventArgs
{
    public string Version { get; set; }
    public string Password { get; set; }
}
