/*
 * Sends one HTTP request with HttpWebRequest, using the endpoint, verb, content type and body held
 * in its properties, and returns the response body as text. The constructor defaults to a GET of
 * "text/xml" with an empty body, so callers set EndPoint and whatever else they need before
 * calling MakeRequest.
 */
using System.IO;
using System.Net;
using System.Text;

namespace EMSWindowsCommon
{
    public enum HttpVerb
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE
    }

    public class RestClient
    {
        public string EndPoint { get; set; }
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }

        public RestClient()
        {
            EndPoint = string.Empty;
            Method = HttpVerb.GET;
            ContentType = "text/xml";
            PostData = string.Empty;
        }

        /// <summary>
        /// Sends PostData (with any verb but GET) to EndPoint and returns the response body.
        /// A status other than 2xx throws WebException.
        /// </summary>
        public string MakeRequest()
        {
            var request = (HttpWebRequest)WebRequest.Create(EndPoint);
            request.Method = Method.ToString();
            request.ContentType = ContentType;

            // GET gets no body at all, since HttpWebRequest does not accept a request body for
            // GET.
            if (Method != HttpVerb.GET)
            {
                // A null PostData is sent as an empty body with ContentLength 0.
                byte[] bytes = Encoding.UTF8.GetBytes(PostData ?? string.Empty);
                request.ContentLength = bytes.Length;
                using (Stream body = request.GetRequestStream())
                    body.Write(bytes, 0, bytes.Length);
            }

            // The response and the reader are disposed after reading, which releases the
            // connection.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
