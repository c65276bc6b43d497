using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ALVORIA.BlobManagement
{
    using System;
    using System.Collections.Generic;
    using ALVORIA.PluginBase;

    //https://social.technet.microsoft.com/wiki/contents/articles/36458.using-raw-http-to-access-azure-blob-storage.aspx
    public class AzureBlobConnectionREST
    {
        /// <summary>
        /// Base class for storage REST calls. The second constructor argument is stored as the SAS
        /// key and added to request URIs.
        /// </summary>
        public delegate void RetryDelegate();
        public delegate T RetryDelegate<out T>();

        public delegate void TraceDelegate(string inMethod, string inMessage);
        public event TraceDelegate OnTrace;

        private string _lastExceptionText;
        public string LastExceptionText { get { return _lastExceptionText; } set { _lastExceptionText = value; } }

        protected void Trace(string inMethod, string inMessage)
        {
            OnTrace?.Invoke(inMethod, inMessage);
        }

        private string _endPoint;
        /// <summary>
        /// Defaults to the account's blob endpoint unless SetEndPoint was given a non-null value.
        /// Passing null restores the default.
        /// </summary>
        public string EndPoint { get { return _endPoint ?? string.Format("https://{0}.blob.core.windows.net", ABSAccountName); } }
        internal void SetEndPoint(string s) { _endPoint = s; }
        protected bool IsTableStorage { get; set; } = false;

        private string _absSasKey;
        public string ABSSasKey { get { return _absSasKey; } }
        internal void SetABSSasKey(string s) { _absSasKey = s; }

        private string _absAccountName;
        public string ABSAccountName { get { return _absAccountName; } }
        internal void SetABSAccountName(string s) { _absAccountName = s; }

        public AzureBlobConnectionREST(string inABSAccountName, string inABSAccountKey)
        {
            SetABSAccountName(inABSAccountName);
            SetABSSasKey(inABSAccountKey);
        }

        /// <summary>
        /// Combine the endpoint, resource and SAS key
        /// </summary>
        /// <param name="resource">The given resource</param>
        /// <returns>The combined API endpoint</returns>
        public string ApiEndPoint(string resource)
        {
            var sasKey = ABSSasKey;
            // ABSSasKey must be non-null and non-empty here, because its first character is read.
            if (sasKey[0] != '?')
            {
                sasKey = "?" + sasKey;
            }

            if ((resource ?? string.Empty).Contains("?"))
            {
                // Once the resource has a query, every "?" in the key becomes "&". For example,
                // "/c/b?comp=metadata" with "?sv=x&sig=y" becomes "/c/b?comp=metadata&sv=x&sig=y".
                return EndPoint + resource + sasKey.Replace('?', '&');
            }

            return EndPoint + resource + sasKey;
        }


        /// <summary>
        /// Creates a REST request for a table storage request.
        /// </summary>
        /// <param name="method">The REST method to perform</param>
        /// <param name="resource">The resource to perform the action againts</param>
        /// <param name="requestBody">The body of the request</param>
        /// <param name="headers">OPTIONAL: Specific table storage headers</param>
        /// <param name="ifMatch">OPTIONAL: Not used</param>
        /// <param name="md5">OPTIONAL: Not used</param>
        /// <returns>The created HttpWebRequest</returns>
        public System.Net.HttpWebRequest CreateRestRequestStringBuilder(string method, string resource, System.Text.StringBuilder requestBody, SortedList<string, string> headers = null, string ifMatch = "", string md5 = "")
        {
            Trace("CreateRestRequest", "API End Point: " + ApiEndPoint(resource));

            // The "as" cast yields null for a URI that does not produce an HttpWebRequest, and
            // callers then receive null.
            var request = System.Net.WebRequest.Create(ApiEndPoint(resource)) as System.Net.HttpWebRequest;
            if (request == null)
            {
                Trace("CreateRestRequest", "Not HttpWebRequest.");
                return null;
            }

            request.Method = method;
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture));
            request.Headers.Add("x-ms-version", "2014-02-14");


            // Off by default. When set, it adds the JSON and OData headers that table requests
            // use.
            if (IsTableStorage)
            {
                request.ContentType = "application/json;odata=nometadata";
                request.Headers.Add("Accept-Charset", "3.0;NetFx");
                request.Headers.Add("DataServiceVersion", "3.0;NetFx");
            }

            if (headers != null)
            {
                foreach (var hdr in headers)
                {
                    request.Headers.Add(hdr.Key, hdr.Value);
                }
            }

            //If a request body is specified, add it
            if (requestBody != null)
            {
                Trace("CreateRestRequest", "Request Body was not NULL...");

                // The StringBuilder body is sent as UTF-8 text. The string overload below
                // Base64-decodes its body instead.
                var bodyBytes = System.Text.Encoding.UTF8.GetBytes(requestBody.ToString());

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                Trace("CreateRestRequest", "Wrote bytes: " + bodyBytes.Length + ".");
            }

            Trace("CreateRestRequest", "REST request returned...");

            return request;
        }

        /// <summary>
        /// Creates a REST request for a table storage request.
        /// </summary>
        /// <param name="method">The REST method to perform</param>
        /// <param name="resource">The resource to perform the action againts</param>
        /// <param name="requestBody">The body of the request</param>
        /// <param name="headers">OPTIONAL: Specific table storage headers</param>
        /// <param name="ifMatch">OPTIONAL: Not used</param>
        /// <param name="md5">OPTIONAL: Not used</param>
        /// <returns>The created HttpWebRequest</returns>
        public System.Net.HttpWebRequest CreateRestRequest(string method, string resource, string requestBody = null, SortedList<string, string> headers = null, string ifMatch = "", string md5 = "")
        {
            Trace("CreateRestRequest", "API End Point: " + ApiEndPoint(resource));

            var request = System.Net.WebRequest.Create(ApiEndPoint(resource)) as System.Net.HttpWebRequest;
            if (request == null)
            {
                Trace("CreateRestRequest", "Not HttpWebRequest.");
                return null;
            }

            request.Method = method;
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture));
            request.Headers.Add("x-ms-version", "2014-02-14");


            if (IsTableStorage)
            {
                request.ContentType = "application/json;odata=nometadata";
                request.Headers.Add("Accept-Charset", "3.0;NetFx");
                request.Headers.Add("DataServiceVersion", "3.0;NetFx");
            }

            if (headers != null)
            {
                foreach (var hdr in headers)
                {
                    request.Headers.Add(hdr.Key, hdr.Value);
                }
            }

            //If a request body is specified, add it
            if (!string.IsNullOrEmpty(requestBody))
            {
                Trace("CreateRestRequest", "Request Body was not NULL...");

                var bodyBytes = System.Convert.FromBase64String(requestBody);

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                Trace("CreateRestRequest", "Wrote bytes: " + bodyBytes.Length + ".");
            }

            Trace("CreateRestRequest", "REST request returned...");

            return request;
        }


        /// <summary>
        /// Collects the headers that start with x-ms, lowercased and sorted, one per line as
        /// "name:value1,value2". For example: "x-ms-version:2014-02-14\n".
        /// </summary>
        public string GetCanonicalizedHeaders(System.Net.HttpWebRequest request)
        {
            List<string> headerNameList = new List<string>();
            StringBuilder sb = new StringBuilder();

            foreach (string headerName in request.Headers.Keys)
            {
                if (headerName.ToLowerInvariant().StartsWith("x-ms", StringComparison.Ordinal))
                    headerNameList.Add(headerName.ToLowerInvariant());
            }

            headerNameList.Sort();

            foreach (string headerName in headerNameList)
            {
                StringBuilder builder = new StringBuilder(headerName);
                string separator = ":";

                foreach (string headerValue in GetHeaderValues(request.Headers, headerName))
                {
                    // CR-LF pairs are removed from each value, and several values for one header
                    // are joined with commas.
                    string trimmedValue = headerValue.Replace("\r\n", String.Empty);
                    builder.Append(separator);
                    builder.Append(trimmedValue);
                    separator = ",";
                }

                sb.Append(builder.ToString());
                sb.Append("\n");
            }

            return sb.ToString();
        }
        /// <summary>
        /// Builds "/" + account + path. For blob requests it then adds one "\nname:values" line per
        /// query parameter, with names lowercased and sorted and values sorted and joined by
        /// commas. For example, ".../c/b?comp=list" for account "acct" gives
        /// "/acct/c/b\ncomp:list".
        /// </summary>
        public string GetCanonicalizedResource(Uri address, string accountName)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sb2 = new StringBuilder("/");
            sb2.Append(accountName);
            sb2.Append(address.AbsolutePath);

            sb.Append(sb2);

            NameValueCollection values = new NameValueCollection();

            //table storage does not have this section
            if (!IsTableStorage)
            {
                NameValueCollection queryParams = address.ParseQueryString();
                foreach (string parameterName in queryParams.Keys)
                {
                    var parameterValueList = new List<string>(queryParams.GetValues(parameterName));
                    parameterValueList.Sort();

                    StringBuilder parameterValues = new StringBuilder();
                    foreach (object parameterValue in parameterValueList)
                    {
                        parameterValues.Append(parameterValue + ",");
                    }

                    values.Add(parameterName?.ToLowerInvariant(), parameterValues.ToString().Trim(','));
                }
            }

            //build the signature string
            var parameterNameList = new List<string>(values.AllKeys);
            parameterNameList.Sort();
            foreach (string parameterName in parameterNameList)
            {
                StringBuilder parameterNameValue = new StringBuilder();
                parameterNameValue.Append(parameterName);
                parameterNameValue.Append(':');
                parameterNameValue.Append(values[parameterName]);

                sb.Append('\n');
                sb.Append(parameterNameValue);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Gets the header values from a specified name
        /// </summary>
        /// <param name="headers">The header collection</param>
        /// <param name="headerName">The name of the header</param>
        /// <returns>A string list of collected headers</returns>
        public List<string> GetHeaderValues(NameValueCollection headers, string headerName)
        {
            List<string> list = new List<string>();
            string[] values = headers.GetValues(headerName);
            if (values != null)
            {
                foreach (string value in values)
                {
                    // A null char array makes TrimStart remove leading whitespace.
                    list.Add(value.TrimStart((char[])null));
                }
            }

            return list;
        }


        /// <summary>
        /// Calls the delegate up to three times with a 200 millisecond pause in between.
        /// </summary>
        /// <typeparam name="T">The return type of the delegate</typeparam>
        /// <param name="del">The delegate to call.</param>
        /// <returns>The return value of the delegate is returned.</returns>
        public static T Retry<T>(RetryDelegate<T> del)
        {
            return Retry(del, 3, 200);
        }

        /// <summary>
        /// Calls the delegate up to specified number of times with a specified millisecond pause in between.
        /// </summary>
        /// <typeparam name="T">The return type of the delegate</typeparam>
        /// <param name="retryDelegate">The delegate to call</param>
        /// <param name="numberOfRetries">The number of retries to attempt before tossing the error</param>
        /// <param name="msPause">The milliseconds to pause between retries</param>
        /// <returns>The return value of the delegate is returned</returns>
        public static T Retry<T>(RetryDelegate<T> retryDelegate, int numberOfRetries, int msPause)
        {
            int currentException = 0;
            T result;

            while (true)
            {
                try
                {
                    currentException += 1;
                    result = retryDelegate();
                }
                catch (Exception)
                {
                    if (currentException > numberOfRetries)
                    {
                        throw;
                    }

                    if (msPause > 0)
                    {
                        System.Threading.Thread.Sleep(msPause);
                    }

                    continue;
                }

                break;
            }

            return result;
        }

        /// <summary>
        /// Calls the delegate up to three times with a 200 millisecond pause in between.
        /// </summary>
        /// <param name="retryDelegate">The delegate to call.</param>
        /// <returns>True once the delegate has completed.</returns>
        public static bool Retry(RetryDelegate retryDelegate)
        {
            return Retry(retryDelegate, 3, 200);
        }

        /// <summary>
        /// Calls the delegate up to specified number of times with a specified millisecond pause in between.
        /// </summary>
        /// <param name="retryDelegate">The delegate to call</param>
        /// <param name="numberOfRetries">The number of retries to attempt before tossing the error</param>
        /// <param name="msPause">The milliseconds to pause between retries</param>
        /// <returns>True once the delegate has completed</returns>
        public static bool Retry(RetryDelegate retryDelegate, int numberOfRetries, int msPause)
        {
            int currentException = 0;
            bool result;

            while (true)
            {
                try
                {
                    currentException += 1;
                    retryDelegate();
                    result = true;
                }
                catch (Exception)
                {
                    if (currentException > numberOfRetries)
                    {
                        throw;
                    }

                    if (msPause > 0)
                    {
                        System.Threading.Thread.Sleep(msPause);
                    }

                    continue;
                }

                break;
            }

            return result;
        }

    }
}
