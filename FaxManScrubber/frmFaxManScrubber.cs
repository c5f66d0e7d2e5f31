using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using DataTech.FaxManNet;

using GalraNo.Core;
using GalraNo.Data;
using GalraNo.Faxing.FaxInterface;

namespace FaxManScrubber
{
	/// <summary>
	/// Form that runs one maintenance pass and then closes itself: Load stops the fax service, the
	/// first activation starts the scrub thread, and the timer restarts the service and closes once
	/// scrubbed is set.
	/// </summary>
	public class frmFaxManScrubber : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblFailedCount;
		private System.Windows.Forms.Label lblSentCount;
		private System.Windows.Forms.Timer timRefreshTimer;

		private int m_failedCount = 0;
		private int m_sentCount = 0;
		private int m_receivedCount = 0;
		private System.Windows.Forms.Label lblFailedLogLabel;
		private System.Windows.Forms.Label lblSentLogLabel;

		private DateTime m_lastDayToSave;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.lblFailedCount = new System.Windows.Forms.Label();
            this.lblSentCount = new System.Windows.Forms.Label();
            this.timRefreshTimer = new System.Windows.Forms.Timer(this.components);
            this.lblFailedLogLabel = new System.Windows.Forms.Label();
            this.lblSentLogLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblFailedCount
            // 
            this.lblFailedCount.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblFailedCount.Location = new System.Drawing.Point(20, 40);
            this.lblFailedCount.Name = "lblFailedCount";
            this.lblFailedCount.Size = new System.Drawing.Size(80, 20);
            this.lblFailedCount.TabIndex = 0;
            // 
            // lblSentCount
            // 
            this.lblSentCount.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblSentCount.Location = new System.Drawing.Point(119, 40);
            this.lblSentCount.Name = "lblSentCount";
            this.lblSentCount.Size = new System.Drawing.Size(80, 20);
            this.lblSentCount.TabIndex = 1;
            // 
            // timRefreshTimer
            // 
            this.timRefreshTimer.Enabled = true;
            this.timRefreshTimer.Interval = 1000;
            this.timRefreshTimer.Tick += new System.EventHandler(this.timRefreshTimer_Tick);
            // 
            // lblFailedLogLabel
            // 
            this.lblFailedLogLabel.AutoSize = true;
            this.lblFailedLogLabel.Location = new System.Drawing.Point(17, 23);
            this.lblFailedLogLabel.Name = "lblFailedLogLabel";
            this.lblFailedLogLabel.Size = new System.Drawing.Size(56, 13);
            this.lblFailedLogLabel.TabIndex = 2;
            this.lblFailedLogLabel.Text = "Failed Log";
            // 
            // lblSentLogLabel
            // 
            this.lblSentLogLabel.AutoSize = true;
            this.lblSentLogLabel.Location = new System.Drawing.Point(116, 23);
            this.lblSentLogLabel.Name = "lblSentLogLabel";
            this.lblSentLogLabel.Size = new System.Drawing.Size(50, 13);
            this.lblSentLogLabel.TabIndex = 3;
            this.lblSentLogLabel.Text = "Sent Log";
            // 
            // frmFaxManScrubber
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(221, 79);
            this.Controls.Add(this.lblSentLogLabel);
            this.Controls.Add(this.lblFailedLogLabel);
            this.Controls.Add(this.lblSentCount);
            this.Controls.Add(this.lblFailedCount);
            this.Name = "frmFaxManScrubber";
            this.Text = "Fax Man Scrubber";
            this.Load += new System.EventHandler(this.frmFaxManScrubber_Load);
            this.Activated += new System.EventHandler(this.frmFaxManScrubber_Activated);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion

		public frmFaxManScrubber()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void frmFaxManScrubber_Load(object sender, System.EventArgs e)
		{
			// Log on
			ServerParams.Initialize(false);

			// Last day to keep
			m_lastDayToSave = DateTime.Now.AddDays(ServerParams.AgedData * -1);

			NgDiags.Debug(MethodBase.GetCurrentMethod(), "FaxManScrubber Started, last day to save " + m_lastDayToSave.Date.ToString());

			// Stop the fax service
			FaxSvcControl faxManSvcControl = new FaxSvcControl();
			// The service is stopped before any archiving so its files and databases are not being
			// written while they are moved or purged.
			faxManSvcControl.StopSvc();

			// Update the labels
			lblFailedCount.Text = "0";
			lblSentCount.Text = "0";
		}

		private bool scrubbed = false;
		private bool scrubbing = false;
		private Thread m_scrubbingThread = null;

		/// <summary>
		/// Runs on a worker thread, so it must not touch controls; the counters are read by the UI
		/// timer instead. The order matters: archiving moves records into dated folders before the
		/// purge steps delete the old folders.
		/// </summary>
		private void Scrub()
		{
			scrubbing = true;
			try
			{
				//Archive old log files
				ArchiveLogFiles(m_lastDayToSave);

				// Archive the FaxStatusDB
				ArchiveFaxStatusDBRecords(m_lastDayToSave);

				// Archive the Inbound FaxStatusDB
				ArchiveInboundFaxDBRecords(m_lastDayToSave);

				// Purge Log files
				if(ServerParams.PurgeLogFilesDays > 0)
				{
					// The purge cutoffs are kept apart from m_lastDayToSave, so the FaxMan4 log
					// scrub below still uses the AgedData cutoff.
					DateTime lastDayToPurge = DateTime.Now.AddDays(ServerParams.PurgeLogFilesDays * -1);
					Logger.Log(MethodBase.GetCurrentMethod(), "Purge log files: Last day to save is " + lastDayToPurge.Date.ToString());
					
					PurgeLogFiles(lastDayToPurge);
				}

				// Purge Fax files
				if(ServerParams.PurgeFaxFilesDays > 0)
				{
					DateTime lastDayToPurge = DateTime.Now.AddDays(ServerParams.PurgeFaxFilesDays * -1);
					Logger.Log(MethodBase.GetCurrentMethod(), "Purge fax files: Last day to save is " + lastDayToPurge.Date.ToString());

					PurgeFaxFiles(lastDayToPurge);
				}

				// ReconcileFaxResultTable
				ReconcileFaxResultTable();

				// Scrub the FaxMan4 logs once FaxMan4 has ended
				if(WaitUntilFaxMan4Ends())
				{
				    // Extra pause after the process exits before opening a new FaxMan session.
				    Thread.Sleep(5000);
				    if(ServerParams.FaxService == ServerType.FaxMan)
				    {
				        using (FaxMan fm = new FaxMan())
				        {
				            // Keeps the server from shutting down on its own while the logs are
				            // walked; it is shut down explicitly at the end.
				            fm.Server.AutoShutdown = false;
				            // Scrub the FaxMan Failed log
				            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Scrubbing faxMan failed log");
				            foreach (Fax fax in fm.FailedLog)
				            {
				                // Inclusive by date: a fax sent on the cutoff day itself is
				                // deleted.
				                if (m_lastDayToSave.Date >= fax.SendDateTime.Date)
				                {
				                    fm.DeleteFax(fax.FaxId);
				                    m_failedCount++;
				                }
				                // Throttles deletes against the fax server; 50 ms per fax, so
				                // 1,200 faxes add a minute.
				                Thread.Sleep(50);
				            }
				            Logger.Log(MethodBase.GetCurrentMethod(), "FaxManScrubber scrubbed " + m_failedCount.ToString() + " records from FaxMan FailedLog");

				            // Scrub the FaxMan Sent log
				            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Scrubbing faxMan sent log");
				            foreach (Fax fax in fm.CompletedLog)
				            {
				                if (m_lastDayToSave.Date >= fax.SentDateTime.Date)
				                {
				                    fm.DeleteFax(fax.FaxId);
				                    m_sentCount++;
				                }
				                Thread.Sleep(50);
				            }
				            Logger.Log(MethodBase.GetCurrentMethod(), "FaxManScrubber scrubbed " + m_sentCount.ToString() + " records from FaxMan SentLog");
						
				            if (ServerParams.InboundFaxingEnabled)
				            {
				                NgDiags.Debug(MethodBase.GetCurrentMethod(), "Scrubbing faxMan received log");
				                foreach (Fax fax in fm.ReceivedLog)
				                {
				                    if (m_lastDayToSave.Date >= fax.SentDateTime.Date)
				                    {
				                        fm.DeleteFax(fax.FaxId);
				                        m_receivedCount++;
				                    }
				                }
				                Thread.Sleep(50);
				            }
				            Logger.Log(MethodBase.GetCurrentMethod(), "FaxManScrubber scrubbed " + m_receivedCount.ToString() + " records from FaxMan ReceivedLog");

				            Thread.Sleep(1000);
				            fm.ShutdownServer();
				        }
				    }
				}
			}
			catch(Exception ex)
			{
				// Any exception ends the scrub early, but finally still sets scrubbed, so the
				// service is restarted and the form closes either way.
				Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
			}
			finally
			{
				// Setting scrubbed is the signal that lets the timer restart the service and close
				// the form.
				scrubbed = true;
				scrubbing = false;
				NgDiags.Debug(MethodBase.GetCurrentMethod(), "FaxManScrubber Done!");
			}
		}

		/// <summary>
		/// Activated fires each time the form gains focus; the two flags make the thread start only
		/// once.
		/// </summary>
		private void frmFaxManScrubber_Activated(object sender, System.EventArgs e)
		{
			// Run this the first time activated only!
			if(!scrubbed && !scrubbing)
			{
				// Wait a bit to make sure FaxMan4 is done
				Thread.Sleep(15000);

				// Start the scrubbing thread
				m_scrubbingThread = new Thread(new ThreadStart(this.Scrub));
				m_scrubbingThread.Start();
			}
		}

		/// <summary>
		/// Runs every 1000 ms on the UI thread; it is the only place the counters reach the labels.
		/// </summary>
		private void timRefreshTimer_Tick(object sender, System.EventArgs e)
		{
			// Update the labels
			lblFailedCount.Text = m_failedCount.ToString();
			lblSentCount.Text = m_sentCount.ToString();

			// Close when its done
			if(this.scrubbed)
			{
				FaxSvcControl faxManSvcControl = new FaxSvcControl();
				faxManSvcControl.StartSvc();
				Close();
			}
		}

		/// <summary>
		/// Moves .log files last written on or before the cutoff into Archive\yyyy-MM-dd\FaxLog\
		/// under the app data folder, keyed by each file's own write date.
		/// </summary>
		private void ArchiveLogFiles(DateTime lastDayToSave)
		{
			Logger.Log(MethodBase.GetCurrentMethod(), "Archiving log files...");

			string strFolder = string.Empty;
				
			try
			{
				// For all the files in the log folder
				string[] astrFiles = Directory.GetFiles(WorkingFolders.FaxLogFolder, "*.log");
					
				FileInfo f = null;
				foreach( string s in astrFiles )
				{
					f = new FileInfo(s);
				
					// File timestamp is older than the last day to save?
					if(f.LastWriteTime.Date <= lastDayToSave.Date)
					{
						// Move to Achive folder
						strFolder = WorkingFolders.AppDataFolder + @"Archive\" + f.LastWriteTime.ToString("yyyy-MM-dd") + @"\" + "FaxLog\\";

						// Does the archive folder for this date exists?
						if(!Directory.Exists(strFolder))
						{
							// Create a new folder
							Directory.CreateDirectory(strFolder);
						}

						// Move the log file
						File.Move(s, strFolder + f.Name);
					}

					f = null;
				}

				astrFiles = null;
			}
			catch(Exception ex)
			{
				// Log error
				Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
			}
		}

		/// <summary>
		/// Copies old status rows into one Out&lt;date&gt;.xml archive per sent day, moves each
		/// fax's files into the queue's dated archive, then deletes the rows and files the archives
		/// by date.
		/// </summary>
		private void ArchiveFaxStatusDBRecords(DateTime lastDayToSave)
		{
			NgDiags.Debug(MethodBase.GetCurrentMethod(), "Archiving FaxStatusDB records...");

			FaxStatusDB.Filename = WorkingFolders.FaxDbsFolder + "FaxStatusDB.xml";
			FaxStatusDB.Instance.LoadData();

			DataRow[] drA = FaxStatusDB.Instance.GetAllRows();

			DateTime currentDate = DateTime.Now;

			try
			{
				DateTime sentTime;
				string strQueueFolder, strFaxID;
				foreach(DataRow dr in drA)
				{
					// A row without a readable SentTime has no day to archive under, so it is kept.
					if(!DateTime.TryParse(dr["SentTime"].ToString(), out sentTime))
					{
						continue;
					}
					sentTime = sentTime.Date;

					// Is this row older than the last day to save?
					if(lastDayToSave.Date >= sentTime.Date)
					{
						// Starts a new archive file whenever the sent day changes. With rows dated
						// 1st, 1st, 2nd, two files are written; unsorted rows alternating days
						// reopen and reload the same day's file.
						if(currentDate.Date != sentTime)
						{
							// Save the archive
							if(ArchiveFaxStatusDB.Filename != string.Empty)
							{
								ArchiveFaxStatusDB.Instance.SaveData();
							}

							// Create the new archive
							currentDate = new DateTime(sentTime.Year, sentTime.Month, sentTime.Day);
							// LoadData on an existing file of the same name appends to what a
							// previous run archived for that day.
							ArchiveFaxStatusDB.Filename = WorkingFolders.FaxDbsFolder + "Out" + currentDate.ToString("yyyy-MM-dd") + ".xml";
							ArchiveFaxStatusDB.Instance.LoadData();
						}

						// Archive the record
						ArchiveFaxStatusDB.Instance.UpdateRow(dr);

						// Move the fax status files:	FaxID-Index.idx
						//								FaxID-OrigPages.txt
						//								FaxID-Status.txt
						//								FaxID-StatusPages.txt
						//								FaxID-Job-Shutdown.jdf
						//								FaxID-Job.jdf
						//								FaxID-Job.tif
						//								FaxID-Resend.tif
						// of all files containing the FaxID

						strQueueFolder = dr["QueueFolder"].ToString();
						strFaxID = dr["FaxID"].ToString();

						// Move the file(s)
						FaxUtils.MoveFilesByName(strQueueFolder + @"Failed\", strQueueFolder + @"Archive\" +  currentDate.ToString("yyyy-MM-dd") + @"\Failed\", strFaxID, false);
						FaxUtils.MoveFilesByName(strQueueFolder + @"Sent\", strQueueFolder + @"Archive\" +  currentDate.ToString("yyyy-MM-dd") + @"\Sent\", strFaxID, false);
					}
				}

				// Save the last archive file
				if(ArchiveFaxStatusDB.Filename != string.Empty)
				{
					ArchiveFaxStatusDB.Instance.SaveData();
					ArchiveFaxStatusDB.Filename = string.Empty;
				}

				// Batch delete from the FaxStattusDB and Save
				NgDiags.Debug(MethodBase.GetCurrentMethod(), "Purging FaxStatusDB...");
				// Deletion happens only after every archive file is saved, so a failure while
				// archiving leaves the source rows in place.
				FaxStatusDB.Instance.BatchDeleteByDateAndSave(lastDayToSave.Date);

				// Move all the archive files to the archive folder
				NgDiags.Debug(MethodBase.GetCurrentMethod(), "Moving Archive FaxStatusDB files...");
				string strFolder = WorkingFolders.FaxDbsFolder;
				string[] astrFiles = Directory.GetFiles(strFolder, "Out*.xml");

				DateTime dtDate;
				FileInfo f = null;
				foreach( string s in astrFiles )
				{
					f = new FileInfo(s);
					
					// Get the date of the archive just like 	"Out2004-01-21.xml"
					string strdate = System.IO.Path.GetFileNameWithoutExtension(s).Substring(3);
					if(DateTime.TryParse(strdate, out dtDate))
					{
						// Move to Achive folder
						string strNewFolder = WorkingFolders.AppDataFolder + @"Archive\" + dtDate.Date.ToString("yyyy-MM-dd") + "\\";

						// Does the archive folder for this date exists?
						if(!Directory.Exists(strNewFolder))
						{
							// Create a new folder
							Directory.CreateDirectory(strNewFolder);
						}

						// Move the archive
						try
						{
							// The target name is a timestamp, so the date is carried only by the
							// folder; two moves in the same second collide, and that error is
							// logged per file without stopping the loop.
							File.Move(s, strNewFolder + "Out" + DateTime.Now.ToString("yyyyddMMHHmmss") + ".xml");
						}
						catch(Exception ex1)
						{
							Logger.Error(MethodBase.GetCurrentMethod(), ex1.Message);
						}
					}
					f = null;
				}

				astrFiles = null;
			}
			catch(Exception ex)
			{
				Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
			}
		}

		/// <summary>
		/// Same flow as the outbound archive, keyed on ReceivedDateTime and written to
		/// In&lt;date&gt;.xml, with no per-fax files moved.
		/// </summary>
		private void ArchiveInboundFaxDBRecords(DateTime lastDayToSave)
		{
			NgDiags.Debug(MethodBase.GetCurrentMethod(), "Archiving InboundFaxDB records...");

			InboundFaxDB.Filename = WorkingFolders.FaxDbsFolder + "InboundFaxDB.xml";
			InboundFaxDB.Instance.LoadData();

			DataRow[] drA = InboundFaxDB.Instance.GetAllRows();

			DateTime currentDate = DateTime.Now;

			try
			{
				foreach(DataRow dr in drA)
				{
					DateTime sentTime = DateTime.Parse(dr["ReceivedDateTime"].ToString()).Date;

					// Is this row older than the last day to save?
					if(lastDayToSave.Date >= sentTime.Date)
					{
						if(currentDate.Date != sentTime)
						{
							// Save the archive
							if(ArchiveInboundFaxDB.Filename != string.Empty)
							{
								ArchiveInboundFaxDB.Instance.SaveData();
							}

							// Create the new archive
							currentDate = new DateTime(sentTime.Year, sentTime.Month, sentTime.Day);
							ArchiveInboundFaxDB.Filename = WorkingFolders.FaxDbsFolder + "In" + currentDate.ToString("yyyy-MM-dd") + ".xml";
							ArchiveInboundFaxDB.Instance.LoadData();
						}

						// Archive the record
						ArchiveInboundFaxDB.Instance.UpdateRow(dr);
					}
				}

				// Save the last archive file
				if(ArchiveInboundFaxDB.Filename != string.Empty)
				{
					ArchiveInboundFaxDB.Instance.SaveData();
					ArchiveInboundFaxDB.Filename = string.Empty;
				}

				// Batch delete from the FaxStattusDB and Save
				NgDiags.Debug(MethodBase.GetCurrentMethod(), "Purging InboundFaxDB...");
				InboundFaxDB.Instance.BatchDeleteByDateAndSave(lastDayToSave.Date);

				// Move all the archive files to the archive folder
				NgDiags.Debug(MethodBase.GetCurrentMethod(), "Moving Archive InboundFaxDB files...");
				string strFolder = WorkingFolders.FaxDbsFolder;
				string[] astrFiles = Directory.GetFiles(strFolder, "In*.xml");

				FileInfo f;
				DateTime dtDate;
					
				foreach( string s in astrFiles )
				{
					f = new FileInfo(s);
					
					// Get the date of the archive just like 	"In2004-01-21.xml"
					string strdate = System.IO.Path.GetFileNameWithoutExtension(s).Substring(2);
					if(DateTime.TryParse(strdate, out dtDate))
					{
						// Move to Achive folder
						string strNewFolder = WorkingFolders.AppDataFolder + @"Archive\" + dtDate.Date.ToString("yyyy-MM-dd") + "\\";

						// Does the archive folder for this date exists?
						if(!Directory.Exists(strNewFolder))
						{
							// Create a new folder
							Directory.CreateDirectory(strNewFolder);
						}

						// Move the archive
						try
						{
							File.Move(s, strNewFolder + "In" + DateTime.Now.ToString("yyyyddMMHHmmss") + ".xml");
						}
						catch(Exception ex1)
						{
							Logger.Error(MethodBase.GetCurrentMethod(), ex1.Message);
						}
					}
				}

				astrFiles = null;
			}
			catch(Exception ex)
			{
				Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
			}
		}

		/// <summary>
		/// Deletes dated archive folders strictly older than the cutoff; folders whose names do not
		/// parse as dates are skipped.
		/// </summary>
		private void PurgeLogFiles(DateTime lastDayToSave)
		{
			// Purge log files
			Logger.Log(MethodBase.GetCurrentMethod(), "Purging log files...");

			try
			{
				// Get all the archive folders
				string[] astrFolders = Directory.GetDirectories(WorkingFolders.AppDataFolder + @"Archive\");

				// For all of them
				string strArchiveFolder, strArchiveDay;
				int nYear, nMonth, nDay;
				DateTime dtFolderDay;
				foreach( string s in astrFolders )
				{
					// Get the parent folder
					strArchiveFolder = Directory.GetParent(s).FullName;

					// Get the folder name with the format YYYY-MM-DD
					strArchiveDay = Path.GetFileName(s);

					// Assumes a name of at least 10 characters; a shorter folder name throws,
					// which the catch logs and which ends the purge of the remaining folders.
					if(	int.TryParse(strArchiveDay.Substring(0, 4), out nYear) &&
						int.TryParse(strArchiveDay.Substring(5, 2), out nMonth) &&
						int.TryParse(strArchiveDay.Substring(8, 2), out nDay))
					{
						// Create a date time object out of the folder name
						dtFolderDay = new DateTime(nYear, nMonth, nDay);

						// Is this folder older than the last day 
						if(dtFolderDay.CompareTo(lastDayToSave.Date) < 0)
						{
							// Delete the folder
							Directory.Delete(s, true);

							// Log the purge
							Logger.Key(MethodBase.GetCurrentMethod(), s + " purged!");
						}
					}
				}

				astrFolders = null;
			}
			catch(Exception ex)
			{
				Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
			}
		}

		/// <summary>
		/// Purge any of the fax-related files that are older than the specified number of days.
		/// </summary>
		/// <param name="lastDayToSave"></param>
		private void PurgeFaxFiles(DateTime lastDayToSave)
		{
			// Purge fax files
			try
			{
				// A queue without an Archive folder has nothing to purge and is skipped.
				foreach(FaxQueue fq in WorkingFolders.FaxQueues)
				{
					Logger.Log(MethodBase.GetCurrentMethod(), "Purging queue " + fq.FolderPath + " ...");
					if(!Directory.Exists(fq.FolderPath + @"Archive\"))
					{
						continue;
					}

					// Get all the archive folders
					string[] astrFolders = Directory.GetDirectories(fq.FolderPath + @"Archive\");

					// For all of them
					string strArchiveFolder, strArchiveDay;
					int nYear, nMonth, nDay;
					DateTime dtFolderDay;
					foreach( string s in astrFolders )
					{
						// Get the parent folder
						strArchiveFolder = Directory.GetParent(s).FullName;

						// Get the folder name with the format YYYY-MM-DD
						strArchiveDay = Path.GetFileName(s);

						if(	int.TryParse(strArchiveDay.Substring(0, 4), out nYear) &&
							int.TryParse(strArchiveDay.Substring(5, 2), out nMonth) &&
							int.TryParse(strArchiveDay.Substring(8, 2), out nDay))
						{
							// Create a date time object out of the folder name
							dtFolderDay = new DateTime(nYear, nMonth, nDay);

							// Is this folder older than the last day 
							if(dtFolderDay.CompareTo(lastDayToSave.Date) < 0)
							{
								// Delete the folder
								Directory.Delete(s, true);

								// Log the purge
								Logger.Key(MethodBase.GetCurrentMethod(), s + " purged!");
							}
						}
					}

					astrFolders = null;
				}
							}
			catch(Exception ex)
			{
				Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
			}
		}

		/// <summary>
		/// For each queue, sets pending fax_result rows to Sent or Failed from the status DB and
		/// copies the completion time; status codes not listed leave the row pending.
		/// </summary>
		public void ReconcileFaxResultTable()
		{
			try
			{
				// Go thru all queues
				foreach(FaxQueue fq in WorkingFolders.FaxQueues)
				{
					int nCounter = 0;

					// Load the PENDING records from the fax_result table
                    using (SmartDataTable faxResult = new SmartDataTable("SELECT * FROM fax_result WHERE fax_status = 'Pending' or fax_status = 'PENDING' Order By modify_timestamp", fq.DBClient))
                    {
					string strIDName;
					// The key column name depends on the queue's database schema.
					if(fq.NewEMRDB)
					{
						strIDName = "fax_result_id";
					}
					else
					{
						strIDName = "uniq_id";
					}
					
					// Go thru all fax_result pending records
					for(int i = 0; i < faxResult.Count; i++)
					{
						bool bUpdate = false;
						SmartRow sr = faxResult[i];

                        string strID = sr[strIDName].Value.ToString();
						string strFaxStatus = sr["fax_status"].Value.ToString();

						
						// Check if in the FaxMan DB
						DataRow drStatus = FaxStatusDB.Instance.GetRow(strID);
						if(drStatus != null)
						{
							// Check the fax status in the FaxMan DB
							string strStatusCode = ((string)drStatus["StatusCode"]).ToLower();

							if(strStatusCode == "delivered")
							{
								sr["fax_status"] = new SmartValue("Sent");
								bUpdate = true;
							}
							else if(	strStatusCode == "fatal" ||
								strStatusCode == "document_error" ||
								strStatusCode == "deliver_failure")
							{
								sr["fax_status"] = new SmartValue("Failed");
								bUpdate = true;
							}
							else
							{
								bUpdate = false;
							}

							if(bUpdate)
							{
								// Update the following items
								DateTime dt = DateTime.Parse((string)drStatus["ModifiedTime"]);
								sr["modify_timestamp"] = new SmartValue(dt);
								sr["year_sent"] = new SmartValue(dt.Year);
								sr["month_sent"] = new SmartValue(dt.Month);
								sr["day_sent"] = new SmartValue(dt.Day);
								sr["hour_sent"] = new SmartValue(dt.Hour);
								sr["minute_sent"] = new SmartValue(dt.Minute);
								sr["second_sent"] = new SmartValue(dt.Second);

								int nFaxID = 0;
								if(Int32.TryParse((string)drStatus["SrvrRefID"], out nFaxID))
								{
									sr["fax_id"] = new SmartValue(nFaxID);
								}
									

								if(sr["doc_id"].GetString() == "")
								{
									// A placeholder id is written only when doc_id is empty.
									sr["doc_id"] = new SmartValue("11111111-1111-1111-1111-111111111111");
								}
								nCounter++;
							}
						}
					}

					// Save it
					if(nCounter > 0)
					{
						faxResult.Update();
					}

					Logger.Log(MethodBase.GetCurrentMethod(), "Fax Queue DB" + fq.DataSource + ",  fax_result recovery complete, " + nCounter.ToString() + " records affected.");
                    }
				}
			}
			catch(Exception ex)
			{
				Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
			}
		}

		/// <summary>
		/// Polls every 30 seconds for up to one hour, then kills the first FaxMan4 process once;
		/// returns true only when none are running.
		/// </summary>
		private bool WaitUntilFaxMan4Ends()
		{
			bool bSuccess = false;
            DateTime dtStart = DateTime.Now;

			// Wait until FaxMan is done (for a max of 1hr before giving up)
			bool bStop = true;
			bool bKilled = false;

			Logger.Log(MethodBase.GetCurrentMethod(), "Wait for FaxMan4 to stop!");

			while(bStop)	  
			{
				Process[] processlist = Process.GetProcessesByName("FaxMan4");

				if(processlist.GetLength(0) > 0)
				{
					// If FaxMan4 is running
					TimeSpan ts = DateTime.Now.Subtract(dtStart);
					if(ts < new TimeSpan(1 , 0, 0))
					{
						Thread.Sleep(30000);
					}
					else
					{
						if(!bKilled)
						{
							Logger.Log(MethodBase.GetCurrentMethod(), "FaxMan4.exe Killed by FaxService for maintenance");
							processlist[0].Kill();
							bKilled = true;
							Thread.Sleep(5000);
						}
						else
						{
							// A second kill is not attempted; the log scrub is skipped.
							bSuccess = false;
							bStop = false;
							Logger.Log(MethodBase.GetCurrentMethod(), "FaxManScrubber can't kill FaxMan4!");
						}
					}
				}
				else
				{
					//FaxMan4.exe done with nothing to scrub!
					bSuccess = true;
					bStop = false;
				}
			}

            NgDiags.LeaveScope(MethodBase.GetCurrentMethod());

			return bSuccess;
		}
	}
}
