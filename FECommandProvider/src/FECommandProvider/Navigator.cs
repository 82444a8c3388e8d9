/*
 * Fetches web content as text and flattens an RSS feed into one string. GetUrl downloads a url's
 * body, and GetRSS feeds that text to an XML reader. GetRSS keeps the first title it meets and,
 * for each item element, that item's first title and first description, each preceded by '&'. Both
 * methods show failures in a message box and return null instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using BelteNo;

namespace FECommandProvider
{
    /// <summary>
    /// Summary description for Navigator.
    /// </summary>
    public class Navigator
    {
        /// <summary>
        /// Gets the response from the url 
        /// </summary>
        /// <param name="url">Url</param>
        /// <returns>Response</returns>
        public static string GetUrl(string url)
        {
            WebRequest webRequest = null;
            WebResponse webResponse = null;
            try
            {
                webRequest = WebRequest.Create(url);
                // The proxy's credentials come from the default credential cache, so an
                // authenticating proxy gets the current user's login.
                webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                webResponse = webRequest.GetResponse();
                Stream responseStream = webResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream);
                string content = streamReader.ReadToEnd();
                responseStream.Close();
                streamReader.Close();
                return content;
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and turned into a null return, which GetRSS checks
                // for.
                FMessageBox.Show(ex.Message);
                return null;
            }
            finally
            {
                if (webResponse != null)
                    webResponse.Close();
            }
        }

        /// <summary>
        /// Gets the RSS news from the url as one long string
        /// </summary>
        /// <param name="url">Url</param>
        /// <returns>RSS</returns>
        public static string GetRSS(string url)
        {
            XmlTextReader textReader = null;
            try
            {
                bool gotTitle = false;
                string content = GetUrl(url);
                if (content == null)
                {
                    return null;
                }
                // A leading XML declaration is dropped, through its '>'; a feed that starts with
                // its root element is kept whole.
                if (content.TrimStart().StartsWith("<?"))
                    content = content.Substring(content.IndexOf(">") + 1);
                textReader = new XmlTextReader(new StringReader(content));
                // With no resolver, external resources named in the feed are not fetched.
                textReader.XmlResolver = null;
                textReader.WhitespaceHandling = WhitespaceHandling.Significant;
                StringBuilder builder = new StringBuilder();
                while (textReader.Read())
                {
                    if (textReader.EOF) break;
                    // Only the first title element reached outside an item is kept; titles inside
                    // items are consumed by the inner loop and never reach this test.
                    if (textReader.Name == "title" && textReader.NodeType == XmlNodeType.Element)
                    {
                        if (!gotTitle)
                        {
                            builder.Append(textReader.ReadString());
                            gotTitle = true;
                        }
                    }
                    else if (textReader.Name == "item" && textReader.NodeType == XmlNodeType.Element)
                    {
                        // These flags limit each item to one title and one description, and they
                        // reset for every item.
                        bool gotItemTitle = false;
                        bool gotItemDesc = false;
                        while (textReader.Read())
                        {
                            // The inner loop ends at the item's closing tag or at the end of the
                            // document, after which the outer loop resumes with the next node.
                            if (textReader.EOF)
                                break;
                            else if (textReader.Name == "item" && textReader.NodeType == XmlNodeType.EndElement)
                                break;

                            if (textReader.Name == "title" && textReader.NodeType == XmlNodeType.Element)
                            {
                                if (!gotItemTitle)
                                {
                                    builder.Append("&");
                                    builder.Append(textReader.ReadString());
                                    gotItemTitle = true;
                                }
                            }
                            else if (textReader.Name == "description" && textReader.NodeType == XmlNodeType.Element
                                     && !gotItemDesc)
                            {
                                builder.Append("&");
                                string desc = textReader.ReadString();
                                // Text is cut at the first '<', dropping any markup carried in the
                                // description: "Hello <b>x</b>" keeps "Hello ". A feed titled News
                                // with one item A carrying that description yields "News&A&Hello
                                // ".
                                int idx = desc.IndexOf('<');
                                if (idx == -1)
                                {
                                    builder.Append(desc);
                                }
                                else
                                    builder.Append(desc.Substring(0, idx));
                                gotItemDesc = true;
                                desc = null;
                            }
                        }
                    }
                }
                // A feed with no matching elements yields an empty string, not null.
                return builder.ToString();
            }
            catch (Exception ex)
            {
                FMessageBox.Show(ex.Message);
                return null;
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Close();
                }
            }
        }
    }
}
