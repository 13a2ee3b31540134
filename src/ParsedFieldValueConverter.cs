/*
 * Looks up one decoded field for a grid column: the bound value is the field map and the converter
 * parameter is the key. A wrong type or a missing key gives an empty string, and converting back
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace zalviNix
{
    /// <summary>
    /// JSON 컬럼용 변환기: ParsedFields에서 ConverterParameter 키의 값을 꺼냄 (키가 없으면 빈 문자열)
    /// </summary>
    public class ParsedFieldValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Dictionary<string, string> fields && parameter is string key && fields.TryGetValue(key, out string fieldValue))
                return fieldValue;

            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
