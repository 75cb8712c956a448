using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Stubs;
using VALNEVIK.Huxley.RF.API.Data;
using VALNEVIK.Huxley.RF.API.Export;
using VALNEVIK.Huxley.RF.API.Reports.ViewModels;
using VALNEVIK.Huxley.RF.Core.Presentation.Services;
using VALNEVIK.Huxley.RF.Extension.Export.Excel;
using VALNEVIK.Huxley.RF.Reports.Documents;
using VALNEVIK.Huxley.RF.Reports.Documents.Export;
using VALNEVIK.Huxley.RF.Reports.Views.Base;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Xunit;

namespace Tests
{
	public class ExportTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own random folder, which
		/// Dispose deletes.
		/// </summary>
		private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		private readonly StringWriter _log = new StringWriter();
		private readonly IExcelApplication _excelApplication = new ExcelApplication();

		public ExportTests()
		{
			ComRegistration.Register();
			// The asserts on RunningExcel read only what an Application constructor set during
			// that test, so an Excel left by an earlier test must not carry over.
			ComRegistration.RunningExcel = null;
			RFApplicationService.LocalMachineSpreadsheetsPath = _folder;
			// RFLogger.LogError writes to Console.Error, so the tests read logged failures from
			// this writer.
			Console.SetError(_log);

			// Placeholders as a report template holds them, with the tables in column B and a
			// footer under the body.
			using (var book = new XLWorkbook())
			{
				IXLWorksheet sheet = book.AddWorksheet("Report");
				// Letter paper here lets the A4 assert show that the export sets the paper size.
				sheet.PageSetup.PaperSize = XLPaperSize.LetterPaper;
				string[] codes = { "Company", "Address1", "Address2", "Address3", "Title1", "Title3" };
				for (int row = 1; row <= codes.Length; row++) sheet.Cell(row, 1).Value = "[[" + codes[row - 1] + "]]";
				sheet.Cell("B8").Value = "[[Tbl:HeaderTable]]";
				sheet.Cell("B9").Value = "[[Tbl:BodyTable]]";
				sheet.Cell("B10").Value = "Footer";
				book.SaveAs(Path.Combine(_folder, "Template.xlsx"));
			}
		}

		public void Dispose()
		{
			// Error output is put back to the real stream before the folder is removed.
			Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
			Directory.Delete(_folder, true);
		}

		private static PageItem Item(ContentTypes type, string content, int? row = null, int? column = null, DataTypes dataType = DataTypes.String, TextAlignment align = TextAlignment.Left)
		{
			return new PageItem { ContentType = type, Content = content, RowIndex = row, ColumnIndex = column, DataType = dataType, TxtAlign = align };
		}

		private static ReportWorkspaceViewModel Workspace(params PageItem[] body)
		{
			var workspace = new ReportWorkspaceViewModel { ExcelTemplateFilename = "Template.xlsx", View = new ReportView() };
			workspace.ReportPageDataItems.Add(new PageItem { ContentType = ContentTypes.Header, HeaderType = RFTextBlockTypes.Company, Content = "Acme" });
			// The padded second line checks that address lines are split and trimmed: rows 2 and 3
			// get "1 Road" and "Town", while the unused Address3 and Title3 rows are emptied.
			workspace.ReportPageDataItems.Add(new PageItem { ContentType = ContentTypes.Header, HeaderType = RFTextBlockTypes.Address, Content = "1 Road" + Environment.NewLine + " Town " });
			workspace.ReportPageDataItems.Add(new PageItem { ContentType = ContentTypes.Header, HeaderType = RFTextBlockTypes.Title1, Content = "Sales" });
			workspace.ReportPageDataItems.Add(Item(ContentTypes.ColumnHeader, "Item", column: 0));
			workspace.ReportPageDataItems.Add(Item(ContentTypes.ColumnHeader, "Amount", column: 1));
			workspace.ReportPageDataItems.Add(Item(ContentTypes.ColumnHeader, "Share", column: 2));
			foreach (PageItem item in body) workspace.ReportPageDataItems.Add(item);
			return workspace;
		}

		/// <summary>
		/// This is one group header, two body rows and a total on row 3. The first item's spaces
		/// and line break are trimmed, so B10 holds "Apple".
		/// </summary>
		private static ReportWorkspaceViewModel Workspace()
		{
			return Workspace(
				Item(ContentTypes.GroupHeader, "Fruit", 0, 0),
				Item(ContentTypes.Body, " Apple\r\n", 1, 0),
				Item(ContentTypes.Body, "1234.5", 1, 1, DataTypes.Currency, TextAlignment.Right),
				Item(ContentTypes.Body, "0.25", 1, 2, DataTypes.Percent),
				Item(ContentTypes.Body, "Pear", 2, 0),
				Item(ContentTypes.Body, "10", 2, 1, DataTypes.Currency, TextAlignment.Right),
				Item(ContentTypes.Body, "0.75", 2, 2, DataTypes.Percent),
				Item(ContentTypes.BodyValue, "1244.5", 3, 1, align: TextAlignment.Right));
		}

		private IXLWorksheet Export(IReportWorkspaceViewModel workspace)
		{
			string fileName = Path.Combine(_folder, "out.xlsx");
			_excelApplication.Export(workspace, fileName);
			// Export overwrites the same out.xlsx each time, so a test can export several times.
			return new XLWorkbook(fileName).Worksheet(1);
		}

		[Fact]
		public void ExportFillsTheTemplateAndSavesIt()
		{
			IXLWorksheet sheet = Export(Workspace());

			Assert.Equal(new[] { "Acme", "1 Road", "Town", "", "Sales", "" }, new[] { 1, 2, 3, 4, 5, 6 }.Select(r => sheet.Cell(r, 1).GetString()));
			Assert.Equal(XLPaperSize.A4Paper, sheet.PageSetup.PaperSize);
			Assert.Equal(new[] { "Item", "Amount", "Share" }, new[] { "B8", "C8", "D8" }.Select(a => sheet.Cell(a).GetString()));
			Assert.Equal("Fruit", sheet.Cell("B9").GetString());
			Assert.Equal("Apple", sheet.Cell("B10").GetString());
			// The body rows take the formats of the template row, and the footer moves down.
			Assert.Equal(10.0, sheet.Cell("C11").Value.GetNumber());
			Assert.Equal("$#,##0.00;[Red]($#,##0.00)", sheet.Cell("C11").Style.NumberFormat.Format);
			Assert.Equal(XLAlignmentHorizontalValues.Right, sheet.Cell("C11").Style.Alignment.Horizontal);
			Assert.Equal("0.00%;[Red]-0.00%", sheet.Cell("D11").Style.NumberFormat.Format);
			Assert.Equal(1244.5, sheet.Cell("C12").Value.GetNumber());
			Assert.Equal("Footer", sheet.Cell("B13").GetString());
			// The workbook is closed after saving, and nothing is logged.
			Assert.Empty(ComRegistration.RunningExcel.Workbooks);
			Assert.Equal("", _log.ToString());
		}

		[Fact]
		public void ExportWithoutFileNameLeavesTheWorkbookOpenInTheRunningExcel()
		{
			// The Excel is made first and minimized, so it becomes the running one, and the
			// asserts show the export reused it, made it visible and restored its window.
			var excel = new Microsoft.Office.Interop.Excel.Application { WindowState = XlWindowState.xlMinimized };

			_excelApplication.Export(Workspace(), null);

			Assert.True(excel.Visible);
			Assert.Equal(XlWindowState.xlNormal, excel.WindowState);
			Assert.Equal("Apple", Assert.Single(excel.Workbooks).Worksheets[1].Cells[10, 2].Value2);
			// With no file name, nothing is saved and the workbook stays open.
			Assert.Empty(Directory.GetFiles(_folder, "out.xlsx"));
		}

		[Fact]
		public void AMissingTemplateIsLoggedAndRethrown()
		{
			ReportWorkspaceViewModel workspace = Workspace();
			workspace.ExcelTemplateFilename = "Missing.xlsx";

			Assert.Throws<FileNotFoundException>(() => _excelApplication.Export(workspace, Path.Combine(_folder, "out.xlsx")));
			Assert.Contains("Missing.xlsx", _log.ToString());
		}

		[Fact]
		public void AFailedSaveIsLoggedRethrownAndTheWorkbookClosedUnsaved()
		{
			Assert.Throws<DirectoryNotFoundException>(() => _excelApplication.Export(Workspace(), Path.Combine(_folder, "no folder", "out.xlsx")));

			Assert.Contains("DirectoryNotFoundException", _log.ToString());
			Assert.Empty(ComRegistration.RunningExcel.Workbooks);
		}

		[Fact]
		public void HideExcelHeaderEmptiesTheHeaderPlaceholders()
		{
			ReportWorkspaceViewModel workspace = Workspace();
			workspace.HideExcelHeader = true;

			IXLWorksheet sheet = Export(workspace);

			Assert.All(new[] { 1, 2, 3, 4, 5, 6 }, r => Assert.Equal("", sheet.Cell(r, 1).GetString()));
		}

		[Fact]
		public void DetailIndentShiftsTheBodyAndANegativeOneDropsLeadingCells()
		{
			ReportWorkspaceViewModel workspace = Workspace();
			workspace.ExcelDetailIndent = 1;
			IXLWorksheet sheet = Export(workspace);
			// With an indent of 1, the column headers and body cells move one column right, but
			// the group header stays in B9.
			Assert.Equal(new[] { "Fruit", "", "Item" }, new[] { "B9", "B8", "C8" }.Select(a => sheet.Cell(a).GetString()));
			Assert.Equal(new[] { "Apple", "1234.5", "1244.5" }, new[] { "C10", "D10", "D12" }.Select(a => sheet.Cell(a).GetString()));

			workspace.ExcelDetailIndent = -1;
			// This total sits in the first column. With the tables in column A, it would fall left
			// of column A, and A12 must still hold 1244.5.
			workspace.ReportPageDataItems.Add(Item(ContentTypes.BodyValue, "Total", 3, 0));
			sheet = Export(workspace);
			// With an indent of -1, everything moves one column left. Item goes from B8 to A8, and
			// 1234.5 goes from C10 to B10.
			Assert.Equal(new[] { "Item", "Amount" }, new[] { "A8", "B8" }.Select(a => sheet.Cell(a).GetString()));
			Assert.Equal(new[] { "1234.5", "0.25", "1244.5" }, new[] { "B10", "C10", "B12" }.Select(a => sheet.Cell(a).GetString()));

			// With the tables in column A, what the indent moves left of it is dropped.
			using (var book = new XLWorkbook(Path.Combine(_folder, "Template.xlsx")))
			{
				// Deleting with a left shift moves the three placeholders from column B to column
				// A.
				book.Worksheet(1).Range("A8:A10").Delete(XLShiftDeletedCells.ShiftCellsLeft);
				book.Save();
			}
			sheet = Export(workspace);
			Assert.Equal(new[] { "Amount", "1234.5", "1244.5" }, new[] { "A8", "A10", "A12" }.Select(a => sheet.Cell(a).GetString()));
			// The dropped first column takes nothing with it: Amount's cells land in A, with the
			// currency format.
			Assert.Equal("$#,##0.00;[Red]($#,##0.00)", sheet.Cell("A10").Style.NumberFormat.Format);
		}

		[Fact]
		public void RightAlignedSpanningCellsLandInTheirLastSpannedColumn()
		{
			// With right alignment and a span of 2, Fruit at column 0 lands in C9, leaving B9
			// empty.
			PageItem groupHeader = Item(ContentTypes.GroupHeader, "Fruit", 0, 0, align: TextAlignment.Right);
			groupHeader.ColumnSpan = 2;
			PageItem total = Item(ContentTypes.BodyValue, "9", 2, 0, align: TextAlignment.Right);
			// With a span of 3, the total at column 0 lands in D11 on row 11.
			total.ColumnSpan = 3;

			IXLWorksheet sheet = Export(Workspace(groupHeader, Item(ContentTypes.GroupHeader, "Red", 0, 2), Item(ContentTypes.Body, "Apple", 1, 0), total));

			Assert.Equal(new[] { "", "Fruit", "Red", "", "9" }, new[] { "B9", "C9", "D9", "B11", "D11" }.Select(a => sheet.Cell(a).GetString()));
		}
	}
}
