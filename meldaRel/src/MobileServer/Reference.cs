/*
 * Defines the message and data contracts for a WCF service client. Two wrapped request messages
 * each carry a byte array as their only body member and their identifying metadata, including a
 * DataTable, as separate SOAP headers: one uses int ids and the other ulong ids with suffixed
 * names. Two response messages have no members, so the replies carry an empty body.
 * GenericReturnType is a serializable data contract with a status code, a status message and a
 * string or XML payload, and it raises change notifications when a property is set. Callers fill a
 * request through its full constructor, while the serializer creates instances through the
 * parameterless constructors and then sets fields or properties.
 */
namespace meldaRel.MobileServer {
    using System.Data;


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    [global::System.ServiceModel.MessageContractAttribute(WrapperName="FileTransferRequest", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class FileTransferRequest {
        
        /// <summary>
        /// Each MessageHeader field travels as its own SOAP header element outside the body, so
        /// these values can be read without reading the byte payload.
        /// </summary>
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string UTCOffSet;
        
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string deviceID;
        
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string imageColumnName;
        
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public int newPRID;
        
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public int origPRID;
        
        /// <summary>
        /// A whole DataTable is sent as a header, so its rows and schema travel next to the binary
        /// body rather than inside it.
        /// </summary>
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public System.Data.DataTable tableData;
        
        /// <summary>
        /// Data is the only body member, so with Order 0 the wrapped body holds just this byte
        /// array.
        /// </summary>
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public byte[] Data;
        
        /// <summary>
        /// The serializer needs this parameterless constructor to create the message before it sets
        /// the fields.
        /// </summary>
        public FileTransferRequest() {
        }
        
        /// <summary>
        /// Copies each argument into the field of the same name without validation, so null
        /// strings, a null table or a null array pass through unchanged.
        /// </summary>
        public FileTransferRequest(string UTCOffSet, string deviceID, string imageColumnName, int newPRID, int origPRID, System.Data.DataTable tableData, byte[] Data) {
            this.UTCOffSet = UTCOffSet;
            this.deviceID = deviceID;
            this.imageColumnName = imageColumnName;
            this.newPRID = newPRID;
            this.origPRID = origPRID;
            this.tableData = tableData;
            this.Data = Data;
        }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    [global::System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class UploadChartImageBinResponse {
        
        /// <summary>
        /// An unwrapped contract with no members gives an empty reply body, so a successful call
        /// only confirms that the operation finished.
        /// </summary>
        public UploadChartImageBinResponse() {
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    [global::System.ServiceModel.MessageContractAttribute(WrapperName="FileTransferRequest64", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class FileTransferRequest64 {
        
        /// <summary>
        /// The 64 suffix changes every header and body element name, so this message is not
        /// interchangeable on the wire with FileTransferRequest even though the fields match.
        /// </summary>
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string UTCOffSet64;
        
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string deviceID64;
        
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string imageColumnName64;
        
        /// <summary>
        /// The ids are ulong here rather than int, so they can exceed 2,147,483,647 but cannot be
        /// negative.
        /// </summary>
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public ulong newPRID64;
        
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public ulong origPRID64;
        
        [global::System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public System.Data.DataTable tableData64;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public byte[] Data64;
        
        public FileTransferRequest64() {
        }
        
        public FileTransferRequest64(string UTCOffSet64, string deviceID64, string imageColumnName64, ulong newPRID64, ulong origPRID64, System.Data.DataTable tableData64, byte[] Data64) {
            this.UTCOffSet64 = UTCOffSet64;
            this.deviceID64 = deviceID64;
            this.imageColumnName64 = imageColumnName64;
            this.newPRID64 = newPRID64;
            this.origPRID64 = origPRID64;
            this.tableData64 = tableData64;
            this.Data64 = Data64;
        }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    [global::System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class UploadChartImageBin64Response {
        
        /// <summary>
        /// Has an empty body like UploadChartImageBinResponse, but is a separate type so each
        /// operation has its own reply contract.
        /// </summary>
        public UploadChartImageBin64Response() {
        }
    }
}
namespace meldaRel.MobileServer {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="GenericReturnType", Namespace="http://schemas.datacontract.org/2004/07/meldaRelServer")]
    public partial class GenericReturnType : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Holds members received from a newer contract version so they can be sent back unchanged
        /// through IExtensibleDataObject; NonSerialized keeps it out of binary serialization.
        /// </summary>
        [global::System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// OptionalField lets binary deserialization succeed when an older payload lacks this
        /// field, leaving it at its default.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalField()]
        private string ReturnDataField;

        [global::System.Runtime.Serialization.OptionalField()]
        private System.Xml.Linq.XElement ReturnDataXMLField;
        
        [global::System.Runtime.Serialization.OptionalField()]
        private int StatusCodeField;
        
        [global::System.Runtime.Serialization.OptionalField()]
        private string StatusMessageField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// DataMember is placed on the property rather than the field, so the wire name is
        /// ReturnData.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string ReturnData {
            get {
                return this.ReturnDataField;
            }
            set {
                // The comparison is by reference, not by string value, so assigning an equal but
                // distinct string instance still stores it and raises PropertyChanged.
                if ((object.ReferenceEquals(this.ReturnDataField, value) != true)) {
                    this.ReturnDataField = value;
                    this.RaisePropertyChanged("ReturnData");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Xml.Linq.XElement ReturnDataXML {
            get {
                return this.ReturnDataXMLField;
            }
            set {
                if ((object.ReferenceEquals(this.ReturnDataXMLField, value) != true)) {
                    this.ReturnDataXMLField = value;
                    this.RaisePropertyChanged("ReturnDataXML");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int StatusCode {
            get {
                return this.StatusCodeField;
            }
            set {
                // The int comparison is by value, so setting StatusCode to 5 twice raises the
                // event only once.
                if ((this.StatusCodeField.Equals(value) != true)) {
                    this.StatusCodeField = value;
                    this.RaisePropertyChanged("StatusCode");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string StatusMessage {
            get {
                return this.StatusMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.StatusMessageField, value) != true)) {
                    this.StatusMessageField = value;
                    this.RaisePropertyChanged("StatusMessage");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA1822:MarkMembersAsStatic", Justification="This class is used as a serializable DTO. It must have instance members as serialization frameworks currently require them.")]
        protected void RaisePropertyChanged(string propertyName) {
            // The handler is copied into a local before the null check, so a subscriber removed on
            // another thread between the check and the call cannot cause a NullReferenceException.
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
