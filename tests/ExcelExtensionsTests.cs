/*
 * Checks the mappings the ToExcel extensions make, from WPF text alignment to Excel horizontal
 * alignment and from NumberFormat to an Excel format string, given the format a cell already has.
 */
using Microsoft.Office.Interop.Excel;
using VALNEVIK.Huxley.RF.Extension.Export.Excel;
using System.Windows;
using Xunit;

namespace Tests
{
	public class ExcelExtensionsTests
	{
		[Fact]
		public void ToExcelMapsAlignmentsAndNumberFormats()
		{
			Assert.Equal(XlHAlign.xlHAlignCenter, TextAlignment.Center.ToExcel());
			Assert.Equal(XlHAlign.xlHAlignJustify, TextAlignment.Justify.ToExcel());
			// An alignment outside the enum falls back to general alignment.
			Assert.Equal(XlHAlign.xlHAlignGeneral, ((TextAlignment)99).ToExcel());
			Assert.Equal("$#,##0.00;[Red]($#,##0.00)", NumberFormat.Currency.ToExcel("General"));
			Assert.Equal("#,##0.00;[Red]-#,##0.00", NumberFormat.Number.ToExcel("General"));
			Assert.Equal("@", NumberFormat.Text.ToExcel("General"));
			Assert.Equal("m/d/yyyy", NumberFormat.ShortDate.ToExcel("m/d/yyyy"));
		}
	}
}
