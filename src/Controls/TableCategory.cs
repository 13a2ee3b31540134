/*
 * Groups rows under a name. The constructor starts each category with an empty list, so rows can
 * be added at once without a null check.
 */
using System.Collections.Generic;

namespace zalviNix.Controls
{
    /// <summary>
    /// 테이블 카테고리 클래스
    /// </summary>
    public class TableCategory
    {
        public string Name { get; set; }
        public List<TableRowData> Data { get; set; }

        public TableCategory(string name)
        {
            Name = name;
            Data = new List<TableRowData>();
        }
    }
}
