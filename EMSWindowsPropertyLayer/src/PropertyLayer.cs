/*
 * Declares plain data-carrier classes with auto-properties and almost no logic, so they can be
 * filled, bound and passed between layers. Search filters nest as PatientSearchCriteria holding
 * one Criteria, and PatientRsp wraps a list of Patient rows. Patient uses System.ComponentModel
 * attributes to decide which of its properties appear, and under what captions, in components that
 * read properties through TypeDescriptor. The remaining classes bundle request, response, error,
 * file and device details as strings, flags and counts, with no shared state and no required call
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace EMSWindowsPropertyLayer
{
    public class AllFilesOnDisk
    {
        public string FileName { get; set; }
        public string Date { get; set; }
        public string Version { get; set; }
    }
    /// <summary>
    /// Holds one name/value pair, both kept as strings, so any typed value must be converted by the
    /// caller.
    /// </summary>
    public class DatabaseParam
    {
        public string ParameterName { get; set; }
        public string ParameterValue { get; set; }
        /// <summary>
        /// This is the only constructor, so the class has no parameterless constructor and every
        /// instance is created with both values supplied.
        /// </summary>
        public DatabaseParam(string paramName, string paramValue)
        {
            this.ParameterName = paramName;
            this.ParameterValue = paramValue;
        }
    }
    /// <summary>
    /// Both counts are nullable, so "not reported" stays null and is distinct from a reported count
    /// of zero.
    /// </summary>
    public class ERChatMessage
    {
        public int? UnreadMsgCnt { get; set; }
        public int? TotalMsgCnt { get; set; }
    }

    /// <summary>
    /// Wraps a single Criteria, which stays null until assigned.
    /// </summary>
    public class PatientSearchCriteria
    {
       public Criteria Criteria { get; set; }
    }
    /// <summary>
    /// Every filter is either a string or a nullable value type, so an unset filter reads as null
    /// instead of a default such as 0 or DateTimeOffset.MinValue.
    /// </summary>
    public class Criteria
    {
       public DateTimeOffset? DateFrom { get; set; }
        public DateTimeOffset? DateTo { get; set; }
        public string ServiceName { get; set; }
        public string UnitName { get; set; }
        public int? ServiceID { get; set; }
        public int? UnitID { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public string SSN { get; set; }
        public long? PRID { get; set; }
        public string AccountNumber { get; set; }
        public string MRN { get; set; }
        public int? AgeYears { get; set; }
        public string Gender { get; set; }
        public string ChiefComplaint { get; set; }
    }
    public class Patient 
    {
        /// <summary>
        /// A single space gives the checkbox column a header that is visually blank while the
        /// property stays visible.
        /// </summary>
        [DisplayName(" ")]
        public bool IsChecked { get; set; }
        [Browsable(false)]
        public DateTimeOffset? DtExpected { get; set; }
        /// <summary>
        /// Hidden despite having a caption, because Browsable(false) excludes the property whatever
        /// its DisplayName.
        /// </summary>
        [Browsable(false)]
        [DisplayName("Date & ETA")]
        public string DtExpected_Converted { get; set; }
        [Browsable(false)]
        public string ETE { get; set; }
        [Browsable(false)]
        public DateTimeOffset? DtArrived { get; set; }
        /// <summary>
        /// The visible text form of DtArrived; the two are separate properties, so changing one
        /// does not update the other.
        /// </summary>
        [DisplayName("Date & Time Arrived")]
        public string DtArrived_Converted { get; set; }
        [DisplayName("Ambulance Service")]
        public string ServiceName { get; set; }
        [DisplayName("Unit Name")]
        public string UnitName { get; set; }
        [Browsable(false)]
        [DisplayName("Last Name")]
        public string LastName { get; set; }
        [Browsable(false)]
        [DisplayName("First Name")]
        public string FirstName { get; set; }
        [DisplayName("Patient Name")]
        public string PatientName { get; set; }
        /// <summary>
        /// Non-nullable, so a Patient that was never assigned an ID shows 0.
        /// </summary>
        [DisplayName("EMS Patient ID")]
        public long ID { get; set; }
        [Browsable(false)]
        public DateTimeOffset? DtErAck { get; set; }
        [DisplayName("Hospital Account Number")]
        public string HospAccountNumber { get; set; }
        /// <summary>
        /// The numeric age is hidden, and AgeWithType below is the age column that is shown.
        /// </summary>
        [Browsable(false)]
        [DisplayName("OnlyAge")]
        public int? Age { get; set; }
        public string AgeType { get; set; }
        [DisplayName("Age")]
        public string AgeWithType { get; set; }
        [DisplayName("Sex")]
        public string Gender { get; set; }
        [DisplayName("Medical Category")]
        public string MedCategoryName { get; set; }
        public string Room { get; set; }
        [DisplayName("Notifications")]
        [Browsable(false)]
        public int? Notifications { get; set; }
        [Browsable(false)]
        [DisplayName("UnreadMessageCount")]
        public int? UnreadMessageCount { get; set; }
        [Browsable(false)]
        [DisplayName("UnreadMobileMessageCount")]
        public int? UnreadMobileMessageCount { get; set; }
        [Browsable(false)]
        [DisplayName("MessageCount")]
        public int? MessageCount { get; set; }
        [Browsable(false)]
        [DisplayName("NoteCount")]
        public int? NoteCount { get; set; }
        [Browsable(false)]
        [DisplayName("ActivityCount")]
        public int? ActivityCount { get; set; }
        [Browsable(false)]
        public string Source { get; set; }
        [Browsable(false)]
        public DateTimeOffset? DtDispatch { get; set; }
        [Browsable(false)]
        public DateTimeOffset? DtExpArrDisp { get; set; }
        /// <summary>
        /// Unlike the nullable counts above, this is a plain int, so an unset priority is 0.
        /// </summary>
        [Browsable(false)]
        public int ExpArrDispPriority { get; set; }
    }
    public class PatientRsp
    {
        /// <summary>
        /// The lower-case name is kept as it stands; a serializer that maps members by name would
        /// expect a member called value, so renaming it changes the expected shape.
        /// </summary>
        public List<Patient> value { get; set; }
    }
    public class ExceptionMessage
    {
        public string MethodName { get; set; }
        public string ProjectName { get; set; }
        public string CustomMessage { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string InnerException { get; set; }
        public bool Status { get; set; }
        public string Response { get; set; }
        public string DeviceId { get; set; }
        public string ServiceId { get; set; }
        public bool IsProcessRunning { get; set; }
        /// <summary>
        /// Maps a file name to its bytes; a Dictionary cannot hold the same key twice, so Add
        /// throws on a repeated name, while the indexer overwrites the earlier entry.
        /// </summary>
        public Dictionary<string, byte[]> FileNByteList { get; set; }
        public string NewPRID { get; set; }
    }
    public class FileInformation
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }
    /// <summary>
    /// Unlike the dictionary in ExceptionMessage, this list keeps insertion order and allows two
    /// entries with the same Name.
    /// </summary>
    public class FilesList
    {
        public List<FileInformation> FileInformation { get; set; }
    }
    public class HubService
    {
        /// <summary>
        /// A public field, not a property, so code that reflects only over properties, including
        /// TypeDescriptor-based binding, does not see it.
        /// </summary>
        public FilesList FileNByteList;
        public string MethodName { get; set; }
        public string GUID { get; set; }
        public string UserName { get; set; }
        public string DeviceId { get; set; }
        public string ServiceId { get; set; }
        public string Response { get; set; }
        public string InputParam { get; set; }
        public bool Status { get; set; }
        public string ReqAction { get; set; }
        public string ReqActionDesc { get; set; }
        public string Message { get; set; }
        public string MessageParam { get; set; }
        public string NewPRID { get; set; }
        public string PatientName { get; set; }
        public string ChartId { get; set; }
        public string AdminResponse { get; set; }
        public string OpenChartId { get; set; }
        public string CurrChartId { get; set; }
        public string CurrOpenProcessedChartId { get; set; }
        public string CurrTotalProcessedChartId { get; set; }
        /// <summary>
        /// The three chart arrays stay null until assigned and are not initialized to empty arrays.
        /// </summary>
        public string[] OpenChartList { get; set; }
        public string ChartUploadId { get; set; }
        public string[] TotalChartList { get; set; }
        public string[] ProcessedChartList { get; set; }
        public string FailedChartId { get; set; }
        public string GetLoginUsername { get; set; }
        public string GetLoginDate { get; set; }
        public string GetLogoutUsername { get; set; }
        public string GetLogoutDate { get; set; }
        public string ConnectionID { get; set; }
        public string GetLastLogoutUserId { get; set; }
        public string GetLastLogInDate { get; set; }
        public string GetLastLogoutDate { get; set; }
        /// <summary>
        /// A plain int among string fields, so an unset user id is 0 rather than null.
        /// </summary>
        public int GetCurrLoginUserId { get; set; }
        public string Data { get; set; }
        public bool FromMobAdm { get; set; }
    }

    public class NotificationResponse
    {
        public string Response { get; set; }
        public string UserName { get; set; }
        public string GUID { get; set; }
        public string ResponseDesc { get; set; }
        public string ChartID { get; set; }
        public string Request { get; set; }
        public string RequestDesc { get; set; }
    }

    public class SendMessage
    {
        public string MethodName { get; set; }
        public string GUID { get; set; }
        public string UserName { get; set; }
        public string DeviceId { get; set; }
        public string ServiceId { get; set; }
        public string Response { get; set; }
        public string InputParam { get; set; }
        public bool Status { get; set; }
        public string ReqAction { get; set; }
        public string ReqActionDesc { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Every setting, including the yes/no ones such as MADatabaseIsExists, is carried as a string,
    /// so callers must parse values such as port numbers themselves.
    /// </summary>
    public class SendConfigDetails
    {
        public string ID { get; set; }
        public string DeviceID { get; set; }
        public string ServiceID { get; set; }
        public string UserName { get; set; }
        public string WSSelfHostSignalRPath { get; set; }
        public string MASelfHostSignalRPath { get; set; }
        public string WSPortNo { get; set; }
        public string MAPortNo { get; set; }
        public string WSDatabasePath { get; set; }
        public string MADatabasePath { get; set; }
        public string MADatabaseIsExists { get; set; }
        public string IsWSCommunicatingWithDatabase { get; set; }
        public string ErrorMessage { get; set; }
        public string LastCodeSyncTime { get; set; }
    }

    public class SynDeviceDetailAPI
    {
        public string LAST_OS { get; set; }
        public string LAST_VERSION { get; set; }
        /// <summary>
        /// These two ids are non-nullable and default to 0, while the login and logout times are
        /// nullable and default to null.
        /// </summary>
        public int LAST_SERVICE { get; set; }
        public int LAST_USER { get; set; }
        public DateTimeOffset? LAST_LOGIN { get; set; }
        public DateTimeOffset? LAST_LOGOUT { get; set; }
        public int NUMBER_OF_CHARTS_ON_DEVICE { get; set; }
    }

    public class SynUsersDetails
    {
        public string Response { get; set; }
        public int? USER_ID { get; set; }
        public DateTimeOffset? LOGIN_DATE { get; set; }
        public DateTimeOffset? LOGOUT_DATE { get; set; }
        public int? LOGGED_IN { get; set; }
    }

    /// <summary>
    /// Active is nullable but NoOfCharts is not, so a missing chart count reads as 0, not as
    /// unknown.
    /// </summary>
    public class Device
    {
        public string DeviceID { get; set; }
        public int? Active { get; set; }
        public int NoOfCharts { get; set; }
        /// <summary>
        /// A System.Version, so it is compared component by component (for example 2.10 is greater
        /// than 2.9), unlike the string versions in the other classes.
        /// </summary>
        public Version WSversion { get; set; }
        public string CurrentLogin { get; set; }
    }
}
