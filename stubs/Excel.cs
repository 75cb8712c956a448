// Stand-in for Excel and its interop assembly, which can't be had here: the members that the
// plug-in calls, doing their work on .xlsx files through ClosedXML.
using ClosedXML.Excel;
using Stubs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
	public enum XlHAlign
	{
		xlHAlignCenter,
		xlHAlignGeneral,
		xlHAlignJustify,
		xlHAlignLeft,
		xlHAlignRight
	}

	public enum XlFindLookIn
	{
		xlValues
	}

	public enum XlSearchDirection
	{
		xlNext
	}

	public enum XlPaperSize
	{
		xlPaperLetter = 1,
		xlPaperA4 = 9
	}

	public enum XlWindowState
	{
		xlMinimized,
		xlNormal
	}

	public enum XlSaveAsAccessMode
	{
		xlNoChange
	}

	public enum XlInsertShiftDirection
	{
		xlShiftDown
	}

	public enum XlInsertFormatOrigin
	{
		xlFormatFromLeftOrAbove
	}

	public interface _Application
	{
		Workbooks Workbooks { get; }
		bool Visible { get; set; }
		XlWindowState WindowState { get; set; }
		bool CopyObjectsWithCells { get; set; }
		int Hwnd { get; }
	}

	/// <summary>
	/// A started Excel: hidden, with no workbook open, and from then on the running one.
	/// </summary>
	public class Application : _Application
	{
		public Application()
		{
			ComRegistration.RunningExcel = this;
		}

		public Workbooks Workbooks { get; } = new Workbooks();
		public bool Visible { get; set; }
		public XlWindowState WindowState { get; set; } = XlWindowState.xlNormal;
		public bool CopyObjectsWithCells { get; set; } = true;

		// There is no window here.
		public int Hwnd => 0;
	}

	/// <summary>
	/// The open workbooks.
	/// </summary>
	public class Workbooks : List<_Workbook>
	{
		// Opening reads the file into memory, so it is left untouched whatever the options.
		public _Workbook Open(string fileName, params object[] options)
		{
			var workbook = new _Workbook(this, new XLWorkbook(fileName));
			Add(workbook);
			return workbook;
		}
	}

	public class _Workbook
	{
		private readonly Workbooks _workbooks;
		private readonly XLWorkbook _book;

		internal _Workbook(Workbooks workbooks, XLWorkbook book)
		{
			_workbooks = workbooks;
			_book = book;
			Worksheets = book.Worksheets.ToDictionary(s => s.Position, s => new Worksheet(s));
		}

		/// <summary>
		/// The sheets by position, from 1.
		/// </summary>
		public Dictionary<int, Worksheet> Worksheets { get; }

		// Unlike ClosedXML's own SaveAs, as Excel does, this makes no missing folder.
		public void SaveAs(object fileName, params object[] options)
		{
			using (var stream = File.Create((string)fileName)) _book.SaveAs(stream);
		}

		// Closes without saving: the plug-in asks for that, or has just saved.
		public void Close(params object[] options)
		{
			_workbooks.Remove(this);
			_book.Dispose();
		}
	}

	public class Worksheet
	{
		internal Worksheet(IXLWorksheet sheet)
		{
			Cells = new Range(sheet);
			PageSetup = new PageSetup(sheet.PageSetup);
		}

		public Range Cells { get; }

		/// <summary>
		/// The sheet's cells, for their indexer that takes the two corners of a range.
		/// </summary>
		public Range Range => Cells;

		public PageSetup PageSetup { get; }
	}

	public class PageSetup
	{
		private readonly IXLPageSetup _setup;

		internal PageSetup(IXLPageSetup setup)
		{
			_setup = setup;
		}

		public XlPaperSize PaperSize
		{
			get { return (XlPaperSize)_setup.PaperSize; }
			set { _setup.PaperSize = (XLPaperSize)value; }
		}
	}

	public class Range : IEnumerable
	{
		private readonly IXLRangeBase _range;

		internal Range(IXLRangeBase range)
		{
			_range = range;
		}

		public int Row => _range.FirstCell().Address.RowNumber;
		public int Column => _range.FirstCell().Address.ColumnNumber;

		/// <summary>
		/// The cell at row and column, counted from 1 within this range.
		/// </summary>
		public Range this[int row, int column] => new Range(_range.Worksheet.Cell(Row + row - 1, Column + column - 1).AsRange());

		public Range this[Range cell1, Range cell2] => new Range(_range.Worksheet.Range(cell1._range.FirstCell(), cell2._range.LastCell()));

		/// <summary>
		/// The rows of this range across the whole sheet.
		/// </summary>
		public Range EntireRow => new Range(_range.Worksheet.Range(Row, 1, _range.LastCell().Address.RowNumber, XLHelper.MaxColumnNumber));

		/// <summary>
		/// The value of the first cell: a number, a text or null. Setting it sets each cell, from
		/// an object[,] when it is one. As typed into Excel, a text that reads as a number is kept
		/// as a number, unless the cell is formatted as text (@).
		/// </summary>
		public object Value2
		{
			get
			{
				XLCellValue value = _range.FirstCell().Value;
				return value.IsBlank ? null : value.IsNumber ? (object)value.GetNumber() : value.ToString();
			}
			set
			{
				var values = value as object[,];
				int row = Row, column = Column;
				foreach (IXLCell cell in _range.Cells())
				{
					object cellValue = values == null ? value : values[cell.Address.RowNumber - row, cell.Address.ColumnNumber - column];
					cell.Value = cellValue is string text && cell.Style.NumberFormat.Format != "@" && double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double number) ? number : XLCellValue.FromObject(cellValue);
				}
			}
		}

		/// <summary>
		/// The first cell's number format, "General" where it has none.
		/// </summary>
		public string NumberFormat
		{
			get
			{
				string format = _range.FirstCell().Style.NumberFormat.Format;
				return format == "" ? "General" : format;
			}
			set { _range.Style.NumberFormat.Format = value; }
		}

		public XlHAlign HorizontalAlignment
		{
			set { _range.Style.Alignment.Horizontal = (XLAlignmentHorizontalValues)Enum.Parse(typeof(XLAlignmentHorizontalValues), value.ToString().Substring("xlHAlign".Length)); }
		}

		/// <summary>
		/// The first cell, row by row, whose value holds the text; null where none does.
		/// </summary>
		public Range Find(object what, params object[] options)
		{
			IXLCell cell = _range.CellsUsed().FirstOrDefault(c => c.GetString().Contains((string)what));
			return cell == null ? null : new Range(cell.AsRange());
		}

		/// <summary>
		/// Inserts as many whole rows as this range has above it, each formatted as the row above.
		/// </summary>
		public void Insert(XlInsertShiftDirection shift, XlInsertFormatOrigin copyOrigin)
		{
			_range.Worksheet.Row(Row - 1).InsertRowsBelow(_range.LastCell().Address.RowNumber - Row + 1);
		}

		public IEnumerator GetEnumerator()
		{
			return _range.Cells().Select(c => new Range(c.AsRange())).GetEnumerator();
		}
	}
}
