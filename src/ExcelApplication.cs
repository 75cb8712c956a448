/*
 * Exports a report workspace through Excel automation. Export reuses a running Excel instance when
 * one can be obtained, otherwise starts a new one, and hands it to a Formatter that performs the
 * export and is disposed afterwards.
 */
using VALNEVIK.Huxley.RF.API.Export;
using VALNEVIK.Huxley.RF.API.Reports.ViewModels;
using System;
using System.Runtime.InteropServices;

namespace VALNEVIK.Huxley.RF.Extension.Export.Excel
{
    internal class ExcelApplication : IExcelApplication
    {
        private static readonly Guid CLSID_Excel = new Guid("00024500-0000-0000-C000-000000000046");

        public void Export(IReportWorkspaceViewModel workspaceVm, string fileName)
        {
            Microsoft.Office.Interop.Excel.Application excel = null;

            try
            {
                try
                {
                    // GetActiveObject throws when no instance is registered, and any failure is
                    // swallowed so excel stays null and a new instance is created below.
                    excel = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                }
                catch (Exception)
                {
                }

                if (excel == null)
                {
                    var type = Marshal.GetTypeFromCLSID(CLSID_Excel);
                    excel = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(type);
                }

                using (var formatter = new Formatter(excel))
                {
                    formatter.Export(workspaceVm, fileName);
                }
            }
            finally
            {
                excel = null;
            }
        }
    }
}
