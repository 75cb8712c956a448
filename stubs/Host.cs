// Stand-in for the API of the host program that loads this plug-in, which can't be had here:
// the types and members that the plug-in calls, in the host's namespaces.
using VALNEVIK.Huxley.RF.API.Data;
using VALNEVIK.Huxley.RF.API.Reports.ViewModels;
using VALNEVIK.Huxley.RF.Reports.Documents;
using VALNEVIK.Huxley.RF.Reports.Documents.Export;
using VALNEVIK.Huxley.RF.Reports.Views.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace VALNEVIK.Huxley.RF.API.Export
{
	public interface IExcelApplication
	{
		void Export(IReportWorkspaceViewModel workspaceVm, string fileName);
	}
}

namespace VALNEVIK.Huxley.RF.API.Reports.ViewModels
{
	public interface IReportWorkspaceViewModel
	{
		string ExcelTemplateFilename { get; }
		IList<PageItem> ReportPageDataItems { get; }
		object View { get; }
		int ExcelDetailIndent { get; }
		bool ExcelGroupHeaderP13Indent { get; }
		bool HideExcelHeader { get; }
	}

	/// <summary>
	/// The report workspace as the host fills it.
	/// </summary>
	public class ReportWorkspaceViewModel : IReportWorkspaceViewModel
	{
		public string ExcelTemplateFilename { get; set; }
		public IList<PageItem> ReportPageDataItems { get; set; } = new List<PageItem>();
		public object View { get; set; }
		public int ExcelDetailIndent { get; set; }
		public bool ExcelGroupHeaderP13Indent { get; set; }
		public bool HideExcelHeader { get; set; }
	}
}

namespace VALNEVIK.Huxley.RF.API.Data
{
	public enum DataTypes
	{
		String,
		Number,
		Currency,
		Percent,
		Date,
		DateTime
	}
}

namespace VALNEVIK.Huxley.RF.Core.Presentation.Services
{
	public static class RFApplicationService
	{
		/// <summary>
		/// The folder of the Excel templates: by default Spreadsheets beside the running program.
		/// </summary>
		public static string LocalMachineSpreadsheetsPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spreadsheets");
	}
}

namespace VALNEVIK.Huxley.RF.Core.Presentation.Utils
{
	public static class RFLogger
	{
		public static void LogError(Exception exception)
		{
			Console.Error.WriteLine(exception);
		}
	}
}

namespace VALNEVIK.Huxley.RF.Reports.Documents
{
	public enum RFTextBlockTypes
	{
		Company,
		Address,
		Title1,
		Title3
	}

	/// <summary>
	/// A text block of a report page, with what its cell needs.
	/// </summary>
	public class PageItem
	{
		public ContentTypes ContentType { get; set; }
		public RFTextBlockTypes? HeaderType { get; set; }
		public string Content { get; set; }
		public int? RowIndex { get; set; }
		public int? ColumnIndex { get; set; }
		public int? ColumnSpan { get; set; }
		public double Left { get; set; }
		public TextAlignment TxtAlign { get; set; }
		public DataTypes DataType { get; set; }
		public bool Visible { get; set; } = true;
		public bool IsP13Column { get; set; }
	}
}

namespace VALNEVIK.Huxley.RF.Reports.Documents.Export
{
	public enum ContentTypes
	{
		Header,
		ColumnHeader,
		ReportHeader,
		GroupHeader,
		Body,
		BodyValue
	}

	public class MatrixCell : PageItem
	{
		public bool IsReportContent { get; set; }
	}

	/// <summary>
	/// Turns the page items of a report into the cells of its matrix.
	/// </summary>
	public class DataGridDissector
	{
		private readonly IList<PageItem> _pageItems;

		public DataGridDissector(IList<PageItem> pageItems)
		{
			_pageItems = pageItems;
		}

		public List<MatrixCell> Cells { get; private set; }

		public void Dissect(ReportView view)
		{
			Cells = _pageItems.Select(item =>
			{
				var cell = new MatrixCell { IsReportContent = item.ContentType == ContentTypes.GroupHeader || item.ContentType == ContentTypes.Body || item.ContentType == ContentTypes.BodyValue };
				foreach (var property in typeof(PageItem).GetProperties()) property.SetValue(cell, property.GetValue(item));
				return cell;
			}).ToList();
		}
	}
}

namespace VALNEVIK.Huxley.RF.Reports.Views.Base
{
	/// <summary>
	/// The host's WPF report view.
	/// </summary>
	public class ReportView
	{
	}
}

namespace VALNEVIK.Huxley.Utilities
{
	public static class Extensions
	{
		public static bool IsBlank(this string value)
		{
			return string.IsNullOrWhiteSpace(value);
		}

		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (T item in items) action(item);
		}
	}
}

namespace VALNEVIK.Huxley.Utilities.Win32
{
	/// <summary>
	/// Stand-in for user32.dll, which doesn't exist here: there is no window to bring forward.
	/// </summary>
	public static class User32
	{
		public static void BringWindowToTop(IntPtr hWnd)
		{
		}
	}
}
