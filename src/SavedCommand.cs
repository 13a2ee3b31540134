/*
 * A named command holding hex data and a description, enabled by default when constructed.
 */
namespace zalviNix
{
    public class SavedCommand
    {
        public string Name { get; set; }
        public string HexData { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }

        public SavedCommand()
        {
            IsEnabled = true; // 기본값 설정
        }
    }
}
