/*
 * Fills the first worksheet of an Excel template with a report's header texts, column headers and
 * body rows, using an Excel instance passed in by the caller. Export dissects the workspace's page
 * items against its report view, and then CreateXls opens the template read-only. CreateXls then
 * runs FillHeaders, FillColumnHeaders and FillBody in that order, each locating a [[code]]
 * placeholder within the sheet's top-left 20 by 20 cells. FillColumnHeaders sets
 * _beginningColumnIndex, which FillBody and ResetDetailCellsFormat use as the table's left edge.
 * Body values are collected in an object array and written in one assignment. Given a file name,
 * the workbook is saved and closed; otherwise Excel is left open in front.
 */
using Microsoft.Office.Interop.Excel;
using VALNEVIK.Huxley.RF.API.Data;
using VALNEVIK.Huxley.RF.API.Reports.ViewModels;
using VALNEVIK.Huxley.RF.Core.Presentation.Services;
using VALNEVIK.Huxley.RF.Core.Presentation.Utils;
using VALNEVIK.Huxley.RF.Reports.Documents;
using VALNEVIK.Huxley.RF.Reports.Documents.Export;
using VALNEVIK.Huxley.RF.Reports.Views.Base;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace VALNEVIK.Huxley.RF.Extension.Export.Excel
{
	internal class Formatter : IDisposable
	{
		private string _templateFileName;

		/// <summary>
		/// Dispose only drops these references; it neither closes the workbook nor quits Excel.
		/// </summary>
		private _Application _xlsApp;
		private _Workbook _xlsBook;
		private Worksheet _xlsSheet;

		/// <summary>
		/// Represents the location that will contain the report data on the xls
		/// </summary>
		private DataGridDissector _dataSourceObject;

		/// <summary>
		/// Passed for each optional COM parameter so that Excel uses that parameter's default.
		/// </summary>
		private readonly Missing _nothing = Missing.Value;

		/// <summary>
		/// Number format of cell A1 in the template, handed to ToExcel as the general format when
		/// body columns are formatted.
		/// </summary>
		private string _generalNumberFormat;
		/// <summary>
		/// Column of the header table placeholder, set by FillColumnHeaders; it stays zero when
		/// that placeholder is absent.
		/// </summary>
		private int _beginningColumnIndex;
		/// <summary>
		/// Columns that body cells shift right; a negative value shifts them left and drops those
		/// that would fall before the table's first column.
		/// </summary>
		private int _numberOfColumnsToIndent;
		private bool _columnExcelGroupHeaderP13Indent;
		private bool _hideExcelHeader;
		/// <summary>
		/// Text of the Address header block, whose lines map to the Address1 to Address4
		/// placeholders.
		/// </summary>
		private string _address;
		private bool _isDisposed;

		public Formatter(_Application application)
		{
			_xlsApp = application;
		}

		public void Export(IReportWorkspaceViewModel workspaceVm, string fileName = null)
		{
			try
			{
				_templateFileName = Path.Combine(RFApplicationService.LocalMachineSpreadsheetsPath, workspaceVm.ExcelTemplateFilename);
				if (!File.Exists(_templateFileName)) throw new FileNotFoundException(_templateFileName);

				IList<PageItem> pageItems = workspaceVm.ReportPageDataItems;
				ReportView reportView = (ReportView)workspaceVm.View;
				_numberOfColumnsToIndent = workspaceVm.ExcelDetailIndent;
				_columnExcelGroupHeaderP13Indent = workspaceVm.ExcelGroupHeaderP13Indent;
				_hideExcelHeader = workspaceVm.HideExcelHeader;
				// Dissect fills the dissector's Cells, which all the Fill methods read.
				_dataSourceObject = new DataGridDissector(pageItems);
				_dataSourceObject.Dissect(reportView);

				CreateXls(fileName);
				_dataSourceObject = null;
			}
			catch (Exception ex)
			{
				RFLogger.LogError(ex);
				throw;
			}
		}

		private string GetAddressLine(AddressLines addressLine)
		{
			if (_address == null) return null;
			String[] addresslines = _address.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
			// Lines are split on Environment.NewLine and trimmed; e.g. two lines give Address1 and
			// Address2, while Address3 gets null because index 2 is not below the length of 2.
			return (int)addressLine < addresslines.Length ? addresslines[(int)addressLine]?.Trim() : null;
		}

		private Range GetCell(int row, int column)
		{
			return _xlsSheet.Cells[row, column];
		}

		private Range GetRange(int rowBgn, int columnBgn, int rowEnd, int columnEnd)
		{
			return _xlsSheet.Range[_xlsSheet.Cells[rowBgn, columnBgn], _xlsSheet.Cells[rowEnd, columnEnd]];
		}

		private Range FindCellWithText(string text)
		{
			// Only A1:T20 is searched, so placeholders must sit inside that block; no match gives
			// null.
			return GetRange(1, 1, 20, 20).Find(text, _nothing, XlFindLookIn.xlValues, _nothing, _nothing, XlSearchDirection.xlNext, _nothing, _nothing, _nothing);
		}

		private Range FindCellWithCode(string code)
		{
			// E.g. "Company" is searched for as "[[Company]]".
			return FindCellWithText("[[" + code + "]]");
		}

		private void CreateXls(string fileName)
		{
			try
			{
				// Opened read-only, so output is written only through SaveAs under a new name.
				_xlsBook = _xlsApp.Workbooks.Open(_templateFileName, _nothing, true, _nothing, _nothing, _nothing, true, _nothing, _nothing, _nothing, _nothing, _nothing, false, _nothing, _nothing);

				_xlsSheet = _xlsBook.Worksheets[1] as Worksheet;
				if (_xlsSheet == null) return;

				if (_xlsSheet.PageSetup.PaperSize == XlPaperSize.xlPaperLetter)
					_xlsSheet.PageSetup.PaperSize = XlPaperSize.xlPaperA4;

				Range rng = GetCell(1, 1);
				_generalNumberFormat = rng != null ? rng.NumberFormat : "General";

				// FillColumnHeaders must run before FillBody, because it sets the table's starting
				// column.
				FillHeaders();
				FillColumnHeaders();
				FillBody();

				// Excel is shown and un-minimised before any save.
				if (!_xlsApp.Visible) _xlsApp.Visible = true;
				if (_xlsApp.WindowState == XlWindowState.xlMinimized) _xlsApp.WindowState = XlWindowState.xlNormal;
				_xlsApp.CopyObjectsWithCells = false;

				if (!fileName.IsBlank())
				{
					_xlsBook.SaveAs(fileName, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
					_xlsBook.Close(Missing.Value, Missing.Value, Missing.Value);
				}
				else User32.BringWindowToTop(new IntPtr(_xlsApp.Hwnd));
			}
			catch (Exception ex)
			{
				// Failures here are logged, the workbook is closed unsaved and the application
				// reference is dropped. The exception then goes on to Export's caller.
				RFLogger.LogError(ex);

				// Cleanup runs only when the workbook got opened.
				if (_xlsBook != null)
				{
					_xlsSheet = null;
					_xlsBook.Close(false, _nothing, _nothing);
					_xlsBook = null;
					_xlsApp = null;
				}
				throw;
			}
		}

		private enum AddressLines
		{
			Address1 = 0,
			Address2,
			Address3,
			Address4
		}

		private enum XlsHeaderTypes
		{
			Company = 0,
			/// <summary>
			/// Member names double as placeholder codes through ToString. Values must run 0, 1, 2
			/// in declaration order, because FillHeaders uses each value as an index into the array
			/// of values.
			/// </summary>
			Address1,		// These need to be sequential
			Address2,		// These need to be sequential
			Address3,		// These need to be sequential
			Address4,		// These need to be sequential
			Title1,
			Title3
		}

		private void FillHeaders()
		{
			List<MatrixCell> headerMatrix = _dataSourceObject.Cells.Where(i => i.ContentType == ContentTypes.Header).ToList();
			// SingleOrDefault throws when more than one header cell has the same type.
			MatrixCell cell = headerMatrix.SingleOrDefault(i => i.HeaderType == RFTextBlockTypes.Address);
			if (cell != null) _address = cell.Content;

			Array xlsHeaderTypes = Enum.GetValues((typeof(XlsHeaderTypes)));
			// Each value is reused as an array index, which gives the same member back only while
			// the values are 0 to 6 in order.
			foreach (Int32 ndx in xlsHeaderTypes)
			{
				XlsHeaderTypes xlsHeaderType = (XlsHeaderTypes)xlsHeaderTypes.GetValue(ndx);
				Range rng = FindCellWithCode(xlsHeaderType.ToString());
				if (rng == null) continue;

				// Each found placeholder is cleared first, so it stays empty when no content
				// matches.
				rng.Value2 = null;

				if (_hideExcelHeader)
				{
					rng.Value2 = string.Empty;
					continue;
				}

				switch (xlsHeaderType)
				{
					case XlsHeaderTypes.Company:
						cell = headerMatrix.SingleOrDefault(i => i.HeaderType == RFTextBlockTypes.Company);
						// Inside the switch, continue moves on to the next header type, leaving
						// the cell cleared.
						if (cell == null) continue;
						rng.Value2 = cell.Content;
						break;
					case XlsHeaderTypes.Address1:
						rng.Value2 = GetAddressLine(AddressLines.Address1);
						break;
					case XlsHeaderTypes.Address2:
						rng.Value2 = GetAddressLine(AddressLines.Address2);
						break;
					case XlsHeaderTypes.Address3:
						rng.Value2 = GetAddressLine(AddressLines.Address3);
						break;
					case XlsHeaderTypes.Address4:
						rng.Value2 = GetAddressLine(AddressLines.Address4);
						break;
					case XlsHeaderTypes.Title1:
						cell = headerMatrix.SingleOrDefault(i => i.HeaderType == RFTextBlockTypes.Title1);
						if (cell == null) continue;
						rng.Value2 = cell.Content;
						break;
					case XlsHeaderTypes.Title3:
						cell = headerMatrix.SingleOrDefault(i => i.HeaderType == RFTextBlockTypes.Title3);
						if (cell != null) rng.Value2 = cell.Content;
						break;
				}
			}
		}

		private void FillColumnHeaders()
		{
			Range rng = FindCellWithCode("Tbl:HeaderTable");
			if (rng == null) return;

			_beginningColumnIndex = rng.Column;
			rng.Value2 = string.Empty;

			// Headers are written to consecutive columns in ColumnIndex order, so gaps between
			// ColumnIndex values are not kept.
			IOrderedEnumerable<MatrixCell> headerMatrix = _dataSourceObject.Cells.Where(i => i.ContentType == ContentTypes.ColumnHeader).OrderBy(i => i.ColumnIndex);

			int xlsRow = rng.Row;
			int xlsColumn = _beginningColumnIndex;
			// E.g. a placeholder in column B with indent -2 starts at column 0: the first header
			// is dropped and the second lands in column A.
			xlsColumn += _numberOfColumnsToIndent;

			foreach (MatrixCell cell in headerMatrix)
			{
				// A header that a negative indent moves left of column A is dropped, as its body
				// cells are.
				if (xlsColumn < 1)
				{
					xlsColumn++;
					continue;
				}
				rng = GetCell(xlsRow, xlsColumn++);
				rng.Value2 = cell.Content;
			}
		}

		private void FillBody()
		{
			Range rng = FindCellWithCode("Tbl:BodyTable");
			if (rng == null) return;

			// True when a P13 column cell sits at column index 0; group headers then get one extra
			// leading column.
			bool indentP13 = _dataSourceObject.Cells.Any(i => i.IsP13Column && i.ColumnIndex == 0);

			// Visible report cells with a row index are grouped per row; each row takes its type
			// from its first cell, and cells are ordered by ColumnIndex (null as 0), then by Left.
			var grouped = _dataSourceObject.Cells
				.Where(i => i.IsReportContent && i.Visible && i.RowIndex.HasValue)
				.GroupBy(i => i.RowIndex.Value)
				.OrderBy(g => g.Key)
				.Select(g => new RowInformation
				{
					RowIndex = g.Key,
					Type = g.First().ContentType,
					Cells = g.OrderBy(c => c.ColumnIndex.GetValueOrDefault()).ThenBy(c => c.Left)
				})
				.ToList();

			// With no rows, nothing is written and the body placeholder text stays in the sheet.
			if (!grouped.Any()) return;

			var reportHeaderColumns = _dataSourceObject.Cells.Where(i => i.ContentType == ContentTypes.ReportHeader).OrderBy(i => i.ColumnIndex);
			var sampleDataForCellFormatting = this.GetSampleDataForCellFormatting(grouped);
			if (sampleDataForCellFormatting != null) this.ResetDetailCellsFormat(rng.Row, sampleDataForCellFormatting);

			// Gaps in RowIndex become empty sheet rows; e.g. indexes 3, 4 and 7 give fromRowIndex
			// 3 and numberOfRows 5.
			int fromRowIndex = grouped.Min(i => i.RowIndex);
			int numberOfRows = grouped.Max(i => i.RowIndex) - fromRowIndex + 1;
			// Width is the widest row plus one. Body rows count the indent plus their cells, group
			// headers their highest ColumnIndex plus the P13 column, and BodyValue rows their
			// highest ColumnIndex. E.g. indent 1 with 4 body cells gives 6.
			int numberOfColumns = grouped.Max(r => r.Type == ContentTypes.Body ? _numberOfColumnsToIndent + r.Cells.Count() : (r.Type == ContentTypes.GroupHeader ? (indentP13 ? 1 : 0) + r.Cells.Max(c => c.ColumnIndex).GetValueOrDefault() : (r.Type == ContentTypes.BodyValue ? r.Cells.Max(c => c.ColumnIndex).GetValueOrDefault() : 0))) + 1;

			// Rows are inserted before anything is written, so template content below the body
			// moves down rather than being overwritten.
			CloneRows(rng, numberOfRows);

			Object[,] exportCache = new Object[numberOfRows, numberOfColumns];

			int dstRow = rng.Row;

			foreach (RowInformation reportRow in grouped)
			{
				int indexInRange, indexInExcel;
				// Zero-based row in exportCache, whose [0,0] maps to the placeholder cell.
				int rangeRowIndex = reportRow.RowIndex - fromRowIndex;

				switch (reportRow.Type)
				{
					case ContentTypes.GroupHeader:
						{
							// xlsCol tracks the next free column including spans, while
							// cellsVisited counts cells only. Empty cells advance both.
							int p13Indent = indentP13 && _columnExcelGroupHeaderP13Indent ? 1 : 0;
							int xlsCol = p13Indent;
							int cellsVisited = 0;

							foreach (MatrixCell col in reportRow.Cells)
							{
								if (String.IsNullOrEmpty(col.Content))
								{
									xlsCol++;
									cellsVisited++;
									continue;
								}

								// E.g. a left-aligned cell spanning 3 at xlsCol 0 lands at 0, and
								// xlsCol ends at 3. Right-aligned, it lands at 2, the span's last
								// column.
								int attachHereInRange = xlsCol;

								if (col.ColumnSpan.HasValue && col.ColumnSpan.Value > 1)
								{
									xlsCol += col.ColumnSpan.Value - 1;
									if (col.TxtAlign == TextAlignment.Right) attachHereInRange = xlsCol;
								}
								else if (col.ColumnIndex.HasValue && col.ColumnIndex.Value >= cellsVisited)
								{
									// A ColumnIndex at or past the visited count jumps straight to
									// that column, after the P13 indent, leaving any skipped columns
									// empty.
									attachHereInRange = xlsCol = p13Indent + col.ColumnIndex.Value;
								}
								else attachHereInRange = cellsVisited;

								// Alignment goes straight onto the sheet cell, while the value
								// waits in the cache.
								GetCell(dstRow + rangeRowIndex, _beginningColumnIndex + attachHereInRange).HorizontalAlignment = col.TxtAlign.ToExcel();
								exportCache[rangeRowIndex, attachHereInRange] = col.Content;
								xlsCol++;
								cellsVisited++;
							}
							break;
						}
					case ContentTypes.Body:
						{
							if (_numberOfColumnsToIndent < 0)
							{
								indexInRange = 0;
								// The first -indent cells are dropped and the rest start at the
								// first column; this branch doesn't trim content.
								reportRow.Cells.Skip(-_numberOfColumnsToIndent).ForEach(c => exportCache[rangeRowIndex, indexInRange++] = c.Content);
								break;
							}

							indexInExcel = _numberOfColumnsToIndent;
							foreach (MatrixCell cell in reportRow.Cells)
							{
								string content = cell.Content;
								// Leading and trailing spaces, CR and LF are trimmed; null stays
								// null.
								exportCache[rangeRowIndex, indexInExcel++] = content == null ? content : content.Trim(' ', '\r', '\n');
							}
							break;
						}
					case ContentTypes.BodyValue:
						{
							foreach (MatrixCell cell in reportRow.Cells)
							{
								if (String.IsNullOrEmpty(cell.Content)) continue;

								if (!cell.ColumnIndex.HasValue) continue;

								var cellOriginalColumnIndex = cell.ColumnIndex.Value;
								var indexInExpectedSpreadsheet = _numberOfColumnsToIndent + cellOriginalColumnIndex;

								// Each ReportHeader column left of this cell moves it one column
								// left. E.g. indent 1, ColumnIndex 5 and report headers at 0 and 2
								// give index 4, or 5 when the cell is right-aligned and spans 2.
								var columnsToRemove = reportHeaderColumns.Where(i => i.ColumnIndex.HasValue && i.ColumnIndex.Value < cellOriginalColumnIndex);
								indexInExpectedSpreadsheet = indexInExpectedSpreadsheet - columnsToRemove.Count();

								// add to the column any additional columns that spans this one
								if (cell.ColumnSpan.HasValue && (cell.ColumnSpan.Value > 1 && cell.TxtAlign == TextAlignment.Right)) indexInExpectedSpreadsheet = indexInExpectedSpreadsheet + cell.ColumnSpan.Value - 1;
								// A cell that a negative indent moves left of the body's first
								// column is dropped, as in Body rows.
								if (indexInExpectedSpreadsheet < 0) continue;

								GetCell(dstRow + rangeRowIndex, _beginningColumnIndex + indexInExpectedSpreadsheet).HorizontalAlignment = cell.TxtAlign.ToExcel();
								exportCache[rangeRowIndex, indexInExpectedSpreadsheet] = cell.Content;
							}
							break;
						}
				}
			}

			// Dump the data in one hit, since this is shockingly slow in the past.
			GetRange(dstRow, _beginningColumnIndex, (dstRow + numberOfRows) - 1, (_beginningColumnIndex + numberOfColumns) - 1).Value2 = exportCache;
		}

		/// <summary>
		/// Makes room for numberOfRows rows from the template body row down: numberOfRows - 1
		/// rows are inserted under it, each formatted as the row above, so that what the template
		/// holds under the body moves down instead of being overwritten.
		/// </summary>
		private void CloneRows(Range range, int numberOfRows)
		{
			if (numberOfRows < 2) return;
			// E.g. with the body at row 10 and numberOfRows 4, rows 11 to 13 are inserted.
			GetRange(range.Row + 1, range.Column, range.Row + numberOfRows - 1, range.Column).EntireRow.Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
		}

		private IOrderedEnumerable<MatrixCell> GetSampleDataForCellFormatting(List<RowInformation> rows)
		{
			if (rows == null) throw new ArgumentException("rows can't be null", "rows");

			// Min and Max over nullable indexes skip nulls.
			int minColumnIndex = rows.Min(s => s.Cells.Min(c => c.ColumnIndex)).Value;
			int? maxColumnIndex = rows.Max(s => s.Cells.Max(c => c.ColumnIndex));

			List<MatrixCell> sampleDataForCellFormatting = new List<MatrixCell>();

			for (int index = minColumnIndex; index <= maxColumnIndex; index++)
			{
				// This is the first body row by RowIndex; it gives the fallback cell when no body
				// row has content in a column.
				var sampleRow = rows.OrderBy(r => r.RowIndex).FirstOrDefault(r => r.Type == ContentTypes.Body);
				MatrixCell sampleMatrixCell = null;

				if (sampleRow != null)
				{
					sampleMatrixCell = sampleRow.Cells.FirstOrDefault(s => s.ColumnIndex == index);

					foreach (var row in rows.Where(r => r.Type == ContentTypes.Body).OrderBy(r => r.RowIndex))
					{
						// The first non-empty cell in this column, scanning body rows top down, is
						// preferred as the sample.
						var cell = row.Cells.FirstOrDefault(c => !string.IsNullOrEmpty(c.Content) && c.ColumnIndex == index);
						if (cell != null)
						{
							sampleMatrixCell = cell;
							break;
						}
					}

					if (sampleMatrixCell != null) sampleDataForCellFormatting.Add(sampleMatrixCell);
				}
			}

			// Null when there are no body rows or none has a cell in any column, so FillBody skips
			// formatting.
			if (sampleDataForCellFormatting.Count == 0) return null;

			return sampleDataForCellFormatting.OrderBy(c => c.ColumnIndex);
		}

		private void ResetDetailCellsFormat(int rowIndex, IEnumerable<MatrixCell> matrixCells)
		{
			List<MatrixCell> cells = matrixCells.ToList();
			// E.g. starting column 2 with indent -3 gives -1, so two samples are dropped and
			// formatting starts at column A.
			int fromColumnIndex = _beginningColumnIndex + _numberOfColumnsToIndent;
			// Formats that a negative indent moves left of column A are dropped, as the cells are.
			if (fromColumnIndex < 1)
			{
				cells = cells.Skip(1 - fromColumnIndex).ToList();
				fromColumnIndex = 1;
			}
			// Samples fill consecutive columns, one each, so a column with no sample shifts later
			// formats left.
			int toColumnIndex = fromColumnIndex - 1 + cells.Count();

			Range range = GetRange(rowIndex, fromColumnIndex, rowIndex, toColumnIndex);
			int cellIndex = 0;
			// The range is one row, so cells come left to right in step with the samples.
			foreach (Range item in range)
			{
				var matrixCell = cells.ElementAt(cellIndex++);

				item.HorizontalAlignment = matrixCell.TxtAlign.ToExcel();
				item.NumberFormat = InferCellNumberFormat(matrixCell.DataType).ToExcel(_generalNumberFormat);
			}
		}

		private static NumberFormat InferCellNumberFormat(DataTypes dataType)
		{
			switch (dataType)
			{
				case DataTypes.Currency:
					return NumberFormat.Currency;
				case DataTypes.Number:
					return NumberFormat.Number;
				case DataTypes.String:
					return NumberFormat.General;
				case DataTypes.Date:
				case DataTypes.DateTime:
					return NumberFormat.ShortDate;
				case DataTypes.Percent:
					return NumberFormat.Percentage;
				default:
					// Data types not listed get the Text format.
					return NumberFormat.Text;
			}
		}

		public void Dispose()
		{
			// Later calls do nothing.
			if (_isDisposed) return;

			_xlsSheet = null;
			_xlsBook = null;
			_xlsApp = null;
			_dataSourceObject = null;
			_isDisposed = true;
		}
	}
}
