/*
 * Wraps calls to a remote mobile service so that each operation gets a fresh client from the
 * injected factory, carries a token header, and is opened, called and then closed or aborted. Each
 * operation builds its client through CreateMobileServiceClientWithHeaders, which asks GetToken
 * for the cached token. GetToken reuses the static TokenData until it nears expiry and otherwise
 * signs in through GenerateNewToken on a separate token client. Because TokenData is static, all
 * instances share one cached token, and a 401 from any operation replaces it for all of them
 * through RenewToken. Every operation except UpdateDeviceStatus retries once after a 401 and turns
 * any non-zero status into a ComConfigurationException.
 */
using meldaRel.MobileServer;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;

namespace meldaRel
{
    public class MobileServerService
    {
        /// <summary>
        /// Holds the token text and its expiry in UTC. A null Expiration means the expiry was
        /// missing or could not be parsed, and IsExpired then treats the token as never expiring.
        /// </summary>
        private class TokenInfo
        {
            public string Token { get; set; }
            public DateTime? Expiration { get; set; }
        }

        /// <summary>
        /// Endpoint configuration name passed to the factory for every operation client; the token
        /// client ignores it and uses the factory's own fixed endpoint.
        /// </summary>
        private string _endpointConfigurationName;
        /// <summary>
        /// The user name and password are sent to ValidateUser whenever a token is generated, and
        /// they also go into each EndpointBehavior attached to an operation client.
        /// </summary>
        private string _username;
        private string _spassword;
        private IMobileServiceClientFactory mobileServiceClientFactory;
        /// <summary>
        /// Static, so the cached token is shared across all instances and kept between calls. It is
        /// replaced whole, never changed in place: by GetToken when it is missing or near expiry,
        /// and by RenewToken after a 401.
        /// </summary>
        private static TokenInfo TokenData { get; set; }

        /// <summary>
        /// Only stores its arguments; no client is created and no token is fetched until the first
        /// operation runs.
        /// </summary>
        internal MobileServerService(string endpointConfigurationName,string username,string spassword, IMobileServiceClientFactory mobileServiceClientFactory)
        {
            _endpointConfigurationName = endpointConfigurationName;
            _username = username;
            _spassword = spassword;
            this.mobileServiceClientFactory = mobileServiceClientFactory;
        }

        /// <summary>
        /// Every failure here is replaced by a fixed user-facing message, with the original kept as
        /// the inner exception. This includes the non-success status thrown inside the try. The 401
        /// test compares against CloseChartResponseType values rather than the numeric codes the
        /// other operations use.
        /// </summary>
        internal GenericReturnType CloseChart(string username, byte[] password, long prid, long serviceId, string deviceId)
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new GenericReturnType();
            try
            {
                // The client must be opened before the call. Close runs only on the success path,
                // and Abort runs on every failure.
                mobileService.Open();
                retValue = mobileService.CloseChart(username, password, prid, serviceId, deviceId);

                // There is only one retry: if the repeated call also reports Unauthorized, the
                // success check below throws.
                if (retValue.StatusCode == CloseChartResponseType.Unauthorized)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.CloseChart(username, password, prid, serviceId, deviceId);
                }

                if (retValue.StatusCode != CloseChartResponseType.Success)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }

                mobileService.Close();
                return retValue;
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException("Uploading the chart was unsuccessful, please retry or contact support.", ex);
            }
        }

        /// <summary>
        /// Follows the same open, call, retry-once-on-401 and status-check flow as the others. The
        /// catch rethrows the caught exception itself without wrapping it, so callers get either
        /// the ComConfigurationException carrying the status message or whatever the client call
        /// raised.
        /// </summary>
        internal GenericReturnType GetPatientDetails2(int serviceID, string lname, string fname, DateTime dob, string ssn, string deviceID)
        {
            var mobileService = CreateMobileServiceClientWithHeaders();

            GenericReturnType retValue = new GenericReturnType();

            try
            {
                mobileService.Open();

                retValue = mobileService.GetPatientDetails2(serviceID, lname, fname, dob, ssn, deviceID);
                // A 401 triggers one token renewal and one repeat of the call; 0 is the only code
                // the check below accepts as success.
                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.GetPatientDetails2(serviceID, lname, fname, dob, ssn, deviceID);
                }

                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }

                mobileService.Close();
               
              

            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw ex;
            }

            return retValue;

        }

        internal GenericReturnType GetPatientInfo2(int serviceID, int ptid, string deviceID)
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new GenericReturnType();

            try
            {
                mobileService.Open();
                retValue = mobileService.GetPatientInfo2( serviceID,  ptid,  deviceID);
                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue =  mobileService.GetPatientInfo2(serviceID, ptid, deviceID);
                }

                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }
                mobileService.Close();
               
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                // Only the message survives the wrapping, so a status failure thrown above reaches
                // the caller as the server's StatusMessage text with no inner exception. The
                // methods below wrap the same way.
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// DLLversion defaults to an empty string and is passed unchanged to both the first call
        /// and the retry.
        /// </summary>
        internal GenericReturnType GetPatientDataSet2(int serviceID, int ptid, int userID, string deviceID,string DLLversion = "")
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new GenericReturnType();

            try
            {
                mobileService.Open();
                retValue = mobileService.GetPatientDataSet2( serviceID,  ptid,  userID, deviceID, DLLversion);

                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.GetPatientDataSet2(serviceID, ptid, userID, deviceID, DLLversion);

                }
                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }
                mobileService.Close();
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// sourceVersion defaults to "4.0" here, and the same value is reused on the retry.
        /// </summary>
        internal GenericReturnType FillLocalSqliteSchemaByVersion(string deviceID, string sourceVersion = "4.0")
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new GenericReturnType();

            try
            {
                mobileService.Open();
                retValue = mobileService.FillLocalSqliteSchemaByVersion(deviceID, sourceVersion);

                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.FillLocalSqliteSchemaByVersion(deviceID, sourceVersion);
                }
                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }
                mobileService.Close();
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// The chart travels as an XML string; sourceVersion defaults to "3.0", unlike the schema
        /// request above.
        /// </summary>
        internal GenericReturnType UploadChart(string chartXML, string deviceID, string sourceVersion = "3.0")
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new GenericReturnType();

            try
            {
                mobileService.Open();
                retValue = mobileService.UploadChart(chartXML, deviceID, sourceVersion);

                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.UploadChart( chartXML,  deviceID,  sourceVersion);
                }

                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }
                mobileService.Close();
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// The server's result is discarded, so there is no 401 retry and no status check. Only
        /// exceptions from opening, calling or closing the client reach the caller, wrapped with
        /// their message.
        /// </summary>
        internal void UpdateDeviceStatus(string deviceID, int serviceID, string version, int userID, int numCharts, string OS, string lastLogoutTime, string lastLoginTime)
        {
            var mobileService = CreateMobileServiceClientWithHeaders();

            try
            { 
                mobileService.Open();
                mobileService.UpdateDeviceStatus(deviceID, serviceID, version, userID, numCharts, OS, lastLogoutTime, lastLoginTime);
                mobileService.Close();
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }
          
        }

        /// <summary>
        /// Forwards the table and device name to SubmitSupportTicket2 on the client, and repeats
        /// that call once after a 401.
        /// </summary>
        internal GenericReturnType SubmitSupportTicket(DataTable dtSupportInfo, string deviceName)
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new GenericReturnType();

            try
            {
                mobileService.Open();
                retValue = mobileService.SubmitSupportTicket2(dtSupportInfo, deviceName);

                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.SubmitSupportTicket2(dtSupportInfo, deviceName);
                }
                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }
                mobileService.Close();
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        internal GenericReturnType GetCAD_Summary(int serviceID)
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new meldaRel.MobileServer.GenericReturnType();

            try
            {
                mobileService.Open();
              
                retValue = mobileService.GetCAD_Summary(serviceID);
                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.GetCAD_Summary(serviceID);
                }

                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }

                mobileService.Close();
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        internal GenericReturnType GetCAD_Mobile(string deviceID, int serviceID)
        {
            var mobileService =  CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new meldaRel.MobileServer.GenericReturnType();

            try
            {
                mobileService.Open();
               
               retValue = mobileService.GetCAD_Mobile(deviceID,serviceID);
               
                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.GetCAD_Mobile(deviceID, serviceID);
                }

                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }

                mobileService.Close();
               
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        internal GenericReturnType GetCAD_Row(string deviceID, int serviceID, string dispID)
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new GenericReturnType();

            try
            {
                mobileService.Open();
                retValue = mobileService.GetCAD_Row(deviceID, serviceID,dispID);
                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.GetCAD_Row(deviceID, serviceID, dispID);
                }
                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }
                mobileService.Close();
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// Takes the same arguments and follows the same flow as GetCAD_Row, but calls
        /// GetCAD_TSModified on the client.
        /// </summary>
        internal GenericReturnType GetCAD_TSModified(string deviceID, int serviceID, string dispID)
        {
            var mobileService = CreateMobileServiceClientWithHeaders();
            GenericReturnType retValue = new meldaRel.MobileServer.GenericReturnType();

            try
            {
                mobileService.Open();
                retValue = mobileService.GetCAD_TSModified(deviceID, serviceID, dispID);

                if (retValue.StatusCode == 401)
                {
                    RenewToken(mobileService);
                    retValue = mobileService.GetCAD_TSModified(deviceID, serviceID, dispID);
                }
                if (retValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(retValue.StatusMessage);
                }
                mobileService.Close();
            }
            catch (Exception ex)
            {
                mobileService.Abort();
                throw new ComConfigurationException(ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// Builds a client for the configured endpoint and attaches the token header behavior to
        /// it. If the client, its endpoint or its behavior collection is null, the client is
        /// returned without a header and no token is fetched.
        /// </summary>
        private IMobileServiceClient CreateMobileServiceClientWithHeaders()
        {
            var mobileServiceClient = this.mobileServiceClientFactory.CreateMobileServiceClient(this._endpointConfigurationName);

            // The header behavior is added only once per endpoint.
            if (!EndpointBehaviorsIsNull(mobileServiceClient) && !mobileServiceClient.Endpoint.EndpointBehaviors.Contains(typeof(EndpointBehavior)))
            { 
                // GetToken runs here, so the first operation, and the first one after the cached
                // token nears expiry, makes a sign-in call on the token client before the
                // operation's own client is opened.
                mobileServiceClient.Endpoint.EndpointBehaviors.Add(new EndpointBehavior(this.GetToken(), this._username, this._spassword));
            }

            return mobileServiceClient;
        }

        /// <summary>
        /// The null-conditional chain yields true when the client, its Endpoint or its
        /// EndpointBehaviors is null.
        /// </summary>
        private bool EndpointBehaviorsIsNull(IMobileServiceClient client)
        {
            return client?.Endpoint?.EndpointBehaviors == null;
        }
        /// <summary>
        /// Returns the cached token, generating a new one when none is cached or IsExpired reports
        /// it due. A token with no expiry is reused until a 401 makes RenewToken replace it.
        /// </summary>
        public string GetToken()
        {
            if (TokenData == null || IsExpired(TokenData.Expiration))
            {
                TokenData = GenerateNewToken();
            }

            return TokenData.Token;
        }

        /// <summary>
        /// A missing expiry counts as not expired. Otherwise the token is treated as expired two
        /// minutes early: with an expiry of 10:00 UTC, this returns true from 09:58:00 UTC onward,
        /// because Compare returns 0 at exactly that instant.
        /// </summary>
        private bool IsExpired(DateTime? expirationTime)
        {
            if (!expirationTime.HasValue)
            {
                return false;
            }
            // Both sides of the comparison are in UTC, because the parsed expiry is converted with
            // ToUniversalTime.
            var currentTime = GetUTCTime();
            var revisedExpirationTime = expirationTime.Value.AddMinutes(-2);
            return DateTime.Compare(currentTime, revisedExpirationTime) >= 0;
        }

        private DateTime GetUTCTime()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Reads the Token and optional ExpiryDate child elements of the sign-in result. A null
        /// document or a missing Token element throws, while a missing or unparseable ExpiryDate
        /// leaves Expiration null.
        /// </summary>
        private static TokenInfo GetTokenInfoFromXElement(XElement xml)
        {
            if (xml == null || xml.Element(XName.Get("Token")) == null)
            {
                throw new ComConfigurationException("Server validation error, please contact your administrator");
            }

            string token = xml.Element(XName.Get("Token")).Value;
            DateTime? expiryDate = null;

            if (xml.Element(XName.Get("ExpiryDate")) != null)
            {
                try
                {
                    // "O" is the round-trip format, so the text must match it exactly. The parsed
                    // value is converted to UTC so it can be compared with DateTime.UtcNow.
                    expiryDate = DateTime.ParseExact(xml.Element(XName.Get("ExpiryDate")).Value, "O", CultureInfo.InvariantCulture).ToUniversalTime();
                }
                catch (Exception)
                {
                    //ignore exception if expiry date can not get parsed
                }
            }

            return new TokenInfo()
            {
                Token = token,
                Expiration = expiryDate
            };
        }

        /// <summary>
        /// After a 401: signs in again, caches the new token and puts it in the header of the
        /// client that is about to retry.
        /// </summary>
        private void RenewToken(IMobileServiceClient client)
        {
            // Replaces the shared token even if it was not near expiry, so other instances also
            // pick up the new one on their next GetToken.
            TokenData = GenerateNewToken();
            // Only a client that already carries an EndpointBehavior gets the new token. A client
            // built without one repeats its call with no token header.
            var behaviors = client.Endpoint?.EndpointBehaviors;
            if (behaviors != null && behaviors.Contains(typeof(EndpointBehavior)))
                ((EndpointBehavior)behaviors[typeof(EndpointBehavior)]).Token = TokenData.Token;
        }

        /// <summary>
        /// Signs in with the stored user name and password on the separate token endpoint.
        /// </summary>
        private TokenInfo GenerateNewToken()
        {
            // Uses the factory's dedicated token client instead of the configured endpoint, and
            // attaches no EndpointBehavior to it.
            var client = this.mobileServiceClientFactory.CreateMobileServiceClientForToken();
            try
            {
                client.Open();
                var result = client.ValidateUser(this._username, this._spassword);
                // A non-zero status is thrown inside the try, so the catch below catches it,
                // aborts the client and rewraps the message.
                if (result.StatusCode != 0)
                {
                    throw new ComConfigurationException(result.StatusMessage);
                }
                client.Close();
                // Parsing happens after Close, but a parse failure still lands in the catch and is
                // rewrapped with its message.
                return GetTokenInfoFromXElement(result.ReturnDataXML);
            }
            catch(Exception ex)
            {
                client.Abort();
                throw new ComConfigurationException(ex.Message);
            }
        }
    }
}
