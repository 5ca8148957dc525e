/*
 * Reports setup events to a tracking endpoint and registers the .otd file type. Report builds a
 * payload from UserComputerInfo, encrypts it with EncryptHelper and posts it through SendMessage.
 * For type 2 it also opens a survey page and deletes the install directory. SetFileExtend writes
 * class and extension keys under HKEY_CLASSES_ROOT, then switches off the FIPS algorithm policy.
 * Report swallows every failure, but SetFileExtend rethrows its failures to the caller.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace Octopus.Setup
{
    public class InstallerInfo
    {
        /// <summary>
        /// The two try blocks are independent, so a failed post does not stop the second step. The
        /// payload has the shape {type:N,data:{cname:'...',...}}. Calling userInfo.ToString() runs
        /// the WMI and registry lookups at that moment.
        /// </summary>
        public static void Report(int type, string appVersion, string installPath)
        {
            UserComputerInfo userInfo = null;
            try
            {
                //报告安装
                string url = "http://tracking.example/octopus/tracking";
                // userInfo is assigned before encryption and posting, so the second block still
                // runs if either of those throws.
                userInfo = new UserComputerInfo();
                userInfo.AppVersion = appVersion;
                string postData = "data=" + EncryptHelper.Encrypt("{" + string.Format("type:{0},data:{1}", type, userInfo.ToString()) + "}");

                SendMessage(url, postData);
            }
            catch { }
            try
            {
                if (userInfo != null && type == 2)
                {
                    string version = "7.0";
                    if (!string.IsNullOrEmpty(appVersion))
                    {
                        string[] versionParts = appVersion.Split('.');
                        int i = 0;
                        version = "";
                        foreach (string v in versionParts)
                        {
                            if (i < 3)
                            {
                                version = version + v + ".";
                            }
                            i = i + 1;
                        }
                    }
                    version = version.TrimEnd('.');
                    // The MAC address is Base64-encoded as UTF-8 text and passed as the data query
                    // value.
                    Process.Start("explorer.exe", string.Format("http://www.survey.example/uninstallquestionaire?data={0}&version=v{1}", Convert.ToBase64String(Encoding.UTF8.GetBytes(userInfo.MacAddress)), version));

                    if (Directory.Exists(installPath))
                    {
                        // Parent is null for a drive root such as C:\, so a root path is never
                        // deleted recursively.
                        if (new DirectoryInfo(installPath).Parent != null)
                        {
                            Directory.Delete(installPath, true);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends postData as a UTF-8 form body and returns the response text. Report ignores the
        /// return value. Network errors propagate to Report's catch.
        /// </summary>
        private static string SendMessage(string url, string postData)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            byte[] postBytes = Encoding.UTF8.GetBytes(postData);
            // ContentLength counts bytes rather than characters, so multi-byte UTF-8 text is
            // measured correctly.
            httpWebRequest.ContentLength = postBytes.Length;

            using (Stream postDataStream = httpWebRequest.GetRequestStream())
            {
                postDataStream.Write(postBytes, 0, postBytes.Length);
                postDataStream.Close();
            }

            using (var responseReader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream(), Encoding.UTF8))
            {
                return responseReader.ReadToEnd();
            }
        }

        /// <summary>
        /// 设置文件扩展，使otd在资源管理器中以八爪鱼打开
        /// 添加注册表中sha1要求的修复项
        /// </summary>
        /// <param name="installPath"></param>
        public static void SetFileExtend(string installPath)
        {
            // The shell command quotes both the exe path and %1, so paths containing spaces reach
            // the client as one argument each.
            string appPath = Path.Combine(installPath, "Octopus.Client.exe");
            string extendName = ".otd";
            string extendKind = "OTD";
            string comment = "八爪鱼采集规则";
            string icon = "DefaultIcon";

            try
            {
                //设置扩展信息
                if (Registry.ClassesRoot.OpenSubKey(extendKind) == null)
                {
                    Registry.ClassesRoot.CreateSubKey(extendKind).Close();
                }
                RegistryKey otd = Registry.ClassesRoot.CreateSubKey(extendKind);

                otd.SetValue("", comment);
                otd.CreateSubKey("shell").CreateSubKey("open").CreateSubKey("command").SetValue("", String.Format("\"{0}\" \"%1\"", appPath));

                string iconPath = Path.Combine(installPath, "app.ico");
                // The ",0" suffix selects the first icon resource in app.ico.
                Registry.ClassesRoot.OpenSubKey(extendKind, true).CreateSubKey(icon).SetValue("", String.Format("{0},0", iconPath));
                otd.Close();

                // The extension key's default value names the OTD class, which links .otd files to
                // the command and icon above.
                RegistryKey rKey = Registry.ClassesRoot.CreateSubKey(extendName);
                rKey.SetValue("", extendKind);
                rKey.Close();

                //添加sha1相关信息
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy", true);
                if (key != null)
                {
                    key.SetValue("Enabled", 0, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Appends a timestamped line to a log file named by the current date, for example
        /// yyyy-MM-dd-install.log.
        /// </summary>
        private static void Log(string message)
        {
            string logDir = @"D:\SetupLog\";
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            using (FileStream stream = new FileInfo(string.Format("{0}{1}{2}", logDir, DateTime.Now.ToString("yyyy-MM-dd"), "-install.log")).OpenWrite())
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    // OpenWrite does not truncate the file, so seeking to the end makes each call
                    // append instead of overwriting the first bytes.
                    writer.BaseStream.Seek(0, SeekOrigin.End);
                    writer.WriteLine(string.Format("{0} {1}", DateTime.Now.ToString(), message));
                    writer.Flush();
                    writer.Close();
                }
            }
        }
    }
}
