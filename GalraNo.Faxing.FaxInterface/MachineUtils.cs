/*
 * Turns a fax item's documents and cover page into files that can be sent. PrepareFaxDoc walks
 * SentItem.Documents in order and replaces each Word-family, RTF, renamed-RTF or Crystal report
 * path with a PDF path, adding up a page count as it goes; PDF and TIFF entries are kept. Word
 * conversion loads the file with Aspose.Words, saves it as Aspose.Pdf XML, binds that into
 * Aspose.Pdf and writes a PDF. PrepareGalraNoCoverPage fills the cover page's merge fields from
 * the item, refreshes its DATE and TIME fields and writes a cover PDF into the queue folder.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.ServiceProcess;
using Aspose.Words;
using Aspose.Pdf;

namespace GalraNo.Faxing.FaxInterface
{
    public class MachineUtils
    {
        public MachineUtils()
        {
            // DO NOT REMOVE EVEN IF EMPTY
        }

        /// <summary>
        /// Both Aspose libraries get the same license file name, and each library takes its own
        /// license object, so both calls are made.
        /// </summary>
        public static void SetAsposeLicense()
        {
            //Aspose license
            Aspose.Words.License lic = new Aspose.Words.License();
            lic.SetLicense("Aspose.Custom.lic");
            Aspose.Pdf.License lic2 = new Aspose.Pdf.License();
            lic2.SetLicense("Aspose.Custom.lic");
        }

        /// <summary>
        /// Converts input document to PDF
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="numberOfPages"></param>
        public static void PrepareFaxDoc(SentItem item, out int numberOfPages)
        {
            // Starts at zero so an item with no documents reports no pages; an entry with an
            // unlisted extension adds nothing and keeps its path.
            numberOfPages = 0;
            try
            {
                NgDiags.EnterScope(MethodBase.GetCurrentMethod());
                string pdfOutPath = item.FaxQueueFolder + item.NgFaxId;
                // Each entry is overwritten in place with the path of the file that will actually
                // be sent, so after the loop Documents keeps the original order.
                for (int i = 0; i < item.Documents.Length; i++)
                {
                    NgDiags.Debug(MethodBase.GetCurrentMethod(), "Document[{0}]={1}", i, item.Documents[i]);
                    string fileToConvert = item.Documents[i];
                    string outFile;
                    int documentPages;
                    // The extension is lower-cased, so "Letter.DOCX" takes the Word branch; a name
                    // with no extension gives an empty string and falls to default.
                    switch (Path.GetExtension(fileToConvert).ToLower())
                    {
                        // PDF and TIFF files are sent as they are and counted as one page each,
                        // whatever they hold.
                        case ".pdf":
                            item.Documents[i] = fileToConvert;
                            // numberOfPages adds up the pages of every document.
                            numberOfPages += 1;
                            break;
                        case ".tif":
                            numberOfPages += 1;
                            break;
                        case ".rtf":
                        case ".word":
                        case ".wrd":
                        case ".doc":
                        case ".docx":
                            // The format is detected from the content: RTF, DOCX or binary Word.
                            outFile = ConvertToPDF(fileToConvert, Aspose.Words.LoadFormat.Auto, out documentPages);
                            numberOfPages += documentPages;
                            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Conversion succeded");
                            FaxUtils.VerifySharedFile(outFile);
                            item.Documents[i] = outFile;
                            break;
                        default:
                            break;
                        case ".hed":
                        case ".highedit":
                            {
                                string loadedFileName;
                                // The file is renamed to .rtf, replacing any existing file of that
                                // name (File.Delete does nothing if there is none), and is then
                                // loaded strictly as RTF. If the source is already gone, the .rtf
                                // path is still used.
                                loadedFileName = fileToConvert.Replace(Path.GetExtension(fileToConvert), ".rtf");
                                if (File.Exists(fileToConvert))
                                {
                                    File.Delete(loadedFileName);
                                    File.Move(fileToConvert, loadedFileName);
                                }
                                fileToConvert = loadedFileName;
                                outFile = ConvertToPDF(fileToConvert, Aspose.Words.LoadFormat.Rtf, out documentPages);
                                numberOfPages += documentPages;
                                FaxUtils.VerifySharedFile(outFile);
                                NgDiags.Debug(MethodBase.GetCurrentMethod(), "Conversion succeded");
                                item.Documents[i] = outFile;
                                break;
                            }

                        case ".rpt":
                            //Is this a crystal report.

                            string crystalPDF = fileToConvert.Replace(Path.GetExtension(fileToConvert), ".PDF");
                            FaxUtils.VerifySharedFile(fileToConvert);
                            // The old PDF is removed first so the File.Exists check inside
                            // CryServStatic.ConvertToPDF can only see the file from this export.
                            File.Delete(crystalPDF);

                            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Converting from .RPT to .PDF");
                            // The page count here comes from the report's format engine rather
                            // than from the PDF.
                            CryServStatic.ConvertToPDF(fileToConvert, crystalPDF, out documentPages);
                            numberOfPages += documentPages;
                            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Conversion succeded");
                            item.Documents[i] = crystalPDF;
                            break;
                    }
                    // Runs for every entry, including those left unchanged, after the branch has
                    // set its final path.
                    FaxUtils.VerifySharedFile(item.Documents[i]);
                }
            }
            catch (Exception e)
            {
                // The failure is logged with its type name and rethrown, so one bad document stops
                // the whole item; entries converted earlier keep their new paths.
                NgDiags.Debug(MethodBase.GetCurrentMethod(), e.GetType().FullName + " -- Unwinding stack ");
                throw;
            }
            finally
            {
                NgDiags.LeaveScope(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Returns the path of the cover PDF and leaves item.Documents unchanged; only the returned
        /// path names the cover.
        /// </summary>
        public static string PrepareGalraNoCoverPage(SentItem item)
        {
            string coverPagePdf = string.Empty;
            try
            {
                NgDiags.EnterScope(MethodBase.GetCurrentMethod());
                string coverPagesFolder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + @"CoverPages\");
                string coverPagePath = Path.GetFullPath(coverPagesFolder + item.CoverPage);
                // GetFullPath resolves ".." segments, so a CoverPage such as "..\x.doc" ends up
                // outside the folder and is rejected. Because the folder ends in a backslash, a
                // sibling folder whose name merely begins with "CoverPages" also fails the prefix
                // test.
                if (!coverPagePath.StartsWith(coverPagesFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new System.ApplicationException("Cover page is not located in the cover pages folder");
                }

                // The count is raised before the merge so the cover's NumberOfPages tag includes
                // the cover itself. For example, three document pages print as 4.
                item.NumberOfPages++;
                coverPagePdf = ConvertCoverPageToPDF(coverPagePath, item);
                FaxUtils.VerifySharedFile(coverPagePdf);
                NgDiags.Debug(MethodBase.GetCurrentMethod(), "Cover page conversion succeded");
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
            return coverPagePdf;
        }
        /// <summary>
        /// Loads with an empty password and writes the PDF beside the source, with the extension
        /// replaced by .PDF. Any file already there is overwritten, and the method returns that
        /// path.
        /// </summary>
        public static string ConvertToPDF(string fileName,  Aspose.Words.LoadFormat fileFormat, out int numberOfPages)
        {
            string result = string.Empty;

            Aspose.Words.Document doc = new Aspose.Words.Document(fileName, fileFormat, "");

            //force margins if needed
            foreach (Aspose.Words.Section s in doc.Sections)
            {
                // If any margin or page size in a section is negative, that section is reset to
                // letter size with quarter-inch margins in points at 72 per inch: 18 for each
                // margin, 612 wide and 792 high.
                if (s.PageSetup.TopMargin < 0 || s.PageSetup.BottomMargin < 0 || s.PageSetup.LeftMargin < 0 || s.PageSetup.RightMargin < 0 ||
                    s.PageSetup.PageWidth < 0 || s.PageSetup.PageHeight < 0)
                {
                    s.PageSetup.TopMargin = .25 * 72;
                    s.PageSetup.BottomMargin = .25 * 72;
                    s.PageSetup.LeftMargin = .25 * 72;
                    s.PageSetup.RightMargin = .25 * 72;
                    s.PageSetup.PageHeight = 11 * 72;
                    s.PageSetup.PageWidth = 8.5 * 72;
                }
            }
            // Aspose.Pdf binds the document's Aspose.Pdf XML form, read from the start of the stream.
            MemoryStream docStream = new MemoryStream();
            doc.Save(docStream, Aspose.Words.SaveFormat.AsposePdf);
            docStream.Position = 0;

            Aspose.Pdf.Pdf pdf = new Aspose.Pdf.Pdf();
            pdf.BindXML(docStream, null);
            pdf.IsTruetypeFontMapCached = true;
            // TrueType font data is cached in a PDFFonts folder under the application base
            // directory, which is created on first use.
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"PDFFonts"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"PDFFonts");
            }
            pdf.TruetypeFontMapPath = AppDomain.CurrentDomain.BaseDirectory + @"PDFFonts";


            result = fileName.Replace(Path.GetExtension(fileName), ".PDF");
            FileStream strm = new FileStream(result, FileMode.Create);
            try
            {
                pdf.Save(strm);
                // numberOfPages is set only when the save succeeds. On failure the exception
                // propagates and the file stream is still closed.
                numberOfPages = pdf.PageCount;
            }
            finally
            {
                strm.Close();
                strm.Dispose();
            }

            docStream.Close();
            docStream.Dispose();

            return result;
        }

        /// <summary>
        /// Unlike ConvertToPDF, the output name is built from the queue folder, a backslash and the
        /// fax id with ".Cover.PDF", giving each fax id its own cover file. No page count is
        /// returned.
        /// </summary>
        public static string ConvertCoverPageToPDF(string fileName, SentItem item)
        {
            string result = string.Empty;

            // The cover page format is detected from its content, whatever its extension.
            Aspose.Words.Document doc = new Aspose.Words.Document(fileName, Aspose.Words.LoadFormat.Auto, string.Empty);

            System.Collections.ArrayList mergeFieldNames = new System.Collections.ArrayList(doc.MailMerge.GetFieldNames());
            string[] mappedMergeFields = doc.MailMerge.MappedDataFields;
            //load cover page tags with sent item values
            doc.MailMerge.Execute(m_coverPageTags, GetCoverPageTagValues(item));
            //update date fields in cover page
            UpdateDates(doc);
            mappedMergeFields = doc.MailMerge.MappedDataFields;

            // Aspose.Pdf binds the document's Aspose.Pdf XML form, read from the start of the stream.
            MemoryStream docStream = new MemoryStream();
            doc.Save(docStream, Aspose.Words.SaveFormat.AsposePdf);
            docStream.Position = 0;

            Aspose.Pdf.Pdf pdf = new Aspose.Pdf.Pdf();
            pdf.BindXML(docStream, null);
            pdf.IsTruetypeFontMapCached = true;
            if(!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"PDFFonts"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"PDFFonts");
            }
            pdf.TruetypeFontMapPath = AppDomain.CurrentDomain.BaseDirectory + @"PDFFonts";

            result = item.FaxQueueFolder + "\\" + item.NgFaxId + ".Cover.PDF";
            FileStream strm = new FileStream(result, FileMode.Create);
            try
            {
                pdf.Save(strm);
            }
            finally
            {
                strm.Close();
                strm.Dispose();
            }

            docStream.Close();
            docStream.Dispose();

            return result;
        }

        public int GetNumberOfPagesFromPDF(string fileName)
        {
            int numberOfPages = 0;
            string result = string.Empty;
            Aspose.Pdf.License lic = new Aspose.Pdf.License();
            lic.SetLicense("Aspose.Custom.lic");
            return numberOfPages;
        }

        #region Dates
        /// <summary>
        /// Sets the shown text of every DATE and TIME field to the current time in the field's own
        /// \@ format by editing the result runs directly. Other field types are left untouched.
        /// </summary>
        public static void UpdateDates(Aspose.Words.Document doc)
        {
            Aspose.Words.NodeCollection fieldStarts = doc.GetChildNodes(Aspose.Words.NodeType.FieldStart, true);

            ArrayList fieldStartList = new ArrayList();
            ArrayList dateFieldList = new ArrayList();
            ArrayList dateContentList = new ArrayList();

            foreach (Aspose.Words.Fields.FieldStart s in fieldStarts)
            {
                if (s.FieldType == Aspose.Words.Fields.FieldType.FieldDate || s.FieldType == Aspose.Words.Fields.FieldType.FieldTime)
                {
                    Aspose.Words.Node curNode = s;
                    string fieldCode = "";

                    //Find the field code for the current field by going through all nodes until we encounter a field separator
                    while (curNode.NodeType != Aspose.Words.NodeType.FieldSeparator)
                    {
                        if (curNode.NodeType == Aspose.Words.NodeType.Run)
                        {
                            fieldCode += ((Aspose.Words.Run)curNode).GetText();
                        }
                        curNode = curNode.NextSibling;
                    }

                    //Store the FieldSeparator node in a list
                    fieldStartList.Add(curNode);
                    // Steps past the separator to the first node of the field's displayed result.
                    curNode = curNode.NextSibling;

                    //The display value of the date field is stored hereafter.
                    System.Text.RegularExpressions.Match dateFormat = System.Text.RegularExpressions.Regex.Match(fieldCode, @".*?\\@\s*""(?<dateformat>.*?)""");
                    // The quoted \@ picture is used as a .NET format, with "am/pm" turned into
                    // "tt", so "h:mm am/pm" becomes "h:mm tt". With no \@ switch the group is
                    // empty, and .NET then uses its general date pattern in the current culture.
                    string format = dateFormat.Groups["dateformat"].Value.Replace("am/pm", "tt"); //custom date format to account for "am/pm" patten
                    string value = DateTime.Now.ToString(format, System.Globalization.CultureInfo.CurrentCulture);


                    //Store the runs between 'Separator' and 'End' in a list, each with its new text: the
                    //first run of the field shows the date and the others are emptied
                    while (curNode.NodeType != Aspose.Words.NodeType.FieldEnd)
                    {
                        if (curNode.NodeType == Aspose.Words.NodeType.Run)
                        {
                            dateContentList.Add(curNode);
                            dateFieldList.Add(value);
                            value = string.Empty;
                        }
                        curNode = curNode.NextSibling;
                    }
                }
            }

            //Replace the run content with the updated date field

            for (int i = 0; i < dateContentList.Count; i++)
            {
                // The two lists grow in step, so index i pairs a run with its new text. Changes
                // are applied only after every field has been scanned.
                Aspose.Words.Run dateRun = (Aspose.Words.Run)dateContentList[i];

                dateRun.Text = (string)dateFieldList[i];
            }
        }
        #endregion Dates

        /// <summary>
        /// Values are placed by position: index n must hold the value for m_coverPageTags[n], 36 in
        /// all. When PracticeData or LocationData is null, its twelve slots stay null. Each phone
        /// number is supplied both as stored and in the form returned by
        /// FaxUtils.FormatUSPhoneNumber.
        /// </summary>
        private static string[] GetCoverPageTagValues(SentItem item)
        {
            string[] values = new string[m_coverPageTags.Length];
            values[0] = item.SentFromCompany;
            values[1] = item.SentFrom;
            values[2] = item.SentToCompany;
            values[3] = item.SentTo;
            values[4] = item.FaxNo;
            values[5] = FaxUtils.FormatUSPhoneNumber(item.FaxNo);
            values[6] = item.CoverSheetNotes;
            values[7] = ServerParams.FaxFromPhoneNumber;
            values[8] = FaxUtils.FormatUSPhoneNumber(ServerParams.FaxFromPhoneNumber);
            values[9] = ServerParams.FromTelephoneNumber;
            values[10] = FaxUtils.FormatUSPhoneNumber(ServerParams.FromTelephoneNumber);
            if (item.PracticeData != null)
            {
                values[11] = item.PracticeData.Name;
                values[12] = item.PracticeData.FullAddress;
                values[13] = item.PracticeData.CityStateZip;
                values[14] = item.PracticeData.Address1;
                values[15] = item.PracticeData.Address2;
                values[16] = item.PracticeData.City;
                values[17] = item.PracticeData.State;
                values[18] = item.PracticeData.Zip;
                values[19] = item.PracticeData.Voice;
                values[20] = FaxUtils.FormatUSPhoneNumber(item.PracticeData.Voice);
                values[21] = item.PracticeData.Fax;
                values[22] = FaxUtils.FormatUSPhoneNumber(item.PracticeData.Fax);
            }
            if (item.LocationData != null)
            {
                values[23] = item.LocationData.Name;
                values[24] = item.LocationData.FullAddress;
                values[25] = item.LocationData.CityStateZip;
                values[26] = item.LocationData.Address1;
                values[27] = item.LocationData.Address2;
                values[28] = item.LocationData.City;
                values[29] = item.LocationData.State;
                values[30] = item.LocationData.Zip;
                values[31] = item.LocationData.Voice;
                values[32] = FaxUtils.FormatUSPhoneNumber(item.LocationData.Voice);
                values[33] = item.LocationData.Fax;
                values[34] = FaxUtils.FormatUSPhoneNumber(item.LocationData.Fax);
            }
            // When called from PrepareGalraNoCoverPage, this count already includes the cover
            // page.
            values[35] = item.NumberOfPages.ToString();
            return values;
        }

        /// <summary>
        /// The order of these names defines the merge mapping, so adding, moving or removing a tag
        /// needs the same change to the indexes in GetCoverPageTagValues, whose array is sized from
        /// this one.
        /// </summary>
        static private string[] m_coverPageTags = {"FMIUserCompany", "FMIUserName", "FMIToCompany", "FMIToName", "FMIToFax", "FMIToFaxUS", "FMIComments", 
                          "FMIFromFax", "FMIFromFaxUS", "FMIFromVoice", "FMIFromVoiceUS",
                          "PracticeName", "PracticeFullAddress", "PracticeCityStateZip", "PracticeAddress1", "PracticeAddress2", "PracticeCity", "PracticeState", "PracticeZip", "PracticeVoice", "PracticeVoiceUS", "PracticeFax", "PracticeFaxUS",
                          "LocationName", "LocationFullAddress", "LocationCityStateZip", "LocationAddress1", "LocationAddress2", "LocationCity", "LocationState", "LocationZip", "LocationVoice", "LocationVoiceUS", "LocationFax", "LocationFaxUS", "NumberOfPages"};
    }
}
