using Newtonsoft.Json;
using Stubs;
using VALNEVIK.Huxley.RF.API.Export;
using VALNEVIK.Huxley.RF.API.Reports.ViewModels;
using VALNEVIK.Huxley.RF.Reports.Views.Base;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Example
{
	/// <summary>
	/// Does the host's part: Example.exe report.json [out.xlsx] exports the report workspace read
	/// from the JSON file into out.xlsx, or leaves it open in Excel when no file is named.
	/// </summary>
	internal static class Program
	{
		private static void Main(string[] args)
		{
			ComRegistration.Register();

			var workspace = JsonConvert.DeserializeObject<ReportWorkspaceViewModel>(File.ReadAllText(args[0]));
			workspace.View = new ReportView();

			// As the host loads the plug-in: the class in its assembly that implements IExcelApplication.
			Type type = Assembly.Load("VALNEVIK.Huxley.RF.Extension.Export.Excel").GetTypes().Single(t => typeof(IExcelApplication).IsAssignableFrom(t));
			var excelApplication = (IExcelApplication)Activator.CreateInstance(type, true);
			excelApplication.Export(workspace, args.Length > 1 ? args[1] : null);
		}
	}
}
