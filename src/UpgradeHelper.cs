/*
 * Checks a fixed version file on an update server and, when it lists a newer version, writes an
 * embedded updater program to disk and starts it. CheckNet sends a HEAD request for that file;
 * GetVersion downloads it and stores the highest version above VersionNum in NewVersion and
 * NewVersionInfo; OpenUpdate launches the updater with the install folder, AppName and VersionNum,
 * then ends this process.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace NORBEFEN
{
    public static class UpgradeHelper
    {
        public static string AppName = "BELMEZA-XCAM";
        public static string VersionNum = "1.1";
        public static string NewVersion = "";
        public static string NewVersionInfo = "";
        public static string VersionUrl = "http://updates.example/BELMEZA-Prod/"+AppName+"/Version.txt";

        /// <summary>
        /// Returns the numeric status code as text, or the exception message on any failure;
        /// HttpWebRequest throws for error statuses, so those come back as messages too.
        /// </summary>
        public static string GetWebStatusCode(string url, int timeout)
        {
            HttpWebRequest HttpWReq = null;
            try
            {
                HttpWReq = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
                HttpWReq.Method = "HEAD"; //关键处---方法换为HEAD
                HttpWReq.Timeout = timeout;//关键处---设置timeout,保证效率
                int intStatusCode = Convert.ToInt32(((HttpWebResponse)HttpWReq.GetResponse()).StatusCode);
                return intStatusCode.ToString();
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if(HttpWReq!=null)
                {
                    HttpWReq.Abort();
                }

            }
        }

        /// <summary>
        /// No catch here, so network and HTTP errors reach the caller of GetVersion.
        /// </summary>
        public static string GetUrlFileToString(string strURL)
        {
            WebRequest webRequest = WebRequest.Create(strURL);

            HttpWebResponse pageResponse = (HttpWebResponse)(webRequest.GetResponse());
            StreamReader sr = new StreamReader(pageResponse.GetResponseStream(), Encoding.UTF8);
            string jsonValue = sr.ReadToEnd();
            sr.Close();
            return jsonValue;
        }

        public static bool CheckNet()
        {
            return GetWebStatusCode(VersionUrl, 3000).Equals("200");
        }

        public static bool GetVersion()
        {
            string info = GetUrlFileToString(VersionUrl);
            // Each entry reads ##version##V## ##info##text## ##url## address ##urlend## with
            // whitespace between parts; Singleline lets the parts span lines.
            Regex regex = new Regex(@"##version##(.*?)##\s+##info##(.*?)##\s+##url##\s+(.*?)\s+##urlend##", RegexOptions.Singleline);
            //匹配结果
            MatchCollection matches = regex.Matches(info);
            int updateIndex = -1;
            // Versions compare as numbers with the dots removed: 1.1 is 11, 1.2 is 12 and 1.10 is
            // 110, so 1.10 wins over both; only a strictly higher entry replaces the choice.
            long.TryParse(VersionNum.Replace(".",""),out long maxVersion);
            //分析所得
            for (int i = 0; i < matches.Count; i++)
            {
                if (long.TryParse(matches[i].Groups[1].Value.Replace(".", ""), out long netVersion) && maxVersion < netVersion)
                {
                    maxVersion = netVersion;
                    updateIndex = i;
                    NewVersionInfo = matches[i].Groups[2].Value;
                    NewVersion = matches[i].Groups[1].Value;
                }
            }
            return updateIndex != -1;
        }

        public static void OpenUpdate()
        {
            string  upApPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (upApPath.Last() != '\\')
            {
                upApPath += "\\";
            }
            upApPath += AppName+"\\";
            if (!Directory.Exists(upApPath))
            {
                Directory.CreateDirectory(upApPath);
            }

            FileStream fileStream = new FileStream(upApPath + "updata.exe", FileMode.Create);
            //流
            fileStream.Write(Properties.Resources.BELMEZA_UniversalSoftwareUpgrade, 0, Properties.Resources.BELMEZA_UniversalSoftwareUpgrade.Length);
            fileStream.Flush();
            fileStream.Close();

            Process process = new Process();
            //开始设置调用路径和参数
            ProcessStartInfo info = new ProcessStartInfo(upApPath+ "updata.exe");
            // The folder loses its trailing backslash because a backslash before a closing quote
            // would escape that quote when the arguments are parsed.
            info.Arguments ="\"" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + "\" \"" + AppName + "\" \"" + VersionNum + "\"";

            process.StartInfo = info;
            //现在开启程序
            process.Start();
            // This process ends right after the start, leaving the updater running on its own.
            Environment.Exit(0);
            
        }
    }
}
