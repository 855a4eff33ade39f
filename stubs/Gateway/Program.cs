// A stand-in for the SMS gateway's HTTP API, for running and testing smss on a machine without it.
// Started as: Gateway PORT USERNAME PASSWORD CREDITS. It holds that one account and serves
// GET /api/command?cmd=CREDITS and POST /api/sendsms/xml on http://127.0.0.1:PORT/.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

string port = args[0], username = args[1], password = args[2];
int credits = int.Parse(args[3]);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Gateway listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    string answer = "";
    if (request.Url.AbsolutePath == "/api/command" && request.QueryString["cmd"] == "CREDITS")
    {
        if (request.QueryString["username"] == username && request.QueryString["password"] == password)
            answer = $"{credits}.00";
        else
            context.Response.StatusCode = 401;
    }
    else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/sendsms/xml")
    {
        int status = Send(new StreamReader(request.InputStream).ReadToEnd());
        answer = $"<RESPONSE><status>{status}</status><credits>{credits}</credits></RESPONSE>";
    }
    else
        context.Response.StatusCode = 404;
    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
    context.Response.Close();
}

int Send(string body)
{
    XElement sms;
    try { sms = XElement.Parse(body); }
    catch (XmlException) { return -2; }
    string Field(string name) => sms.Descendants(name).FirstOrDefault()?.Value;
    string user = Field("username"), pass = Field("password"), sender = Field("sender"), text = Field("text"), gsm = Field("gsm");
    if (user == null || pass == null || sender == null || string.IsNullOrEmpty(text) || gsm == null)
        return -2;
    if (user != username || pass != password)
        return -1;
    if (!Regex.IsMatch(gsm, "^[0-9]{8,15}$"))
        return -4;
    if (credits == 0)
        return -3;
    credits--;
    Console.WriteLine($"SMS from {sender} to {gsm}: {text}");
    return 1;
}
