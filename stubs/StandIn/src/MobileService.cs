// Stand-in for the mobile server: a WCF service implementing meldaRel's IMobileService contract on the
// XMLBasedMobileComm and MTOMBasedMobileComm endpoints (both text encoded: Mono has no MTOM server); every reply is computed from the request
// and what the stand-in holds (data files plus what devices send while it runs).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using meldaRel.MobileServer;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    class MobileService : IMobileService
    {
        class Chart
        {
            public ulong WebPrid;
            public string Device;
            public int ServiceId;
            public DataSet Data;
            public readonly List<string> Images = new List<string>();
            public bool Finalized, Closed;
        }

        class Device
        {
            public int Id;
            public string Name, MachineId, Status = "";
            public int ServiceId;
            public DateTime CadSince = DateTime.MinValue;
        }

        readonly Store store;
        readonly List<JObject> cad, autoUpdate;
        readonly JObject nemsis;
        string nemsisUrl;
        readonly Dictionary<string, Tuple<string, DateTime>> tokens = new Dictionary<string, Tuple<string, DateTime>>();
        readonly Dictionary<ulong, Chart> charts = new Dictionary<ulong, Chart>();
        readonly Dictionary<string, Device> devices = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        // Support tickets: the info table's XML, then each attached document.
        readonly Dictionary<int, List<Tuple<string, byte[]>>> tickets = new Dictionary<int, List<Tuple<string, byte[]>>>();
        ulong nextPrid = 700001;
        decimal nextResultId = 880001;
        int nextPtid = 20001;

        public MobileService(Store store)
        {
            this.store = store;
            JObject held = (JObject)Store.Json(File.ReadAllText(Path.Combine(store.DataDir, "server.json")));
            cad = held["CAD"].Children<JObject>().ToList();
            autoUpdate = held["AUTOUPDATE"].Children<JObject>().ToList();
            nemsis = (JObject)held["NEMSIS"];
        }

        public static ServiceHost Host(MobileService service, string baseUrl)
        {
            var host = new ServiceHost(service, new Uri(baseUrl));
            host.AddServiceEndpoint(typeof(IMobileService), Binding(WSMessageEncoding.Text), "");
            host.Open();
            // Mono's WCF cannot read MTOM requests, so the MTOMBasedMobileComm address speaks text too.
            var mtom = new ServiceHost(service, new Uri(baseUrl + "/mtom"));
            mtom.AddServiceEndpoint(typeof(IMobileService), Binding(WSMessageEncoding.Text), "");
            mtom.Open();
            Console.WriteLine("[MobileServer] XMLBasedMobileComm at " + baseUrl + ", MTOMBasedMobileComm at " + baseUrl + "/mtom");
            // The NEMSIS zips beside the endpoints; Mono's WCF listens on every address of the port, so this listener does too.
            service.nemsisUrl = baseUrl + "/nemsis/";
            Http.Serve(service.nemsisUrl.Replace("//localhost:", "//*:"), "MobileServer", service.ServeZip);
            return host;
        }

        static BasicHttpBinding Binding(WSMessageEncoding encoding)
        {
            var binding = new BasicHttpBinding
            {
                MessageEncoding = encoding,
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(5),
                ReceiveTimeout = TimeSpan.FromMinutes(10)
            };
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = 128;
            return binding;
        }

        static void Log(string text)
        {
            Console.WriteLine("[MobileServer] " + text);
        }

        static GenericReturnType Ok(string data, XElement xml = null)
        {
            return new GenericReturnType { StatusCode = 0, StatusMessage = "", ReturnData = data, ReturnDataXML = xml };
        }

        static GenericReturnType Fail(int code, string message)
        {
            Log("  -> " + code + " " + message);
            return new GenericReturnType { StatusCode = code, StatusMessage = message };
        }

        // --- sign-in -------------------------------------------------------------------------------------

        JObject CheckPassword(string username, byte[] encrypted)
        {
            JObject user = store.User(username);
            if (user == null || encrypted == null || encrypted.Length == 0) return null;
            try
            {
                return new MDTComm.tripleDES().Decrypt(encrypted) == (string)user["PASSWORD"] ? user : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static byte[] FromBase64(string text)
        {
            try { return Convert.FromBase64String((text ?? "").Replace(' ', '+')); }
            catch (FormatException) { return null; }
        }

        /// <summary>401 when the request carries a Token header the stand-in did not issue or that has expired.</summary>
        GenericReturnType TokenFault()
        {
            var headers = OperationContext.Current?.IncomingMessageHeaders;
            int at = headers == null ? -1 : headers.FindHeader("Token", meldaRel.EndpointBehavior.HeaderNamespace);
            if (at < 0) return null;
            string token = headers.GetHeader<string>(at);
            lock (tokens)
            {
                if (token != null && tokens.TryGetValue(token, out var issued) && issued.Item2 > DateTime.UtcNow) return null;
            }
            return Fail(401, "Token is not valid or has expired.");
        }

        public GenericReturnType ValidateUser(string username, string password)
        {
            Log("ValidateUser " + username);
            JObject user = CheckPassword(username, FromBase64(password));
            if (user == null) return Fail(1, "Invalid user name or password.");
            string token = Guid.NewGuid().ToString("N");
            DateTime expiry = DateTime.UtcNow.AddMinutes(30);
            lock (tokens) tokens[token] = Tuple.Create((string)user["USERNAME"], expiry);
            return Ok(token, new XElement("ValidateUser", new XElement("Token", token), new XElement("ExpiryDate", expiry.ToString("O", CultureInfo.InvariantCulture))));
        }

        public int GetUserID(string username, byte[] password)
        {
            JObject user = CheckPassword(username, password);
            Log("GetUserID " + username + " -> " + (user == null ? 0 : (int)user["USER_ID"]));
            return user == null ? 0 : (int)user["USER_ID"];
        }

        public DataTable GetServiceList(int userID, int type)
        {
            JObject user = store.User(userID);
            Log("GetServiceList user " + userID + " module " + type);
            if (user == null || !user["MODULES"].Values<int>().Contains(type)) return null;
            var ids = user["SERVICES"].Values<int>().ToList();
            return Store.ToTable("SERVICES", store.Tables["SERVICES"].Where(s => ids.Contains((int)s["SERVICE_ID"]))
                .Select(s => new JObject { ["SERVICE_ID"] = s["SERVICE_ID"], ["NAME"] = s["NAME"] }), "SERVICE_ID", "NAME");
        }

        // --- schema, code tables, documents ---------------------------------------------------------------

        public GenericReturnType FillLocalSqliteSchemaByVersion(string deviceID, string sourceVersion)
        {
            Log("FillLocalSqliteSchemaByVersion device " + deviceID + " version " + sourceVersion);
            return TokenFault() ?? Ok(store.SchemaXml(0));
        }

        public GenericReturnType StartSqliteConfigurationUpdates(string deviceID, int serviceID, string nextScript, string timestamp)
        {
            Log("StartSqliteConfigurationUpdates device " + deviceID + " service " + serviceID + " after script " + nextScript + " since " + timestamp);
            if (!int.TryParse(nextScript, out int after)) return Fail(1, "Script number '" + nextScript + "' is not a number.");
            return Ok(store.SchemaXml(after));
        }

        public GenericReturnType ContinueConfigurationUpdates2(string deviceID, int serviceID, string timestamp, string version)
        {
            DateTime since;
            try { since = Store.ParseStamp(timestamp); }
            catch (FormatException) { return Fail(1, "Timestamp '" + timestamp + "' is not MM.dd.yyyy.HH.mm.ss.fff."); }
            DataSet updates;
            lock (store.Sync) updates = store.Updates(serviceID, since);
            Log("ContinueConfigurationUpdates2 device " + deviceID + " service " + serviceID + " since " + timestamp + ": "
                + string.Join(", ", updates.Tables.Cast<DataTable>().Select(t => t.TableName + "(" + t.Rows.Count + ")")));
            return Ok(Store.Xml(updates));
        }

        public GenericReturnType GetPopulateTables(int serviceID, string nextTable)
        {
            Log("GetPopulateTables service " + serviceID + " after '" + nextTable + "'");
            lock (store.Sync) return Ok(Store.Xml(store.TableList(serviceID, nextTable)));
        }

        public GenericReturnType GetPopulateNEMSISTables(int serviceID, string nextTable)
        {
            Log("GetPopulateNEMSISTables service " + serviceID + " after '" + nextTable + "'");
            DataTable list;
            lock (store.Sync) list = store.TableList(serviceID, nextTable);
            foreach (DataRow row in list.Select("TABNAME NOT LIKE '%NEMSIS%'")) row.Delete();
            list.AcceptChanges();
            return Ok(Store.Xml(list));
        }

        public GenericReturnType FillLocalTables2(int serviceID, DataTable tables, string deviceID)
        {
            var names = tables.Rows.Cast<DataRow>().Select(r => r["TABNAME"].ToString()).ToList();
            Log("FillLocalTables2 service " + serviceID + " device " + deviceID + ": " + string.Join(", ", names));
            lock (store.Sync) return Ok(Store.Xml(store.Fill(serviceID, names)));
        }

        IEnumerable<JObject> Documents(int serviceID)
        {
            return store.Tables["TB_PDADOCVIEWER"].Where(d => d["SERVICE_ID"] == null || (int)d["SERVICE_ID"] == serviceID);
        }

        static GenericReturnType DocumentList(IEnumerable<JObject> docs)
        {
            return Ok(Store.Xml(Store.ToTable("DOCUMENTS", docs.Select(d => new JObject { ["ID"] = d["ID"], ["DESCRIPTION"] = d["DESCRIPTION"] }), "ID", "DESCRIPTION")));
        }

        public GenericReturnType GetDocumentList(int serviceID, string deviceID)
        {
            Log("GetDocumentList service " + serviceID + " device " + deviceID);
            lock (store.Sync) return DocumentList(Documents(serviceID).ToList());
        }

        public GenericReturnType GetDocumentListByParent(int serviceID, string deviceID, int parentID)
        {
            Log("GetDocumentListByParent service " + serviceID + " parent " + parentID);
            lock (store.Sync) return DocumentList(Documents(serviceID).Where(d => (int?)d["PARENT_ID"] == parentID).ToList());
        }

        public GenericReturnType GetDocumentData(int documentID, string deviceID, int serviceID)
        {
            Log("GetDocumentData " + documentID + " service " + serviceID);
            JObject doc;
            lock (store.Sync) doc = Documents(serviceID).FirstOrDefault(d => (int)d["ID"] == documentID);
            var results = new XElement("RESULTS");
            string file = doc == null ? null : Path.Combine(store.DataDir, "docs", Path.GetFileName((string)doc["FILENAME"]));
            if (file != null && File.Exists(file))
                results.Add(new XElement("RESULT", new XElement("FILENAME", Path.GetFileName(file)),
                    new XElement("PARENT_ID", (int?)doc["PARENT_ID"] ?? documentID), new XElement("FILEINFO", Convert.ToBase64String(File.ReadAllBytes(file)))));
            return Ok(results.ToString(SaveOptions.DisableFormatting));
        }

        // --- uploads -------------------------------------------------------------------------------------

        public double SpeedTest(string packet)
        {
            // The client sends one second's worth of test data; its size is the bytes-per-second estimate.
            double speed = Encoding.UTF8.GetByteCount(packet ?? "");
            Log("SpeedTest " + speed + " bytes");
            return speed;
        }

        public GenericReturnType UploadChart(string chartXML, string deviceID, string sourceVersion)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            var ds = new DataSet();
            try { ds.ReadXml(new StringReader(chartXML)); }
            catch (Exception e) { return Fail(1, "Chart XML could not be read: " + e.Message); }
            if (!ds.Tables.Contains("PR_MAIN") || ds.Tables["PR_MAIN"].Rows.Count == 0) return Fail(1, "Chart has no PR_MAIN row.");
            DataRow main = ds.Tables["PR_MAIN"].Rows[0];
            int.TryParse(main.Table.Columns.Contains("SERVICE_ID") ? main["SERVICE_ID"].ToString() : "", out int serviceId);
            Chart chart;
            lock (charts)
            {
                chart = new Chart { WebPrid = nextPrid++, Device = deviceID, ServiceId = serviceId, Data = ds };
                charts[chart.WebPrid] = chart;
            }
            if (ds.Tables.Contains("PT_MAIN") && ds.Tables["PT_MAIN"].Rows.Count > 0) RememberPatient(ds, serviceId);
            Log("UploadChart device " + deviceID + " version " + sourceVersion + " local PRID " + main["PRID"] + " -> web PRID " + chart.WebPrid
                + " tables " + string.Join(",", ds.Tables.Cast<DataTable>().Select(t => t.TableName)));
            return Ok(chart.WebPrid.ToString(CultureInfo.InvariantCulture));
        }

        public UploadChartImageBin64Response UploadChartImageBin64(FileTransferRequest64 request)
        {
            Chart chart;
            lock (charts) charts.TryGetValue(request.newPRID64, out chart);
            if (chart == null) throw new FaultException("Web PRID " + request.newPRID64 + " was not uploaded.");
            string table = request.tableData64?.TableName ?? "?";
            lock (chart) chart.Images.Add(table + "." + request.imageColumnName64 + " (" + (request.Data64?.Length ?? 0) + " bytes)");
            Log("UploadChartImageBin64 web PRID " + request.newPRID64 + " local " + request.origPRID64 + " " + table + "." + request.imageColumnName64
                + " " + (request.Data64?.Length ?? 0) + " bytes, UTC offset " + request.UTCOffSet64);
            return new UploadChartImageBin64Response();
        }

        public UploadChartImageBinResponse UploadChartImageBin(FileTransferRequest request)
        {
            throw new FaultException("not served by the stand-in");
        }

        public string FinalizeUpload64(int serviceID, ulong prid)
        {
            Chart chart;
            lock (charts) charts.TryGetValue(prid, out chart);
            string error = chart == null ? "Chart " + prid + " was not uploaded."
                : chart.ServiceId != 0 && chart.ServiceId != serviceID ? "Chart " + prid + " belongs to service " + chart.ServiceId + "." : "";
            if (error == "") chart.Finalized = true;
            Log("FinalizeUpload64 service " + serviceID + " web PRID " + prid + (error == "" ? " done, " + chart.Images.Count + " image(s)" : " -> " + error));
            return error;
        }

        public decimal GetPRCustomResultId()
        {
            lock (charts) return nextResultId++;
        }

        public GenericReturnType CloseChart(string username, byte[] password, long prid, long serviceID, string deviceID)
        {
            Log("CloseChart " + prid + " by " + username + " service " + serviceID + " device " + deviceID);
            if (CheckPassword(username, password) == null) return Fail(meldaRel.CloseChartResponseType.Unauthorized, "User " + username + " is not authorized.");
            Chart chart;
            lock (charts) chart = charts.Values.FirstOrDefault(c => (long)c.WebPrid == prid)
                ?? charts.Values.LastOrDefault(c => c.Device == deviceID && c.Data.Tables["PR_MAIN"].Rows[0]["PRID"].ToString() == prid.ToString());
            if (chart == null) return Fail(meldaRel.CloseChartResponseType.Fail, "Chart " + prid + " was not uploaded.");
            if (chart.ServiceId != 0 && chart.ServiceId != serviceID) return Fail(meldaRel.CloseChartResponseType.Fail, "Chart " + prid + " belongs to service " + chart.ServiceId + ".");
            chart.Closed = true;
            return Ok(chart.WebPrid.ToString(CultureInfo.InvariantCulture));
        }

        // --- patients ------------------------------------------------------------------------------------

        static JObject RowToJson(DataRow row)
        {
            var o = new JObject();
            foreach (DataColumn c in row.Table.Columns)
                o[c.ColumnName] = row.IsNull(c) ? JValue.CreateNull() : c.DataType == typeof(long) || c.DataType == typeof(int) ? new JValue(Convert.ToInt64(row[c])) : new JValue(row[c].ToString());
            return o;
        }

        void RememberPatient(DataSet chart, int serviceId)
        {
            JObject main = RowToJson(chart.Tables["PT_MAIN"].Rows[0]);
            lock (store.Sync)
            {
                JObject known = main["PT_FROM_WEB"]?.ToString() == "1"
                    ? store.Patients.FirstOrDefault(p => p["PT_MAIN"]["PTID"].ToString() == main["PTID"]?.ToString()) : null;
                if (known == null)
                {
                    known = new JObject { ["SERVICE_ID"] = serviceId };
                    store.Patients.Add(known);
                    main["PTID"] = nextPtid++;
                }
                long ptid = (long)main["PTID"];
                known["PT_MAIN"] = main;
                foreach (DataTable t in chart.Tables.Cast<DataTable>().Where(t => t.TableName.StartsWith("PT_") && t.TableName != "PT_MAIN"))
                    known[t.TableName] = new JArray(t.Rows.Cast<DataRow>().Select(r => { var o = RowToJson(r); if (o["PTID"] != null) o["PTID"] = ptid; return o; }));
                Log("  patient " + main["LAST_NAME"] + ", " + main["FIRST_NAME"] + " kept as PTID " + ptid);
            }
        }

        JObject Patient(int serviceID, int ptid)
        {
            return store.Patients.FirstOrDefault(p => (int)p["PT_MAIN"]["PTID"] == ptid && (p["SERVICE_ID"] == null || (int)p["SERVICE_ID"] == serviceID));
        }

        static bool SameDay(JToken value, DateTime day)
        {
            return DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) && d.Date == day.Date;
        }

        public GenericReturnType GetPatientDetails2(int serviceID, string lname, string fname, DateTime dob, string ssn, string deviceID)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            Func<string, string> digits = s => new string((s ?? "").Where(char.IsDigit).ToArray());
            List<JObject> found;
            lock (store.Sync)
                found = store.Patients.Where(p => p["SERVICE_ID"] == null || (int)p["SERVICE_ID"] == serviceID).Select(p => (JObject)p["PT_MAIN"])
                    .Where(m => string.IsNullOrEmpty(lname) || ((string)m["LAST_NAME"] ?? "").StartsWith(lname, StringComparison.OrdinalIgnoreCase))
                    .Where(m => string.IsNullOrEmpty(fname) || ((string)m["FIRST_NAME"] ?? "").StartsWith(fname, StringComparison.OrdinalIgnoreCase))
                    .Where(m => dob == DateTime.MinValue || SameDay(m["DOB"], dob))
                    .Where(m => string.IsNullOrEmpty(ssn) || digits((string)m["SSN"]) == digits(ssn)).ToList();
            Log("GetPatientDetails2 service " + serviceID + " '" + lname + "' '" + fname + "' " + (dob == DateTime.MinValue ? "" : dob.ToString("yyyy-MM-dd")) + " '" + ssn + "' -> " + found.Count);
            return Ok(Store.Xml(Store.ToTable("PATIENTS", found, "PTID", "FIRST_NAME", "LAST_NAME", "DOB", "SSN", "SEX")));
        }

        DataSet PatientDataSet(JObject patient, bool relatives)
        {
            var ds = new DataSet("PATIENT");
            ds.Tables.Add(Store.ToTable("PT_MAIN", new[] { (JObject)patient["PT_MAIN"] }));
            long ptid = (long)patient["PT_MAIN"]["PTID"];
            foreach (var p in patient.Properties().Where(p => p.Name.StartsWith("PT_") && p.Name != "PT_MAIN" && p.Value is JArray))
                ds.Tables.Add(Store.ToTable(p.Name, p.Value.Children<JObject>().Select(r => { var o = (JObject)r.DeepClone(); if (o["PTID"] == null) o["PTID"] = ptid; return o; })));
            if (relatives && ds.Tables.Contains("PT_RELATIVES"))
            {
                var related = ds.Tables["PT_RELATIVES"].Rows.Cast<DataRow>().SelectMany(r => new[] { r["PTID"].ToString(), r["RELATED_PTID"].ToString() })
                    .Where(id => id != ptid.ToString()).Distinct().ToList();
                ds.Tables.Add(Store.ToTable("PT_MAIN_RELATIVES", store.Patients.Select(p => (JObject)p["PT_MAIN"]).Where(m => related.Contains(m["PTID"].ToString()))));
            }
            return ds;
        }

        public GenericReturnType GetPatientInfo2(int serviceID, int ptid, string deviceID)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            Log("GetPatientInfo2 service " + serviceID + " PTID " + ptid);
            lock (store.Sync)
            {
                JObject patient = Patient(serviceID, ptid);
                return patient == null ? Fail(1, "Patient " + ptid + " is not known to service " + serviceID + ".") : Ok(Store.Xml(PatientDataSet(patient, false)));
            }
        }

        public GenericReturnType GetPatientDataSet2(int serviceID, int ptid, int userID, string deviceID, string version)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            Log("GetPatientDataSet2 service " + serviceID + " PTID " + ptid + " user " + userID + " version " + version);
            if (store.User(userID) == null) return Fail(1, "User " + userID + " is not known.");
            lock (store.Sync)
            {
                JObject patient = Patient(serviceID, ptid);
                return patient == null ? Fail(1, "Patient " + ptid + " is not known to service " + serviceID + ".") : Ok(Store.Xml(PatientDataSet(patient, true)));
            }
        }

        public int IsSubscriber(int ptid, string dateOfService)
        {
            int result = 0;
            if (DateTime.TryParse(dateOfService, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
                lock (store.Sync)
                    result = store.Patients.Where(p => (int)p["PT_MAIN"]["PTID"] == ptid).SelectMany(p => p["PT_SUBSCRIBE"] is JArray subs ? subs.Children<JObject>().ToList() : new List<JObject>())
                        .Any(s => DateTime.Parse((string)s["EFFDT"], CultureInfo.InvariantCulture) <= day && (s["ENDDT"] == null || day < DateTime.Parse((string)s["ENDDT"], CultureInfo.InvariantCulture))) ? 1 : 0;
            Log("IsSubscriber PTID " + ptid + " on " + dateOfService + " -> " + result);
            return result;
        }

        // --- devices, tickets, CAD, state data and the rest ----------------------------------------------

        Device Register(string machineId, string name, int serviceId)
        {
            lock (devices)
            {
                if (!devices.TryGetValue(machineId, out Device d))
                    devices[machineId] = d = new Device { Id = devices.Count + 1, MachineId = machineId, Name = name, ServiceId = serviceId };
                if (!string.IsNullOrEmpty(name)) d.Name = name;
                d.ServiceId = serviceId;
                return d;
            }
        }

        public GenericReturnType RegisterDevice(string deviceName, string machineID, int serviceID, int userID, string OS, string version)
        {
            JObject user = store.User(userID);
            if (user == null || !user["SERVICES"].Values<int>().Contains(serviceID)) return Fail(1, "User " + userID + " may not register devices for service " + serviceID + ".");
            Device d = Register(machineID, deviceName, serviceID);
            Log("RegisterDevice '" + deviceName + "' machine " + machineID + " service " + serviceID + " by " + user["USERNAME"] + " (" + OS + ", " + version + ") -> device " + d.Id);
            return Ok(d.Id.ToString(CultureInfo.InvariantCulture));
        }

        public int GetIDFromDevice(string deviceID, int serviceID)
        {
            Device d = Register(deviceID, null, serviceID);
            Log("GetIDFromDevice " + deviceID + " service " + serviceID + " -> " + d.Id);
            return d.Id;
        }

        public GenericReturnType UpdateDeviceStatus(string deviceID, int serviceID, string version, int userID, int numCharts, string OS, string lastLogoutTime, string lastLoginTime)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            Device d;
            lock (devices) devices.TryGetValue(deviceID, out d);
            Log("UpdateDeviceStatus " + deviceID + " service " + serviceID + " version " + version + " user " + userID + " charts " + numCharts + " OS " + OS + " login " + lastLoginTime + " logout " + lastLogoutTime);
            if (d == null) return Fail(1, "Device " + deviceID + " is not registered.");
            d.Status = "user " + userID + ", " + numCharts + " chart(s), version " + version;
            return Ok(d.Id.ToString(CultureInfo.InvariantCulture));
        }

        public GenericReturnType SubmitSupportTicket2(DataTable supportInfo, string deviceName)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            var sw = new StringWriter();
            supportInfo.WriteXml(sw);
            int id;
            lock (tickets) tickets[id = 4000 + tickets.Count + 1] = new List<Tuple<string, byte[]>> { Tuple.Create("SUPPORTINFO", Encoding.UTF8.GetBytes(sw.ToString())) };
            Log("SubmitSupportTicket2 from " + deviceName + " -> ticket " + id + ": " + sw);
            return Ok(id.ToString(CultureInfo.InvariantCulture));
        }

        public void AttachSupportDoc(int ticketID, byte[] document, string fileName)
        {
            lock (tickets)
            {
                if (!tickets.TryGetValue(ticketID, out var docs)) throw new FaultException("Ticket " + ticketID + " does not exist.");
                docs.Add(Tuple.Create(fileName, document ?? new byte[0]));
            }
            Log("AttachSupportDoc ticket " + ticketID + " " + fileName + " " + (document?.Length ?? 0) + " bytes");
        }

        IEnumerable<JObject> Cad(int serviceID)
        {
            return cad.Where(c => (int)c["SERVICE_ID"] == serviceID);
        }

        public GenericReturnType GetCAD_Summary(int serviceID)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            lock (cad)
            {
                var rows = Cad(serviceID).ToList();
                Log("GetCAD_Summary service " + serviceID + " -> " + rows.Count);
                return Ok(Store.Xml(Store.ToTable("CAD_SUMMARY", new[] { new JObject { ["SERVICE_ID"] = serviceID, ["INCIDENTS"] = rows.Count,
                    ["LAST_MODIFIED"] = rows.Select(r => (string)r["TS_MODIFIED"]).DefaultIfEmpty("").Max() } })));
            }
        }

        /// <summary>The incidents changed since this device last asked.</summary>
        public GenericReturnType GetCAD_Mobile(string deviceID, int serviceID)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            Device d = Register(deviceID, null, serviceID);
            lock (cad)
            {
                var rows = Cad(serviceID).Where(c => Store.ParseStamp((string)c["TS_MODIFIED"]) > d.CadSince).ToList();
                d.CadSince = DateTime.Now;
                Log("GetCAD_Mobile " + deviceID + " service " + serviceID + " -> " + rows.Count + " changed");
                return Ok(Store.Xml(Store.ToTable("CAD", rows, "DISPID", "TS_MODIFIED")));
            }
        }

        public GenericReturnType GetCAD_Row(string deviceID, int serviceID, string dispID)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            lock (cad)
            {
                var rows = Cad(serviceID).Where(c => (string)c["DISPID"] == dispID).ToList();
                Log("GetCAD_Row " + dispID + " -> " + rows.Count);
                return Ok(Store.Xml(Store.ToTable("CAD", rows, "DISPID", "TS_MODIFIED")));
            }
        }

        public GenericReturnType GetCAD_TSModified(string deviceID, int serviceID, string dispID)
        {
            var fault = TokenFault();
            if (fault != null) return fault;
            lock (cad)
            {
                var rows = Cad(serviceID).Where(c => (string)c["DISPID"] == dispID).Select(c => new JObject { ["DISPID"] = c["DISPID"], ["TS_MODIFIED"] = c["TS_MODIFIED"] });
                return Ok(Store.Xml(Store.ToTable("CAD", rows, "DISPID", "TS_MODIFIED")));
            }
        }

        /// <summary>Adds or changes a CAD incident (typed on the console).</summary>
        public string SetCad(JObject incident)
        {
            incident["TS_MODIFIED"] = Store.Stamp(DateTime.Now);
            lock (cad)
            {
                cad.RemoveAll(c => (string)c["DISPID"] == (string)incident["DISPID"]);
                cad.Add(incident);
            }
            return "CAD " + incident["DISPID"] + " set";
        }

        public DateTime GetDatabaseDate()
        {
            return DateTime.Now;
        }

        public GenericReturnType GetMobileAutomaticUpdateConfig(int serviceID, Version version, string platform)
        {
            JObject update = autoUpdate.Where(u => (int)u["SERVICE_ID"] == serviceID && (string)u["PLATFORM"] == platform && version != null && new Version((string)u["VERSION"]) > version)
                .OrderByDescending(u => new Version((string)u["VERSION"])).FirstOrDefault();
            Log("GetMobileAutomaticUpdateConfig service " + serviceID + " version " + version + " platform " + platform + " -> " + (update?["VERSION"] ?? "none"));
            if (update == null) return Ok("");
            return Ok((string)update["VERSION"], new XElement("UPDATE", new XElement("VERSION", (string)update["VERSION"]), new XElement("URL", (string)update["URL"]), new XElement("PLATFORM", platform)));
        }

        public DataTable GetStateData(Version version, string dataSet)
        {
            string wanted = version == null ? "" : version.ToString(Math.Min(2, version.ToString().Split('.').Length));
            lock (store.Sync)
            {
                var rows = store.Tables["V_NEMSIS3_STATE_ELEMENTS"].Where(r => (string)r["DATASET"] == dataSet && ((string)r["VERSION"]).StartsWith(wanted)).ToList();
                Log("GetStateData " + version + " " + dataSet + " -> " + rows.Count);
                return Store.ToTable("STATEDATA", rows, "VERSION", "ELEMENTNUMBER", "DATASET", "VALUE");
            }
        }

        public bool GetNemsisValidationEnabled(int serviceID)
        {
            lock (store.Sync)
                return store.Tables["SERVICE_MDT_CONFIG"].Any(r => (int)r["SERVICE_ID"] == serviceID && (int?)r["NEMSIS_VALIDATION_ENABLED"] == 1);
        }

        public GenericReturnType GetCensusTract(string address1, string address2, string city, string state, string zip)
        {
            Log("GetCensusTract " + address1 + ", " + city + ", " + state + " " + zip);
            if (zip == null || zip.Length < 5 || !zip.Take(5).All(char.IsDigit)) return new GenericReturnType { StatusCode = 1, ReturnData = "Zip code '" + zip + "' is not valid." };
            // The tract is made from the first five zip digits and the sum of the address1
            // character codes modulo 10000, so no geocoding takes place here; for example,
            // address1 "AB" sums to 131, which gives zip plus ".0131".
            int number = (address1 ?? "").Sum(c => c) % 10000;
            return Ok(zip.Substring(0, 5) + "." + number.ToString("D4"));
        }

        // --- NEMSIS validation files (server.json NEMSIS, data/nemsis/) ---------------------------------------

        /// <summary>GET nemsis/NAME.zip: a zip of the files in data/nemsis/NAME, built when asked.</summary>
        void ServeZip(HttpListenerContext ctx, string body)
        {
            string path = ctx.Request.Url.AbsolutePath, dir = Path.Combine(store.DataDir, "nemsis", Path.GetFileNameWithoutExtension(path));
            if (!path.EndsWith(".zip") || !Directory.Exists(dir))
            {
                Log("GET " + path + " -> 404");
                Http.Reply(ctx, 404, "no such file", "text/plain");
                return;
            }
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f))
                    archive.CreateEntryFromFile(file, file.Substring(dir.Length + 1).Replace('\\', '/'));
            Log("GET " + path + " -> " + zip.Length + " bytes");
            Http.Reply(ctx, 200, zip.ToArray(), "application/zip");
        }

        /// <summary>The NEMSIS file row of a kind for a program version: the highest VERSION not above it.</summary>
        JObject NemsisRow(string kind, Version version)
        {
            return nemsis[kind].Children<JObject>().Where(r => version != null && new Version((string)r["VERSION"]) <= version)
                .OrderByDescending(r => new Version((string)r["VERSION"])).FirstOrDefault();
        }

        DataTable NemsisZip(string operation, string kind, Version version)
        {
            JObject row = NemsisRow(kind, version);
            Log(operation + " version " + version + " -> " + (row == null ? "none" : row["ZIP"] + ".zip of " + row["TS_MODIFIED"]));
            var rows = row == null ? new JObject[0] : new[] { new JObject { ["PATH"] = nemsisUrl + row["ZIP"] + ".zip", ["TS_MODIFIED"] = row["TS_MODIFIED"] } };
            return Store.ToTable("NEMSIS_" + kind, rows, "PATH", "TS_MODIFIED");
        }

        public DataTable GetNemsisFieldMeta()
        {
            JObject meta = (JObject)nemsis["FIELDMETA"];
            if (meta == null)   // a server without field meta answers no rows
                return Store.ToTable("NEMSIS_META", new JObject[0], "XML", "TS");
            Log("GetNemsisFieldMeta -> " + meta["FILE"] + " of " + meta["TS"]);
            string xml = File.ReadAllText(Path.Combine(store.DataDir, "nemsis", (string)meta["FILE"]));
            return Store.ToTable("NEMSIS_META", new[] { new JObject { ["XML"] = xml, ["TS"] = meta["TS"] } }, "XML", "TS");
        }

        public DataTable GetNemsisExportValidationData(Version version)
        {
            return NemsisZip("GetNemsisExportValidationData", "VALIDATION", version);
        }

        public DataTable GetNemsisExportBinariesData(Version version)
        {
            return NemsisZip("GetNemsisExportBinariesData", "BINARIES", version);
        }

        public string GetMobileExportDataPath(Version version)
        {
            JObject row = NemsisRow("EXPORTDATA", version);
            Log("GetMobileExportDataPath version " + version + " -> " + (row == null ? "none" : row["ZIP"] + ".zip"));
            return row == null ? "" : nemsisUrl + row["ZIP"] + ".zip";
        }

        public string Summary()
        {
            lock (charts) lock (devices) lock (tickets)
                return devices.Count + " device(s): " + string.Join("; ", devices.Values.Select(d => d.Id + " " + d.MachineId + " " + d.Name + " " + d.Status))
                    + "\n" + charts.Count + " chart(s): " + string.Join("; ", charts.Values.Select(c => c.WebPrid + " from " + c.Device + (c.Finalized ? " finalized" : "") + (c.Closed ? " closed" : "") + " " + c.Images.Count + " image(s)"))
                    + "\n" + tickets.Count + " ticket(s): " + string.Join("; ", tickets.Select(t => t.Key + " " + string.Join(", ", t.Value.Select(d => d.Item1 + " " + d.Item2.Length + " bytes"))));
        }
    }
}
