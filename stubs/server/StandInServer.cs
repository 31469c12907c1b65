// Stands in for the app server (api.service.example: melvolio.svc and hoo.svc) that the phone app
// talks to. The app reaches it as an HTTP proxy (http_proxy=http://127.0.0.1:<port>), so requests
// arrive with absolute URLs; plain paths are accepted too. This file holds the HTTP side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// A small HTTP server on 127.0.0.1 holding everything clients sent it in memory. One thread
/// accepts connections and each connection is served on its own thread, one request per
/// connection.
/// </summary>
public partial class StandInServer
{
    private readonly int port;
    private TcpListener listener;
    private Thread acceptThread;
    private string clientVersion;

    public StandInServer(int port)
    {
        this.port = port;
        this.clientVersion = Environment.GetEnvironmentVariable("MELVOLIO_CLIENT_VERSION") ?? "1.0.0.0";
    }

    /// <summary>
    /// The client version the server advertises in every process answer.
    /// </summary>
    public string ClientVersion
    {
        get { return clientVersion; }
        set { clientVersion = value; }
    }

    #region start and stop
    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        // Lets a restarted server take the port while closed connections are still in TIME_WAIT.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        acceptThread = new Thread(AcceptLoop);
        acceptThread.IsBackground = true;
        acceptThread.Start();
    }

    /// <summary>
    /// Closes the listening socket, which frees the port and ends the accept thread.
    /// </summary>
    public void Stop()
    {
        listener.Stop();
        acceptThread.Join(5000);
    }

    private void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                // the listener was stopped
                return;
            }
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start(client);
        }
    }
    #endregion

    #region HTTP
    /// <summary>
    /// Reads the request line, the headers and a Content-Length body, answers and closes.
    /// </summary>
    private void Serve(object state)
    {
        using (TcpClient client = (TcpClient)state)
        {
            try
            {
                client.ReceiveTimeout = 30000;
                NetworkStream stream = client.GetStream();
                string[] requestLine = (ReadLine(stream) ?? "").Split(' ');
                if (requestLine.Length < 2)
                    return;
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                string value;
                if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    stream.Write(cont, 0, cont.Length);
                }
                byte[] body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
                int read = 0;
                while (read < body.Length)
                {
                    int n = stream.Read(body, read, body.Length - read);
                    if (n <= 0)
                        return;
                    read += n;
                }

                // absolute-form "http://host/path?query" or origin-form "/path?query"
                string target = requestLine[1];
                int scheme = target.IndexOf("://");
                if (scheme >= 0)
                {
                    int slash = target.IndexOf('/', scheme + 3);
                    target = slash >= 0 ? target.Substring(slash) : "/";
                }
                int q = target.IndexOf('?');
                string path = q >= 0 ? target.Substring(0, q) : target;
                string query = q >= 0 ? target.Substring(q + 1) : "";

                Response response;
                try
                {
                    response = Handle(requestLine[0], path, query, body);
                }
                catch (Exception ex)
                {
                    response = new Response(400, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
                string head = string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                    response.Status, StatusText(response.Status), response.ContentType, response.Body.Length);
                byte[] headBytes = Encoding.ASCII.GetBytes(head);
                stream.Write(headBytes, 0, headBytes.Length);
                stream.Write(response.Body, 0, response.Body.Length);
                stream.Flush();
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (IOException)
            {
                // the client went away
            }
            catch (SocketException)
            {
            }
        }
    }

    /// <summary>
    /// One line of ASCII up to LF, without the CR. Null at the end of the stream.
    /// </summary>
    private static string ReadLine(Stream stream)
    {
        StringBuilder sb = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) >= 0)
        {
            if (b == '\n')
                return sb.ToString().TrimEnd('\r');
            sb.Append((char)b);
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    private static string StatusText(int status)
    {
        switch (status)
        {
            case 200: return "OK";
            case 404: return "Not Found";
            default: return "Bad Request";
        }
    }

    private class Response
    {
        public readonly int Status;
        public readonly string ContentType;
        public readonly byte[] Body;

        public Response(int status, string contentType, byte[] body)
        {
            Status = status;
            ContentType = contentType;
            Body = body;
        }
    }
    #endregion

    public static void Main(string[] args)
    {
        string portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MELVOLIO_SERVER_PORT");
        int port = string.IsNullOrEmpty(portText) ? 18080 : int.Parse(portText);
        StandInServer server = new StandInServer(port);
        server.Start();
        Console.WriteLine("stand-in server listening on 127.0.0.1:{0}", port);
        Thread.Sleep(Timeout.Infinite);
    }
}
