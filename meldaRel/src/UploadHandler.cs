/*
 * Prepares one local chart for upload and drives an estimated progress bar while the transfer
 * runs. The constructor loads and validates the chart through MobileDataSet, reads its image table
 * names and measures its size once. LoadNextImageTableIntoUploader steps through those tables,
 * skipping any without rows for the chart, and GetImageDataSet hands out a copy of the table it
 * loaded. RunProgressBar loops, advancing currentStatus by a step derived from size and estimated
 * speed, until uploadComplete is set or uploadError becomes non-empty. SetSpeedEstimate should be
 * called before RunProgressBar, because the step divides by the estimated speed.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using evteZaWindows.Common.Logger;
using evteZaWindows.Database;
using evteZaWindows.Framework.Data.Sqlite;
using evteZaWindows.Common;

namespace meldaRel {
    public class UploadHandler {
        MobileDataSet mobileDS;
        DataTable imageTable;
        double estimatedSpeed;
        double uploadSize = 0;
        double progressStep = 0;
        ulong currentPRID;
        /// <summary>
        /// Starts at 0 and only increases, so once it passes the last image table,
        /// LoadNextImageTableIntoUploader returns false on every later call.
        /// </summary>
        int currentImageTableIndex;
        String[] PRimageTables;
        public ulong webPRID;
        public String uploadError = "";
        public String UTCOffset;

        /// <summary>
        /// uploadComplete and uploadError are the stop signals that RunProgressBar polls; both are
        /// public so other code can set them.
        /// </summary>
        public bool uploadComplete;
        public double currentStatus = 0;

        IConnectionManager _connectionManager;

        /// <summary>
        /// The constructor reads and validates the chart, and ValidateChart may throw (the chart's
        /// data set is then disposed). The upload
        /// size is measured once, here.
        /// </summary>
        public UploadHandler(ulong localprid, IConnectionManager connectionManager) : base() {
            _connectionManager = connectionManager;
            currentPRID = localprid;
            uploadComplete = false;
            currentStatus = 0;
            mobileDS = new MobileDataSet(localprid, _connectionManager);
            try {
                mobileDS.ValidateChart();
            }
            catch {
                mobileDS.Dispose();
                throw;
            }
            PRimageTables = mobileDS.GetImageTables();
            SetUploadSize(GetDataSet());
            UTCOffset = mobileDS.GetUTCOffset();
        }

        public DataSet GetDataSet() {
            return mobileDS.GetDataSet();
        }

        /// <summary>
        /// Requires a prior successful LoadNextImageTableIntoUploader, or imageTable is null. The
        /// table is copied because a DataTable can belong to only one DataSet.
        /// </summary>
        public DataSet GetImageDataSet() {
            var ds = new DataSet();
            ds.Tables.Add(imageTable.Copy());
            return ds;
        }

        public ulong GetCurrentPRID() {
            return this.currentPRID;
        }

        /// <summary>
        /// Any exception during disposal is swallowed, so Dispose never throws.
        /// </summary>
        public void Dispose() {
            try {
                this.imageTable?.Dispose();
                mobileDS.Dispose();
            }
            catch { }
        }

        public bool LoadNextImageTableIntoUploader() {
            bool TableReady = false;
            while (!TableReady && currentImageTableIndex < PRimageTables.Length) {
                string TableName = PRimageTables[currentImageTableIndex];
                evteZaWindows.Common.Logger.LogManager.GetLogger(evteZaWindows.Common.Logger.LogType.FileLogger).Info(string.Format("Checking Image Table: {0} Current PRID: {1}", TableName, currentPRID));
                imageTable = new DataTable(TableName);
                // The "R" type produces a filter like "WHERE pRid=12"; a table that ends up empty
                // is skipped by the loop.
                GetTable(TableName, currentPRID, "R");
                if (imageTable.Rows.Count > 0)
                    TableReady = true;

                currentImageTableIndex++;
            }

            return TableReady;
        }

        void GetTable(string tableName, ulong id, string tType, string removeCols = "") {
            try {
                string sSql = "SELECT * FROM " + tableName + " WHERE p" + tType + "id=" + id.ToString();
                DataAccessHelper.Fill(_connectionManager, sSql, imageTable);
                if (!String.IsNullOrEmpty(removeCols)) {
                    foreach (string removecol in removeCols.Split(',')) {
                        imageTable.Columns.Remove(removecol);
                    }
                }
            } catch (Exception ex) {
                throw new ComCommunicationsException(ex.Message + " Table: " + tableName + ". ID: " + id.ToString());
            }
        }

        /// <summary>
        /// Elapsed milliseconds are integer-divided into whole seconds. For example, size 80000 and
        /// speed 10000 give 10 estimated seconds; 2000 ms then gives a step of floor(100 / 10 * 2)
        /// = 20, while any value under 1000 gives 0, so the bar never moves.
        /// </summary>
        public void CalculateStep(int elapsedMilliseconds) {
            int totalSeconds = elapsedMilliseconds / 1000;
            double estimatedTotalSeconds = (uploadSize / estimatedSpeed) + 2;
            progressStep = Math.Floor(100 / estimatedTotalSeconds * totalSeconds);
            evteZaWindows.Common.Logger.LogManager.GetLogger(evteZaWindows.Common.Logger.LogType.FileLogger).Info(string.Format(@"Step: " + progressStep + " Est totalSeconds: " + estimatedTotalSeconds + " Size: " + uploadSize + " Speed: " + estimatedSpeed));
        }

        public void UpdateProgress() {
            currentStatus += progressStep;
        }

        public ulong GetWebPRID(string localprid) {
            // Converting through Int64 means only integer text reaches the SQL; non-numeric input
            // throws first.
            string sSql = "SELECT evteZa_PRID FROM pr_main WHERE PRID = " + Convert.ToInt64(localprid).ToString();
            return Convert.ToUInt64(DataAccessHelper.ExecuteScalar(_connectionManager, sSql));
        }

        public void SetWebPRID(string newprid, ulong localprid) {
            // newprid is converted before the UPDATE runs, so non-numeric text throws and leaves
            // pr_main unchanged.
            webPRID = Convert.ToUInt64(newprid);
            string sSql = string.Format("UPDATE pr_main SET evteZa_PRID = {0} WHERE PRID = {1}", newprid, localprid);
            DataAccessHelper.ExecuteScalar(_connectionManager, sSql);
        }

        public void SetUploadError(string message) {
            this.uploadError += message;
        }

        public void SetSpeedEstimate(double speed) {
            estimatedSpeed = speed;
        }

        public double GetUploadSize() {
            return uploadSize;
        }

        /// <summary>
        /// Size is the byte count of the set's XML text under Encoding.Default, which is the same
        /// unit that CalculateStep divides by the speed.
        /// </summary>
        public void SetUploadSize(DataSet ds) {
            StringWriter sw = new StringWriter();
            ds.WriteXml(sw);
            uploadSize = Encoding.Default.GetByteCount(sw.ToString());
            sw.Close();
            sw.Dispose();
        }

        /// <summary>
        /// Computes one step up front, treating sleepTimer as the time per tick. With step 30, the
        /// status goes 30, 60, 90, then 120, which is clamped to 99 and labelled Finishing; with
        /// step 20 it reaches exactly 100 and then only waits.
        /// </summary>
        public void RunProgressBar(int sleepTimer, string name) {
            currentStatus = 0;
            uploadComplete = false;
            CalculateStep(sleepTimer);
            evteZaWindows.Common.Logger.LogManager.GetLogger(evteZaWindows.Common.Logger.LogType.FileLogger).Debug(@"Start Progress");
            while (!uploadComplete && this.uploadError.Equals("")) {
                if (currentStatus < 99) {
                    UpdateProgress();
                    if (currentStatus > 100) {
                        currentStatus = 99;
                        Communications.OnChartUploadProgress(Convert.ToInt32(currentStatus), @"Finishing " + name + " Upload");
                    } else {
                        Communications.OnChartUploadProgress(Convert.ToInt32(currentStatus), @"Uploading " + name);
                    }
                    evteZaWindows.Common.Logger.LogManager.GetLogger(evteZaWindows.Common.Logger.LogType.FileLogger).Debug(currentStatus.ToString());
                } else {
                    evteZaWindows.Common.Logger.LogManager.GetLogger(evteZaWindows.Common.Logger.LogType.FileLogger).Debug(@"Waiting for Thread to Complete");
                }

                // Spins on the clock until the wake-up time, keeping this thread busy for each
                // tick.
                var wakeUpTime = DateTime.Now.Add(new TimeSpan(0, 0, 0, 0, sleepTimer));
                while (DateTime.Now < wakeUpTime) ;
            }
        
            evteZaWindows.Common.Logger.LogManager.GetLogger(evteZaWindows.Common.Logger.LogType.FileLogger).Debug(@"Received Stop");
        }


    }
}
