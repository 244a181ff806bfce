/*
 * Handles a spreadsheet export API call by reading a workbook, given as JSON or base64, and a
 * relative export path from the parameters. It checks them, then passes the work to
 * ClosedXmlSpreadsheetExportService. Exceptions are logged and returned as a system error.
 */
using BrideRo.Net.SpreadsheetExport;
using BrideRo.Net.Utils;

namespace BrideRo.Net.ApiMethods
{
    [ApiMethod("ClosedXmlSpreadsheetExport", Description = "Export a Spreadsheet workbook JSON payload with ClosedXML.", Module = "Spreadsheet")]
    public sealed class ClosedXmlSpreadsheetExportApiMethod : ApiMethodBase
    {
        public override object Execute(string workroot, object parameters)
        {
            try
            {
                var workbookJson = ParameterHelper.GetStringValue(parameters, "workbookJson");
                var workbookBase64 = ParameterHelper.GetStringValue(parameters, "workbookBase64");
                var exportRelPath = ParameterHelper.GetStringValue(parameters, "exportRelPath");

                // Fails only when both workbook inputs are blank; one non-blank input is enough.
                if (string.IsNullOrWhiteSpace(workbookJson) && string.IsNullOrWhiteSpace(workbookBase64))
                {
                    return FailResult("MISSING_PARAMETER", "workbookJson or workbookBase64 is required");
                }

                if (string.IsNullOrWhiteSpace(exportRelPath))
                {
                    return FailResult("MISSING_PARAMETER", "exportRelPath is required");
                }

                var service = new ClosedXmlSpreadsheetExportService();
                // JSON wins when both inputs are present, so base64 is used only when JSON is
                // blank. The object cast gives both branches of the conditional a shared type.
                var result = !string.IsNullOrWhiteSpace(workbookJson)
                    ? (object)service.Export(workroot, new ClosedXmlSpreadsheetExportRequest
                    {
                        WorkbookJson = workbookJson,
                        ExportRelPath = exportRelPath
                    })
                    : service.Normalize(workroot, exportRelPath, workbookBase64);

                return SuccessResult(result);
            }
            catch (Exception ex)
            {
                // The full exception goes to the console, while the caller gets only the message
                // and stack trace.
                Console.WriteLine($"[ClosedXmlSpreadsheetExportApiMethod] FAILED: {ex}");
                return SystemErrorResult(ex.Message, ex.StackTrace);
            }
        }
    }
}
