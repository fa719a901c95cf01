/*
 * Finds each PEM block in a string, decodes its base64 body and returns the decoded blocks in
 * order. The list is empty when no header is found, and the result is null when any exception
 * occurs, such as invalid base64.
 */
using System;

using System.Collections.Generic;

namespace EnrollmentLib
{
    public class PemHandler
    {
        public static List<byte[]> GetRawContents(string pem)
        {

            const string header = "-----BEGIN ";

            try
            {
                List<byte[]> list = new List<byte[]>();
                for (int start = 0; start < pem.Length;)
                {
                    bool done = true;
                    start = pem.IndexOf(header, start);
                    if (start >= 0)
                    {
                        int end = pem.IndexOf("-----", header.Length + start);
                        if (end > 0)
                        {
                            start += header.Length;
                            string type = pem.Substring(start, end - start);
                            const string footer = "-----END ";
                            end = pem.IndexOf(footer + type + "-----", start);
                            if (end > 0)
                            {
                                // The body starts right after the type name and the five closing
                                // dashes, so for CERTIFICATE it begins at start + 11 + 5.
                                // FromBase64String skips the line breaks inside the body.
                                string base64data = pem.Substring(start + type.Length + 5, end - (start + type.Length + 5));

                                list.Add(Convert.FromBase64String(base64data));

                                start = end + footer.Length + type.Length + 5;
                                done = false;
                            }
                        }
                    }
                    // Parsing stops at a missing header, missing closing dashes or a missing
                    // matching footer.
                    if (done)
                    {
                        start = pem.Length;
                    }
                }
                return list;
            }
            catch
            {

            }
            return null;
        }
    }
}
