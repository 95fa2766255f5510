/*
 * Drives the site over HTTP for tests. Every request goes through Send, which keeps the cookies
 * and records the response's HTML, final URL and content type; later calls read their form from
 * that HTML. Post and PostFile build the body from FormFields, overlaid with the values a test
 * gives, and send it to the form's action resolved against the current URL, so a post made before
 * any page has been fetched has nothing to read and fails. All parsing is done with regular
 * expressions and relies on double-quoted attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Tests
{
    /// <summary>
    /// A browser for the page tests: keeps the cookies, and posts a page back with every field the
    /// page's form holds (hidden fields, text boxes, checked boxes, selected options), as a browser
    /// would, plus the fields a test sets. It uses no System.Web type: under Mono those switch the
    /// test process's configuration to a web host's, which it doesn't have.
    /// </summary>
    public class SiteClient
    {
        /// <summary>
        /// The port comes from SITE_PORT, 8080 when unset; the host is always the loopback address.
        /// </summary>
        public static readonly string BaseUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("SITE_PORT") ?? "8080") + "/";

        /// <summary>
        /// Each client has its own container, so two clients are two separate sessions.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();

        public string Html { get; private set; }
        public Uri Url { get; private set; }
        public string ContentType { get; private set; }

        /// <summary>
        /// The page's text with the tags taken out and whitespace folded.
        /// </summary>
        public string Text
        {
            // Tags are replaced before entities are decoded, so a decoded "&lt;" is never taken
            // for a tag; whitespace is folded so text that spans lines can be found with Contains.
            get { return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Html, "<[^>]*>", " ")), @"\s+", " "); }
        }

        /// <summary>
        /// HttpWebRequest follows redirects, so Url afterwards shows where the sign-in led: the
        /// start page on success, the login page on failure.
        /// </summary>
        public static SiteClient SignIn(string user, string password)
        {
            SiteClient client = new SiteClient();
            client.Get("Login.aspx");
            client.Post(new Dictionary<string, string> { { "LoginUser$UserName", user }, { "LoginUser$Password", password }, { "LoginUser$LoginButton", "Log In" } });
            return client;
        }

        public string Get(string path)
        {
            return Send(new Uri(new Uri(BaseUrl), path), null, null);
        }

        /// <summary>
        /// Posts the current page's form back with its fields; a null value removes a field. A
        /// button is clicked by giving its name; an event target by __EVENTTARGET.
        /// </summary>
        public string Post(Dictionary<string, string> fields)
        {
            // Starting from the page's own fields sends hidden state such as view state back with
            // each post.
            Dictionary<string, string> form = FormFields();
            foreach (KeyValuePair<string, string> field in fields)
            {
                if (field.Value == null)
                {
                    form.Remove(field.Key);
                }
                else
                {
                    form[field.Key] = field.Value;
                }
            }

            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> field in form)
            {
                // Names and values are URL-encoded and joined with "&" in the dictionary's order.
                body.Append(body.Length == 0 ? "" : "&").Append(WebUtility.UrlEncode(field.Key)).Append("=").Append(WebUtility.UrlEncode(field.Value));
            }
            return Send(new Uri(Url, FormAction()), "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(body.ToString()));
        }

        /// <summary>
        /// Posts the current page's form with a file in it, as multipart/form-data.
        /// </summary>
        public string PostFile(string fileField, string fileName, string content, Dictionary<string, string> fields)
        {
            // Unlike Post, a null value here is not removed but written as an empty part.
            Dictionary<string, string> form = FormFields();
            foreach (KeyValuePair<string, string> field in fields)
            {
                form[field.Key] = field.Value;
            }

            // A new Guid in the boundary keeps it out of the field contents.
            string boundary = "----test" + Guid.NewGuid().ToString("N");
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> field in form)
            {
                body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
            }
            // The file part comes last and is always typed text/csv.
            body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: text/csv\r\n\r\n" + content + "\r\n");
            body.Append("--" + boundary + "--\r\n");
            return Send(new Uri(Url, FormAction()), "multipart/form-data; boundary=" + boundary, Encoding.UTF8.GetBytes(body.ToString()));
        }

        /// <summary>
        /// The fields a browser would post from the page's form, buttons left out.
        /// </summary>
        public Dictionary<string, string> FormFields()
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
            {
                // An input without a type counts as text, as in HTML.
                string type = Attribute(input.Value, "type") ?? "text";
                string name = Attribute(input.Value, "name");
                // Disabled inputs are recognized only in the form disabled="disabled".
                if (name == null || type == "submit" || type == "button" || type == "image" || type == "file" || input.Value.Contains("disabled=\"disabled\""))
                {
                    continue;
                }
                // Unchecked boxes and radios are left out, as a browser leaves them.
                if ((type == "checkbox" || type == "radio") && !input.Value.Contains("checked"))
                {
                    continue;
                }
                // A checked box with no value posts "on", the browser default.
                form[name] = Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : "");
            }
            foreach (Match area in Regex.Matches(Html, @"<textarea\b([^>]*)>(.*?)</textarea>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                form[Attribute(area.Groups[1].Value, "name")] = WebUtility.HtmlDecode(area.Groups[2].Value);
            }
            foreach (Match select in Regex.Matches(Html, @"<select\b([^>]*)>(.*?)</select>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                if (select.Groups[1].Value.Contains("disabled=\"disabled\""))
                {
                    continue;
                }
                MatchCollection options = Regex.Matches(select.Groups[2].Value, @"<option\b[^>]*>", RegexOptions.IgnoreCase);
                string value = null;
                // The first option is the fallback, and the first "selected" one replaces it and
                // stops the loop: options a and selected b give b, none selected gives a, and no
                // options give no field.
                foreach (Match option in options)
                {
                    if (value == null || option.Value.Contains("selected"))
                    {
                        value = Attribute(option.Value, "value");
                        if (option.Value.Contains("selected"))
                        {
                            break;
                        }
                    }
                }
                if (value != null)
                {
                    form[Attribute(select.Groups[1].Value, "name")] = value;
                }
            }
            return form;
        }

        /// <summary>
        /// The value and text of each option of the select with this name.
        /// </summary>
        public List<KeyValuePair<string, string>> Options(string selectName)
        {
            List<KeyValuePair<string, string>> options = new List<KeyValuePair<string, string>>();
            // Needs the name attribute to match exactly; when the select is missing, the match
            // group is empty and the list comes back empty.
            Match select = Regex.Match(Html, @"<select\b[^>]*name=""" + Regex.Escape(selectName) + @"""[^>]*>(.*?)</select>", RegexOptions.Singleline);
            foreach (Match option in Regex.Matches(select.Groups[1].Value, @"<option\b([^>]*)>(.*?)</option>", RegexOptions.Singleline))
            {
                options.Add(new KeyValuePair<string, string>(Attribute(option.Groups[1].Value, "value"), WebUtility.HtmlDecode(option.Groups[2].Value)));
            }
            return options;
        }

        private string FormAction()
        {
            Match form = Regex.Match(Html, @"<form\b[^>]*>", RegexOptions.IgnoreCase);
            // With no action, the post goes back to the current path and query; the action is
            // decoded because URLs in markup carry "&amp;".
            return WebUtility.HtmlDecode(Attribute(form.Value, "action") ?? Url.PathAndQuery);
        }

        private static string Attribute(string tag, string name)
        {
            // The leading whitespace keeps "name" from matching inside a longer attribute such as
            // "data-name"; single-quoted or unquoted values give null.
            Match match = Regex.Match(tag, @"\s" + name + @"=""([^""]*)""", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        private string Send(Uri url, string contentType, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookies;
            if (Url != null)
            {
                // Each request names the previous page as its referrer.
                request.Referer = Url.ToString();
            }
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            HttpWebResponse response;
            try
            {
                // GetResponse throws on error statuses; taking the response from the exception
                // lets a 404 or redirect page load as usual, and only a failure with no response
                // is rethrown.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException problem)
            {
                response = (HttpWebResponse)problem.Response;
                if (response == null)
                {
                    throw;
                }
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                Html = reader.ReadToEnd();
                Url = response.ResponseUri;
                ContentType = response.ContentType;
                // A 500 throws with the page's text, so a server error shows in the failing test;
                // any other status is kept as the current page.
                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    throw new InvalidOperationException("Server error at " + url + ": " + Text);
                }
            }
            return Html;
        }
    }
}
