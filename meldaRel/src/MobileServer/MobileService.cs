/*
 * Defines the client side of a SOAP service. IMobileService lists each operation with the Action
 * and ReplyAction strings that identify it on the wire. MobileServiceClient implements it by
 * handing every call to the Channel proxy that its ClientBase builds from a named endpoint in the
 * application config. Each method passes its arguments through unchanged and returns what the
 * channel returns, so faults and transport errors surface as exceptions from the call itself. The
 * class also implements IMobileServiceClient with the same public methods, and it wraps the image
 * upload's loose arguments into a message contract before sending.
 */
namespace meldaRel.MobileServer {
    
    
    /// <summary>
    /// Namespace is the same string EndpointBehavior uses for its headers. ConfigurationName is the
    /// contract name that endpoints in the application config must give. Changing either breaks
    /// matching with the config or the server.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="MobileServer.IMobileService")]
    public interface IMobileService {
        
        /// <summary>
        /// Each Action must equal the one the server expects for the operation, and each
        /// ReplyAction the one it answers with. The C# method name plays no part on the wire, so
        /// methods can be renamed but these strings cannot. ValidateUser takes the password as a
        /// string, while GetUserID and CloseChart take it as bytes.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/ValidateUser", ReplyAction="http://tempuri.org/IMobileService/ValidateUserResponse")]
        GenericReturnType ValidateUser(string username, string password);
        
        /// <summary>
        /// GetUserID returns a bare int rather than a GenericReturnType, so there is no StatusCode
        /// to check, only the value itself or an exception.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetUserID", ReplyAction="http://tempuri.org/IMobileService/GetUserIDResponse")]
        int GetUserID(string username, byte[] password);
        
        /// <summary>
        /// Operations returning System.Data.DataTable carry the table, schema included, in the
        /// serialized message, so large tables make large messages.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetServiceList", ReplyAction="http://tempuri.org/IMobileService/GetServiceListResponse")]
        System.Data.DataTable GetServiceList(int userID, int type);
        
        /// <summary>
        /// Here the version goes as a System.Version, while RegisterDevice, UpdateDeviceStatus and
        /// GetPatientDataSet2 take theirs as a string. Callers must supply the form each operation
        /// declares.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetMobileAutomaticUpdateConfig", ReplyAction="http://tempuri.org/IMobileService/GetMobileAutomaticUpdateConfigResponse")]
        GenericReturnType GetMobileAutomaticUpdateConfig(int serviceID, System.Version version, string platform);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetDatabaseDate", ReplyAction="http://tempuri.org/IMobileService/GetDatabaseDateResponse")]
        System.DateTime GetDatabaseDate();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetStateData", ReplyAction="http://tempuri.org/IMobileService/GetStateDataResponse")]
        System.Data.DataTable GetStateData(System.Version version, string dataSet);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetIDFromDevice", ReplyAction="http://tempuri.org/IMobileService/GetIDFromDeviceResponse")]
        int GetIDFromDevice(string deviceID, int serviceID);
        
        /// <summary>
        /// Like most operations, this one answers with a GenericReturnType; its StatusCode carries
        /// the outcome, and the codes CloseChart is compared against are listed in
        /// CloseChartResponseType.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/RegisterDevice", ReplyAction="http://tempuri.org/IMobileService/RegisterDeviceResponse")]
        GenericReturnType RegisterDevice(string deviceName, string machineID, int serviceID, int userID, string OS, string version);
        
        /// <summary>
        /// The login and logout times are strings, so their format is whatever the caller writes;
        /// no DateTime conversion happens on this side.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/UpdateDeviceStatus", ReplyAction="http://tempuri.org/IMobileService/UpdateDeviceStatusResponse")]
        GenericReturnType UpdateDeviceStatus(string deviceID, int serviceID, string version, int userID, int numCharts, string OS, string lastLogoutTime, string lastLoginTime);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetNemsisValidationEnabled", ReplyAction="http://tempuri.org/IMobileService/GetNemsisValidationEnabledResponse")]
        bool GetNemsisValidationEnabled(int serviceID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetCensusTract", ReplyAction="http://tempuri.org/IMobileService/GetCensusTractResponse")]
        GenericReturnType GetCensusTract(string address1, string address2, string city, string state, string zip);
        
        /// <summary>
        /// The proxy keeps no state between calls, so any position in a multi-call sequence has to
        /// travel in the arguments, as nextScript, timestamp and, below, nextTable do.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/StartSqliteConfigurationUpdates", ReplyAction="http://tempuri.org/IMobileService/StartSqliteConfigurationUpdatesResponse")]
        GenericReturnType StartSqliteConfigurationUpdates(string deviceID, int serviceID, string nextScript, string timestamp);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/ContinueConfigurationUpdates2", ReplyAction="http://tempuri.org/IMobileService/ContinueConfigurationUpdates2Response")]
        GenericReturnType ContinueConfigurationUpdates2(string deviceID, int serviceID, string timestamp, string version);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/SubmitSupportTicket2", ReplyAction="http://tempuri.org/IMobileService/SubmitSupportTicket2Response")]
        GenericReturnType SubmitSupportTicket2(System.Data.DataTable supportInfo, string deviceName);
        
        /// <summary>
        /// This operation is request-reply, not one-way. The call still waits for the server's
        /// reply message, so a server error arrives as an exception even though nothing is
        /// returned.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/AttachSupportDoc", ReplyAction="http://tempuri.org/IMobileService/AttachSupportDocResponse")]
        void AttachSupportDoc(int ticketID, byte[] document, string fileName);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetPopulateTables", ReplyAction="http://tempuri.org/IMobileService/GetPopulateTablesResponse")]
        GenericReturnType GetPopulateTables(int serviceID, string nextTable);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetPopulateNEMSISTables", ReplyAction="http://tempuri.org/IMobileService/GetPopulateNEMSISTablesResponse")]
        GenericReturnType GetPopulateNEMSISTables(int serviceID, string nextTable);
        
        /// <summary>
        /// The whole DataTable is an argument, so the request grows with the table's rows.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/FillLocalTables2", ReplyAction="http://tempuri.org/IMobileService/FillLocalTables2Response")]
        GenericReturnType FillLocalTables2(int serviceID, System.Data.DataTable tables, string deviceID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/FillLocalSqliteSchemaByVersion", ReplyAction="http://tempuri.org/IMobileService/FillLocalSqliteSchemaByVersionResponse")]
        GenericReturnType FillLocalSqliteSchemaByVersion(string deviceID, string sourceVersion);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetNemsisFieldMeta", ReplyAction="http://tempuri.org/IMobileService/GetNemsisFieldMetaResponse")]
        System.Data.DataTable GetNemsisFieldMeta();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetNemsisExportValidationData", ReplyAction="http://tempuri.org/IMobileService/GetNemsisExportValidationDataResponse")]
        System.Data.DataTable GetNemsisExportValidationData(System.Version version);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetNemsisExportBinariesData", ReplyAction="http://tempuri.org/IMobileService/GetNemsisExportBinariesDataResponse")]
        System.Data.DataTable GetNemsisExportBinariesData(System.Version version);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetMobileExportDataPath", ReplyAction="http://tempuri.org/IMobileService/GetMobileExportDataPathResponse")]
        string GetMobileExportDataPath(System.Version version);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetDocumentList", ReplyAction="http://tempuri.org/IMobileService/GetDocumentListResponse")]
        GenericReturnType GetDocumentList(int serviceID, string deviceID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetDocumentListByParent", ReplyAction="http://tempuri.org/IMobileService/GetDocumentListByParentResponse")]
        GenericReturnType GetDocumentListByParent(int serviceID, string deviceID, int parentID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetDocumentData", ReplyAction="http://tempuri.org/IMobileService/GetDocumentDataResponse")]
        GenericReturnType GetDocumentData(int documentID, string deviceID, int serviceID);
        
        /// <summary>
        /// The server computes the double result. The packet string is the only payload, so its
        /// length sets the request size.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/SpeedTest", ReplyAction="http://tempuri.org/IMobileService/SpeedTestResponse")]
        double SpeedTest(string packet);
        
        /// <summary>
        /// The chart travels as one XML string, escaped into the SOAP body; nothing on this side
        /// parses or checks it.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/UploadChart", ReplyAction="http://tempuri.org/IMobileService/UploadChartResponse")]
        GenericReturnType UploadChart(string chartXML, string deviceID, string sourceVersion);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetPRCustomResultId", ReplyAction="http://tempuri.org/IMobileService/GetPRCustomResultIdResponse")]
        decimal GetPRCustomResultId();
        
        /// <summary>
        /// FinalizeUpload64 and the 64 image upload use ulong ids, while CloseChart takes long.
        /// Moving an id between them needs a conversion, and an unchecked cast turns values above
        /// long.MaxValue into negatives.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/FinalizeUpload64", ReplyAction="http://tempuri.org/IMobileService/FinalizeUpload64Response")]
        string FinalizeUpload64(int serviceID, ulong prid);
        
        /// <summary>
        /// Username and password bytes go as arguments, in addition to the headers EndpointBehavior
        /// adds when it is attached to the endpoint.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/CloseChart", ReplyAction="http://tempuri.org/IMobileService/CloseChartResponse")]
        GenericReturnType CloseChart(string username, byte[] password, long prid, long serviceID, string deviceID);
        
        /// <summary>
        /// Takes name parts, a DateTime date of birth and an ssn string. The Kind of dob decides
        /// how the DateTime is written into the message.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetPatientDetails2", ReplyAction="http://tempuri.org/IMobileService/GetPatientDetails2Response")]
        GenericReturnType GetPatientDetails2(int serviceID, string lname, string fname, System.DateTime dob, string ssn, string deviceID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetPatientInfo2", ReplyAction="http://tempuri.org/IMobileService/GetPatientInfo2Response")]
        GenericReturnType GetPatientInfo2(int serviceID, int ptid, string deviceID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetPatientDataSet2", ReplyAction="http://tempuri.org/IMobileService/GetPatientDataSet2Response")]
        GenericReturnType GetPatientDataSet2(int serviceID, int ptid, int userID, string deviceID, string version);
        
        /// <summary>
        /// The date of service is a string rather than a DateTime, so the caller chooses its
        /// format.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/IsSubscriber", ReplyAction="http://tempuri.org/IMobileService/IsSubscriberResponse")]
        int IsSubscriber(int ptid, string dateOfService);
        
        /// <summary>
        /// Each of the four CAD operations takes the service id. All but GetCAD_Summary also take
        /// the device id, and GetCAD_Row and GetCAD_TSModified narrow to one dispID.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetCAD_Summary", ReplyAction="http://tempuri.org/IMobileService/GetCAD_SummaryResponse")]
        GenericReturnType GetCAD_Summary(int serviceID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetCAD_Mobile", ReplyAction="http://tempuri.org/IMobileService/GetCAD_MobileResponse")]
        GenericReturnType GetCAD_Mobile(string deviceID, int serviceID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetCAD_Row", ReplyAction="http://tempuri.org/IMobileService/GetCAD_RowResponse")]
        GenericReturnType GetCAD_Row(string deviceID, int serviceID, string dispID);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/GetCAD_TSModified", ReplyAction="http://tempuri.org/IMobileService/GetCAD_TSModifiedResponse")]
        GenericReturnType GetCAD_TSModified(string deviceID, int serviceID, string dispID);
        
        // The message contracts carry the ids and the table as headers and the bytes as the body.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/UploadChartImageBin", ReplyAction="http://tempuri.org/IMobileService/UploadChartImageBinResponse")]
        UploadChartImageBinResponse UploadChartImageBin(FileTransferRequest request);
        
        // The message contracts carry the ids and the table as headers and the bytes as the body.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMobileService/UploadChartImageBin64", ReplyAction="http://tempuri.org/IMobileService/UploadChartImageBin64Response")]
        UploadChartImageBin64Response UploadChartImageBin64(FileTransferRequest64 request);
    }
    
    /// <summary>
    /// Endpoints are read from the application config by name ("XMLBasedMobileComm",
    /// "MTOMBasedMobileComm"); the contract there is "MobileServer.IMobileService".
    /// </summary>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class MobileServiceClient : global::System.ServiceModel.ClientBase<IMobileService>, IMobileService, IMobileServiceClient {
        
        /// <summary>
        /// endpointConfigurationName picks the endpoint element by name from the application
        /// config, such as XMLBasedMobileComm or MTOMBasedMobileComm; if none with that name and
        /// contract exists, construction throws. Behaviors such as EndpointBehavior must be added
        /// to Endpoint before Open or the first call, because they are applied when the channel
        /// factory opens.
        /// </summary>
        public MobileServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <summary>
        /// One public method implements the member of both IMobileService and IMobileServiceClient,
        /// since both declare the same signature; the same holds for every IMobileServiceClient
        /// member in this class.
        /// </summary>
        public GenericReturnType ValidateUser(string username, string password) {
            // Channel is the typed proxy that ClientBase creates on first use, and the first call
            // through it opens the client if Open was not called. A SOAP fault comes back as a
            // FaultException, a transport failure as a CommunicationException or TimeoutException.
            // After such a failure the client may be faulted and need Abort rather than Close.
            // Every method below forwards the same way.
            return base.Channel.ValidateUser(username, password);
        }
        
        public int GetUserID(string username, byte[] password) {
            return base.Channel.GetUserID(username, password);
        }
        
        public System.Data.DataTable GetServiceList(int userID, int type) {
            // The type argument is passed as a raw int; its meaning is decided on the server.
            return base.Channel.GetServiceList(userID, type);
        }
        
        public GenericReturnType GetMobileAutomaticUpdateConfig(int serviceID, System.Version version, string platform) {
            return base.Channel.GetMobileAutomaticUpdateConfig(serviceID, version, platform);
        }
        
        public System.DateTime GetDatabaseDate() {
            // The DateTime comes back as deserialized, and its Kind follows what the server wrote.
            return base.Channel.GetDatabaseDate();
        }
        
        public System.Data.DataTable GetStateData(System.Version version, string dataSet) {
            return base.Channel.GetStateData(version, dataSet);
        }
        
        public int GetIDFromDevice(string deviceID, int serviceID) {
            return base.Channel.GetIDFromDevice(deviceID, serviceID);
        }
        
        public GenericReturnType RegisterDevice(string deviceName, string machineID, int serviceID, int userID, string OS, string version) {
            return base.Channel.RegisterDevice(deviceName, machineID, serviceID, userID, OS, version);
        }
        
        public GenericReturnType UpdateDeviceStatus(string deviceID, int serviceID, string version, int userID, int numCharts, string OS, string lastLogoutTime, string lastLoginTime) {
            return base.Channel.UpdateDeviceStatus(deviceID, serviceID, version, userID, numCharts, OS, lastLogoutTime, lastLoginTime);
        }
        
        public bool GetNemsisValidationEnabled(int serviceID) {
            return base.Channel.GetNemsisValidationEnabled(serviceID);
        }
        
        public GenericReturnType GetCensusTract(string address1, string address2, string city, string state, string zip) {
            // The five address parts go as separate strings; none are combined or checked here.
            return base.Channel.GetCensusTract(address1, address2, city, state, zip);
        }
        
        public GenericReturnType StartSqliteConfigurationUpdates(string deviceID, int serviceID, string nextScript, string timestamp) {
            return base.Channel.StartSqliteConfigurationUpdates(deviceID, serviceID, nextScript, timestamp);
        }
        
        public GenericReturnType ContinueConfigurationUpdates2(string deviceID, int serviceID, string timestamp, string version) {
            return base.Channel.ContinueConfigurationUpdates2(deviceID, serviceID, timestamp, version);
        }
        
        public GenericReturnType SubmitSupportTicket2(System.Data.DataTable supportInfo, string deviceName) {
            return base.Channel.SubmitSupportTicket2(supportInfo, deviceName);
        }
        
        public void AttachSupportDoc(int ticketID, byte[] document, string fileName) {
            base.Channel.AttachSupportDoc(ticketID, document, fileName);
        }
        
        public GenericReturnType GetPopulateTables(int serviceID, string nextTable) {
            return base.Channel.GetPopulateTables(serviceID, nextTable);
        }
        
        public GenericReturnType GetPopulateNEMSISTables(int serviceID, string nextTable) {
            return base.Channel.GetPopulateNEMSISTables(serviceID, nextTable);
        }
        
        public GenericReturnType FillLocalTables2(int serviceID, System.Data.DataTable tables, string deviceID) {
            return base.Channel.FillLocalTables2(serviceID, tables, deviceID);
        }
        
        public GenericReturnType FillLocalSqliteSchemaByVersion(string deviceID, string sourceVersion) {
            // sourceVersion is a plain string; no version comparison happens on this side.
            return base.Channel.FillLocalSqliteSchemaByVersion(deviceID, sourceVersion);
        }
        
        public System.Data.DataTable GetNemsisFieldMeta() {
            return base.Channel.GetNemsisFieldMeta();
        }
        
        public System.Data.DataTable GetNemsisExportValidationData(System.Version version) {
            return base.Channel.GetNemsisExportValidationData(version);
        }
        
        public System.Data.DataTable GetNemsisExportBinariesData(System.Version version) {
            return base.Channel.GetNemsisExportBinariesData(version);
        }
        
        public string GetMobileExportDataPath(System.Version version) {
            return base.Channel.GetMobileExportDataPath(version);
        }
        
        public GenericReturnType GetDocumentList(int serviceID, string deviceID) {
            return base.Channel.GetDocumentList(serviceID, deviceID);
        }
        
        public GenericReturnType GetDocumentListByParent(int serviceID, string deviceID, int parentID) {
            return base.Channel.GetDocumentListByParent(serviceID, deviceID, parentID);
        }
        
        public GenericReturnType GetDocumentData(int documentID, string deviceID, int serviceID) {
            return base.Channel.GetDocumentData(documentID, deviceID, serviceID);
        }
        
        public double SpeedTest(string packet) {
            return base.Channel.SpeedTest(packet);
        }
        
        public GenericReturnType UploadChart(string chartXML, string deviceID, string sourceVersion) {
            return base.Channel.UploadChart(chartXML, deviceID, sourceVersion);
        }
        
        public decimal GetPRCustomResultId() {
            // The result is a decimal, not an integer type, so a caller storing it as an id must
            // convert it.
            return base.Channel.GetPRCustomResultId();
        }
        
        public string FinalizeUpload64(int serviceID, ulong prid) {
            return base.Channel.FinalizeUpload64(serviceID, prid);
        }
        
        public GenericReturnType CloseChart(string username, byte[] password, long prid, long serviceID, string deviceID) {
            // The password bytes are passed exactly as given; this layer does no hashing or
            // encoding.
            return base.Channel.CloseChart(username, password, prid, serviceID, deviceID);
        }
        
        public GenericReturnType GetPatientDetails2(int serviceID, string lname, string fname, System.DateTime dob, string ssn, string deviceID) {
            return base.Channel.GetPatientDetails2(serviceID, lname, fname, dob, ssn, deviceID);
        }
        
        public GenericReturnType GetPatientInfo2(int serviceID, int ptid, string deviceID) {
            return base.Channel.GetPatientInfo2(serviceID, ptid, deviceID);
        }
        
        public GenericReturnType GetPatientDataSet2(int serviceID, int ptid, int userID, string deviceID, string version) {
            return base.Channel.GetPatientDataSet2(serviceID, ptid, userID, deviceID, version);
        }
        
        public int IsSubscriber(int ptid, string dateOfService) {
            return base.Channel.IsSubscriber(ptid, dateOfService);
        }
        
        public GenericReturnType GetCAD_Summary(int serviceID) {
            return base.Channel.GetCAD_Summary(serviceID);
        }
        
        public GenericReturnType GetCAD_Mobile(string deviceID, int serviceID) {
            return base.Channel.GetCAD_Mobile(deviceID, serviceID);
        }
        
        public GenericReturnType GetCAD_Row(string deviceID, int serviceID, string dispID) {
            return base.Channel.GetCAD_Row(deviceID, serviceID, dispID);
        }
        
        public GenericReturnType GetCAD_TSModified(string deviceID, int serviceID, string dispID) {
            return base.Channel.GetCAD_TSModified(deviceID, serviceID, dispID);
        }
        
        /// <summary>
        /// UploadChartImageBin is implemented explicitly, so it is reachable only through an
        /// IMobileService reference, and EditorBrowsable Advanced hides it from default completion
        /// lists. The request object carries the ids and table as headers and the bytes as the
        /// body.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        UploadChartImageBinResponse IMobileService.UploadChartImageBin(FileTransferRequest request) {
            return base.Channel.UploadChartImageBin(request);
        }
        
        /// <summary>
        /// The 64 variant is also explicit; the public UploadChartImageBin64 overload below is the
        /// usual way in, and it calls this one.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        UploadChartImageBin64Response IMobileService.UploadChartImageBin64(FileTransferRequest64 request) {
            return base.Channel.UploadChartImageBin64(request);
        }
        
        /// <summary>
        /// Builds a FileTransferRequest64 from loose arguments and sends it, so callers need not
        /// construct the message contract. Data64 is held whole in memory and sent as the message
        /// body, while tableData64 and the ids go as headers.
        /// </summary>
        public void UploadChartImageBin64(string UTCOffSet64, string deviceID64, string imageColumnName64, ulong newPRID64, ulong origPRID64, System.Data.DataTable tableData64, byte[] Data64) {
            // Each field is copied one-to-one, so a new member added to FileTransferRequest64
            // would stay at its default unless it is set here.
            FileTransferRequest64 inValue = new FileTransferRequest64();
            inValue.UTCOffSet64 = UTCOffSet64;
            inValue.deviceID64 = deviceID64;
            inValue.imageColumnName64 = imageColumnName64;
            inValue.newPRID64 = newPRID64;
            inValue.origPRID64 = origPRID64;
            inValue.tableData64 = tableData64;
            inValue.Data64 = Data64;
            // The cast is needed because the message-contract method is implemented explicitly and
            // has no public name on the class; it sends over the same Channel.
            UploadChartImageBin64Response retVal = ((IMobileService)(this)).UploadChartImageBin64(inValue);
        }
    }
}
