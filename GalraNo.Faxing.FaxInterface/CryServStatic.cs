using System;
using System.IO;
using System.Reflection;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace GalraNo.Faxing.FaxInterface
{
    /// <summary>
    /// This is the Crystal Report server.
    /// </summary>
    public sealed class CryServStatic
    {
        /// <summary>
        /// A single shared report document serves every call, so one conversion must finish and
        /// close it before the next Load; concurrent callers would interleave loads on the same
        /// object.
        /// </summary>
        public static MyReportDocument m_rptDoc = new MyReportDocument();
        private CryServStatic() { }
        /// <summary>
        /// Converts a Crystal Report into a pdf file.
        /// </summary>
        /// <param name="strSrc">Name of Crystal Report (.rpt) File to convert
        /// </param>
        /// <param name="strDest">Name of File to create (.pdf)
        /// </param>     
        /// <returns>true if the pdf file is created</returns>
        public static bool ConvertToPDF(string strSrc, string strDest, out int numberOfPages)
        {
            bool res = false;
            numberOfPages = 0;
            try
            {
                NgDiags.EnterScope(MethodBase.GetCurrentMethod());
                // The field is public and can be set to null from outside, in which case the call
                // fails with an ApplicationException instead of a null reference.
                if (m_rptDoc != null)
                {
                    NgDiags.Debug(MethodBase.GetCurrentMethod(), "Loading " + strSrc);

                    // The shared document is closed even when the load, the export or the page
                    // count fails.
                    try
                    {
                        m_rptDoc.Load(strSrc);
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Load succeeded");

                        m_rptDoc.ExportToDisk(ExportFormatType.PortableDocFormat, strDest);
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Exported");

                        // The result reflects only whether the output file exists after export, not
                        // whether the export wrote a complete document.
                        res = File.Exists(strDest);
                        // The page count comes from the report just exported, so it must be read
                        // before Close releases the document.
                        numberOfPages = m_rptDoc.FormatEngine.GetLastPageNumber(new ReportPageRequestContext());
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Complete {0} pages - File exist? = {1}", numberOfPages.ToString(), res.ToString());
                    }
                    finally
                    {
                        m_rptDoc.Close();
                    }
                }
                else
                {
                    NgDiags.Debug(MethodBase.GetCurrentMethod(), "Report document is null ");
                    throw new System.ApplicationException("Crystal ReportDocument object is null");
                }
            }
            catch (Exception e)
            {
                NgDiags.Debug(MethodBase.GetCurrentMethod(), e.GetType().FullName + " -- Unwinding stack ");
                // Failures are logged and rethrown unchanged, so callers see the original
                // exception type and never a false result from a failed load or export.
                throw;
            }
            finally
            {
                NgDiags.LeaveScope(MethodBase.GetCurrentMethod());
            }

            return res;
        }

        /// <summary>
        /// Converts a Crystal Report into an MS Word document.
        /// </summary>
        /// <param name="strSrc">Name of Crystal Report (.rpt) File to convert
        /// </param>
        /// <param name="strDest">Name of Word file to create (.doc)
        /// </param>     
        /// <returns>true if the Word doc file is created</returns>
        public static bool ConvertToMSWord(string strSrc, string strDest)
        {
            bool res = false;
            try
            {
                NgDiags.EnterScope(MethodBase.GetCurrentMethod());
                // Unlike the PDF path, this uses a fresh document per call and disposes it, so it
                // does not share state with m_rptDoc.
                ReportDocument doc = new ReportDocument();
                if (doc != null)
                {
                    // The document is closed and disposed even when the load or the export fails.
                    try
                    {
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Loading " + strSrc);
                        doc.Load(strSrc);
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Load succeeded");
                        doc.ExportToDisk(ExportFormatType.WordForWindows, strDest);
                        PdfFormatOptions opt = new PdfFormatOptions();
                        opt.UsePageRange = false;
                        // These options are never passed to the export, so this page number does not
                        // reflect the exported document.
                        int numberOfPages = opt.LastPageNumber;
                        res = File.Exists(strDest);
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Complete -- File exist? = " + res);
                    }
                    finally
                    {
                        doc.Close();
                        doc.Dispose();
                    }
                }
                else
                {
                    NgDiags.Debug(MethodBase.GetCurrentMethod(), "Report document is null ");
                    throw new System.ApplicationException("Crystal ReportDocument object is null");
                }
            }
            catch (Exception e)
            {
                NgDiags.Debug(MethodBase.GetCurrentMethod(), e.GetType().FullName + " -- Unwinding stack ");
                throw;
            }
            finally
            {
                NgDiags.LeaveScope(MethodBase.GetCurrentMethod());
            }
            return res;
        }
    }
}
