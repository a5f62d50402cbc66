// Stand-in for the two services that Public IP asks, which this machine cannot reach: an
// HttpListener on the prefix it is given (e.g. http://127.0.0.1:8087/). GET / answers the
// caller's address as plain text; GET /<ip>/json answers JSON with that ip and its host name
// from reverse DNS.
using System;
using System.Net;
using System.Text;

public static class IpService
{
    public static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        while (true) Answer(listener.GetContext());
    }

    public static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        IPAddress ip;
        string body = null;
        if (path == "/") body = context.Request.RemoteEndPoint.Address.ToString();
        else if (path.EndsWith("/json") && IPAddress.TryParse(path.Substring(1, path.Length - 6), out ip))
            body = "{\"ip\":\"" + ip + "\",\"hostname\":\"" + Dns.GetHostEntry(ip).HostName + "\"}";
        if (body == null) context.Response.StatusCode = 404;
        else
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        context.Response.Close();
    }
}
