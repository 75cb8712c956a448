using VALNEVIK.Huxley.RF.Reports.Documents.Export;
using System.Collections.Generic;

namespace VALNEVIK.Huxley.RF.Extension.Export.Excel
{
	/// <summary>
	/// A report row: its index, the content type of its first cell, and its cells in column order.
	/// </summary>
	internal class RowInformation
	{
		public int RowIndex { get; set; }
		public ContentTypes Type { get; set; }
		public IEnumerable<MatrixCell> Cells { get; set; }
	}
}
