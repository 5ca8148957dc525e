// Stands in for the tracking server that the setup helper reports to: listens on
// 127.0.0.1:<port>, takes the POST to /octopus/tracking, decodes its form field
// "data" the way the report protocol encodes it (URL encoding, Base64, DES-ECB
// with PKCS7) and writes one line per report to standard output.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Octopus.Setup.TrackingServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}", args[0]);
            while (true)
            {
                // Clients are served one at a time, each connection is closed after a single
                // response, and only a Content-Length body is read, so unlike a full HTTP/1.1
                // server this ignores keep-alive and chunked bodies.
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string requestLine = reader.ReadLine() ?? "";
                    int contentLength = 0;
                    string header;
                    while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                    {
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            contentLength = int.Parse(header.Substring("Content-Length:".Length).Trim());
                        }
                    }
                    char[] body = new char[contentLength];
                    reader.ReadBlock(body, 0, contentLength);

                    string status = "404 Not Found";
                    if (requestLine.StartsWith("POST ") && requestLine.Contains("/octopus/tracking "))
                    {
                        try
                        {
                            Console.WriteLine("report: " + Decrypt(HttpUtility.ParseQueryString(new string(body))["data"]));
                            status = "200 OK";
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("undecodable data: " + ex.Message);
                            status = "400 Bad Request";
                        }
                    }
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(response, 0, response.Length);
                }
            }
        }

        private static string Decrypt(string data)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.PKCS7;
            des.Key = Encoding.UTF8.GetBytes("CHANGEME");
            des.IV = Encoding.UTF8.GetBytes("CHANGEME");

            byte[] buffer = Convert.FromBase64String(data);
            return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length));
        }
    }
}
