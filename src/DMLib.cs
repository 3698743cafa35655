/*
 * Looks up avatars on a remote site and reads their details over HTTP. AvatarCID turns a name into
 * a numeric id, either by scraping a profile page or from the redirect target of a picture
 * request. getDP and getBIO then use that id, plus a cookie container, to read the avatar card
 * JSON. Login posts credentials and, on success, stores the session cookies in a static property
 * that callers can pass to those calls. GetPermissions queries a whitelist URL that the caller
 * supplies, and ProductTriggers probes numbered folders of a product for an index file and
 * collects its trigger names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using System.Xml;

namespace DMLib
{
    public static class AviData
    {
        /// <summary>
        /// Returns 0 when neither lookup yields an id. Timeouts and web errors in either step
        /// become 0 instead of being thrown, but a non-numeric id text still throws a
        /// FormatException from Convert.ToInt32.
        /// </summary>
        public static int AvatarCID(string AviName)
        {
            int result = 0;
            string link = "http://avatars.imvu.com/" + AviName;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(link);
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            string data = streamReader.ReadToEnd();
                            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                            doc.LoadHtml(data);
                            // First strategy: the profile page holds an anchor whose href ends in
                            // the id after the fixed "block=" prefix. Removing that prefix from
                            // ".../web_mypage.php?block=12345" leaves "12345", which parses to
                            // 12345.
                            if (doc.DocumentNode.SelectSingleNode(".//a[@id='block_id4test']") != null)
                            {
                                result = Convert.ToInt32(doc.DocumentNode.SelectSingleNode(".//a[@id='block_id4test']").Attributes["href"].Value.Replace("http://www.imvu.com/catalog/web_mypage.php?block=", ""));
                            }
                            else
                            {
                                // With no anchor, the request may have been redirected off the
                                // avatars host to a page whose URL ends in "user=<id>". The id is
                                // then read from the final ResponseUri, not from the page body.
                                if (response.ResponseUri.ToString().IndexOf("avatars.imvu.com") == -1 && response.ResponseUri.ToString().IndexOf("imvu.com/catalog/web_mypage_inter.php?user=") != -1)
                                {
                                    result = Convert.ToInt32(response.ResponseUri.ToString().Replace("http://www.imvu.com/catalog/web_mypage_inter.php?user=", ""));
                                }
                            }
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                result = 0;
            }
            catch (WebException ex)
            {
                ex.Response?.Close();
                result = 0;
            }

            // The second strategy runs only if the first produced 0. The picture request redirects
            // to an image file whose name begins with the id and an underscore. Default pictures
            // are excluded because their file names carry no id.
            if (result == 0)
            {
                HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create("http://www.imvu.com/catalog/web_av_pic.php?av=" + AviName);
                try
                {
                    using (WebResponse response = request2.GetResponse())
                    {
                        if (response.ResponseUri.ToString().IndexOf("http://userimages-akm.imvu.com/catalog/includes/modules/phpbb2/images/avatars/") != -1 && !response.ResponseUri.ToString().Contains("default_"))
                        {
                            if (response.ResponseUri.ToString().Contains("_"))
                            {
                                // For a final URL ending in "12345_abc.jpg", removing the folder
                                // prefix and splitting on '_' gives "12345" as the first piece.
                                string[] fileNameParts = response.ResponseUri.ToString().Replace("http://userimages-akm.imvu.com/catalog/includes/modules/phpbb2/images/avatars/", "").Split('_');
                                result = Convert.ToInt32(fileNameParts[0]);
                            }
                            else
                            {
                                result = 0;
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                    result = 0;
                }
                catch (WebException ex)
                {
                    ex.Response?.Close();
                    result = 0;
                }
            }
            return result;
        }
        /// <summary>
        /// Reads the avatar card for a CID using the given session cookies and returns its picture
        /// URL. It returns "Error" when the body reports that no avatar was specified. Web errors
        /// are not caught here, so they reach the caller.
        /// </summary>
        public static string getDP(int CID, CookieContainer IMVUCookie)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://client-dynamic.imvu.com/api/avatarcard.php?cid=" + CID +"&viewer_cid=123456");
            request.CookieContainer = IMVUCookie;
            string json = null;
            JObject aviInfo = null;
            using (StreamReader stream = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                json = stream.ReadToEnd();
            }
            if (json.Contains("No avatar was specified") || json == null)
            {
                return "Error";
            }
            
            // The picture URL is read from the top-level "avpic_url" token of the parsed card.
            aviInfo = JObject.Parse(json);
            return aviInfo.SelectToken("avpic_url").ToString();
        }
        /// <summary>
        /// Returns a 22-slot string array in a fixed order: name, url, picture, registered, last
        /// login, interests, three dating fields, gender, age, tagline, location, country, badge
        /// count and level, online, availability, two show flags, creator flag and cid. Callers
        /// index by these positions, so reordering the slots breaks them. When the body is empty or
        /// mentions no avatar, every slot stays null.
        /// </summary>
        public static Array getBIO(int CID, CookieContainer IMVUCookie)
        {
            string result = null;
            string[] bio = new string[22];
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.imvu.com/api/avatarcard.php?cid=" + CID.ToString() + "&viewer_cid=" + CID.ToString());
            request.CookieContainer = IMVUCookie;
            using (StreamReader stream = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                result = stream.ReadToEnd();
            }
            // The match is made case-insensitive by lowering the body, so "No Avatar" and "no
            // avatar" are both treated as missing.
            if(!String.IsNullOrEmpty(result) && !result.ToLower().Contains("no avatar"))
            {
                JObject aviInfo = JObject.Parse(result);
                bio[0] = (string)aviInfo["avname"];
                bio[1] = (string)aviInfo["url"];
                bio[2] = (string)aviInfo["avpic_url"];
                bio[3] = (string)aviInfo["registered"];
                bio[4] = (string)aviInfo["last_login"];
                bio[5] = (string)aviInfo["interests"]["full_text_string"]["raw_tag"];
                bio[6] = (string)aviInfo["dating"]["relationship_status"];
                bio[7] = (string)aviInfo["dating"]["orientation"];
                bio[8] = (string)aviInfo["dating"]["looking_for"];
                bio[9] = (string)aviInfo["gender"];
                bio[10] = (string)aviInfo["age"];
                bio[11] = (string)aviInfo["tagline"];
                bio[12] = (string)aviInfo["location"];
                bio[13] = (string)aviInfo["country_code"];
                bio[14] = (string)aviInfo["badge_count"];
                bio[15] = (string)aviInfo["badge_level"];
                bio[16] = (string)aviInfo["online"];
                bio[17] = (string)aviInfo["availability"];
                bio[18] = (string)aviInfo["show_ap"];
                bio[19] = (string)aviInfo["show_vip"];
                bio[20] = (string)aviInfo["is_creator"];
                bio[21] = (string)aviInfo["cid"];
            }
            return bio;
        }
    }
    /// <summary>
    /// Holds one session shared by the whole process. Because IMVUCookie is static, every caller
    /// sees whatever container the last successful Login or setter stored.
    /// </summary>
    public static class login
    {
        static CookieContainer IMVUCookie = null;
        public static CookieContainer LoginCookie
        {
            get
            {
                return IMVUCookie;
            }
            set
            {
                IMVUCookie = value;
            }
        }
        /// <summary>
        /// Posts the login form with a fresh cookie container and judges success only by a
        /// "login_interstitial_seen" cookie in the response. Only then is the container published
        /// to LoginCookie, so a failed attempt keeps the previous session. Web errors propagate to
        /// the caller.
        /// </summary>
        public static bool Login(string UserName, string Password)
        {
            string stringData = "POSTDATA=sauce=&avatarname=" + WebUtility.UrlEncode(UserName) + "&password=" + WebUtility.UrlEncode(Password) + "&password_strength=strong&sendto=";

            var cookieContainer = new CookieContainer();

            UTF8Encoding encoding = new UTF8Encoding();
            byte[] arr = encoding.GetBytes(stringData);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://secure.imvu.com/login/login/");
            request.Method = "POST";
            request.KeepAlive = true;
            request.CookieContainer = cookieContainer;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Referer = @"http:www.imvu.com/login/";
            request.UserAgent = @"Mozilla/5.0 (Windows NT 6.1; WOW64; rv:13.0) Gecko/20100101 Firefox/13.0.1";
            // ContentLength is taken from the encoded byte array, not the string, so it matches
            // exactly what is written to the request stream.
            request.ContentLength = arr.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(arr, 0, arr.Length);
            }
            using (HttpWebResponse result = (HttpWebResponse)request.GetResponse())
            {
                // Only cookies set by this one response are examined, and the first matching name
                // ends the loop with true.
                foreach (Cookie cookie in result.Cookies)
                {
                    if (cookie != null)
                    {
                        if (cookie.Name == "login_interstitial_seen")
                        {
                            LoginCookie = cookieContainer;
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
    public static class MafiaWL
    {
        /// <summary>
        /// Appends the avatar name as the "aviname" query value to the given URL and returns the
        /// whole response body as text. A 404 yields "Error", while any other web error leaves
        /// null. Callers must therefore tell apart null, "Error" and real content.
        /// </summary>
        public static string GetPermissions(string WL, string AviName)
        {
            string result = null;
            using (WebClient web = new WebClient())
            {
                try
                {
                    using (StreamReader stream = new StreamReader(web.OpenRead(WL + "?aviname=" + AviName)))
                    {
                        result = stream.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
                    {
                        using (HttpWebResponse resp = (HttpWebResponse)ex.Response)
                        {
                            if (resp.StatusCode == HttpStatusCode.NotFound)
                            {
                                result = "Error";
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
    public static class ProductData
    {
        /// <summary>
        /// Tries folders 0 through 9 under the product id until one returns index.xml, swallowing
        /// any request error so the loop moves on. Returns null when none of the ten answers.
        /// Otherwise it returns the inner text of every element named "name" in any case, skipping
        /// entries that contain "stance." in any case.
        /// </summary>
        public static List<string> ProductTriggers(string PID)
        {
            List<string> triggers = new List<string>();
            string data = null;
            int i = 0;
            do
            {
                var request = (HttpWebRequest)WebRequest.Create("http://userimages-akm.imvu.com/productdata/" + PID + "/" + i + "/index.xml");
                try
                {
                    using (var stream = new StreamReader(request.GetResponse().GetResponseStream()))
                    {
                        data = stream.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    ex.Response?.Close();
                }
                catch { }
                // i advances only on failure, so the loop stops at the first folder that answers.
                // After folder 9 fails, i becomes 10 and the loop ends with data still null.
                if (data == null)
                {
                    i++;
                }
            } while (data == null && i < 10);
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(data)))
                {
                    while (reader.Read())
                    {
                        while (reader.NodeType == XmlNodeType.Element && reader.LocalName.ToLower() == "name")
                        {
                            // ReadInnerXml moves the reader past the whole element onto the node
                            // after it, which may be the next "name" element, so the loop checks
                            // that node before Read moves on.
                            var triggerName = reader.ReadInnerXml();
                            if (!triggerName.ToLower().Contains("stance."))
                            {
                                triggers.Add(triggerName);
                            }
                        }
                    }
                }
                return triggers;
            }
            return null;
        }
    }
}
