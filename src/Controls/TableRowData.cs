namespace zalviNix.Controls
{
    /// <summary>
    /// 테이블 행 데이터 클래스
    /// </summary>
    public class TableRowData
    {
        public int Index { get; set; }
        public double ReferenceValue { get; set; }
        public double Data { get; set; }
    }
}
