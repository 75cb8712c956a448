/*
 * Converts WPF text alignments and report number formats into Excel's horizontal alignment values
 * and cell number format strings.
 */
using Microsoft.Office.Interop.Excel;
using System.Windows;
using XlHAlign = Microsoft.Office.Interop.Excel.XlHAlign;

namespace VALNEVIK.Huxley.RF.Extension.Export.Excel
{
    public static class ExcelExtensions
    {
        public static XlHAlign ToExcel(this TextAlignment textAlignment)
        {
            switch (textAlignment)
            {
                case TextAlignment.Center:
                    return XlHAlign.xlHAlignCenter;
                case TextAlignment.Justify:
                    return XlHAlign.xlHAlignJustify;
                case TextAlignment.Left:
                    return XlHAlign.xlHAlignLeft;
                case TextAlignment.Right:
                    return XlHAlign.xlHAlignRight;
            }
            // Values outside the four cases fall back to Excel's general alignment.
            return XlHAlign.xlHAlignGeneral;
        }

        public static string ToExcel(this NumberFormat numberFormat, string defaultValue)
        {
            switch (numberFormat)
            {
                case NumberFormat.Percentage:
                    // The semicolon splits the positive and negative sections, and negatives show
                    // in red, so -0.125 displays as -12.50%.
                    return "0.00%;[Red]-0.00%";
                case NumberFormat.Currency:
                    // Negative amounts are shown in red and in parentheses instead of with a minus
                    // sign.
                    return "$#,##0.00;[Red]($#,##0.00)";
                case NumberFormat.Number:
                    return "#,##0.00;[Red]-#,##0.00";
                case NumberFormat.Text:
                    // The "@" format makes Excel treat the cell content as text.
                    return "@";
                default:
                    // Any other format returns the caller's fallback string unchanged.
                    return defaultValue;
            }
        }
    }
}
