using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace zalviNix.Controls;

public partial class PasswordUploadControl : UserControl
{
    public event EventHandler<PasswordUploadEventArgs>? UploadRequested;
    public event EventHandler? CancelRequested;

    public PasswordUploadControl()
    {
        InitializeComponent();
        InitializeVersion();
    }

    /// <summary>
    /// 버전 정보 초기화
    /// </summary>
    private void InitializeVersion()
    {
        var version = global.version;
        // An empty version keeps the same placeholder text as the XAML default.
        if (!string.IsNullOrEmpty(version))
        {
            VersionInfoText.Text = $"현재 버전: {version}";
        }
        else
        {
            VersionInfoText.Text = "현재 버전: 확인 중...";
        }
    }

    /// <summary>
    /// 확인 버튼 클릭 이벤트
    /// </summary>
    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // This check comes first so that a blank entry gets its own message instead of an
        // authentication failure.
        if (string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            MessageBox.Show("비밀번호를 입력해주세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            PasswordBox.Focus();
            return;
        }

        // 비밀번호는 코드가 아닌 설정(UploadPassword)에서 읽어 다시 빌드하지 않고 바꿀 수 있다
        if (PasswordBox.Password != Properties.Settings.Default.UploadPassword)
        {
            MessageBox.Show("비밀번호가 올바르지 않습니다.", "인증 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        await StartUpload();
    }

    /// <summary>
    /// 취소 버튼 클릭 이벤트
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 업로드 시작 (GitHub Actions 기반)
    /// </summary>
    private async Task StartUpload()
    {
        try
        {
            // UI 상태 변경
            SetUploadState(true);

            // 이벤트 발생 (GitHub Actions 트리거 신호만 전송)
            var uploadArgs = new PasswordUploadEventArgs
            {
                Password = PasswordBox.Password
            };

            // Handlers run synchronously before the notice below is shown. An exception thrown by
            // a handler is caught here and reported as an upload failure.
            UploadRequested?.Invoke(this, uploadArgs);

            // FTP 업로드 대신 로컬 준비만 수행 (GitHub Actions가 실제 배포 담당)
            ProgressText.Text = "GitHub Actions를 통해 릴리스가 생성됩니다...";

            // 성공 메시지
            MessageBox.Show("FTP 기반 업로드 기능이 제거되었습니다.\n새로운 릴리스는 GitHub Actions를 통해 자동으로 생성됩니다.\n태그를 푸시하거나 GitHub에서 수동으로 워크플로우를 실행해주세요.", "기능 변경 안내", MessageBoxButton.OK, MessageBoxImage.Information);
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
    /// 업로드 상태에 따른 UI 설정
    /// </summary>
    /// <param name="isUploading">업로드 중 여부</param>
    public void SetUploadState(bool isUploading)
    {
        // Cancel is disabled too, so the host cannot be asked to cancel mid-upload.
        ConfirmButton.IsEnabled = !isUploading;
        CancelButton.IsEnabled = !isUploading;
        PasswordBox.IsEnabled = !isUploading;

        ProgressPanel.Visibility = isUploading ? Visibility.Visible : Visibility.Collapsed;

        if (isUploading)
        {
            ConfirmButton.Content = "업로드 중...";
        }
        else
        {
            ConfirmButton.Content = "업로드 시작";
        }
    }

    /// <summary>
    /// 진행률 업데이트
    /// </summary>
    /// <param name="percentage">진행률 (0-100)</param>
    /// <param name="message">상태 메시지</param>
    public void SetProgress(int percentage, string? message = null)
    {
        // Dispatcher.Invoke lets background threads call this method. The caller blocks until the
        // UI has applied the update.
        Dispatcher.Invoke(() =>
        {
            // Values outside 0–100 are coerced by the ProgressBar to its Minimum or Maximum, so
            // 150 shows as full.
            ProgressBar.Value = percentage;
            // A null or empty message keeps the previous status text.
            if (!string.IsNullOrEmpty(message))
            {
                ProgressText.Text = message;
            }
        });
    }
}

/// <summary>
/// 비밀번호 업로드 이벤트 인수
/// </summary>
public class PasswordUploadEventArgs : EventArgs
{
    public string? Password { get; set; }
}
