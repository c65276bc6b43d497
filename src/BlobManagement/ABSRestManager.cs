/*
 * Performs blob delete, download, property read and upload calls against Azure Blob Storage over
 * raw HTTP. The connection base class supplies the endpoint, key, tracing and retries. Each call
 * resets LastExceptionText. Each call builds its HttpWebRequest inside a Retry delegate, so every
 * attempt sends a fresh request, and it records the last exception text before rethrowing. Two
 * static helpers derive blob names and decode file names that carry an encoded size suffix. Blob
 * names follow the "{id}-{escaped file name}" pattern.
 */
namespace ALVORIA.BlobManagement
{
    using Microsoft.Xrm.Sdk;
    using ALVORIA.PluginBase;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ABSRestManager : AzureBlobConnectionREST
    {
        public ABSRestManager(string inABSAccountName, string inABSAccountKey) : base(inABSAccountName, inABSAccountKey) { }
        /// <summary>
        /// Format 0 is the record id and format 1 is the URI-escaped file name; see GetBlobName.
        /// </summary>
        protected static readonly string _blobNamePattern = "{0}-{1}";

        /// <summary>
        /// Deletes the blob
        /// </summary>
        /// <param name="container">The container the blob is in</param>
        /// <param name="blob">The blob name</param>
        /// <returns></returns>
        public bool DeleteBlob(string container, string blob)
        {
            LastExceptionText = string.Empty;
            // Retry with its default of 3 retries and 200 ms pauses throws only once its attempt
            // counter exceeds 3, so a failing delete is sent up to four times before the exception
            // escapes.
            return Retry<bool>(delegate
            {

                Trace("DeleteBlob", "1");

                // CreateRestRequest builds the URL through ApiEndPoint, which ensures the key is
                // prefixed with '?', or with '&' when the resource already has a query.
                System.Net.HttpWebRequest request = CreateRestRequest("DELETE", "/" + container + "/" + blob);

                Trace("DeleteBlob", "2"); 

                request.Method = "DELETE";
                request.ContentLength = 0;

                try
                {
                    using (var requestStream = request.GetResponse().GetResponseStream())
                    using (var requestReader = new System.IO.StreamReader(requestStream))
                    {
                        var temp = requestReader.ReadToEnd();

                        Trace("DeleteBlob", "Response - " + temp);
                        return true;
                    }
                }
                catch (System.Net.WebException exc)
                {
                    Trace("DeleteBlob", "Exception - " + exc.Message);
                    LastExceptionText = exc.ToString();

                    // A 404 returns false from the delegate, which Retry passes straight back
                    // without another attempt; every other web error is rethrown so Retry can try
                    // again.
                    if ((exc.Response as System.Net.HttpWebResponse)?.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return false;

                    throw;
                }
                catch (Exception exc)
                {
                    Trace("DeleteBlob", "Exception - " + exc.Message);
                    LastExceptionText = exc.ToString();
                    throw;
                }
            });
        }


        /// <summary>
        /// Gets the blob using the correct URI, headers, and body provided
        /// </summary>
        /// <param name="container">The container the blob is in</param>
        /// <param name="blob">The blob name</param>
        /// <returns>The blob content</returns>
        public byte[] GetBlob(string container, string blob)
        {
            LastExceptionText = string.Empty;
            Trace("GetBlob", container + "/" + blob);

            return Retry(delegate
            {
                // Unlike DeleteBlob, the URI here appends ABSSasKey exactly as stored, with no '?'
                // prefix added.
                var requestUri = new Uri(EndPoint + "/" + container + "/" + blob + ABSSasKey);

                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(requestUri);
                request.Method = "GET";
                request.ContentLength = 0;

                try
                {
                    // The whole response body is buffered in memory and returned as one byte
                    // array.
                    using (var requestStream = request.GetResponse().GetResponseStream())
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        requestStream.CopyTo(memoryStream);

                        return memoryStream.ToArray();
                    }
                }
                catch (System.Net.WebException exc)
                {
                    LastExceptionText = exc.ToString();
                    throw;
                }
                catch (Exception exc)
                {
                    LastExceptionText = exc.ToString();
                    throw;
                }
            });
        }


        /// <summary>
        /// Get the blob properties
        /// </summary>
        /// <param name="container">The container the blob is in</param>
        /// <param name="blob">The blob name</param>
        public SortedList<string, string> GetBlobProperties(string container, string blob)
        {
            return Retry(delegate
            {
                // A HEAD request returns headers only; no body is downloaded.
                var requestUri = new Uri(EndPoint + "/" + container + "/" + blob + ABSSasKey);

                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(requestUri);
                request.Method = "HEAD";
                request.ContentLength = 0;

                // Read and return the result
                var metaData = new SortedList<string, string>();
                using (var response = request.GetResponse())
                {
                    var responseHeaders = response.Headers;

                    foreach (var key in responseHeaders.AllKeys)
                    {
                        // Only user metadata headers, those starting with x-ms-meta- in any case,
                        // are kept, keyed by their full header name.
                        if (key.StartsWith("x-ms-meta-", StringComparison.OrdinalIgnoreCase))
                        {
                            metaData.Add(key, responseHeaders[key]);
                        }
                    }
                }

                return metaData;
            });
        }


        /// <summary>
        /// Put a blob into the storage account
        /// </summary>
        /// <param name="container">The container the blob is in</param>
        /// <param name="blob">The blob name</param>
        /// <param name="content">The content of the blob</param>
        /// <param name="metadataList">Any metadata headers needed</param>
        /// <returns>Whether the transaction finished sucessfully or not</returns>
        public bool PutBlob(string container, string blob, string content, out string outBlobAddress, SortedList<string, string> metadataList = null)
        {
            LastExceptionText = string.Empty;

            var blobAddress = "";

            // Each attempt creates and sends a new request, since a request whose body has already
            // been written cannot be sent a second time.
            var success = Retry(delegate
            {
                // The address kept for the caller excludes the key, which is appended only to the
                // request URI.
                blobAddress = EndPoint + "/" + container + "/" + blob;

                Uri requestUri = new Uri(blobAddress + ABSSasKey);

                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(requestUri);
                request.Method = "PUT";

                if (metadataList != null)
                {
                    foreach (var md in metadataList)
                    {
                        request.Headers.Add(md.Key, md.Value);
                    }
                }

                request.Headers.Add("x-ms-blob-type", "BlockBlob");
                // x-ms-date uses the RFC 1123 "R" format in UTC with invariant culture, as the
                // service expects.
                request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                request.Headers.Add("x-ms-version", "2014-02-14");

                request.ContentType = "application/octet-stream";

                // Process the body
                var body = System.Extensions.ConvertBase64StringToByteArray(content);
                // This overload treats content as an encoded string converted by
                // ConvertBase64StringToByteArray, and the length header must equal the converted
                // byte count.
                request.ContentLength = body.Length;

                // The body is written before GetResponse, because the request is sent only when
                // the response is requested.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                try
                {
                    var memoryStream = new System.IO.MemoryStream();
                    using (var requestStream = request.GetResponse().GetResponseStream())
                    {
                        requestStream.CopyTo(memoryStream);

                        // The service's response text is decoded as UTF-8 without a byte order
                        // mark, purely for tracing.
                        Trace("PutBlob", (new System.Text.UTF8Encoding(false)).GetString(memoryStream.ToArray()));
                    }

                    return true;

                }
                catch (System.Net.WebException exc)
                {
                    LastExceptionText = exc.ToString();
                    throw;
                }
                catch (Exception exc)
                {
                    LastExceptionText = exc.ToString();
                    throw;
                }
            });

            // This runs only after Retry succeeds; if every attempt throws, the exception
            // propagates and outBlobAddress is never assigned. The address is passed through
            // TrimToLength with 260.
            outBlobAddress = blobAddress.TrimToLength(260);

            return success;
        }


        /// <summary>
        /// Put a blob into the storage account
        /// </summary>
        /// <param name="container">The container the blob is in</param>
        /// <param name="blob">The blob name</param>
        /// <param name="content">The content of the blob</param>
        /// <param name="metadataList">Any metadata headers needed</param>
        /// <returns>Whether the transaction finished sucessfully or not</returns>
        public bool PutBlob(string container, string blob, System.Text.StringBuilder content, out string outBlobAddress, SortedList<string, string> metadataList = null)
        {
            LastExceptionText = string.Empty;

            var blobAddress = "";

            var success = Retry(delegate
            {
                blobAddress = EndPoint + "/" + container + "/" + blob;

                Uri requestUri = new Uri(blobAddress + ABSSasKey);

                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(requestUri);
                request.Method = "PUT";

                if (metadataList != null)
                {
                    foreach (var md in metadataList)
                    {
                        request.Headers.Add(md.Key, md.Value);
                    }
                }

                request.Headers.Add("x-ms-blob-type", "BlockBlob");
                request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                request.Headers.Add("x-ms-version", "2014-02-14");

                request.ContentType = "application/octet-stream";

                // Process the body
                var body = System.Text.Encoding.UTF8.GetBytes(content.ToString());
                request.ContentLength = body.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                try
                {
                    var memoryStream = new System.IO.MemoryStream();
                    using (var requestStream = request.GetResponse().GetResponseStream())
                    {
                        requestStream.CopyTo(memoryStream);

                        Trace("PutBlob", (new System.Text.UTF8Encoding(false)).GetString(memoryStream.ToArray()));
                    }

                    return true;

                }
                catch (System.Net.WebException exc)
                {
                    LastExceptionText = exc.ToString();
                    throw;
                }
                catch (Exception exc)
                {
                    LastExceptionText = exc.ToString();
                    throw;
                }
            });

            // As in the string overload, the returned address carries no key and is passed through
            // TrimToLength with 260.
            outBlobAddress = blobAddress.TrimToLength(260);

            return success;
        }

        /// <summary>
        /// The raw filename is passed as both arguments, so a name without a size marker comes back
        /// unchanged; for id X and "my file.pdf" the result is "X-my%20file.pdf".
        /// </summary>
        public static string GetBlobName(Entity inSource)
        {
            var filename = GetFileNameSizeDecoded(inSource.GetAttributeValue<string>("filename"), inSource.GetAttributeValue<string>("filename"));

            return string.Format(_blobNamePattern, inSource.Id, Uri.EscapeDataString(filename.Item1));
        }


        /// <summary>
        /// Returns the file name with any trailing size marker removed, plus the parsed size, which
        /// is 0 when no size is found.
        /// </summary>
        public static Tuple<string, int> GetFileNameSizeDecoded(string inFileName, string defaultFileName)
        {
            var parsedFileSize = 0;

            // inFileName must not be null, since EndsWith is called outside the try; names not
            // ending in "...." or ".._." return defaultFileName with size 0.
            if (!inFileName.EndsWith("....", StringComparison.OrdinalIgnoreCase)
                && !inFileName.EndsWith(".._.", StringComparison.OrdinalIgnoreCase))
            {
                return Tuple.Create(defaultFileName, parsedFileSize);
            }

            try
            {
                // Splitting on '.' drops empty parts; "report.pdf.1234.._." gives report, pdf,
                // 1234 and _. The last part matches "_", 1234 parses, and 19 - 4 - 1 - 4 = 10
                // characters remain, returning ("report.pdf", 1234).
                string[] splitName = inFileName.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                if (splitName.Length > 2)
                {
                    if (splitName[splitName.Length - 1].Eq("._") || splitName[splitName.Length - 1].Eq("_"))
                    {
                        if (int.TryParse(splitName[splitName.Length - 2], out parsedFileSize))
                        {
                            inFileName = inFileName.Substring(0, inFileName.Length - 4 - splitName[splitName.Length - 1].Length - splitName[splitName.Length - 2].Length);

                        }
                        else
                        {
                            // A non-numeric size part removes only the four marker characters, so
                            // "a.b.x.._." becomes "a.b.x." with size 0.
                            inFileName = inFileName.Substring(0, inFileName.Length - 4);
                        }
                    }
                }

            }
            catch
            {
                // Any exception during parsing falls back to removing just the last four
                // characters, keeping whatever size had been parsed.
                inFileName = inFileName.Substring(0, inFileName.Length - 4);
            }

            return Tuple.Create(inFileName, parsedFileSize);
        }
    }
}
