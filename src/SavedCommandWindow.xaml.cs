/*
 * Asks for a command name, hex data and a description. OK closes the dialog with DialogResult true
 * only after the name is non-blank and the data passes IsHexData. The caller then reads the three
 * properties, which return the box text as typed.
 */
using System;
using System.Globalization;
using System.Windows;

namespace zalviNix
{
    /// <summary>
    /// 저장할 명령어의 이름, HEX 데이터, 설명을 입력받는 대화상자
    /// </summary>
    public partial class SavedCommandWindow : Window
    {
        public string CommandName => txtCommandName.Text;
        public string HexData => txtHexData.Text;
        public string Description => txtDescription.Text;

        public SavedCommandWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CommandName))
            {
                MessageBox.Show("명령어 이름을 입력하세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!IsHexData(HexData))
            {
                MessageBox.Show("데이터는 공백으로 구분한 16진수 바이트로 입력하세요. (예: FF AA 08 01)", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
        }

        // 그리드 창의 HEX 송신과 같은 규칙: 공백 또는 '-'로 구분, "0x" 허용, 바이트당 1~2자리
        private static bool IsHexData(string text)
        {
            string[] hexValues = text.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (hexValues.Length == 0)
                return false;

            foreach (string hex in hexValues)
            {
                // Replace strips every "0x", not only a prefix, and is case-sensitive, so "0XFF"
                // stays four chars and is rejected. Example: "0xFF-AA" gives FF and AA and passes;
                // "FFF" or a bare "0x" fails the length check.
                string cleanHex = hex.Replace("0x", "");
                if (cleanHex.Length == 0 || cleanHex.Length > 2)
                    return false;
                if (!byte.TryParse(cleanHex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
                    return false;
            }

            return true;
        }
    }
}
